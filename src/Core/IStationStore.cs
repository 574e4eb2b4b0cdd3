/*
 * Contract for station items: finding an item, checking station owners, reading counts in a bag or
 * on the ground, setting counts, moving, adding and removing stacks, copying freshness, and
 * finding a free cell near a given one.
 */
using System.Collections.Generic;

namespace Stacking.Core;

public interface IStationStore
{
    ItemLookup Find(long itemId);

    bool IsStation(long ownerId);

    IReadOnlyDictionary<long, int> CountsIn(long ownerId);

    void SetCount(long itemId, int count);

    void MoveTo(long itemId, long ownerId, Cell at);

    long? AddStack(long ownerId, Cell at, int units);

    IReadOnlyDictionary<long, int> CountsOnGround();

    void CopyFreshness(long stackId);

    void Remove(long itemId);

    Cell? FreeCell(long ownerId, long itemId, Cell near);
}
