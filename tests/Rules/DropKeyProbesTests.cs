/*
 * Tests DropKeyProbes, a value that tracks drop-key presses sent and replies still owed. Probed
 * records a press with a frame and a clock time, KeySeen marks one key seen, Expired moves overdue
 * replies to Late, Closed marks the bag shut, and Replied returns the next state together with the
 * reply to give. Each step returns a new value, so the helper threads the state through its loop.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class DropKeyProbesTests
{
    /// <summary>
    /// One press at frame 100 and clock 1000.
    /// </summary>
    private static readonly DropKeyProbes Pressed = DropKeyProbes.None.Probed(100, 1000);

    private static DropKeyReply[] Replies(DropKeyProbes probes, bool isBagOpen, int count)
    {
        var replies = new DropKeyReply[count];
        for (int i = 0; i < count; i++) (probes, replies[i]) = probes.Replied(isBagOpen);
        return replies;
    }

    [Fact]
    public void A_press_of_ours_splits_once_and_then_replies_drop()
    {
        Assert.Equal(new[] { DropKeyReply.Split, DropKeyReply.Drop }, Replies(Pressed.KeySeen(), true, 2));
    }

    [Fact]
    public void A_key_seen_beyond_our_presses_turns_the_outstanding_reply_into_one_to_swallow()
    {
        var probes = Pressed.KeySeen().KeySeen();
        Assert.Equal((0, 1), (probes.Outstanding, probes.ToSwallow));
        Assert.Equal(new[] { DropKeyReply.Swallow, DropKeyReply.Drop }, Replies(probes, true, 2));
    }

    [Fact]
    public void Owed_replies_turn_late_only_once_both_the_frame_and_clock_windows_pass()
    {
        // Neither a later frame nor a later clock is enough alone: for this press, frame 131
        // together with clock 1500 is the first pair that makes the reply late.
        Assert.Same(Pressed, Pressed.Expired(130, 2000));
        Assert.Same(Pressed, Pressed.Expired(140, 1499));
        var late = Pressed.Expired(131, 1500);
        Assert.Equal((0, 0, 1), (late.Outstanding, late.OursUnseen, late.Late));
        var maybe = Pressed with { Outstanding = 2, MaybeAnswered = 1 };
        // With two replies owed and one maybe answered, only one turns late.
        Assert.Equal(1, maybe.Expired(200, 2000).Late);
    }

    [Fact]
    public void Late_replies_are_swallowed_before_a_new_press_splits_and_at_most_one_is_kept()
    {
        // Two presses expire into two late replies. After a new press is seen only one late reply
        // is kept, and it is swallowed before the new press splits.
        var late = Pressed.Probed(100, 1000).Expired(200, 2000);
        Assert.Equal(2, late.Late);
        var again = late.Probed(300, 3000).KeySeen();
        Assert.Equal(1, again.Late);
        Assert.Equal(new[] { DropKeyReply.Swallow, DropKeyReply.Split, DropKeyReply.Drop }, Replies(again, true, 3));
    }

    [Fact]
    public void Replies_after_the_bag_closes_swallow_what_was_owed_then_drop()
    {
        var owed = Pressed.Probed(101, 1010);
        // With the bag closed, both owed replies are swallowed; closing and then replying clears
        // the stale count.
        Assert.Equal(new[] { DropKeyReply.Swallow, DropKeyReply.Swallow, DropKeyReply.Drop }, Replies(owed, false, 3));
        var (reopened, _) = owed.Closed().Replied(true);
        Assert.Equal(0, reopened.StaleAfterClose);
    }
}
