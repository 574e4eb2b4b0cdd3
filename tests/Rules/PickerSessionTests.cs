/*
 * Tests PickerSession, which tracks one picker at a time. Ask opens it with a new token and a
 * start time, and Shown, Gone and Answered act only on the open token. Tick returns whether to
 * wait, send a check or give up, and Reloaded closes a picker only once it has shown.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class PickerSessionTests
{
    private readonly PickerSession<string> _session = new();

    [Fact]
    public void Only_the_latest_token_is_answered_and_only_once()
    {
        // Each Ask bumps the token by one and replaces the open request, so the first token is no
        // longer answered.
        int first = _session.Ask("first", 0), second = _session.Ask("second", 0);
        Assert.Equal(first + 1, second);
        Assert.Null(_session.Answered(first));
        Assert.Equal("second", _session.Answered(second));
        Assert.False(_session.IsOpen);
        Assert.Null(_session.Answered(second));
    }

    [Fact]
    public void Shown_is_taken_once_for_the_open_token()
    {
        int token = _session.Ask("r", 0);
        Assert.False(_session.Shown(token + 1, 0));
        Assert.True(_session.Shown(token, 0));
        Assert.False(_session.Shown(token, 0));
    }

    [Fact]
    public void Gone_closes_only_the_open_token()
    {
        int token = _session.Ask("r", 0);
        Assert.False(_session.Gone(token + 1));
        Assert.True(_session.IsOpen);
        Assert.True(_session.Gone(token));
        Assert.False(_session.IsOpen);
    }

    [Fact]
    public void A_reload_closes_a_showing_picker_but_not_one_still_opening()
    {
        int token = _session.Ask("r", 0);
        Assert.False(_session.Reloaded());
        Assert.True(_session.IsOpen);
        _session.Shown(token, 0);
        Assert.True(_session.Reloaded());
        Assert.False(_session.IsOpen);
    }

    [Fact]
    public void A_picker_that_never_shows_is_given_up_after_both_a_second_and_three_ticks()
    {
        // Asked at 10: the ticks at 10.2 and 10.5 wait, and the third tick at 11.1, over a second
        // later, gives up.
        _session.Ask("r", 10);
        Assert.IsType<PickerStep.Wait>(_session.Tick(10.2f));
        Assert.IsType<PickerStep.Wait>(_session.Tick(10.5f));
        Assert.Equal(new PickerStep.GaveUp(PickerGiveUp.NeverAppeared), _session.Tick(11.1f));
        Assert.False(_session.IsOpen);
        // A new Ask resets the tick count, so a single tick five seconds later still waits.
        _session.Ask("r", 0);
        Assert.IsType<PickerStep.Wait>(_session.Tick(5));
    }

    [Fact]
    public void A_showing_picker_is_checked_each_second_and_given_up_when_it_stops_answering()
    {
        // Shown at 0, so a check is due at 1; with no answer, 1.2 and 1.5 wait and 2.1 gives up.
        int token = _session.Ask("r", 0);
        _session.Shown(token, 0);
        Assert.IsType<PickerStep.Wait>(_session.Tick(0.5f));
        Assert.Equal(new PickerStep.Check(token), _session.Tick(1));
        Assert.IsType<PickerStep.Wait>(_session.Tick(1.2f));
        Assert.IsType<PickerStep.Wait>(_session.Tick(1.5f));
        Assert.Equal(new PickerStep.GaveUp(PickerGiveUp.StoppedAnswering), _session.Tick(2.1f));
    }

    [Fact]
    public void A_repeated_shown_answers_the_check_and_sets_the_next_one()
    {
        int token = _session.Ask("r", 0);
        _session.Shown(token, 0);
        _session.Tick(1);
        // A Shown at 1.25 answers the check sent at 1 and moves the next one to 2.25.
        _session.Shown(token, 1.25f);
        Assert.IsType<PickerStep.Wait>(_session.Tick(2));
        Assert.IsType<PickerStep.Wait>(_session.Tick(2.125f));
        Assert.Equal(new PickerStep.Check(token), _session.Tick(2.25f));
    }

    [Fact]
    public void Any_open_picker_is_given_up_after_two_minutes()
    {
        // Asked at 0 and given up at 120, even though the picker showed at 119.
        int token = _session.Ask("r", 0);
        _session.Shown(token, 119);
        Assert.Equal(new PickerStep.GaveUp(PickerGiveUp.LeftOpen), _session.Tick(120));
        Assert.False(_session.IsOpen);
    }
}
