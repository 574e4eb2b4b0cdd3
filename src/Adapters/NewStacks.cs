/*
 * Forces the game's own item adding to open a fresh stack. Start raises a thread-local flag around
 * the caller's add, and a postfix on the item manager's search for a stackable item replaces its
 * answer with null while the flag is up. Apply installs that postfix once.
 */
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;

namespace Stacking.Adapters;

/// <summary>
/// Starts a new stack through the game's own adding: while a start is under way, the
/// game's search for a stack to add onto finds none, so the units land in a stack of
/// their own.
/// </summary>
internal static class NewStacks
{
    /// <summary>
    /// Set around a start only. Thread-local, so a call on another thread is left alone.
    /// </summary>
    [ThreadStatic]
    private static bool _isStarting;

    /// <summary>
    /// False when the search for a stack to add onto could not be hooked, so the mod still
    /// starts without it. Installed once; later calls give the first answer.
    /// </summary>
    public static bool Apply(Harmony harmony, Action<string> log)
    {
        // The ??= patches only on the first call; a failed first attempt is remembered as false
        // and is not retried.
        _isInstalled ??= Hooks.TryPatch(harmony, typeof(NewStacks),
            "starting a new stack",
            () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.FindStackableItem)),
            log, postfix: nameof(NoStackWhileStarting));
        return _isInstalled.Value;
    }

    private static bool? _isInstalled;

    /// <summary>
    /// Opens a new stack. The inner call runs unchanged, so the game does everything it
    /// always does with its own hands.
    /// </summary>
    public static ItemData? Start(Func<ItemData?> add)
    {
        // The flag is lowered in finally, so an add that throws does not leave later searches on
        // this thread finding nothing.
        _isStarting = true;
        try
        {
            return add();
        }
        finally
        {
            _isStarting = false;
        }
    }

    /// <summary>
    /// During a start no existing stack is offered to add onto.
    /// </summary>
    private static void NoStackWhileStarting(ref ItemData? __result)
    {
        // Outside a start, the game's own answer passes through untouched.
        if (_isStarting)
            __result = null;
    }
}
