/*
 * Reports a station outcome with notes; it needs attention when notes exist or the outcome is
 * Indistinguishable, Unreadable or Missing.
 */
using System.Collections.Generic;

namespace Stacking.Core;

public sealed record StationReport(StationOutcome Outcome, IReadOnlyList<string> Notes, long? RestId = null)
{
    public bool NeedsAttention => Notes.Count > 0
        || Outcome is StationOutcome.Indistinguishable or StationOutcome.Unreadable or StationOutcome.Missing;
}
