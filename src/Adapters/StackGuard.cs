/*
 * Hooks the game's stack search and its add calls so that newly stackable items only join stacks
 * that StackIdentity accepts. Each add hook records the incoming item's freshness in a
 * thread-local slot, and its postfix puts the previous value back. The search prefix wraps the
 * game's predicate so mismatched stacks are skipped during the search; if wrapping ever throws,
 * the postfix refuses mismatched results instead. Items that never spoil get a second search with
 * the map-preset flag flipped. Apply installs all of this and returns false when the search itself
 * cannot be hooked.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;

namespace Stacking.Adapters;

/// <summary>
/// Keeps newly-stackable items apart unless they share freshness and uses.
/// <para>
/// The search is narrowed through its own predicate rather than filtered afterwards, so
/// the game goes on looking past a mismatched stack. Only if the predicate cannot be
/// replaced is a mismatched result refused after the fact.
/// </para>
/// </summary>
internal static class StackGuard
{
    private const float SecondsPerHour = 3600f;

    /// <summary>
    /// Config ids whose stacking this guard governs. The set stays empty until assigned, so nothing
    /// is guarded before then.
    /// </summary>
    internal static IReadOnlySet<int> NewlyStackable = new HashSet<int>();

    /// <summary>
    /// Ids passed to StackIdentity as never spoiling, and the only ones that get the second search
    /// with the opposite map flag.
    /// </summary>
    internal static IReadOnlySet<int> NeverSpoils = new HashSet<int>();

    private static Action<string> _log = _ => { };
    private static Action<string> _logFileOnly = _ => { };

    /// <remarks>
    /// The freshness of the item being added, for searches whose predicate does not name
    /// it. An add that ends restores what it found rather than clearing it, so a nested
    /// add hands it back to its caller.
    /// </remarks>
    [ThreadStatic]
    private static Freshness? _adding;
    [ThreadStatic]
    private static bool _isSearchingOtherMapFlag;

    /// <summary>
    /// Cleared for good the first time wrapping a predicate throws; from then on RefuseMismatch
    /// does the checking after the search.
    /// </summary>
    private static bool _canNarrowSearch = true;

    private static int _failures;
    private static int _decisionsLogged;
    /// <summary>
    /// Caps on what is logged: three failures to the main log, and ten join decisions to the file
    /// only.
    /// </summary>
    private const int MaxLoggedFailures = 3;
    private const int MaxLoggedDecisions = 10;

    public static bool Apply(
        HarmonyLib.Harmony harmony,
        Action<string> log,
        Action<string> logFileOnly)
    {
        _log = log;
        _logFileOnly = logFileOnly;

        // The search hook is required. Without it the add hooks are never installed and Apply
        // reports false.
        if (!TryPatch(harmony, "the stack search", () => HarmonyLib.AccessTools.Method(typeof(ItemManager), "FindStackableItem"),
                "OnlyMatchingFreshness", "RefuseOtherFreshness"))
        {
            log("could not guard the stack search, so items the game never stacked keep a limit of 1");
            return false;
        }

        // A failing add hook does not stop Apply; searches reached through that add path then see
        // whatever _adding already holds.
        TryPatch(harmony, "adding to a bag", () => HarmonyLib.AccessTools.Method(typeof(ItemManager),
            "TryAddItemToBag"), "RememberAdd", "ForgetAdd");
        TryPatch(harmony, "adding an item", () => AddItemOverload(true), "RememberAdd", "ForgetAdd");
        TryPatch(harmony, "adding a plain item", () => AddItemOverload(false), "RememberPlainAdd",
            "ForgetAdd");

        log("items that are newly stackable only join stacks of the same freshness and uses");
        return true;
    }

    private static bool TryPatch(HarmonyLib.Harmony harmony, string what, Func<System.Reflection.MethodBase?> target,
        string prefix, string? postfix = null) =>
        Hooks.TryPatch(harmony, typeof(StackGuard), what, target, _log, prefix, postfix);

    /// <remarks>
    /// The <c>AddItem</c> overload that takes a use count, or the one that does not.
    /// </remarks>
    private static System.Reflection.MethodInfo AddItemOverload(bool hasUses) =>
        HarmonyLib.AccessTools.GetDeclaredMethods(typeof(ItemManager))
            .Single(m => m.Name == "AddItem" && m.GetParameters().Any(p => p.Name == "useTimes") == hasUses);

    /// <summary>
    /// The previous value travels through Harmony's state and comes back in ForgetAdd, so nested
    /// adds unwind in order. The fraction is recorded as 0 because AddItem takes none.
    /// </summary>
    private static void RememberAdd(int startTime, int timeLeft, int useTimes,
        float timeScale, int maxUseTimes, out Freshness? __state)
    {
        __state = _adding;
        _adding = new Freshness(startTime, timeLeft, 0f, timeScale, useTimes, maxUseTimes);
    }

    private static void RememberPlainAdd(int startTime, int timeLeft,
        out Freshness? __state)
    {
        __state = _adding;
        // The plain overload has no use or scale arguments, so it records 0 uses out of 0 at scale
        // 1.
        _adding = new Freshness(startTime, timeLeft, 0f, 1f, 0, 0);
    }

    private static void ForgetAdd(Freshness? __state)
    {
        _adding = __state;
    }

    private static void OnlyMatchingFreshness(int itemConfigId,
        ref Il2CppSystem.Func<ItemData, bool> extraPredicate)
    {
        // Returns early during the second search, after wrapping has once failed, and for items
        // not in NewlyStackable.
        if (_isSearchingOtherMapFlag || !_canNarrowSearch || !NewlyStackable.Contains(itemConfigId)) return;

        try
        {
            // The game's predicate is captured before being replaced, so the wrapper can still
            // call it first.
            var gameCheck = extraPredicate;
            // The incoming freshness and the clock are read once per search, so every candidate
            // stack is judged against the same values.
            var incoming = Incoming(gameCheck);
            var now = NowHours();

            // The managed lambda is converted into an Il2Cpp delegate so that the game's native
            // search can call it.
            extraPredicate = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Func<ItemData, bool>>(
                (Func<ItemData, bool>)(stack => CanJoin(itemConfigId, gameCheck, incoming, now, stack)));
        }
        catch (Exception ex)
        {
            _canNarrowSearch = false;
            _log($"could not narrow the stack search, mismatched stacks are refused instead: {ex.Message}");
        }
    }

    private static void RefuseOtherFreshness(ItemManager __instance, long ownerId, int itemConfigId,
        Il2CppSystem.Func<ItemData, bool> extraPredicate, bool polluted, bool isMapPreset, ref ItemData? __result)
    {
        if (!NewlyStackable.Contains(itemConfigId)) return;

        // This acts only in the fallback mode; otherwise the narrowed search has already passed
        // over mismatched stacks.
        RefuseMismatch(itemConfigId, extraPredicate, ref __result);

        // When nothing joinable turned up, an item that never spoils is searched for again among
        // stacks with the opposite map-preset flag.
        if (__result == null)
            __result = SearchOtherMapFlag(__instance, ownerId, itemConfigId, extraPredicate, polluted, isMapPreset);
    }

    /// <remarks>
    /// Only when the search could not be narrowed: the stack it found is then checked
    /// here, and dropped if it does not match.
    /// </remarks>
    private static void RefuseMismatch(int itemConfigId, Il2CppSystem.Func<ItemData, bool> extraPredicate,
        ref ItemData? found)
    {
        if (_canNarrowSearch || found == null) return;

        try
        {
            if (!Matches(itemConfigId, Incoming(extraPredicate), NowHours(), found)) found = null;
        }
        catch (Exception ex)
        {
            Fail("refusing a stack", ex);
            // A check that throws counts as a mismatch, so the item starts a new stack.
            found = null;
        }
    }

    private static ItemData? SearchOtherMapFlag(ItemManager items, long ownerId,
        int itemConfigId, Il2CppSystem.Func<ItemData, bool> extraPredicate, bool polluted, bool isMapPreset)
    {
        // The second search runs this same patched method, so its own postfix returns null here
        // instead of searching again.
        if (_isSearchingOtherMapFlag || !NeverSpoils.Contains(itemConfigId)) return null;
        _isSearchingOtherMapFlag = true;
        // The finally clears the flag even when the search throws.
        try { return items.FindStackableItem(ownerId, itemConfigId, extraPredicate, polluted, !isMapPreset); }
        catch (Exception ex) { Fail("searching stacks found on the map", ex); return null; }
        finally { _isSearchingOtherMapFlag = false; }
    }

    private static bool CanJoin(int itemConfigId, Il2CppSystem.Func<ItemData, bool> gameCheck,
        Freshness? incoming, float? now, ItemData stack)
    {
        // A null game predicate counts as passing. An exception from either check rejects that
        // stack.
        try { return (gameCheck == null || gameCheck.Invoke(stack)) && Matches(itemConfigId, incoming, now, stack); }
        catch (Exception ex) { Fail("checking a stack", ex); return false; }
    }

    private static bool Matches(int itemConfigId, Freshness? incoming, float? now, ItemData stack)
    {
        var match = StackIdentity.CanJoin(incoming, Read(stack), now, NeverSpoils.Contains(itemConfigId));
        // Only the first ten decisions are written, and only to the plugin's own file.
        if (_decisionsLogged < MaxLoggedDecisions)
        {
            _decisionsLogged++;
            _logFileOnly(
                $"item {itemConfigId}: {(match ? "joins" : "does not join")} a stack (incoming {Describe(incoming)}, stack {Describe(Read(stack))}, now {now?.ToString("0.0") ?? "unknown"}h)");
        }

        return match;
    }

    /// <remarks>
    /// The item the game's own predicate was built for, or the one being added where the
    /// predicate names none.
    /// </remarks>
    private static Freshness? Incoming(Il2CppSystem.Func<ItemData, bool> gameCheck)
    {
        // Reads the item from the closure object behind the game's predicate, trying its two
        // closure types; any other target falls back to _adding.
        var target = gameCheck?.Target;
        var item = target?.TryCast<ItemManager.__c__DisplayClass100_0>()?.item
            ?? target?.TryCast<ItemManager.__c__DisplayClass93_0>()?.item;
        return item == null ? _adding : Read(item);
    }

    internal static float? NowHours()
    {
        if (!BaseSingleton<BattleLogicWorld>.IsInstanceCreated) return null;
        var world = BaseSingleton<BattleLogicWorld>.Instance;
        var timer = world._GameTimeManager;
        // Total game seconds divided by 3600, so 7200 seconds gives 2.0 hours. The result is null
        // when no world or timer exists.
        return timer == null ? null : (float)(timer.GetTotalSeconds() / SecondsPerHour);
    }

    internal static Freshness Read(ItemData item) =>
        new(item.StartTime, item.TimeLeft, item.TimeLeftFrac, item.TimeScale, item.UseTimes, item.MaxUseTimes);

    private static string Describe(Freshness? freshness) => freshness is { } f
        ? $"expires {f.ExpiresAt:0.0}h x{f.TimeScale:0.##}, uses {f.UseTimes}/{f.MaxUseTimes}"
        : "unknown";

    private static void Fail(string what, Exception ex)
    {
        _failures++;
        if (_failures <= MaxLoggedFailures)
            _log($"{what} failed, the item starts a new stack (logged {_failures} of {MaxLoggedFailures}): {ex}");
    }
}
