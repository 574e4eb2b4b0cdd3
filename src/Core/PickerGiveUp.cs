/*
 * Three ways of giving up on a picker; NeverAppeared is the zero default.
 */
namespace Stacking.Core;

public enum PickerGiveUp
{
    NeverAppeared,
    StoppedAnswering,
    LeftOpen,
}
