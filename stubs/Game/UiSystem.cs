// Stand-in for the game's assembly (web UI): the redux UI system that keeps each open screen's
// state and runs actions through their reducers, the web layer that holds the page, the item data
// the screens read and the item details popup.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using UnityEngine;
using Vuplex.WebView;

namespace GameCore.HotUpdate.ReduxUI;

/// <summary>The open screens, each with its state; actions go through the reducers.</summary>
public class ReduxUISystem : BaseSingleton<ReduxUISystem>
{
    private readonly Dictionary<Il2CppSystem.Type, Il2CppSystem.Object> _open = new();
    private readonly WebUILayer _layer = new();

    // After every move the game refreshes the station screens that show bags.
    static ReduxUISystem() => ItemManager.BagsSynced += (_, _) =>
    {
        if (!IsInstanceCreated) return;
        Ac_ToolTable_RefreshBag.SendAction();
        Ac_Cooking_RefreshBag.SendAction();
    };

    /// <summary>The items of every owner, as the screens read them.</summary>
    public State_Data_Item ItemState { get; } = new();

    public bool IsUIActive(Il2CppSystem.Type ui) => _open.ContainsKey(ui);

    public Il2CppSystem.Object? GetStateByUI(Il2CppSystem.Type ui) => _open.GetValueOrDefault(ui);

    public WebUILayer GetWebUILayer() => _layer;

    /// <summary>Host: the player opens a screen.</summary>
    public void OpenUI<TUi>(Il2CppSystem.Object state) => _open[Il2CppType.Of<TUi>()] = state;

    /// <summary>Host: the player closes a screen.</summary>
    public void CloseUI<TUi>() => _open.Remove(Il2CppType.Of<TUi>());

    public void SendAction(BaseAction action) => action.Reduce(this);

    /// <summary>Runs a reducer on a screen's state while that screen is open.</summary>
    internal void Run<TState>(Il2CppSystem.Type ui, Func<TState, TState> reducer) where TState : Il2CppSystem.Object
    {
        if (_open.GetValueOrDefault(ui) is TState state) _open[ui] = reducer(state);
    }

    internal void Run<TUi, TState>(Func<TState, TState> reducer) where TState : Il2CppSystem.Object =>
        Run(Il2CppType.Of<TUi>(), reducer);

    internal static ItemManager Items => BattleLogicWorld.Instance._ItemManager;
}

/// <summary>An action the page sends; its reducer runs on its screen's state.</summary>
public class BaseAction : Il2CppSystem.Object
{
    public Il2CppSystem.Type? ActionType;

    internal virtual void Reduce(ReduxUISystem ui) { }
}

/// <summary>The layer that shows the game's web page.</summary>
public class WebUILayer : Il2CppSystem.Object
{
    public CanvasWebViewPrefab canvasWebViewPrefab = new();

    public bool IsKeyboardEnabled { get; private set; }

    public void SetKeyboardEnabled(bool enabled) => IsKeyboardEnabled = enabled;

    /// <summary>Host: where the page draws its panels, as screen rectangles.</summary>
    public readonly List<(Vector2Int Min, Vector2Int Max)> Panels = new();

    /// <summary>Whether a click at this point lands on the page rather than the world.</summary>
    [MethodImpl(NoInlining)]
    public bool ValidateRaycast(Vector2Int screenPoint) => Panels.Exists(panel =>
        screenPoint.x >= panel.Min.x && screenPoint.y >= panel.Min.y &&
        screenPoint.x < panel.Max.x && screenPoint.y < panel.Max.y);
}

/// <summary>Every owner's items, keyed by owner then item id, read from the item manager.</summary>
public class State_Data_Item : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.Dictionary<long,
        Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> _OwnerCache_k__BackingField
    {
        get
        {
            var cache = new Il2CppSystem.Collections.Generic.Dictionary<long,
                Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>>();
            foreach (var owner in ItemManager.Owners.Keys)
            {
                var held = new Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>();
                foreach (var item in ReduxUISystem.Items.GetItemDataList(owner)) held[item.InstanceId] = new(item);
                cache[owner] = held;
            }
            return cache;
        }
    }
}

/// <summary>An item as the page shows it.</summary>
public class Data_Item(ItemData item) : Il2CppSystem.Object
{
    public long _LogicId_k__BackingField = item.InstanceId;
    public long _OwnerId_k__BackingField = item.OwnerId;
    public int _ItemCount_k__BackingField = item.ItemCount;
    public int _ItemConfigId_k__BackingField = item.ItemConfigId;
    public int _InstanceWeight_k__BackingField = item.InstanceWeight;

    public long LogicId => _LogicId_k__BackingField;
}

public class WebUI_ItemDetailPopup;

/// <summary>The state of the item details popup.</summary>
public class State_Web_ItemDetailPopup : Il2CppSystem.Object;

/// <summary>A click on an item: opens its details popup.</summary>
public static class Ac_ItemDetailPopup_OpenUI
{
    [MethodImpl(NoInlining)]
    public static void SendAction(long itemId) =>
        ReduxUISystem.Instance.OpenUI<WebUI_ItemDetailPopup>(new State_Web_ItemDetailPopup());
}
