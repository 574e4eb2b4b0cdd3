/*
 * Carries out a stack split against the live item manager. Run re-reads the source stack, asks
 * SplitScene.Plan what to do, and sends each plan down one path. Refusals and paths this build
 * cannot take become toasts. A Choose plan opens the picker, while NewStack and JoinStack plans
 * must first pass IsAllowed before StartStack or JoinStack change any counts. StartStack relies on
 * AddNewStack, which reads the target bag's counts and the ground around TryAdd, then lets Judge
 * and DroppedOnGround decide which stack, if any, the split goes on with. Any failure after the
 * game may have moved units goes through Undo, which shows an error, runs a take-back and logs
 * whether it held.
 */
using System;
using System.Collections.Generic;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Carries out a split plan against the live game. It asks for an amount, starts a new
/// stack or tops up an existing one. When the game's calls fail, it undoes what it can.
/// </summary>
internal sealed class SplitExecutor
{
    private readonly Action<string> _log;
    /// <summary>
    /// Carries the success records and right-click refusals, while _log carries every failure and
    /// oddity.
    /// </summary>
    private readonly Action<string> _logFileOnly;
    private readonly SplitPicker _picker;
    /// <summary>
    /// Only the NewStack cases in Run read this, and JoinStack plans have no such flag.
    /// </summary>
    private readonly bool _canStartStacks;
    private readonly bool _canAsk;

    /// <param name="canStartStacks">False when the build has no safe path for starting a new
    /// stack, so that a split that would need one says so instead of changing nothing.</param>
    /// <param name="canAsk">False when the build has no safe way to ask, so that a split
    /// that would need a question says so instead of changing nothing either.</param>
    public SplitExecutor(Action<string> log, Action<string> logFileOnly, SplitPicker picker,
        bool canStartStacks, bool canAsk)
    {
        _log = log;
        _logFileOnly = logFileOnly;
        _picker = picker;
        _canStartStacks = canStartStacks;
        _canAsk = canAsk;
    }

    /// <param name="chosenUnits">Set when the person was already asked, and must carry out
    /// that answer instead of being asked again; null unless that happened.</param>
    public void Run(SplitRequest request, int? chosenUnits, float now)
    {
        // Re-find the live stack here rather than trusting whatever pointer the dialog
        // captured. The plan computed below is for the stack as it stands now.
        ItemManager? items = SplitScene.LiveItems();
        ItemData? source = items?.GetItemData(request.ItemId);
        if (items == null || source == null)
        {
            _log("the stack was gone before it could be split, so nothing moved");
            return;
        }

        // The plan is built from the stack as just re-read, together with any amount already
        // chosen, so an answer given earlier is checked against the current count.
        SplitPlan plan = SplitScene.Plan(items, source, request, chosenUnits, _log);
        switch (plan)
        {
            case SplitPlan.Vanilla:
                _log("the stack changed before the split, so nothing moved");
                break;
            // Every refusal is toasted, but only a right-click refusal is also logged, with the
            // stack's count and config id.
            case SplitPlan.Refused refused:
                if (request.IsRightClick)
                {
                    _logFileOnly($"a right-click split of {source.ItemCount} (item {source.ItemConfigId}) moved nothing: {Splitting.Explain(refused.Reason)}");
                }
                _picker.Toast(Splitting.Explain(refused.Reason), ToastKind.Info);
                break;
            // Each guarded case has to come before the unguarded case of the same type; otherwise
            // the unguarded case would catch every Choose or NewStack plan and the guard would
            // never run.
            case SplitPlan.Choose choose when _canAsk:
                // The bag rules are checked only on paths that ask or move units, so refusals and
                // toasts never raise the game's own category hint.
                if (IsAllowed(request, source.ItemConfigId)) _picker.Ask(request, choose.Max, choose.Suggested, now);
                break;
            case SplitPlan.Choose:
                _picker.Toast(Texts.NoPicker, ToastKind.Info);
                break;
            case SplitPlan.NewStack newStack when _canStartStacks:
                if (IsAllowed(request, source.ItemConfigId)) StartStack(items, source, request, newStack);
                break;
            case SplitPlan.NewStack:
                _picker.Toast(Texts.NoNewStacks, ToastKind.Info);
                break;
            case SplitPlan.JoinStack joinStack:
                if (IsAllowed(request, source.ItemConfigId)) JoinStack(items, source, request, joinStack);
                break;
            // A plan kind added later with no case here throws rather than silently moving
            // nothing.
            default:
                throw new InvalidOperationException("every split plan needs carrying out: " + plan);
        }
    }

