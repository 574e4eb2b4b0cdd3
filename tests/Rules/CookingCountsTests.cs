/*
 * Checks the cooking counts: Extras totals the units past the first in each stack, by item and by
 * tag, and a SettleLedger, opened from needs by item and a list of stack ids, hands out extra
 * units only while the need lasts.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class CookingCountsTests
{
    /// <summary>
    /// Shared uses for the rows; only rows built with Food add extras in these tests.
    /// </summary>
    private static readonly ItemUse Food = new(10, 1), Appliance = new(10, 4), Single = new(1, 1);

    [Fact]
    public void Extras_count_every_unit_past_the_first_by_item_and_by_tag()
    {
        // Item 7's stacks of 5 and 2 give 4 and 1, so 5 by item and 5 for tag 3; item 8's single
        // unit, item 11's empty stack and the Appliance and Single rows give none.
        var extras = CookingCounts.Extras(
        [
            new(7, 3, 5, Food), new(7, 3, 2, Food), new(8, 3, 1, Food),
            new(9, 3, 6, Appliance), new(10, 3, 6, Single), new(11, 5, 0, Food),
        ]);
        Assert.Equal(new Dictionary<int, int> { [7] = 5 }, extras.ByItem);
        Assert.Equal(new Dictionary<int, int> { [3] = 5 }, extras.ByTag);
        Assert.True(CookingCounts.Extras([new(9, 3, 6, Appliance)]).IsEmpty);
    }

    [Fact]
    public void Settling_drains_the_shared_need_so_later_stacks_give_less()
    {
        var ledger = SettleLedger.Open([new Dictionary<int, int> { [7] = 2 }, new Dictionary<int, int> { [7] = 3 }], [100, 101, 102]);
        Assert.Equal(2, ledger.ExtraUnits(100, 7, 3, Food));
        // The need drains as stacks settle: stack 100 of 3 gives 2, then 101 of 4 only 1, and 102
        // nothing.
        Assert.Equal(1, ledger.ExtraUnits(101, 7, 4, Food));
        Assert.Equal(0, ledger.ExtraUnits(102, 7, 4, Food));
    }

    [Fact]
    public void Settling_gives_nothing_off_the_bench_twice_without_need_or_for_whole_counted_items()
    {
        var ledger = SettleLedger.Open([new Dictionary<int, int> { [7] = 9, [9] = 9 }], [100, 101, 102]);
        // Stack 555 is not among the opened ids, so it gets nothing.
        Assert.Equal(0, ledger.ExtraUnits(555, 7, 5, Food));
        // Stack 100 of 5 gives the 4 past its first; asking for it again gives 0.
        Assert.Equal(4, ledger.ExtraUnits(100, 7, 5, Food));
        Assert.Equal(0, ledger.ExtraUnits(100, 7, 5, Food));
        // Item 8 has no need, and item 9 used as Appliance counts whole, so both give 0.
        Assert.Equal(0, ledger.ExtraUnits(101, 8, 5, Food));
        Assert.Equal(0, ledger.ExtraUnits(102, 9, 5, Appliance));
    }
}
