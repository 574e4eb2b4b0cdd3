// Stand-in for the game's assembly (web UI): the station views (a bag beside a station's own
// slots), their item clicks, and the reducers their drags go through.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Text.Json;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace GameCore.HotUpdate.ReduxUI;

public class WebUI_ToolTable; public class WebUI_Brew; public class WebUI_Cooking; public class WebUI_Shredder;
public class WebUI_Compressor; public class WebUI_Dye; public class WebUI_DroneHub; public class WebUI_GreenhouseBuild;
public class WebUI_AidDepot; public class WebUI_TrapPanel; public class WebUI_RatCage; public class WebUI_Heater;
public class WebUI_FuelGenerator; public class WebUI_MaterialRack; public class WebUI_ShopUI;

/// <summary>A station view: the player's bag on the left, the station's slots on the right.</summary>
public class State_Web_Station : Il2CppSystem.Object
{
    public long BagOwnerId, StationOwnerId;
}

/// <summary>An item dragged in a station view, to a cell of a bag or of the station.</summary>
public class Ac_View_ItemMove : BaseAction
{
    public Il2CppSystem.Type View = null!;
    public long ItemId, FromOwnerId, ToOwnerId;
    public int X, Y;

    public static void SendAction(Il2CppSystem.Type view, long itemId, long fromOwnerId, long toOwnerId, int x, int y) =>
        ReduxUISystem.Instance.SendAction(new Ac_View_ItemMove
            { View = view, ItemId = itemId, FromOwnerId = fromOwnerId, ToOwnerId = toOwnerId, X = x, Y = y });

    internal override void Reduce(ReduxUISystem ui)
    {
        if (ui.GetStateByUI(View) is not State_Web_Station) return;
        // The heater, fuel generator and material rack have no move of their own: a smart drop.
        if (Moves.TryGetValue(View.SystemType, out var move)) ui.Run<State_Web_Station>(View, state => move(state, this));
        else ReduxUISystem.Items.ExecuteSmartDrop(new SmartDropRequest
            { ItemId = ItemId, FromOwnerId = FromOwnerId, ToOwnerId = ToOwnerId, Pos = new Vector2Int(X, Y) });
    }

    private static readonly Dictionary<System.Type, Func<State_Web_Station, Ac_View_ItemMove, State_Web_Station>> Moves = new()
    {
        [typeof(WebUI_ToolTable)] = (s, a) => Reducer_Web_ToolTable.RA_ItemMove((State_Web_ToolTable)s, a),
        [typeof(WebUI_Cooking)] = (s, a) => Reducer_Web_Cooking.RA_ItemMove((State_Web_Cooking)s, a),
        [typeof(WebUI_Brew)] = Reducer_Web_Brew.RA_ItemMove,
        [typeof(WebUI_ShopUI)] = Reducer_Web_ShopUI.RA_DragItem,
        [typeof(WebUI_Shredder)] = Reducer_Web_Shredder.RA_ItemMove,
        [typeof(WebUI_Compressor)] = Reducer_Web_Compressor.RA_ItemMove,
        [typeof(WebUI_Dye)] = Reducer_Web_Dye.RA_ItemMove,
        [typeof(WebUI_DroneHub)] = Reducer_Web_DroneHub.RA_ItemMove,
        [typeof(WebUI_GreenhouseBuild)] = Reducer_Web_GreenhouseBuild.RA_ItemMove,
        [typeof(WebUI_AidDepot)] = Reducer_Web_AidDepot.RA_ItemMove,
        [typeof(WebUI_TrapPanel)] = Reducer_Web_TrapPanel.RA_ItemMove,
        [typeof(WebUI_RatCage)] = Reducer_Web_RatCage.RA_FoodMove,
    };
}

/// <summary>What every station view does with its clicks and moves.</summary>
internal static class StationViews
{
    /// <summary>A click on an item (<c>{"itemId":…,"rightClick":…}</c>) sends it across: bag to station, station to bag.</summary>
    public static void Click<TUi>(string json)
    {
        if (ReduxUISystem.Instance.GetStateByUI(Il2CppType.Of<TUi>()) is not State_Web_Station view) return;
        using var doc = JsonDocument.Parse(json);
        var items = ReduxUISystem.Items;
        if (items.GetItemData(doc.RootElement.GetProperty("itemId").GetInt64()) is not { } item) return;
        var to = item.OwnerId == view.BagOwnerId ? view.StationOwnerId : view.BagOwnerId;
        if (typeof(TUi) == typeof(WebUI_Cooking)) items.OnCookingQuickMove(item.InstanceId, item.OwnerId, to);
        else items.OnQuickMoveItem(item.InstanceId, item.OwnerId, to);
    }

    /// <summary>A drag in a view moves the item through the screens' move message.</summary>
    public static State_Web_Station Move(State_Web_Station state, Ac_View_ItemMove ac)
    {
        Ac_Item_ChangePos.SendAction(ac.ItemId, ac.FromOwnerId, ac.ToOwnerId, new Vector2Int(ac.X, ac.Y));
        return state;
    }
}

public static class Ac_ToolTable_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_ToolTable>(JsonData); }
public static class Ac_Brew_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Brew>(JsonData); }
public static class Ac_Cooking_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Cooking>(JsonData); }
public static class Ac_Shredder_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Shredder>(JsonData); }
public static class Ac_Compressor_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Compressor>(JsonData); }
public static class Ac_Dye_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Dye>(JsonData); }
public static class Ac_DroneHub_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_DroneHub>(JsonData); }
public static class Ac_GreenhouseBuild_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_GreenhouseBuild>(JsonData); }
public static class Ac_AidDepot_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_AidDepot>(JsonData); }
public static class Ac_TrapPanel_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_TrapPanel>(JsonData); }
public static class Ac_RatCage_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_RatCage>(JsonData); }
public static class Ac_Heater_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_Heater>(JsonData); }
public static class Ac_FuelGenerator_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_FuelGenerator>(JsonData); }
public static class Ac_MaterialRack_ItemClick { [MethodImpl(NoInlining)] public static void SendAction(string JsonData) => StationViews.Click<WebUI_MaterialRack>(JsonData); }

public static class Reducer_Web_Brew { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_ShopUI { [MethodImpl(NoInlining)] public static State_Web_Station RA_DragItem(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_Shredder { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_Compressor { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_Dye { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_DroneHub { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_GreenhouseBuild { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_AidDepot { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_TrapPanel { [MethodImpl(NoInlining)] public static State_Web_Station RA_ItemMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
public static class Reducer_Web_RatCage { [MethodImpl(NoInlining)] public static State_Web_Station RA_FoodMove(State_Web_Station state, Ac_View_ItemMove ac) => StationViews.Move(state, ac); }
