/*
 * Moves units of one stack between a holder and a station through an IStationStore, as a guarded
 * run of reads and writes. Each public method builds a Steps object for one item and runs its move
 * inside Guarded. Steps keeps the notes and a flag that is set before each write. Write marks the
 * flag and Ask turns exceptions into notes and fallbacks, while Find throws Blind on an unreadable
 * item, which unwinds to Guarded. New stacks come from AddStack and AddJudged, which read the
 * container before and after so that only the stack really made is kept. Every path ends in Done,
 * which wraps the outcome and the notes gathered so far.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

/// The two moves of a stack at a station as a run of small steps. One move puts one unit in.
/// The other sends the rest back out. Where a step fails partway through, what got done is
/// reported rather than lost.
///
/// Every read inside a step is guarded. A read that fails is noted and answered with a fallback,
/// and the steps carry on (<see cref="Steps.Ask"/>). An item that cannot be read at all stops
/// the steps (<see cref="Blind"/>).
public static class StationMoves
{
    /// Puts one unit of the stack <paramref name="itemId"/> into the station
    /// <paramref name="toOwnerId"/>. The stack sits at holder <paramref name="fromOwnerId"/>.
    /// The stack is cut to one unit, and the game's move (<paramref name="replay"/>) takes that
    /// unit in. What is left then starts a new stack where the stack was. A stack of one, or one
    /// that is not at that holder, is left to the game.
    public static StationReport TakeOne(IStationStore store, long itemId, long fromOwnerId,
        long toOwnerId, Action replay)
    {
        // A fresh Steps for each call means the notes and the written flag start empty for every
        // move.
        Steps steps = new(store, itemId);
        // The lambda uses the same steps instance, so a Blind caught by Guarded is reported with
        // that run's notes and flag.
        return steps.Guarded(() => steps.TakeOne(fromOwnerId, toOwnerId, replay));
    }

    /// Handles the stack <paramref name="itemId"/> in the station
    /// <paramref name="stationOwnerId"/>. One unit stays in the station, and the rest goes back
    /// as a new stack to <paramref name="toOwnerId"/>, in a free cell near
    /// <paramref name="near"/>. If that cannot be done, the stack is moved back whole. A holder
    /// that is itself a station is refused.
    public static StationReport SendBack(IStationStore store, long itemId, long stationOwnerId,
        long toOwnerId, Cell near)
    {
        Steps steps = new(store, itemId);
        return steps.Guarded(() => steps.SendBack(stationOwnerId, toOwnerId, near));
    }

    /// An item could not be read. Going on from there would act on a stack whose state is
    /// unknown. So the steps stop, and what they have done is reported.
    private sealed class Blind : Exception
    {
        public Blind(string what) : base(what) { }
    }

    /// One run of steps on one stack. Every write goes through here. That way the steps know
    /// whether anything has been written yet.
    private sealed class Steps
    {
        private readonly IStationStore _store;
        private readonly long _itemId;
        /// <summary>
        /// Tells Guarded whether a stop left the stack partly changed.
        /// </summary>
        private bool _hasWritten;
        /// <summary>
        /// Gathers every failed read or write and every anomaly across all the steps, and each
        /// report carries them.
        /// </summary>
        private readonly List<string> _notes = new();

        public Steps(IStationStore store, long itemId)
        {
            _store = store;
            _itemId = itemId;
        }

        /// Runs the steps and stops at the first <see cref="Blind"/> one. What was already
        /// written is not undone.
        public StationReport Guarded(Func<StationReport> steps)
        {
            try { return steps(); }
            catch (Blind blind)
            {
                _notes.Add($"{blind.Message}, so the steps stopped there and changed nothing more");
                // A Blind from the first Find, before any write, gives StoppedUnchanged. A Blind
                // after the stack was cut gives WriteFailed.
                return Done(_hasWritten ? StationOutcome.WriteFailed : StationOutcome.StoppedUnchanged);
            }
        }

        /// One unit in: the stack is cut to one unit, and the game moves that unit. The rest then
        /// starts a stack where the stack was.
        public StationReport TakeOne(long fromOwnerId, long toOwnerId, Action replay)
        {
            // Gone (null), a count of one, or a stack at any other holder all go to the game. Find
            // may throw Blind here, before anything is written.
            if (Find(_itemId) is not { Count: > 1 } before || before.OwnerId != fromOwnerId)
                return Done(StationOutcome.LeftToVanilla);

            // The target is checked again here, not trusted from when the move was queued. A
            // read that fails counts as no station.
            if (!this.Ask("checking the target is still a station", () => _store.IsStation(toOwnerId),
                    fallback: false))
                return Done(StationOutcome.LeftToVanilla);

            // The write's result is ignored. The state is judged by reading it back in IsIn.
            Write("cutting the stack to one unit", () => _store.SetCount(_itemId, 1));
            // Example: a stack of 5 that does not read as 1 at the holder gets its count set back
            // to 5 by Recover.
            if (!IsIn(fromOwnerId, count: 1))
                return Recover(before, StationOutcome.NothingMoved);

            // If the game did not move the unit in, the count is put back.
            Write("the game's move of one unit into the station", replay);
            // The item still being at the holder means the replay did not move it, so Recover
            // restores the cut count.
            if (IsIn(fromOwnerId))
                return Recover(before, StationOutcome.NothingMoved);

            // What is left becomes a new stack where the stack was.
            if (AddStack(fromOwnerId, before.At, before.Count - 1) is { } left)
                return Done(Find(left) is { } now && now.OwnerId == fromOwnerId
                    ? StationOutcome.Split : StationOutcome.LeftDetached, left);

            // The rest could not be put down as a stack, so the unit comes back out of the station.
            Write("moving the unit back out of the station",
                () => _store.MoveTo(_itemId, fromOwnerId, before.At));
            // If the move back worked, Recover sets the count back to the original. If the unit
            // stayed in the station, Recover adds the other count - 1 units as a new stack at the
            // holder instead.
            return Recover(before, StationOutcome.MoveUndone);
        }

        /// One unit stays in the station, and the rest goes back as a new stack. If the station
        /// stack cannot be cut to one unit, the new stack is taken back, and the stack is moved
        /// out whole.
        public StationReport SendBack(long stationOwnerId, long toOwnerId, Cell near)
        {
            // This has the same precondition as TakeOne, but the stack must be at the station.
            if (Find(_itemId) is not { Count: > 1 } before || before.OwnerId != stationOwnerId)
                return Done(StationOutcome.LeftToVanilla);

            // A holder that is itself a station does not take the rest.
            if (this.Ask("checking where the stack goes back to", () => _store.IsStation(toOwnerId),
                    fallback: false))
            {
                // The whole stack stays put and nothing has been written.
                _notes.Add($"a stack of {before.Count} stays in station {stationOwnerId}: it came from another station ({toOwnerId}), so there is nowhere to send it");
                return Done(StationOutcome.LeftInStation);
            }

            // Reaching here means the target was not reported as a station, or the check failed
            // and fell back to false. With no free cell found, or a failed search, near is used.
            Cell cell = this.Ask<Cell?>("finding a free cell", () => _store.FreeCell(toOwnerId, _itemId, near), null) ?? near;

            // Example: a station stack of 6 puts 5 units at the target first. Null means no new
            // stack is known, so the code skips to moving the stack whole.
            if (AddStack(toOwnerId, cell, before.Count - 1) is { } resting)
            {
                // The cut comes only after the rest exists elsewhere, so for a moment units are
                // counted twice rather than lost.
                Write("leaving one unit in the station", () => _store.SetCount(_itemId, 1));
                // The count is read back rather than taken from the write.
                if (Find(_itemId)?.Count == 1)
                    return Done(StationOutcome.SentBack);
                // If TakeBack restores the station stack, control falls through to moving it
                // whole. If it fails, nothing more is tried.
                if (!TakeBack(resting, before))
                    return Done(StationOutcome.WriteFailed);
            }

            // Reached when no stack was added, or after a successful TakeBack.
            Write("moving the stack back whole",
                () => _store.MoveTo(_itemId, toOwnerId, cell));

            // The outcome is read back, so a move that failed still reports LeftInStation.
            return Done(IsIn(stationOwnerId) ? StationOutcome.LeftInStation : StationOutcome.MovedWhole);
        }

        /// Puts a step's work back as far as it can, before reporting. First the stack's count
        /// is put back where it was cut. Any units still missing are then added as a new stack
        /// at the stack's holder. If they cannot be added, they are noted as lost.
        private StationReport Recover(Placed before, StationOutcome outcome)
        {
            Placed? now = Find(_itemId);
            // The count is restored only while the item is at its original holder. An item that
            // has moved or is gone is left as it is.
            if (now is { } found && found.OwnerId == before.OwnerId && found.Count != before.Count)
            {
                Write("putting the stack's count back", () => _store.SetCount(_itemId, before.Count));
                // The stack is read again, so that lost counts what actually took.
                now = Find(_itemId);
            }
            // A gone item counts as holding one unit. Example: before 5, now 1 gives 4 lost. Now 5
            // gives 0.
            int lost = before.Count - (now?.Count ?? 1);
            if (lost <= 0)
                return Done(outcome);
            // Looks for a free cell near the stack's old position, or falls back to that position.
            Cell at = this.Ask<Cell?>("finding a free cell",
                () => _store.FreeCell(before.OwnerId, _itemId, before.At), null) ?? before.At;
            // The units are back, but as a separate stack, so the result is LeftDetached rather
            // than outcome.
            if (AddStack(before.OwnerId, at, lost) is not null)
                return Done(StationOutcome.LeftDetached);
            _notes.Add($"{lost} of {before.Count} units could not be put back in container {before.OwnerId}, and are lost");
            return Done(StationOutcome.WriteFailed);
        }

        /// Adds <paramref name="units"/> units of the item to one container as one stack. It
        /// then copies the moved stack's freshness onto the new stack.
        private long? AddStack(long ownerId, Cell at, int units)
        {
            long? added = AddJudged(ownerId, at, units);
            if (added is { } holding)
                Write("copying the moved stack's freshness onto the new stack",
                    () => _store.CopyFreshness(holding));
            // A failed freshness copy is only noted and does not change the returned id.
            return added;
        }

        /// Adds the units and finds the new stack by reading the container before and after.
        /// Returns the stack that holds the units, or <c>null</c> when no such stack is known.
        /// An add that did not start one stack is undone.
        private long? AddJudged(long ownerId, Cell at, int units)
        {
            // Without a read from before, the new stack cannot be told apart, so the add is refused.
            IReadOnlyDictionary<long, int>? before = this.Ask("reading the container before adding",
                () => _store.CountsIn(ownerId), fallback: null);
            // Nothing has been written at this point, so refusing costs nothing.
            if (before is null)
                return null;
            // The ground read is needed only if the add throws, so a null here is allowed.
            IReadOnlyDictionary<long, int>? groundBefore = this.Ask("reading the ground before adding", _store.CountsOnGround,
                fallback: null);
            // This stays null when AddStack throws.
            long? returned = null;
            // Write returns false only when the call threw.
            bool threw = !Write("adding the units as a stack",
                () => returned = _store.AddStack(ownerId, at, units));
            // Unlike the before read, this one is required. Since the add already set the written
            // flag, the Blind ends as WriteFailed.
            IReadOnlyDictionary<long, int> after = this.Ask("reading the container after adding",
                () => _store.CountsIn(ownerId), fallback: null)
                ?? throw new Blind($"container {ownerId} could not be read after {units} units were added to it, so whether they are there is unknown");
            // A stack the adder named that is not in the container is a stray, and is taken away.
            long? named = returned is { } r && !after.ContainsKey(r) ? TakeAwayStray(r, ownerId, units) : null;
            // Judge compares the two readings against the expected units. It gives either Started,
            // with the one new stack holding them, or Undo, listing new and grown stacks.
            switch (AddedUnits.Judge(before, after, units))
            {
                case AddResult.Started { StackId: var id }:
                    // The container reading wins over the id the adder returned.
                    if (returned != id)
                        _notes.Add($"the add of {units} units did not say it made stack {id}, which holds them, so that stack is kept");
                    return id;
                case AddResult.Undo undo when undo.DidNothing:
                    // Nothing landed in the container. If the add threw, the units may lie on
                    // the ground.
                    return named ?? (threw ? TakeAwayDropped(ownerId, units, groundBefore) : null);
                case AddResult.Undo undo:
                    PutRight(ownerId, units, before, undo);
                    // named is non-null only for a stray stack that holds the units and could not
                    // be removed, so that stack stands as the result.
                    return named;
                default:
                    // This is not a Blind, so neither Ask nor Guarded catches it, and it leaves
                    // the public method.
                    throw new InvalidOperationException($"every add needs judging: {ownerId}");
            }
        }

        /// Takes away the units of an add that threw and dropped them on the ground. This
        /// happens only where exactly one new stack of that size appeared there. Several such
        /// stacks leave it unknown which one is the add's.
        private long? TakeAwayDropped(long ownerId, int units, IReadOnlyDictionary<long, int>? groundBefore)
        {
            IReadOnlyDictionary<long, int>? groundAfter = this.Ask("reading the ground after adding", _store.CountsOnGround,
                fallback: null);
            // Without both ground readings, no dropped stack can be identified. It is treated as
            // nothing dropped, and a note asks for a manual check.
            if (groundBefore is null || groundAfter is null)
            {
                _notes.Add($"the add of {units} units to container {ownerId} threw and the ground could not be read, so it is taken as having dropped nothing; check the ground near the player for a stack of {units}");
                // default here is null.
                return default;
            }
            // Only stacks that are new since the earlier reading and hold exactly units count.
            IReadOnlyList<long> dropped = AddedUnits.NewStacksOf(groundBefore, groundAfter, units);
            // One match is removed. With several, removing the wrong one could delete unrelated
            // units, so the steps stop.
            return dropped.Count switch
            {
                0 => default,
                1 => TakeAwayStray(dropped[0], ownerId, units),
                _ => throw new Blind($"the add of {units} units to container {ownerId} threw and {dropped.Count} new stacks of {units} lie on the ground, so which one is the add's is unknown"),
            };
        }

        /// Takes away a stack that an add made outside its container. The stack must hold
        /// exactly the units the add was asked for. Otherwise it is left alone and noted.
        /// Returns the stack if it could not be taken away.
        private long? TakeAwayStray(long strayId, long ownerId, int units)
        {
            // A stray that is already gone needs nothing.
            if (Find(strayId) is not { } stray)
                return default;
            // A different size means the stack may not be the add's, so it is kept.
            if (stray.Count != units)
            {
                _notes.Add($"the add of {units} units meant for container {ownerId} named stack {strayId} in container {stray.OwnerId}, which holds {stray.Count}; it is left alone");
                return default;
            }
            Write("taking away a stack the add made outside the container", () => _store.Remove(strayId));
            // The stray is read back rather than trusting Remove.
            if (Find(strayId) is not { } still)
                return default;
            // The id goes back so the caller treats this stack as holding the units.
            _notes.Add($"a stack of {still.Count} the add made in container {still.OwnerId}, meant for {ownerId}, could not be taken away, so the units stay there");
            return strayId;
        }

        /// Undoes an add that did not start one stack. Each stack that grew goes back to its
        /// earlier count, and each new stack is taken away. The container is then read once
        /// more, to note any units that are still too many.
        private void PutRight(long ownerId, int units, IReadOnlyDictionary<long, int> before, AddResult.Undo undo)
        {
            _notes.Add($"the add of {units} units to container {ownerId} did not start one stack of them ({undo.NewStacks.Count} new stacks, {undo.Grown.Count} stacks already there grew), so it is undone");
            // Each stack that grew is set back to its count from before the add.
            foreach ((long stackId, int countBefore) in undo.Grown)
                Write($"taking the units back off stack {stackId}",
                    () => _store.SetCount(stackId, countBefore));
            foreach (long stackId in undo.NewStacks)
                Write($"taking away new stack {stackId}", () => _store.Remove(stackId));

            // The container is read again to measure what the undo left.
            if (this.Ask("reading the container after undoing the add", () => _store.CountsIn(ownerId), fallback: null)
                    is not { } after)
            {
                _notes.Add($"container {ownerId} could not be read after the add was undone, so it may keep up to {units} units too many");
                return;
            }
            // UnitsTooMany compares the two readings. Only a positive surplus is noted.
            if (AddedUnits.UnitsTooMany(before, after) is > 0 and var tooMany)
                _notes.Add($"container {ownerId} keeps {tooMany} units too many");
        }

        /// Takes back the stack that was sent out, and puts the station stack's count back.
        /// Returns whether the station stack again holds all its units.
        private bool TakeBack(long sent, Placed before)
        {
            // Remove by id, not by count: a count could hit whatever else is there at that count.
            Write("taking back the stack sent out", () => _store.Remove(sent));

            // Both checks read the store again rather than trust the writes.
            if (Find(sent) is { } lingering)
            {
                // The sent stack and the station stack both still exist, so the units sit in two
                // places.
                _notes.Add($"{lingering.Count} units were sent back out of the station but stayed in it too, so they are counted twice");
                return false;
            }
            // The count is written only when it differs. A gone station stack skips this and fails
            // the check below.
            if (Find(_itemId) is { } station && station.Count != before.Count)
                Write("putting the station stack's count back",
                    () => _store.SetCount(_itemId, before.Count));
            // The count is read back instead of trusting the write.
            if (Find(_itemId)?.Count == before.Count)
                return true;
            _notes.Add($"the stack in the station no longer holds its {before.Count} units");
            return false;
        }

        /// Whether the item is in the given holder, and, if a count is given, at exactly that
        /// size.
        private bool IsIn(long ownerId, int? count = null)
            => Find(_itemId) is { } now && now.OwnerId == ownerId && (!count.HasValue || now.Count == count.Value);

        /// The item as it reads now, or <c>null</c> if it is not in the game at all. An item that
        /// cannot be read stops the steps.
        private Placed? Find(long itemId) => _store.Find(itemId) switch
        {
            ItemLookup.Found f => f.Item,
            ItemLookup.Gone => null,
            ItemLookup.Unreadable u => throw new Blind($"item {itemId} could not be read ({u.Why})"),
            var other => throw new InvalidOperationException($"every item lookup needs handling: {other}"),
        };

        /// Performs a write and returns whether it ran without throwing.
        private bool Write(string step, Action call)
            => Write(step, () => { call(); return true; }, fallback: false);

        private T Write<T>(string step, Func<T> call, T fallback)
        {
            // The flag is set before the call, so a write that throws still counts as written.
            _hasWritten = true;
            // Writes share Ask's handling, so a failed write is noted and returns fallback.
            return this.Ask(step, call, fallback);
        }

        /// Performs a read. On a failure the failure is noted, and the fallback is returned
        /// instead of stopping the work. A <see cref="Blind"/> passes through to the caller.
        private T Ask<T>(string step, Func<T> call, T fallback)
        {
            try { return call(); }
            catch (Exception ex) when (ex is not Blind)
            {
                // The note holds the full exception text, stack trace included.
                _notes.Add($"{step} failed: {ex}");
                return fallback;
            }
        }

        /// <summary>
        /// Each report receives the notes gathered up to that point in the run.
        /// </summary>
        private StationReport Done(StationOutcome outcome, long? restId = null) => new(outcome, _notes, restId);
    }
}
