// Stand-in for the game's assembly (GameCore.HotUpdate.Battle.Logic): items and the owners (bags,
// storages, stations) that hold them, with the kinds the host declares.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Logic;

public class BaseEntity : Il2CppSystem.Object
{
    private static long _lastId;

    public long InstanceId { get; } = Interlocked.Increment(ref _lastId);
}

/// <summary>One stack: where it is, how many, and its freshness, uses and quality.</summary>
public class ItemData : BaseEntity
{
    public long OwnerId { get; set; }
    public Vector2Int BagPos { get; set; }
    public Vector2Int ItemSize { get; set; } = new(1, 1);
    public int ItemCount { get; set; }
    public int ItemConfigId { get; set; }
    /// <summary>Game hour the shelf clock started.</summary>
    public int StartTime { get; set; }
    /// <summary>Shelf hours from StartTime; 0 never spoils.</summary>
    public int TimeLeft { get; set; }
    public int OriginalTimeLeft { get; set; }
    public float TimeLeftFrac { get; set; }
    /// <summary>How fast the shelf clock runs (a cooler bag slows it).</summary>
    public float TimeScale { get; set; } = 1f;
    public int UseTimes { get; set; }
    public int MaxUseTimes { get; set; }
    public Il2CppStructArray<float>? InstanceVD { get; set; }
    public Il2CppStructArray<float>? InstanceEffectEnd { get; set; }
    public int InstanceBurnValue { get; set; }
    /// <summary>Nonzero for an item carrying its own weight (parked).</summary>
    public int InstanceWeight { get; set; }
    public bool Polluted { get; set; }
    public bool IsMapPreset { get; set; }
    public bool NoPackage { get; set; }
}

public enum OwnerKind
{
    Bag, Storage, CookingBench, CraftingBench, HotPotWorkbench, BrewBarrel, ShredderHopper, ShredderTray,
    CompressorBin, CompressorTray, DyeVat, MaterialRack, SyntheticBag, CompostBin, RobotMold, VehicleBox,
    NeighborBasket, Drone,
}

/// <summary>Something that holds items in a grid of cells.</summary>
public class BagOwner(OwnerKind kind, int width, int height, long[] linked)
{
    public OwnerKind Kind { get; } = kind;
    public int Width { get; } = width;
    public int Height { get; } = height;
    /// <summary>Storages linked to it (a crafting bench's shelves).</summary>
    public long[] Linked { get; } = linked;
    /// <summary>Shelf clock rate of items in it; below 1 for a cooler bag.</summary>
    public float TimeScale { get; set; } = 1f;
    /// <summary>Most weight it carries; 0 for no limit.</summary>
    public int MaxLoad { get; set; }
    /// <summary>Item categories it takes; null for all.</summary>
    public int[]? Categories { get; set; }
    public bool Locked { get; set; }
}
