// Stand-in for the game's assembly (web UI): the trade window, where stacks of a bag ("bag" grid)
// are offered to the drone ("drone" grid); the drone counts an offer as it was when placed.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using GameCore.HotUpdate.Battle.Logic;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI;

public class WebUI_TradeUI;

public class State_Web_TradeUI : Il2CppSystem.Object
{
    /// <summary>The bag the window shows; host: other bags shown as tabs.</summary>
    public long BagOwnerId;
    public List<long> TabOwnerIds = new();
    /// <summary>The drone's grid size.</summary>
    public int DroneCols = 4, DroneRows = 3;
    /// <summary>What the drone is offered: each stack, its drone cell and the units counted.</summary>
    public readonly List<(long Id, int X, int Y, int Count)> Offers = new();
    public Il2CppSystem.Nullable<bool>? IsHighlightKeyHeld;

    public string GiveJson => "[" + string.Join(",", Offers.Select(offer =>
        $"{{\"id\":{offer.Id},\"x\":{offer.X},\"y\":{offer.Y},\"count\":{offer.Count}}}")) + "]";

    public Il2Cpp.List<Data_Item> ItemDataList => ListOf(BagOwnerId);

    public Il2Cpp.Dictionary<long, Il2Cpp.List<Data_Item>> TabItems
    {
        get
        {
            var tabs = new Il2Cpp.Dictionary<long, Il2Cpp.List<Data_Item>>();
            foreach (var owner in TabOwnerIds) tabs[owner] = ListOf(owner);
            return tabs;
        }
    }

    private static Il2Cpp.List<Data_Item> ListOf(long owner) =>
        new(ReduxUISystem.Items.GetItemDataList(owner).Select(item => new Data_Item(item)));
}

public class Ac_TradeUI_DragItem : BaseAction
{
    public string FromGrid = "", ToGrid = "", ItemKey = "";
    public int X, Y;

    public static void SendAction(string fromGrid, string toGrid, string itemKey, int x, int y) =>
        ReduxUISystem.Instance.SendAction(new Ac_TradeUI_DragItem { FromGrid = fromGrid, ToGrid = toGrid, ItemKey = itemKey, X = x, Y = y });

    internal override void Reduce(ReduxUISystem ui) => ui.Run<WebUI_TradeUI, State_Web_TradeUI>(
        state => Reducer_Web_TradeUI.RA_DragItem(state, this));
}

public class Ac_TradeUI_ClickItem : BaseAction
{
    public string ItemKey = "", FromGrid = "";
    public bool RightClick;

    public static void SendAction(string itemKey, string fromGrid, bool rightClick) =>
        ReduxUISystem.Instance.SendAction(new Ac_TradeUI_ClickItem { ItemKey = itemKey, FromGrid = fromGrid, RightClick = rightClick });

    internal override void Reduce(ReduxUISystem ui) => ui.Run<WebUI_TradeUI, State_Web_TradeUI>(
        state => Reducer_Web_TradeUI.RA_ClickItem(state, this));
}

public static class Reducer_Web_TradeUI
{
    public static State_Web_TradeUI RA_DragItem(State_Web_TradeUI state, Ac_TradeUI_DragItem ac) =>
        DragItemCore(ac.FromGrid, ac.ToGrid, ac.ItemKey, ac.X, ac.Y, state);

    public static State_Web_TradeUI RA_ClickItem(State_Web_TradeUI state, Ac_TradeUI_ClickItem ac) =>
        ClickItemCore(ac.ItemKey, ac.FromGrid, ac.RightClick, state);

    /// <summary>Onto the drone: offered (again) at that cell, counted now; to the bag: taken back, or moved within it.</summary>
    [MethodImpl(NoInlining)]
    private static State_Web_TradeUI DragItemCore(string fromGrid, string toGrid, string itemKey, int x, int y, State_Web_TradeUI state)
    {
        if (!long.TryParse(itemKey, out var id) || ReduxUISystem.Items.GetItemData(id) is not { } item) return state;
        if (toGrid == "drone") Offer(state, item, x, y);
        else if (fromGrid == "drone") state.Offers.RemoveAll(offer => offer.Id == id);
        else Ac_Item_ChangePos.SendAction(id, item.OwnerId, state.BagOwnerId, new(x, y));
        return state;
    }

    /// <summary>A right-click sends a stack across: offered at the drone's first free cell, or taken back.</summary>
    [MethodImpl(NoInlining)]
    private static State_Web_TradeUI ClickItemCore(string itemKey, string fromGrid, bool rightClick, State_Web_TradeUI state)
    {
        if (!rightClick || !long.TryParse(itemKey, out var id)) return state;
        if (fromGrid == "drone") state.Offers.RemoveAll(offer => offer.Id == id);
        else if (!state.Offers.Exists(offer => offer.Id == id) && ReduxUISystem.Items.GetItemData(id) is { } item)
            for (var cell = 0; cell < state.DroneCols * state.DroneRows; cell++)
                if (Offer(state, item, cell % state.DroneCols, cell / state.DroneCols)) break;
        return state;
    }

    /// <summary>Offers a stack at a free drone cell, counting its units now; false when the cell is taken.</summary>
    private static bool Offer(State_Web_TradeUI state, ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= state.DroneCols || y >= state.DroneRows ||
            state.Offers.Exists(offer => offer.Id != item.InstanceId && offer.X == x && offer.Y == y)) return false;
        state.Offers.RemoveAll(offer => offer.Id == item.InstanceId);
        state.Offers.Add((item.InstanceId, x, y, item.ItemCount));
        return true;
    }
}
