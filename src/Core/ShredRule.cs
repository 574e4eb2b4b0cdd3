/*
 * Decides from plain values whether a shred takes one unit from the stack being settled or falls
 * back to the game's ordinary removal.
 */
namespace Stacking.Core;

/// <summary>
/// What a removal during a shred settle takes: one unit of the shredded stack, or what the game removes.
/// </summary>
public enum ShredRemoval
{
    /// <summary>One unit of the shredded stack, which stays with the rest.</summary>
    OneUnit,
    /// <summary>The game's own removal of the whole item.</summary>
    Vanilla,
}

/// <summary>
/// OneUnit needs all three: a settling shred, the removed id equal to the shredded id, and more
/// than one unit. With count 1 the shred takes the whole stack, so the result is Vanilla.
/// </summary>
public static class ShredRule
{
    /// <summary>
    /// Whether the removal about to run takes one unit out of the shredded stack, or the whole item.
    /// </summary>
    public static ShredRemoval Removal(bool isSettlingShred, long removedItemId, long shreddedItemId, int count)
        => isSettlingShred && removedItemId == shreddedItemId && count > 1
            ? ShredRemoval.OneUnit
            : ShredRemoval.Vanilla;
}
