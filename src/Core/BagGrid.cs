/*
 * A bag of Columns by Rows cells, where IsFree builds on Fits and then rejects overlap with placed
 * items or blocked cells.
 */
using System.Linq;
using System.Collections.Generic;

namespace Stacking.Core
{
    public sealed record BagGrid(
        int Columns,
        int Rows,
        IReadOnlyList<GridItem> Items,
        bool HasOwnRules = false,
        bool IsStation = false,
        bool TakesOneUnit = false,
        IReadOnlyCollection<Cell> Blocked = null)
    {
        /// <summary>
        /// Example: with 4 columns, X 2 with Width 2 fits (2+2 is 4), but X 3 does not.
        /// </summary>
        public bool Fits(Footprint cells) =>
            cells.X >= 0 && cells.Y >= 0 &&
            cells.X + cells.Width <= Columns &&
            cells.Y + cells.Height <= Rows;

        /// <summary>
        /// A null Blocked means no cells are blocked.
        /// </summary>
        public bool IsFree(Footprint cells) =>
            Fits(cells) &&
            !Items.Any(item => item.Cells.Overlaps(cells)) &&
            (Blocked == null || !Blocked.Any(cells.Contains));
    }
}
