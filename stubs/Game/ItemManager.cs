// Stand-in for the game's assembly (GameCore.HotUpdate.Battle.Logic): the item manager, holding
// every item by id and each owner's items (the owner cache), in bags of the size the host declares.
// Adds merge onto the stacks FindStackableItem finds, then start stacks in free cells, then drop the
// rest on the ground. Moves are in ItemMoves.cs.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.Battle.Logic;

public partial class ItemManager : Il2CppSystem.Object
{
    private static readonly Dictionary<long, BagOwner> _owners = new();

    /// <summary>Every owner the host declared, by id.</summary>
    public static IReadOnlyDictionary<long, BagOwner> Owners => _owners;

    /// <summary>The hints and pop-ups the game showed, oldest first.</summary>
    public static List<string> Notices { get; } = new();

    /// <summary>Raised by SyncBothBags (after every move): the two owners whose bags changed.</summary>
    public static event Action<long, long>? BagsSynced;

    private readonly Dictionary<long, ItemData> _items = new();
    /// <summary>The owner cache: what each owner holds (owner 0 is the ground).</summary>
    private readonly Dictionary<long, List<ItemData>> _held = new();

    // ---------------------------------------------------------------- setup

    /// <summary>Host: declares an owner of a kind with a grid of width x height cells.</summary>
    public static BagOwner DeclareOwner(long id, OwnerKind kind, int width, int height, params long[] linked) =>
        _owners[id] = new BagOwner(kind, width, height, linked);

    public static long[] LinkedOwners(long ownerId) => _owners.TryGetValue(ownerId, out var o) ? o.Linked : [];

    internal static OwnerKind? KindOf(long ownerId) => _owners.TryGetValue(ownerId, out var o) ? o.Kind : null;

    /// <summary>Host: a new stack at the cell (or the first free one), fresh now, merging with nothing.</summary>
    public ItemData CreateItem(long ownerId, int configId, int count, int x, int y, bool isMapPreset = false)
    {
        var config = Config(configId);
        var item = new ItemData
        {
            ItemConfigId = configId, ItemCount = count, ItemSize = config?.Size ?? new(1, 1), StartTime = NowHour,
            TimeLeft = config?.Life ?? 0, OriginalTimeLeft = config?.Life ?? 0, UseTimes = config?.UseTimes ?? 0,
            MaxUseTimes = config?.UseTimes ?? 0, IsMapPreset = isMapPreset,
        };
        Put(item, ownerId, new Vector2Int(x, y));
        return item;
    }

    // ---------------------------------------------------------------- reads

    public ItemData? GetItemData(long itemId) => _items.GetValueOrDefault(itemId);

    /// <summary>What an owner holds, row by row.</summary>
    public Il2Cpp.List<ItemData> GetItemDataList(long ownerId) => new(Held(ownerId));

    public Vector2Int GetOwnerBagSize(long ownerId) =>
        _owners.TryGetValue(ownerId, out var o) ? new Vector2Int(o.Width, o.Height) : default;

    public int GetBagCurrentWeight(long ownerId) => Held(ownerId).Sum(i => i.ItemCount * (Config(i.ItemConfigId)?.weight ?? 0));

    public bool TryGetTargetBagConfig(long ownerId, out OwnerKind kind, out int maxLoadWeight, out bool ownerLimitsWeight)
    {
        var known = _owners.TryGetValue(ownerId, out var o);
        kind = o?.Kind ?? OwnerKind.Bag;
        maxLoadWeight = o?.MaxLoad ?? 0;
        ownerLimitsWeight = maxLoadWeight > 0;
        return known;
    }

    // ---------------------------------------------------------------- adds

