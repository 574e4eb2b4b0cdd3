/*
 * Describes ingredient pick candidates and a plan result, which is either whole items plus unit
 * takes from stacks, or Short when the need can't be met.
 */
using System.Collections.Generic;

namespace Stacking.Core;

public readonly record struct PickCandidate(
    long ItemId, long OwnerId, int ConfigId, int Count, bool IsCut);

public readonly record struct WholePick(long ItemId, long OwnerId);

public readonly record struct UnitTake(long StackId, long OwnerId, int Units);

public abstract record PickPlan
{
    private PickPlan() { }

    public sealed record Filled(
        IReadOnlyList<WholePick> Whole, IReadOnlyList<UnitTake> Units) : PickPlan;

    public sealed record Short : PickPlan;
}
