/*
 * Matches messages that begin with the prefix, compared ordinally and case-sensitively.
 */
namespace Stacking.Core;

/// Tells a message about a hook that could not be applied.
public static class HookFailure
{
    public const string Prefix = "could not hook";
    public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}
