/*
 * Runs a long sequence of steps in pieces, resuming one kept enumerator on each Advance call until
 * it is exhausted.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

/// <summary>
/// One long job, such as a sweep of the item table, run a slice a frame so that no single frame pays
/// for all of it.
/// </summary>
public sealed class SlicedJob
{
    private readonly IEnumerator<bool> _steps;

    public SlicedJob(IEnumerable<bool> steps)
    {
        // The enumerator is taken once and kept, which is what lets each Advance resume where the
        // last one stopped.
        _steps = steps.GetEnumerator();
    }

    public bool IsDone { get; private set; }

    /// <summary>
    /// Runs until there is nothing left, or until <paramref name="isSliceSpent"/> says this caller is out of time.
    /// </summary>
    /// <returns>Whether it is now finished. Ask once more if it is not, and it carries on from there.</returns>
    public bool Advance(Func<bool> isSliceSpent)
    {
        while (!IsDone)
        {
            // With steps true, true, false, true, the first Advance stops on the false and returns
            // false; the next runs the last step, finds none left and returns true. isSliceSpent
            // is consulted only after a step, so every unfinished call runs at least one.
            if (!_steps.MoveNext())
            {
                IsDone = true;
                break;
            }

            //A step that yields false is a stop, so the slice ends there rather than running on.
            if (!_steps.Current || isSliceSpent())
                break;
        }

        return IsDone;
    }
}
