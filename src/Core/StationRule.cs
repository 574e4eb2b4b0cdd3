namespace Stacking.Core;

/// The decisions for a stack moved into a station, or taken back out of one.
public static class StationRule
{
    /// Puts one unit in when a stack meets all of these:
    /// it goes into a station from outside its own bag;
    /// it holds more than one unit;
    /// it is newly stackable;
    /// it has no weight of its own.
    /// Otherwise the move is left to the game.
    public static StationEntry Entry(bool isIntoStation, bool isWithinOneBag, int count,
        bool isNewlyStackable, bool hasOwnWeight)
        => isIntoStation && !isWithinOneBag && count > 1 && isNewlyStackable && !hasOwnWeight
            ? StationEntry.OneUnit
            : StationEntry.Vanilla;

    /// The same decision for a click into a feeder. Here it does not matter whether the item
    /// is newly stackable.
    public static StationEntry ClickEntry(bool isIntoFeeder, bool isWithinOneBag, int count,
        bool hasOwnWeight)
        => isIntoFeeder && !isWithinOneBag && count > 1 && !hasOwnWeight
            ? StationEntry.OneUnit
            : StationEntry.Vanilla;

    /// How many units of a stack in a station go back out. That is all but one, when the
    /// stack is newly stackable, has no weight of its own and holds more than one unit.
    /// Otherwise it is none.
    public static int UnitsToSendBack(int count, bool isNewlyStackable, bool hasOwnWeight)
        => isNewlyStackable && !hasOwnWeight && count > 1 ? count - 1 : 0;
}
