// Stand-in for the game's assembly (web UI): the crafting table view, its recipe list, the fill
// that picks whole stacks off the bench and its linked owners, and where bench items came from.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI;

/// <summary>A recipe the crafting table lists.</summary>
public class Data_ToolTableRecipe : Il2CppSystem.Object
{
    public int RecipeId;
    public Il2Cpp.Dictionary<int, int> Materials = new();
    /// <summary>Whether the bench and its linked owners can fill it; false lists it as short.</summary>
    public bool CanMake;
}

/// <summary>The crafting table view: the bench (<see cref="State_Web_Station.StationOwnerId"/>) beside the player's bag.</summary>
public class State_Web_ToolTable : State_Web_Station
{
    public Il2CppSystem.Nullable<long>? WorkbenchOwnerId => StationOwnerId == 0 ? null : new(StationOwnerId);
    /// <summary>Host: the recipes the table lists.</summary>
    public List<Data_ToolTableRecipe> Recipes = new();
    /// <summary>Where each item the fill put on the bench came from.</summary>
    public readonly Dictionary<long, long> BenchOrigins = new();
}

/// <summary>The player picks a recipe: the bench is filled for it.</summary>
public class Ac_ToolTable_SelectRecipe : BaseAction
{
    public int RecipeId;

    public static void SendAction(int recipeId) =>
        ReduxUISystem.Instance.SendAction(new Ac_ToolTable_SelectRecipe { RecipeId = recipeId });

    internal override void Reduce(ReduxUISystem ui) =>
        ui.Run<WebUI_ToolTable, State_Web_ToolTable>(state => Reducer_Web_ToolTable.RA_SelectRecipe(state, this));
}

/// <summary>Rereads the bags and rebuilds the recipe list.</summary>
public static class Ac_ToolTable_RefreshBag
{
    [MethodImpl(NoInlining)]
    public static void SendAction() => ReduxUISystem.Instance.Run<WebUI_ToolTable, State_Web_ToolTable>(
        state => Reducer_Web_ToolTable.RefreshRecipeList(state, ReduxUISystem.Instance.ItemState));
}

public static class Reducer_Web_ToolTable
{
    /// <summary>The whole stacks of the bench and its linked owners, by item, largest first.</summary>
    public class MaterialPoolIndex
    {
        private readonly Dictionary<int, List<int>> _stacks = new();

        public MaterialPoolIndex(State_Web_ToolTable state, State_Data_Item itemState)
        {
            var cache = itemState._OwnerCache_k__BackingField;
            var owners = GetAllLinkedOwnerIds(state);
            owners.Insert(0, state.StationOwnerId);
            foreach (var owner in owners)
                if (cache.TryGetValue(owner, out var held))
                    foreach (var item in held.Values)
                    {
                        if (!_stacks.TryGetValue(item._ItemConfigId_k__BackingField, out var counts))
                            _stacks[item._ItemConfigId_k__BackingField] = counts = new();
                        counts.Add(item._ItemCount_k__BackingField);
                    }
            foreach (var counts in _stacks.Values) counts.Sort((a, b) => b.CompareTo(a));
        }

        /// <summary>Whether whole stacks that fit add up to every need exactly.</summary>
        [MethodImpl(NoInlining)]
        public bool CanExactFill(Il2Cpp.Dictionary<int, int> materialNeeded)
        {
            foreach (var need in materialNeeded)
            {
                var left = need.Value;
                foreach (var count in _stacks.GetValueOrDefault(need.Key) ?? new())
                    if (count <= left) left -= count;
                if (left > 0) return false;
            }
            return true;
        }
    }

    [MethodImpl(NoInlining)]
    public static State_Web_ToolTable RefreshRecipeList(State_Web_ToolTable state, State_Data_Item itemState)
    {
        var pool = new MaterialPoolIndex(state, itemState);
        foreach (var recipe in state.Recipes) recipe.CanMake = pool.CanExactFill(recipe.Materials);
        return state;
    }

