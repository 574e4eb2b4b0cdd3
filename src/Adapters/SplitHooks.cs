/*
 * Turns a Shift- or Ctrl-held drag into a queued split by patching the game's drag, move and drop
 * methods with Harmony. The bag's drag prefix records a candidate request with a timestamp in
 * _pending. The move or drop prefix it triggers takes that request only if it matches and is at
 * most 500 ms old, and the drag's postfix then wipes whatever is left. Station views instead set a
 * per-thread flag around their reducer, so the move prefix builds its own request; cooking and
 * smart drops build theirs directly. Every path ends in RunsOriginal, which plans the split and,
 * unless the plan is SplitPlan.Vanilla, enqueues it for TryTakeRequest and skips the game's
 * original.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// The game's drag and drop, stopped before it acts, offered to split.
/// A drag held Shift or Ctrl is remembered by the bag's drag and taken by
/// the move or drop it leads to. Station views, the cooking view and smart
/// drops build their own request. A drop with a split to perform is queued
/// for the main thread instead of running the game's own handling; anything
/// else lets the drop go through as the game would have.
/// </summary>
internal static class SplitHooks
{
    // Monotonic, so a clock change cannot expire or revive a pending drop.
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Filled by the hooks and drained by TryTakeRequest; a concurrent queue, so the two sides need
    /// no lock between them.
    /// </summary>
    private static readonly ConcurrentQueue<SplitRequest> Requests = new();
    /// <summary>
    /// Age limit for a remembered drop: remembered at 1000 ms and taken at 1400 ms, it is 400 ms
    /// old and used; taken at 1600 ms, it is 600 ms old and ignored.
    /// </summary>
    private const long PendingExpiryMs = 500;
    /// <summary>
    /// Only the first three failures reach the log; later ones are still counted but stay silent.
    /// </summary>
    private const int MaxLoggedFailures = 3;
    // Set between a view drag's prefix and postfix, on the thread running it.
    [field: ThreadStatic] private static bool _isInViewDrag;
    /// <summary>
    /// At most one drop is remembered at a time, and null means none. It is written by the bag
    /// drag's prefix and cleared by its postfix, by the next drag, or when taken.
    /// </summary>
    private static (SplitRequest Request, long RememberedAt)? _pending;
    private static int _failures;

    /// <summary>Whether a split can start a new stack this session.</summary>
    public static bool CanStartStacks { get; private set; }

    /// <summary>
    /// Volatile, so a mark set by the close postfix is visible to a reader on another thread.
    /// </summary>
    private static volatile bool _wasBackpackClosed;
    /// <summary>
    /// Whether the bag was closed since the last call; clears the mark.
    /// </summary>
    public static bool TakeBackpackClosed()
    {
        // Read, then cleared, so each close is reported once.
        bool wasClosed = _wasBackpackClosed;
        _wasBackpackClosed = false;
        return wasClosed;
    }

    /// <summary>
    /// Patches the drop's entry points. False when neither the bag's move
    /// nor its drop onto a stack could be patched, or the bag's drag itself
    /// could not.
    /// </summary>
    public static bool Apply(HarmonyLib.Harmony harmony, Action<string> log)
    {
        // Stored first, so every TryPatch below and later failures in the hooks log through the
        // caller's sink.
        _log = log;
        // Prefix on the bag's move message. Its result also decides whether view drags are marked,
        // since those splits run through this same prefix.
        bool isBagMovePatched = TryPatch(
            harmony, "moving an item in a bag",
            () => HarmonyLib.AccessTools.Method(
                typeof(GameCore.HotUpdate.ReduxUI.Ac_Item_ChangePos),
                nameof(GameCore.HotUpdate.ReduxUI.Ac_Item_ChangePos.SendAction)),
            prefix: nameof(SplitInsteadOfMove));
        bool isBagDropPatched = TryPatch(
            harmony, "dropping an item on another",
            () => HarmonyLib.AccessTools.Method(
                typeof(GameCore.HotUpdate.Battle.Logic.ItemManager),
                nameof(GameCore.HotUpdate.Battle.Logic.ItemManager.OnSwapItem)),
            prefix: nameof(SplitInsteadOfDrop));
        // With neither the move hook nor the drop hook, nothing could ever take a remembered drop,
        // so the whole feature is off.
        if (!isBagMovePatched && !isBagDropPatched) return false;
        // The drag's prefix remembers and its postfix forgets, so a move or drop hook can take a
        // request only while the drag's reducer is running. Without this pair, no bag drag can
        // split.
        if (!Hooks.TryPatchScope(
                harmony, typeof(SplitHooks), "dragging an item in a bag",
                () => HarmonyLib.AccessTools.Method(
                    typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_BackpackUI),
                    nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_BackpackUI.RA_DragItem)),
                log,
                open: nameof(RememberSplitDrop),
                close: nameof(ForgetSplitDrop)))
            return false;
        // View drags only set a flag that SplitInsteadOfMove reads, so marking them is useless
        // when the move hook failed.
        CatchViewDrags(harmony, log, catchMoves: isBagMovePatched);
        if (!isBagMovePatched)
            log("a split stack cannot go to a free spot this session: " +
                "a drag held Shift or Ctrl moves the whole stack there");
        if (!isBagDropPatched)
            log("a split stack cannot top up another this session: " +
                "a drag held Shift or Ctrl onto a stack does what the game does");

        // Whatever NewStacks.Apply reports becomes CanStartStacks; it does not change this
        // method's result.
        CanStartStacks = NewStacks.Apply(harmony, log);
        // The close hook is optional: its result is ignored, and Apply still returns true without
        // it.
        TryPatch(
            harmony, "closing the bag",
            () => HarmonyLib.AccessTools.Method(
                typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_BackpackUI),
                nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_BackpackUI.RA_Close)),
            postfix: nameof(NoteBackpackClosed));
        return true;
    }

    /// <summary>The next planned split, if any is waiting.</summary>
    public static bool TryTakeRequest(out SplitRequest request) =>
        Requests.TryDequeue(out request!);

    /// <summary>
    /// Patches the other views' drags, the cooking view and smart drops so
    /// a drag held Shift or Ctrl splits there too, and logs where it does.
    /// </summary>
    private static void CatchViewDrags(
        HarmonyLib.Harmony harmony, Action<string> log, bool catchMoves)
    {
        // Collects the names of the views actually patched, for the single summary line below.
        List<string> caught = new();
        // Each table entry is tried on its own, so a missing reducer only leaves out that one
        // view.
        if (catchMoves) foreach (var (view, reducer, method) in ViewDrags)
            if (TryPatchViewDrag(harmony, log, view, reducer, method))
                caught.Add(view);
        // Cooking and smart drops are patched even without the move hook, because they build their
        // own request and go straight to RunsOriginal.
        if (TryPatch(harmony, "dragging an item in the cooking view",
                () => HarmonyLib.AccessTools.Method(
                    typeof(GameCore.HotUpdate.Battle.Logic.ItemManager),
                    nameof(GameCore.HotUpdate.Battle.Logic.ItemManager.OnCookingDragMove)),
                prefix: nameof(SplitInsteadOfCookingMove)))
            caught.Add("cooking");
        if (TryPatch(harmony, "a smart drop in a station view",
                () => HarmonyLib.AccessTools.Method(
                    typeof(GameCore.HotUpdate.Battle.Logic.ItemManager),
                    nameof(GameCore.HotUpdate.Battle.Logic.ItemManager.ExecuteSmartDrop)),
                prefix: nameof(SplitInsteadOfSmartDrop)))
            caught.Add("smart drops");
        // Example: with only the shop and cooking patched, this logs "a drag also splits in the
        // views of the shop, cooking".
        log(caught.Count == 0
            ? "a drag in a view other than the bag moves the whole stack this session"
            : "a drag also splits in the views of " + string.Join(", ", caught));
        // Logged every time, whatever was patched.
        log("a drag with Shift or Ctrl onto a free spot does not split in the " +
            "heater, fuel generator or material rack views: the game never moves " +
            "an item within the bag there");
    }

    /// <summary>
    /// Marks one view's drag for the length of its reducer call.
    /// </summary>
    private static bool TryPatchViewDrag(
        HarmonyLib.Harmony harmony, Action<string> log,
        string view, Type reducer, string method) =>
        Hooks.TryPatchScope(
            harmony, typeof(SplitHooks), "dragging an item in " + view,
            () => HarmonyLib.AccessTools.Method(reducer, method),
            log,
            open: nameof(EnterViewDrag), close: nameof(LeaveViewDrag));

    /// <summary>
    /// Uses the shared helper with this class as the patch source and _log as its logger, so
    /// messages go to the sink Apply stored.
    /// </summary>
    private static bool TryPatch(
        HarmonyLib.Harmony harmony, string what,
        Func<System.Reflection.MethodBase> target,
        string? prefix = null, string? postfix = null) =>
        Hooks.TryPatch(harmony, typeof(SplitHooks), what, target, _log,
            prefix, postfix, null);

    // The bag's drag: remember a drop that may split, for the move or drop
    // hook it leads to. Anything else leaves nothing remembered.
    private static void RememberSplitDrop(
        GameCore.HotUpdate.ReduxUI.Ac_BackpackUI_DragItem? ac)
    {
        // Cleared before anything else, so a request from an earlier drag can never be taken by
        // this one, even when this drag is rejected or throws.
        _pending = null;
        try
        {
            // The keys are read before the checks, because the kind also sets the smallest stack
            // that may split.
            SplitKind kind = SplitKeys.ForDrop();
            // A null action or a destination owner of 0 leaves nothing remembered.
            if (ac is null || ac.DstOwnerId == 0) return;
            var item = SplitScene.LiveItems()?.GetItemData(ac.ItemId);
            // Skips stacks below the kind's smallest size, items with a nonzero InstanceWeight,
            // and items whose current owner is not the drag's source, so the request matches the
            // stack as it is now.
            if (item is null || item.ItemCount < Splitting.SmallestStack(kind) ||
                item.InstanceWeight != 0 || item.OwnerId != ac.SrcOwnerId)
                return;
            // Negative cursor coordinates become a null Cursor through CellOrNone.
            SplitRequest request = new(ac.ItemId, ac.SrcOwnerId, ac.DstOwnerId, kind,
                new Cell(ac.NewX, ac.NewY), CellOrNone(ac.CursorX, ac.CursorY));
            // Stamped with the monotonic clock, so TakePending can reject the request once it is
            // older than PendingExpiryMs.
            _pending = (request, Clock.ElapsedMilliseconds);
        }
        catch (Exception ex) { Fail("noticing a split drop", ex); }
    }

    /// <summary>
    /// Postfix of the bag's drag: once the reducer returns, no later move or drop can pick up this
    /// drag's request.
    /// </summary>
    private static void ForgetSplitDrop() => _pending = null;

    /// <summary>
    /// Per-thread flag, set for the span of a station view's reducer, so SplitInsteadOfMove knows
    /// the move came from a view.
    /// </summary>
    private static void EnterViewDrag() => _isInViewDrag = true;

    private static void LeaveViewDrag() => _isInViewDrag = false;

    /// <summary>
    /// The bag's own move message, under Shift or Ctrl: split instead of
    /// moving the whole stack.
    /// </summary>
    private static bool SplitInsteadOfMove(
        long ItemId, long FromOwnerId, long ToOwnerId, Vector2Int BagPos)
    {
        // Harmony binds prefix parameters by name, so these keep the move method's own names. A
        // remembered bag drag is used only when item, source and destination all match.
        SplitRequest? request = TakePending(item => item.ItemId == ItemId &&
                                                     item.SrcOwnerId == FromOwnerId &&
                                                     item.DstOwnerId == ToOwnerId);
        // A false result tells Harmony to skip the game's move, because the split was queued
        // instead.
        if (request != null) return RunsOriginal(request);
        // A station view's own drag moves through here too, with no bag
        // drag before it.
        if (_isInViewDrag)
        {
            // Outside a view's reducer the flag is false, so a move with no matching bag drag
            // always runs unchanged.
            SplitRequest? viewRequest = ViewDragRequest(
                ItemId, FromOwnerId, ToOwnerId, BagPos, null);
            if (viewRequest != null) return RunsOriginal(viewRequest);
        }
        return true;
    }

    /// <summary>
    /// A smart drop in a station view, under Shift or Ctrl: split instead of
    /// moving the whole stack.
    /// </summary>
    private static bool SplitInsteadOfSmartDrop(
        GameCore.HotUpdate.Battle.Logic.ItemManager __instance,
        GameCore.HotUpdate.SmartDropRequest __0,
        ref GameCore.HotUpdate.SmartDropResult __result)
    {
        // __0 is the first argument under Harmony's naming convention. A null request, or a
        // manager for which SplitScene.IsLive is false, lets the game handle the drop.
        if (__0 is null || !SplitScene.IsLive(__instance)) return true;
        SplitRequest? request = ViewDragRequest(
            __0.ItemId, __0.FromOwnerId, __0.ToOwnerId, __0.Pos,
            CellOrNone(__0.Cursor.x, __0.Cursor.y));
        if (request is null) return true;
        // When the split is queued, the game's handler is skipped, and a skipped original leaves
        // __result for the prefix to fill. It is set to ItemAlreadyCloned with the dragged item's
        // id.
        if (RunsOriginal(request)) return true;
        __result = new GameCore.HotUpdate.SmartDropResult
        {
            Kind = GameCore.HotUpdate.SmartDropKind.ItemAlreadyCloned,
            ActualItemId = __0.ItemId,
        };
        return false;
    }

    /// <summary>
    /// The cooking view's drag, under Shift or Ctrl: split instead of moving
    /// the whole stack.
    /// </summary>
    private static bool SplitInsteadOfCookingMove(
        GameCore.HotUpdate.Battle.Logic.ItemManager __instance,
        long itemId, long fromOwnerId, long toOwnerId, Vector2Int bagPos)
    {
        // These lowercase names match the cooking method's own parameters. A manager for which
        // SplitScene.IsLive is false lets the drag run unchanged.
        if (SplitScene.IsLive(__instance))
        {
            SplitRequest? request = ViewDragRequest(
                itemId, fromOwnerId, toOwnerId, bagPos, null);
            if (request != null) return RunsOriginal(request);
        }
        return true;
    }

    /// <summary>
    /// A request for a view's drag, or null when the drop should not split.
    /// </summary>
    private static SplitRequest? ViewDragRequest(
        long itemId, long fromOwnerId, long toOwnerId,
        Vector2Int bagPos, Cell? cursor)
    {
        try
        {
            // Same gate as RememberSplitDrop but with no timestamp, since the caller uses the
            // request at once.
            SplitKind kind = SplitKeys.ForDrop();
            if (toOwnerId == 0) return null;
            var item = SplitScene.LiveItems()?.GetItemData(itemId);
            if (item is null || item.ItemCount < Splitting.SmallestStack(kind) ||
                item.InstanceWeight != 0 || item.OwnerId != fromOwnerId)
                return null;
            // bagPos is the drop cell. The cursor comes from the caller and is null for view moves
            // and cooking.
            return new SplitRequest(itemId, fromOwnerId, toOwnerId, kind,
                new Cell(bagPos.x, bagPos.y), cursor);
        }
        catch (Exception ex) { Fail("noticing a split drag", ex); return null; }
    }

    // Shift or Ctrl down while an item is dropped onto another stack: split
    // instead of topping the target up. Everything else is untouched.
    private static bool SplitInsteadOfDrop(
        GameCore.HotUpdate.Battle.Logic.ItemManager __instance, long dragId)
    {
        // Only the live scene's manager is handled. Matching is by the dragged item alone, since
        // this prefix takes only dragId.
        if (SplitScene.IsLive(__instance))
        {
            SplitRequest? request = TakePending(item => item.ItemId == dragId);
            if (request != null)
            {
                return RunsOriginal(request);
            }
        }
        return true;
    }

    /// <summary>
    /// Marks the bag closed for TakeBackpackClosed.
    /// </summary>
    private static void NoteBackpackClosed() => _wasBackpackClosed = true;

    /// <summary>
    /// The remembered drop, if it is the drop being decided right now and
    /// has not gone stale. Clears it when it is taken.
    /// </summary>
    private static SplitRequest? TakePending(Func<SplitRequest, bool> isThisDrop)
    {
        // Read once into a local, so the age check, the match check and the returned request all
        // come from the same value.
        var pending = _pending;
        // A stale or non-matching request is not cleared here; it stays until the drag's postfix
        // or the next drag wipes it.
        if (pending is not { } remembered ||
            Clock.ElapsedMilliseconds - remembered.RememberedAt > PendingExpiryMs ||
            !isThisDrop(remembered.Request))
            return null;
        // Taking it clears it, so one drag splits at most once even if both the move hook and the
        // drop hook fire.
        _pending = null;
        return remembered.Request;
    }

    /// <summary>
    /// Plans the split and returns whether the game's own drop handling
    /// should run. A request is queued for the main thread only when there
    /// is a split to perform: nothing queued means the original runs.
    /// </summary>
    internal static bool RunsOriginal(SplitRequest request)
    {
        try
        {
            // Plans against the live items with a no-op log, so this check writes nothing. A
            // missing item list or item lets the game act.
            var items = SplitScene.LiveItems();
            var item = items?.GetItemData(request.ItemId);
            if (items is null || item is null) return true;
            // A SplitPlan.Vanilla result queues nothing and lets the original run.
            if (SplitScene.Plan(items, item, request, null, log: _ => { }) is SplitPlan.Vanilla)
                return true;
            // Requests are queued only here, so every request TryTakeRequest returns is one whose
            // original drop was skipped.
            Requests.Enqueue(request);
            return false;
        }
        catch (Exception ex)
        {
            // Any throw during planning falls back to the game's own drop.
            Fail("planning a split", ex);
            return true;
        }
    }

    /// <summary>
    /// What a request would do right now, or null when it cannot be planned.
    /// </summary>
    internal static SplitPlan? PlanNow(SplitRequest request)
    {
        try
        {
            // Same lookup as RunsOriginal, but nothing is queued, so a caller can ask what a
            // request would do without skipping any drop.
            var items = SplitScene.LiveItems();
            var item = items?.GetItemData(request.ItemId);
            return items is null || item is null
                ? null
                : SplitScene.Plan(items, item, request, null, log: _ => { });
        }
        catch (Exception ex) { Fail("planning a split", ex); return null; }
    }

    /// <summary>
    /// Negative coordinates mean no cell: (-1, 3) gives null, while (2, 0) gives a Cell.
    /// </summary>
    private static Cell? CellOrNone(int x, int y) =>
        (x >= 0 && y >= 0) ? new Cell(x, y) : null;

    private static void Fail(string what, Exception ex)
    {
        // With MaxLoggedFailures at 3, failures 1 to 3 are logged as "1 of 3" through "3 of 3";
        // the fourth and later ones are only counted.
        _failures++;
        if (_failures <= MaxLoggedFailures)
            _log($"{what} failed, the drop moves the whole stack " +
                 $"(logged {_failures} of {MaxLoggedFailures}): {ex}");
    }

    // Where each view moves items, so a drag held Shift or Ctrl splits there
    // as it does in the bag.
    private static readonly (string view, Type reducer, string method)[] ViewDrags =
    {
        ("the crafting table", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_ToolTable),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_ToolTable.RA_ItemMove)),
        ("brewing", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Brew),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Brew.RA_ItemMove)),
        ("the shop", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_ShopUI),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_ShopUI.RA_DragItem)),
        ("the shredder", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Shredder),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Shredder.RA_ItemMove)),
        ("the compressor", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Compressor),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Compressor.RA_ItemMove)),
        ("dyeing", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Dye),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_Dye.RA_ItemMove)),
        ("the drone hub", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_DroneHub),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_DroneHub.RA_ItemMove)),
        ("greenhouse building", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_GreenhouseBuild),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_GreenhouseBuild.RA_ItemMove)),
        ("the aid depot", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_AidDepot),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_AidDepot.RA_ItemMove)),
        ("traps", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_TrapPanel),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_TrapPanel.RA_ItemMove)),
        ("the rat cage", typeof(GameCore.HotUpdate.ReduxUI.Reducer_Web_RatCage),
            nameof(GameCore.HotUpdate.ReduxUI.Reducer_Web_RatCage.RA_FoodMove)),
    };

    /// <summary>
    /// Starts as a no-op, so a Fail before Apply logs nothing instead of throwing.
    /// </summary>
    private static Action<string> _log = _ => { };
}
