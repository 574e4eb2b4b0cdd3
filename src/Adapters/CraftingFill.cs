/*
 * Lets a crafting table's recipe fill take single units off larger stacks, and lets the recipe
 * list count those units when it decides whether a recipe is short. Apply first installs the fill
 * postfix, and only if that works does it warm up compiled code and patch the list. The list patch
 * brackets RefreshRecipeList with OpenRebuild and CloseRebuild, and the CanExactFill postfix reads
 * the states those two set. The fill reads what the bench and its linked owners hold, plans a
 * pick, clears the bench, moves units onto it through the StationMover and rewrites the engine's
 * answer. Any failure puts taken units back and leaves the game's own result.
 */
using Stacking.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Stacking.Adapters;

internal static class CraftingFill
{
    /// <summary>
    /// Set by Apply; while it is null, FillWithUnits returns at once and the engine's pick stands.
    /// </summary>
    private static StationMover? _mover;
    /// <summary>
    /// Both loggers do nothing until Apply replaces them, so a hook that runs early logs nothing.
    /// </summary>
    private static Action<string> _log = _ => { };
    private static Action<string> _logFileOnly = _ => { };
    /// <summary>
    /// Fail logs failures 1 to 3 in full, then stays quiet except on every 100th: failure 100 logs
    /// "97 more failures".
    /// </summary>
    private const int MaxLoggedFailures = 3;
    private const int FailureCountEvery = 100;
    private static int _failures;
    /// <summary>
    /// One cache shared by every recipe in a list rebuild; it is forgotten when a rebuild opens or
    /// closes and when counting fails.
    /// </summary>
    private static readonly CraftingShelves Shelves = new();
    /// <summary>
    /// Scratch collections reused by every call, so each call overwrites them; ReadHeld and
    /// ReadNeeds hand back these very lists, which hold only until the next read.
    /// </summary>
    private static readonly HashSet<long> OwnersRead = [];
    private static readonly List<KeyValuePair<int, int>> NeedsRead = [];
    private static readonly List<RawItems.Item> HeldRead = [];
    private static readonly RawItems Raw = new(() => _log);
    /// <summary>
    /// Set only between OpenRebuild and CloseRebuild; outside that window CountPooledUnits has no
    /// states to read and returns.
    /// </summary>
    private static bool _isRebuildingList;
    private static GameCore.HotUpdate.ReduxUI.State_Web_ToolTable? _listState;
    private static GameCore.HotUpdate.ReduxUI.State_Data_Item? _listItemState;

    /// <summary>What the background warm-up compiles: these types and their nested types.</summary>
    private static readonly Type[] Warmed =
    [
        typeof(CraftingFill), typeof(RawItems), typeof(RawDictionary), typeof(StationMover),
        typeof(GameStationStore), typeof(StationGuard), typeof(ScreenRefresh), typeof(StackCopy),
        typeof(StackCounts), typeof(Stations), typeof(GroundDrops), typeof(BagCells),
    ];

    public static void Apply(Harmony harmony, StationMover mover, Action<string> log,
        Action<string> logFileOnly)
    {
        _mover = mover;
        _log = log;
        _logFileOnly = logFileOnly;
        // The fill patch is required: if it fails, Apply returns before the warm-up and before any
        // list patch.
        if (!TryPatch(harmony, "the crafting table's fill", "SelectItemsForRecipeLinked",
            nameof(TakeUnitsFromStacks)))
        {
            log("the crafting table fills recipes with whole items only this session, so a stack fills no recipe that needs fewer than it holds");
            return;
        }
        WarmUpInBackground();
        // The recipe list sees the same wholes-only check, one recipe at a time, and settles
        // whether a recipe shows as short of materials.
        if (Hooks.TryPatchScope(harmony, typeof(CraftingFill), "the crafting table's recipe list",
            () => HarmonyLib.AccessTools.Method(typeof(Reducer_Web_ToolTable), nameof(Reducer_Web_ToolTable.RefreshRecipeList)),
            log, open: nameof(OpenRebuild), close: nameof(CloseRebuild)))
        {
            // The material check is patched only once the bracket took, because CountPooledUnits
            // depends on the states that OpenRebuild sets; if either patch fails, control falls
            // through to the log at the end.
            if (Hooks.TryPatch(harmony, typeof(CraftingFill), "the crafting table's material check",
                () => HarmonyLib.AccessTools.Method(typeof(Reducer_Web_ToolTable.MaterialPoolIndex),
                    nameof(Reducer_Web_ToolTable.MaterialPoolIndex.CanExactFill)),
                log, postfix: nameof(CountPooledUnits)))
            {
                log("the crafting table counts every item in a stack, and its fill takes single items off stacks");
                return;
            }
        }
        log("the crafting table's fill takes single items off stacks, but its recipe list may still show a recipe as short of materials: see the line above");
    }

