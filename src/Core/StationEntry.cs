/*
 * Two ways a stack goes into a station; Vanilla is the zero default.
 */
namespace Stacking.Core;

public enum StationEntry
{
    Vanilla,
    OneUnit,
}
