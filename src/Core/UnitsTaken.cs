/*
 * Models the two ways taking units can end, as a closed pair of records that callers match on.
 */
using System.Collections.Generic;

namespace Stacking.Core;

/// <summary>How taking units onto the bench ended.</summary>
public abstract record UnitsTaken
{
    /// <summary>
    /// The private constructor lets only the nested records derive from it.
    /// </summary>
    private UnitsTaken()
    {
    }

    /// <summary>Every unit landed: those on the bench, and the stacks that moved whole.</summary>
    public sealed record Landed(
        IReadOnlyList<BenchUnit> OnBench, IReadOnlyList<WholePick> Whole) : UnitsTaken;

    /// <summary>Taking failed and was undone: why, and what may still be on the bench.</summary>
    public sealed record PutBack(
        IReadOnlyList<string> Notes, IReadOnlyList<BenchUnit> StillOnBench) : UnitsTaken;
}
