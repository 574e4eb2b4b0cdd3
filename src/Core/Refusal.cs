/*
 * Six refusal kinds, from NoRoom to Unreadable; NoRoom is the zero default.
 */
namespace Stacking.Core;

public enum Refusal
{
    NoRoom,
    StackFull,
    TooHeavy,
    OtherCondition,
    OwnRules,
    Unreadable,
}
