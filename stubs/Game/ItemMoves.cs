// Stand-in for the game's assembly (GameCore.HotUpdate.Battle.Logic): the item manager's moves. Each
// goes through the owner cache (RemoveItemFromOwnerCache / AddItemToOwnerCache) and ends with
// SyncBothBags; quick moves merge onto the stacks FindStackableItem finds before taking a free cell.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Logic;

public partial class ItemManager
{
    /// <summary>The closure of a quick move's stack search, as IL2CPP names it: <c>item</c> is the one moving.</summary>
    public sealed class __c__DisplayClass93_0 : Il2CppSystem.Object
    {
        public ItemData item = null!;

        public bool _TryQuickMoveItem_b__0(ItemData stack) => CanJoin(item, stack);
    }

    /// <summary>The closure of a whole-bag move's stack search: <c>item</c> is the one moving.</summary>
    public sealed class __c__DisplayClass100_0 : Il2CppSystem.Object
    {
        public ItemData item = null!;

        public bool _ExecuteMoveBag_b__0(ItemData stack) => CanJoin(item, stack);
    }

    /// <summary>A drag to a cell: the item moves there when the cell is free.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMoveItem(long fromOwnerId, long itemId, long toOwnerId, Vector2Int bagPos) =>
        MoveTo(itemId, fromOwnerId, toOwnerId, bagPos);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCookingDragMove(long itemId, long fromOwnerId, long toOwnerId, Vector2Int bagPos) =>
        MoveTo(itemId, fromOwnerId, toOwnerId, bagPos);

    /// <summary>Sends the item to the other owner: onto its stacks first, then a free cell. True when the
    /// item left its owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryQuickMoveItem(long itemId, long fromOwnerId, long toOwnerId, bool silent, bool avoidMold) =>
        QuickMove(itemId, fromOwnerId, toOwnerId, silent, avoidMold);

    /// <summary>A click that sends the item across.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnQuickMoveItem(long itemId, long fromOwnerId, long toOwnerId) =>
        TryQuickMoveItem(itemId, fromOwnerId, toOwnerId, false, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCookingQuickMove(long itemId, long fromOwnerId, long toOwnerId) =>
        QuickMove(itemId, fromOwnerId, toOwnerId, false, true);

    /// <summary>An item dropped on another: onto it when they stack, else they trade places.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSwapItem(long dragId, long targetId)
    {
        if (GetItemData(dragId) is not { } drag || GetItemData(targetId) is not { } target || drag == target) return;
        var (dragOwner, dragAt, targetOwner) = (drag.OwnerId, drag.BagPos, target.OwnerId);
        if (CanJoin(drag, target))
        {
            var n = Math.Min(drag.ItemCount, LimitOf(target.ItemConfigId) - target.ItemCount);
            IncreaseItemCount(target, n);
            DecreaseItemCount(drag, n);
        }
        else if (drag.ItemSize == target.ItemSize)
        {
            Place(drag, targetOwner, target.BagPos);
            Place(target, dragOwner, dragAt);
        }
        SyncBothBags(dragOwner, targetOwner);
    }

    /// <summary>Moves everything one owner holds into another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteMoveBag(long fromOwnerId, long toOwnerId)
    {
        if (fromOwnerId == toOwnerId) return;
        foreach (var item in Held(fromOwnerId))
            MoveInto(item, toOwnerId, new Il2CppSystem.Func<ItemData, bool>(
                new __c__DisplayClass100_0 { item = item }._ExecuteMoveBag_b__0), false);
        SyncBothBags(fromOwnerId, toOwnerId);
    }

    /// <summary>A drop in a station view: to the free cell, or onto the matching stack there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SmartDropResult ExecuteSmartDrop(SmartDropRequest request)
    {
        var result = new SmartDropResult { Kind = SmartDropKind.Failed, ActualItemId = request.ItemId };
        if (GetItemData(request.ItemId) is not { } item || item.OwnerId != request.FromOwnerId) return result;
        if (Fits(request.ToOwnerId, request.Pos, item.ItemSize, item.InstanceId))
        {
            Place(item, request.ToOwnerId, request.Pos);
            result.Kind = SmartDropKind.Moved;
        }
        else if (Held(request.ToOwnerId).FirstOrDefault(o => o.BagPos == request.Pos) is { } onto && CanJoin(item, onto)
                 && Math.Min(item.ItemCount, LimitOf(onto.ItemConfigId) - onto.ItemCount) is > 0 and var n)
        {
            IncreaseItemCount(onto, n);
            DecreaseItemCount(item, n);
            result = new SmartDropResult { Kind = SmartDropKind.Merged, ActualItemId = onto.InstanceId };
        }
        SyncBothBags(request.FromOwnerId, request.ToOwnerId);
        return result;
    }

    private void MoveTo(long itemId, long fromOwnerId, long toOwnerId, Vector2Int bagPos)
    {
        if (GetItemData(itemId) is { } item && item.OwnerId == fromOwnerId && Fits(toOwnerId, bagPos, item.ItemSize, itemId))
            Place(item, toOwnerId, bagPos);
        SyncBothBags(fromOwnerId, toOwnerId);
    }

    private bool QuickMove(long itemId, long fromOwnerId, long toOwnerId, bool silent, bool avoidMold)
    {
        if (GetItemData(itemId) is not { } item || item.OwnerId != fromOwnerId || fromOwnerId == toOwnerId) return false;
        var moved = MoveInto(item, toOwnerId, new Il2CppSystem.Func<ItemData, bool>(
            new __c__DisplayClass93_0 { item = item }._TryQuickMoveItem_b__0), avoidMold);
        if (!silent) SyncBothBags(fromOwnerId, toOwnerId);
        return moved;
    }

    /// <summary>Units onto the owner's stacks, then the rest to a free cell; true when the item left.</summary>
    private bool MoveInto(ItemData item, long toOwnerId, Il2CppSystem.Func<ItemData, bool> isFor, bool avoidMold)
    {
        var from = item.OwnerId;
        ItemData? last = null;
        var left = Merge(toOwnerId, item.ItemConfigId, item.ItemCount, item.Polluted, item.IsMapPreset, isFor, ref last);
        DecreaseItemCount(item, item.ItemCount - left);
        if (left > 0 && FreeCell(toOwnerId, item, avoidMold) is { } cell) Place(item, toOwnerId, cell);
        return GetItemData(item.InstanceId)?.OwnerId != from;
    }

    /// <summary>Whether one stack's units may join another: same item, stackable, same flags and quality.</summary>
    private static bool CanJoin(ItemData item, ItemData stack) =>
        item != stack && item.ItemConfigId == stack.ItemConfigId && LimitOf(item.ItemConfigId) > 1 &&
        item.Polluted == stack.Polluted && item.IsMapPreset == stack.IsMapPreset &&
        ItemValueDisplayHelper.AreVdEqual(item.InstanceVD, stack.InstanceVD) &&
        ItemValueDisplayHelper.AreVdEqual(item.InstanceEffectEnd, stack.InstanceEffectEnd);
}
