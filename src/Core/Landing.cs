/*
 * Three landing places for a split; WhereDropped is the zero default.
 */
namespace Stacking.Core;

public enum Landing
{
    WhereDropped,
    ElsewhereInBag,
    OnTheGround,
}
