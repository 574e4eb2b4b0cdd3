/*
 * Carries out the unit part of a plan. Take goes through each UnitTake, and TakeAll pulls one unit
 * at a time through the takeOne delegate, checking with find that the unit's id now reads as on
 * the bench and following the rest of the stack under the id the station reports. When a stack is
 * down to one unit, that last unit is recorded as a whole pick instead. The first failure stops
 * everything, and PutBack returns the landed units through moveBack, checking again with find.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

/// <summary>
/// Takes the units a recipe cuts off stacks onto the bench, one unit at a time, and
/// sends them back when that fails.
///
/// <para>A stack of one moves whole and is recorded as a whole pick instead.</para>
/// </summary>
public static class CraftingUnits
{
    /// <summary>
    /// Move the taken units onto the bench; on the first failure, send back what
    /// already landed.
    /// </summary>
    public static UnitsTaken Take(
        Func<long, ItemLookup> find,
        IReadOnlyList<UnitTake> takes,
        long benchOwnerId,
        Func<long, long, StationReport> takeOne,
        Func<long, long, bool> moveBack)
    {
        var onBench = new List<BenchUnit>();
        var whole = new List<WholePick>();

        foreach (var take in takes)
        {
            var failure = TakeAll(find, take, benchOwnerId, takeOne, onBench, whole);
            if (failure != null)
            {
                // The put-back result holds only notes and bench units; the whole picks recorded
                // so far are not carried in it.
                return PutBack(find, benchOwnerId, onBench, moveBack, failure);
            }
        }

        return new UnitsTaken.Landed(onBench, whole);
    }

    /// <summary>
    /// Send back every unit still read as on the bench, and list the ones that could
    /// not be sent back or could not be read.
    /// </summary>
    public static UnitsTaken.PutBack PutBack(
        Func<long, ItemLookup> find,
        long benchOwnerId,
        IReadOnlyList<BenchUnit> onBench,
        Func<long, long, bool> moveBack,
        string why)
    {
        var notes = new List<string> { why };
        var notBack = new List<BenchUnit>();

        foreach (var unit in onBench)
        {
            switch (find(unit.UnitId))
            {
                // Units found anywhere other than the bench need nothing. Lookup results other
                // than Found and Unreadable are passed over without a note.
                case ItemLookup.Found { Item.OwnerId: var owner }
                    when owner == benchOwnerId:
                    if (!SentBack(find, benchOwnerId, unit, moveBack, notes))
                    {
                        notBack.Add(unit);
                    }
                    break;

                case ItemLookup.Unreadable unreadable:
                    notes.Add(
                        $"unit {unit.UnitId} could not be read ({unreadable.Why}), so it " +
                        $"may still be on the bench");
                    notBack.Add(unit);
                    break;
            }
        }

        return new UnitsTaken.PutBack(notes, notBack);
    }

    /// <summary>Send one unit back to its container, and check it left the bench.</summary>
    private static bool SentBack(
        Func<long, ItemLookup> find, long bench, BenchUnit unit,
        Func<long, long, bool> moveBack, List<string> notes)
    {
        if (!Try(() => moveBack(unit.UnitId, unit.FromOwnerId),
                $"moving unit {unit.UnitId} back to container {unit.FromOwnerId}", notes))
        {
            return false;
        }

        // A move that threw or returned false counts as not sent back, as does a unit that still
        // reads as on the bench or cannot be read.
        return find(unit.UnitId) is ItemLookup.Found { Item.OwnerId: var owner }
            && owner != bench;
    }

    /// <summary>
    /// Take one unit at a time off a stack onto the bench, following the rest of the
    /// stack under the id the station reports.  Returns why it stopped, or null when
    /// it was all taken.
    /// </summary>
    private static string? TakeAll(
        Func<long, ItemLookup> find, UnitTake take, long bench,
        Func<long, long, StationReport> takeOne,
        List<BenchUnit> onBench, List<WholePick> whole)
    {
        var stackId = take.StackId;

        for (var taken = 1; taken <= take.Units; taken++)
        {
            // Each round rereads the stack, so a stack that moved or vanished since planning stops
            // the take.
            if (Where(find, stackId) is not { } before
                || before.OwnerId != take.OwnerId)
            {
                return $"stack {stackId} is no longer in container {take.OwnerId}";
            }

            //
            // A stack of one moves whole, and needs no station.
            //
            if (before.Count <= 1)
            {
                whole.Add(new WholePick(stackId, take.OwnerId));

                // Example: taking 3 units from a stack of 2 cuts one unit, then finds the rest at
                // a count of 1 and moves it whole, failing with 2 of 3.
                return taken == take.Units
                    ? null
                    : $"stack {stackId} ran out after {taken} of {take.Units} units";
            }

            //
            // The taken unit counts as on the bench once its id reads as there; the
            // rest of the stack goes on under the id the station reports.
            //
            var notes = new List<string>();
            var report = Try(
                () => takeOne(stackId, take.OwnerId),
                $"taking one unit off stack {stackId}", notes);

            var now = Where(find, stackId);
            // The unit taken keeps the old stack id, which is why the old id is reread here and
            // recorded as the unit on the bench.
            var landed = now is { OwnerId: var owner } && owner == bench;

            if (landed)
            {
                // A landed unit is recorded even when the station report is bad, so PutBack can
                // still return it.
                onBench.Add(new BenchUnit(stackId, take.OwnerId));
            }

            if (landed
                && report is { Outcome: StationOutcome.OneUnitIn, RestId: { } restId })
            {
                stackId = restId;
                continue;
            }

            // An exception from takeOne is reported ahead of the general message.
            return notes.Count > 0
                ? notes[0]
                : $"one unit of stack {stackId} did not land on bench {bench} ({report?.Outcome})";
        }

        return null;
    }

    /// <summary>Read where an item is, or nothing.</summary>
    private static Placed? Where(Func<long, ItemLookup> find, long itemId)
    {
        return find(itemId) is ItemLookup.Found { Item: var item } ? item : null;
    }

    /// <summary>Make one call, or say why it could not be made.</summary>
    private static T? Try<T>(Func<T> call, string step, List<string> notes)
    {
        try
        {
            return call();
        }
        catch (Exception exception)
        {
            notes.Add($"{step} failed: {exception}");
            // Failures become notes instead of exceptions, so callers get the default value (false
            // for a bool) and stop.
            return default;
        }
    }
}