    /// <summary>Compiles the fill's methods in the background, so the first opening does not pay for
    /// it. Optional: on failure the first opening just pays its own compile.</summary>
    private static void WarmUpInBackground() => Task.Run(() =>
    {
        // The warm-up runs on the thread pool, and every exception stays inside this catch, so it
        // never reaches the game.
        try
        {
            CraftingWarmUp.Run();
            foreach (var type in Warmed)
                Prepare(type);
        }
        catch (Exception exception)
        {
            _logFileOnly($"warm-up failed, the first recipe fill may take a moment longer: {exception.Message}");
        }
    });

    /// <summary>Compiles every ordinary method declared on one type and on its nested types.
    /// Generic definitions have no compiled code of their own.</summary>
    private static void Prepare(Type type)
    {
        // DeclaredOnly makes each type prepare only its own methods, so inherited ones are not
        // compiled again for every type in the list.
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
        foreach (var method in type.GetMethods(all))
        {
            if (!method.IsAbstract && !method.ContainsGenericParameters)
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
        }
        // Recurses into nested types; a nested type of a generic type is itself generic and is
        // skipped.
        foreach (var nested in type.GetNestedTypes(all))
            if (!nested.ContainsGenericParameters)
                Prepare(nested);
    }

    private static bool TryPatch(Harmony harmony, string what, string method, string postfix) =>
        Hooks.TryPatch(harmony, typeof(CraftingFill), what,
            () => AccessTools.Method(typeof(Reducer_Web_ToolTable), method), _log,
            postfix: postfix);

    /// <summary>Gives a recipe's material pool the units of a big stack: without this the recipe
    /// list still shows a recipe as short of materials, however much the fill itself could do.</summary>
    private static void CountPooledUnits(Il2CppSystem.Collections.Generic.Dictionary<int, int> materialNeeded,
        ref bool __result)
    {
        // This postfix only ever turns false into true: a recipe the game already fills is left
        // alone.
        if (__result || !_isRebuildingList)
            return;
        var state = _listState;
        var itemState = _listItemState;
        if (state is null || itemState is null || materialNeeded is null)
            return;
        try
        {
            // Built once per rebuild, so the first recipe pays for reading the owners and later
            // recipes reuse the result.
            var shelves = ShelvesFor(state, itemState);
            // Quick exits keep the game's answer when no stack has spare units or the recipe needs
            // none of their configs.
            if (!shelves.HasAnyCut || !NeedsAnyCut(materialNeeded))
                return;
            __result = shelves.CanFill(ReadNeeds(materialNeeded));
        }
        catch (Exception exception)
        {
            // The recipe shows as short again, as unpatched.
            Shelves.Forget();
            // Fail counts the failure and logs it within the limits set at the top of the class.
            Fail($"counting a recipe's materials by unit failed: {exception}");
        }
    }

    /// <summary>Brackets building a recipe list, so building one keeps the gatherings it reads
    /// rather than paying them again for every recipe.</summary>
    private static void OpenRebuild(State_Web_ToolTable state,
        State_Data_Item itemState)
    {
        _isRebuildingList = true;
        _listState = state;
        _listItemState = itemState;
        // Settled here rather than left over from an earlier list.
        Shelves.Forget();
    }

    private static void CloseRebuild()
    {
        // Cleared so that a CanExactFill call after the list is built returns early, and so no
        // game state stays referenced.
        _isRebuildingList = false;
        _listState = null;
        _listItemState = null;
        Shelves.Forget();
    }

