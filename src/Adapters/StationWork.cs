/*
 * The two kinds of station work: taking one item between owners, or sending split stacks back to
 * their owner.
 */
using Stacking.Core;
using System.Collections.Generic;

namespace Stacking.Adapters;

internal abstract record StationWork
{
    private StationWork() { }

    public sealed record TakeOne(long ItemId, long FromOwnerId, long ToOwnerId,
        StationPath Path, Cell BagPos, bool IsSilent, bool AvoidsMold) : StationWork;

    public sealed record SendBack(long FromOwnerId, long StationOwnerId,
        IReadOnlyList<(long ItemId, StackCopy Stack)> Stacks) : StationWork;
}
