/*
 * Axis-aligned rectangle of grid cells, tested for cell containment and overlap.
 */
using R3;

namespace Stacking.Core
{
    public readonly record struct Footprint(int X, int Y, int Width, int Height)
    {
        public bool Contains(Cell cell) =>
            cell.X >= X && cell.X < X + Width &&
            cell.Y >= Y && cell.Y < Y + Height;

        /// <summary>
        /// Bounds are half-open, so rectangles that only share an edge (X 0 with Width 2, and X 2)
        /// do not overlap.
        /// </summary>
        public bool Overlaps(Footprint other) =>
            X < other.X + other.Width && other.X < X + Width &&
            Y < other.Y + other.Height && other.Y < Y + Height;
    }

}