    /// <summary>The material pools of the bench and its linked owners, where a stack with spare
    /// units counts for its units. Built once for a pair of states and kept until forgotten.</summary>
    private static CraftingShelves ShelvesFor(State_Web_ToolTable state,
        State_Data_Item itemState)
    {
        // The cache is keyed by the native pointers of both states; the same pair returns the
        // cached shelves.
        if (Shelves.IsBuiltFor(state.Pointer, itemState.Pointer))
            return Shelves;
        // Start comes before any early return, so empty shelves still count as built for this pair
        // and later recipes in the same list do not read again.
        Shelves.Start(state.Pointer, itemState.Pointer);
        bool countsUnits = false;
        long bench = 0;
        // Units count only when some config is newly stackable, the live items exist, the table
        // has a bench and that bench is a station; otherwise the shelves stay as started.
        if (StackGuard.NewlyStackable.Count > 0 &&
            Live() is { } liveItems && BenchOf(state) is { } benchId &&
            Stations.IsStation(liveItems, benchId))
        {
            bench = benchId;
            countsUnits = true;
        }
        if (!countsUnits)
            return Shelves;
        var cache = itemState._OwnerCache_k__BackingField;
        if (cache is null)
            return Shelves;
        var linkedOwners = Managed(Reducer_Web_ToolTable.GetAllLinkedOwnerIds(state));
        // Decides once whether ReadHeld may use the raw read, and reuses that answer for every
        // owner.
        bool canReadRaw = Raw.TryOpen(cache);
        // Cleared on each build so each owner is read once per build; the bench comes first, so a
        // bench listed again among the linked owners is skipped.
        OwnersRead.Clear();
        Shelve(cache, canReadRaw, bench, bench);      // the bench itself
        foreach (var owner in linkedOwners)
            Shelve(cache, canReadRaw, owner, bench);
        return Shelves;
    }

    private static void Shelve(Il2CppSystem.Collections.Generic.Dictionary<long,
        Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> cache, bool canReadRaw,
        long owner, long bench)
    {
        // Owner 0 stands for no owner, as it does in BenchOf.
        if (owner == 0 || !OwnersRead.Add(owner))
            return;
        var newlyStackable = StackGuard.NewlyStackable;
        foreach (var item in ReadHeld(cache, canReadRaw, owner))
        {
            // An entry whose own owner id differs from the owner being read is not counted for
            // that owner.
            if (item.OwnerId != owner)
                continue;
            // Only a stack off another owner than the bench may send units back.
            bool sendBack = owner != bench && newlyStackable.Contains(item.ConfigId) &&
                            StationRule.UnitsToSendBack(item.Count, true, item.HasOwnWeight) is > 0;
            // Each owner's items are added and then closed off by EndOwner.
            Shelves.Add(item.ConfigId, item.Count, sendBack);
        }
        Shelves.EndOwner();
    }

    /// <summary>The items one owner holds, whichever way they are stored.</summary>
    private static List<RawItems.Item> ReadHeld(Il2CppSystem.Collections.Generic.Dictionary<long,
        Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> cache, bool canReadRaw, long owner)
    {
        HeldRead.Clear();
        // The raw read is tried first; if it fails, the list is cleared again so partial raw
        // results never mix with the cache read.
        if (owner == 0 || canReadRaw && Raw.TryAddHeld(owner, HeldRead))
            return HeldRead;
        HeldRead.Clear();
        // An owner missing from the cache, or mapped to null, yields an empty list.
        if (!cache.TryGetValue(owner, out var owned) || owned is null)
            return HeldRead;
        foreach (var data in owned.Values)
        {
            if (data is not null)
                HeldRead.Add(new RawItems.Item(data._LogicId_k__BackingField, data._OwnerId_k__BackingField,
                    data._ItemCount_k__BackingField, data._ItemConfigId_k__BackingField,
                    data._InstanceWeight_k__BackingField != 0));
        }
        return HeldRead;
    }

    /// <summary>Whether a recipe's materials hold any of the stacks that count for their units.</summary>
    private static bool NeedsAnyCut(Il2CppSystem.Collections.Generic.Dictionary<int, int> materialNeeded)
    {
        // A linear scan that stops at the first cut config the recipe needs.
        var cut = Shelves.CutConfigs;
        for (int i = 0; i < cut.Count; i++)
            if (materialNeeded.ContainsKey(cut[i]))
                return true;
        return false;
    }

