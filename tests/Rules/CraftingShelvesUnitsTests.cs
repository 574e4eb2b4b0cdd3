/*
 * Tests two crafting helpers over fakes. CraftingShelves is walked owner by owner with Start, Add
 * and EndOwner, and is then asked whether it can fill a list of needed counts per kind.
 * CraftingUnits.Take cuts units off stacks onto a bench through a station callback, and puts them
 * back with a move callback when a step fails. The second class keeps a fake item table, a list of
 * ids moved back, and an id counter that the fake station uses, so tests can check which ids each
 * outcome reports.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class CraftingShelvesTests
{
    /// <summary>
    /// A need of ten units of kind 7, as the pairs of kind and count that CanFill takes.
    /// </summary>
    private static readonly KeyValuePair<int, int>[] TenOfSeven = [new(7, 10)];

    /// <summary>
    /// Starts with the pair that the last test expects IsBuiltFor to accept, then adds each owner's
    /// tuples and closes that owner with EndOwner, so the order of owners is kept.
    /// </summary>
    private static CraftingShelves Walk(params (int Config, int Count, bool Cut)[][] owners)
    {
        var shelves = new CraftingShelves();
        shelves.Start(1, 2);
        foreach (var owner in owners)
        {
            foreach (var (config, count, cut) in owner) shelves.Add(config, count, cut);
            shelves.EndOwner();
        }
        return shelves;
    }

    [Fact]
    public void CanFill_needs_cut_units_for_what_the_whole_stacks_leave()
    {
        // Taking the 6 whole leaves 4, and the whole 5 would overshoot, so the 4 must come from
        // the cut stack: 4 cut units are enough and 3 are not.
        Assert.True(Walk([(7, 6, false), (7, 5, false), (7, 4, true)]).CanFill(TenOfSeven));
        Assert.False(Walk([(7, 6, false), (7, 5, false), (7, 3, true)]).CanFill(TenOfSeven));
    }

    [Fact]
    public void Each_owner_is_sorted_largest_first_but_owners_keep_their_order()
    {
        // Within one owner, 5 and 6 are taken as 6 then 5, so this gives the same outcome as the
        // first test.
        Assert.True(Walk([(7, 5, false), (7, 6, false), (7, 4, true)]).CanFill(TenOfSeven));
        // Across owners the order stays: the first owner's 5 is taken whole, leaving 5, the 6
        // overshoots, and the cut 4 falls one short.
        Assert.False(Walk([(7, 5, false)], [(7, 6, false), (7, 4, true)]).CanFill(TenOfSeven));
    }

    [Fact]
    public void CanFill_refuses_without_any_needed_cut_or_with_an_unseen_kind()
    {
        // The whole 10 covers the count, yet the test expects false because no cut stack of the
        // needed kind 7 exists.
        Assert.False(Walk([(7, 10, false), (8, 4, true)]).CanFill(TenOfSeven));
        // Kind 9 was never added, so a need of one fails, while the next assertion shows that a
        // zero need of an unseen kind does not block.
        Assert.False(Walk([(7, 10, true)]).CanFill([new(7, 10), new(9, 1)]));
        Assert.True(Walk([(7, 10, true)]).CanFill([new(7, 10), new(9, 0)]));
    }

    [Fact]
    public void Cut_kinds_are_listed_once_in_order_and_a_new_walk_forgets_them()
    {
        // Kind 8 is cut twice but listed once, in first-seen order.
        var shelves = Walk([(8, 2, true), (7, 1, true), (8, 3, true)]);
        Assert.Equal(new[] { 8, 7 }, shelves.CutConfigs);
        Assert.True(shelves.CanFill([new(7, 1)]));
        // Start clears the cut kinds even with the same arguments, so the need that passed just
        // before now fails.
        shelves.Start(1, 2);
        Assert.False(shelves.IsCut(7));
        Assert.False(shelves.HasAnyCut);
        Assert.False(shelves.CanFill([new(7, 1)]));
    }

    [Fact]
    public void A_walk_is_reused_only_for_the_same_state_and_items_until_forgotten()
    {
        // A walk with no owners still calls Start(1, 2).
        var shelves = Walk();
        Assert.True(shelves.IsBuiltFor(1, 2));
        Assert.False(shelves.IsBuiltFor(1, 3));
        // After Forget, even the pair the shelves were built for no longer matches.
        shelves.Forget();
        Assert.False(shelves.IsBuiltFor(1, 2));
    }
}

public class CraftingUnitsTests
{
    private const long Bench = 99;
    /// <summary>
    /// Item 10 has owner 1 and two units, going by how OwnerId and Count are used below.
    /// </summary>
    private readonly Dictionary<long, Placed> _items = new() { [10] = new(1, default, 2) };
    private readonly List<long> _movedBack = [];
    /// <summary>
    /// Ids for the remainder of each cut stack; the first is 100, which the expected results below
    /// refer to.
    /// </summary>
    private long _nextId = 100;

    /// <summary>
    /// Known ids are Found and any other id is Gone.
    /// </summary>
    private ItemLookup Find(long id) =>
        _items.TryGetValue(id, out var item) ? new ItemLookup.Found(item) : new ItemLookup.Gone();

    /// Cuts one unit onto the bench under the old id; the rest gets a new id, as the station does.
    private StationReport TakeOne(long stackId, long owner)
    {
        // The remainder takes a new id, keeps the old owner and loses one unit, while the old id
        // now names a single unit on the bench: a stack 10 of two becomes unit 10 on the bench
        // plus stack 100 of one.
        var rest = _nextId++;
        _items[rest] = _items[stackId] with { Count = _items[stackId].Count - 1 };
        _items[stackId] = new Placed(Bench, default, 1);
        return new StationReport(StationOutcome.OneUnitIn, [], rest);
    }

    /// <summary>
    /// Records each unit sent back, gives it the requested owner, and reports success every time.
    /// </summary>
    private bool MoveBack(long unitId, long owner)
    {
        _movedBack.Add(unitId);
        _items[unitId] = _items[unitId] with { OwnerId = owner };
        return true;
    }

    private UnitsTaken Take(Func<long, long, StationReport> takeOne, params UnitTake[] takes) =>
        CraftingUnits.Take(Find, takes, Bench, takeOne, MoveBack);

    [Fact]
    public void Units_are_cut_one_at_a_time_and_a_last_unit_moves_whole()
    {
        // Read UnitTake as stack, container and units. One cut leaves stack 100 with a single
        // unit, and that unit is then picked whole rather than cut.
        var landed = Assert.IsType<UnitsTaken.Landed>(Take(TakeOne, new UnitTake(10, 1, 2)));
        Assert.Equal(new[] { new BenchUnit(10, 1) }, landed.OnBench);
        Assert.Equal(new[] { new WholePick(100, 1) }, landed.Whole);
    }

    [Fact]
    public void A_stack_that_runs_out_stops_the_take_and_puts_the_units_back()
    {
        // Three units from a stack of two: after the cut and the whole pick nothing is left, so
        // the take stops, unit 10 goes back to owner 1, and nothing stays on the bench.
        var back = Assert.IsType<UnitsTaken.PutBack>(Take(TakeOne, new UnitTake(10, 1, 3)));
        Assert.Equal(new[] { "stack 100 ran out after 2 of 3 units" }, back.Notes);
        Assert.Empty(back.StillOnBench);
        Assert.Equal(new long[] { 10 }, _movedBack);
        Assert.Equal(1, _items[10].OwnerId);
    }

    [Fact]
    public void A_stack_no_longer_where_it_was_planned_stops_the_take()
    {
        // The plan names container 2, but the table has stack 10 under owner 1.
        var back = Assert.IsType<UnitsTaken.PutBack>(Take(TakeOne, new UnitTake(10, 2, 1)));
        Assert.Equal(new[] { "stack 10 is no longer in container 2" }, back.Notes);
    }

    [Fact]
    public void A_take_that_throws_is_reported_with_its_step()
    {
        // The note starts with the failed step, followed by the exception's type and message.
        var back = Assert.IsType<UnitsTaken.PutBack>(Take((_, _) => throw new InvalidOperationException("jammed"),
            new UnitTake(10, 1, 1)));
        Assert.StartsWith("taking one unit off stack 10 failed: System.InvalidOperationException: jammed", back.Notes[0]);
    }

    [Fact]
    public void A_unit_that_landed_despite_a_bad_report_is_still_put_back()
    {
        // The fake still moves the unit onto the bench but reports another outcome; the unit is
        // put back all the same.
        var back = Assert.IsType<UnitsTaken.PutBack>(Take((id, owner) => TakeOne(id, owner) with { Outcome = StationOutcome.LeftDetached },
            new UnitTake(10, 1, 1)));
        Assert.Equal(new[] { "one unit of stack 10 did not land on bench 99 (LeftDetached)" }, back.Notes);
        Assert.Equal(new long[] { 10 }, _movedBack);
    }

    [Fact]
    public void PutBack_keeps_units_it_cannot_send_back_or_read()
    {
        // Units 10 and 20 sit on the bench and 30 does not; the move-back callback fails every
        // time.
        _items[10] = new(Bench, default, 1);
        _items[20] = new(Bench, default, 1);
        _items[30] = new(5, default, 1);
        ItemLookup Lookup(long id) => id == 20 ? new ItemLookup.Unreadable("busy") : Find(id);
        var back = CraftingUnits.PutBack(Lookup, Bench, [new(10, 1), new(20, 1), new(30, 1)], (_, _) => false, "why");
        // Unit 10 is kept because its move failed and 20 because it could not be read; 30, found
        // off the bench, is not listed. The given reason leads the notes.
        Assert.Equal(new[] { new BenchUnit(10, 1), new BenchUnit(20, 1) }, back.StillOnBench);
        Assert.Equal(new[] { "why", "unit 20 could not be read (busy), so it may still be on the bench" }, back.Notes);
    }
}
