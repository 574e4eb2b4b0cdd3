/*
 * Makes a finished cook use up every unit its recipes took from a stack. OpenSettle and
 * CloseSettle wrap SettleCookingResult with a per-thread Settle stamped with its frame. After
 * BuildMatchedEntriesFromRecipeIds, OpenLedger copies each matched recipe's participated counts
 * and the bench item ids into a SettleLedger. Each ResolveConsumeReturnItems call is remembered.
 * Before RemoveItem runs, TakeUsedUnits takes the ledger's extra units off that item's stack and
 * resolves what they leave behind with the remembered arguments. ShowExtraReturns adds those
 * leftovers to the pop-up's list. Only the first four hooks are required; the pop-up hook is
 * optional.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// Using a finished cook's recipes up.
///
/// A finished cook opens a settle for its frame. The recipes it matched give a ledger of
/// the units each one used. When the game removes a used item, the extra units the ledger
/// gives it are taken off its stack, and what they leave behind is added to the pop-up
/// that lists what the cook left behind.
internal static class CookingSettle
{
    /// The pop-up listing logs the first few failures and then goes quiet, since a broken
    /// signature would otherwise repeat on every settle.
    private const int MaxLoggedPopUpFailures = 3;

    /// Open while a finished cook settles.
    [ThreadStatic] private static Settle? _settle;
    /// <summary>
    /// A no-op until Apply sets it.
    /// </summary>
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Counts pop-up failures for the session; only the first MaxLoggedPopUpFailures of them write
    /// a line.
    /// </summary>
    private static int _popUpFailures;

    /// <summary>
    /// Hooks are tried in order, and a failure returns false at once, so Cooking leaves its switch
    /// off.
    /// </summary>
    public static bool Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        if (!Hooks.TryPatchScope(harmony, typeof(CookingSettle), "a finished cook",
                () => AccessTools.Method(typeof(Furniture), nameof(Furniture.SettleCookingResult)), log,
                nameof(OpenSettle), nameof(CloseSettle)))
        {
            return false;
        }

        // After it returns, since the matched recipes it builds carry the tally each one used.
        if (!Hooks.TryPatch(harmony, typeof(CookingSettle), "the recipes a cook used",
                () => AccessTools.Method(typeof(Furniture), nameof(Furniture.BuildMatchedEntriesFromRecipeIds)), log,
                null, nameof(OpenLedger), null))
        {
            return false;
        }

        if (!Hooks.TryPatch(harmony, typeof(CookingSettle), "what a used item leaves behind",
                () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.ResolveConsumeReturnItems)), log,
                null, nameof(RememberReturnCall), null))
        {
            return false;
        }

        // The overload taking one long, the item's instance id, which TakeUsedUnits receives as
        // itemInstanceId.
        if (!Hooks.TryPatch(harmony, typeof(CookingSettle), "removing an item",
                () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.RemoveItem), [typeof(long)]), log,
                nameof(TakeUsedUnits), null, null))
        {
            return false;
        }

        // Only the listing: a cook settles the same when this is missing.
        Hooks.TryPatch(harmony, typeof(CookingSettle), "the pop-up listing what a cook left behind",
            () => AccessTools.Method(typeof(ItemManager), nameof(ItemManager.NotifyConsumeReturnPop)), log,
            nameof(ShowExtraReturns), null, null);
        // True even when the pop-up hook failed, since settling does not depend on it.
        return true;
    }

    private static void OpenSettle()
    {
        // Replaces any settle left over from an earlier cook.
        _settle = new Settle(Time.frameCount);
    }

    // Not reached when an exception kills the state between open and close, which is why
    // the settle also carries its frame.
    private static void CloseSettle()
    {
        _settle = null;
    }

    private static void OpenLedger(Il2CppSystem.Collections.Generic.List<ItemData>? workbenchItems,
        Il2CppSystem.Collections.Generic.List<Furniture.MatchedRecipeEntry>? __result)
    {
        // Current drops a settle stamped with an earlier frame, so a stale one never gets a
        // ledger.
        var settle = Current();
        if (settle is null || workbenchItems is null || __result is null)
        {
            return;
        }

        try
        {
            // A throw leaves Ledger null, so TakeUsedUnits does nothing for this cook.
            settle.Ledger = SettleLedger.Open(NeedPerRecipe(__result), BenchItemIds(workbenchItems));
        }
        catch (Exception ex)
        {
            Cooking.Stop("reading the recipes a cook used", ex);
        }
    }

    // After the game resolved what an item leaves behind, so the extra units taken with it
    // resolve with the same arguments.
    private static void RememberReturnCall(int itemConfigId, long ownerId, bool skipBurnableWaste)
    {
        // Remembered only inside a settle; lookups made outside a cook are ignored.
        if (_settle is { } settle)
        {
            settle.LastReturnCall = new ReturnCall(itemConfigId, ownerId, skipBurnableWaste);
        }
    }

    private static void TakeUsedUnits(ItemManager __instance, long itemInstanceId)
    {
        var settle = _settle is null ? null : Current();
        if (settle?.Ledger is null)
        {
            return;
        }

        // Read before the try, so the finally below clears it whatever happens.
        var call = settle.LastReturnCall;
        try
        {
            var item = __instance.GetItemData(itemInstanceId);
            var config = item is null ? null : GameSingleton.Existing<ConfigManager>()?.Get_Config_Item(item.ItemConfigId);
            if (item is null || config is null)
            {
                return;
            }

            // The ledger decides how many units beyond the game's own removal this item gave, from
            // its instance id, config, current count and stack use.
            var extra = settle.Ledger.ExtraUnits(itemInstanceId, item.ItemConfigId, item.ItemCount,
                Cooking.UseOf(config));
            // Zero or less means the game's removal already covers what was used.
            if (extra <= 0)
            {
                return;
            }

            var before = item.ItemCount;
            // Trace: with a stack of 5 and extra 3, the stack drops by 3, and 2 is recorded
            // through StackCounts.Expect as the count now expected on the item.
            __instance.DecreaseItemCount(item, extra);
            StackCounts.Expect(item, before - extra);

            // Leftovers are resolved only when the remembered lookup was for this item's config. A
            // lookup for another item adds none, though the units are still taken.
            if (call?.ItemConfigId == item.ItemConfigId)
            {
                settle.ExtraReturns.AddRange(ReturnsFor(__instance, call.Value, extra));
            }
        }
        catch (Exception ex)
        {
            Cooking.Stop("taking the units a cook used", ex);
        }
        finally
        {
            // Forgotten after every handled removal, so the next item never reuses this item's
            // lookup.
            settle.LastReturnCall = null;
        }
    }

    private static void ShowExtraReturns(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>? consumeReturns)
    {
        // Only inside a settle with leftovers to add and a list to add them to.
        if (_settle is not { } settle || settle.ExtraReturns.Count == 0 || consumeReturns is null)
        {
            return;
        }

        try
        {
            // Bag space came from the decrement, so these are never taken back out.
            foreach (var result in settle.ExtraReturns)
            {
                // Each unit's list is added entry by entry, so two units burning down to the same
                // item show as two entries.
                for (var i = 0; i < result.Count; i++)
                {
                    consumeReturns.Add(result[i]);
                }
            }
        }
        catch (Exception ex)
        {
            // The items stay in the bag either way; only the listing is lost.
            _popUpFailures++;
            if (_popUpFailures <= MaxLoggedPopUpFailures)
            {
                _log($"listing what a cook left behind failed, the items are still in the bag (logged {_popUpFailures} of {MaxLoggedPopUpFailures}): {ex}");
            }
        }
        finally
        {
            // This pass's wasted units could repeat every frame the listing stays open.
            settle.ExtraReturns.Clear();
        }
    }

    private static Settle? Current()
    {
        var settle = _settle;
        // Same frame rule as the planner's plan: a settle from an earlier frame is cleared and
        // never used again.
        if (settle is null || settle.Frame == Time.frameCount)
        {
            return settle;
        }

        _settle = null;
        return null;
    }

    private static List<IReadOnlyDictionary<int, int>> NeedPerRecipe(Il2CppSystem.Collections.Generic.List<Furniture.MatchedRecipeEntry> matched)
    {
        var need = new List<IReadOnlyDictionary<int, int>>(matched.Count);
        for (var i = 0; i < matched.Count; i++)
        {
            // Entries without counts are skipped, so the list can be shorter than the matched
            // entries.
            if (matched[i]?.ParticipatedCounts is { } tally)
            {
                need.Add(Copy(tally));
            }
        }

        return need;
    }

    private static Dictionary<int, int> Copy(Il2CppSystem.Collections.Generic.Dictionary<int, int> tally)
    {
        var copy = new Dictionary<int, int>(tally.Count);
        // The Il2Cpp dictionary is walked with its own enumerator and copied into a managed one
        // that the ledger keeps after the cook.
        var lines = tally.GetEnumerator();
        while (lines.MoveNext())
        {
            var line = lines.Current;
            copy[line.Key] = line.Value;
        }

        return copy;
    }

    private static List<long> BenchItemIds(Il2CppSystem.Collections.Generic.List<ItemData> items)
    {
        var ids = new List<long>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            // Null entries are skipped.
            if (items[i] is { } item)
            {
                ids.Add(item.InstanceId);
            }
        }

        return ids;
    }

    /// What the extra units leave behind, resolved once per extra unit with the arguments
    /// of the cook's last lookup, so each one is decided the way the game would decide
    /// a cook that had more of that ingredient to use. Each list is kept on its own, since
    /// two leftovers could burn down to the same item and the listing shows one per unit.
    private static List<Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>> ReturnsFor(ItemManager items, ReturnCall call, int units)
    {
        var results = new List<Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>>();
        // One lookup per extra unit: 3 extra units make up to three lookups, and null or empty
        // results are dropped.
        for (var i = 0; i < units; i++)
        {
            var result = items.ResolveConsumeReturnItems(call.ItemConfigId, call.OwnerId, call.SkipBurnableWaste);
            if (result is { Count: > 0 })
            {
                results.Add(result);
            }
        }

        return results;
    }

    /// <summary>
    /// The arguments of one ResolveConsumeReturnItems call, replayed by ReturnsFor.
    /// </summary>
    private readonly record struct ReturnCall(int ItemConfigId, long OwnerId, bool SkipBurnableWaste);

    /// <summary>
    /// One cook's state, stamped with the frame it was opened on.
    /// </summary>
    private sealed class Settle(int frame)
    {
        public int Frame { get; } = frame;

        /// Null when the ledger could not be read at open: a stack's leftover then
        /// decrements to zero as it does without this.
        public SettleLedger? Ledger { get; set; }

        /// The arguments of the cook's most recent lookup of what an item leaves behind.
        /// Forgotten after each removal the settle handles, rather than reused for a later
        /// item's return.
        public ReturnCall? LastReturnCall { get; set; }

        /// Filled when extra units are taken and handed to the pop-up listing, which then
        /// clears it.
        public List<Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>> ExtraReturns { get; } = new();
    }
}
