/*
 * Classifies what one Add call did to a bag by comparing id-to-count snapshots taken before and
 * after it. Judge returns Started only for the clean case, and otherwise returns an Undo with the
 * stacks that appeared and the earlier counts of stacks that grew. NewStacksOf and UnitsTooMany
 * answer narrower questions about the same pair. All of these are pure functions with no shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stacking.Core;

/// <summary>What one Add call left behind, named from how much was put in.</summary>
public abstract record AddResult
{
    /// <summary>
    /// A private constructor keeps Started and Undo as the only subtypes, so a switch over the two
    /// covers every result.
    /// </summary>
    private AddResult() { }

    /// <summary>
    /// Every unit went into one new stack of its own: the move started it.
    /// </summary>
    public sealed record Started(long StackId) : AddResult;

    /// <summary>
    /// The units did not end up as one new stack of exactly what was added: the stacks that
    /// appeared, and the stacks already there that grew, with their counts from before.
    /// </summary>
    public sealed record Undo(
        IReadOnlyList<long> NewStacks,
        IReadOnlyDictionary<long, int> Grown) : AddResult
    {
        /// <summary>
        /// Stacks that shrank or vanished never appear in an Undo, so this can be true even when
        /// counts changed.
        /// </summary>
        public bool DidNothing => NewStacks.Count == 0 && Grown.Count == 0;
    }
}

/// <summary>
/// What one Add call left behind: which stacks appeared in the bag and which of the ones that
/// were there grew, from comparing the snapshot taken before with the one taken after. Each
/// snapshot maps a stack's id to its count.
/// </summary>
public static class AddedUnits
{
    /// <summary>
    /// Judges one pair of snapshots. <paramref name="units"/> is what was put in.
    /// </summary>
    public static AddResult Judge(
        IReadOnlyDictionary<long, int> before,
        IReadOnlyDictionary<long, int> after,
        int units)
    {
        // Sorting by id makes the order deterministic.
        var newStacks = after.Keys
            .Where(id => !before.ContainsKey(id))
            .OrderBy(id => id)
            .ToList();
        // Keeps each grown stack's count from before, not after, so it can be put back.
        var grown = before
            .Where(stack => after.TryGetValue(stack.Key, out var count) && count > stack.Value)
            .ToDictionary(stack => stack.Key, stack => stack.Value);

        // Example: before {1:5}, after {1:5, 7:3}, units 3 gives Started(7); with units 4 it gives
        // Undo([7], {}); with after {1:6, 7:2} and units 3 it gives Undo([7], {1:5}).
        if (newStacks.Count == 1 && grown.Count == 0 && after[newStacks[0]] == units)
        {
            return new AddResult.Started(newStacks[0]);
        }
        return new AddResult.Undo(newStacks, grown);
    }

    /// <summary>Stacks that appeared between the two snapshots holding exactly the added units.</summary>
    public static IReadOnlyList<long> NewStacksOf(
        IReadOnlyDictionary<long, int> before,
        IReadOnlyDictionary<long, int> after,
        int units)
    {
        // A new stack of any other size is skipped, and several matching stacks can be returned.
        return after
            .Where(stack => !before.ContainsKey(stack.Key) && stack.Value == units)
            .Select(stack => stack.Key)
            .OrderBy(id => id)
            .ToList();
    }

    /// <summary>
    /// Units found after that were not there before: what stacks already there grew by, plus
    /// everything in stacks that appeared.
    /// </summary>
    public static int UnitsTooMany(
        IReadOnlyDictionary<long, int> before,
        IReadOnlyDictionary<long, int> after)
    {
        // Example: before {1:5, 2:4}, after {1:7, 2:1, 9:3} gives 2 + 0 + 3 = 5; a shrunken stack
        // counts 0, and a vanished one is not counted.
        return after.Sum(stack =>
            before.TryGetValue(stack.Key, out var count) ? Math.Max(0, stack.Value - count) : stack.Value);
    }
}
