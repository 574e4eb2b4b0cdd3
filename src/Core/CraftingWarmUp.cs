/*
 * Drives the crafting helpers through one fixed case: two needs, candidates split between a bench
 * owner and a storage owner, and an in-memory store seeded to match. A plan is built from the
 * candidates, units are taken onto the bench through the store, and whatever landed is put back.
 * The take result is the only value returned; the other results are discarded. A plan that does
 * not fill ends the run with an exception.
 */
namespace Stacking.Core;

/// Runs the crafting pick, take and put-back once on made-up items.
public static class CraftingWarmUp
{
    private const long Bench = 1L;
    private const long Storage = 2L;

    public static UnitsTaken Run()
    {
        // Three of 10 and one of 11 are needed; the candidate carrying 12 matches no need.
        var needs = new Dictionary<int, int> { [10] = 3, [11] = 1 };
        var candidates = CraftingPick.Candidates(new List<List<PickCandidate>>
        {
            new List<PickCandidate> { new PickCandidate(100L, Bench, 11, 1, false) },
            new List<PickCandidate>
            {
                new PickCandidate(101L, Storage, 10, 5, true),
                new PickCandidate(102L, Storage, 12, 1, false),
            },
        }, needs);
        CraftingPick.NeedsUnits(null, candidates);
        CraftingPick.NeedsUnits(new List<long> { 100L }, candidates);
        // Only a Filled plan carries the Whole and Units lists used below, so any other plan ends
        // the run here.
        if (CraftingPick.Plan(needs, candidates) is not PickPlan.Filled filled)
            throw new InvalidOperationException("the made-up fill must fill");
        CraftingPick.KeptOnBench(filled.Whole, Bench);

        // Seeds the same ids, owners and counts as the candidates above, so the take acts on items
        // the store can find.
        var store = new MadeUpStore().With(100L, Bench, 1).With(101L, Storage, 5).With(102L, Storage, 1);
        var taken = CraftingUnits.Take(
            store.Find,
            filled.Units,
            Bench,
            (stackId, ownerId) => StationMoves.TakeOne(store, stackId, ownerId, Bench,
                () => store.MoveTo(stackId, Bench, default)),
            store.MoveBack);
        // Picks and put-back run only when units landed; any other outcome is returned as it is.
        if (taken is UnitsTaken.Landed landed)
        {
            CraftingPick.Picks(landed.OnBench, filled.Whole.Concat(landed.Whole));
            CraftingUnits.PutBack(store.Find, Bench, landed.OnBench, store.MoveBack, "the made-up fill is undone");
        }
        CheckShelves(needs);
        StationRule.UnitsToSendBack(5, true, false);
        return taken;
    }

    /// <summary>
    /// Builds shelves in the same layout as the candidates, with 11 under the first owner and 10
    /// and 12 under the second; the checks' results are discarded.
    /// </summary>
    private static void CheckShelves(Dictionary<int, int> needs)
    {
        var shelves = new CraftingShelves();
        shelves.Start(1, 2);
        shelves.Add(11, 1, false);
        shelves.EndOwner();
        shelves.Add(10, 5, true);
        shelves.Add(12, 1, false);
        shelves.EndOwner();
        shelves.CanFill(needs.ToList());
        shelves.IsCut(10);
        shelves.IsBuiltFor(1, 2);
        shelves.Forget();
    }

    private sealed class MadeUpStore : IStationStore
    {
        /// <summary>
        /// Maps an item id to its owner, cell and count; Find reports any id missing from here as
        /// Gone.
        /// </summary>
        private readonly Dictionary<long, Placed> _items = new Dictionary<long, Placed>();
        /// <summary>
        /// New stacks are numbered from 1000 upward, clear of the seeded ids 100 to 102.
        /// </summary>
        private long _nextId = 1000L;

        public MadeUpStore With(long itemId, long ownerId, int count)
        {
            _items[itemId] = new Placed(ownerId, default, count);
            return this;
        }

        public ItemLookup Find(long itemId)
        {
            if (!_items.TryGetValue(itemId, out var placed)) return new ItemLookup.Gone();
            return new ItemLookup.Found(placed);
        }

        /// <summary>
        /// Only the bench counts as a station.
        /// </summary>
        public bool IsStation(long ownerId) => ownerId == Bench;

        public IReadOnlyDictionary<long, int> CountsIn(long ownerId)
        {
            var counts = new Dictionary<long, int>();
            foreach (var (id, placed) in _items)
            {
                if (placed.OwnerId == ownerId) counts[id] = placed.Count;
            }
            return counts;
        }

        public void SetCount(long itemId, int count)
        {
            // Reading, changing and storing back updates the entry whether Placed is a struct or a
            // class; an unknown id throws KeyNotFoundException.
            var placed = _items[itemId];
            placed.Count = count;
            _items[itemId] = placed;
        }

        public void MoveTo(long itemId, long ownerId, Cell at)
        {
            var placed = _items[itemId];
            placed.OwnerId = ownerId;
            placed.At = at;
            _items[itemId] = placed;
        }

        /// <summary>
        /// Always reports success and places the unit at the owner's default cell.
        /// </summary>
        public bool MoveBack(long unitId, long ownerId)
        {
            MoveTo(unitId, ownerId, default);
            return true;
        }

        public long? AddStack(long ownerId, Cell at, int units)
        {
            var id = _nextId++;
            _items[id] = new Placed(ownerId, at, units);
            return id;
        }

        public IReadOnlyDictionary<long, int> CountsOnGround() => new Dictionary<long, int>();

        public void CopyFreshness(long stackId)
        {
        }

        public void Remove(long itemId) => _items.Remove(itemId);

        /// <summary>
        /// Always offers the cell that was asked about.
        /// </summary>
        public Cell? FreeCell(long ownerId, long itemId, Cell near) => near;
    }
}
