// Stand-in for the game's assembly (GameCore.HotUpdate.Battle.Logic): furniture with an item owner —
// a cooking bench that settles a cook of chosen recipes, and a shredder that shreds its hopper's head
// item into its tray; plus the furniture owner-kind checks.
using System.Runtime.CompilerServices;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

public class Furniture(long ownerId) : Il2CppSystem.Object
{
    /// <summary>The owner id of the furniture's own bag (the bench, the hopper).</summary>
    public long OwnerId { get; } = ownerId;

    /// <summary>Set on a shredder.</summary>
    public ShredderComp? _shredderComp;

    public static bool IsBrewBarrelOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.BrewBarrel;
    public static bool IsShredderHopperOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.ShredderHopper;
    public static bool IsCompressorBinOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.CompressorBin;
    public static bool IsDyeVatOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.DyeVat;

    /// <summary>One recipe a cook made, with the units of each item it used.</summary>
    public sealed class MatchedRecipeEntry : Il2CppSystem.Object
    {
        public int RecipeId;
        public Il2Cpp.Dictionary<int, int> ParticipatedCounts = new();
    }

    /// <summary>A finished cook of the chosen recipes: each bench item a recipe used gives up one unit
    /// (after what it leaves behind is resolved), each recipe's dish lands on the bench, and the pop-up
    /// lists what was left behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettleCookingResult(Il2Cpp.List<int> recipeIds)
    {
        var items = BattleLogicWorld.Instance._ItemManager;
        var bench = items.GetItemDataList(OwnerId);
        var matched = BuildMatchedEntriesFromRecipeIds(recipeIds, bench);
        var returns = new Il2Cpp.List<Il2Cpp.KeyValuePair<int, int>>();
        var used = new HashSet<long>();
        foreach (var entry in matched)
            foreach (var need in entry.ParticipatedCounts)
                foreach (var item in bench.Where(i => i.ItemConfigId == need.Key && !used.Contains(i.InstanceId))
                             .Take(need.Value).ToList())
                {
                    used.Add(item.InstanceId);
                    foreach (var back in items.ResolveConsumeReturnItems(item.ItemConfigId, OwnerId, false))
                        returns.Add(back);
                    items.RemoveItem(item.InstanceId);
                }
        foreach (var entry in matched)
            items.AddFresh(OwnerId, ConfigManager.Instance._Config_CookingRecipe_Dict[entry.RecipeId].NormalItemID, 1);
        items.NotifyConsumeReturnPop(returns);
        items.SyncBothBags(OwnerId, OwnerId);
    }

    /// <summary>The chosen recipes with the units of each bench item they take: their materials, and
    /// their tags met by the bench items carrying them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2Cpp.List<MatchedRecipeEntry> BuildMatchedEntriesFromRecipeIds(Il2Cpp.List<int> recipeIds,
        Il2Cpp.List<ItemData> workbenchItems)
    {
        var result = new Il2Cpp.List<MatchedRecipeEntry>();
        var configs = ConfigManager.Instance;
        // Units a recipe before has already taken from a bench item, by item id.
        var claimed = new Dictionary<long, int>();
        foreach (var id in recipeIds)
        {
            if (!configs._Config_CookingRecipe_Dict.TryGetValue(id, out var recipe)) continue;
            var counts = new Dictionary<int, int>(recipe.Materials);
            foreach (var (tag, units) in recipe.Tags)
            {
                var left = units;
                foreach (var item in workbenchItems)
                {
                    if (left <= 0 || configs.Get_Config_Item(item.ItemConfigId)?.SubCategory != tag) continue;
                    var take = Math.Min(left, item.ItemCount - claimed.GetValueOrDefault(item.InstanceId));
                    if (take <= 0) continue;
                    claimed[item.InstanceId] = claimed.GetValueOrDefault(item.InstanceId) + take;
                    counts[item.ItemConfigId] = counts.GetValueOrDefault(item.ItemConfigId) + take;
                    left -= take;
                }
            }
            var entry = new MatchedRecipeEntry { RecipeId = id };
            foreach (var (config, units) in counts) entry.ParticipatedCounts[config] = units;
            result.Add(entry);
        }
        return result;
    }

    /// <summary>A finished shred: the hopper's head item gives its yield to the tray and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SettleShred()
    {
        if (_shredderComp is not { HeadItemId: not 0 and var head } shredder) return;
        var items = BattleLogicWorld.Instance._ItemManager;
        items.AddFresh(shredder.TrayOwnerId, shredder.YieldConfigId, 1);
        items.ForceRemoveItem(head);
        items.SyncBothBags(shredder.HopperOwnerId, shredder.TrayOwnerId);
    }
}

/// <summary>A shredder's parts: the hopper it takes from, the tray it yields into, and what one shred yields.</summary>
public class ShredderComp(long hopperOwnerId, long trayOwnerId, int yieldConfigId) : Il2CppSystem.Object
{
    public long HopperOwnerId { get; } = hopperOwnerId;
    public long TrayOwnerId { get; } = trayOwnerId;
    public int YieldConfigId { get; } = yieldConfigId;

    /// <summary>The hopper's first item, 0 when it is empty.</summary>
    public long HeadItemId =>
        BattleLogicWorld.Instance._ItemManager.GetItemDataList(HopperOwnerId).FirstOrDefault()?.InstanceId ?? 0;
}
