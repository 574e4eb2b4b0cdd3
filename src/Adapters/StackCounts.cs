/*
 * Helpers over a bag's stack counts. Expect asserts one stack's count, In snapshots every stack's
 * count by instance id, and Restore sets a count back through the game's own counter. Comparing a
 * snapshot from In taken before a change with one taken after shows which stacks grew or vanished.
 */
using GameCore.HotUpdate.Battle.Logic;

namespace Stacking.Adapters;

/// <summary>
/// How many units each stack in a bag holds, and how to check or set one.
/// </summary>
internal static class StackCounts
{
    /// <summary>
    /// Throws unless the stack holds exactly the expected count.
    /// </summary>
    public static void Expect(ItemData item, int expected)
    {
        if (item.ItemCount != expected)
            throw new InvalidOperationException($"the stack holds {item.ItemCount}, expected {expected}");
    }

    /// <summary>
    /// Every stack in a bag and the count it holds — for spotting who grew or who is missing.
    /// </summary>
    public static Dictionary<long, int> In(ItemManager items, long ownerId)
    {
        // Keyed by instance id. A null list gives an empty map, null entries are left out, and a
        // repeated id keeps the last count seen.
        var counts = new Dictionary<long, int>();
        var list = items.GetItemDataList(ownerId);
        for (var i = 0; list != null && i < list.Count; i++)
        {
            var item = list[i];
            if (item != null) counts[item.InstanceId] = item.ItemCount;
        }
        return counts;
    }

    /// <summary>
    /// Brings a stack back to a count through the game's own counter, which takes only a
    /// positive amount, so the difference is added or taken away.
    /// </summary>
    public static void Restore(ItemManager items, ItemData item, int count)
    {
        var held = item.ItemCount;
        // For example, holding 5 and restoring 3 calls DecreaseItemCount with 2, and holding 3 and
        // restoring 5 calls IncreaseItemCount with 2; equal counts call nothing.
        if (count > held) items.IncreaseItemCount(item, count - held);
        else if (count < held) items.DecreaseItemCount(item, held - count);
    }
}
