/*
 * Turns a right-click with a split key into a stack split. `Watch` runs each frame and notices the
 * click. With one bag open, `Probe` counts a probe in `_probes`, queues the split kind in `Asked`,
 * and sends the drop-key action. `NoteDropKey` and `SplitInsteadOfDrop` then turn the game's
 * reaction into a reply through `Answer`. With two bags open, a timestamped `_click` is claimed by
 * `SplitInsteadOfTransfer`. `Expire` and `Closed` clear state that no reply will come for.
 */
using System.Diagnostics;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Splits a right-clicked stack: a right-click with a split key held splits
/// the stack instead of letting the game drop it (one bag open) or send it to
/// the other bag (two bags open).
///
/// With one bag open the game's drop key is asked by sending its action; the
/// reply decides whether the drop that follows is the game's own or a split.
/// With two bags open the right-click is remembered for a short while and taken
/// by the quick transfer it causes.
/// </summary>
internal static class RightClickSplit
{
    /// <summary>How long a right-click keeps the split it asked for.</summary>
    private const long ClickExpiryMs = 500;

    /// <summary>How many failures are logged; later ones are not.</summary>
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// A monotonic millisecond clock used for click age and probe timing.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Guards `_probes` and `Asked` together. Every change to `_probes` is followed by `Forget`,
    /// which keeps `Asked` in step with it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Split kinds in the order their probes were sent. A Split reply takes the oldest.
    /// </summary>
    private static readonly Queue<SplitKind> Asked = new();

    private static Action<string> _log = static _ => { };
    private static DropKeyProbes _probes = DropKeyProbes.None;
    /// <summary>
    /// Not under `Gate`. It is only touched by `Watch`, `Closed` and `TakeClick`.
    /// </summary>
    private static (SplitKind Kind, long AtMs)? _click;
    private static bool _canProbe;
    private static int _failures;

    /// <summary>
    /// Patches the drop key's reply and the drop action together, and the
    /// quick transfer on its own; each failure is logged and leaves the
    /// right-click doing what the game does.
    /// </summary>
    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        // `&&` short-circuits, so the drop-action patch is tried only after the drop-key patch
        // succeeds. `Watch` probes only when both are in place.
        _canProbe = Hooks.TryPatch(
                harmony,
                typeof(RightClickSplit),
                "noticing the drop key",
                () => AccessTools.Method(
                    typeof(Reducer_Web_BackpackUI),
                    nameof(Reducer_Web_BackpackUI.RA_DropKey)),
                log,
                prefix: nameof(NoteDropKey))
            && Hooks.TryPatch(
                harmony,
                typeof(RightClickSplit),
                "dropping an item from the bag",
                () => AccessTools.Method(
                    typeof(Reducer_Web_BackpackUI),
                    nameof(Reducer_Web_BackpackUI.RA_DropItem)),
                log,
                prefix: nameof(SplitInsteadOfDrop));

        var isTransferReady = Hooks.TryPatch(
            harmony,
            typeof(RightClickSplit),
            "sending an item to the other bag",
            () => AccessTools.Method(
                typeof(Reducer_Web_BackpackUI),
                nameof(Reducer_Web_BackpackUI.RA_QuickTransferItem)),
            log,
            prefix: nameof(SplitInsteadOfTransfer));
        if (!_canProbe)
        {
            log("a right-click with Shift or Ctrl does not split with one bag open this session");
        }

