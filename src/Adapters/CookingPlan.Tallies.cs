/*
 * The other half of CookingPlan: the prefixes that raise the planner's tallies. CountStackedItems
 * runs before ResolvePredictionTier and raises the item tally by the plan's extra units per item;
 * CountStackedTags runs before SelectBestMatchedRecipe and raises the tag tally by the extra units
 * per tag. Each tally is raised once per plan, however often the planner calls back with it.
 */
using Stacking.Core;

namespace Stacking.Adapters;

internal static partial class CookingPlan
{
    /// The item tally the planner resolves its tier from, raised by every extra unit of a
    /// bench stack. The same tally handed in again is left as it is.
    private static void CountStackedItems(Il2CppSystem.Collections.Generic.Dictionary<int, int>? itemCounts)
    {
        // Without a plan for this frame, or with the tally it already raised, nothing is added.
        if (Current() is not { } plan || itemCounts is null || plan.ItemTally == itemCounts.Pointer)
        {
            return;
        }

        plan.ItemTally = itemCounts.Pointer;
        AddTo(itemCounts, plan.Extras.ByItem, "the planner's item tally");
    }

    /// The tag tally the planner picks its recipe from, raised once for the picking phase.
    private static void CountStackedTags(Il2CppSystem.Collections.Generic.Dictionary<int, int>? tagCounts)
    {
        if (Current() is not { } plan || tagCounts is null || plan.HasCountedTags)
        {
            return;
        }

        plan.HasCountedTags = true;
        AddTo(tagCounts, plan.Extras.ByTag, "the planner's tag tally");
    }
}
