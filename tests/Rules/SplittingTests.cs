/*
 * Tests Splitting, which plans what a drag or right click of a stack does in a bag grid. KindFor
 * maps shift and ctrl to a split kind and ForDrop turns no kind into a join. Plan or
 * PlanRightClick then returns a plan: leave it to the game, refuse with a reason, start a new
 * stack on a cell, join a stack, or let the player choose. MatchOf says whether two stacks count
 * as the same, and LandingOf with Explain report where an item ended up.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class SplittingTests
{
    private static readonly Cell Origin = new(0, 0);

    /// <summary>
    /// A bag four cells wide and three high holding the given items.
    /// </summary>
    private static BagGrid Bag(params GridItem[] items) => new(4, 3, items);

    /// <summary>
    /// A one-cell item at x and y, five units by default, matching the dragged stack.
    /// </summary>
    private static GridItem At(long id, int x, int y, int count = 5, StackMatch match = StackMatch.Same) =>
        new(id, new Footprint(x, y, 1, 1), count, match);

    /// <summary>
    /// Dragged stack 1 of count units, one row high and width wide, placed at x and y, with the
    /// cursor cell if there is one.
    /// </summary>
    private static StackDrag Drag(int count, int x = 0, int y = 0, Cell? cursor = null, int width = 1) =>
        new(1, count, width, 1, new Cell(x, y), cursor);

    /// <summary>
    /// Null for any plan that is not a refusal.
    /// </summary>
    private static Refusal? Reason(SplitPlan plan) => (plan as SplitPlan.Refused)?.Reason;

    [Theory]
    [InlineData(true, true, SplitKind.Choose)]
    [InlineData(true, false, SplitKind.Half)]
    [InlineData(false, true, SplitKind.One)]
    [InlineData(false, false, SplitKind.None)]
    public void KindFor_reads_the_held_modifiers(bool shift, bool ctrl, SplitKind kind) =>
        Assert.Equal(kind, Splitting.KindFor(shift, ctrl));

    [Fact]
    public void A_plain_drop_is_a_join_and_only_a_join_moves_a_stack_of_one()
    {
        Assert.Equal(SplitKind.Join, Splitting.ForDrop(SplitKind.None));
        Assert.Equal(SplitKind.Half, Splitting.ForDrop(SplitKind.Half));
        Assert.Equal(1, Splitting.SmallestStack(SplitKind.Join));
        Assert.Equal(2, Splitting.SmallestStack(SplitKind.One));
    }

    [Theory]
    [InlineData(true, 10f, 0f, 1f, int.MaxValue)]
    [InlineData(false, 5f, 5f, 1f, 0)]
    [InlineData(false, 3f, 0f, 1.5f, 2)]
    public void UnitsWeightAllows_caps_only_another_bag_by_its_room(bool sameBag, float max, float current,
        float unit, int expected) =>
        Assert.Equal(expected, Splitting.UnitsWeightAllows(sameBag, true, max, current, unit));

    [Fact]
    public void Plan_leaves_no_modifier_a_single_unit_and_one_unit_stations_to_the_game()
    {
        // Plan's last two arguments act as the stack limit and the units the weight allows, as the
        // TooHeavy and capped-join cases show.
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.None, Drag(5), Bag(), 20, 99));
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.Half, Drag(1), Bag(), 20, 99));
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.Half, Drag(5), Bag() with { TakesOneUnit = true }, 20, 99));
    }

    [Fact]
    public void Plan_refuses_with_the_reason_that_stops_the_split()
    {
        // In order: a station bag, a two-wide stack at x 3 running past the four-wide grid, a cell
        // holding another item, a matching stack in another condition, a full stack of 20, and no
        // weight allowance.
        Assert.Equal(Refusal.OwnRules, Reason(Splitting.Plan(SplitKind.Half, Drag(6), Bag() with { IsStation = true }, 20, 99)));
        Assert.Equal(Refusal.NoRoom, Reason(Splitting.Plan(SplitKind.Half, Drag(6, 3, width: 2), Bag(), 20, 99)));
        Assert.Equal(Refusal.NoRoom, Reason(Splitting.Plan(SplitKind.Half, Drag(6), Bag(At(2, 0, 0, match: StackMatch.OtherItem)), 20, 99)));
        Assert.Equal(Refusal.OtherCondition, Reason(Splitting.Plan(SplitKind.Half, Drag(6), Bag(At(2, 0, 0, match: StackMatch.OtherCondition)), 20, 99)));
        Assert.Equal(Refusal.StackFull, Reason(Splitting.Plan(SplitKind.Half, Drag(6), Bag(At(2, 0, 0, count: 20)), 20, 99)));
        Assert.Equal(Refusal.TooHeavy, Reason(Splitting.Plan(SplitKind.Half, Drag(6), Bag(), 20, 0)));
    }

    [Fact]
    public void A_split_onto_free_cells_keeps_one_unit_behind()
    {
        // Half of 7 moves 3, and One with chosenUnits 50 moves 6, one less than the stack. Choose
        // on 7 carries those same 6 and 3, but on a stack of 2 it moves 1 at once.
        Assert.Equal(new SplitPlan.NewStack(Origin, 3), Splitting.Plan(SplitKind.Half, Drag(7), Bag(), 20, 99));
        Assert.Equal(new SplitPlan.NewStack(Origin, 6), Splitting.Plan(SplitKind.One, Drag(7), Bag(), 20, 99, chosenUnits: 50));
        Assert.Equal(new SplitPlan.Choose(6, 3), Splitting.Plan(SplitKind.Choose, Drag(7), Bag(), 20, 99));
        Assert.Equal(new SplitPlan.NewStack(Origin, 1), Splitting.Plan(SplitKind.Choose, Drag(2), Bag(), 20, 99));
    }

    [Fact]
    public void A_split_onto_a_matching_stack_is_capped_by_its_room_and_the_weight()
    {
        var bag = Bag(At(2, 0, 0, count: 15));
        // The target holds 15 of 20, so 5 fit and half of 10 is also 5; a weight allowance of 3
        // lowers the move to 3.
        Assert.Equal(new SplitPlan.JoinStack(2, 3), Splitting.Plan(SplitKind.Half, Drag(10), bag, 20, 3));
        Assert.Equal(new SplitPlan.JoinStack(2, 5), Splitting.Plan(SplitKind.Half, Drag(10), bag, 20, 99));
    }

    [Fact]
    public void The_target_is_the_stack_under_the_cursor_else_the_only_one_touched()
    {
        // A two-wide drag at the origin covers both stacks. With no cursor it is refused, and with
        // the cursor on (1, 0) stack 3 is the target.
        var bag = Bag(At(2, 0, 0), At(3, 1, 0));
        Assert.Equal(Refusal.NoRoom, Reason(Splitting.Plan(SplitKind.One, Drag(6, width: 2), bag, 20, 99)));
        Assert.Equal(new SplitPlan.JoinStack(3, 1), Splitting.Plan(SplitKind.One, Drag(6, cursor: new Cell(1, 0), width: 2), bag, 20, 99));
    }

    [Fact]
    public void A_plain_drop_joins_the_stack_under_the_cursor_even_a_stack_of_one()
    {
        // A plain drop moves the whole count: 1 unit under the cursor joins, and 9 dropped on the
        // stack add only the 5 that fit beside its 15.
        var bag = Bag(At(2, 2, 1, count: 15));
        Assert.Equal(new SplitPlan.JoinStack(2, 1), Splitting.Plan(SplitKind.Join, Drag(1, cursor: new Cell(2, 1)), bag, 20, 99));
        Assert.Equal(new SplitPlan.JoinStack(2, 5), Splitting.Plan(SplitKind.Join, Drag(9, 2, 1), bag, 20, 99));
    }

    [Fact]
    public void A_plain_drop_that_cannot_join_is_left_to_the_game_not_refused()
    {
        // Each of these would be refused as a split, but as a plain drop it is handed to the game.
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.Join, Drag(4), Bag(At(2, 0, 0)) with { IsStation = true }, 20, 99));
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.Join, Drag(4), Bag(At(2, 0, 0, match: StackMatch.OtherCondition)), 20, 99));
        Assert.IsType<SplitPlan.Vanilla>(Splitting.Plan(SplitKind.Join, Drag(4), Bag(At(2, 0, 0, count: 20)), 20, 99));
    }

    [Fact]
    public void A_right_click_splits_onto_the_nearest_free_cell()
    {
        // The stack at (1, 1) splits onto (1, 0), a stack of one is left to the game, and a
        // one-cell bag has no free cell.
        var bag = Bag(At(1, 1, 1, count: 6));
        Assert.Equal(new SplitPlan.NewStack(new Cell(1, 0), 3), Splitting.PlanRightClick(SplitKind.Half, Drag(6, 1, 1), bag));
        Assert.IsType<SplitPlan.Vanilla>(Splitting.PlanRightClick(SplitKind.Half, Drag(1, 1, 1), bag));
        Assert.Equal(Refusal.OwnRules, Reason(Splitting.PlanRightClick(SplitKind.Half, Drag(6, 1, 1), bag with { HasOwnRules = true })));
        Assert.Equal(Refusal.NoRoom, Reason(Splitting.PlanRightClick(SplitKind.One, Drag(6), new BagGrid(1, 1, [At(1, 0, 0)]))));
    }

    [Fact]
    public void NearestFreeCell_skips_blocked_cells_and_keeps_the_first_of_a_tie()
    {
        // From (1, 1) a one-cell item goes to (1, 0), or to (0, 1) when (1, 0) is blocked, and a
        // two-by-two item goes to (2, 1).
        var bag = Bag(At(1, 1, 1));
        Assert.Equal(new Cell(1, 0), Splitting.NearestFreeCell(bag, 1, 1, new Cell(1, 1)));
        Assert.Equal(new Cell(0, 1), Splitting.NearestFreeCell(bag with { Blocked = [new Cell(1, 0)] }, 1, 1, new Cell(1, 1)));
        Assert.Equal(new Cell(2, 1), Splitting.NearestFreeCell(bag, 2, 2, new Cell(1, 1)));
    }

    [Fact]
    public void MatchOf_tells_other_items_conditions_and_freshness_apart()
    {
        // Stale differs only in time left, which matters only when MatchOf's fourth argument is
        // true; with the third argument false, even identical facts are in another condition.
        var fresh = new Freshness(0, 10, 0, 1, 1, 1);
        var facts = new StackFacts(7, false, false, false, fresh);
        var stale = facts with { Freshness = fresh with { TimeLeft = 20 } };
        Assert.Equal(StackMatch.OtherItem, Splitting.MatchOf(facts, facts with { ConfigId = 8 }, true, false, false, 0));
        Assert.Equal(StackMatch.OtherCondition, Splitting.MatchOf(facts, facts with { HasOwnWeight = true }, true, false, false, 0));
        Assert.Equal(StackMatch.OtherCondition, Splitting.MatchOf(facts, facts, false, false, false, 0));
        Assert.Equal(StackMatch.OtherCondition, Splitting.MatchOf(facts, facts with { IsPolluted = true }, true, false, false, 0));
        Assert.Equal(StackMatch.OtherCondition, Splitting.MatchOf(facts, stale, true, true, false, 0));
        Assert.Equal(StackMatch.Same, Splitting.MatchOf(facts, stale, true, false, false, 0));
    }

    [Fact]
    public void Every_refusal_and_landing_has_its_own_words()
    {
        // Explain must give six distinct texts across the Refusal values.
        Assert.Equal(6, Enum.GetValues<Refusal>().Select(r => Splitting.Explain(r)).Distinct().Count());
        // The first owner and cell are compared with the second: both equal is where dropped, only
        // the owner equal is elsewhere in the bag, and another owner is on the ground.
        Assert.Equal(Landing.WhereDropped, Splitting.LandingOf(1, Origin, 1, Origin));
        Assert.Equal(Landing.ElsewhereInBag, Splitting.LandingOf(1, new Cell(1, 0), 1, Origin));
        Assert.Equal(Landing.OnTheGround, Splitting.LandingOf(2, Origin, 1, Origin));
        Assert.Null(Splitting.Explain(Landing.WhereDropped));
        Assert.NotEqual(Splitting.Explain(Landing.ElsewhereInBag), Splitting.Explain(Landing.OnTheGround));
    }
}
