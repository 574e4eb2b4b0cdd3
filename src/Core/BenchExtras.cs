/*
 * Immutable totals of extra stacked units per item id and per tag; empty when neither map has
 * entries.
 */
using System.Collections.Generic;

namespace Stacking.Core;

public sealed record BenchExtras(IReadOnlyDictionary<int, int> ByItem, IReadOnlyDictionary<int, int> ByTag)
{
    public bool IsEmpty => ByItem.Count == 0 && ByTag.Count == 0;
}
