// Stand-in for the game's assembly (web UI): the cooking view, its bench copies and the recipe
// planner that predicts which dishes the bench makes.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using GameCore.HotUpdate.Battle.Logic;
using Tally = Il2CppSystem.Collections.Generic.Dictionary<int, int>;

namespace GameCore.HotUpdate.ReduxUI;

/// <summary>A bench item as the cooking view copies it.</summary>
public class Data_CookingItem : Il2CppSystem.Object
{
    public Il2CppSystem.Nullable<int>? ConfigId, SubCategory, Count;
}

/// <summary>The cooking view: the bench (<see cref="State_Web_Station.StationOwnerId"/>) and the dishes it predicts.</summary>
public class State_Web_Cooking : State_Web_Station
{
    public Il2CppSystem.Collections.Generic.List<Data_CookingItem> WorkbenchItems = new();
    /// <summary>The recipes the planner picked for the bench, best first; a cook makes these.</summary>
    public Il2CppSystem.Collections.Generic.List<int> MatchedRecipeIds = new();
}

/// <summary>Rereads the bench and plans again.</summary>
public static class Ac_Cooking_RefreshBag
{
    [MethodImpl(NoInlining)]
    public static void SendAction() =>
        ReduxUISystem.Instance.Run<WebUI_Cooking, State_Web_Cooking>(Reducer_Web_Cooking.RA_RefreshBag);
}

public static class Reducer_Web_Cooking
{
    public static State_Web_Cooking RA_RefreshBag(State_Web_Cooking state)
    {
        var configs = ConfigManager.Instance;
        state.WorkbenchItems = new();
        foreach (var item in ReduxUISystem.Items.GetItemDataList(state.StationOwnerId))
            state.WorkbenchItems.Add(new Data_CookingItem
            {
                ConfigId = new(item.ItemConfigId), Count = new(item.ItemCount),
                SubCategory = new(configs.Get_Config_Item(item.ItemConfigId)?.SubCategory ?? 0),
            });
        return PreMatchRecipes(state);
    }

    /// <summary>A drag in the cooking view: the logic's cooking move.</summary>
    public static State_Web_Cooking RA_ItemMove(State_Web_Cooking state, Ac_View_ItemMove ac)
    {
        ReduxUISystem.Items.OnCookingDragMove(ac.ItemId, ac.FromOwnerId, ac.ToOwnerId, new(ac.X, ac.Y));
        return state;
    }

    /// <summary>Tallies the bench, each item one ingredient, by item id and by tag, then picks dish after dish.</summary>
    [MethodImpl(NoInlining)]
    public static State_Web_Cooking PreMatchRecipes(State_Web_Cooking state)
    {
        Tally itemCounts = new(), tagCounts = new();
        foreach (var item in state.WorkbenchItems)
        {
            Add(itemCounts, item.ConfigId!.Value, 1);
            Add(tagCounts, item.SubCategory!.Value, 1);
        }
        state.MatchedRecipeIds = new();
        for (int id; (id = SelectBestMatchedRecipe(state, itemCounts, tagCounts)) != 0;)
        {
            state.MatchedRecipeIds.Add(id);
            var recipe = ConfigManager.Instance._Config_CookingRecipe_Dict[id];
            foreach (var (configId, units) in recipe.Materials)
            {
                Add(itemCounts, configId, -units);
                Add(tagCounts, ConfigManager.Instance.Get_Config_Item(configId)?.SubCategory ?? 0, -units);
            }
            foreach (var (tag, units) in recipe.Tags) Add(tagCounts, tag, -units);
        }
        return state;
    }

    /// <summary>The recipe the tallies make best (the highest tier), 0 when none is met.</summary>
    [MethodImpl(NoInlining)]
    public static int SelectBestMatchedRecipe(State_Web_Cooking state, Tally itemCounts, Tally tagCounts)
    {
        int best = 0, bestTier = 0;
        foreach (var recipe in ConfigManager.Instance._Config_CookingRecipe_Dict.Values)
            if (ResolvePredictionTier(recipe, itemCounts, tagCounts) is var tier && tier > bestTier)
                (best, bestTier) = (recipe.ID, tier);
        return best;
    }

    /// <summary>0 when the tallies fall short of the recipe; else the units it uses, so a fuller dish ranks higher.</summary>
    [MethodImpl(NoInlining)]
    public static int ResolvePredictionTier(Config_CookingRecipe recipe, Tally itemCounts, Tally tagCounts)
    {
        var units = 0;
        foreach (var (configId, need) in recipe.Materials)
        {
            if (Have(itemCounts, configId) < need) return 0;
            units += need;
        }
        foreach (var (tag, need) in recipe.Tags)
        {
            if (Have(tagCounts, tag) < need) return 0;
            units += need;
        }
        return units;
    }

    private static int Have(Tally tally, int key) => tally.TryGetValue(key, out var units) ? units : 0;

    private static void Add(Tally tally, int key, int units) => tally[key] = Have(tally, key) + units;
}