    /// <summary>The recipe's material needs, copied into plain memory.</summary>
    private static List<KeyValuePair<int, int>> ReadNeeds(
        Il2CppSystem.Collections.Generic.Dictionary<int, int> materialNeeded)
    {
        NeedsRead.Clear();
        foreach (var entry in materialNeeded)
            NeedsRead.Add(new KeyValuePair<int, int>(entry.Key, entry.Value));
        return NeedsRead;
    }

    /// <summary>
    /// __result and sourceOf are taken by ref so that this postfix can replace the engine's pick
    /// and its source map.
    /// </summary>
    private static void TakeUnitsFromStacks(State_Web_ToolTable state, State_Data_Item itemState,
        Il2CppSystem.Collections.Generic.Dictionary<int, int>? materialNeeded,
        long leftOwnerId, ref Il2CppSystem.Collections.Generic.List<long>? __result,
        ref Il2CppSystem.Collections.Generic.Dictionary<long, long>? sourceOf)
    {
        // The screen's own refresh is held while the fill runs.
        ScreenRefresh.Hold();
        try { FillWithUnits(state, itemState, materialNeeded, leftOwnerId, ref __result, ref sourceOf); }
        finally { ScreenRefresh.Release(__result is not null); }
    }

    private static void FillWithUnits(State_Web_ToolTable state, State_Data_Item itemState,
        Il2CppSystem.Collections.Generic.Dictionary<int, int>? materialNeeded,
        long leftOwnerId, ref Il2CppSystem.Collections.Generic.List<long>? __result,
        ref Il2CppSystem.Collections.Generic.Dictionary<long, long>? sourceOf)
    {
        // Everything taken onto the bench so far: kept even if the rest fails, so a failure can
        // put it back.
        var onBench = new List<BenchUnit>();
        // items and bench are set only after every check passes, so the catch knows whether a
        // put-back is possible.
        ItemManager? items = null;
        long bench = 0;
        try
        {
            // If any piece is missing (no mover, no live items, no bench, or a null state or
            // needs), the method returns and the engine's result stands.
            if (_mover is { } mover && Live() is { } liveItems &&
                BenchOf(state) is { } benchId &&
                itemState is not null && materialNeeded is not null)
            {
                items = liveItems;
                bench = benchId;
                var needs = Needs(materialNeeded);
                var candidates = Candidates(liveItems, itemState, needs,
                    Managed(Reducer_Web_ToolTable.GetLinkedOwnersInFillOrder(state, leftOwnerId)), benchId);
                // The engine's pick stands when no units are needed, or when the plan is not
                // Filled.
                if (!CraftingPick.NeedsUnits(__result is null ? null : Managed(__result), candidates) ||
                    CraftingPick.Plan(needs, candidates) is not PickPlan.Filled plan)
                    return;
                // The bench is cleared only when units will be taken, and items that a whole pick
                // uses stay on it.
                if (plan.Units.Count > 0)
                    ClearBench(state, itemState, benchId, leftOwnerId, plan.Whole);
                switch (TakeUnits(mover, liveItems, benchId, plan.Units))
                {
                    case UnitsTaken.PutBack putBack:
                        // Units came off stacks but could not all land, so they were put back and
                        // the engine's pick stands.
                        ReportPutBack(putBack, benchId);
                        return;
                    case UnitsTaken.Landed landed:
                        onBench.AddRange(landed.OnBench);
                        _logFileOnly($"a recipe's fill took {landed.OnBench.Count} single units off stacks onto crafting bench {benchId}");
                        // The answer joins the planned whole picks with any whole items that the
                        // taking step reports.
                        Answer(state, landed.OnBench, plan.Whole.Concat(landed.Whole), ref __result, ref sourceOf);
                        return;
                    default:
                        // onBench is still empty at this point, so this exception ends in Fail
                        // rather than a put-back.
                        throw new InvalidOperationException("every way of taking units needs handling");
                }
            }
            return;
        }
        catch (Exception exception)
        {
            var failure = $"taking single units off stacks for a recipe failed: {exception}";
            // Units already taken must not vanish between stores: put back what came off.
            if (items is not null && onBench.Count > 0)
                ReportPutBack(CraftingUnits.PutBack(Find(items), bench, onBench, MoveOff(items, bench), failure), bench);
            else
                Fail(failure);
        }
    }

