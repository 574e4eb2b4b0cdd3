/*
 * Tells whether the game's item and recipe tables changed. It compares a stamp of sums and counts
 * with the last one, and checks that a few canary records still have their written byte size. The
 * canaries are a fixed, evenly spread sample of the raised ids. Phrase pairs English and Chinese
 * text and picks one by language.
 */
using System.Collections.Generic;
using System.Linq;

namespace Stacking.Core;

/// <summary>
/// The item and recipe tables as read at one time: a sum and a count for each.
/// </summary>
public readonly record struct TableStamp(long Items, int ItemCount, long Recipes, int RecipeCount);

/// <summary>
/// The byte size of one canary record, as it was written and as it reads now.
/// </summary>
public readonly record struct Canary(int Written, int Now);

/// <summary>
/// Tells whether the game's tables changed since they were last stamped. It uses the stamp
/// and a few canary records.
/// </summary>
public static class TableWatch
{
    /// How many canary records are watched.
    public const int CanaryCount = 8;

    /// <summary>
    /// True when there was a last stamp and it equals the new one, and when every canary still
    /// reads the size it was written at.
    /// </summary>
    public static bool IsUnchanged(TableStamp? last, TableStamp now, IReadOnlyList<Canary> canaries)
    {
        // A null last stamp never equals now, so a first check always reports a change.
        if (last != now)
            return false;
        // With no canaries, only the stamp decides.
        for (int i = 0; i < canaries.Count; i++)
            if (canaries[i].Written != canaries[i].Now)
                return false;
        return true;
    }

    /// <summary>
    /// The canary ids for a set of raised ids. When there are <see cref="CanaryCount"/> ids or
    /// fewer, all of them are used, sorted. When there are more, <see cref="CanaryCount"/> ids
    /// are taken at even steps through the sorted set, lowest and highest included. The result
    /// depends only on the set.
    /// </summary>
    public static IReadOnlyList<int> PickCanaries(IEnumerable<int> raisedIds)
    {
        // The ids are sorted, so the pick does not depend on input order.
        List<int> ids = raisedIds.OrderBy(id => id).ToList();
        if (ids.Count <= CanaryCount)
            return ids;
        // Integer division spreads the indices. Example: 15 ids give indices 0, 2, 4, 6, 8, 10, 12
        // and 14.
        return Enumerable.Range(0, CanaryCount)
            .Select(i => ids[i * (ids.Count - 1) / (CanaryCount - 1)])
            .ToList();
    }
}

/// <summary>
/// An English string and a Chinese string, picked by language.
/// </summary>
public readonly record struct Phrase(string En, string Zh)
{
    public string Pick(bool isChinese) => isChinese ? Zh : En;
}
