/*
 * Works out per-item stack limits from the game's item rows and a wanted size per category. Plan
 * builds a StackPlan of raised limits plus the items that become stackable for the first time.
 * LimitFor reads that plan for one item, and Describe summarises it per category. Helper sets pick
 * out cooked outputs and items that never spoil.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stacking.Core;

public static class StackLimits
{
    public const int Highest = 999;

    /// <summary>
    /// Bounds a wanted size to 0..999: Clamp(1500) gives 999, Clamp(-4) gives 0.
    /// </summary>
    public static int Clamp(int wanted) => Math.Clamp(wanted, 0, Highest);

    /// <summary>
    /// Gathers result ids from all four outcome grades; ids of zero or below are dropped, and
    /// duplicates collapse in the set.
    /// </summary>
    public static IReadOnlySet<int> CookedItems(IEnumerable<RecipeOutputs> recipes)
        => recipes.SelectMany(recipe => new[] { recipe.Perfect, recipe.Good, recipe.Normal, recipe.Fail })
            .Where(id => id > 0)
            .ToHashSet();

    /// <summary>
    /// An item counts as never spoiling when its Life is zero or negative.
    /// </summary>
    public static IReadOnlySet<int> NeverSpoiling(IEnumerable<ItemRow> gameRows)
        => gameRows.Where(row => row.Life <= 0).Select(row => row.Id).ToHashSet();

    public static StackPlan Plan(
        IEnumerable<ItemRow> gameRows,
        IReadOnlyDictionary<int, int> wantedByCategory,
        bool canGuardFreshness)
    {
        var limits = new Dictionary<int, int>();
        var newlyStackable = new HashSet<int>();
        foreach (var row in gameRows)
        {
            if (KeepsItsLimit(row)) continue;
            // Skips a row whose category has no wanted size or whose wanted size would not raise
            // it: a game limit of 20 with 20 wanted is skipped, and with 50 wanted it goes on.
            if (!wantedByCategory.TryGetValue(row.Category, out var wanted) || wanted <= row.StackLimit) continue;
            // A game limit of 0 or 1 means the item did not stack before, so it is raised only
            // when canGuardFreshness holds, and it is also recorded as newly stackable.
            var isNewlyStackable = row.StackLimit <= 1;
            if (isNewlyStackable && !canGuardFreshness) continue;
            limits[row.Id] = wanted;
            if (isNewlyStackable) newlyStackable.Add(row.Id);
        }
        return new StackPlan(limits, newlyStackable);
    }

    /// <summary>
    /// Returns a new set holding the union of both inputs, leaving both inputs unchanged.
    /// </summary>
    public static IReadOnlySet<int> GuardedWhileWriting(
        IReadOnlySet<int> guardedNow, IReadOnlySet<int> planned)
    {
        var both = new HashSet<int>(guardedNow);
        both.UnionWith(planned);
        return both;
    }

    /// <summary>The stack size for an item: the wanted one where the plan has it, the game default everywhere else.</summary>
    public static int LimitFor(StackPlan plan, ItemRow gameRow)
        => plan.Limits.TryGetValue(gameRow.Id, out var wanted) ? wanted : gameRow.StackLimit;

    /// <summary>
    /// Lazily yields one line per category, ordered by category key.
    /// </summary>
    public static IEnumerable<string> Describe(IEnumerable<ItemRow> gameRows, StackPlan plan, Func<int, string> categoryName)
    {
        foreach (var group in gameRows.GroupBy(row => row.Category).OrderBy(group => group.Key))
        {
            int low = group.Min(row => row.StackLimit), high = group.Max(row => row.StackLimit);
            int raised = group.Count(row => plan.Limits.ContainsKey(row.Id));
            int newlyStackable = group.Count(row => plan.NewlyStackable.Contains(row.Id));
            int kept = group.Count(HasUses);
            // Leaves out rows with uses, so no item is counted in both the kept and cooked
            // columns.
            int cooked = group.Count(row => row.IsCooked && !HasUses(row));
            // Game limits of 10 and 99 print as "10-99"; equal limits print as a single number.
            string limit = low == high ? $"{low}" : $"{low}-{high}";
            yield return $"{categoryName(group.Key)}: {group.Count()} items, game limit {limit}, {raised} raised ({newlyStackable} newly stackable), {kept} kept for having uses, {cooked} kept as cooked dishes";
        }
    }

    private static bool KeepsItsLimit(ItemRow row)
        => HasUses(row)
            || row.IsCooked;

    /// <summary>
    /// True for Uses above 1, or for negative Uses on a usable item; Uses of 1 gives false, and
    /// Uses of -1 on a usable item gives true.
    /// </summary>
    private static bool HasUses(ItemRow row)
        => row.Uses > 1 || (row.Uses < 0 && row.IsUsable);
}