    private static ItemManager? Live()
    {
        // Without the station guard installed there are no live items, so both hooks do nothing.
        if (!StationGuard.IsInstalled)
            return null;
        return SplitScene.LiveItems();
    }

    /// <summary>Returns the bench's existing items to their origins: every one that does not go
    /// into a whole pick.</summary>
    private static void ClearBench(State_Web_ToolTable state, State_Data_Item itemState,
        long bench, long leftOwnerId, IEnumerable<WholePick> whole)
    {
        var cache = itemState._OwnerCache_k__BackingField;
        if (cache is null)
            return;
        // Only items the bench owns itself, and that no whole pick keeps, go back to their
        // origins.
        var kept = CraftingPick.KeptOnBench(whole, bench);
        var onBench = new List<long>();
        foreach (var item in ReadHeld(cache, Raw.TryOpen(cache), bench))
            if (item.OwnerId == bench && !kept.Contains(item.LogicId))
                onBench.Add(item.LogicId);
        var items = new Il2CppSystem.Collections.Generic.List<long>();
        foreach (var id in onBench)
            items.Add(id);
        // Nothing is sent back when the bench holds no such items.
        if (items.Count > 0)
            Reducer_Web_ToolTable.ReturnBenchItemsToOrigins(state, itemState, items, bench, leftOwnerId, null);
    }

    /// <summary>
    /// Each unit moves alone through TakeUnitNow on the quick path, and MoveOff is passed so
    /// CraftingUnits can undo moves itself.
    /// </summary>
    private static UnitsTaken TakeUnits(StationMover mover, ItemManager items, long bench,
        IReadOnlyList<UnitTake> takes) =>
        CraftingUnits.Take(Find(items), takes, bench,
            (stackId, ownerId) => mover.TakeUnitNow(items, new StationWork.TakeOne(
                stackId, ownerId, bench, StationPath.Quick, default, true, false)),
            MoveOff(items, bench));

    private static Func<long, ItemLookup?> Find(ItemManager items) =>
        itemId => GameStationStore.Find(items, itemId);

    /// <summary>
    /// Moves one unit from the bench to a given owner; put-backs use it both here and in the catch.
    /// </summary>
    private static Func<long, long, bool> MoveOff(ItemManager items, long bench) =>
        (unitId, toOwnerId) => items.TryQuickMoveItem(unitId, bench, toOwnerId, true, false);

    /// <summary>Answers the engine's pick: its item ids, the source each came from, and where each
    /// unit taken onto the bench first came from.</summary>
    private static void Answer(State_Web_ToolTable state, IReadOnlyList<BenchUnit> onBench,
        IEnumerable<WholePick> whole, ref Il2CppSystem.Collections.Generic.List<long>? result,
        ref Il2CppSystem.Collections.Generic.Dictionary<long, long>? sourceOf)
    {
        // Picks pairs each item id with its source, for both bench units and whole picks.
        var picks = CraftingPick.Picks(onBench, whole);
        var items = new Il2CppSystem.Collections.Generic.List<long>();
        var sources = new Il2CppSystem.Collections.Generic.Dictionary<long, long>();
        foreach (var (itemId, source) in picks)
        {
            items.Add(itemId);
            // An item id picked twice makes Add throw; since onBench was filled before Answer
            // runs, the catch then puts the units back.
            sources.Add(itemId, source);
        }
        // Records where each unit on the bench came from.
        foreach (var unit in onBench)
            Reducer_Web_ToolTable.RecordBenchOrigin(state, unit.UnitId, unit.FromOwnerId);
        // An existing map is cleared and refilled so the same dictionary object is kept; otherwise
        // the new map is assigned.
        if (sourceOf is null)
        {
            sourceOf = sources;
        }
        else
        {
            sourceOf.Clear();
            foreach (var (itemId, source) in picks)
                sourceOf.Add(itemId, source);
        }
        // The result is assigned last, after origins and sources are recorded.
        result = items;
    }