    /// <summary>
    /// Whether a split may move an item from its source bag into its target bag. This is
    /// checked again now that the amount is chosen. A move within one bag is always allowed.
    /// Otherwise the game's own locks and category rules apply. A refusal that has a phrase
    /// of its own is shown to the player.
    /// </summary>
    private bool IsAllowed(SplitRequest request, int configId)
    {
        long source = request.SrcOwnerId;
        long target = request.DstOwnerId;
        // A move within one bag returns before any lock, category or basket lookup.
        if (source == target) return true;
        // These two refusals return false with no toast from here.
        if (ItemManager.IsBagLockedBlocked(source, target, false)
            || ItemManager.IsBagCategoryBlocked(target, configId, false))
        {
            return false;
        }
        // A rejected category also brings up the game's own hint.
        if (ItemManager.IsBagCategoryRejected(target, configId))
        {
            ItemManager.NotifyBagCategoryHint();
            return false;
        }
        // The phrase for a move the player may not make; null where the move is allowed.
        Phrase? refusal = ItemManager.IsNeighborBasketForbidden(target, configId)
            ? Texts.NotForThisBasket
            : VehicleConfig.IsBoxOwner(target)
                ? Texts.TakeOutOnly
                : (Phrase?)null;
        if (refusal is { } phrase)
        {
            _picker.Toast(phrase, ToastKind.Info);
        }
        return refusal == null;
    }

    /// <summary>Moves some units into a stack of their own at an empty spot.</summary>
    private void StartStack(ItemManager items, ItemData source, SplitRequest request, SplitPlan.NewStack plan)
    {
        // Read before the add so that both the count check and the undo can use the original
        // amount.
        int countBefore = source.ItemCount;
        // Copy what the new stack needs from the source before the add that makes it.
        StackCopy copy = StackCopy.Of(source);
        ItemData? created = AddNewStack(items, copy, request.DstOwnerId, plan);
        // A null result means there is no stack to go on with. The bags are still refreshed
        // because units may have moved or been taken back inside AddNewStack.
        if (created == null)
        {
            items.SyncBothBags(request.SrcOwnerId, request.DstOwnerId);
            return;
        }

        try
        {
            copy.CopyFreshnessTo(created);
            // The source loses its units only after the new stack exists and carries the copied
            // freshness.
            items.DecreaseItemCount(source, plan.Units);
            // For example, taking 3 from a stack of 10 must leave 7. Anything thrown from here on
            // reaches the undo, which restores the source count and removes the created stack.
            StackCounts.Expect(source, countBefore - plan.Units);
        }
        catch (Exception ex)
        {
            Undo("starting a new stack", ex, () =>
            {
                StackCounts.Restore(items, source, countBefore);
                GroundDrops.RemoveStack(items, created.InstanceId);
            });
            items.SyncBothBags(request.SrcOwnerId, request.DstOwnerId);
            return;
        }

        // Where the game actually left the stack is checked. A stack placed elsewhere is
        // logged and the player is told.
        Vector2Int atBag = created.BagPos;
        // Explain yields a phrase only when LandingOf reports a landing other than the planned
        // owner and cell, so a stack that landed as planned produces no toast.
        if (Splitting.Explain(Splitting.LandingOf(created.OwnerId, new Cell(atBag.x, atBag.y), request.DstOwnerId, plan.At)) is { } failure)
        {
            _log($"the new stack of {plan.Units} did not fit where it was dropped and the game put it elsewhere (owner {created.OwnerId}, cell {created.BagPos})");
            _picker.Toast(failure, ToastKind.Info);
        }
        // Refresh both bags so the stack shows where it landed.
        items.SyncBothBags(request.SrcOwnerId, request.DstOwnerId);
        _logFileOnly($"split {plan.Units} of {countBefore} (item {source.ItemConfigId}) into a new stack at {plan.At.X},{plan.At.Y}");
        // Hand the new stack on only where it landed in the target bag.
        if (created.OwnerId == request.DstOwnerId)
        {
            request.OnLanded?.Invoke(created.InstanceId);
        }
    }

