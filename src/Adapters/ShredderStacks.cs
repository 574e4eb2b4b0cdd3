/*
 * Makes the shredder take a stack one unit at a time. A prefix on `SettleShred` stores the frame
 * and the shredder's head item id in a thread-static `Settle`, and a postfix clears it. While that
 * is set, the `ForceRemoveItem(long)` prefix checks the frame and asks `ShredRule.Removal` what to
 * do. For one unit, it lowers the count by 1, records the expected count, syncs the owner's bags,
 * and skips the game's removal. Any failure lets the game's own removal run, and only the first
 * three failures are logged.
 */
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Makes the shredder shred a stack one item at a time: while a shred
/// settles, the game's removal of the shredded item takes one unit off its
/// stack instead of removing the whole stack.
/// </summary>
internal static class ShredderStacks
{
    /// <summary>One settling shred's frame and the item the game is shredding.</summary>
    private sealed record Settle(int Frame, long ShreddedItemId);

    /// <summary>
    /// `_log` carries warnings and the readiness line. `_logFileOnly` carries the per-unit trace.
    /// </summary>
    private static Action<string> _log = static _ => { };
    private static Action<string> _logFileOnly = static _ => { };

    /// <summary>
    /// Each thread sees its own value, so a removal on another thread never sees a settling shred.
    /// </summary>
    [ThreadStatic]
    private static Settle? _settle;

    private static int _failures;

    /// <summary>How many failures are logged; later ones are not.</summary>
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// Patches the settling of a shred and the item removal it causes; both
    /// must succeed for stacks to be shredded one item at a time.
    /// </summary>
    public static bool Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _log = log;
        _logFileOnly = logFileOnly;
        // The removal patch is tried only after the settle patch succeeds, and `isReady` needs
        // both.
        var isReady = Hooks.TryPatchScope(
                harmony,
                typeof(ShredderStacks),
                "a finished shred",
                () => AccessTools.Method(typeof(Furniture), nameof(Furniture.SettleShred)),
                log,
                open: nameof(OpenSettle),
                close: nameof(CloseSettle))
            && Hooks.TryPatch(
                harmony,
                typeof(ShredderStacks),
                "the shredder removing what it shredded",
                () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.ForceRemoveItem), new[] { typeof(long) }),
                log,
                prefix: nameof(TakeOneUnit));
        log(
            isReady
                ? "the shredder shreds every item of a stack, one at a time, each with its own yield"
                : "the shredder still shreds a stack as one item this session");
        return isReady;
    }

    /// <summary>
    /// Notes, while <c>Furniture.SettleShred</c> runs, which item the shredder
    /// is shredding and in which frame.
    /// </summary>
    private static void OpenSettle(Furniture __instance)
    {
        // Cleared first, so a failed read leaves no settle from an earlier shred behind.
        _settle = null;
        try
        {
            if (__instance._shredderComp is not { } component)
            {
                return;
            }

            _settle = new Settle(Time.frameCount, component.HeadItemId);
        }
        catch (Exception ex)
        {
            Fail("reading what the shredder is shredding", ex);
        }
    }

    private static void CloseSettle()
    {
        // Removals after `SettleShred` returns are left to the game. The frame check in
        // `TakeOneUnit` drops any settle that outlives its frame.
        _settle = null;
    }

    /// <summary>
    /// Takes one unit off the stack instead of removing it, when the removal
    /// comes from a shred settling in this frame and the shred rule says so.
    /// </summary>
    private static bool TakeOneUnit(ItemManager __instance, long __0)
    {
        // No shred is settling, so this is an ordinary removal.
        if (_settle is not { } settle)
        {
            return true;
        }

        // Example: a settle from frame 500 seen in frame 501 is stale, so it is cleared and the
        // game removes the item.
        if (settle.Frame != Time.frameCount)
        {
            _settle = null;
            return true;
        }

        try
        {
            // `__0` is the removal's first argument, the id of the item being removed.
            var id = __0;
            if (__instance.GetItemData(id) is not { } item)
            {
                return true;
            }

            // Anything but `OneUnit` lets the game remove the whole item.
            if (ShredRule.Removal(true, id, settle.ShreddedItemId, item.ItemCount)
                != ShredRemoval.OneUnit)
            {
                return true;
            }

            // Example: count 5 becomes 4, `StackCounts` is told to expect 4, and the trace reads
            // "shredded one of 5 … 4 left to shred".
            var before = item.ItemCount;
            __instance.DecreaseItemCount(item, 1);
            StackCounts.Expect(item, before - 1);
            // The owner id is passed to `SyncBothBags` as both of its arguments.
            ShowNewCount(__instance, item.OwnerId);
            _logFileOnly(
                $"shredded one of {before} (item {item.ItemConfigId}); {before - 1} left to shred");
            // Skips `ForceRemoveItem`, so the rest of the stack stays in the hopper.
            return false;
        }
        catch (Exception ex)
        {
            Fail("taking one shredded unit off a stack", ex);
            return true;
        }
    }

    /// <summary>Syncs the owner's bags so the new count shows.</summary>
    private static void ShowNewCount(ItemManager items, long hopperId)
    {
        try
        {
            // A failed sync is caught here, so the unit already taken stays taken and
            // `TakeOneUnit` still skips the removal.
            items.SyncBothBags(hopperId, hopperId);
        }
        catch (Exception ex)
        {
            Fail("showing the hopper's new count", ex);
        }
    }

    private static void Fail(string what, Exception ex)
    {
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            _log($"{what} failed, the game's own removal went ahead (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
