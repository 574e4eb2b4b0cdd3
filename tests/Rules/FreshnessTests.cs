/*
 * Tests the StackIdentity rules for whether two freshness states may share a stack or join one,
 * and TopUpFreshness.NeedsRescale. F builds a Freshness with start 0 from the given time left,
 * fraction, scale, uses and max uses, and the cases change one of these at a time.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class FreshnessTests
{
    private static Freshness F(int left, float frac = 0, float scale = 1, int uses = 1, int max = 1) =>
        new(0, left, frac, scale, uses, max);

    [Fact]
    public void Parts_that_track_several_uses_share_only_with_the_same_uses()
    {
        Assert.False(StackIdentity.CanShareStack(F(10, uses: 2, max: 3), F(10, uses: 1, max: 3), 0));
        Assert.True(StackIdentity.CanShareStack(F(10, uses: 2, max: 3), F(10, uses: 2, max: 3), 0));
        // With max uses of 1 or 0, uses of 0 and 1 still share.
        Assert.True(StackIdentity.CanShareStack(F(10, uses: 0, max: 1), F(10, uses: 1, max: 0), 0));
    }

    [Fact]
    public void A_spoiling_part_never_shares_with_one_that_does_not()
    {
        Assert.False(StackIdentity.CanShareStack(F(0), F(10), 0));
        // Two parts with time left 0 share even at different scales, but a part with time left 0
        // does not share with one that has 10.
        Assert.True(StackIdentity.CanShareStack(F(0, scale: 3), F(0), 0));
    }

    [Fact]
    public void Shelf_time_left_must_be_within_an_hour()
    {
        // At scale 2, a fraction of 0.5 over equal time left still shares and 0.6 does not; 15 at
        // scale 4 shares with 20 at scale 2.
        Assert.True(StackIdentity.CanShareStack(F(20, 0.5f, 2), F(20, scale: 2), 10));
        Assert.False(StackIdentity.CanShareStack(F(20, 0.6f, 2), F(20, scale: 2), 10));
        Assert.True(StackIdentity.CanShareStack(F(15, scale: 4), F(20, scale: 2), 10));
    }

    [Fact]
    public void Without_a_running_scale_only_equal_scales_with_close_expiry_share()
    {
        // Scale 0 against scale 0 shares despite a half-unit fraction, but scale 0 never matches
        // scale 2 here.
        Assert.True(StackIdentity.CanShareStack(F(20, 0.5f, 0), F(20, scale: 0), 10));
        Assert.False(StackIdentity.CanShareStack(F(20, scale: 0), F(20, scale: 2), 10));
    }

    [Fact]
    public void CanJoin_needs_freshness_and_a_clock_unless_the_item_never_spoils()
    {
        // For a never-spoiling item, a missing first freshness is allowed but a first one that
        // tracks several uses is not; spoiling items need both freshness and a clock.
        Assert.True(StackIdentity.CanJoin(null, F(10), null, neverSpoils: true));
        Assert.False(StackIdentity.CanJoin(F(10, uses: 2, max: 2), F(10), null, neverSpoils: true));
        Assert.False(StackIdentity.CanJoin(null, F(10), 0, neverSpoils: false));
        Assert.False(StackIdentity.CanJoin(F(10), F(10), null, neverSpoils: false));
        Assert.True(StackIdentity.CanJoin(F(10), F(10), 0, neverSpoils: false));
    }

    [Theory]
    [InlineData(0, 10, 1f, 0, 10, 2f, true)]
    [InlineData(0, 10, 1f, 0, 10, 1.0005f, false)]
    [InlineData(0, 10, 1f, 0, 0, 2f, false)]
    [InlineData(0, 10, 0f, 0, 10, 2f, false)]
    [InlineData(1, 10, 1f, 0, 10, 2f, false)]
    [InlineData(0, 9, 1f, 0, 10, 2f, false)]
    public void A_top_up_is_rescaled_only_when_the_scales_alone_differ(int stackStart, int stackLeft, float stackScale,
        int addStart, int addLeft, float addScale, bool expected) =>
        Assert.Equal(expected, TopUpFreshness.NeedsRescale(stackStart, stackLeft, stackScale, addStart, addLeft, addScale));
}
