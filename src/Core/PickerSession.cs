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
    /// It is open and asking nothing. Find out who asked, and ask it to stand back.
    /// </summary>
    /// <param name="Token">The token of the question that opened it.</param>
    public sealed record Check(int Token) : PickerStep;

    /// <summary>
    /// It is gone. Say whatever nothing is now being asked, or the inventory will not be let back.
    /// </summary>
    /// <param name="Reason">Why it was given up on. Only the log reads it.</param>
    public sealed record GaveUp(PickerGiveUp Reason) : PickerStep;
}

/// <summary>Why a picker is given up on.</summary>
public enum PickerGiveUp
{
    /// <summary>It went away without anyone saying so.</summary>
    LeftOpen,
    /// <summary>It never answered at all.</summary>
    NeverAppeared,
    /// <summary>Ignoring the player had stopped. It has had too long to say so.</summary>
    StoppedAnswering,
}

/// <summary>
/// The one picker that may be open at once — the loadout menu, which is how every mod parks its item.
/// </summary>
/// <typeparam name="TRequest">What is asking. Only what is asking cares what it is.</typeparam>
/// <remarks>
/// <para><b>Why it is sought rather than told: </b>this game has nine mechanisms that move an item with nobody watching, and the removing hooks see only some of them. A windowless hook learns of the move afterwards; a hook on a call that has already finished learns nothing at all. Served every time it was asked, the picker's background was a frozen copy of the loadout — wrong about what the player just did, right about the rest — and the player ran the picker until it was right.</para>
/// <para><b>Why it moves no one's stack: </b>Remove has the target hand it two halves and Split has it hand the same stack back once, joined but not cut. Moving an item while a hook was holding one is what put it in both halves at once.</para>
/// <para>Time is a parameter because nothing here reads a clock. The screen is asked only what is on it — Began only says that something showed.</para>
/// </remarks>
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

    /// <summary>What it gets once that has passed, to catch one moment late rather than one moment soon.</summary>
    public const int ReplyFrames = 3;

    /// <summary>Once it is put back, it can still be asked whether nothing is being asked of it.</summary>
    public const float CheckEverySeconds = 1;

    /// <summary>
    /// It can fail to go away if it was never on screen — it does not appear on the first frame it parks —
    /// and that fight is never told of, because Began says that something showed, not what.
    /// </summary>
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
            case State.Opening o when o.Question.Token == token:
                _state = new State.Showing(o.Question, now + ReplySeconds);
                return true;
            //A few frames later the engine can still fire its own motion for removing the picked item — a hook
            //on that can mark players onto a request for it — so it is put back once, and still not trusted.
            case State.Showing h when h.Question.Token == token:
                // A repeat report answers any pending Check: clearing Due stops the
                // StoppedAnswering countdown, and the next Check moves another ReplySeconds out.
                _state = h with { NextCheckAt = now + ReplySeconds, Due = null };
                return false;
            default: return false;
        }
    }

    /// <summary>It went away without putting itself back. It said nothing, so it is put back.</summary>
    public bool Gone(int token) => CloseIfAsking(token);

    /// <summary>
    /// A scene was loaded while it was open, which is how it always closes — by taking the scene with it, where no
    /// animation finishes and nothing hides. Showing said it was there, and Frozen holds the run until it reports
    /// gone, so it is closed here too. Whatever it was asking went with the scene, and putting an item away is a
    /// no-op once there is no run to put it in.
    /// </summary>
    /// <returns>Whether one was open.</returns>
    public bool Reloaded()
    {
        // Only a Showing picker is closed here; one still Opening stays open and is left to Tick's
        // timeouts.
        if (_state is not State.Showing) return false;
        _state = new State.Closed();
        return true;
    }

    /// <summary>
    /// Its question, handed back the moment it is answered. Not the card it was handed — that is given a second
    /// later, when something asks where the player is, and by then this has gone.
    /// </summary>
    /// <remarks>The token is what tells an answering screen apart from whichever one has fired since.</remarks>
    public TRequest? Answered(int token)
    {
        // A stale or mismatched token, or nothing open, yields null and leaves the state
        // untouched.
        if (OpenQuestion() is not { } question || question.Token != token) return null;
        _state = new State.Closed();
        return question.Request;
    }

    /// <summary>It is being taken down too, not sitting open behind anything that was asked of it.</summary>
    public bool Cancelled(int token) => CloseIfAsking(token);

    /// <summary>
    /// A run that ended with it on screen.
    /// </summary>
    /// <remarks>
    /// A game over does not say it is gone. What was asked of it is given up on, with nothing to put back, because
    /// a run that is ending has no inventory that matters.
    /// </remarks>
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
            //Began has been heard, so Gone cannot be relied on — this is what covers a reload sealing a menu whose
            //card still came and went last time, which would otherwise leave it open forever.
            //Waiting for the same frame is what missed it: it can be half a second after opening before it is on
            //screen, and opening this way never raises a menu. Its answer is held back until it has had the chance.
            case State.Opening o:
                // Each Tick while Opening counts one frame; on give-up, GiveUp closes the session,
                // so the counted reply is not stored.
                if (!IsStillDue(o.Due, now, out var waited)) return GiveUp(PickerGiveUp.NeverAppeared);
                _state = o with { Due = waited };
                return Waiting;
            //What a menu answers has to be heard once the engine is called about it, not the frame it is drawn,
            //and what is wanted on that following frame is named by moving what is on screen wherever it is wanted.
            case State.Showing { Due: { } due } h:
                if (!IsStillDue(due, now, out var hw)) return GiveUp(PickerGiveUp.StoppedAnswering);
                _state = h with { Due = hw };
                return Waiting;
            // Reached only when no Check is pending; NextCheckAt is not moved here, so only a
            // later Shown schedules the following Check.
            case State.Showing { NextCheckAt: var checkAt } h when now >= checkAt:
                // Starts a fresh reply clock: if no Shown arrives before both ReplySeconds and
                // ReplyFrames ticks run out, the branch above gives up with StoppedAnswering.
                _state = h with { Due = new Reply(now, 0) };
                return new PickerStep.Check(question.Token);
            default:
                return Waiting;
        }
    }

    /// <remarks>A token need not be one this picker issued, which is when besting is reported by another picker.</remarks>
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
        State.Opening o => o.Question,
        State.Showing h => h.Question,
        _ => null,
    };

    /// <summary>
    /// One shared Wait instance is returned for every idle step instead of a new one each tick.
    /// </summary>
    private static readonly PickerStep Waiting = new PickerStep.Wait();

    /// <remarks>
    /// What it was asked about, held now rather than read from the player later, because by the time it is given
    /// away nothing is being asked and there is no inventory to read.
    /// </remarks>
    private sealed record Question(int Token, TRequest Request, float AskedAt);

    /// <summary>
    /// Start time of the current wait and how many Ticks have counted it.
    /// </summary>
    private sealed record Reply(float SentAt, int Frames);

    private abstract record State
    {
        /// <remarks>
        /// What it was just asked of, and what is still to be asked once it answers, held here rather than passed
        /// around with the state, because whatever is asked of a menu is still owed when it opens.
        /// </remarks>
        public sealed record Opening(Question Question, Reply Due) : State;

        /// <remarks>The token is what tells a screen of this being taken down apart from one of another.</remarks>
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
