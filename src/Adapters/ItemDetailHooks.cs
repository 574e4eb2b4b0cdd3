/*
 * Hooks the action that opens the item details popup with a prefix that decides, from the keys
 * held at the click, whether the popup may open. The prefix's bool is Harmony's skip switch: false
 * stops the game's own opening and true lets it run.
 */
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Keeps the item details popup shut when the keys held at the click ask for a split, so
/// the click underneath does what the keys ask. The keys are reread at the moment of the
/// click, so changing them applies at once.
/// </summary>
internal static class ItemDetailHooks
{
    /// <summary>
    /// False when the popup's opening could not be hooked, so the mod still starts without
    /// this half.
    /// </summary>
    public static bool Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        return Hooks.TryPatch(harmony, typeof(ItemDetailHooks),
            "opening the item details popup",
            () => AccessTools.Method(typeof(Ac_ItemDetailPopup_OpenUI), nameof(Ac_ItemDetailPopup_OpenUI.SendAction)),
            log, prefix: nameof(OpenOnlyWithoutCtrl));
    }

    /// <summary>
    /// A no-op until Apply replaces it, so the prefix can always log.
    /// </summary>
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Set after the first failure, so later failing clicks open the popup without logging again.
    /// </summary>
    private static bool _hasReportedFailure;

    /// <summary>
    /// Off when a split with a shortcut is wanted. A failure while reading the keys opens the
    /// popup after all: that is the popup as the game always had it.
    /// </summary>
    private static bool OpenOnlyWithoutCtrl()
    {
        try
        {
            // ItemClicks.OpensDetails judges the split keys read for this click; its answer is
            // passed straight to Harmony.
            return ItemClicks.OpensDetails(SplitKeys.ForClick());
        }
        catch (Exception error)
        {
            if (!_hasReportedFailure)
                _log($"reading the keys for an item click failed, so the item details open as in the base game: {error}");
            _hasReportedFailure = true;
            return true;
        }
    }
}
