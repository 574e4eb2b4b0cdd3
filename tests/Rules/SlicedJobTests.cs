/*
 * Tests SlicedJob, which runs a sequence of steps in slices: Advance pulls steps until one yields
 * false or the budget callback reports the slice spent, and returns true once the steps run out.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class SlicedJobTests
{
    private int _ran;

    /// <summary>
    /// Counts each step as it is pulled, so tests can see how far each Advance got.
    /// </summary>
    private IEnumerable<bool> Steps(params bool[] steps)
    {
        foreach (var step in steps)
        {
            _ran++;
            yield return step;
        }
    }

    [Fact]
    public void A_step_that_yields_false_ends_the_slice_and_the_next_carries_on()
    {
        var job = new SlicedJob(Steps(true, true, false, true));
        Assert.False(job.Advance(() => false));
        Assert.Equal(3, _ran);
        Assert.True(job.Advance(() => false));
        Assert.Equal(4, _ran);
        Assert.True(job.IsDone);
    }

    [Fact]
    public void A_spent_slice_still_runs_one_step()
    {
        var job = new SlicedJob(Steps(true, true));
        // With the budget always spent, each Advance still runs one step; the third call finds
        // none left and reports done.
        Assert.False(job.Advance(() => true));
        Assert.Equal(1, _ran);
        Assert.False(job.Advance(() => true));
        Assert.True(job.Advance(() => true));
        Assert.Equal(2, _ran);
    }
}
