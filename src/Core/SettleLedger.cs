/*
 * Sums each recipe's ingredient need per config id, then settles bench stacks against it one item
 * at a time. ExtraUnits drains this shared need, so later stacks of the same config get less once
 * the need is met.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

public sealed class SettleLedger
{
    private readonly Dictionary<int, int> _needByItem;
    private readonly HashSet<long> _benchItemIds;
    private readonly HashSet<long> _settledItemIds = new();

    private SettleLedger(Dictionary<int, int> needByItem, HashSet<long> benchItemIds)
    {
        _needByItem = needByItem;
        _benchItemIds = benchItemIds;
    }

    public static SettleLedger Open(
        IEnumerable<IReadOnlyDictionary<int, int>> needPerRecipe, IEnumerable<long> benchItemIds)
    {
        var needByItem = new Dictionary<int, int>();
        foreach (var need in needPerRecipe)
            foreach (var (itemId, count) in need)
                needByItem[itemId] = needByItem.GetValueOrDefault(itemId) + count;
        return new(needByItem, new HashSet<long>(benchItemIds));
    }

    public int ExtraUnits(long itemId, int configId, int count, ItemUse use)
    {
        // Items off the bench or already settled add nothing, and Add marks this item as settled.
        if (!_benchItemIds.Contains(itemId) || !_settledItemIds.Add(itemId)) return 0;

        var need = _needByItem.GetValueOrDefault(configId);
        if (need <= 0) return 0;

        var counted = CookingCounts.CountedUnits(count, use);
        _needByItem[configId] = Math.Max(0, need - counted);
        // With a need of 3 and a stack of 5, the need drops to 0 and 2 extra units are returned.
        return CookingCounts.CountsEveryUnit(use) ? Math.Min(counted, need) - 1 : 0;
    }
}