        if (!isTransferReady)
        {
            log("a right-click with Shift or Ctrl does not split with two bags open this session");
        }
    }

    /// <summary>Reads the mouse and the keys once a frame.</summary>
    public static void Watch()
    {
        // Button 1 is the right mouse button. Only the frame it goes down counts.
        if (!Input.GetMouseButtonDown(1))
        {
            return;
        }

        try
        {
            var kind = SplitKeys.Current();
            if (kind == SplitKind.None)
            {
                return;
            }

            if (BackpackScreen.Open() is not { } screen)
            {
                return;
            }

            // `IsHighlightKeyHeld` being null counts as not held. With the highlight key held, a
            // two-bag right-click is left entirely to the game.
            if (!screen.IsDualBag)
            {
                if (_canProbe)
                {
                    Probe(kind);
                }
            }
            else if (screen.IsHighlightKeyHeld?.Value != true)
            {
                // This overwrites any unclaimed earlier click, so only the latest one counts.
                _click = (kind, AtMs: Clock.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            Fail("noticing a right-click", ex);
        }
    }

    /// <summary>Lets probes that went unanswered expire.</summary>
    public static void Expire()
    {
        lock (Gate)
        {
            // Skips the work when no probe is owed and no kind is queued.
            if (!_probes.IsOwed && Asked.Count == 0)
            {
                return;
            }

            _probes = _probes.Expired(Time.frameCount, Clock.ElapsedMilliseconds);
            Forget();
        }
    }

    /// <summary>The screen went away: nothing asked before still counts.</summary>
    public static void Closed()
    {
        lock (Gate)
        {
            _probes = _probes.Closed();
            Forget();
        }

        // Cleared outside the lock, like every other use of `_click`.
        _click = null;
    }

    /// <summary>Asks the game for the drop key by sending its action, and remembers the kind of split asked for.</summary>
    private static void Probe(SplitKind kind)
    {
        lock (Gate)
        {
            // Counted before the action is sent, so the probe is already counted whenever the
            // reply comes.
            _probes = _probes.Probed(Time.frameCount, Clock.ElapsedMilliseconds);
            Asked.Enqueue(kind);
        }

        Ac_BackpackUI_DropKey.SendAction(false);
    }

    /// <summary>The game handled the drop key: notes it on the probes.</summary>
    private static void NoteDropKey()
    {
        lock (Gate)
        {
            _probes = _probes.KeySeen();
            Forget();
        }
    }

    /// <summary>
    /// Lets the game drop the item, splits it instead, or swallows the drop,
    /// as the drop key's reply says.
    /// </summary>
    private static bool SplitInsteadOfDrop(
        Ac_BackpackUI_DropItem? ac,
        State_Web_BackpackUI state,
        ref State_Web_BackpackUI __result)
    {
        // Drop lets the game's drop run. Split with a queued kind splits the item and then
        // swallows the drop, whatever `SplitOff` returns. Split with no queued kind, and Swallow,
        // return the state unchanged and skip the drop.
        var (reply, askedKind) = Answer();
        switch (reply)
        {
            case DropKeyReply.Drop:
                return true;
            case DropKeyReply.Split when askedKind is { } kind:
                SplitOff(ac?.ItemId, kind);
                goto case DropKeyReply.Swallow;
            case DropKeyReply.Split:
            case DropKeyReply.Swallow:
                __result = state;
                return false;
            default:
                // Reached only by a `DropKeyReply` value that no case above names.
                throw new InvalidOperationException(
                    "every answer to a drop key needs handling: " + reply);
        }
    }

    /// <summary>
    /// Reads whether the bag is open, then takes the probes' reply and, for a
    /// split, the kind of split that was asked for.
    /// </summary>
    private static (DropKeyReply Reply, SplitKind? AskedKind) Answer()
    {
        bool isScreenOpen;
        try
        {
            // The bag is read outside the lock, so no game call runs while `Gate` is held. If the
            // read fails, the bag counts as closed.
            isScreenOpen = BackpackScreen.Open() is not null;
        }
        catch (Exception ex)
        {
            Fail("reading whether the bag is open", ex);
            isScreenOpen = false;
        }

        lock (Gate)
        {
            var (probes, reply) = _probes.Replied(isScreenOpen);
            // A kind is taken only on a Split reply. Example: with kinds A then B queued, a Split
            // takes A, and `Forget` then trims B if no probe still owes it.
            SplitKind? kind = reply == DropKeyReply.Split && Asked.Count > 0 ? Asked.Dequeue() : null;
            _probes = probes;
            Forget();
            return (reply, kind);
        }
    }

    /// <summary>Drops asked kinds the probes no longer owe a reply for.</summary>
    private static void Forget()
    {
        // Trims from the front, so the oldest kinds go first. Example: 3 queued with 1 outstanding
        // leaves only the newest.
        while (Asked.Count > _probes.Outstanding)
        {
            Asked.Dequeue();
        }
    }

    /// <summary>
    /// A fresh click leads to a split attempt, and the transfer is skipped only when `SplitOff`
    /// says the game's action should not run. With no click, or an expired one, the transfer goes
    /// ahead as the game does it.
    /// </summary>
    private static bool SplitInsteadOfTransfer(
        Ac_BackpackUI_QuickTransferItem? ac,
        State_Web_BackpackUI state,
        ref State_Web_BackpackUI __result)
    {
        if (TakeClick() is { } kind && !SplitOff(ac?.ItemId, kind))
        {
            __result = state;
            return false;
        }

        return true;
    }

    private static SplitKind? TakeClick()
    {
        if (_click is not { } click)
        {
            return null;
        }

        // Cleared whether fresh or stale, so one click affects at most one transfer.
        _click = null;
        // Example: a click at 1000 ms with a transfer at 1400 ms gives 400 ≤ 500, so the kind
        // counts. At 1600 ms it gives 600, so null.
        return Clock.ElapsedMilliseconds - click.AtMs <= ClickExpiryMs ? click.Kind : null;
    }

    /// <summary>
    /// Splits the item as asked; true when the game's own action should still
    /// run.
    /// </summary>
    private static bool SplitOff(long? itemId, SplitKind kind)
    {
        try
        {
            // With no id or no live item, the game's action runs.
            if (itemId is not { } id || SplitScene.LiveItems()?.GetItemData(id) is not { } item)
            {
                return true;
            }

            // Source and target owner are the same, so the split stays in the same bag. The cell
            // is the item's bag position.
            var cell = new Cell(item.BagPos.x, item.BagPos.y);
            return SplitHooks.RunsOriginal(new SplitRequest(
                ItemId: item.InstanceId,
                SrcOwnerId: item.OwnerId,
                DstOwnerId: item.OwnerId,
                kind,
                cell, null, IsRightClick: true));
        }
        catch (Exception ex)
        {
            Fail("splitting a right-clicked stack", ex);
            return true;
        }
    }

    private static void Fail(string what, Exception ex)
    {
        // Every failure is counted, but only the first three are logged.
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            _log($"{what} failed, the click does what the game does (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
