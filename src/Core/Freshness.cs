/*
 * Decides whether an incoming part may join a stack. Parts tracking several uses must have equal
 * uses, and either both parts spoil or neither does. Spoiling parts must have remaining shelf
 * times within one hour of each other.
 */
namespace Stacking.Core;

/// What it takes for two parts to share a stack: their shelf time and their uses.
public readonly record struct Freshness(
    int StartTime,
    int TimeLeft,
    float TimeLeftFrac,
    float TimeScale,
    int UseTimes,
    int MaxUseTimes)
{
    /// Whether these parts drain at all - TimeLeft is zero when nothing does.
    public bool Spoils => TimeLeft != 0;

    /// Where the run ends, in the game's hours.
    public float ExpiresAt => StartTime + TimeLeft + TimeLeftFrac;

    /// Parts that track uses - sharing a stack would erase which was used.
    public bool HoldsSeveralUses => UseTimes > 1 || MaxUseTimes > 1;
}

public static class StackIdentity
{
    public const float ToleranceHours = 1f;

    /// <summary>
    /// Example: at hour 10, an expiry of 20 at scale 2 leaves 20 shelf hours and an expiry of 20.4
    /// at scale 2 leaves 20.8. The gap of 0.8 is within the tolerance, so they share.
    /// </summary>
    public static bool CanShareStack(Freshness incoming, Freshness stack, float nowHours)
    {
        if (!HaveSameUses(incoming, stack)) return false;
        if (incoming.Spoils != stack.Spoils) return false;
        if (!incoming.Spoils) return true;
        // without a running time scale only the expiry itself can be compared
        if (incoming.TimeScale <= 0f || stack.TimeScale <= 0f)
            return incoming.TimeScale == stack.TimeScale
                && Math.Abs(incoming.ExpiresAt - stack.ExpiresAt) <= ToleranceHours;
        // remaining shelf time = (absolute expiry - now) * timescale
        return ShelfHoursLeft(incoming, nowHours) - ShelfHoursLeft(stack, nowHours) is var d && -ToleranceHours <= d && d <= ToleranceHours;
    }

    /// <summary>
    /// When the part can spoil, a missing incoming freshness or a missing clock always refuses the
    /// join.
    /// </summary>
    public static bool CanJoin(Freshness? incoming, Freshness stack, float? nowHours, bool neverSpoils)
    {
        // A tracker that never drains has no clock to compare, so the uses are
        // the whole question.
        return neverSpoils
            ? incoming is not { } incomingValue || HaveSameUses(incomingValue, stack)
            : incoming is { } incomingFreshness && nowHours is { } now && CanShareStack(incomingFreshness, stack, now);
    }

    private static bool HaveSameUses(Freshness a, Freshness b)
    {
        // Single-use parts match whatever their counts; otherwise both counts must be equal.
        if (!a.HoldsSeveralUses && !b.HoldsSeveralUses) return true;
        return a.UseTimes == b.UseTimes && a.MaxUseTimes == b.MaxUseTimes;
    }

    private static float ShelfHoursLeft(Freshness item, float nowHours) =>
        (item.ExpiresAt - nowHours) * item.TimeScale;
}
