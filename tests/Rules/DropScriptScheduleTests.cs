/*
 * Tests DropScriptSchedule, which Next asks at each time whether to send the script, a check or
 * nothing; NotSent and Missing change what the following calls return.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class DropScriptScheduleTests
{
    private readonly DropScriptSchedule _schedule = new();

    [Fact]
    public void The_script_goes_first_then_a_check_every_three_seconds_and_again_when_not_sent()
    {
        Assert.Equal(DropScriptSend.Script, _schedule.Next(0));
        Assert.Equal(DropScriptSend.Nothing, _schedule.Next(2.9f));
        Assert.Equal(DropScriptSend.Check, _schedule.Next(3));
        // After the check at 3 is not sent, the call at 4 still sends nothing and the script goes
        // out at 6.
        _schedule.NotSent();
        Assert.Equal(DropScriptSend.Nothing, _schedule.Next(4));
        Assert.Equal(DropScriptSend.Script, _schedule.Next(6));
    }

    [Fact]
    public void A_missing_script_is_sent_on_the_very_next_call_and_restarts_the_wait()
    {
        _schedule.Next(0);
        // Missing makes the next call send the script, and the three-second wait counts from that
        // call at 1, so the check comes at 4.
        _schedule.Missing();
        Assert.Equal(DropScriptSend.Script, _schedule.Next(1));
        Assert.Equal(DropScriptSend.Nothing, _schedule.Next(3.5f));
        Assert.Equal(DropScriptSend.Check, _schedule.Next(4));
    }
}
