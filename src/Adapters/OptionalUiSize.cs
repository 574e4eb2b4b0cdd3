/*
 * Binds the Interface/UiScale setting and forwards its percent to the Toolkit's per-mod UI size.
 * It tolerates a Toolkit that lacks that call. `Bind` hands the config entry and `Set` to
 * `OptionalLive.Watch`. `Set` returns early when the call is known to be missing, when the Toolkit
 * is absent, or when the setting is still 0 and nothing has been sent yet. The first failure to
 * load the call latches `_isUnavailable` and logs a warning. After that, no send is tried for the
 * rest of the session.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Stacking.Adapters;

/// <summary>
/// Makes Stacking's own windows follow Exiled's Toolkit's UI size (through
/// <c>ExiledToolkit.ModUiSize</c>), optionally under Stacking's own setting.
///
/// At 0 they follow the same setting as Exiled's Toolkit's own windows; above 0
/// they use their own.
///
/// <c>ModUiSize</c> arrived with the Toolkit's 0.11.0, so each call goes through
/// <see cref="OptionalLive"/> and, once it fails to load, is skipped for good.
/// </summary>
internal static class OptionalUiSize
{
    /// <summary>The identifier Exiled's Toolkit's UI scale setting knows Stacking by.</summary>
    public const string Mod = "Stacking";

    /// <summary>
    /// Set by the first load failure in `Set`. Once true, every later `Set` returns at once.
    /// </summary>
    private static bool _isUnavailable;
    /// <summary>
    /// True after any successful send, so that a later 0 is also sent instead of being skipped.
    /// </summary>
    private static bool _hasSent;

    /// <summary>Takes the setting under <c>Interface</c> and sends it to the Toolkit.</summary>
    public static void Bind(ConfigFile config)
    {
        OptionalLive.Watch(config.Bind(
            "Interface",
            "UiScale",
            0,
            new ConfigDescription(
                "How big Stacking's own windows, panels and messages are drawn, in percent, " +
                "from 75 to 200. At 0 they follow the UI size set in Exiled's Toolkit (its UiScale). " +
                "Needs Exiled's Toolkit 0.11.0 or newer.\n" +
                "Stacking 自己的窗口、面板和提示的显示大小（百分比），范围 75 到 200。" +
                "设为 0 时跟随 Exiled's Toolkit 的界面大小设置（它的 UiScale）。" +
                "需要 Exiled's Toolkit 0.11.0 或更新版本。",
                new AcceptableValueRange<int>(0, 200))),
            Set);
    }

    /// <summary>Sends Stacking's percent to the Toolkit, skipping the send while the setting is 0 and nothing has been sent yet.</summary>
    private static void Set(int percent)
    {
        // `&&` binds tighter than `||`, so only a zero or negative percent is held back by
        // `_hasSent`. Example: starting at 0 sends nothing; moving to 120 sends 120; moving back
        // to 0 then sends 0.
        if (_isUnavailable || !OptionalLive.IsToolkitInstalled || percent <= 0 && !_hasSent)
        {
            return;
        }

        try
        {
            // `_hasSent` is set only when the call returns without throwing.
            SetWithToolkit(percent);
            _hasSent = true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException
                                       or FileNotFoundException or FileLoadException
                                       or InvalidOperationException)
        {
            // No retry follows this, even if the setting changes again.
            _isUnavailable = true;
            Log.Value.LogWarning(
                "UiScale under Interface needs Exiled's Toolkit 0.11.0 or newer, so it does nothing: " + ex.Message);
        }
    }

    /// <summary>
    /// Kept out of line so the reference to `ExiledToolkit.ModUiSize` is resolved when this method
    /// is first called, inside the try in `Set`, and not while `Set` itself is being compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetWithToolkit(int percent)
    {
        ExiledToolkit.ModUiSize.Set(Mod, percent);
    }

    /// <summary>
    /// Created on first use, so a log source exists only once a warning is written. "UiSize" is the
    /// name used when the assembly has none.
    /// </summary>
    private static readonly Lazy<ManualLogSource> Log = new(() =>
        BepInEx.Logging.Logger.CreateLogSource(typeof(OptionalUiSize).Assembly.GetName().Name ?? "UiSize"));
}
