/*
 * Holds the session-wide switch for counting every unit of a stack in cooking. Apply turns it on
 * only after CookingSettle and then CookingPlan are both applied; if either fails, Apply stops
 * there. Stop turns it off for good on any failed read. It always logs the failure that flips the
 * switch, and after that logs up to MaxLoggedFailures failures in total. UseOf builds the stack
 * limit and category pair that the counting code takes for a config.
 */
using GameCore.HotUpdate;
using HarmonyLib;
using Stacking.Core;

namespace Stacking.Adapters;

/// Cooking that uses every unit of a stack.
///
/// Hooks a finished cook first and then the recipe planner, and counts stacks only once
/// both are in.
internal static class Cooking
{
    /// A failed patch logs the first few times it happens, then goes quiet, so a broken
    /// signature does not log every frame while cooking is open.
    private const int MaxLoggedFailures = 3;

    private static Action<string> _log = _ => { };
    private static int _failures;

    /// True once every part is applied, and false for the rest of the session once a read
    /// fails.
    private static volatile bool _isCountingStacks;

    /// <summary>
    /// Volatile, so a Stop made on one thread is seen by readers on another.
    /// </summary>
    public static bool IsCountingStacks => _isCountingStacks;

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        // The settle hooks go in first; when the planner hooks then fail, the settle hooks stay
        // patched but the switch stays off.
        if (!CookingSettle.Apply(harmony, log))
        {
            log("cooking still counts a stack as one ingredient: a finished cook could not be hooked");
            return;
        }

        if (!CookingPlan.Apply(harmony, log))
        {
            log("cooking still counts a stack as one ingredient: the recipe planner could not be hooked");
            return;
        }

        _isCountingStacks = true;
        log("cooking counts every unit of a stack, and a finished cook uses up the units its dishes took");
    }

    /// The stack use a config has within one recipe's realisation. Two places need it on
    /// something other than a tally entry, which carries no config: reading the bench, and
    /// taking the units a finished cook used.
    public static ItemUse UseOf(Config_Item config) => new(config.StackLimit, config.Category);

    /// Stops reading the bench for the rest of the session, after a read that cannot work.
    /// The count goes with the switch, since nothing reads it once nothing counts.
    public static void Stop(string what, Exception ex)
    {
        // Trace: the first failure flips the switch and always logs, with _failures at 1. The
        // second and third log as 2 of 3 and 3 of 3. From the fourth on, nothing is logged.
        var wasCounting = _isCountingStacks;
        _isCountingStacks = false;
        _failures++;
        if (wasCounting)
        {
            _log($"{what} failed, so cooking counts a stack as one ingredient until the game restarts: {ex}");
        }
        else if (_failures <= MaxLoggedFailures)
        {
            _log($"{what} failed (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
