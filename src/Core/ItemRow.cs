/*
 * One row of the game's item table as plain values, judged from the limit the game first had.
 */
namespace Stacking.Core;

public sealed record ItemRow(
    int Id, int Category, int StackLimit, int Uses, int Life, bool IsCooked, bool IsUsable);
