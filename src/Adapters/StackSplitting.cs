/*
 * Wires the stack-splitting hooks at startup and then drives them from a per-frame tick. Apply
 * installs the hooks in order, and it builds the picker and executor only once the drop hook is in
 * place, so Tick does nothing in a session where splitting is off. Each tick drains queued picker
 * answers and split requests. Drop splits run with no chosen amount, and picker answers run with
 * their units. StackTicker, a Unity component, samples modifier keys, runs station moves and
 * rewrites stack limits, counting each kind of failure separately and logging only the first three
 * of each.
 */
using HarmonyLib;
using Stacking.Core;
using System;
using UnityEngine;
using Exception = System.Exception;

namespace Stacking.Adapters
{
    internal static class StackSplitting
    {
        /// <summary>
        /// Caps how many unrecognised picker messages are logged; later ones are still counted but
        /// stay silent.
        /// </summary>
        private const int MaxLoggedUnknownAnswers = 3;

        private static SplitPicker? _picker;
        private static SplitExecutor? _executor;
        private static DropWatch? _drops;
        private static int _unknownAnswers;
        /// <summary>
        /// Starts as a no-op so Answer can log even if Apply never ran; Apply replaces it with the
        /// caller's log.
        /// </summary>
        private static Action<string> _log = static _ => { };

        public static bool Apply(Harmony harmony, Action<string> log, Action<string> logFileOnly)
        {
            _log = log;
            // Everything else depends on catching drops; returning here leaves _picker and
            // _executor null, which keeps Tick idle.
            if (!SplitHooks.Apply(harmony, log))
            {
                log("stacks cannot be split this session: a drop could not be caught, so every drag moves the whole stack");
                return false;
            }
            // Whether the picker can be asked is passed on to the executor and the station drop
            // watch, so both fall back to Shift and Ctrl alone when it is false.
            var canAsk = PickerHooks.Apply(harmony, log);
            if (!canAsk)
            {
                log("Ctrl+Shift cannot ask how many this session; Shift and Ctrl still split");
            }
            RightClickSplit.Apply(harmony, log);
            ViewClickSplit.Apply(harmony, log);
            TradeSplit.Apply(harmony, log);
            WatchStationDrops(canAsk, log);
            _picker = new SplitPicker(log);
            _executor = new SplitExecutor(log, logFileOnly, _picker, SplitHooks.CanStartStacks, canAsk);
            log("stacks split when dropped or right-clicked with Shift (half), Ctrl (one) or Ctrl+Shift (choose)");
            return true;
        }

        public static void Tick(float now)
        {
            // Both stay null until Apply succeeds, so ticks before then, or after a failed Apply,
            // are ignored.
            if (_picker is null || _executor is null) return;

            // Closing the backpack drops any open picker and pending right-click state before the
            // right-click expiry runs.
            if (SplitHooks.TakeBackpackClosed())
            {
                _picker.Close();
                RightClickSplit.Closed();
            }
            RightClickSplit.Expire();
            RightClickSplit.Watch();

            while (PickerHooks.TryTakeAnswer(out var answer)) Answer(answer, now);
            _picker.Tick(now);
            _drops?.Tick(now);
            TradeSplit.Tick(now);

            while (SplitHooks.TryTakeRequest(out var request))
            {
                // Drop and right-click requests pass null units; only a picker answer supplies an
                // amount.
                if (request is not null) _executor.Run(request, null, now);
            }
        }

        private static void WatchStationDrops(bool canHearPage, Action<string> log)
        {
            if (!canHearPage)
            {
                log("a drag with Shift or Ctrl onto a stack does not split in the station views this session");
                return;
            }
            _drops = new DropWatch(log);
            log("a drag with Shift or Ctrl onto a matching stack also splits in the station views");
        }

