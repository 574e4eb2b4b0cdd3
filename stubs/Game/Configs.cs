// Stand-in for the game's assembly (GameCore.HotUpdate): the config tables the host fills (items,
// cooking recipes), owner-kind config checks and the smart-drop request of the station views.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using GameCore.HotUpdate.Battle.Logic;

namespace GameCore.HotUpdate;

public enum ItemCategory
{
    None = 0,
    Food = 1,
    Material = 2,
    Tool = 3,
    ElectricalAppliances = 4,
    Medicine = 5,
    Waste = 6,
}

/// <summary>One row of the item table; properties over IL2CPP-style backing fields.</summary>
public class Config_Item : Il2CppSystem.Object
{
    public int _ID_k__BackingField;
    public int _Category_k__BackingField;
    public int _SubCategory_k__BackingField;
    public int _StackLimit_k__BackingField = 1;
    public int _UseTimes_k__BackingField;
    public int _Life_k__BackingField;
    public bool _CantUse_k__BackingField;

    public int ID { get => _ID_k__BackingField; set => _ID_k__BackingField = value; }
    public int Category { get => _Category_k__BackingField; set => _Category_k__BackingField = value; }
    /// <summary>The item's tag, as cooking recipes ask for it.</summary>
    public int SubCategory { get => _SubCategory_k__BackingField; set => _SubCategory_k__BackingField = value; }
    public int StackLimit { get => _StackLimit_k__BackingField; set => _StackLimit_k__BackingField = value; }
    public int UseTimes { get => _UseTimes_k__BackingField; set => _UseTimes_k__BackingField = value; }
    /// <summary>Shelf life in game hours; 0 or less never spoils.</summary>
    public int Life { get => _Life_k__BackingField; set => _Life_k__BackingField = value; }

    /// <summary>Weight of one unit.</summary>
    public int weight;
    public Vector2Int Size = new(1, 1);
    /// <summary>What one used unit leaves behind (config id), 0 for nothing.</summary>
    public int ConsumeReturnId;
}

/// <summary>One cooking recipe: its four outcome dishes and what it takes.</summary>
public class Config_CookingRecipe : Il2CppSystem.Object
{
    public int _ID_k__BackingField;
    public int _PerfectItemID_k__BackingField;
    public int _GoodItemID_k__BackingField;
    public int _NormalItemID_k__BackingField;
    public int _FailItemID_k__BackingField;

    public int ID { get => _ID_k__BackingField; set => _ID_k__BackingField = value; }
    public int PerfectItemID { get => _PerfectItemID_k__BackingField; set => _PerfectItemID_k__BackingField = value; }
    public int GoodItemID { get => _GoodItemID_k__BackingField; set => _GoodItemID_k__BackingField = value; }
    public int NormalItemID { get => _NormalItemID_k__BackingField; set => _NormalItemID_k__BackingField = value; }

    /// <summary>Units needed by item config id.</summary>
    public Dictionary<int, int> Materials { get; set; } = new();
    /// <summary>Units needed by tag (item sub-category).</summary>
    public Dictionary<int, int> Tags { get; set; } = new();
}

/// <summary>The config tables.</summary>
public class ConfigManager : BaseSingleton<ConfigManager>
{
    public Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> _Config_Item_Dict = new();
    public Il2CppSystem.Collections.Generic.Dictionary<int, Config_CookingRecipe> _Config_CookingRecipe_Dict = new();

    public Config_Item? Get_Config_Item(int id) =>
        _Config_Item_Dict.TryGetValue(id, out var item) ? item : null;

    /// <summary>Host: loads the item table as a new table (loading again is the game reloading it).</summary>
    public void LoadItems(params Config_Item[] rows)
    {
        var table = new Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item>();
        foreach (var row in rows) table[row.ID] = row;
        _Config_Item_Dict = table;
    }

    /// <summary>Host: loads the cooking recipe table as a new table.</summary>
    public void LoadRecipes(params Config_CookingRecipe[] rows)
    {
        var table = new Il2CppSystem.Collections.Generic.Dictionary<int, Config_CookingRecipe>();
        foreach (var row in rows) table[row.ID] = row;
        _Config_CookingRecipe_Dict = table;
    }
}

public static class VehicleConfig
{
    public static bool IsBoxOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.VehicleBox;
}

public static class CompressorConfig
{
    public static bool IsTrayOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.CompressorTray;
}

public static class ShredderConfig
{
    public static bool IsTrayOwner(long ownerId) => ItemManager.KindOf(ownerId) == OwnerKind.ShredderTray;
}

public static class ItemValueDisplayHelper
{
    /// <summary>Whether two quality arrays hold the same values (two nulls are equal).</summary>
    public static bool AreVdEqual(Il2CppStructArray<float>? a, Il2CppStructArray<float>? b)
    {
        if (a == null || b == null) return a == b;
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}

/// <summary>A drop in a station view: which item, from and to which owner, at which cell.</summary>
public class SmartDropRequest
{
    public long ItemId;
    public long FromOwnerId;
    public long ToOwnerId;
    public Vector2Int Pos;
    public Vector2Int Cursor = new(-1, -1);
}

public enum SmartDropKind
{
    Failed,
    Moved,
    Merged,
    ItemAlreadyCloned,
}

public class SmartDropResult
{
    public SmartDropKind Kind;
    public long ActualItemId;
}
