/*
 * Reads a container's grid as columns, rows and blocked cells for the packer. The grid size comes
 * from the item manager, and is refused when either side is zero or less, or when a drawn backpack
 * grid has a different size. For food, the blocked cells are the container's polluted cells that
 * lie inside the grid. For anything else, the blocked set is empty. Every refusal returns null and
 * explains itself in why.
 */
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// A bag's grid size and the cells an item may not be placed on.
internal readonly record struct BagLayout(int Columns, int Rows, IReadOnlyCollection<Cell> Blocked);

/// Reads a bag's grid in a form the packer can search.
internal static class BagCells
{
    /// The bag's layout, or null with the reason in <paramref name="why"/>.
    public static BagLayout? Read(ItemManager items, long ownerId, int configId, out string why)
    {
        // The layout first, then the drawn grid it must agree with, and then the mold.
        var layout = items.GetOwnerBagSize(ownerId);
        // A 0x4 or -1x3 size counts as no grid at all.
        if (layout.x <= 0 || layout.y <= 0)
        {
            why = $"container {ownerId} has no grid ({layout.x}x{layout.y})";
            return null;
        }

        var drawn = BackpackScreen.DrawnGrid(ownerId);
        // With no grid drawn the check is skipped, and the item manager's size is taken as it is.
        if (drawn is { } g && (g.Cols != layout.x || g.Rows != layout.y))
        {
            why = $"container {ownerId} is laid out {layout.x}x{layout.y} but drawn {g.Cols}x{g.Rows}";
            return null;
        }

        // Mold assigns why on every path, so the reason passed back is always the one from the
        // step that refused.
        var mold = Mold(ownerId, configId, layout.x, layout.y, out why);
        return mold is null ? null : new BagLayout(layout.x, layout.y, mold);
    }

    /// The cells a row's food ruins, or why the answer is unknown. Every item but food is
    /// given the empty set.
    private static IReadOnlyCollection<Cell>? Mold(long ownerId, int configId, int columns, int rows, out string why)
    {
        why = "";
        // Non-food items are never blocked by mold.
        if (!FoodPollutionManager.IsFoodItem(configId))
        {
            return Array.Empty<Cell>();
        }

        var world = GameSingleton.Existing<BattleLogicWorld>();
        if (world?._FoodPollutionManager is not { } pollution)
        {
            why = $"the mold in container {ownerId} is unknown: the game's mold manager is missing";
            return null;
        }

        var polluted = pollution.GetPollutedCells(ownerId);
        // A null set from the manager is read as a container with no mold.
        if (polluted is null)
        {
            return Array.Empty<Cell>();
        }

        // TryCast gives null when the returned object is not that Il2Cpp set type, which is then
        // reported as unreadable.
        var pollutedCells = polluted.TryCast<Il2CppSystem.Collections.Generic.HashSet<Vector2Int>>();
        if (pollutedCells is null)
        {
            why = $"the mold in container {ownerId} is unknown: the game returned it in a form this version cannot read";
            return null;
        }

        var moldy = new List<Cell>();
        // The grid is scanned rather than the set, so polluted cells outside the grid are dropped.
        // On a 3x2 grid a set holding (1,0) and (5,5) yields only (1,0), and cells come out row by
        // row.
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < columns; x++)
            {
                if (pollutedCells.Contains(new Vector2Int(x, y)))
                {
                    moldy.Add(new Cell(x, y));
                }
            }
        }

        return moldy;
    }
}
