/*
 * How a move at a station ended; LeftToVanilla is the zero default. OneUnitIn is another name for
 * Split: one unit went in and the rest stands as its own stack.
 */
namespace Stacking.Core;

public enum StationOutcome
{
    LeftToVanilla,
    Skipped,
    Split,
    SentBack,
    MovedWhole,
    LeftInStation,
    LeftDetached,
    NothingMoved,
    MoveUndone,
    StoppedUnchanged,
    WriteFailed,
    Indistinguishable,
    Unreadable,
    Missing,
    OneUnitIn = Split,
}
