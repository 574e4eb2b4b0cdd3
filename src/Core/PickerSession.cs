/*
 * Tracks at most one open picker request through a small state machine. A request moves from
 * Closed to Opening when asked, to Showing when its screen reports, and back to Closed when it is
 * answered, gone, cancelled, reloaded, closed or given up on. Every request gets a fresh token,
 * and each callback must pass the token it was issued, so reports about an earlier picker change
 * nothing. The caller supplies the current time and must call Tick regularly; Tick turns elapsed
 * time and counted ticks into Wait, Check or GaveUp steps, and a GaveUp step has already closed
 * the session.
 */
namespace Stacking.Core;

/// <summary>
/// What a picker that is open right now is waiting for.
/// </summary>
public abstract record PickerStep
{
    /// <summary>Nothing to do. Carry on.</summary>
    public sealed record Wait : PickerStep;

    /// <summary>
    /// Ask the page whether the picker is still on screen.
    /// </summary>
    /// <param name="Token">The token of the question that opened it.</param>
    public sealed record Check(int Token) : PickerStep;

    /// <summary>
    /// The session has closed without an answer; release the keyboard and hooks.
    /// </summary>
    /// <param name="Reason">Why it was given up on. Only the log reads it.</param>
    public sealed record GaveUp(PickerGiveUp Reason) : PickerStep;
}

/// <summary>Why a picker is given up on.</summary>
public enum PickerGiveUp
{
    /// <summary>It stayed open longer than GiveUpSeconds.</summary>
    LeftOpen,
    /// <summary>It never reported itself shown.</summary>
    NeverAppeared,
    /// <summary>It stopped answering the checks while shown.</summary>
    StoppedAnswering,
}

