/*
 * Checks the station move rules against an in-memory store whose failures each test switches on.
 * Each test puts item 1 at a fixed cell, runs TakeOne or SendBack through a helper, then asserts
 * the reported outcome, the notes and the items left in the store. The store hands out ids from
 * 100 upward, so the first added stack is expected at id 100. Failures come from the
 * SetCountThrows flag, the Unreadable set and a swapped OnAdd delegate; some are set inside the
 * replay callback so that they strike partway through a move.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class StationMovesTests
{
    /// <summary>
    /// The store counts any owner at or above 20 as a station, so owner 30 is a station and owner 5
    /// is not.
    /// </summary>
    private const long Bag = 10, Station = 20, Ground = 0;
    private static readonly Cell Spot = new(2, 1);

    /// An in-memory store: owner 0 is the ground, and failures are switched on by the tests.
    private sealed class Store : IStationStore
    {
        public readonly Dictionary<long, Placed> Items = new();
        /// <summary>
        /// Ids that Find reports as Unreadable with the reason "busy".
        /// </summary>
        public readonly HashSet<long> Unreadable = [];
        /// <summary>
        /// When set, SetCount throws before it assigns, so the stored count stays as it was.
        /// </summary>
        public bool SetCountThrows;
        public long NextId = 100;
        /// <summary>
        /// Default add stores a new item and returns its id; tests swap it to throw, return null,
        /// grow an existing stack or drop stacks on the ground.
        /// </summary>
        public Func<long, Cell, int, long?> OnAdd;

        /// <summary>
        /// Example: the first add stores the item under 100, returns 100 and leaves NextId at 101.
        /// </summary>
        public Store() => OnAdd = (owner, at, units) => { Items[NextId] = new(owner, at, units); return NextId++; };

        /// <summary>
        /// Unreadable is checked first, so an id that is both stored and unreadable reads as
        /// Unreadable.
        /// </summary>
        public ItemLookup Find(long id) => Unreadable.Contains(id) ? new ItemLookup.Unreadable("busy")
            : Items.TryGetValue(id, out var item) ? new ItemLookup.Found(item) : new ItemLookup.Gone();
        public bool IsStation(long ownerId) => ownerId >= Station;
        public IReadOnlyDictionary<long, int> CountsIn(long ownerId) =>
            Items.Where(i => i.Value.OwnerId == ownerId).ToDictionary(i => i.Key, i => i.Value.Count);
        public void SetCount(long id, int count) =>
            Items[id] = SetCountThrows ? throw new IOException("no write") : Items[id] with { Count = count };
        public void MoveTo(long id, long ownerId, Cell at) => Items[id] = Items[id] with { OwnerId = ownerId, At = at };
        public long? AddStack(long ownerId, Cell at, int units) => OnAdd(ownerId, at, units);
        public IReadOnlyDictionary<long, int> CountsOnGround() => CountsIn(Ground);
        public void CopyFreshness(long stackId) { }
        public void Remove(long id) => Items.Remove(id);
        /// <summary>
        /// Returns the requested cell, so a rest stack lands on the same cell the stack came from.
        /// </summary>
        public Cell? FreeCell(long ownerId, long itemId, Cell near) => near;
    }

    private static Store With(long owner, int count)
    {
        var store = new Store();
        store.Items[1] = new(owner, Spot, count);
        return store;
    }

    /// <summary>
    /// The replay stands for the game's own move; the default moves item 1 into the station at the
    /// default cell, which is why results show item 1 at (Station, default).
    /// </summary>
    private static StationReport TakeOne(Store store, Action? replay = null) =>
        StationMoves.TakeOne(store, 1, Bag, Station, replay ?? (() => store.MoveTo(1, Station, default)));

    private static StationReport SendBack(Store store, long to = Bag) =>
        StationMoves.SendBack(store, 1, Station, to, Spot);

    [Fact]
    public void TakeOne_puts_one_unit_in_and_leaves_the_rest_where_the_stack_was()
    {
        var store = With(Bag, 5);
        var report = TakeOne(store);
        // Five units: item 1 is cut to 1 and moved in, and the other 4 are added in the bag at
        // Spot as id 100.
        Assert.Equal((StationOutcome.Split, 100L), (report.Outcome, report.RestId));
        Assert.Empty(report.Notes);
        Assert.Equal(new Placed(Station, default, 1), store.Items[1]);
        Assert.Equal(new Placed(Bag, Spot, 4), store.Items[100]);
    }

    [Fact]
    public void TakeOne_leaves_a_single_unit_or_a_target_no_longer_a_station_to_the_game()
    {
        Assert.Equal(StationOutcome.LeftToVanilla, TakeOne(With(Bag, 1)).Outcome);
        var store = With(Bag, 5);
        // Owner 5 is below 20, so it is not a station; the count of 5 is expected to stay
        // untouched.
        Assert.Equal(StationOutcome.LeftToVanilla, StationMoves.TakeOne(store, 1, Bag, 5, () => { }).Outcome);
        Assert.Equal(5, store.Items[1].Count);
    }

    [Fact]
    public void TakeOne_puts_the_count_back_when_the_game_moves_nothing()
    {
        var store = With(Bag, 5);
        // The replay moves nothing, so the count is expected back at 5 and no rest stack added.
        Assert.Equal(StationOutcome.NothingMoved, TakeOne(store, () => { }).Outcome);
        Assert.Equal(new Placed(Bag, Spot, 5), store.Items[1]);
    }

    [Fact]
    public void A_cut_that_fails_moves_nothing_and_is_noted()
    {
        var store = With(Bag, 5);
        store.SetCountThrows = true;
        var report = TakeOne(store);
        Assert.Equal(StationOutcome.NothingMoved, report.Outcome);
        Assert.StartsWith("cutting the stack to one unit failed: System.IO.IOException", Assert.Single(report.Notes));
        Assert.True(report.NeedsAttention);
        Assert.Equal(new Placed(Bag, Spot, 5), store.Items[1]);
    }

    [Fact]
    public void TakeOne_moves_the_unit_back_out_when_the_rest_cannot_be_put_down()
    {
        var store = With(Bag, 5);
        store.OnAdd = (_, _, _) => throw new IOException("full");
        Assert.Equal(StationOutcome.MoveUndone, TakeOne(store).Outcome);
        // The add throws, so the unit is expected to return and item 1 to be the only item, with 5
        // again.
        Assert.Equal(new Placed(Bag, Spot, 5), Assert.Single(store.Items).Value);
    }

    [Fact]
    public void Recover_puts_missing_units_back_as_their_own_stack_or_notes_them_lost()
    {
        var store = With(Bag, 5);
        // SetCountThrows turns on only after the replay, so the count of 1 cannot be restored and
        // the 4 missing units are expected as their own stack.
        Assert.Equal(StationOutcome.LeftDetached, TakeOne(store, () => store.SetCountThrows = true).Outcome);
        Assert.Equal(new long[] { 1, 4 }, store.Items.Values.Select(i => (long)i.Count));

        var lost = With(Bag, 5);
        // With the add also returning null, the 4 units have nowhere to go and are noted as lost.
        var report = TakeOne(lost, () => { lost.SetCountThrows = true; lost.OnAdd = (_, _, _) => null; });
        Assert.Equal(StationOutcome.WriteFailed, report.Outcome);
        Assert.Equal("4 of 5 units could not be put back in container 10, and are lost", report.Notes[^1]);
    }

    [Fact]
    public void An_unreadable_item_stops_the_steps_unchanged_before_a_write_and_failed_after()
    {
        var store = With(Bag, 5);
        store.Unreadable.Add(1);
        var report = TakeOne(store);
        Assert.Equal(StationOutcome.StoppedUnchanged, report.Outcome);
        Assert.Equal("item 1 could not be read (busy), so the steps stopped there and changed nothing more", Assert.Single(report.Notes));
        var cut = With(Bag, 5);
        // Here item 1 becomes unreadable only after the replay has moved it, so the outcome is
        // WriteFailed instead of StoppedUnchanged.
        Assert.Equal(StationOutcome.WriteFailed, TakeOne(cut, () => cut.Unreadable.Add(1)).Outcome);
    }

    [Fact]
    public void SendBack_leaves_one_unit_in_the_station_and_the_rest_in_the_bag()
    {
        var store = With(Station, 6);
        // Six units: one stays in the station and the other 5 are added to the bag as id 100.
        Assert.Equal(StationOutcome.SentBack, SendBack(store).Outcome);
        Assert.Equal(new Placed(Station, Spot, 1), store.Items[1]);
        Assert.Equal(new Placed(Bag, Spot, 5), store.Items[100]);
    }

    [Fact]
    public void A_stack_from_another_station_stays_in_the_station()
    {
        var store = With(Station, 6);
        // Owner 30 is at or above 20, so the target is itself a station and the whole stack of 6
        // is expected to stay.
        var report = SendBack(store, to: 30);
        Assert.Equal(StationOutcome.LeftInStation, report.Outcome);
        Assert.Single(report.Notes);
        Assert.Equal(6, Assert.Single(store.Items).Value.Count);
    }

    [Fact]
    public void SendBack_takes_the_rest_back_and_moves_the_stack_whole_when_the_cut_fails()
    {
        var store = With(Station, 6);
        store.SetCountThrows = true;
        // The cut to one unit fails, so the whole stack of 6 is expected in the bag with no rest
        // stack left behind.
        Assert.Equal(StationOutcome.MovedWhole, SendBack(store).Outcome);
        Assert.Equal(new Placed(Bag, Spot, 6), Assert.Single(store.Items).Value);
    }

    [Fact]
    public void An_add_that_grew_a_stack_already_there_is_undone()
    {
        var store = With(Station, 6);
        store.Items[50] = new(Bag, default, 3);
        // The add returns id 50 and grows it from 3 instead of creating a stack; that growth is
        // expected undone, back to 3.
        store.OnAdd = (_, _, units) => { store.Items[50] = store.Items[50] with { Count = 3 + units }; return 50; };
        var report = SendBack(store);
        Assert.Equal(StationOutcome.MovedWhole, report.Outcome);
        Assert.Equal(3, store.Items[50].Count);
        Assert.Contains(report.Notes, note => note.Contains("did not start one stack"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_stack_the_add_made_on_the_ground_is_taken_away(bool addThrows)
    {
        var store = With(Station, 6);
        store.OnAdd = (_, at, units) =>
        {
            // The add drops a stack with id 77 on the ground and then returns 77 or throws; either
            // way 77 is expected removed.
            store.Items[77] = new(Ground, at, units);
            return addThrows ? throw new IOException("dropped") : 77;
        };
        Assert.Equal(StationOutcome.MovedWhole, SendBack(store).Outcome);
        Assert.False(store.Items.ContainsKey(77));
    }

    [Fact]
    public void Two_dropped_stacks_of_the_add_stop_the_steps()
    {
        var store = With(Station, 6);
        store.OnAdd = (_, at, units) =>
        {
            // Two ground stacks, 77 and 78, appear; the expected outcome is WriteFailed with item
            // 1 still holding 6.
            store.Items[77] = store.Items[78] = new(Ground, at, units);
            throw new IOException("dropped");
        };
        Assert.Equal(StationOutcome.WriteFailed, SendBack(store).Outcome);
        Assert.Equal(6, store.Items[1].Count);
    }
}