    /// <summary>A stack in this owner that more of the item may join.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemData? FindStackableItem(long ownerId, int itemConfigId, Il2CppSystem.Func<ItemData, bool> extraPredicate,
        bool polluted, bool isMapPreset)
    {
        var limit = LimitOf(itemConfigId);
        return Held(ownerId).FirstOrDefault(s => s.ItemConfigId == itemConfigId && s.ItemCount < limit &&
            s.Polluted == polluted && s.IsMapPreset == isMapPreset && (extraPredicate == null || extraPredicate.Invoke(s)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemData? AddItem(long ownerId, int itemConfigId, int count, int startTime, int timeLeft, Vector2Int bagPos)
    {
        var uses = Config(itemConfigId)?.UseTimes ?? 0;
        return AddItem(ownerId, itemConfigId, count, startTime, timeLeft, bagPos, uses, false, 1f, null, null, uses, 0,
            false, false, false, 0);
    }

    /// <summary>Adds units: onto stacks first (renewing their shelf clock), then new stacks at the cell or a
    /// free one, then the ground. Returns the last stack the units went to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemData? AddItem(long ownerId, int itemConfigId, int count, int startTime, int timeLeft, Vector2Int bagPos,
        int useTimes, bool notify, float timeScale, Il2CppStructArray<float>? instanceVD,
        Il2CppStructArray<float>? instanceEffectEnd, int maxUseTimes, int instanceBurnValue, bool polluted,
        bool isMapPreset, bool noPackage, int instanceWeight)
    {
        ItemData? last = null;
        count = Merge(ownerId, itemConfigId, count, polluted, isMapPreset, SameQuality(instanceVD, instanceEffectEnd),
            ref last, (startTime, timeLeft));
        last = Spill(ownerId, count, bagPos, out _, units => new ItemData
        {
            ItemConfigId = itemConfigId, ItemCount = units, ItemSize = Config(itemConfigId)?.Size ?? new(1, 1),
            StartTime = startTime, TimeLeft = timeLeft, OriginalTimeLeft = timeLeft, UseTimes = useTimes,
            TimeScale = timeScale, InstanceVD = instanceVD, InstanceEffectEnd = instanceEffectEnd,
            MaxUseTimes = maxUseTimes, InstanceBurnValue = instanceBurnValue, Polluted = polluted,
            IsMapPreset = isMapPreset, NoPackage = noPackage, InstanceWeight = instanceWeight,
        }) ?? last;
        if (notify) SyncBothBags(ownerId, ownerId);
        return last;
    }

    /// <summary>A pickup into a bag: false when not every unit fitted and the rest went to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddItemToBag(long ownerId, int itemConfigId, int count, int startTime, int timeLeft, int useTimes,
        float timeScale, int maxUseTimes)
    {
        ItemData? last = null;
        count = Merge(ownerId, itemConfigId, count, false, false, SameQuality(null, null), ref last, (startTime, timeLeft));
        Spill(ownerId, count, new Vector2Int(-1, -1), out var allIn, units => new ItemData
        {
            ItemConfigId = itemConfigId, ItemCount = units, ItemSize = Config(itemConfigId)?.Size ?? new(1, 1),
            StartTime = startTime, TimeLeft = timeLeft, OriginalTimeLeft = timeLeft, UseTimes = useTimes,
            TimeScale = timeScale, MaxUseTimes = maxUseTimes,
        });
        SyncBothBags(ownerId, ownerId);
        return allIn;
    }

    // ---------------------------------------------------------------- counts and removal

    public void IncreaseItemCount(ItemData item, int count)
    {
        if (count > 0) item.ItemCount += count;
    }

    /// <summary>Takes units off; a stack left with none is removed.</summary>
    public void DecreaseItemCount(ItemData item, int count)
    {
        if (count <= 0) return;
        item.ItemCount -= count;
        if (item.ItemCount <= 0) Remove(item);
    }

    /// <summary>Uses one unit of an item (a cook's ingredient).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(long itemInstanceId)
    {
        if (GetItemData(itemInstanceId) is { } item) DecreaseItemCount(item, 1);
    }

    /// <summary>Removes the whole stack, wherever it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceRemoveItem(long itemId)
    {
        if (GetItemData(itemId) is { } item) Remove(item);
    }

    /// <summary>Puts the item's shelf clock on another rate, keeping the shelf hours it has left.</summary>
    public void SetItemTimeScale(ItemData item, float timeScale)
    {
        var now = (float)(Clock.GetTotalSeconds() / 3600);
        var left = item.StartTime + item.TimeLeft + item.TimeLeftFrac - now;
        if (item.TimeLeft != 0 && left > 0 && item.TimeScale > 0 && timeScale > 0)
        {
            var total = now - item.StartTime + left * item.TimeScale / timeScale;
            item.TimeLeft = Math.Max(1, (int)total);
            item.TimeLeftFrac = total - (int)total;
        }
        item.TimeScale = timeScale;
    }

    /// <summary>What one used unit of an item leaves behind, added to the owner's bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2Cpp.List<Il2Cpp.KeyValuePair<int, int>> ResolveConsumeReturnItems(int itemConfigId, long ownerId,
        bool skipBurnableWaste)
    {
        var result = new Il2Cpp.List<Il2Cpp.KeyValuePair<int, int>>();
        var back = Config(itemConfigId)?.ConsumeReturnId ?? 0;
        if (back == 0 || skipBurnableWaste && Config(back)?.Category == (int)ItemCategory.Waste) return result;
        AddFresh(ownerId, back, 1);
        result.Add(new(back, 1));
        return result;
    }

    /// <summary>The pop-up listing what a cook left behind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyConsumeReturnPop(Il2Cpp.List<Il2Cpp.KeyValuePair<int, int>> consumeReturns)
    {
        if (consumeReturns.Count > 0)
            Notices.Add("left behind: " + string.Join(", ", consumeReturns.Select(p => $"{p.Value} of item {p.Key}")));
    }

    /// <summary>Tells the open screens both bags changed.</summary>
    public void SyncBothBags(long fromOwnerId, long toOwnerId) => BagsSynced?.Invoke(fromOwnerId, toOwnerId);

    // ---------------------------------------------------------------- owner kinds

    public static bool IsCookingFurniture(long ownerId) => KindOf(ownerId) == OwnerKind.CookingBench;
    public bool IsCookingFurnitureBag(long ownerId) => KindOf(ownerId) == OwnerKind.CookingBench;
    public static bool IsHotPotWorkbench(long ownerId) => KindOf(ownerId) == OwnerKind.HotPotWorkbench;
    public static bool IsMaterialRackOwner(long ownerId) => KindOf(ownerId) == OwnerKind.MaterialRack;
    public static bool IsSyntheticBagOwner(long ownerId) => KindOf(ownerId) == OwnerKind.SyntheticBag;
    public bool IsInCompostBin(long ownerId) => KindOf(ownerId) == OwnerKind.CompostBin;

    /// <summary>The cells of a robot mold (all of its grid); null for any other owner.</summary>
    public static Il2Cpp.List<Vector2Int>? GetRobotMoldCells(long ownerId)
    {
        if (KindOf(ownerId) != OwnerKind.RobotMold) return null;
        var o = _owners[ownerId];
        return new(Enumerable.Range(0, o.Width * o.Height).Select(i => new Vector2Int(i % o.Width, i / o.Width)));
    }

    public static bool IsBagLockedBlocked(long fromOwnerId, long toOwnerId, bool notify)
    {
        var locked = _owners.GetValueOrDefault(fromOwnerId)?.Locked == true || _owners.GetValueOrDefault(toOwnerId)?.Locked == true;
        if (locked && notify) Notices.Add("that bag is locked");
        return locked;
    }

    /// <summary>A station that never takes the item's category.</summary>
    public static bool IsBagCategoryBlocked(long ownerId, int itemConfigId, bool notify) =>
        Excludes(ownerId, itemConfigId) && KindOf(ownerId) is not (OwnerKind.Bag or OwnerKind.Storage or OwnerKind.NeighborBasket);

    /// <summary>A bag or storage set to other categories.</summary>
    public static bool IsBagCategoryRejected(long ownerId, int itemConfigId) =>
        Excludes(ownerId, itemConfigId) && KindOf(ownerId) is OwnerKind.Bag or OwnerKind.Storage;

    public static void NotifyBagCategoryHint() => Notices.Add("this bag does not take that kind of item");

    public static bool IsNeighborBasketForbidden(long ownerId, int itemConfigId) =>
        Excludes(ownerId, itemConfigId) && KindOf(ownerId) == OwnerKind.NeighborBasket;

    private static bool Excludes(long ownerId, int itemConfigId) =>
        _owners.GetValueOrDefault(ownerId)?.Categories is { } taken &&
        !taken.Contains(Config(itemConfigId)?.Category ?? 0);

    // ---------------------------------------------------------------- inside

    private static Config_Item? Config(int configId) => ConfigManager.Instance.Get_Config_Item(configId);

    private static int LimitOf(int configId) => Math.Max(1, Config(configId)?.StackLimit ?? 1);

    private static GameTimeManager Clock => BattleLogicWorld.Instance._GameTimeManager;

    private static int NowHour => Clock.NowHour;

    private List<ItemData> Held(long ownerId) =>
        _held.TryGetValue(ownerId, out var held) ? held.OrderBy(i => i.BagPos.y).ThenBy(i => i.BagPos.x).ToList() : [];

    /// <summary>A new pickup of the config's own freshness and uses.</summary>
    internal bool AddFresh(long ownerId, int configId, int count)
    {
        var config = Config(configId);
        return TryAddItemToBag(ownerId, configId, count, NowHour, config?.Life ?? 0, config?.UseTimes ?? 0, 1f,
            config?.UseTimes ?? 0);
    }

    /// <summary>Puts units onto the stacks the search finds, up to the limit; returns the units left.
    /// With <paramref name="renew"/> (an add) the stack takes the added units' shelf clock.</summary>
    private int Merge(long ownerId, int configId, int units, bool polluted, bool isMapPreset,
        Il2CppSystem.Func<ItemData, bool> isFor, ref ItemData? last, (int Start, int Left)? renew = null)
    {
        while (units > 0 && FindStackableItem(ownerId, configId, isFor, polluted, isMapPreset) is { } stack)
        {
            var n = Math.Min(units, LimitOf(configId) - stack.ItemCount);
            if (n <= 0) break;
            IncreaseItemCount(stack, n);
            if (renew is { } clock)
            {
                stack.StartTime = clock.Start;
                stack.TimeLeft = clock.Left;
                stack.TimeLeftFrac = 0;
            }
            units -= n;
            last = stack;
        }
        return units;
    }

    /// <summary>New stacks of at most the limit: at the cell, else a free cell, else the ground.</summary>
    private ItemData? Spill(long ownerId, int units, Vector2Int at, out bool allIn, Func<int, ItemData> make)
    {
        ItemData? last = null;
        allIn = true;
        while (units > 0)
        {
            last = make(units);
            last.ItemCount = Math.Min(units, LimitOf(last.ItemConfigId));
            units -= last.ItemCount;
            allIn &= Put(last, ownerId, at);
        }
        return last;
    }

    private static Il2CppSystem.Func<ItemData, bool> SameQuality(Il2CppStructArray<float>? vd, Il2CppStructArray<float>? effectEnd) =>
        new(s => ItemValueDisplayHelper.AreVdEqual(s.InstanceVD, vd) &&
                 ItemValueDisplayHelper.AreVdEqual(s.InstanceEffectEnd, effectEnd));

    /// <summary>Places a new item at the cell, or a free cell, or on the ground; true when in the bag.</summary>
    private bool Put(ItemData item, long ownerId, Vector2Int at)
    {
        _items[item.InstanceId] = item;
        if ((Fits(ownerId, at, item.ItemSize, item.InstanceId) ? at : FreeCell(ownerId, item, false)) is { } cell)
        {
            Place(item, ownerId, cell);
            return true;
        }
        Place(item, 0, default);
        BattleLogicWorld.Instance._DropItemManager.Drop(item);
        return false;
    }

    /// <summary>Moves an item to a cell of an owner through the owner cache; the owner's rate applies.</summary>
    private void Place(ItemData item, long ownerId, Vector2Int at)
    {
        if (_held.GetValueOrDefault(item.OwnerId)?.Contains(item) == true)
            RemoveItemFromOwnerCache(item.OwnerId, item.InstanceId);
        if (item.OwnerId == 0 && ownerId != 0) BattleLogicWorld.Instance._DropItemManager.Lift(item);
        item.BagPos = at;
        AddItemToOwnerCache(ownerId, item);
        var scale = _owners.GetValueOrDefault(ownerId)?.TimeScale ?? 1f;
        if (item.TimeLeft != 0 && item.TimeScale != scale) SetItemTimeScale(item, scale);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItemFromOwnerCache(long ownerId, long itemId) =>
        _held.GetValueOrDefault(ownerId)?.RemoveAll(i => i.InstanceId == itemId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToOwnerCache(long ownerId, ItemData item)
    {
        item.OwnerId = ownerId;
        if (!_held.TryGetValue(ownerId, out var held)) _held[ownerId] = held = new();
        held.Add(item);
    }

    private void Remove(ItemData item)
    {
        if (item.OwnerId == 0) BattleLogicWorld.Instance._DropItemManager.Lift(item);
        Forget(item);
    }

    /// <summary>Drops an item from the manager (its drop, if any, is the caller's).</summary>
    internal void Forget(ItemData item)
    {
        RemoveItemFromOwnerCache(item.OwnerId, item.InstanceId);
        _items.Remove(item.InstanceId);
    }

    private bool Fits(long ownerId, Vector2Int at, Vector2Int size, long ignoreId, bool avoidMold = false, int configId = 0)
    {
        var bag = GetOwnerBagSize(ownerId);
        if (at.x < 0 || at.y < 0 || at.x + size.x > bag.x || at.y + size.y > bag.y) return false;
        if (avoidMold && FoodPollutionManager.IsFoodItem(configId) && Enumerable.Range(0, size.x * size.y).Any(i =>
                BattleLogicWorld.Instance._FoodPollutionManager.IsPolluted(ownerId, new(at.x + i % size.x, at.y + i / size.x))))
            return false;
        return !Held(ownerId).Any(o => o.InstanceId != ignoreId &&
            o.BagPos.x < at.x + size.x && at.x < o.BagPos.x + o.ItemSize.x &&
            o.BagPos.y < at.y + size.y && at.y < o.BagPos.y + o.ItemSize.y);
    }

    private Vector2Int? FreeCell(long ownerId, ItemData item, bool avoidMold)
    {
        var bag = GetOwnerBagSize(ownerId);
        for (var y = 0; y < bag.y; y++)
            for (var x = 0; x < bag.x; x++)
                if (Fits(ownerId, new(x, y), item.ItemSize, item.InstanceId, avoidMold, item.ItemConfigId))
                    return new Vector2Int(x, y);
        return null;
    }
}
