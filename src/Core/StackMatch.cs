/*
 * Three ways a stack can meet another; Same is the zero default.
 */
namespace Stacking.Core;

public enum StackMatch
{
    Same,
    OtherItem,
    OtherCondition,
}
