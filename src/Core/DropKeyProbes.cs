/*
 * Matches drop-key presses against the replies that come back, using an immutable record in which
 * every step returns a new copy. Probed counts a press and KeySeen matches a seen key against
 * presses of ours. Expired turns overdue presses late, and Replied picks split, swallow or drop
 * for each reply. Closed carries whatever is left as stale replies after the bag is shut.
 */
namespace Stacking.Core;

/// <param name="LastPressFrame">the frame the last key was pressed in.</param>
/// <param name="LastPressMs">the clock in milliseconds at the last press.</param>
public sealed record DropKeyProbes(
    int Outstanding, int OursUnseen, int ToSwallow, int StaleAfterClose, int Late,
    int MaybeAnswered, long LastPressFrame, long LastPressMs)
{
    public static readonly DropKeyProbes None = new(0, 0, 0, 0, 0, 0, 0L, 0L);

    public const int AnswerWithinFrames = 30;

    public const int AnswerWithinMs = 500;

    /// <summary>
    /// A new press keeps at most one late reply from before, since Late is capped at one.
    /// </summary>
    public DropKeyProbes Probed(long frame, long ms) =>
        this with
        {
            Outstanding = Outstanding + 1,
            OursUnseen = OursUnseen + 1,
            Late = Math.Min(Late, 1),
            LastPressFrame = frame,
            LastPressMs = ms,
        };

    /// <summary>
    /// With no press of ours left unseen, everything outstanding moves into ToSwallow, and the late
    /// and maybe-answered counts start over.
    /// </summary>
    public DropKeyProbes KeySeen() =>
        OursUnseen > 0
            ? this with { OursUnseen = OursUnseen - 1 }
            : this with
            { Outstanding = 0, ToSwallow = ToSwallow + Outstanding, Late = 0, MaybeAnswered = 0 };

    public bool IsOwed => Outstanding > 0 || OursUnseen > 0 || ToSwallow > 0;

    /// A press is still waited on while either its frame count or its clock time
    /// is within the answer window; once both have passed, what is owed turns late.
    public DropKeyProbes Expired(long frame, long ms)
    {
        // Example: after a press at frame 100 and 1000 ms, the press is still waited on at frame
        // 140 and 1400 ms but not at frame 131 and 1500 ms. On expiry, Late gains Outstanding
        // minus MaybeAnswered plus ToSwallow, so 2 outstanding with 1 maybe answered adds 1.
        var isWithinAnswer = frame - LastPressFrame <= AnswerWithinFrames || ms - LastPressMs < AnswerWithinMs;
        return !IsOwed || isWithinAnswer
            ? this
            : this with
            {
                Outstanding = 0,
                OursUnseen = 0,
                ToSwallow = 0,
                Late = Late + Outstanding - MaybeAnswered + ToSwallow,
                MaybeAnswered = 0,
            };
    }

    public (DropKeyProbes State, DropKeyReply Reply) Replied(bool isBagOpen)
    {
        if (!isBagOpen)
        {
            var state = Closed();
            return state.StaleAfterClose > 0
                ? (state with { StaleAfterClose = state.StaleAfterClose - 1 }, DropKeyReply.Swallow)
                : (state, DropKeyReply.Drop);
        }
        var open = this with { StaleAfterClose = 0 };
        // While the bag is open, replies are used up in order: late ones first, then those to
        // swallow, and only then outstanding presses, which make the reply a split.
        if (open.Late > 0)
        {
            return (open with
            {
                Late = open.Late - 1,
                // never more downs than there are outstanding
                MaybeAnswered = Math.Min(open.MaybeAnswered + 1, open.Outstanding),
            }, DropKeyReply.Swallow);
        }
        if (open.ToSwallow > 0)
            return (open with { ToSwallow = open.ToSwallow - 1 }, DropKeyReply.Swallow);
        return open.Outstanding > 0
            ? (open with
            {
                Outstanding = open.Outstanding - 1,
                MaybeAnswered = Math.Min(open.MaybeAnswered, open.Outstanding - 1),
            }, DropKeyReply.Split)
            : (open, DropKeyReply.Drop);
    }

    /// Bringing the bag down clears the probes; whatever was still owed is kept
    /// as stale replies to swallow after the close.
    public DropKeyProbes Closed() =>
        None with
        {
            StaleAfterClose = StaleAfterClose + Outstanding + ToSwallow + Late,
            LastPressFrame = LastPressFrame,
            LastPressMs = LastPressMs,
        };
}
