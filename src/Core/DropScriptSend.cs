/*
 * Three send choices; Nothing is the zero default.
 */
namespace Stacking.Core;

public enum DropScriptSend
{
    Nothing,
    Check,
    Script,
}