    /// <summary>Picks whole stacks that fit each need, owner by owner in fill order and largest first; null when short.</summary>
    [MethodImpl(NoInlining)]
    public static Il2Cpp.List<long>? SelectItemsForRecipeLinked(State_Web_ToolTable state, State_Data_Item itemState,
        Il2Cpp.Dictionary<int, int> materialNeeded, long leftOwnerId, out Il2Cpp.Dictionary<long, long> sourceOf)
    {
        sourceOf = new();
        var picked = new Il2Cpp.List<long>();
        var cache = itemState._OwnerCache_k__BackingField;
        foreach (var need in materialNeeded)
        {
            var left = need.Value;
            foreach (var owner in GetLinkedOwnersInFillOrder(state, leftOwnerId))
                if (cache.TryGetValue(owner, out var held))
                    foreach (var item in held.Values.Where(item => item._ItemConfigId_k__BackingField == need.Key)
                                 .OrderByDescending(item => item._ItemCount_k__BackingField))
                        if (item._ItemCount_k__BackingField <= left)
                        {
                            picked.Add(item.LogicId);
                            sourceOf[item.LogicId] = owner;
                            left -= item._ItemCount_k__BackingField;
                        }
            if (left > 0) return null;
        }
        return picked;
    }

    /// <summary>The player's bag and the storages linked to the bench.</summary>
    public static Il2Cpp.List<long> GetAllLinkedOwnerIds(State_Web_ToolTable state) =>
        Distinct([state.BagOwnerId, .. ItemManagerLinked(state)]);

    /// <summary>The bench first, then the bag on the left, then the linked storages.</summary>
    public static Il2Cpp.List<long> GetLinkedOwnersInFillOrder(State_Web_ToolTable state, long leftOwnerId) =>
        Distinct([state.StationOwnerId, leftOwnerId, .. ItemManagerLinked(state)]);

    public static void RecordBenchOrigin(State_Web_ToolTable state, long itemId, long ownerId) =>
        state.BenchOrigins[itemId] = ownerId;

    /// <summary>Sends bench items back where they came from (the left bag when unknown).</summary>
    public static void ReturnBenchItemsToOrigins(State_Web_ToolTable state, State_Data_Item itemState,
        Il2Cpp.List<long> items, long benchOwnerId, long leftOwnerId, Il2Cpp.List<long>? notReturned)
    {
        foreach (var id in items)
            if (ReduxUISystem.Items.TryQuickMoveItem(id, benchOwnerId,
                    state.BenchOrigins.GetValueOrDefault(id, leftOwnerId), true, false))
                state.BenchOrigins.Remove(id);
            else notReturned?.Add(id);
    }

    /// <summary>Fills the bench for a recipe: what it does not use goes back, what it picked comes on.</summary>
    public static State_Web_ToolTable RA_SelectRecipe(State_Web_ToolTable state, Ac_ToolTable_SelectRecipe ac)
    {
        var recipe = state.Recipes.Find(recipe => recipe.RecipeId == ac.RecipeId);
        var itemState = ReduxUISystem.Instance.ItemState;
        long bench = state.StationOwnerId;
        if (recipe is null ||
            SelectItemsForRecipeLinked(state, itemState, recipe.Materials, state.BagOwnerId, out var sourceOf) is not { } picked)
            return state;
        var unused = new Il2Cpp.List<long>();
        foreach (var item in ReduxUISystem.Items.GetItemDataList(bench))
            if (!picked.Contains(item.InstanceId)) unused.Add(item.InstanceId);
        if (unused.Count > 0) ReturnBenchItemsToOrigins(state, itemState, unused, bench, state.BagOwnerId, null);
        foreach (var id in picked)
            if (ReduxUISystem.Items.GetItemData(id) is { } item && item.OwnerId != bench &&
                ReduxUISystem.Items.TryQuickMoveItem(id, item.OwnerId, bench, true, false))
                RecordBenchOrigin(state, id, sourceOf[id]);
        return state;
    }

    [MethodImpl(NoInlining)]
    public static State_Web_ToolTable RA_ItemMove(State_Web_ToolTable state, Ac_View_ItemMove ac)
    {
        StationViews.Move(state, ac);
        return state;
    }

    private static IEnumerable<long> ItemManagerLinked(State_Web_ToolTable state) =>
        GameCore.HotUpdate.Battle.Logic.ItemManager.LinkedOwners(state.StationOwnerId);

    private static Il2Cpp.List<long> Distinct(IEnumerable<long> owners) => new(owners.Where(owner => owner != 0).Distinct());
}
