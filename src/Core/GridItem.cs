/*
 * A sealed reference record whose Cells are what other placements are checked against.
 */
namespace Stacking.Core
{
    public sealed record GridItem(
        long Id,
        Footprint Cells,
        int Count,
        StackMatch Match);

}
