/*
 * Tests HeldRefresh, which counts nested holds: Pass tells whether a refresh may go out now, and
 * Release returns true only when the last hold ends with a refresh noted during it.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class HeldRefreshTests
{
    private readonly HeldRefresh _refresh = new();

    [Fact]
    public void A_refresh_asked_during_nested_holds_goes_out_when_the_last_lets_go()
    {
        Assert.True(_refresh.Pass());
        Assert.False(_refresh.Release());
        _refresh.Hold();
        _refresh.Hold();
        Assert.False(_refresh.Pass());
        Assert.False(_refresh.Release());
        Assert.True(_refresh.Release());
        Assert.False(_refresh.IsHeld);
    }

    [Fact]
    public void A_noted_refresh_is_dropped_when_one_goes_out_anyway()
    {
        _refresh.Hold();
        _refresh.Pass();
        // isSentNext drops the noted refresh, so a later hold and release have nothing to send.
        Assert.False(_refresh.Release(isSentNext: true));
        _refresh.Hold();
        Assert.False(_refresh.Release());
    }
}
