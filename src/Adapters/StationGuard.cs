/*
 * Stops a whole stack of a newly stackable item from entering a cooking or crafting station by
 * patching the game's item moves and checking each one against the station rule. Prefixes on the
 * ordinary move paths skip a move into a station and queue a one-unit move instead. Postfixes send
 * back the extra units of any stack that still gets in. StationGuard fills a shared work queue
 * from whatever thread the patches run on, and StationMover.Run empties it on the game's thread
 * and redraws both containers afterwards. Stations decides which owners count as stations and
 * which are fed one item at a time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters
{
    /// <summary>
    /// Patches on the game's move paths keep a whole stack out of a cooking or crafting station.
    /// A prefix on each move into a station hands the move over to be carried out as one unit
    /// on the game's thread, a whole-bag move has the stacks it put in a station sent back,
    /// and a station is never reported as holding a stack to top up. A stack is also noted by
    /// id and owner as it leaves a container, and all but one unit of it goes back if the game
    /// puts it in a station by a move none of the other patches caught.
    /// </summary>
    internal static class StationGuard
    {
        /// <summary>
        /// After the first MaxLoggedFailures failures, only every hundredth failure is logged, as a
        /// running count.
        /// </summary>
        private const int FailureCountEvery = 100;

        // Work waiting for the game's own thread.
        private static readonly ConcurrentQueue<StationWork> Work = new ConcurrentQueue<StationWork>();

        // A stack as it left a container, by id and owner, until the game puts it
        // somewhere.
        private static readonly Dictionary<long, (long Owner, StackCopy Copy)> Leaving = new();

        // Inside a move that began with a click, so a click into a feeding container is one unit.
        [System.ThreadStatic] private static int _clickDepth;

        // Reaches the game, so nothing here runs without it.
        private static StationMover _mover;

        // Actions log to the game's log and the file only.
        private static System.Action<string> _log = _ => { };
        /// <summary>
        /// Both start as no-ops, so a patch that fires before Apply has stored the real actions
        /// logs nothing.
        /// </summary>
        private static System.Action<string> _logFileOnly = _ => { };

        // Logged on quiet, so a loop cannot fill it.
        private const int MaxLoggedFailures = 3;
        /// <summary>
        /// One count is shared by every check in the session, so the three fully logged failures
        /// are the first three of any kind.
        /// </summary>
        private static int _failures;

        /// <summary>
        /// Whether at least one move into a station is caught this session.
        /// </summary>
        public static bool IsInstalled { get; private set; }

        /// <summary>
        /// The mover and log actions are stored before any patch is applied, because each patch can
        /// call them as soon as it is in place.
        /// </summary>
        public static bool Apply(Harmony harmony, StationMover mover, System.Action<string> log,
            System.Action<string> logFileOnly)
        {
            _mover = mover;
            _log = log;
            _logFileOnly = logFileOnly;

            // Every entry in the initializer is evaluated, so each patch is attempted even after
            // an earlier one fails, and each result is kept for the checks below.
            var hooked = new[]
            {
                TryPatch(harmony, "moving an item", "OnMoveItem",
                    prefix: nameof(OneUnitOnMove)),
                TryPatch(harmony, "quick-moving an item", "TryQuickMoveItem",
                    prefix: nameof(OneUnitOnQuickMove)),
                // Counts the clicks in progress, so a click into a feeding container is one unit.
                TryPatchClickScope(harmony),
                TryPatch(harmony, "dragging an item in a cooking view", "OnCookingDragMove",
                    prefix: nameof(OneUnitOnCookingDrag)),
                TryPatch(harmony, "quick-moving an item in a cooking view", "OnCookingQuickMove",
                    prefix: nameof(OneUnitOnCookingQuick)),
                TryPatch(harmony, "swapping two items", "OnSwapItem",
                    prefix: nameof(OneUnitOnSwap)),
                TryPatch(harmony, "moving a whole bag", "ExecuteMoveBag",
                    prefix: nameof(RememberStacksMoving),
                    postfix: nameof(SendStacksBack)),
                TryPatch(harmony, "topping up a stack", "FindStackableItem",
                    postfix: nameof(NoStackInStation)),

                // Whatever none of those hands on, noted as it leaves a container and sent
                // back if it lands in a station.
                TryPatch(harmony, "noting an item leaving a container", "RemoveItemFromOwnerCache",
                    prefix: nameof(NoteLeaving)),
                TryPatch(harmony, "noting an item entering a container", "AddItemToOwnerCache",
                    postfix: nameof(SendBackIfStackLanded)),
            };

            // If no patch was applied, IsInstalled stays false and no move is guarded.
            if (!hooked.Any(isHooked => isHooked))
            {
                log("stacks can go into cooking and crafting stations whole this session: " +
                    "no move into one could be caught");
                return false;
            }

            // If only some patches were applied, the guard is still installed, but the moves that
            // were not caught put whole stacks in.
            if (hooked.All(isHooked => isHooked))
            {
                log("a stack moved into a cooking or crafting station puts in one unit, " +
                    "and a station never holds a stack");
            }
            else
            {
                log("some moves into a station could not be caught and still put a whole " +
                    "stack in: see the lines above");
            }

            IsInstalled = true;
            return true;
        }

        /// <summary>
        /// Takes the next station move waiting for the game's thread.
        /// </summary>
        public static bool TryTake(out StationWork work)
        {
            // Used by StationMover.CarryOutWork, which calls it until the queue is empty.
            return Work.TryDequeue(out work);
        }

        /// <summary>
        /// Moves one unit of the stack into the station on the game's thread; null when the
        /// mover or the game's items are not reachable, or the game's own move should run.
        /// </summary>
        public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId)
        {
            // The mover is checked first, so this answers null before Apply has run.
            if (_mover == null)
            {
                return null;
            }

            if (SplitScene.LiveItems() is not { } items)
            {
                return null;
            }

            // MoveOneNow makes a silent quick move and passes the target container as the one-unit
            // target.
            return _mover.MoveOneNow(items, itemId, fromOwnerId, toOwnerId);
        }

        /// <summary>
        /// Drops the stacks still noted as leaving a container.
        /// </summary>
        public static void ForgetLeaving()
        {
            // Run calls this at the start of every batch, so a note only matches a stack that
            // lands before the next batch.
            lock (Leaving) Leaving.Clear();
        }

        private static bool TryPatch(Harmony harmony, string what, string method, string prefix = null,
            string postfix = null)
        {
            // The method is looked up by name alone, and the lookup is passed to Hooks.TryPatch as
            // a delegate rather than run here; prefix and postfix name methods of this class.
            return Hooks.TryPatch(harmony, typeof(StationGuard), what,
                () => AccessTools.Method(typeof(ItemManager), method), _log, prefix, postfix);
        }

        private static bool TryPatchClickScope(Harmony harmony)
        {
            // Only the OnQuickMoveItem that takes three longs is chosen, and OpenClick and
            // CloseClick are passed as the two ends of the scope.
            return Hooks.TryPatchScope(harmony, typeof(StationGuard), "a click moving an item across",
                () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.OnQuickMoveItem),
                    new[] { typeof(long), typeof(long), typeof(long) }), _log, nameof(OpenClick), nameof(CloseClick));
        }

        private static void OpenClick()
        {
            // The counter is per thread, so a click on one thread never makes a quick move on
            // another count as a click.
            _clickDepth++;
        }

        private static void CloseClick()
        {
            // Clamped at zero, so a close with no matching open leaves the depth at 0 rather than
            // −1. A negative depth would make IsClickIntoFeeder treat every later quick move as a
            // click.
            _clickDepth = System.Math.Max(0, _clickDepth - 1);
        }

        // A move into a station takes one unit instead, and the rest of the stack stays
        // where it is.
        private static bool OneUnitOnMove(ItemManager __instance, long fromOwnerId, long itemId,
            long toOwnerId, Vector2Int bagPos)
        {
            // Harmony binds these parameters to the original's by name. Returning false skips the
            // game's move once one unit has been queued, and returning true lets the game's move
            // run unchanged.
            return !QueuedOneUnit(__instance, new StationWork.TakeOne(itemId, fromOwnerId, toOwnerId,
                StationPath.Move, CellOf(bagPos), IsSilent: false, AvoidsMold: false));
        }

        private static bool OneUnitOnCookingDrag(ItemManager __instance, long itemId, long fromOwnerId,
            long toOwnerId, Vector2Int bagPos)
        {
            return !QueuedOneUnit(__instance, new StationWork.TakeOne(itemId, fromOwnerId, toOwnerId,
                StationPath.CookingDrag, CellOf(bagPos), IsSilent: false, AvoidsMold: false));
        }

        private static bool OneUnitOnCookingQuick(ItemManager __instance, long itemId, long fromOwnerId,
            long toOwnerId)
        {
            // A cooking quick move has no target cell, so the default cell is stored, and Replay
            // turns it into a zero position.
            return !QueuedOneUnit(__instance, new StationWork.TakeOne(itemId, fromOwnerId, toOwnerId,
                StationPath.CookingQuick, default(Cell), IsSilent: false, AvoidsMold: false));
        }

        private static bool OneUnitOnQuickMove(ItemManager __instance, long itemId, long fromOwnerId,
            long toOwnerId, bool silent, bool avoidMold, ref bool __result)
        {
            // Unlike the other prefixes, this one carries the move out at once rather than queuing
            // it, because the original returns a bool that the caller reads.
            var quick = new StationWork.TakeOne(itemId, fromOwnerId, toOwnerId, StationPath.Quick,
                default(Cell), silent, avoidMold);

            // A click into a feeding container puts in one unit per click; any other quick
            // move is judged by the same rule as the other moves into a station.
            long? clickTarget = IsClickIntoFeeder(__instance, quick) ? toOwnerId : null;
            // If TakeOneNow answers null, because the stack was gone, the move was left to the
            // game or the move failed, true is returned and the game's own quick move runs.
            if (_mover != null &&
                (clickTarget != null || IsOneUnit(__instance, quick))
                && _mover.TakeOneNow(__instance, quick, clickTarget) is { } sent)
            {
                // The game's caller sees whether the stack left its container, as it would from
                // the original.
                __result = sent;
                return false;
            }

            return true;
        }

        // A stack dropped on an item goes into that item's container, and the item into the
        // stack's. Either way round that puts a whole stack into a station is stopped.
        private static bool OneUnitOnSwap(ItemManager __instance, long dragId, long targetId)
        {
            try
            {
                // If the items are not live, the check is skipped and the game's swap goes ahead.
                if (!SplitScene.IsLive(__instance))
                {
                    return true;
                }

                var dropped = __instance.GetItemData(dragId);
                var onItem = __instance.GetItemData(targetId);
                if (dropped == null || onItem == null)
                {
                    return true;
                }

                long droppedOwner = dropped.OwnerId;
                long onItemOwner = onItem.OwnerId;
                // The dragged stack is checked first, against the owner of the item it was dropped
                // on.
                if (EntryOf(__instance, dropped, droppedOwner, onItemOwner) == StationEntry.OneUnit)
                {
                    // The dragged stack goes into the container it is dropped on, one unit of it.
                    Work.Enqueue(new StationWork.TakeOne(dragId, droppedOwner, onItemOwner,
                        StationPath.Quick, default(Cell), IsSilent: false, AvoidsMold: false));
                    // The queued move is a quick move into the other container, so the target item
                    // stays where it is, and the swap does not happen.
                    return false;
                }

                // The target going the other way would put a whole stack in a station.
                if (EntryOf(__instance, onItem, onItemOwner, droppedOwner) == StationEntry.OneUnit)
                {
                    _logFileOnly($"a station item was not traded for a stack of {onItem.ItemCount} " +
                                 $"(item {onItem.ItemConfigId}), which would have gone into the station whole");
                    // Here the game's swap is skipped and nothing is queued, so both items stay
                    // where they were.
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Falling through after a failure returns true, so the game's swap runs unchecked.
                Fail("checking a drop on an item", ex);
            }

            return true;
        }

        // Remember what the stacks held before the game moves the bag into a station.
        private static void RememberStacksMoving(ItemManager __instance, long fromOwnerId, long toOwnerId,
            out Dictionary<long, StackCopy> __state)
        {
            // Set to null first, so the postfix sees null after any early return or exception and
            // does nothing.
            __state = null;
            try
            {
                // A move within one container, or into a container that is not a station, is not
                // tracked.
                if (!SplitScene.IsLive(__instance) || fromOwnerId == toOwnerId ||
                    !Stations.IsStation(__instance, toOwnerId))
                {
                    return;
                }

                var items = __instance.GetItemDataList(fromOwnerId);
                var stacks = new Dictionary<long, StackCopy>();
                // A null item list is treated as empty.
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var item = items[i];
                    // Only stacks with units that would need sending back are copied, so the state
                    // holds exactly the stacks the postfix may have to return.
                    if (item != null && UnitsToSendBack(item) > 0)
                    {
                        stacks[item.InstanceId] = StackCopy.Of(item);
                    }
                }

                __state = stacks;
            }
            catch (System.Exception ex)
            {
                Fail("noting the stacks a whole-bag move carries", ex);
            }
        }

        // After the bag has been moved, a remembered stack that now sits in the station is
        // sent back, all but one unit of it, on the game's thread.
        private static void SendStacksBack(ItemManager __instance, long fromOwnerId, long toOwnerId,
            Dictionary<long, StackCopy> __state)
        {
            // An empty or null state means the prefix found nothing to track.
            if (__state == null || __state.Count <= 0)
            {
                return;
            }

            try
            {
                // A remembered stack counts only if its instance is now owned by the target
                // station; stacks the game left behind or put elsewhere are dropped.
                var inStation = __state
                    .Where(stack =>
                    {
                        var item = __instance.GetItemData(stack.Key);
                        return item != null && item.OwnerId == toOwnerId;
                    })
                    .Select(stack => (stack.Key, stack.Value))
                    .ToList();
                if (inStation.Count > 0)
                {
                    // All the stacks from one bag move go into a single SendBack, so StationMover
                    // redraws the pair of containers once for them.
                    Work.Enqueue(new StationWork.SendBack(fromOwnerId, toOwnerId, inStation));
                }
            }
            catch (System.Exception ex)
            {
                Fail("finding the stacks a whole-bag move put in a station", ex);
            }
        }

        // A stack is noted as it leaves a container, and sent back from wherever the game
        // lands it if that is a station.
        private static void NoteLeaving(ItemManager __instance, long ownerId, long itemId)
        {
            try
            {
                // Only live stacks that would have units to send back are noted, so ordinary items
                // never enter Leaving.
                if (!SplitScene.IsLive(__instance) || __instance.GetItemData(itemId) is not { } item ||
                    UnitsToSendBack(item) == 0)
                {
                    return;
                }

                var copy = StackCopy.Of(item);
                // The entry is keyed by instance id, so a later leave of the same stack replaces
                // the earlier owner and copy.
                lock (Leaving) { Leaving[itemId] = (ownerId, copy); }
            }
            catch (System.Exception ex)
            {
                Fail("noting a stack leaving a container", ex);
            }
        }

        private static void SendBackIfStackLanded(ItemManager __instance, long ownerId, ItemData item)
        {
            try
            {
                // These checks run before the lock is taken, so items that are not stacks never
                // touch Leaving.
                if (item == null || UnitsToSendBack(item) == 0 || !SplitScene.IsLive(__instance))
                {
                    return;
                }

                // A stack not noted as leaving never left a container.
                (long Owner, StackCopy Copy) left;
                lock (Leaving)
                {
                    // Remove is used, so each note is consumed by the first landing, whether or
                    // not that landing was in a station.
                    if (!Leaving.Remove(item.InstanceId, out left))
                    {
                        return;
                    }
                }

                // A stack that returned to its own container, or landed in a container that is not
                // a station, is let be; its note is already gone.
                if (left.Owner == ownerId || !Stations.IsStation(__instance, ownerId))
                {
                    return;
                }

                // The stack goes back to the owner it left, with the copy taken as it left.
                Work.Enqueue(new StationWork.SendBack(left.Owner, ownerId,
                    new[] { (item.InstanceId, left.Copy) }));
                _logFileOnly($"a stack of {item.ItemCount} (item {item.ItemConfigId}) landed in " +
                             $"station {ownerId} by a move no other hook caught; all but one " +
                             "unit go back");
            }
            catch (System.Exception ex)
            {
                Fail("checking a stack entering a container", ex);
            }
        }

        // FindStackableItem finds a stack to add to. A station never holds a stack, so reporting
        // there is none stops a stack of a newly stackable item being topped up in one.
        private static void NoStackInStation(ItemManager __instance, long ownerId, int itemConfigId,
            ref ItemData __result)
        {
            // Only a found stack of a newly stackable item is considered; any other result from
            // the game is returned as it is.
            if (__result == null || !StackGuard.NewlyStackable.Contains(itemConfigId))
            {
                return;
            }

            try
            {
                if (Stations.IsStation(__instance, ownerId))
                {
                    // A null result tells the game's caller there is nothing in this station to
                    // add to.
                    __result = null;
                }
            }
            catch (System.Exception ex)
            {
                // On failure, the game's own result is kept.
                Fail("keeping a station from topping up a stack", ex);
            }
        }

        /// <summary>
        /// Queues one unit of the stack to go where the move sends it, and lets the move be
        /// skipped, when the move would put a whole stack into a station.
        /// </summary>
        private static bool QueuedOneUnit(ItemManager items, StationWork.TakeOne move)
        {
            // Nothing is queued when the rule says the move may go ahead, so the prefix returns
            // true and the game moves the item itself.
            if (!IsOneUnit(items, move))
            {
                return false;
            }

            Work.Enqueue(move);
            return true;
        }

        /// <summary>
        /// Whether the move would put a whole stack into a station that holds none. Reads the
        /// game's own types, so the safe answer is not to intervene.
        /// </summary>
        private static bool IsOneUnit(ItemManager items, StationWork.TakeOne move)
        {
            // Any failure here answers false, so the game's own move runs.
            try
            {
                if (SplitScene.IsLive(items) && items.GetItemData(move.ItemId) is { } item)
                {
                    return EntryOf(items, item, move.FromOwnerId, move.ToOwnerId) == StationEntry.OneUnit;
                }
            }
            catch (System.Exception ex)
            {
                Fail("checking a move into a station", ex);
            }

            return false;
        }

        /// <summary>
        /// Whether a click is moving the stack into a feeding container, where it goes one
        /// unit per click.
        /// </summary>
        private static bool IsClickIntoFeeder(ItemManager items, StationWork.TakeOne move)
        {
            // Outside a click scope this answers false without reading any game data.
            if (_clickDepth == 0)
            {
                return false;
            }

            try
            {
                // The rule is given whether the target is a feeder, whether the move stays within
                // one owner, the stack's count and whether the item has an instance weight.
                return SplitScene.IsLive(items) && items.GetItemData(move.ItemId) is { } item &&
                       StationRule.ClickEntry(Stations.IsFeeder(move.ToOwnerId),
                           move.FromOwnerId == move.ToOwnerId, item.ItemCount,
                           item.InstanceWeight != 0) == StationEntry.OneUnit;
            }
            catch (System.Exception ex)
            {
                Fail("checking a click into a feeding container", ex);
            }

            return false;
        }

        /// <summary>
        /// How a move of this stack into the container goes, by the station rule.
        /// </summary>
        private static StationEntry EntryOf(ItemManager items, ItemData item,
            long fromOwnerId, long toOwnerId)
        {
            // Same arguments as ClickEntry, except the station test takes the place of the feeder
            // test, with the newly stackable flag added.
            return StationRule.Entry(Stations.IsStation(items, toOwnerId), fromOwnerId == toOwnerId,
                item.ItemCount, StackGuard.NewlyStackable.Contains(item.ItemConfigId),
                item.InstanceWeight != 0);
        }

        /// <summary>
        /// How many units of a stack would go back out of a station; zero for an item that is
        /// not newly stackable.
        /// </summary>
        internal static int UnitsToSendBack(ItemData item)
        {
            // Items that were not made stackable are never sent back, whatever their count.
            if (!StackGuard.NewlyStackable.Contains(item.ItemConfigId))
            {
                return 0;
            }

            // The item is newly stackable, as checked above, and the instance weight counts only
            // as zero or not.
            return StationRule.UnitsToSendBack(item.ItemCount, isNewlyStackable: true, item.InstanceWeight != 0);
        }

        private static Cell CellOf(Vector2Int bagPos)
        {
            // Copies the grid position so the queued work holds no Unity type.
            return new Cell(bagPos.x, bagPos.y);
        }

        private static void Fail(string what, System.Exception ex)
        {
            var failures = System.Threading.Interlocked.Increment(ref _failures);
            // Failures 1 to 3 are logged in full. After that only every hundredth is logged: at
            // 100 the line reports 97 more, at 200 it reports 197 more, and the rest pass
            // silently.
            if (failures <= MaxLoggedFailures)
            {
                _log($"{what} failed, the game's own move went ahead " +
                     $"(logged {failures} of {MaxLoggedFailures}): {ex}");
            }
            else if (failures % FailureCountEvery == 0)
            {
                _log($"{failures - MaxLoggedFailures} more failures since the first " +
                     $"{MaxLoggedFailures}, the game's own move went ahead each time; the latest: {what}");
            }
        }
    }

    /// <summary>
    /// Carries station moves out on the game's thread: one unit of a stack into a station,
    /// and the extra units of a stack found in a station sent back.
    /// </summary>
    internal sealed class StationMover
    {
        private readonly System.Action<string> _log;
        private readonly System.Action<string> _logFileOnly;

        // Containers to redraw after a move into a station, on the game's thread.
        private readonly ConcurrentQueue<(long From, long To)> _redraws =
            new ConcurrentQueue<(long From, long To)>();

        public StationMover(System.Action<string> log, System.Action<string> logFileOnly)
        {
            _log = log;
            _logFileOnly = logFileOnly;
        }

        public void Run()
        {
            // Notes left from before the batch are dropped, so an old note cannot match a landing
            // in this batch.
            StationGuard.ForgetLeaving();

            // Screen refreshes are held until the batch ends.
            using var batch = ScreenRefresh.Hold();
            // Queued work runs first, and then the redraws that TakeOneNow and TakeUnitNow queued
            // outside the batch are carried out while refreshes are still held.
            CarryOutWork();
            RedrawQueued();
        }

        /// <summary>
        /// Takes one unit of the stack into the station now and answers whether it left its
        /// container, or null when the game's own move should run instead.
        /// <paramref name="oneUnitTarget"/> is the container a click puts one unit into.
        /// </summary>
        public bool? TakeOneNow(ItemManager items, StationWork.TakeOne move, long? oneUnitTarget = null)
        {
            StationReport report;
            try
            {
                // An exception from the move is caught here, so the quick-move prefix falls back
                // to the game's move rather than failing.
                report = TakeOne(items, move, oneUnitTarget);
            }
            catch (System.Exception ex)
            {
                _log($"a quick move of one unit into station {move.ToOwnerId} could not start, " +
                     $"the game's own move runs: {ex}");
                return null;
            }

            // Skipped means the stack was gone before anything moved, and LeftToVanilla that the
            // move is the game's own, so nothing is redrawn and the game's move runs.
            if (report.Outcome is StationOutcome.Skipped or StationOutcome.LeftToVanilla)
            {
                return null;
            }

            // The open screen is told about both containers.
            _redraws.Enqueue((move.FromOwnerId, move.ToOwnerId));
            // An unreadable outcome counts as not moved, whatever the containers show.
            return report.Outcome != StationOutcome.Unreadable && HasLeft(items, move);
        }

        // Takes one unit into the station now and returns the whole report; queues its
        // redraw, as TakeOneNow does.
        public StationReport TakeUnitNow(ItemManager items, StationWork.TakeOne move)
        {
            // Unlike TakeOneNow, exceptions are not caught here and reach the caller.
            var report = TakeOne(items, move);
            if (report.Outcome != StationOutcome.Skipped)
            {
                _redraws.Enqueue((move.FromOwnerId, move.ToOwnerId));
            }

            return report;
        }

        // Whether the stack is gone from the container it was moved out of.
        private bool HasLeft(ItemManager items, StationWork.TakeOne move)
        {
            try
            {
                // The stack counts as gone when its item is missing or is now owned by another
                // container.
                return items.GetItemData(move.ItemId) is not { } item || item.OwnerId != move.FromOwnerId;
            }
            catch (System.Exception ex)
            {
                _log($"whether one unit went into station {move.ToOwnerId} could not be read, " +
                     $"so it counts as not moved: {ex}");
                // A read failure counts as not moved, so the caller sees the stack as still in
                // place.
                return false;
            }
        }

        // A quiet quick move of one unit of the stack into the station.
        public bool? MoveOneNow(ItemManager items, long itemId, long fromOwnerId, long toOwnerId)
        {
            return TakeOneNow(items, new StationWork.TakeOne(itemId, fromOwnerId, toOwnerId,
                StationPath.Quick, default(Cell), IsSilent: true, AvoidsMold: false), toOwnerId);
        }

        /// <summary>
        /// Moves one unit of the stack into the station, falling back to the game's own move,
        /// and reports how it went.
        /// </summary>
        private StationReport TakeOne(ItemManager items, StationWork.TakeOne move, long? oneUnitTarget = null)
        {
            // The stack is looked up again when the work runs, because it may have moved or been
            // removed since it was queued.
            if (items.GetItemData(move.ItemId) is not { } item)
            {
                _logFileOnly($"the stack was gone before one unit of it could go into station {move.ToOwnerId}, so " +
                             "nothing moved");
                return new StationReport(StationOutcome.Skipped, System.Array.Empty<string>());
            }

            // The stack as it stood before the move.
            var handed = StackCopy.Of(item);
            var units = item.ItemCount;
            // Replay is passed as a delegate, so the game's own move along the original path is
            // only run if StationMoves calls it.
            var report = StationMoves.TakeOne(new GameStationStore(items, handed, _log, oneUnitTarget),
                move.ItemId, move.FromOwnerId, move.ToOwnerId, () => Replay(items, move));
            Report(report, $"a stack of {units} (item {handed.ConfigId}) moved into " +
                           $"station {move.ToOwnerId}");
            return report;
        }

        /// <summary>
        /// Sends all but one unit of each stack a whole-bag move put into a station back to
        /// the container it came from.
        /// </summary>
        private void SendBack(ItemManager items, StationWork.SendBack back)
        {
            // Each stack is sent back on its own and gets its own report, going from the station
            // to the container the bag came from, toward where the copy says it stood.
            foreach (var (itemId, copy) in back.Stacks)
            {
                var report = StationMoves.SendBack(new GameStationStore(items, copy, _log, null), itemId,
                    back.StationOwnerId, back.FromOwnerId, copy.StoodAt);
                Report(report, $"a stack (item {copy.ConfigId}) found in station {back.StationOwnerId}, " +
                               $"from container {back.FromOwnerId}");
            }
        }

        private void Report(StationReport report, string what)
        {
            // The line reads "what: Outcome", with any notes joined by "; " after the outcome.
            var line = report.Notes.Count == 0
                ? $"{what}: {report.Outcome}"
                : $"{what}: {report.Outcome}; {string.Join("; ", report.Notes)}";

            // What needs attention goes to the log, the rest to the file only.
            if (report.NeedsAttention)
            {
                _log(line);
            }
            else
            {
                _logFileOnly(line);
            }
        }

        /// <summary>
        /// Syncs both containers' bags after a move into a station, so the open screen
        /// shows them as they are.
        /// </summary>
        private void Redraw(ItemManager items, long fromOwnerId, long toOwnerId)
        {
            try
            {
                // One call brings both bags up to date, so each redraw covers both the source and
                // the target container.
                items.SyncBothBags(fromOwnerId, toOwnerId);
            }
            catch (System.Exception ex)
            {
                _log($"redrawing containers {fromOwnerId} and {toOwnerId} after a move into a station " +
                     $"failed; they show right once reopened: {ex}");
            }
        }

        /// <summary>
        /// Carries out the queued station moves on the game's thread, in order.
        /// </summary>
        private void CarryOutWork()
        {
            // Work that arrives while the loop runs is taken in the same pass, because the queue
            // is checked again after each item.
            while (StationGuard.TryTake(out var work))
            {
                if (SplitScene.LiveItems() is not { } items)
                {
                    // The item of work is already dequeued, so it is dropped rather than kept for
                    // a later batch.
                    _logFileOnly("the game's items were gone before a move into a station, so nothing moved");
                    continue;
                }

                switch (work)
                {
                    case StationWork.TakeOne move:
                        TakeOne(items, move);
                        // Each move is redrawn as soon as it has run, not through the redraw
                        // queue.
                        Redraw(items, move.FromOwnerId, move.ToOwnerId);
                        break;

                    case StationWork.SendBack back:
                        SendBack(items, back);
                        Redraw(items, back.FromOwnerId, back.StationOwnerId);
                        break;

                    // A null entry is passed over.
                    case null:
                        break;

                    default:
                        // An unknown kind of work throws out of Run, and whatever is still queued
                        // stays there for the next batch.
                        throw new System.InvalidOperationException(
                            "every station move needs carrying out: " + work);
                }
            }
        }

        private void RedrawQueued()
        {
            // Only redraws queued by TakeOneNow and TakeUnitNow come through here; a redraw is
            // dropped if the items are gone by then.
            while (_redraws.TryDequeue(out var move))
            {
                if (SplitScene.LiveItems() is { } items)
                {
                    Redraw(items, move.From, move.To);
                }
            }
        }

        /// <summary>
        /// Replays the game's own move along the path it came by.
        /// </summary>
        private static void Replay(ItemManager items, StationWork.TakeOne move)
        {
            // For the quick paths the stored cell is the default, so this position is zero and
            // those paths do not use it.
            var bagPos = new Vector2Int(move.BagPos.X, move.BagPos.Y);
            switch (move.Path)
            {
                case StationPath.Move:
                    items.OnMoveItem(move.FromOwnerId, move.ItemId, move.ToOwnerId, bagPos);
                    break;

                case StationPath.Quick:
                    // The silent and avoid-mold flags from the original call are passed on
                    // unchanged.
                    items.TryQuickMoveItem(move.ItemId, move.FromOwnerId, move.ToOwnerId, move.IsSilent,
                        move.AvoidsMold);
                    break;

                case StationPath.CookingDrag:
                    items.OnCookingDragMove(move.ItemId, move.FromOwnerId, move.ToOwnerId, bagPos);
                    break;

                case StationPath.CookingQuick:
                    items.OnCookingQuickMove(move.ItemId, move.FromOwnerId, move.ToOwnerId);
                    break;

                default:
                    // A path added without a case here throws instead of being dropped silently.
                    throw new System.InvalidOperationException(
                        "every station move needs replaying: " + move.Path);
            }
        }
    }

    /// <summary>
    /// Which containers are cooking or crafting stations, and which of them are fed one item
    /// at a time.
    /// </summary>
    internal static class Stations
    {
        /// <summary>
        /// The Il2Cpp type of the tool table view, looked up on first use and reused afterwards.
        /// </summary>
        private static Il2CppSystem.Type _toolTable;

        public static bool IsStation(ItemManager items, long ownerId)
        {
            // Owner 0 is never a station. Otherwise, any one of these tests is enough, with the
            // open crafting bench checked last.
            return ownerId != 0 && (ItemManager.IsCookingFurniture(ownerId) ||
                items.IsCookingFurnitureBag(ownerId) ||
                ItemManager.IsHotPotWorkbench(ownerId) ||
                Furniture.IsBrewBarrelOwner(ownerId) ||
                CompressorConfig.IsTrayOwner(ownerId) ||
                ShredderConfig.IsTrayOwner(ownerId) ||
                IsOpenCraftingBench(ownerId));
        }

        /// <summary>
        /// A station the player feeds one item at a time: a shredder's hopper, a compressor's
        /// bin or a dye vat.
        /// </summary>
        public static bool IsFeeder(long ownerId)
        {
            return ownerId != 0 && (Furniture.IsShredderHopperOwner(ownerId) ||
                Furniture.IsCompressorBinOwner(ownerId) ||
                Furniture.IsDyeVatOwner(ownerId));
        }

        private static bool IsOpenCraftingBench(long ownerId)
        {
            // The bench counts as a station only while its view is open, so the same owner stops
            // being a station once the view closes.
            var ui = GameSingleton.Existing<ReduxUISystem>();
            var toolTable = _toolTable ??= Il2CppType.Of<WebUI_ToolTable>();
            if (ui == null || !ui.IsUIActive(toolTable))
            {
                return false;
            }

            // If the view state, the cast or the owner value is missing, the null result never
            // equals ownerId, so the answer is false.
            return ui.GetStateByUI(toolTable)?.TryCast<State_Web_ToolTable>()?.WorkbenchOwnerId?.Value ==
                ownerId;
        }
    }
}
