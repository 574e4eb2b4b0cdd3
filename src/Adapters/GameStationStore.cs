/*
 * Answers the station model's questions about bags and the ground by reading the game's item
 * manager and the battle world's drop list, and carries the model's changes out through the game's
 * own calls. Lookups turn a game item into a Placed record of owner, cell and unit count. Each
 * write looks the item up again first, so an id that has vanished fails before anything is
 * written. GroundDrops supplies the loose-stack side: it counts drops that carry an item, and
 * removes a stack through the drop manager's wave-loot removal when it lies loose, falling back to
 * general removal otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// The game side of the station store: what the game is holding, in our model's words.
/// Everything is read through the game's own calls, and the game writes what we tell it.
/// </summary>
internal sealed class GameStationStore : IStationStore
{
    private readonly ItemManager _items;
    private readonly StackCopy _stack;
    private readonly Action<string> _log;
    /// <summary>
    /// An extra owner id counted as a station alongside those Stations recognises; when it is null
    /// it matches no owner, because a long never equals a null long?.
    /// </summary>
    private readonly long? _oneUnitTarget;

    public GameStationStore(ItemManager items, StackCopy stack, Action<string> log,
        long? oneUnitTarget = null)
    {
        _items = items;
        _stack = stack;
        _log = log;
        _oneUnitTarget = oneUnitTarget;
    }

    public ItemLookup Find(long itemId)
    {
        return Find(_items, itemId);
    }

    /// <summary>
    /// What the game knows under an id, translated into ours. An item that is simply gone
    /// is a different answer from one that cannot be read: the first means forget, the
    /// second means stop.
    /// </summary>
    public static ItemLookup Find(ItemManager items, long itemId)
    {
        // Any exception from the game's read becomes Unreadable carrying the whole error text, so
        // a broken read is kept apart from a null result, which becomes Gone.
        try
        {
            var item = items.GetItemData(itemId);
            return item == null
                ? new ItemLookup.Gone()
                : new ItemLookup.Found(new Placed(
                    OwnerId: item.OwnerId,
                    At: new Cell(item.BagPos.x, item.BagPos.y),
                    Count: item.ItemCount));
        }
        catch (Exception error)
        {
            return new ItemLookup.Unreadable(error.ToString());
        }
    }

    public bool IsStation(long ownerId)
    {
        return ownerId == _oneUnitTarget || Stations.IsStation(_items, ownerId);
    }

    public IReadOnlyDictionary<long, int> CountsIn(long ownerId)
    {
        return StackCounts.In(_items, ownerId);
    }

    public void SetCount(long itemId, int count)
    {
        // Zero and negative counts are refused before the game is touched, so nothing is written
        // for them.
        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), count,
                "a stack never holds less than one unit");
        // Existing throws for an id that is gone, so no count is written onto a vanished stack.
        var item = Existing(itemId);
        StackCounts.Restore(_items, item, count);
        // The count is checked after writing it, so a write that did not take is noticed.
        StackCounts.Expect(item, count);
    }

    public void MoveTo(long itemId, long ownerId, Cell at)
    {
        // The item's current owner is read first and passed along with the destination owner; a
        // gone id throws before the game's move is called.
        _items.OnMoveItem(Existing(itemId).OwnerId, itemId, ownerId,
            new Vector2Int(at.X, at.Y));
    }

    public long? AddStack(long ownerId, Cell at, int units)
    {
        // Null when StackCopy returns no stack, otherwise the new stack's instance id.
        return _stack.AddNewStack(_items, ownerId, at, units)?.InstanceId;
    }

    /// <summary>
    /// How many units each stack lying loose in the world holds, by stack id. A drop with
    /// nothing on it is no stack at all.
    /// </summary>
    public IReadOnlyDictionary<long, int> CountsOnGround()
    {
        return GroundDrops.Counts();
    }

    public void CopyFreshness(long stackId)
    {
        // The stack must still exist; a gone id throws before StackCopy copies anything onto it.
        _stack.CopyFreshnessTo(Existing(stackId));
    }

    public void Remove(long itemId)
    {
        // Through the game's own drop accounting when the stack is loose, and through the
        // general removal otherwise.
        GroundDrops.RemoveStack(_items, itemId);
    }

    /// <summary>
    /// The free cell nearest to <paramref name="near"/>, under the game's own rules.
    /// </summary>
    public Cell? FreeCell(long ownerId, long itemId, Cell near)
    {
        // When the bag's shape for this owner cannot be read, the reason is logged and no cell is
        // offered.
        var shape = BagCells.Read(_items, ownerId, _stack.ConfigId, out var why);
        if (shape is not { } bag)
        {
            _log("no free cell looked for: " + why);
            return null;
        }
        // Every item the owner holds is laid out as an occupied footprint from its position and
        // size, with its unit count; a null list or null entries add nothing.
        var placed = new List<GridItem>();
        var held = _items.GetItemDataList(ownerId);
        for (var i = 0; held != null && i < held.Count; i++)
        {
            var item = held[i];
            if (item == null) continue;
            // No match means nothing here folds, whatever the flags below say.
            placed.Add(new GridItem(
                item.InstanceId,
                new Footprint(item.BagPos.x, item.BagPos.y, item.ItemSize.x, item.ItemSize.y),
                item.ItemCount,
                StackMatch.OtherItem));
        }
        // The footprint to fit is the item's own size while it still exists, and otherwise the
        // size StackCopy holds.
        var size = _items.GetItemData(itemId)?.ItemSize ?? _stack.Size;
        // Own-rules, station and one-unit flags are off for a free-cell search; the blocked cells
        // come from the bag's shape.
        return Splitting.NearestFreeCell(
            new BagGrid(bag.Columns, bag.Rows, placed,
                HasOwnRules: false, IsStation: false, TakesOneUnit: false,
                bag.Blocked),
            size.x, size.y, near);
    }

    private ItemData Existing(long itemId)
    {
        // Turns a missing item into an InvalidOperationException naming the id, which is what
        // stops every write on a vanished stack.
        return _items.GetItemData(itemId)
            ?? throw new InvalidOperationException($"item {itemId} is gone");
    }
}

/// <summary>
/// What the world is holding loose, read through the battle world's drop manager. Without
/// a world there is no ground to read.
/// </summary>
internal static class GroundDrops
{
    public static IReadOnlyDictionary<long, int> Counts()
    {
        // No battle world, no drop manager or no drop list all throw, so an unreadable ground is
        // never returned as an empty one.
        var drops = Manager()?._dropItems;
        if (drops == null)
            throw new InvalidOperationException("the ground could not be read: no world or no drop list");
        var counts = new Dictionary<long, int>();
        for (var i = 0; i < drops.Count; i++)
        {
            var drop = drops[i];
            // Drops without an item are skipped; if two drops held the same item id, the later
            // one's count would stand.
            if (drop is { HasItem: true })
                counts[drop.Item.InstanceId] = drop.Item.ItemCount;
        }
        return counts;
    }

    /// <summary>
    /// Off the ground through the game's own drop accounting, so the drop goes with the
    /// item. When the item is not loose it goes through the general removal.
    /// </summary>
    public static void RemoveStack(ItemManager items, long itemId)
    {
        // The general removal runs only when TryCollect found no world or no loose drop holding
        // the item.
        if (!TryCollect(itemId))
            items.ForceRemoveItem(itemId);
    }

    /// <summary>
    /// Takes the drop holding the item away as wave loot. The drop is marked as wave loot
    /// for the call only; if it is still listed afterwards, its own mark is put back.
    /// False when no loose drop holds the item.
    /// </summary>
    private static bool TryCollect(long itemId)
    {
        var manager = Manager();
        var drop = manager == null ? null : Holding(manager, itemId);
        if (manager == null || drop == null)
            return false;
        // The manager's removal takes an IL2CPP list of drop ids, so a one-element list is built
        // for this drop.
        var ids = new Il2CppSystem.Collections.Generic.List<long>();
        // The drop's own mark is saved first, so it can be put back if the removal leaves the drop
        // in place.
        var wasWaveLoot = drop.IsWaveLoot;
        drop.IsWaveLoot = true;
        ids.Add(drop.InstanceId);
        try
        {
            manager.RemoveWaveLoot(ids);
        }
        finally
        {
            // A drop that is no longer listed is left as it is. This finally also runs when the
            // removal throws, and the exception then reaches the caller after the mark is
            // restored.
            if (IsListed(manager, drop))
                drop.IsWaveLoot = wasWaveLoot;
        }
        // True once the removal call has returned, whether or not the drop is still listed.
        return true;
    }

    /// <summary>
    /// Whether the drop is still in the manager's list.
    /// </summary>
    private static bool IsListed(DropItemManager manager, DropItem drop)
    {
        var live = manager._dropItems;
        for (var i = 0; live != null && i < live.Count; i++)
        {
            var listed = live[i];
            // Compared by native pointer, since two managed wrappers can stand for the same native
            // drop.
            if (listed != null && listed.Pointer == drop.Pointer) return true;
        }
        return false;
    }

    private static DropItemManager? Manager()
    {
        // Null while no battle world exists; Counts turns that into an error and TryCollect into
        // false.
        return GameSingleton.Existing<BattleLogicWorld>()?._DropItemManager;
    }

    /// <summary>
    /// The loose drop holding the item, if any; the first with the id wins.
    /// </summary>
    private static DropItem? Holding(DropItemManager manager, long itemId)
    {
        var loose = manager._dropItems;
        for (var i = 0; loose != null && i < loose.Count; i++)
        {
            var drop = loose[i];
            if (drop is { HasItem: true } && drop.Item.InstanceId == itemId)
                return drop;
        }
        return null;
    }
}
