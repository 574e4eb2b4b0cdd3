/*
 * Two shred removal modes; Vanilla is the zero default.
 */
namespace Stacking.Core;

public enum ShredRemoval
{
    Vanilla,
    OneUnit,
}
