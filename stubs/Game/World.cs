// Stand-in for the game's assembly (GameCore.HotUpdate.Battle.Logic): the battle world with its
// managers, the world clock, the player, mold in bags and the ground of dropped stacks.
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Logic;

/// <summary>The running world; its managers live as long as it does.</summary>
public class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
{
    public ItemManager _ItemManager = new();
    public GameTimeManager _GameTimeManager = new();
    public DropItemManager _DropItemManager = new();
    public FoodPollutionManager _FoodPollutionManager = new();
    public AgentManager _AgentManager = new();
}

/// <summary>The world clock, in game seconds; the host advances it.</summary>
public class GameTimeManager : Il2CppSystem.Object
{
    private double _seconds;

    public double GetTotalSeconds() => _seconds;

    /// <summary>Host: lets game time pass.</summary>
    public void AddSeconds(double seconds) => _seconds += seconds;

    /// <summary>Whole game hours so far, the unit item times are kept in.</summary>
    public int NowHour => (int)(_seconds / 3600);
}

/// <summary>The characters; only which one the player leads.</summary>
public class AgentManager : Il2CppSystem.Object
{
    /// <summary>The leading character, whose id is also its bag's owner id.</summary>
    public long LeadingRoleId { get; set; }
}

/// <summary>Mold: the cells of a bag that spoil food put there.</summary>
public class FoodPollutionManager : Il2CppSystem.Object
{
    private readonly Dictionary<long, Il2CppSystem.Collections.Generic.HashSet<Vector2Int>> _cells = new();

    public static bool IsFoodItem(int configId) =>
        ConfigManager.Instance.Get_Config_Item(configId)?.Category == (int)ItemCategory.Food;

    public Il2CppSystem.Object? GetPollutedCells(long ownerId) => _cells.GetValueOrDefault(ownerId);

    internal bool IsPolluted(long ownerId, Vector2Int cell) =>
        _cells.TryGetValue(ownerId, out var set) && set.Contains(cell);
}

/// <summary>A stack lying loose on the ground.</summary>
public class DropItem : Il2CppSystem.Object
{
    private static long _lastId;

    public long InstanceId { get; } = Interlocked.Increment(ref _lastId);
    public ItemData? Item { get; set; }
    public bool HasItem => Item != null;
    /// <summary>Loot from a wave, which the wave's clean-up takes away.</summary>
    public bool IsWaveLoot { get; set; }
}

/// <summary>The ground: every dropped stack.</summary>
public class DropItemManager : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<DropItem> _dropItems = new();

    /// <summary>Lays an item on the ground (the item manager gives it owner 0 first).</summary>
    internal DropItem Drop(ItemData item)
    {
        var drop = new DropItem { Item = item };
        _dropItems.Add(drop);
        return drop;
    }

    /// <summary>Takes away the listed drops that are wave loot, with their items.</summary>
    public void RemoveWaveLoot(Il2CppSystem.Collections.Generic.List<long> dropIds)
    {
        foreach (var drop in _dropItems.ToList())
        {
            if (!drop.IsWaveLoot || !dropIds.Contains(drop.InstanceId)) continue;
            _dropItems.Remove(drop);
            if (drop.Item != null) BattleLogicWorld.Instance._ItemManager.Forget(drop.Item);
        }
    }

    internal void Lift(ItemData item)
    {
        for (var i = _dropItems.Count - 1; i >= 0; i--)
            if (_dropItems[i].Item == item) _dropItems.RemoveAt(i);
    }
}
