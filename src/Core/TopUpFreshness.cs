/*
 * Decides whether two stacks being merged differ only in their freshness time scale.
 */
namespace Stacking.Core;

/// <summary>
///   Whether topping up a stack needs its freshness rescaled: both stacks share the
///   start time and time left, but their time scales differ.
/// </summary>
public static class TopUpFreshness {
    private const float SameScale = 0.001f;

    /// <summary>
    /// True only when the added stack has time left, both scales are positive, start time and time
    /// left match, and the scales differ by more than 0.001; 1.0 against 1.0005 gives false.
    /// </summary>
    public static bool NeedsRescale(
        int stackStartTime, int stackTimeLeft, float stackTimeScale,
        int addStartTime, int addTimeLeft, float addTimeScale) =>
        addTimeLeft != 0
        && addTimeScale > 0f
        && stackTimeScale > 0f
        && stackStartTime == addStartTime
        && stackTimeLeft == addTimeLeft
        && System.Math.Abs(stackTimeScale - addTimeScale) > SameScale;
}
