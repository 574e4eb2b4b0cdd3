namespace Stacking.Core;

/// <summary>A position on the inventory grid.</summary>
public readonly record struct Cell(int X, int Y);
