/*
 * Counts the units beyond the first that stacked ingredients on a bench contribute, totalled both
 * per config id and per sub-category.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

public static class CookingCounts
{
    private const int ElectricalAppliances = 4;

    public static BenchExtras Extras(IEnumerable<BenchStack> bench)
    {
        var byItem = new Dictionary<int, int>();
        var byTag = new Dictionary<int, int>();
        foreach (var stack in bench)
        {
            // A stack of 5 that counts every unit retains 4; a count of 0 or 1 retains nothing and
            // is skipped.
            var retained = CountsEveryUnit(stack.Use) ? Math.Max(1, stack.Count) - 1 : 0;
            if (retained <= 0) continue;
            byItem[stack.ConfigId] = byItem.GetValueOrDefault(stack.ConfigId) + retained;
            byTag[stack.SubCategory] = byTag.GetValueOrDefault(stack.SubCategory) + retained;
        }
        return new(byItem, byTag);
    }

    /// <summary>
    /// Only items with a stack limit above 1 that are outside the ElectricalAppliances category
    /// count each unit.
    /// </summary>
    public static bool CountsEveryUnit(ItemUse use) =>
        use.StackLimit > 1 && use.Category is not ElectricalAppliances;

    internal static int CountedUnits(int count, ItemUse use) =>
        use.StackLimit > 1 ? Math.Max(1, count) : 1;
}