        private static void Answer(PickerAnswer answer, float now)
        {
            switch (answer)
            {
                case PickerAnswer.Split sized:
                    // Answered returns null for a token it does not hold, so an answer for a
                    // closed or unknown picker runs nothing.
                    var taken = _picker?.Answered(sized.Token);
                    if (taken is not null) _executor?.Run(taken, sized.Units, now);
                    break;
                case PickerAnswer.Cancel cancel:
                    _picker?.Cancelled(cancel.Token);
                    break;
                case PickerAnswer.Shown shown:
                    _picker?.Shown(shown.Token, now);
                    break;
                case PickerAnswer.Gone gone:
                    _picker?.Gone(gone.Token);
                    break;
                case PickerAnswer.Ready:
                    _picker?.Reloaded();
                    break;
                case PickerAnswer.Onto onto:
                    DropWatch.DroppedOnto(onto);
                    break;
                case PickerAnswer.DropsMissing:
                    _drops?.Missing();
                    break;
                case PickerAnswer.Unknown unknown:
                    _unknownAnswers++;
                    if (_unknownAnswers <= MaxLoggedUnknownAnswers)
                    {
                        _log($"the split picker sent something unexpected (logged {_unknownAnswers} of {MaxLoggedUnknownAnswers}): {unknown.Text}");
                    }
                    break;
            }
        }
    }

    public sealed class StackTicker : MonoBehaviour
    {
        /// <summary>
        /// Used only in the failure message, where it restates SweepMilliseconds in seconds, so the
        /// two must change together.
        /// </summary>
        private const float SweepSeconds = 5f;
        private const long SweepMilliseconds = 5000;
        private const int MaxLoggedFailures = 3;

        internal static LimitWriter? Writer;
        internal static StationMover? Mover;
        internal static Action<string> Log = static _ => { };
        /// <summary>
        /// Starts at zero, so the first Update with a writer sweeps at once.
        /// </summary>
        private long _nextSweepAtMs;
        private int _failures;
        private int _moveFailures;
        private int _keyFailures;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Constructed from a native pointer, as Il2CppInterop requires for components injected
        /// into the IL2CPP runtime.
        /// </summary>
        public StackTicker(nint pointer) : base(pointer) { }

        private void Update()
        {
            // Keys are sampled first each frame, and each step catches its own failures so one
            // failing step does not stop the others.
            SampleKeys();
            MoveIntoStations();

            var writer = Writer;
            if (writer is null) return;
            // A sweep still in progress is continued every frame with no wait; the interval
            // applies only between finished sweeps.
            var continuing = writer.IsWriting;
            if (!continuing)
            {
                if (_clock.ElapsedMilliseconds < _nextSweepAtMs) return;
                // The next sweep time is set before the attempt, so a failed sweep is retried
                // after the full interval, e.g. a failure at 12000 ms next sweeps at 17000 ms.
                _nextSweepAtMs = _clock.ElapsedMilliseconds + SweepMilliseconds;
            }
            try
            {
                if (continuing) writer.Continue(); else writer.Sweep();
            }
            catch (Exception error)
            {
                _failures++;
                if (_failures <= MaxLoggedFailures)
                {
                    Log($"writing stack limits failed, tried again in {SweepSeconds:0}s (logged {_failures} of {MaxLoggedFailures}): {error}");
                }
            }
        }

        private void SampleKeys()
        {
            try { SplitKeys.Sample(); }
            catch (Exception error)
            {
                _keyFailures++;
                if (_keyFailures <= MaxLoggedFailures)
                {
                    Log($"reading the modifier keys failed (logged {_keyFailures} of {MaxLoggedFailures}): {error}");
                }
            }
        }

        private void MoveIntoStations()
        {
            try { Mover?.Run(); }
            catch (Exception error)
            {
                _moveFailures++;
                if (_moveFailures <= MaxLoggedFailures)
                {
                    Log($"a move into a station failed (logged {_moveFailures} of {MaxLoggedFailures}): {error}");
                }
            }
        }
    }
}
