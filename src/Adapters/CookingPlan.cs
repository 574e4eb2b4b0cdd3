/*
 * Makes the recipe planner see every unit of a bench stack. OpenPlan runs before PreMatchRecipes:
 * it reads the bench copies into BenchStacks and asks CookingCounts.Extras for their extra units.
 * It keeps a per-thread Plan only when there are any. Prefixes on ResolvePredictionTier and
 * SelectBestMatchedRecipe then raise the item and tag tallies through AddTo. Each plan is stamped
 * with its frame, so Current discards one left behind by a run that never reached ClosePlan. Any
 * failed read or write goes to Cooking.Stop, which ends counting for the session.
 */
using System.Reflection.Emit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// Cooking counts a stack of ingredients as every unit of it.
///
/// The planner opens a plan for the frame when the bench holds stacks whose extra units
/// count, and the item and tag tallies it builds have those extra units added.
internal static partial class CookingPlan
{
    /// <summary>
    /// Per thread, so a planner running on another thread neither sees nor clears this one.
    /// </summary>
    [ThreadStatic] private static Plan? _plan;

    /// <summary>
    /// Each hook is tried only after the one before it took. A false return leaves Cooking's switch
    /// off.
    /// </summary>
    public static bool Apply(Harmony harmony, Action<string> log)
    {
        if (!Hooks.TryPatchScope(harmony, typeof(CookingPlan), "the recipe planner",
                () => AccessTools.Method(typeof(Reducer_Web_Cooking), nameof(Reducer_Web_Cooking.PreMatchRecipes)),
                log, nameof(OpenPlan), nameof(ClosePlan)))
        {
            return false;
        }

        if (!Hooks.TryPatch(harmony, typeof(CookingPlan), "the planner's item tally",
                () => AccessTools.Method(typeof(Reducer_Web_Cooking), nameof(Reducer_Web_Cooking.ResolvePredictionTier)),
                log, nameof(CountStackedItems), null, null))
        {
            return false;
        }

        return Hooks.TryPatch(harmony, typeof(CookingPlan), "the planner's tag tally",
            () => AccessTools.Method(typeof(Reducer_Web_Cooking), nameof(Reducer_Web_Cooking.SelectBestMatchedRecipe)),
            log, nameof(CountStackedTags), null, null);
    }

    // Only when the bench holds a stack that counts ahead of its units. This stops reading
    // the bench for the rest of the session once it cannot.
    private static void OpenPlan(State_Web_Cooking state)
    {
        // Cleared first, so a plan from an earlier run never survives an early return or a failed
        // read.
        _plan = null;
        // With counting off or no state, no plan is made and the tallies stay as the game builds
        // them.
        if (!Cooking.IsCountingStacks || state is null)
        {
            return;
        }

        try
        {
            var extras = CookingCounts.Extras(ReadBench(state));
            if (!extras.IsEmpty)
            {
                // Stamped with the frame, so Current can tell this plan from one left over.
                _plan = new Plan(Time.frameCount, extras);
            }
        }
        catch (Exception ex)
        {
            Cooking.Stop("reading the cooking bench", ex);
        }
    }

    // Not reached when an exception kills the reducer mid-pick, which is why the plan
    // also carries its frame.
    private static void ClosePlan()
    {
        _plan = null;
    }

    /// Adds a stack's extra units into an owning key the caller read, naming the reader in
    /// a log line if the sum cannot be written.
    private static void AddTo(Il2CppSystem.Collections.Generic.Dictionary<int, int> tally,
        IReadOnlyDictionary<int, int> extras, string what)
    {
        try
        {
            foreach (var (key, units) in extras)
            {
                // Only keys the tally already holds are raised. Tally {7:1} with extras {7:2, 9:4}
                // becomes {7:3}, and 9 is not added.
                if (tally.ContainsKey(key))
                {
                    tally[key] += units;
                }
            }
        }
        catch (Exception ex)
        {
            // A throw partway through leaves the keys before it already raised.
            Cooking.Stop($"adding to {what}", ex);
        }
    }

    /// The plan while the reducer that started one is still on open's own frame.
    private static Plan? Current()
    {
        var plan = _plan;
        // A plan from this frame, or no plan, is returned as is; one from an earlier frame is
        // cleared, so every later call also gets null.
        if (plan is null || plan.Frame == Time.frameCount)
        {
            return plan;
        }

        _plan = null;
        return null;
    }

    private static List<BenchStack> ReadBench(State_Web_Cooking state)
    {
        var stacks = new List<BenchStack>();
        var bench = state.WorkbenchItems;
        var configs = GameSingleton.Existing<ConfigManager>();
        // A missing bench or config manager gives an empty list rather than a failure.
        if (bench is null || configs is null)
        {
            return stacks;
        }

        // The bench's own copies, not the inventory items behind them: the enforceable
        // search takes exactly these copies' sub-category and count as its budget.
        for (var i = 0; i < bench.Count; i++)
        {
            var benchItem = bench[i];
            // A config id of 0 is treated as no item, and no config lookup is made for it.
            var configId = benchItem?.ConfigId?.Value ?? 0;
            var itemConfig = configId == 0 ? null : configs.Get_Config_Item(configId);
            if (benchItem is null || itemConfig is null)
            {
                continue;
            }

            // A bench copy with no sub-category falls back to the config's, and one with no count
            // counts as 1.
            stacks.Add(new BenchStack(configId, benchItem.SubCategory?.Value ?? itemConfig.SubCategory,
                benchItem.Count?.Value ?? 1, Cooking.UseOf(itemConfig)));
        }

        return stacks;
    }

    private sealed class Plan(int frame, BenchExtras extras)
    {
        public int Frame { get; } = frame;
        public BenchExtras Extras { get; } = extras;

        /// The tally the enforceable search reads its cells and budget from, for
        /// <see cref="CountStackedItems"/> to find again.
        public nint ItemTally { get; set; }

        /// True for the whole picking phase once <see cref="CountStackedTags"/> has run.
        public bool HasCountedTags { get; set; }
    }
}
