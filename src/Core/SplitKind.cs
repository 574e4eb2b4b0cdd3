/*
 * What a drag or click asks of a stack; None is the zero default. SplitView, JoinBack and Unit are
 * other names some callers give the same keys.
 */
namespace Stacking.Core;

public enum SplitKind
{
    None,
    One,
    Half,
    Choose,
    Join,
    SplitView = Half,
    JoinBack = One,
    Unit = One,
}
