/*
 * Three drop-key replies; Drop is the zero default.
 */
namespace Stacking.Core;

public enum DropKeyReply
{
    Drop,
    Split,
    Swallow,
}
