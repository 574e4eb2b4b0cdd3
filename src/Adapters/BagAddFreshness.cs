/*
 * Keeps a cooler-bag stack's shelf life correct when units are added to it. Before a bag add,
 * OpenAdd starts a per-thread list and keeps the enclosing add's list in Harmony's __state. While
 * the add runs, NoteFound records each stack the stack search returns, together with its time
 * scale at that moment. After the add, CloseAdd puts the enclosing list back and rescales each
 * noted stack against the added items' start time, time left and scale. The stack search hook is
 * only tried once the add hook is in place, since a note made with no list open is dropped.
 */
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Stacking.Core;

namespace Stacking.Adapters;

/// The game renews a stack's shelf life when units are added to it. Topping up a stack in
/// a cooler bag can leave its meter wrong for the rate the stack keeps. This notes the
/// stacks the stack search finds during a bag add. It rescales each one whose meter no
/// longer fits the units that were added.
internal static class BagAddFreshness
{
    /// The shelf-release patches log the first few times they fail then go quiet. A broken
    /// signature would otherwise log once a craft or a pickup, for the whole session.
    private const int MaxLoggedFailures = 3;

    /// How many stacks were rescaled, for a line each rather than a spike. Topping up one
    /// stack can rescale more than one, one per cooler bag the scan meets first.
    private const int MaxLoggedFixes = 5;

    /// Bounds how many stacks one add notes. Past it the rest are left as the base game
    /// renews them.
    private const int MaxNotedPerAdd = 32;

    /// <summary>
    /// A no-op until Apply sets it, so a failure logged before Apply is silent.
    /// </summary>
    private static Action<string> _log = _ => { };

    // On the file only, where a line per rescale on a shelf would grow without a cap.
    private static Action<string> _logFileOnly = _ => { };

    /// The stacks the stack search found during the current add, with the time scale each
    /// had then.
    [ThreadStatic] private static List<(ItemData Stack, float SelfScale)>? _found;
    /// <summary>
    /// Counts every failure in the session; only the first MaxLoggedFailures of them write a line.
    /// </summary>
    private static int _failures;
    /// <summary>
    /// Never reset, so the file gets at most MaxLoggedFixes rescale lines per session.
    /// </summary>
    private static int _fixesLogged;

    public static void Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
    {
        _log = log;
        _logFileOnly = logFileOnly;
        if (!Hooks.TryPatch(harmony, typeof(BagAddFreshness), "adding to a bag, for shelf life in a cooler bag",
            () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.TryAddItemToBag)), log,
            nameof(OpenAdd), nameof(CloseAdd), null))
        {
            // Nothing more is patched, so the base game's renewal stands unchanged.
            log("a stack topped up in a cooler bag may lose shelf life, as in the base game");
            return;
        }

        // Only reached when the add hook took; without this second hook, each add opens and closes
        // an empty list and CloseAdd returns early.
        if (Hooks.TryPatch(harmony, typeof(BagAddFreshness), "the stack search, for shelf life in a cooler bag",
            () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.FindStackableItem)), log,
            null, nameof(NoteFound), null))
            log("a stack topped up in a cooler bag keeps the shelf life the added items had");
    }

    /// <summary>
    /// A nested add gets a list of its own, and its close hands the outer list back, so stacks
    /// found by an inner add are never rescaled with the outer add's values.
    /// </summary>
    private static void OpenAdd(out List<(ItemData Stack, float SelfScale)>? __state)
    {
        __state = _found;
        _found = new List<(ItemData, float)>();
    }

    // Not a prefix on AddSpoilageContainerData: it returns before the loop scales anything
    // when the redirect found no carrier, and reads the add's own flags, which a nested add
    // may have changed since.
    private static void NoteFound(ItemData? __result)
    {
        // A null _found means no add is open, so a stack search run outside a bag add notes
        // nothing; the cap stops the list at MaxNotedPerAdd entries.
        if (__result is not null && _found is { Count: < MaxNotedPerAdd })
        {
            try
            {
                // The scale is taken when the stack is found, so CloseAdd can tell whether
                // something changed it during the add.
                _found.Add((__result, __result.TimeScale));
            }
            catch (Exception ex)
            {
                Fail("noting a stack", ex);
            }
        }
    }

    /// <summary>
    /// Harmony fills startTime, timeLeft and timeScale by name from the patched call's arguments:
    /// the added items' values.
    /// </summary>
    private static void CloseAdd(ItemManager __instance, int startTime, int timeLeft, float timeScale,
        List<(ItemData Stack, float SelfScale)>? __state)
    {
        var stacks = _found;
        // The enclosing list is put back before any rescaling, so it is restored even when a
        // rescale throws.
        _found = __state;
        if (stacks is null || stacks.Count == 0)
        {
            return;
        }

        try
        {
            foreach (var (stack, scale) in stacks)
            {
                Rescale(__instance, stack, scale, startTime, timeLeft, timeScale);
            }
        }
        catch (Exception ex)
        {
            // One throwing stack ends the loop, and the stacks after it keep the base game's
            // renewal.
            Fail("fixing a topped-up stack's shelf life", ex);
        }
    }

    private static void Rescale(ItemManager items, ItemData stack, float stackScale, int startTime, int timeLeft,
        float timeScale)
    {
        // A scale that differs from the one noted at find time means the stack's rate changed
        // during the add, and it is left alone.
        if (stack.TimeScale != stackScale ||
            !TopUpFreshness.NeedsRescale(stack.StartTime, stack.TimeLeft, stackScale, startTime, timeLeft, timeScale))
        {
            // No rate on it, or its meter is already sensible: the base game's own renewal
            // left it as it meant to.
            return;
        }

        // The added units' rate first, with no fraction left over.
        stack.TimeScale = timeScale;
        stack.TimeLeftFrac = 0f;

        // Then the stack is put back at its own rate, with the start time that keeps the
        // hours its units already had on it intact.
        items.SetItemTimeScale(stack, stackScale);
        // A rescale still happens after the cap is reached; only its line is dropped.
        if (_fixesLogged < MaxLoggedFixes)
        {
            _fixesLogged++;
            // The shown result adds the fractional part SetItemTimeScale left, so a meter of 10
            // with 0.5 left over prints 10.5h.
            _logFileOnly(
                $"item {stack.ItemConfigId}: a topped-up stack's time left of {timeLeft}h at x{timeScale:0.##} is {stack.TimeLeft + stack.TimeLeftFrac:0.0}h at x{stackScale:0.##}");
        }
    }

    /// <summary>
    /// Shared by the noting and rescaling paths, so both count toward the same cap.
    /// </summary>
    private static void Fail(string what, Exception ex)
    {
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            _log($"{what} failed (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
