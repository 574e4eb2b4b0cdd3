// Stand-in for the game's assembly (web UI): the backpack screen (one bag, or two side by side),
// its actions and reducer, and the move message every screen sends the item logic.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using GameCore.HotUpdate.Battle.Logic;
using UnityEngine;

namespace GameCore.HotUpdate.ReduxUI;

public class WebUI_BackpackUI;

/// <summary>The bags the screen shows: A, and B when two are open.</summary>
public class State_Web_BackpackUI : Il2CppSystem.Object
{
    public long OwnerId_A, OwnerId_B;
    public int BagCols_A, BagRows_A, BagCols_B, BagRows_B;
    public bool IsDualBag => OwnerId_B != 0;
    /// <summary>Host: whether the page holds its highlight key.</summary>
    public Il2CppSystem.Nullable<bool>? IsHighlightKeyHeld;
}

/// <summary>The player opens the bag, or two bags side by side.</summary>
public static class Ac_BackpackUI_Open
{
    public static void SendAction(long ownerA, long ownerB = 0)
    {
        var items = ReduxUISystem.Items;
        Vector2Int a = items.GetOwnerBagSize(ownerA), b = ownerB == 0 ? default : items.GetOwnerBagSize(ownerB);
        ReduxUISystem.Instance.OpenUI<WebUI_BackpackUI>(new State_Web_BackpackUI
        {
            OwnerId_A = ownerA, BagCols_A = a.x, BagRows_A = a.y,
            OwnerId_B = ownerB, BagCols_B = b.x, BagRows_B = b.y,
        });
    }
}

public class Ac_BackpackUI_Close : BaseAction
{
    public static void SendAction() => ReduxUISystem.Instance.SendAction(new Ac_BackpackUI_Close());

    internal override void Reduce(ReduxUISystem ui)
    {
        ui.Run<WebUI_BackpackUI, State_Web_BackpackUI>(Reducer_Web_BackpackUI.RA_Close);
        ui.CloseUI<WebUI_BackpackUI>();
    }
}

/// <summary>An item dragged to a cell (NewX, NewY) of a bag; the cursor cell is -1 when unknown.</summary>
public class Ac_BackpackUI_DragItem : BaseAction
{
    public long ItemId, SrcOwnerId, DstOwnerId;
    public int NewX, NewY, CursorX = -1, CursorY = -1;

    public static void SendAction(long itemId, long srcOwnerId, long dstOwnerId, int newX, int newY,
        int cursorX = -1, int cursorY = -1) =>
        ReduxUISystem.Instance.SendAction(new Ac_BackpackUI_DragItem
        {
            ItemId = itemId, SrcOwnerId = srcOwnerId, DstOwnerId = dstOwnerId,
            NewX = newX, NewY = newY, CursorX = cursorX, CursorY = cursorY,
        });

    internal override void Reduce(ReduxUISystem ui) =>
        ui.Run<WebUI_BackpackUI, State_Web_BackpackUI>(state => Reducer_Web_BackpackUI.RA_DragItem(state, this));
}

/// <summary>The page says whether the drop key is down.</summary>
public class Ac_BackpackUI_DropKey : BaseAction
{
    public static void SendAction(bool isDown) =>
        ReduxUISystem.Instance.SendAction(new Ac_BackpackUI_DropKey());

    internal override void Reduce(ReduxUISystem ui) =>
        ui.Run<WebUI_BackpackUI, State_Web_BackpackUI>(state => Reducer_Web_BackpackUI.RA_DropKey(state, this));
}

/// <summary>A right-click on an item with one bag open: drop it.</summary>
public class Ac_BackpackUI_DropItem : BaseAction
{
    public long ItemId;

    public static void SendAction(long itemId) =>
        ReduxUISystem.Instance.SendAction(new Ac_BackpackUI_DropItem { ItemId = itemId });

    internal override void Reduce(ReduxUISystem ui) =>
        ui.Run<WebUI_BackpackUI, State_Web_BackpackUI>(state => Reducer_Web_BackpackUI.RA_DropItem(state, this));
}

/// <summary>A right-click on an item with two bags open: send it to the other bag.</summary>
public class Ac_BackpackUI_QuickTransferItem : BaseAction
{
    public long ItemId;

    public static void SendAction(long itemId) =>
        ReduxUISystem.Instance.SendAction(new Ac_BackpackUI_QuickTransferItem { ItemId = itemId });

    internal override void Reduce(ReduxUISystem ui) =>
        ui.Run<WebUI_BackpackUI, State_Web_BackpackUI>(state => Reducer_Web_BackpackUI.RA_QuickTransferItem(state, this));
}

public static class Reducer_Web_BackpackUI
{
    /// <summary>Onto another stack: the logic's swap (which merges the same item); else a move.</summary>
    [MethodImpl(NoInlining)]
    public static State_Web_BackpackUI RA_DragItem(State_Web_BackpackUI state, Ac_BackpackUI_DragItem ac)
    {
        var cell = ac.CursorX >= 0 && ac.CursorY >= 0 ? new Vector2Int(ac.CursorX, ac.CursorY) : new Vector2Int(ac.NewX, ac.NewY);
        if (ItemAt(ac.DstOwnerId, cell, ac.ItemId) is { } target)
            ReduxUISystem.Items.OnSwapItem(ac.ItemId, target.InstanceId);
        else
            Ac_Item_ChangePos.SendAction(ac.ItemId, ac.SrcOwnerId, ac.DstOwnerId, new Vector2Int(ac.NewX, ac.NewY));
        return state;
    }

    [MethodImpl(NoInlining)]
    public static State_Web_BackpackUI RA_Close(State_Web_BackpackUI state) => state;

    [MethodImpl(NoInlining)]
    public static State_Web_BackpackUI RA_DropKey(State_Web_BackpackUI state, Ac_BackpackUI_DropKey ac) => state;

    [MethodImpl(NoInlining)]
    public static State_Web_BackpackUI RA_DropItem(State_Web_BackpackUI state, Ac_BackpackUI_DropItem ac)
    {
        ReduxUISystem.Items.OnDropItem(ac.ItemId);
        return state;
    }

    [MethodImpl(NoInlining)]
    public static State_Web_BackpackUI RA_QuickTransferItem(State_Web_BackpackUI state, Ac_BackpackUI_QuickTransferItem ac)
    {
        if (ReduxUISystem.Items.GetItemData(ac.ItemId) is { } item && state.IsDualBag)
            ReduxUISystem.Items.OnQuickMoveItem(item.InstanceId, item.OwnerId,
                item.OwnerId == state.OwnerId_A ? state.OwnerId_B : state.OwnerId_A);
        return state;
    }

    /// <summary>The stack covering a cell of a bag, other than the one dragged.</summary>
    internal static ItemData? ItemAt(long ownerId, Vector2Int cell, long exceptId)
    {
        foreach (var item in ReduxUISystem.Items.GetItemDataList(ownerId))
            if (item.InstanceId != exceptId && cell.x >= item.BagPos.x && cell.y >= item.BagPos.y &&
                cell.x < item.BagPos.x + item.ItemSize.x && cell.y < item.BagPos.y + item.ItemSize.y)
                return item;
        return null;
    }
}

/// <summary>The move message the screens send the item logic.</summary>
public static class Ac_Item_ChangePos
{
    [MethodImpl(NoInlining)]
    public static void SendAction(long ItemId, long FromOwnerId, long ToOwnerId, Vector2Int BagPos) =>
        ReduxUISystem.Items.OnMoveItem(FromOwnerId, ItemId, ToOwnerId, BagPos);
}
