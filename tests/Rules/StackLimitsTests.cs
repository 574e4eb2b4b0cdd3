/*
 * Tests StackLimits, which plans new stack limits from item rows and the wanted size per category,
 * and TableWatch, which decides whether the item tables changed. Plan returns the limits to write
 * and the items that become stackable. LimitFor, Describe, CookedItems, NeverSpoiling and
 * GuardedWhileWriting read from the rows or the plan.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class StackLimitsTests
{
    /// <summary>
    /// Arguments in order: id, category, current limit, uses, life, cooked and usable.
    /// </summary>
    private static ItemRow Row(int id, int category, int limit, int uses = 1, int life = 5, bool cooked = false,
        bool usable = false) => new(id, category, limit, uses, life, cooked, usable);

    [Fact]
    public void Plan_raises_rows_below_the_wanted_size_but_keeps_items_with_uses_and_dishes()
    {
        ItemRow[] rows =
        [
            Row(1, 1, 20), Row(2, 1, 50), Row(3, 1, 1), Row(4, 1, 10, uses: 3),
            Row(5, 1, 10, uses: -1, usable: true), Row(6, 1, 10, cooked: true), Row(7, 2, 10), Row(8, 1, 10, uses: -1),
        ];
        // Category 1 wants 50. Item 2 is already at 50 and item 7 is in category 2. Uses of 3, a
        // usable item and a cooked dish keep their limits, while uses of -1 alone do not. Item 3
        // at limit 1 becomes newly stackable.
        var plan = StackLimits.Plan(rows, new Dictionary<int, int> { [1] = 50 }, canGuardFreshness: true);
        Assert.Equal(new Dictionary<int, int> { [1] = 50, [3] = 50, [8] = 50 }, plan.Limits.OrderBy(p => p.Key));
        Assert.Equal(new[] { 3 }, plan.NewlyStackable);
        // LimitFor gives the planned limit when there is one, else the row's own.
        Assert.Equal(50, StackLimits.LimitFor(plan, rows[0]));
        Assert.Equal(10, StackLimits.LimitFor(plan, rows[3]));
    }

    [Fact]
    public void Without_a_freshness_guard_items_that_never_stacked_stay_unstacked()
    {
        // With freshness not guarded, the item at limit 0 is neither raised nor listed as newly
        // stackable.
        var plan = StackLimits.Plan([Row(1, 1, 0), Row(2, 1, 20)], new Dictionary<int, int> { [1] = 50 }, false);
        Assert.Equal(new[] { 2 }, plan.Limits.Keys);
        Assert.Empty(plan.NewlyStackable);
    }

    [Fact]
    public void Wanted_sizes_are_clamped_to_0_through_999()
    {
        Assert.Equal(999, StackLimits.Clamp(1500));
        Assert.Equal(0, StackLimits.Clamp(-4));
    }

    [Fact]
    public void Cooked_items_come_from_every_grade_and_never_spoiling_ones_have_no_life()
    {
        // CookedItems gathers ids from every field of each entry, leaving out 0 and -1; life 0 and
        // -1 both count as never spoiling.
        Assert.Equal(new[] { 3, 4, 5 }, StackLimits.CookedItems([new(3, 4, 0, -1), new(5, 3, 4, 0)]).Order());
        Assert.Equal(new[] { 1, 2 }, StackLimits.NeverSpoiling([Row(1, 1, 1, life: 0), Row(2, 1, 1, life: -1), Row(3, 1, 1)]).Order());
    }

    [Fact]
    public void While_writing_both_the_guarded_and_the_planned_items_are_guarded()
    {
        HashSet<int> now = [1], planned = [2];
        // The result is a new set, and the guarded set passed in stays as it was.
        Assert.Equal(new[] { 1, 2 }, StackLimits.GuardedWhileWriting(now, planned).Order());
        Assert.Equal(new[] { 1 }, now);
    }

    [Fact]
    public void Describe_sums_up_each_category_in_order()
    {
        // In category 1, item 4 has uses and is cooked, and counts only under uses. Limits 10, 99
        // and 1 give the range 1-99, and categories are listed in ascending order whatever the row
        // order.
        ItemRow[] rows = [Row(1, 2, 10), Row(2, 1, 10, uses: 3), Row(3, 1, 99, cooked: true), Row(4, 1, 1, uses: 3, cooked: true)];
        var plan = StackLimits.Plan(rows, new Dictionary<int, int> { [1] = 50, [2] = 50 }, true);
        Assert.Equal(new[]
        {
            "c1: 3 items, game limit 1-99, 0 raised (0 newly stackable), 2 kept for having uses, 1 kept as cooked dishes",
            "c2: 1 items, game limit 10, 1 raised (0 newly stackable), 0 kept for having uses, 0 kept as cooked dishes",
        }, StackLimits.Describe(rows, plan, category => "c" + category));
    }

    [Fact]
    public void Tables_are_unchanged_only_with_the_same_stamp_and_every_canary_intact()
    {
        // A missing earlier stamp, a changed field, or a canary whose two values differ each mean
        // the tables changed.
        var stamp = new TableStamp(10, 2, 20, 3);
        Canary[] intact = [new(8, 8)];
        Assert.False(TableWatch.IsUnchanged(null, stamp, intact));
        Assert.False(TableWatch.IsUnchanged(stamp with { Items = 11 }, stamp, intact));
        Assert.False(TableWatch.IsUnchanged(stamp, stamp, [new(8, 8), new(8, 6)]));
        Assert.True(TableWatch.IsUnchanged(stamp, stamp, intact));
    }

    [Fact]
    public void Canaries_are_all_ids_up_to_eight_else_an_even_spread_with_both_ends()
    {
        // Up to eight ids come back sorted, and fifteen ids give eight from 1 to 15 in steps of
        // two.
        Assert.Equal(new[] { 2, 5, 9 }, TableWatch.PickCanaries([9, 2, 5]));
        Assert.Equal(new[] { 1, 3, 5, 7, 9, 11, 13, 15 }, TableWatch.PickCanaries(Enumerable.Range(1, 15).Reverse()));
    }
}
