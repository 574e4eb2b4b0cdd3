// Stand-in for Exiled's Toolkit (the plug-in Stacking depends on): its plug-in, live settings,
// per-mod UI size and toasts.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace ExiledToolkit;

/// <summary>The Toolkit's plug-in, for the host to load under the Toolkit's GUID.</summary>
[BepInPlugin(Guid, "Exiled's Toolkit", "0.11.0")]
public sealed class ToolkitPlugin : BasePlugin
{
    public const string Guid = "com.dev.lorrinex.exiledtoolkit";

    public override void Load() { }
}

/// <summary>Applies settings at once and again whenever one of them changes.</summary>
public static class LiveSettings
{
    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        foreach (var entry in entries) entry.SettingChanged += (_, _) => apply();
        apply();
    }
}

/// <summary>The UI size in percent each mod asked for.</summary>
public static class ModUiSize
{
    private static readonly Dictionary<string, int> Percents = new();

    public static void Set(string mod, int percent) => Percents[mod] = percent;

    /// <summary>The percent a mod set, or null when it set none.</summary>
    public static int? Get(string mod) => Percents.TryGetValue(mod, out var percent) ? percent : null;
}

/// <summary>A toast's kind.</summary>
public enum ToastKind { Info, Error }

/// <summary>What a toast shows: its source, its text and kind.</summary>
public sealed record ToastRequest(string Source, string Text)
{
    public ToastKind Kind { get; init; }
}

/// <summary>A shown toast's id; None when nothing was shown.</summary>
public readonly record struct ToastId(int Value)
{
    public bool IsNone => Value == 0;
}

/// <summary>Shows toasts (printed here) and keeps them.</summary>
public static class Toasts
{
    private static readonly List<(ToastId Id, ToastRequest Request)> _shown = new();

    /// <summary>Every toast shown, in order.</summary>
    public static IReadOnlyList<(ToastId Id, ToastRequest Request)> Shown => _shown;

    public static ToastId Show(ToastRequest request)
    {
        var id = new ToastId(_shown.Count + 1);
        _shown.Add((id, request));
        Console.WriteLine($"[toast {request.Kind}] {request.Source}: {request.Text}");
        return id;
    }
}