    private static List<PickCandidate> Candidates(ItemManager items, State_Data_Item itemState,
        IReadOnlyDictionary<int, int> needs, IEnumerable<long> owners, long bench) =>
        CraftingPick.Candidates(Held(items, itemState, owners, bench, needs), needs);

    private static List<List<PickCandidate>> Held(ItemManager items, State_Data_Item itemState,
        IEnumerable<long> owners, long bench, IReadOnlyDictionary<int, int> needs)
    {
        // One candidate list per distinct owner, in the order the owners come (the fill order),
        // including an empty list for an owner who holds nothing needed.
        var held = new List<List<PickCandidate>>();
        var cache = itemState._OwnerCache_k__BackingField;
        if (cache is null)
            return held;
        // Read once, because every candidate depends on the same bench.
        bool isStation = Stations.IsStation(items, bench);
        var read = new HashSet<long>();
        bool canReadRaw = Raw.TryOpen(cache);
        foreach (var owner in owners)
        {
            if (!read.Add(owner))
                continue;                        // an owner listed twice is read once
            var options = new List<PickCandidate>();
            foreach (var item in ReadHeld(cache, canReadRaw, owner))
            {
                // Only the stacks the recipe needs that this owner holds.
                if (!needs.ContainsKey(item.ConfigId) || item.OwnerId != owner)
                    continue;
                // Only on a station, and only off another owner than the bench, may a stack
                // give up its spare units.
                options.Add(new PickCandidate(item.LogicId, owner, item.ConfigId, item.Count,
                    isStation && owner != bench && IsCut(item.Count, item.ConfigId, item.HasOwnWeight)));
            }
            held.Add(options);
        }
        return held;
    }

    /// <summary>Whether a stack has spare units to send back, by the same arithmetic the station
    /// applies.</summary>
    private static bool IsCut(int count, int configId, bool hasOwnWeight) =>
        StationRule.UnitsToSendBack(count, StackGuard.NewlyStackable.Contains(configId), hasOwnWeight) > 0;

    private static Dictionary<int, int> Needs(
        Il2CppSystem.Collections.Generic.Dictionary<int, int> materialNeeded)
    {
        // Copied into a managed dictionary so the planning code never touches native collections.
        var needs = new Dictionary<int, int>(materialNeeded.Count);
        foreach (var entry in materialNeeded)
            needs[entry.Key] = entry.Value;
        return needs;
    }

    private static List<long> Managed(Il2CppSystem.Collections.Generic.List<long>? ids)
    {
        // A null list yields an empty one.
        var managed = new List<long>(ids?.Count ?? 0);
        for (int i = 0; ids is not null && i < ids.Count; i++)
            managed.Add(ids[i]);
        return managed;
    }

    private static long? BenchOf(State_Web_ToolTable state) =>
        state?.WorkbenchOwnerId?.Value is { } owner && owner != 0 ? owner : null;

    private static void ReportPutBack(UnitsTaken.PutBack putBack, long bench)
    {
        var onBench = putBack.StillOnBench;
        if (onBench.Count > 0)
            _log($"units {string.Join(", ", onBench.Select(unit => unit.UnitId))} could not go back from crafting bench {bench} to the containers they came from, so they stay on the bench");
        // With units left on the bench the message gives their count; otherwise it says every unit
        // went back.
        var remainder = onBench.Count == 0 ? "every unit it took went back" : $"{onBench.Count} units it took stayed on the bench";
        Fail($"a recipe's fill could not take single units off stacks onto crafting bench {bench}, and {remainder}: {string.Join("; ", putBack.Notes)}");
    }

    private static void Fail(string what)
    {
        _failures++;
        if (_failures <= MaxLoggedFailures)
            _log($"{what}; the game's own result stands (logged {_failures} of {MaxLoggedFailures})");
        else if (_failures % FailureCountEvery == 0)
            _log($"{_failures - MaxLoggedFailures} more failures since the first {MaxLoggedFailures}, the game's own result stood each time; the latest: {what}");
    }
}
