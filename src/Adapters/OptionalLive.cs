/*
 * Applies settings either live through the Toolkit or once at start. Watch looks for the Toolkit's
 * id among BepInEx's loaded plugins and tries to register the apply callback with the Toolkit's
 * LiveSettings. It falls back to one immediate apply when the Toolkit is absent or its assembly or
 * method cannot be linked. Errors from that one apply are logged rather than thrown.
 */
namespace Stacking.Adapters;

/// <summary>
/// Hot-reload of settings through Exiled's Toolkit, used when it is installed and once at
/// start when it is not. <see cref="ExiledToolkit.LiveSettings"/> is the Toolkit's published
/// surface; its 0.4.0 method is referenced only from a step that runs once the Toolkit is
/// found, so a Toolkit of any version runs this mod and every other settings entry.
/// </summary>
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.lorrinex.exiledtoolkit";

    /// <summary>
    /// The Toolkit versions this mod declares it works with.
    /// </summary>
    public const string ToolkitVersion = ">=0.11.0";

    /// <summary>
    /// The note shown with the settings when the Toolkit is not installed.
    /// </summary>
    public const string MissingNote =
        "Exiled's Toolkit is not installed, so settings are read once at start. Install " +
        "Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Read from the chainloader's plugin table, so it is true only for a plugin the chainloader
    /// loaded under the Toolkit's id.
    /// </summary>
    public static bool IsToolkitInstalled =>
        BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    public static void Watch<T>(BepInEx.Configuration.ConfigEntry<T> entry, Action<T> apply)
    {
        // The callback rereads entry.Value each time it runs, so it always applies the current
        // value.
        Watch(() => apply(entry.Value), entry);
    }

    /// <summary>
    /// With the Toolkit, applies in the running game whenever one of the entries changes.
    /// Without the Toolkit, or with one that lacks the method, what the entries say at start
    /// is applied once.
    /// </summary>
    public static void Watch(Action apply, params BepInEx.Configuration.ConfigEntryBase[] entries)
    {
        // Without the Toolkit, its assembly is never touched and the settings apply once.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
            return;

        ApplyOnce(apply);
    }

    private static bool TryWatchWithToolkit(Action apply, BepInEx.Configuration.ConfigEntryBase[] entries)
    {
        try
        {
            // Only load and link failures are caught; any other exception from the Toolkit's Watch
            // reaches the caller of Watch.
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception error) when (error is TypeLoadException or MissingMethodException
            or FileNotFoundException or FileLoadException)
        {
            // A Toolkit installed un-updated resolves the type but not the 0.4.0 method, so
            // the link fails on first use rather than at startup.
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are " +
                                 "read once at start: " + error.Message);
            return false;
        }
    }

    // Kept in its own frame so the Toolkit assembly is loaded only once the check above has
    // passed.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, BepInEx.Configuration.ConfigEntryBase[] entries)
    {
        ExiledToolkit.LiveSettings.Watch(apply, entries);
    }

    private static void ApplyOnce(Action apply)
    {
        try
        {
            // Runs at once on the calling thread.
            apply();
        }
        catch (Exception error)
        {
            Log.Value.LogError("could not apply a setting: " + error);
        }
    }

    /// <summary>
    /// Created on first use, named after this assembly, or "Settings" when the assembly has no
    /// name.
    /// </summary>
    private static readonly Lazy<BepInEx.Logging.ManualLogSource> Log =
        new(() => BepInEx.Logging.Logger.CreateLogSource(
            typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));
}
