/*
 * Wraps Harmony patch installation so that a missing or failing target is logged and answered with
 * false instead of stopping the mod. TryPatch resolves the target only when called, builds each
 * patch from a method name on the patches type and installs them all in one call. TryPatchScope
 * uses it twice: first with the close as a finalizer, then, only if that failed, with the close as
 * a postfix.
 */
using System.Reflection;
using HarmonyLib;

namespace Stacking.Adapters;

/// <summary>
/// Patch registration with one failure mode: a hook that cannot be installed says so and the
/// mod carries on.
/// </summary>
internal static class Hooks
{
    /// <summary>
    /// One hook: registered if its target is present and reported if not, so a build
    /// without it still gets the rest.
    /// </summary>
    public static bool TryPatch(Harmony harmony, Type patches, string what,
        Func<MethodBase?> target, Action<string> log,
        string? prefix = null, string? postfix = null, string? finalizer = null)
    {
        try
        {
            // A null target becomes a MissingMethodException here, so it takes the same logged
            // path as a patch Harmony rejects; exceptions from the target delegate itself land
            // there too.
            harmony.Patch(target() ?? throw new MissingMethodException(what),
                prefix: Patch(patches, prefix),
                postfix: Patch(patches, postfix),
                finalizer: Patch(patches, finalizer));
            return true;
        }
        catch (Exception error)
        {
            log("could not hook " + what + ": " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// An opening and a close around one call. The close goes in as a finalizer, so it runs
    /// however the call ends; where that cannot be installed it goes in as a postfix, which
    /// runs on a normal return only.
    /// </summary>
    public static bool TryPatchScope(Harmony harmony, Type patches, string what,
        Func<MethodBase?> target, Action<string> log, string open, string close)
    {
        // The second attempt runs only when the first returned false; a target that is missing
        // fails both, so it is logged twice.
        return TryPatch(harmony, patches, what, target, log, prefix: open, finalizer: close)
            || TryPatch(harmony, patches, what + " (closing on a normal return only)",
                target, log, prefix: open, postfix: close);
    }

    private static HarmonyMethod? Patch(Type patches, string? name)
    {
        // A null name means that kind of patch is not installed.
        return name == null ? null : new HarmonyMethod(patches, name);
    }
}
