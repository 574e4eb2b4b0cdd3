/*
 * Closed set of outcomes: normal drop, refusal, new stack, merge into a stack, or an amount
 * prompt.
 */
namespace Stacking.Core;

public abstract record SplitPlan
{
    private SplitPlan()
    {
    }

    public sealed record Vanilla : SplitPlan;

    public sealed record Refused(Refusal Reason) : SplitPlan;

    public sealed record NewStack(Cell At, int Units) : SplitPlan;

    public sealed record JoinStack(long StackId, int Units) : SplitPlan;

    public sealed record Choose(int Max, int Suggested) : SplitPlan;
}
