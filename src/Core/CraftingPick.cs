/*
 * Turns a recipe's needs into a plan of moves. Candidates gathers the wanted stacks holder by
 * holder, largest first. Plan walks that list once for each needed kind: it first takes whole
 * uncut stacks that fit within what is still needed, then cuts units off cut stacks for the rest.
 * The two result lists are shared across all kinds, and the first kind that stays short ends the
 * plan with nothing picked. NeedsUnits, KeptOnBench and Picks read the result afterwards to decide
 * whether cutting is involved and in what order items are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stacking.Core;

/// <summary>
/// Picks which items to move into the machines, for a recipe.
///
/// <para>A machine crafts whole drops, so a drop small enough to fit goes in whole,
/// without being cut.  Whatever whole stacks cannot cover is taken in units off the
/// cut stacks.</para>
/// </summary>
public static class CraftingPick
{
    /// <summary>
    /// Plan the recipe's ingredients.  What whole stacks cannot cover is taken in
    /// units off the cut stacks.  When there are too few units for that, the
    /// machines do not run, and the plan says so.
    /// </summary>
    public static PickPlan Plan(
        IReadOnlyDictionary<int, int> needs, IReadOnlyList<PickCandidate> candidates)
    {
        var whole = new List<WholePick>();
        var units = new List<UnitTake>();

        // Kinds are planned in the dictionary's enumeration order. Each kind looks only at
        // candidates with its own config id, so no stack is counted for two kinds.
        foreach (var (configId, count) in needs)
        {
            // Example: a need of 10 with whole stacks of 6 and 5 and a cut stack of 8 takes the 6
            // whole. The 5 is skipped because 5 is more than the 4 left, and 4 units come off the
            // cut stack, leaving 0.
            var left = TakeWhole(configId, count, candidates, whole);
            if (TakeUnits(configId, left, candidates, units) > 0)
            {
                // Whatever was collected for earlier kinds is dropped here, so a short plan
                // carries no picks.
                return new PickPlan.Short();
            }
        }

        return new PickPlan.Filled(whole, units);
    }

    /// <summary>
    /// Whole stacks that still fit in what is needed, in candidate order.  Returns
    /// the units it could not take.
    /// </summary>
    private static int TakeWhole(
        int configId, int needed,
        IReadOnlyList<PickCandidate> candidates, List<WholePick> picks)
    {
        var left = needed;
        foreach (var item in candidates)
        {
            if (left <= 0) break;
            // A stack larger than what is left is skipped rather than cut, so later, smaller
            // stacks of the kind may still fit. The order of the candidates decides which stacks
            // are chosen.
            if (item.ConfigId != configId || item.IsCut || UnitsOf(item) > left)
            {
                continue;
            }

            picks.Add(new WholePick(item.ItemId, item.OwnerId));
            left -= UnitsOf(item);
        }

        return left;
    }

    /// <summary>
    /// Units off the cut stacks of the item.  Returns the units it could not find.
    /// </summary>
    private static int TakeUnits(
        int configId, int needed,
        IReadOnlyList<PickCandidate> candidates, List<UnitTake> takes)
    {
        var left = needed;
        foreach (var item in candidates)
        {
            if (left <= 0) break;
            if (item.ConfigId != configId || !item.IsCut)
            {
                continue;
            }

            // A cut stack gives at most what is still needed, so the last one touched may give
            // only part of its units.
            var taken = Math.Min(UnitsOf(item), left);
            takes.Add(new UnitTake(item.ItemId, item.OwnerId, taken));
            left -= taken;
        }

        return left;
    }

    /// <summary>
    /// Every stack a recipe could use: the held stacks of a wanted item, holder by
    /// holder, largest first within each.
    /// </summary>
    public static List<PickCandidate> Candidates(
        List<List<PickCandidate>> held, IReadOnlyDictionary<int, int> needs)
    {
        var candidates = new List<PickCandidate>();
        foreach (var stacks in held)
        {
            candidates.AddRange(
                from candidate in stacks
                where needs.ContainsKey(candidate.ConfigId)
                orderby candidate.Count descending
                select candidate);
        }

        return candidates;
    }

    /// <summary>
    /// Whether cut units are involved: with nothing picked, whether there is any cut
    /// at all; otherwise whether a picked item is one of the cuts.
    /// </summary>
    public static bool NeedsUnits(
        IReadOnlyList<long>? picked, IReadOnlyList<PickCandidate> candidates)
    {
        var cuts = new HashSet<long>(
            from candidate in candidates
            where candidate.IsCut
            select candidate.ItemId);
        if (cuts.Count == 0) return false;

        // A null list means nothing was picked yet, so any cut counts. An empty list instead
        // reaches the loop and returns false.
        if (picked == null) return true;

        for (var i = 0; i < picked.Count; i++)
        {
            if (cuts.Contains(picked[i])) return true;
        }

        return false;
    }

    /// <summary>
    /// The whole stacks picked from <paramref name="bench"/>, by item id.  Empty when
    /// none were.
    /// </summary>
    public static HashSet<long> KeptOnBench(IEnumerable<WholePick> whole, long bench)
    {
        return [.. from pick in whole where pick.OwnerId == bench select pick.ItemId];
    }

    /// <summary>The picks, in placing order: the units on the bench first, then the whole stacks.</summary>
    public static List<(long ItemId, long OwnerId)> Picks(
        IReadOnlyList<BenchUnit> onBench, IEnumerable<WholePick> whole)
    {
        return [.. onBench.Select(unit => (unit.UnitId, unit.FromOwnerId)).Concat(
            whole.Select(pick => (pick.ItemId, pick.OwnerId)))];
    }

    /// <summary>The units in a stack, never fewer than one.</summary>
    private static int UnitsOf(PickCandidate item) => Math.Max(item.Count, 1);
}
