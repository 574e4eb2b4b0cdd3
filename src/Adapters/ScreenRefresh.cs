/*
 * Batches the crafting table's and the cooking screen's bag refreshes over a run of item moves.
 * Each screen's `SendAction` is prefixed to ask its own `HeldRefresh` through `Pass`, so
 * `HeldRefresh` decides whether a send goes through. `Hold` starts a hold on both screens and
 * returns a `Batch`. Disposing the `Batch`, or calling `Release` directly, asks each hold whether
 * a refresh was withheld and then sends it. A typical run is wrapped as `using
 * (ScreenRefresh.Hold()) { ... }`.
 */
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;

namespace Stacking.Adapters;

/// <summary>
/// Holds the crafting table's and the cooking screen's bag refreshes off a run
/// of item moves, so each refresh runs once after the run instead of between
/// moves.
/// </summary>
internal static class ScreenRefresh
{
    /// <summary>
    /// One hold per screen, so each tracks its own withheld refresh.
    /// </summary>
    private static readonly Core.HeldRefresh ToolTable = new();
    private static readonly Core.HeldRefresh Cooking = new();

    private static Action<string> _log = static _ => { };
    private static bool _hasReportedFailure;

    /// <summary>Patches the two station screens' bag refresh sends.</summary>
    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        // Both patch results are ignored. An unpatched screen simply refreshes on every send.
        Hooks.TryPatch(
            harmony,
            typeof(ScreenRefresh),
            "the crafting table's bag refresh",
            () => AccessTools.Method(typeof(Ac_ToolTable_RefreshBag), nameof(Ac_ToolTable_RefreshBag.SendAction)),
            log,
            prefix: nameof(HoldToolTable));
        Hooks.TryPatch(
            harmony,
            typeof(ScreenRefresh),
            "the cooking screen's bag refresh",
            () => AccessTools.Method(typeof(Ac_Cooking_RefreshBag), nameof(Ac_Cooking_RefreshBag.SendAction)),
            log,
            prefix: nameof(HoldCooking));
    }

    /// <summary>Holds the refreshes until the returned scope is released.</summary>
    public static Batch Hold()
    {
        ToolTable.Hold();
        Cooking.Hold();
        // The default `Batch` carries no state; disposing it always calls `Release(false)`.
        return default;
    }

    /// <summary>
    /// Lifts the holds, sending each refresh that was withheld.
    /// </summary>
    /// <remarks>
    /// <paramref name="isToolTableSentNext"/> is passed on to the crafting
    /// table's hold; the cooking screen's hold is always released without it.
    /// </remarks>
    public static void Release(bool isToolTableSentNext)
    {
        // Both holds are lifted before either send. Each send goes back through its patched
        // `SendAction`, so the hold must already be gone.
        var wasToolTableReleased = ToolTable.Release(isToolTableSentNext);
        var wasCookingReleased = Cooking.Release(false);
        if (wasToolTableReleased)
        {
            Send(Ac_ToolTable_RefreshBag.SendAction);
        }

        if (wasCookingReleased)
        {
            Send(Ac_Cooking_RefreshBag.SendAction);
        }
    }

    /// <summary>Withholds the crafting table's refresh over the run of moves.</summary>
    private static bool HoldToolTable() => ToolTable.Pass();

    /// <summary>Withholds the cooking screen's refresh over the run of moves.</summary>
    private static bool HoldCooking() => Cooking.Pass();

    /// <summary>
    /// A failed send is caught so the other screen's send still runs. Only the first failure is
    /// logged.
    /// </summary>
    private static void Send(Action sendAction)
    {
        try
        {
            sendAction();
        }
        catch (Exception ex)
        {
            if (!_hasReportedFailure)
            {
                _log(
                    $"refreshing a station screen after a run of moves failed; it shows right after the next move or once reopened: {ex}");
            }

            _hasReportedFailure = true;
        }
    }

    /// <summary>Releases the holds when disposed.</summary>
    public readonly struct Batch : IDisposable
    {
        /// <summary>
        /// Disposing always passes false. A caller that needs the crafting table's refresh sent
        /// next calls `Release` directly.
        /// </summary>
        public void Dispose() => Release(isToolTableSentNext: false);
    }
}