    /// <summary>
    /// Adds a new stack through the game's own add. The target bag's counts are read around
    /// it, so the outcome is judged by what the bag holds rather than by what the add
    /// returned.
    /// </summary>
    private ItemData? AddNewStack(ItemManager items, StackCopy copy, long ownerId, SplitPlan.NewStack plan)
    {
        // The counts are the only thing the judgement has to measure what happened with,
        // so a read it cannot make is a miss, before anything has moved, and not something
        // to guess through.
        IReadOnlyDictionary<long, int> before;
        try
        {
            // Reads the target bag's per-stack counts, keyed by instance id, before anything
            // moves.
            before = StackCounts.In(items, ownerId);
        }
        catch (Exception ex)
        {
            _picker.Toast(Texts.Failed, ToastKind.Error);
            _log($"reading container {ownerId} before a split failed, so nothing moved: {ex}");
            return null;
        }

        // What lies on the ground before the add. This covers the case where the units were
        // dropped there and the add then threw.
        IReadOnlyDictionary<long, int>? groundBefore = ReadGround("before");

        (ItemData? returned, Exception? thrown) = TryAdd(items, copy, ownerId, plan);
        // A stack the add put somewhere other than the target bag is taken as it is.
        // Otherwise the outcome is judged by the bag's counts.
        if (thrown == null && returned != null && returned.OwnerId != ownerId)
        {
            return returned;
        }
        try
        {
            // The second read is taken after TryAdd, whether it returned or threw. A throw from
            // Judge or its take-back also lands in the catch below.
            return Judge(items, before, StackCounts.In(items, ownerId), plan.Units, returned, thrown, groundBefore);
        }
        catch (Exception ex)
        {
            // The add already happened, so a failed read or take back is a bag count the
            // player should check, as with the undos below, and not a clean failure.
            _picker.Toast(Texts.Failed, ToastKind.Error);
            _log($"container {ownerId} could not be read or put right after {plan.Units} units were added to it; check this bag's counts. The add: {thrown?.ToString() ?? "returned"}. Then: {ex}");
            return null;
        }
    }

