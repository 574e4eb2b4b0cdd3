namespace Stacking.Core;

/// <summary>One unit taken onto the bench, and the container it came from.</summary>
public readonly record struct BenchUnit(long UnitId, long FromOwnerId);
