/*
 * Four station paths with implicit values, so Move is zero.
 */
namespace Stacking.Adapters;

internal enum StationPath
{
    Move,
    Quick,
    CookingDrag,
    CookingQuick,
}