    /// <summary>Runs the game's add and hands back either the stack it returned or what it threw.</summary>
    private static (ItemData? Item, Exception? Thrown) TryAdd(ItemManager items, StackCopy copy, long ownerId, SplitPlan.NewStack plan)
    {
        try
        {
            // TryAdd never throws itself; the caller decides what a throw means by reading the
            // bag.
            return (copy.AddNewStack(items, ownerId, plan.At, plan.Units), null);
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// What the game's add did. This is judged by what the bag holds around it, not by what
    /// the add returned or threw.
    /// </summary>
    private ItemData? Judge(ItemManager items, IReadOnlyDictionary<long, int> before, IReadOnlyDictionary<long, int> after, int units, ItemData? returned, Exception? thrown, IReadOnlyDictionary<long, int>? groundBefore)
    {
        // The two count maps are compared against the number of units that should have been added,
        // and the result says whether exactly one new stack holds them or what to take back.
        switch (AddedUnits.Judge(before, after, units))
        {
            case AddResult.Started started:
                // One new stack holds exactly what was added, whatever the add returned
                // or threw.
                if (thrown != null || returned?.InstanceId != started.StackId)
                {
                    _log($"the game's add of {units} units did not hand back the stack it made, but one new stack holds them, so the split goes on: {(thrown != null ? thrown.ToString() : "it returned another item or none")}");
                }
                // A stack that the counts show but that cannot be read throws into AddNewStack's
                // catch, which logs it as a bag to check.
                return items.GetItemData(started.StackId)
                    ?? throw new InvalidOperationException($"the new stack {started.StackId} could not be read");

            // The order of these cases matters. A clean no-op must match before the thrown no-op,
            // and both must match before the general Undo; otherwise a no-op would be sent to the
            // ground search or to TakeBackAdd.
            case AddResult.Undo { DidNothing: true } when thrown == null:
                // Nothing moved and there is nothing to undo.
                _log("the game made no new stack, so nothing moved");
                return null;

            case AddResult.Undo { DidNothing: true }:
                // The add threw without putting any unit in the bag. The units may have
                // been dropped on the ground instead.
                return DroppedOnGround(items, groundBefore, units, thrown!);

            // Here the bag did change, but not as a single new stack of the planned size.
            case AddResult.Undo undo:
                // The units did not end up in one new stack. What the add put in is taken
                // back by how each stack's count moved.
                Undo("starting a new stack", thrown ?? new InvalidOperationException($"the add put {units} units in no single new stack"),
                    () => TakeBackAdd(items, undo));
                return null;

            default:
                throw new InvalidOperationException("every add needs judging: " + units);
        }
    }

    /// <summary>
    /// Runs after an add that threw and put nothing in the bag. It looks for the units on
    /// the ground by comparing what lies there now with what lay there before. When there
    /// is exactly one such stack, the split goes on with it.
    /// </summary>
    private ItemData? DroppedOnGround(ItemManager items, IReadOnlyDictionary<long, int>? groundBefore, int units, Exception thrown)
    {
        // Without a reading from before the add, a reading from after would have nothing to
        // compare against, so it is skipped.
        IReadOnlyDictionary<long, int>? groundAfter = groundBefore == null ? null : ReadGround("after");
        IReadOnlyList<long>? dropped = groundBefore == null || groundAfter == null
            ? null
            : AddedUnits.NewStacksOf(groundBefore, groundAfter, units);
        // Only a single new ground stack of exactly this size counts as found. For example, two
        // new stacks of 4 would be ambiguous and fall through to the error below.
        if (dropped != null && dropped.Count == 1)
        {
            _log($"the game's add of {units} units dropped them on the ground and then threw, so the split goes on with that stack: {thrown}");
            return items.GetItemData(dropped[0])
                ?? throw new InvalidOperationException($"the stack of {units} dropped on the ground ({dropped[0]}) could not be read");
        }

        // The log spells out each case: the ground could not be read, no units went in, or the
        // units cannot be traced to one stack.
        string whereabouts = dropped == null
            ? "the ground could not be read, so whether the units were dropped there is unknown; check the ground near the player"
            : dropped.Count == 0
                ? "no unit went in, so nothing moved"
                : $"{dropped.Count} new stacks of {units} lie on the ground, so which is the split's is unknown; check the ground near the player";
        _picker.Toast(Texts.Failed, ToastKind.Error);
        _log($"starting a new stack failed and {whereabouts}: {thrown}");
        return null;
    }

    /// <summary>What lies on the ground, or null where it could not be read.</summary>
    private IReadOnlyDictionary<long, int>? ReadGround(string when)
    {
        try
        {
            return GroundDrops.Counts();
        }
        catch (Exception ex)
        {
            // A failed read is logged and becomes null, so the split itself is never stopped by
            // the ground.
            _log($"reading the ground {when} a split failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Takes back what an add put in. Units that joined stacks already there come off by
    /// count, and stacks made of the units are removed.
    /// </summary>
    private static void TakeBackAdd(ItemManager items, AddResult.Undo undo)
    {
        // Each pair holds a stack that already existed and its count from before the add, and every
        // stack is checked after its count is reset.
        foreach ((long id, int countBefore) in undo.Grown)
        {
            ItemData grown = items.GetItemData(id) ?? throw new InvalidOperationException($"stack {id} the add topped up is gone");
            StackCounts.Restore(items, grown, countBefore);
            StackCounts.Expect(grown, countBefore);
        }
        foreach (long newStack in undo.NewStacks)
        {
            // Stacks that did not exist before the add are removed outright. Any throw in this
            // method escapes to Undo's catch.
            items.ForceRemoveItem(newStack);
        }
    }

    private void JoinStack(ItemManager items, ItemData source, SplitRequest request, SplitPlan.JoinStack plan)
    {
        ItemData? target = items.GetItemData(plan.StackId);
        if (target == null)
        {
            _log("the stack to top up was gone, so nothing moved");
            return;
        }

        // Saved now because, when the whole stack moves, the source item is removed before the
        // success log.
        int itemConfigId = source.ItemConfigId;
        // For example, moving 5 from a stack of 5 removes the source stack instead of decreasing
        // it to zero.
        bool emptiesIt = plan.Units >= source.ItemCount;
        int sourceBefore = source.ItemCount;
        int targetBefore = target.ItemCount;
        try
        {
            // The target is topped up first, so a throw at any later step can still be undone by
            // restoring both counts to the values read above.
            items.IncreaseItemCount(target, plan.Units);
            StackCounts.Expect(target, targetBefore + plan.Units);
            if (emptiesIt)
            {
                items.ForceRemoveItem(request.ItemId);
            }
            else
            {
                items.DecreaseItemCount(source, plan.Units);
                StackCounts.Expect(source, sourceBefore - plan.Units);
            }
        }
        catch (Exception ex)
        {
            Undo("topping up a stack", ex, () =>
            {
                // Where the source stack is already gone, nothing is put back.
                if (items.GetItemData(request.ItemId) == null) return;
                StackCounts.Restore(items, target, targetBefore);
                StackCounts.Restore(items, source, sourceBefore);
            });
            // Even where the undo failed, both bags are refreshed so they show what they hold.
            items.SyncBothBags(request.SrcOwnerId, request.DstOwnerId);
            return;
        }
        items.SyncBothBags(request.SrcOwnerId, request.DstOwnerId);
        _logFileOnly($"moved {plan.Units} of {sourceBefore} (item {itemConfigId}) onto a stack of {targetBefore}");
        // Hand on the stack the units landed on.
        request.OnLanded?.Invoke(plan.StackId);
    }

    private void Undo(string what, Exception cause, Action undo)
    {
        // The error toast is shown before the take-back runs, so the player sees it whether or not
        // the undo holds.
        _picker.Toast(Texts.Failed, ToastKind.Error);
        // A failed take-back is caught and logged here, so it never escapes to the caller of Run.
        try
        {
            undo();
            _log($"{what} failed and was undone, nothing moved: {cause}");
        }
        catch (Exception undoFailure)
        {
            _log($"{what} failed and could not be undone; check this bag's counts. First failure: {cause}. Undoing: {undoFailure}");
        }
    }
}