/// <summary>
/// The one amount picker that may be open at once.
/// </summary>
/// <typeparam name="TRequest">The request the picker was opened for; the session only holds it.</typeparam>
/// <remarks>Time is a parameter because nothing here reads a clock.</remarks>
public sealed class PickerSession<TRequest>
    where TRequest : class
{
    /// <summary>
    /// Only Opening and Showing hold a question; every closing path swaps in a fresh Closed, so
    /// nothing of the old question survives.
    /// </summary>
    private State _state = new State.Closed();
    /// <summary>
    /// Pre-incremented by Ask, so the first token issued is 1 and each later Ask gets a value one
    /// higher than the last.
    /// </summary>
    private int _lastToken;

    /// <summary>How long the picker gets to say where it is on screen.</summary>
    public const float ReplySeconds = 1;

    /// <summary>The ticks that must also have run before a reply is given up on.</summary>
    public const int ReplyFrames = 3;

    /// <summary>How often a shown picker is checked.</summary>
    public const float CheckEverySeconds = 1;

    /// <summary>How long a picker may stay open, whatever it answers, before it is given up on.</summary>
    public const float GiveUpSeconds = 120;

    /// <summary>Whether a picker is open.</summary>
    public bool IsOpen => _state is not State.Closed;

    /// <summary>
    /// Opens a new request and returns its token; IsOpen is not checked, so asking while another
    /// request is open silently replaces it, and later reports carrying the old token match
    /// nothing.
    /// </summary>
    public int Ask(TRequest request, float now)
    {
        var question = new Question(++_lastToken, request, now);
        // The reply clock starts now with zero ticks counted, so NeverAppeared comes only after at
        // least ReplySeconds have passed and at least ReplyFrames ticks have run.
        _state = new State.Opening(question, new Reply(now, 0));
        return question.Token;
    }

    /// <summary>Its screen is on, and its answer is not trusted until it is also gone from it.</summary>
    public bool Shown(int token, float now)
    {
        switch (_state)
        {
            // First report for the current token returns true exactly once, and the first Check
            // falls due ReplySeconds later.
            case State.Opening opening when opening.Question.Token == token:
                _state = new State.Showing(opening.Question, now + ReplySeconds);
                return true;
            case State.Showing showing when showing.Question.Token == token:
                // A repeat report answers any pending Check: clearing Due stops the
                // StoppedAnswering countdown, and the next Check moves another ReplySeconds out.
                _state = showing with { NextCheckAt = now + ReplySeconds, Due = null };
                return false;
            default: return false;
        }
    }

    /// <summary>The page reported the picker gone without an answer.</summary>
    public bool Gone(int token) => CloseIfAsking(token);

    /// <summary>The web UI reloaded while the picker was shown, and took it with it.</summary>
    /// <returns>Whether one was open.</returns>
    public bool Reloaded()
    {
        // Only a Showing picker is closed here; one still Opening stays open and is left to Tick's
        // timeouts.
        if (_state is not State.Showing) return false;
        _state = new State.Closed();
        return true;
    }

    /// <summary>The open picker's request, handed back and closed when it is answered.</summary>
    /// <remarks>The token is what tells an answering screen apart from whichever one has fired since.</remarks>
    public TRequest? Answered(int token)
    {
        // A stale or mismatched token, or nothing open, yields null and leaves the state
        // untouched.
        if (OpenQuestion() is not { } question || question.Token != token) return null;
        _state = new State.Closed();
        return question.Request;
    }

    /// <summary>The player cancelled the picker in the page.</summary>
    public bool Cancelled(int token) => CloseIfAsking(token);

    /// <summary>Closes whatever picker is open.</summary>
    /// <returns>Whether one was open.</returns>
    public bool Close()
    {
        // Unlike Gone and Cancelled, this takes no token and closes whatever is open, Opening
        // included.
        if (!IsOpen) return false;
        _state = new State.Closed();
        return true;
    }

    /// <summary>
    /// Moves the timers for the open question and says what the caller must do next; tick counts
    /// and Check scheduling advance only here, so it has to be called repeatedly.
    /// </summary>
    public PickerStep Tick(float now)
    {
        // With nothing open, every call is a plain wait and changes nothing.
        if (OpenQuestion() is not { } question) return Waiting;
        // Measured from Ask and checked in every open state, so even a picker that keeps answering
        // Checks is given up on after GiveUpSeconds.
        if (now - question.AskedAt >= GiveUpSeconds) return GiveUp(PickerGiveUp.LeftOpen);

        switch (_state)
        {
            case State.Opening opening:
                // Each Tick while Opening counts one frame; on give-up, GiveUp closes the session,
                // so the counted reply is not stored.
                if (!IsStillDue(opening.Due, now, out var waited)) return GiveUp(PickerGiveUp.NeverAppeared);
                _state = opening with { Due = waited };
                return Waiting;
            case State.Showing { Due: { } due } showing:
                if (!IsStillDue(due, now, out var checkWaited)) return GiveUp(PickerGiveUp.StoppedAnswering);
                _state = showing with { Due = checkWaited };
                return Waiting;
            // Reached only when no Check is pending; NextCheckAt is not moved here, so only a
            // later Shown schedules the following Check.
            case State.Showing { NextCheckAt: var checkAt } showing when now >= checkAt:
                // Starts a fresh reply clock: if no Shown arrives before both ReplySeconds and
                // ReplyFrames ticks run out, the branch above gives up with StoppedAnswering.
                _state = showing with { Due = new Reply(now, 0) };
                return new PickerStep.Check(question.Token);
            default:
                return Waiting;
        }
    }

    /// <remarks>A token from an earlier picker closes nothing.</remarks>
    private bool CloseIfAsking(int token)
    {
        // With nothing open the left side is null, which never equals an int, so this returns
        // false.
        if (OpenQuestion()?.Token != token) return false;
        _state = new State.Closed();
        return true;
    }

    /// <summary>
    /// Closing before returning means IsOpen is already false by the time the caller holds the
    /// GaveUp step.
    /// </summary>
    private PickerStep GiveUp(PickerGiveUp reason)
    {
        _state = new State.Closed();
        return new PickerStep.GaveUp(reason);
    }

    /// <summary>
    /// Closed, the only other state, maps to null, which callers use as the test for nothing open.
    /// </summary>
    private Question? OpenQuestion() => _state switch
    {
        State.Opening opening => opening.Question,
        State.Showing showing => showing.Question,
        _ => null,
    };

    /// <summary>
    /// One shared Wait instance is returned for every idle step instead of a new one each tick.
    /// </summary>
    private static readonly PickerStep Waiting = new PickerStep.Wait();

    /// <summary>The request a picker was opened for, with its token and when it was asked.</summary>
    private sealed record Question(int Token, TRequest Request, float AskedAt);

    /// <summary>
    /// Start time of the current wait and how many Ticks have counted it.
    /// </summary>
    private sealed record Reply(float SentAt, int Frames);

    private abstract record State
    {
        public sealed record Opening(Question Question, Reply Due) : State;

        public sealed record Showing(Question Question, float NextCheckAt, Reply? Due = null) : State;

        public sealed record Closed : State;
    }

    /// <summary>
    /// Counts one more tick and reports whether waiting should go on; it goes on while either limit
    /// is unmet, so ending needs both enough time and enough ticks.
    /// </summary>
    private static bool IsStillDue(Reply due, float now, out Reply waited)
    {
        waited = due with { Frames = due.Frames + 1 };
        // A reply sent at 10.0 and ticked at 10.2, 10.5 and 11.1 counts 1, 2, 3; at 11.1 the
        // elapsed 1.1 is not below 1 and 3 is not below 3, so this returns false. A single
        // 5-second stall still returns true, since only one frame has counted.
        return now - waited.SentAt < ReplySeconds || waited.Frames < ReplyFrames;
    }
}
