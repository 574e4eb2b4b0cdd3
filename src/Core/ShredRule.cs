/*
 * Decides from plain values whether a shred takes one unit from the stack being settled or falls
 * back to the game's ordinary removal.
 */
namespace Stacking.Core;

/// <summary>
/// What a shred picker is taking out of its stack, so that it can be told no one has taken anything and put back.
/// </summary>
public enum ShredRemoval
{
    /// <summary>One of a stack that will still be there. The settling frame can be paced with: this one.</summary>
    OneUnit,
    /// <summary>Another stack entirely, which is keeping the one being settled put.</summary>
    Vanilla,
}

/// <summary>
/// OneUnit needs all three: a settling shred, the removed id equal to the shredded id, and more
/// than one unit. With count 1 the shred takes the whole stack, so the result is Vanilla.
/// </summary>
public static class ShredRule
{
    /// <summary>
    /// Whether what the picker is about to take is one unit out of a stack, or the settling stack itself going.
    /// </summary>
    /// <remarks>
    /// One such frame is the wanted result: the name shows, the generation matches, no one else was sent anything.
    /// Only this is paced with, when one has finally landed.
    /// </remarks>
    public static ShredRemoval Removal(bool isSettlingShred, long removedItemId, long shreddedItemId, int count)
        => isSettlingShred && removedItemId == shreddedItemId && count > 1
            ? ShredRemoval.OneUnit
            : ShredRemoval.Vanilla;
}
