namespace Stacking.Core;

/// <summary>
/// An item's stack limit and its category, as plain numbers.
/// </summary>
public readonly record struct ItemUse(int StackLimit, int Category);

/// <summary>
/// An occupied stack in a cooking bench: the item it holds, its sub-category, how many units,
/// and the item's use.
/// </summary>
public readonly record struct BenchStack(int ConfigId, int SubCategory, int Count, ItemUse Use);
