/*
 * Cursor is nullable, unlike DropAt, so a drag may carry no cursor cell.
 */
namespace Stacking.Core
{
    public sealed record StackDrag(
        long ItemId,
        int Count,
        int Width,
        int Height,
        Cell DropAt,
        Cell? Cursor);
}
