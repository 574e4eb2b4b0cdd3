/*
 * Turns a split request and its source stack into a SplitPlan by reading the live scene. Plan
 * sends a source that is in the wrong place, parked or unconfigured back to the game. A
 * right-click split takes its bag shape from BagCells and its stacks from Grid. A drag split uses
 * the drop cell, the cursor, the stack limit and the units that weight leaves room for. Grid
 * scores each stack in the destination bag against the source with Splitting.MatchOf, then adds
 * whether the bags merge and any station rule. Splitting makes the decisions; this class only
 * gathers the facts they need.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;

namespace Stacking.Adapters;

/// <summary>
/// What one split was and where it may sit, read off the live scene.
///
/// The grid is the whole bag, the source included, so a split may land where the item
/// already stands.
/// </summary>
internal static class SplitScene
{
    /// <summary>
    /// Null when no battle world exists, so every caller must handle a missing manager.
    /// </summary>
    public static ItemManager? LiveItems() =>
        GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;

    public static bool IsLive(ItemManager items)
    {
        var live = LiveItems();
        // Compares native pointers, so a manager counts as live only when it is the very object
        // the current world holds; with no world it is never live.
        return live != null && live.Pointer == items.Pointer;
    }

    /// <remarks>
    /// A source that is not where the request says, that is parked, or whose configuration
    /// cannot be read gets the vanilla plan: those are not the pickup menu's to plan, and
    /// the game takes their halves.
    /// </remarks>
    public static SplitPlan Plan(ItemManager items, ItemData source, SplitRequest request,
        int? chosenUnits, Action<string> log)
    {
        // A nonzero InstanceWeight marks the source as parked. Both checks come before the
        // configuration lookup, so these sources never reach it.
        if (source.OwnerId != request.SrcOwnerId || source.InstanceWeight != 0) return new SplitPlan.Vanilla();

        // A missing ConfigManager and an unknown config id both come out as null and take the
        // vanilla path.
        var config = GameSingleton.Existing<ConfigManager>()?.Get_Config_Item(source.ItemConfigId);
        if (config == null) return new SplitPlan.Vanilla();

        var size = source.ItemSize;
        if (request.IsRightClick)
        {
            // A right-click stack is planned from the cell it already stands on, with no cursor,
            // rather than from a drop point.
            var stack = new StackDrag(source.InstanceId, source.ItemCount, size.x, size.y,
                new Cell(source.BagPos.x, source.BagPos.y), null);
            // If BagCells cannot give this bag's real shape, the split is refused rather than
            // handed to the game, and the reason goes only to the log.
            if (BagCells.Read(items, request.DstOwnerId, source.ItemConfigId, out var reason) is not { } bag)
            {
                log("a right-click split was refused: " + reason);
                return new SplitPlan.Refused(Refusal.Unreadable);
            }

            // Columns, rows and blocked cells from BagCells replace what Grid read, while the
            // stacks, merging and station flags stay as Grid found them.
            var grid = Grid(items, source, request) with
            {
                Columns = bag.Columns,
                Rows = bag.Rows,
                Blocked = bag.Blocked,
            };
            // A right-click plan is made without the stack limit or the weight allowance that a
            // drag plan receives.
            return Splitting.PlanRightClick(request.Kind, stack, grid, chosenUnits);
        }

        // A drag is planned from the drop cell and cursor that the request carries, not from where
        // the stack stands.
        var drag = new StackDrag(source.InstanceId, source.ItemCount, size.x, size.y, request.DropAt, request.Cursor);
        // The config's weight per unit feeds the weight allowance, so the plan is told how many
        // units the destination's load limit still leaves room for.
        return Splitting.Plan(request.Kind, drag, Grid(items, source, request), config.StackLimit,
            UnitsWeightAllows(items, request, config.weight), chosenUnits);
    }

    /// <summary>
    /// The bag a split is asked about: every stack in it and how it matches the source,
    /// whether the bag merges, whether it is a station, and whether that station takes
    /// only one unit.
    /// </summary>
    private static BagGrid Grid(ItemManager items, ItemData source, SplitRequest request)
    {
        // Size and list both belong to the destination, so the source is part of the grid when the
        // split stays in its own bag.
        var size = items.GetOwnerBagSize(request.DstOwnerId);
        var list = items.GetItemDataList(request.DstOwnerId);
        var incoming = Facts(source);
        // These three are read once and shared by every MatchOf call below, so every stack is
        // judged against the same clock and item sets.
        var newlyStackable = StackGuard.NewlyStackable.Contains(source.ItemConfigId);
        var neverSpoils = StackGuard.NeverSpoils.Contains(source.ItemConfigId);
        var now = StackGuard.NowHours();

        var gridItems = new List<GridItem>();
        // A null list gives an empty grid rather than an error, and null entries are skipped.
        for (var i = 0; list != null && i < list.Count; i++)
        {
            if (list[i] is not { } item) continue;
            // The third argument is true only for the same config id with equal quality arrays;
            // MatchOf weighs it together with the freshness facts of both stacks.
            var match = Splitting.MatchOf(incoming, Facts(item),
                item.ItemConfigId == source.ItemConfigId && IsSameQuality(source, item),
                newlyStackable, neverSpoils, now);
            var at = item.BagPos;
            var footprint = new Footprint(at.x, at.y, item.ItemSize.x, item.ItemSize.y);
            gridItems.Add(new GridItem(item.InstanceId, footprint, item.ItemCount, match));
        }

        // The bags merge when the source has rules of its own and is neither a vehicle box nor a
        // material rack. They also merge when the destination has rules of its own and is either
        // not a rack or a rack receiving from another owner. For example, a split within one
        // material rack does not merge, but a split from a plain bag into that rack does.
        var merges = (HasOwnRules(items, request.SrcOwnerId) && !VehicleConfig.IsBoxOwner(request.SrcOwnerId)
                && !ItemManager.IsMaterialRackOwner(request.SrcOwnerId))
            || (HasOwnRules(items, request.DstOwnerId)
                && (!ItemManager.IsMaterialRackOwner(request.DstOwnerId) || request.SrcOwnerId != request.DstOwnerId));
        var isStation = Stations.IsStation(items, request.DstOwnerId);
        // The one-unit rule applies only when the station guard is installed and StationRule
        // answers OneUnit for this station, move, count and item.
        var oneUnit = StationGuard.IsInstalled &&
            StationRule.Entry(isStation, request.SrcOwnerId == request.DstOwnerId, source.ItemCount,
                newlyStackable, source.InstanceWeight != 0) == StationEntry.OneUnit;
        return new BagGrid(size.x, size.y, gridItems, merges, isStation, oneUnit, null);
    }

    /// <summary>
    /// A nonzero InstanceWeight becomes the fourth fact. Freshness comes from StackGuard.Read, so
    /// splitting and the stack search judge freshness alike.
    /// </summary>
    private static StackFacts Facts(ItemData item) =>
        new(item.ItemConfigId, item.Polluted, item.IsMapPreset, item.InstanceWeight != 0, StackGuard.Read(item));

    /// <summary>
    /// Quality counts as equal only when both the InstanceVD arrays and the InstanceEffectEnd
    /// arrays compare equal.
    /// </summary>
    private static bool IsSameQuality(ItemData a, ItemData b) =>
        ItemValueDisplayHelper.AreVdEqual(a.InstanceVD, b.InstanceVD) &&
        ItemValueDisplayHelper.AreVdEqual(a.InstanceEffectEnd, b.InstanceEffectEnd);

    /// <summary>
    /// How many units the destination may still carry by weight.
    ///
    /// Splitting one unit out of a heavy stack would let the game carry a bag past its
    /// load limit, which it refuses to do for any other way an item can arrive. Where the
    /// limit is not knowable the split stays as the game asked for it.
    /// </summary>
    private static int UnitsWeightAllows(ItemManager items, SplitRequest request,
        int unitWeight)
    {
        // When the game has no bag config for the destination, knowsLimit is false and no load
        // limit is passed on as applying.
        var knowsLimit = items.TryGetTargetBagConfig(request.DstOwnerId,
            out _, out var maxLoadWeight, out var ownerLimitsWeight);

        var samePlace = request.SrcOwnerId == request.DstOwnerId;
        // A unit weight of zero skips reading the bag's current weight and passes 0 instead.
        // samePlace tells Splitting whether source and destination are the same owner.
        return Splitting.UnitsWeightAllows(samePlace, knowsLimit && ownerLimitsWeight,
            maxLoadWeight, unitWeight == 0 ? 0 : items.GetBagCurrentWeight(request.DstOwnerId),
            unitWeight);
    }

    /// <remarks>
    /// True for bags whose owner brings rules of its own: a cooking bag, a compost bin,
    /// a material rack, a synthesizer, a robot mold or the hot pot's workbench.
    /// </remarks>
    private static bool HasOwnRules(ItemManager items, long ownerId) =>
        items.IsCookingFurnitureBag(ownerId) || items.IsInCompostBin(ownerId) ||
        ItemManager.IsMaterialRackOwner(ownerId) || ItemManager.IsSyntheticBagOwner(ownerId) ||
        ItemManager.GetRobotMoldCells(ownerId) is { Count: > 0 } || ItemManager.IsHotPotWorkbench(ownerId);
}
