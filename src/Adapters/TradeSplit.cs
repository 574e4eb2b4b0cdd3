/*
 * Turns Shift or Ctrl drags and right-clicks in the trade window into split requests, and then
 * carries out the drone offers and recounts that have to follow each split. The two patched
 * methods follow Harmony's prefix form: a prefix builds a SplitRequest, hands it to SplitHooks,
 * and returns false only when the split was carried out, so the window's reducer is skipped. Each
 * request's landing callback parks follow-up work in the static fields _offer, _join and Recounts.
 * Tick then checks that work every frame against the window's state and sends drag or click
 * actions once TradeOffers.Next says so. IsOwnMove lets those actions pass the prefixes untouched,
 * and closing the window drops everything parked.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// The trade window, which carries items between a character's bag and the
/// drone. A Shift or Ctrl drag or right-click splits a stack there, and the
/// split part is offered to the drone or taken back from it. The steps that
/// follow a split wait on what the window shows and are driven from the tick.
/// </summary>
internal static class TradeSplit
{
    /// <summary>A step the window does not take is logged this many times and then hushed.</summary>
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// The single offer waiting for its split-off stack to appear in the bag; a newer OfferThen
    /// overwrites it, and any drag or click on its stack counts as the adapter's own move.
    /// </summary>
    private static PendingOffer? _offer;

    /// <summary>
    /// A join parked for the tick: the stack whose offer is being taken back,
    /// and the split request that goes out once it has been.
    /// </summary>
    private static (PendingJoin Wait, SplitRequest Request)? _join;

    /// <summary>
    /// When the last recount went out, and for which stack.
    /// </summary>
    private static (long StackId, float Sent)? _recountSent;

    /// <summary>
    /// Counts every failure for the whole session and is never reset, so only the first three are
    /// ever logged.
    /// </summary>
    private static int _failures;
    /// <summary>
    /// The trade screen's IL2CPP type, looked up once on the first OpenTrade call and reused after
    /// that.
    /// </summary>
    private static Il2CppSystem.Type? _tradeScreen;

    // ------------------------------------------------------------ adapter

    public static void Apply(Harmony harmony, Action<string> log)
    {
        // Stored before patching, so later hooks and ticks log through the same sink.
        _log = log;

        // Each hook is tried on its own, so if one reducer method is missing the other still
        // works; a message is logged only for a patch that took.
        bool drag = Hooks.TryPatch(harmony, typeof(TradeSplit), "dragging an item in the trade window",
            () => AccessTools.Method(typeof(Reducer_Web_TradeUI), "DragItemCore"),
            log, nameof(SplitInsteadOfDrag));

        bool click = Hooks.TryPatch(harmony, typeof(TradeSplit), "clicking an item in the trade window",
            () => AccessTools.Method(typeof(Reducer_Web_TradeUI), "ClickItemCore"),
            log,
            nameof(SplitInsteadOfClick));

        if (drag)
        {
            log(
                "a drag with Shift or Ctrl splits a stack anywhere in the trade window, and the units land where they are dropped");
        }

        if (click)
        {
            log(
                "a transfer click offers one unit in the trade window, and a right-click with Shift or Ctrl offers or takes back part of a stack");
        }
    }

    /// <summary>
    /// Called every frame. Works through the parked join, the oldest recount
    /// and the pending offer against what the trade window shows now. A step
    /// the window has not yet shown is left waiting.
    /// </summary>
    public static void Tick(float now)
    {
        // Returns early when nothing is parked, so an idle frame never looks up the window.
        if (_offer is null && Recounts.Count == 0 && _join is null)
        {
            return;
        }

        State_Web_TradeUI? trade = OpenTrade();
        // Clearing here covers the join, every queued recount and the offer, so a later window
        // never acts on stack ids from an earlier one.
        if (trade is null)
        {
            // The window closed. Nothing parked is carried into another window.
            _offer = null;
            Recounts.Clear();
            _join = null;
            return;
        }

        // At most one step of each kind is handled per frame: the join first, then the head of the
        // recount queue, then the offer.
        if (_join is (var wait, var request))
        {
            TickJoin(trade, wait, request, now);
        }

        // One recount at a time, the oldest first.
        if (Recounts.Count > 0)
        {
            // Only the head of the queue is examined; later recounts wait behind it even when
            // their stacks are already shown.
            TickRecount(trade, Recounts[0], now);
        }

        if (_offer is not null)
        {
            TickOffer(trade, _offer, now);
        }
    }

    /// <summary>
    /// A split drag dropped onto another stack in the trade window. When the
    /// dragged stack's offer has to be taken back first, the join is parked
    /// until the window shows that; the stacks the join touched are recounted
    /// once it lands. False when the trade window is not open.
    /// </summary>
    public static bool DroppedOnto(SplitRequest request, int draggedCount)
    {
        // Returns false only when the trade window is closed; any other outcome, including a
        // failure, returns true.
        State_Web_TradeUI? trade = OpenTrade();
        if (trade is null)
        {
            return false;
        }

        try
        {
            // A drop the planner does not resolve to a join is passed through as an ordinary
            // split.
            if (SplitHooks.PlanNow(request) is not SplitPlan.JoinStack plan)
            {
                SplitHooks.RunsOriginal(request);
                return true;
            }

            // The dragged stack's drone cell, or null when it is not offered; TakesBackFirst
            // weighs that against the planned units and the dragged count.
            Cell? draggedOfferedAt = TradeOffers.OfferedAt(trade.GiveJson, request.ItemId);
            bool takesBackFirst = TradeOffers.TakesBackFirst(draggedOfferedAt.HasValue, plan.Units, draggedCount);
            // The target stack's drone cell, looked up before the join so it can be recounted at
            // that cell afterwards.
            Cell? targetOfferedAt = TradeOffers.OfferedAt(trade.GiveJson, plan.StackId);

            // The dragged stack is recounted only when its offer stays in place; when it is taken
            // back first, draggedAt is null and only the target is recounted.
            request = request with
            {
                OnLanded = RecountBoth(plan.StackId, targetOfferedAt, request.ItemId, takesBackFirst ? null : draggedOfferedAt),
            };

            if (!takesBackFirst)
            {
                SplitHooks.RunsOriginal(request);
                return true;
            }

            // Parked with the current time so TradeOffers.Next can tell how long the take-back has
            // been waiting.
            _join = (new PendingJoin(request.ItemId, Time.unscaledTime), request);

            // Take the dragged stack's offer back first; the join goes out
            // once the window shows it.
            Ac_TradeUI_ClickItem.SendAction(request.ItemId.ToString(), "drone", true);
        }
        catch (Exception ex)
        {
            // Dropping the parked join keeps Tick from sending a join that followed a failed
            // take-back.
            _join = null;
            Fail(ex);
        }

        return true;
    }

    /// <summary>
    /// Waits until the window no longer offers the dragged stack, then lets
    /// the parked join out. TradeOffers decides what to do with what the
    /// window shows, as it does for every other step.
    /// </summary>
    private static void TickJoin(State_Web_TradeUI trade, PendingJoin wait, SplitRequest request, float now)
    {
        // The only thing the join waits on is whether the window still offers the dragged stack.
        switch (TradeOffers.Next(wait, now, TradeOffers.IsOffered(trade.GiveJson, wait.StackId)))
        {
            case OfferStep.Send:
                _join = null;
                SplitHooks.RunsOriginal(request);
                break;

            case OfferStep.GiveUp:
                _join = null;
                _log("the trade window did not take an offer back, so the stacks dropped onto each other were not joined");
                break;

            // A join is never expected to get Done or Rejoin, so any step other than Send, GiveUp
            // or Wait throws rather than being ignored.
            default:
                throw new InvalidOperationException("every join step needs carrying out: " + wait);

            // The join stays parked, and the check runs again next frame.
            case OfferStep.Wait:
                break;
        }
    }

    /// <summary>
    /// Works through the oldest recount, and sends it only once a second has
    /// passed since the last one went out.
    /// </summary>
    private static void TickRecount(State_Web_TradeUI trade, PendingTakeBack recount, float now)
    {
        // The head recount is held until more than a second has passed since the last send: sent
        // at 10.0, it waits at 10.9 and also at exactly 11.0 (the test is <=), and goes at 11.01.
        const float gapBetween = 1f;

        if (_recountSent is (_, float sent) && now - sent <= gapBetween)
        {
            return;
        }

        // The recount waits on the landed stack showing in the bag, while the drag that goes out
        // moves the offered stack.
        switch (TradeOffers.Next(recount, now, IsInBag(trade, recount.StackId)))
        {
            case OfferStep.Send:
                // The entry is removed before the drag is sent, so a throw while sending does not
                // leave it at the head to be tried again.
                Recounts.RemoveAt(0);
                Recount(recount, now);
                break;

            case OfferStep.GiveUp:
                Recounts.RemoveAt(0);
                _log("the trade window never showed units split off an offer, so the offer was not counted again");
                break;

            default:
                throw new InvalidOperationException("every recount step needs carrying out: " + recount);

            case OfferStep.Wait:
                break;
        }
    }

    /// <summary>
    /// Carries an offer out when the window shows the split in the bag, and
    /// gives up on it when the window never showed one. Giving up leaves the
    /// split-off stack where the game put it.
    /// </summary>
    private static void TickOffer(State_Web_TradeUI trade, PendingOffer offer, float now)
    {
        // The offer step is judged on two things: whether the landed stack shows in the bag, and
        // whether the window already offers it.
        switch (TradeOffers.Next(offer, now, IsInBag(trade, offer.StackId),
            TradeOffers.IsOffered(trade.GiveJson, offer.StackId)))
        {
            case OfferStep.Send:
                // The offer stays parked with its send time, so later ticks can end it as Done,
                // Rejoin or GiveUp once the window answers.
                _offer = offer with { SentAt = now };
                Send(offer);
                break;

            case OfferStep.Done:
                _offer = null;
                break;

            case OfferStep.Rejoin:
                _offer = null;
                // Rejoin gets the current offer list so it can recount the source stack if that
                // stack is still offered.
                Rejoin(offer, trade.GiveJson);
                break;

            case OfferStep.GiveUp:
                _offer = null;
                _log("the trade window never showed a split-off stack, so it stays in the bag unoffered");
                break;

            default:
                throw new InvalidOperationException("every offer step needs carrying out: " + offer);

            case OfferStep.Wait:
                break;
        }
    }

    // -------------------------------------------------------------- hooks

    /// <summary>
    /// The modifier drags: into the character's bag, out to the drone, and
    /// back. Every other drag belongs to the window.
    /// </summary>
    private static bool SplitInsteadOfDrag(
        string fromGrid, string toGrid, string itemKey, int x, int y,
        State_Web_TradeUI state, ref State_Web_TradeUI __result)
    {
        try
        {
            // Keys that are not numeric, and drags on stacks this adapter is moving itself, are
            // left to the game.
            if (!long.TryParse(itemKey, out long stackId) || IsOwnMove(stackId))
            {
                return true;
            }

            SplitKind kind = SplitKeys.ForDrop();

            // DragOf maps the two grids and the held modifier to a kind of drag; Play means the
            // game keeps the drag.
            TradeDrag drag = TradeOffers.DragOf(fromGrid, toGrid, kind);
            if (drag is TradeDrag.Play)
            {
                return true;
            }

            SplitRequest? request = DragRequest(drag, stackId, kind, new Cell(x, y), state);
            // RunsOriginal returning true means the game's own drag goes ahead; false means the
            // split was done here.
            if (request is null || SplitHooks.RunsOriginal(request))
            {
                return true;
            }

            // The split was carried out: the window keeps its state.
            __result = state;
            // With false the reducer is skipped, and returning the incoming state leaves the
            // window's state unchanged.
            return false;
        }
        catch (Exception ex)
        {
            // Any exception falls back to the game's own drag, after the failure is logged.
            Fail(ex);
            return true;
        }
    }

    /// <summary>
    /// A click in the trade window: a Shift or Ctrl right-click splits part of
    /// a stack off to offer or take back, and a transfer click offers one unit.
    /// Every other click belongs to the window.
    /// </summary>
    private static bool SplitInsteadOfClick(
        string itemKey, string fromGrid, bool rightClick,
        State_Web_TradeUI state, ref State_Web_TradeUI __result)
    {
        try
        {
            if (!long.TryParse(itemKey, out long stackId) || IsOwnMove(stackId))
            {
                return true;
            }

            SplitKind kind = SplitKeys.ForClick();
            SplitRequest? request =
                TradeOffers.ClickOf(fromGrid, rightClick, kind, state.IsHighlightKeyHeld?.Value ?? false) switch
                {
                    TradeClick.Split => SplitClickRequest(stackId, kind, fromGrid, state),
                    TradeClick.OfferOne => OfferOneRequest(stackId, state),
                    _ => null,
                };

            // As with drags, true means the game's own click proceeds.
            if (request is null || SplitHooks.RunsOriginal(request))
            {
                return true;
            }

            __result = state;
            return false;
        }
        catch (Exception ex)
        {
            Fail(ex);
            return true;
        }
    }

    // ------------------------------------------------------------ requests

    /// <summary>
    /// Whether a drag or click on the stack is one this adapter sent itself,
    /// which the window then handles as usual.
    /// </summary>
    private static bool IsOwnMove(long stackId)
    {
        // A pending offer or parked join makes every move on its stack the adapter's own, with no
        // time limit.
        if (_offer?.StackId == stackId || _join?.Wait.StackId == stackId)
        {
            return true;
        }

        // The recount just sent for this stack, but only within a second of
        // sending it; the mark is used up either way.
        if (_recountSent is (long recountedId, float sent) && recountedId == stackId)
        {
            // The mark is cleared on the first matching move: a recount sent at 5.0 makes a drag
            // at 5.3 pass as its own, while a drag at 6.5 returns false and goes through the split
            // path.
            _recountSent = null;
            return Time.unscaledTime - sent <= 1f;
        }

        return false;
    }

    /// <summary>
    /// The split a modifier drag asks for: offered to the drone, taken back
    /// from it, or moved within the bag. Null is a drag this adapter leaves to
    /// the game.
    /// </summary>
    private static SplitRequest? DragRequest(
        TradeDrag drag, long stackId, SplitKind kind, Cell droppedAt, State_Web_TradeUI state)
    {
        // When no live item manager or no item is found, the drag is left to the game.
        ItemData? stack = SplitScene.LiveItems()?.GetItemData(stackId);
        if (stack is null)
        {
            return null;
        }

        Cell? offeredAt = TradeOffers.OfferedAt(state.GiveJson, stackId);
        long bag = ShownBag(state, stack);
        // Offer always splits beside the stack and offers the part at the drop cell, while
        // SplitOffer and TakeBack apply only to a stack that is already offered. InBag drops at
        // the cell and recounts only if the stack is offered, since RecountThen then returns null.
        // Any other pairing, such as TakeBack on an unoffered stack, yields null.
        return drag switch
        {
            TradeDrag.Offer => Beside(stack, bag, kind, OfferThen(stackId, new OfferTarget(droppedAt), offeredAt)),

            TradeDrag.SplitOffer
                when offeredAt is not null =>
                Beside(stack, bag, kind, OfferThen(stackId, new OfferTarget(droppedAt), offeredAt)),

            TradeDrag.TakeBack
                when offeredAt is not null =>
                DroppedIn(stack, bag, kind, droppedAt, RecountThen(stackId, offeredAt)),

            TradeDrag.InBag =>
                DroppedIn(stack, bag, kind, droppedAt, RecountThen(stackId, offeredAt)),

            _ => null,
        };
    }

    /// <summary>
    /// A modifier right-click: splits part of a stack off beside it and offers
    /// it, or, from the drone, takes it back. Null when a take-back is asked
    /// of a stack that is not offered.
    /// </summary>
    private static SplitRequest? SplitClickRequest(
        long stackId, SplitKind kind, string fromGrid, State_Web_TradeUI state)
    {
        ItemData? stack = SplitScene.LiveItems()?.GetItemData(stackId);
        if (stack is null)
        {
            return null;
        }

        Cell? offeredAt = TradeOffers.OfferedAt(state.GiveJson, stackId);
        // A click from a grid that takes back queues a recount of the offered stack. Any other
        // click queues an offer with no target cell, which Send later carries out as a right-click
        // in the bag.
        return !TradeOffers.TakesBack(fromGrid)
            ? Beside(stack, stack.OwnerId, kind, OfferThen(stackId, new OfferTarget(null), offeredAt))
            : offeredAt is null ? null : Beside(stack, stack.OwnerId, kind, RecountThen(stackId, offeredAt));
    }

    /// <summary>
    /// Offers one unit of a stack that is not offered yet: by topping up an
    /// offered stack of the same item, or else by splitting one unit off
    /// beside the stack.
    /// </summary>
    private static SplitRequest? OfferOneRequest(long stackId, State_Web_TradeUI state)
    {
        ItemManager? items = SplitScene.LiveItems();
        ItemData? stack = items?.GetItemData(stackId);
        // A stack that is already offered gets no one-unit offer from here.
        if (stack is null || TradeOffers.IsOffered(state.GiveJson, stackId))
        {
            return null;
        }

        // items cannot be null here, because stack was found through it.
        SplitRequest? topUp = TopUp(items!, stack, state.GiveJson);
        if (topUp is not null)
        {
            return topUp;
        }

        // A single-unit stack has nothing to split off, so the click is left to the game.
        return stack.ItemCount >= 2
            ? Beside(stack, stack.OwnerId, SplitKind.One, OfferThen(stackId, new OfferTarget(null), null))
            : null;
    }

    /// <summary>
    /// The split when the drone already offers a stack of the same item in the
    /// same bag that this one would join into; the offered stack is recounted
    /// once it has.
    /// </summary>
    private static SplitRequest? TopUp(ItemManager items, ItemData stack, string? offeredJson)
    {
        // Unit is used for a stack of more than one unit, and One for a stack of exactly one.
        SplitKind kind = stack.ItemCount > 1 ? SplitKind.Unit : SplitKind.One;
        foreach (OfferedStack offered in TradeOffers.Offered(offeredJson))
        {
            // Skips offered stacks that no longer exist, sit in another bag, or hold a different
            // item.
            if (items.GetItemData(offered.Id) is not { } pool || pool.OwnerId != stack.OwnerId ||
                pool.ItemConfigId != stack.ItemConfigId)
            {
                continue;
            }

            Cell poolAt = new(pool.BagPos.x, pool.BagPos.y);
            // The request is aimed at the pool's own cell, and the pool is recounted at its drone
            // cell once the unit has landed.
            SplitRequest candidate = new(
                stack.InstanceId, stack.OwnerId, stack.OwnerId, kind,
                poolAt, poolAt, false, RecountThen(offered.Id, offered.At));
            // A candidate is taken only when the planner would join it into exactly this pool;
            // otherwise the next offered stack is tried, and null comes back when none fits.
            if (SplitHooks.PlanNow(candidate) is SplitPlan.JoinStack join && join.StackId == offered.Id)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Splits units off beside their stack in the given bag, leaving the
    /// original where it was.
    /// </summary>
    private static SplitRequest Beside(ItemData stack, long bag, SplitKind kind, Action<long>? onLanded) =>
        new(stack.InstanceId, stack.OwnerId, bag, kind,
            new Cell(stack.BagPos.x, stack.BagPos.y), null, true, onLanded);

    /// <summary>
    /// A split dropped at a cell of a bag. A material rack gets the split
    /// beside the stack instead; every other bag gets it where it was dropped.
    /// </summary>
    private static SplitRequest DroppedIn(
        ItemData stack, long bag, SplitKind kind, Cell droppedAt, Action<long>? onLanded) =>
        ItemManager.IsMaterialRackOwner(bag)
            ? Beside(stack, bag, kind, onLanded)
            : new SplitRequest(stack.InstanceId, stack.OwnerId, bag, kind, droppedAt, null,
                false, onLanded);

    /// <summary>
    /// The bag the window shows, or the stack's own bag when the window has
    /// not named one.
    /// </summary>
    private static long ShownBag(State_Web_TradeUI state, ItemData stack) =>
        state.BagOwnerId == 0 ? stack.OwnerId : state.BagOwnerId;

    /// <summary>
    /// What follows once a split has landed: the landed stack is offered, and
    /// when the source stack was offered too, it is recounted.
    /// </summary>
    private static Action<long> OfferThen(long sourceId, OfferTarget target, Cell? sourceOfferedAt) =>
        landedId =>
        {
            // The offer is keyed by the landed stack's id, which is known only once the split has
            // landed.
            _offer = new PendingOffer(landedId, sourceId, target, Time.unscaledTime, null);

            if (sourceOfferedAt is Cell at)
            {
                // The source's recount waits on the landed stack appearing in the bag, then drags
                // the source back onto its drone cell.
                Recounts.Add(new PendingTakeBack(landedId, sourceId, at, Time.unscaledTime));
            }
        };

    /// <summary>
    /// What follows once a split has landed: the offered stack is recounted.
    /// Null when the stack is not offered.
    /// </summary>
    private static Action<long>? RecountThen(long offeredId, Cell? offeredAt)
    {
        if (offeredAt is not Cell at)
        {
            return null;
        }

        // As with offers, the recount is gated on the landed stack and moves the offered one.
        return landedId => Recounts.Add(new PendingTakeBack(landedId, offeredId, at, Time.unscaledTime));
    }

    /// <summary>
    /// What follows once a join has landed: both stacks are recounted where
    /// they are offered.
    /// </summary>
    /// <param name="joinedId">The stack the drop was dragged onto.</param>
    /// <param name="joinedAt">Its cell on the drone; empty when it is not offered.</param>
    /// <param name="draggedId">The stack that was dropped.</param>
    /// <param name="draggedAt">Its cell on the drone; empty when it is not to be recounted.</param>
    private static Action<long> RecountBoth(
        long joinedId, Cell? joinedAt, long draggedId, Cell? draggedAt) =>
        landedId =>
        {
            if (joinedAt is Cell at)
            {
                // The target's recount waits on the stack the join produced.
                Recounts.Add(new PendingTakeBack(landedId, joinedId, at, Time.unscaledTime));
            }

            if (draggedAt is Cell there)
            {
                // The dragged stack's recount waits on the dragged stack itself rather than on the
                // landed one.
                Recounts.Add(new PendingTakeBack(draggedId, draggedId, there, Time.unscaledTime));
            }
        };

    // --------------------------------------------------------------- wire

    /// <summary>
    /// Offers a landed stack to the drone: dragged to the drone cell it was
    /// dropped at, or right-clicked in the bag when no cell was named.
    /// </summary>
    private static void Send(PendingOffer offer)
    {
        // The window identifies items by their stack id written as a string.
        string itemKey = offer.StackId.ToString();
        if (offer.Target.At is Cell cell)
        {
            // With a named cell, the stack is dragged from the bag onto that drone cell; without
            // one, it is right-clicked in the bag.
            SendDrag("bag", itemKey, cell);
        }
        else
        {
            Ac_TradeUI_ClickItem.SendAction(itemKey, "bag", true);
        }
    }

    /// <summary>
    /// Drags an offered stack from the drone back onto its own drone cell,
    /// which makes the window count it again.
    /// </summary>
    private static void Recount(PendingTakeBack recount, float now)
    {
        // The mark is set before the drag goes out, so when the drag reaches the drag hook,
        // IsOwnMove lets it through.
        _recountSent = (recount.OfferedId, now);
        SendDrag("drone", recount.OfferedId.ToString(), recount.OfferedAt);
    }

    private static void SendDrag(string fromGrid, string itemKey, Cell toDroneCell)
    {
        Ac_TradeUI_DragItem action = new()
        {
            ActionType = Il2CppType.Of<Ac_TradeUI_DragItem>(),
            FromGrid = fromGrid,
            ToGrid = "drone",
            ItemKey = itemKey,
            X = toDroneCell.X,
            Y = toDroneCell.Y,
        };
        // When no UI system exists, the action is dropped without notice.
        GameSingleton.Existing<ReduxUISystem>()?.SendAction(action);
    }

    /// <summary>
    /// Joins a split-off stack back into the stack it came from, and recounts
    /// that stack when it is offered.
    /// </summary>
    private static void Rejoin(PendingOffer offer, string? offeredJson)
    {
        ItemManager? items = SplitScene.LiveItems();
        // If either stack has gone, nothing is rejoined.
        if (items?.GetItemData(offer.SourceId) is not { } source)
        {
            return;
        }

        if (items.GetItemData(offer.StackId) is not { } split)
        {
            return;
        }

        // Both target cells are the source's bag cell, so the split part is joined back into the
        // source's position.
        Cell sourceCell = new(source.BagPos.x, source.BagPos.y);

        Cell? recountAt = TradeOffers.OfferedAt(offeredJson, offer.SourceId);
        Action<long>? recount = RecountThen(offer.SourceId, recountAt);
        SplitHooks.RunsOriginal(new SplitRequest(
            split.InstanceId, split.OwnerId, source.OwnerId, SplitKind.Join,
            sourceCell, sourceCell, false,
            recount));
    }

    // -------------------------------------------------------------- window

    /// <summary>
    /// The trade window's state, only while the window is active.
    /// </summary>
    private static State_Web_TradeUI? OpenTrade()
    {
        ReduxUISystem? system = GameSingleton.Existing<ReduxUISystem>();
        Il2CppSystem.Type screen = _tradeScreen ??= Il2CppType.Of<WebUI_TradeUI>();
        // When the screen is inactive, or its state is of another type, the result is null and
        // Tick treats the window as closed.
        if (system is null || !system.IsUIActive(screen))
        {
            return null;
        }

        return system.GetStateByUI(screen)?.TryCast<State_Web_TradeUI>();
    }

    /// <summary>Whether the stack is in the window's bag lists right now.</summary>
    private static bool IsInBag(State_Web_TradeUI trade, long stackId)
    {
        // The main bag list is checked first, then every tab's list.
        if (Holds(trade.ItemDataList, stackId))
        {
            return true;
        }

        if (trade.TabItems is null)
        {
            return false;
        }

        // The IL2CPP dictionary is walked with its own enumerator.
        Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.List<Data_Item>>.Enumerator tabs =
            trade.TabItems.GetEnumerator();
        while (tabs.MoveNext())
        {
            if (Holds(tabs.Current.Value, stackId))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Holds(Il2CppSystem.Collections.Generic.List<Data_Item>? items, long stackId)
    {
        if (items is null)
        {
            return false;
        }

        for (int i = 0; i < items.Count; i++)
        {
            // Null entries are skipped, and entries are matched on LogicId.
            if (items[i]?.LogicId == stackId)
            {
                return true;
            }
        }

        return false;
    }

    private static void Fail(Exception ex)
    {
        _failures++;
        // Failures after the third still count, but are not logged.
        if (_failures <= MaxLoggedFailures)
        {
            _log(
                $"splitting a stack in the trade window failed, the game does what it does (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }

    // ------------------------------------------------------------- state

    private static Action<string> _log = _ => { };

    /// <summary>
    /// The stacks to recount on the drone, in the order they are to be sent.
    /// </summary>
    private static readonly List<PendingTakeBack> Recounts = [];
}
