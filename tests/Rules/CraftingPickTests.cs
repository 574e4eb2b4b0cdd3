/*
 * Checks the crafting pick rules: a plan that fills each needed kind from whole stacks first and
 * cut stacks after, the order candidates come in, when single units are needed, and how bench
 * units and whole picks are laid out.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class CraftingPickTests
{
    /// <summary>
    /// Candidates default to kind 7, owner 1 and not cut.
    /// </summary>
    private static PickCandidate Stack(long id, int count, bool cut = false, int config = 7, long owner = 1) =>
        new(id, owner, config, count, cut);

    [Fact]
    public void Whole_stacks_that_fit_go_first_and_cut_stacks_give_the_rest()
    {
        // For 10 of kind 7, stack 1's 6 go whole; stack 2's 5 would pass the 4 still needed, so
        // cut stacks 3 and 4 give 2 each.
        var plan = Assert.IsType<PickPlan.Filled>(CraftingPick.Plan(new Dictionary<int, int> { [7] = 10 },
            [Stack(1, 6), Stack(2, 5), Stack(3, 2, cut: true), Stack(4, 8, cut: true)]));
        Assert.Equal(new[] { new WholePick(1, 1) }, plan.Whole);
        Assert.Equal(new[] { new UnitTake(3, 1, 2), new UnitTake(4, 1, 2) }, plan.Units);
    }

    [Fact]
    public void A_kind_left_short_leaves_the_whole_plan_short()
    {
        // Kind 8 needs 3: the cut stack holds only 2 and the uncut 9 is too big to go whole, so
        // the plan is short although kind 7 is met.
        var plan = CraftingPick.Plan(new Dictionary<int, int> { [7] = 3, [8] = 3 },
            [Stack(1, 3), Stack(2, 2, cut: true, config: 8), Stack(3, 9, config: 8)]);
        Assert.IsType<PickPlan.Short>(plan);
    }

    [Fact]
    public void Candidates_go_holder_by_holder_largest_first_and_only_wanted_kinds()
    {
        List<List<PickCandidate>> held = [[Stack(1, 2), Stack(2, 5), Stack(3, 9, config: 8)], [Stack(4, 9, owner: 2)]];
        var ids = CraftingPick.Candidates(held, new Dictionary<int, int> { [7] = 1 }).Select(c => c.ItemId);
        // Holder 1's kind-7 stacks come largest first (2, then 1), its kind-8 stack is dropped,
        // then holder 2's stack 4.
        Assert.Equal(new long[] { 2, 1, 4 }, ids);
    }

    [Fact]
    public void NeedsUnits_asks_whether_a_cut_is_picked_or_with_nothing_picked_whether_any_exists()
    {
        PickCandidate[] candidates = [Stack(1, 3), Stack(2, 3, cut: true)];
        // With nothing picked, the answer is whether any candidate is cut; with a pick list,
        // whether the list holds the cut stack 2.
        Assert.False(CraftingPick.NeedsUnits(null, [Stack(1, 3)]));
        Assert.True(CraftingPick.NeedsUnits(null, candidates));
        Assert.False(CraftingPick.NeedsUnits([], candidates));
        Assert.False(CraftingPick.NeedsUnits([1], candidates));
        Assert.True(CraftingPick.NeedsUnits([1, 2], candidates));
    }

    [Fact]
    public void Bench_units_are_placed_before_whole_stacks_and_only_bench_stacks_are_kept()
    {
        WholePick[] whole = [new(5, 9), new(6, 1)];
        // Bench unit 3 comes first, then the whole picks in their order; with 9 passed, only pick
        // 5, whose second value is 9, stays on the bench.
        Assert.Equal(new[] { (3L, 1L), (5L, 9L), (6L, 1L) }, CraftingPick.Picks([new BenchUnit(3, 1)], whole));
        Assert.Equal(new long[] { 5 }, CraftingPick.KeptOnBench(whole, 9));
    }
}
