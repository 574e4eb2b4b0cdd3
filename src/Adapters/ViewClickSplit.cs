/*
 * Patches the string-taking SendAction of every station view's item-click action listed in Views,
 * so a Shift or Ctrl right-click can split a stack. The click JSON is parsed, and
 * ItemClicks.SplitsInView decides, from the held modifier and whether the stack lies in the
 * leading character's bag, whether to split. A split goes beside the stack, at its own cell and in
 * its own bag. Every other click, and any failure, lets the view's own action run.
 */
using System;
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Splits a stack in the player's bag with a Shift or Ctrl right-click in a
/// station view. Every view sends its clicks through its own item-click
/// action, and it is that action's <c>SendAction</c> this patches.
/// </summary>
internal static class ViewClickSplit
{
    /// <summary>A split the view is asked not to do is logged this many times and then hushed.</summary>
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// Never reset, so only the first three failures of a session are logged.
    /// </summary>
    private static int _failures;

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;

        // Collects the labels whose patch took; a view whose action lacks the method is left out.
        List<string> views = [];
        foreach ((string label, Type click) in Views)
        {
            if (Hooks.TryPatch(harmony, typeof(ViewClickSplit), "clicking an item in " + label,
                    () => AccessTools.Method(click, "SendAction", [typeof(string)]),
                    log, nameof(SplitInsteadOfClick)))
            {
                views.Add(label);
            }
        }

        // One summary line is logged, naming the patched views or saying that none were.
        log(views.Count == 0
            ? "a right-click with Shift or Ctrl does not split in any station view this session"
            : "a right-click with Shift or Ctrl also splits a stack in your bag in the views of " +
              string.Join(", ", views));
    }

    /// <summary>
    /// The parameter name matches the patched method's own, which Harmony needs in order to pass
    /// the argument in.
    /// </summary>
    private static bool SplitInsteadOfClick(string JsonData)
    {
        try
        {
            // Clicks that cannot be parsed go to the view unchanged.
            if (ItemClicks.ParseViewClick(JsonData) is not { } click)
            {
                return true;
            }

            SplitKind kind = SplitKeys.ForClick();
            // When no character is loaded, PlayersBag is null and the bag comparison is false, so
            // SplitsInView is told the stack is not in the player's bag.
            if (SplitScene.LiveItems()?.GetItemData(click.ItemId) is not { } stack ||
                !ItemClicks.SplitsInView(click, kind, stack.OwnerId == PlayersBag()))
            {
                return true;
            }

            // At its own cell, in its own bag.
            Cell at = new(stack.BagPos.x, stack.BagPos.y);
            SplitRequest request = new(stack.InstanceId, stack.OwnerId, stack.OwnerId, kind,
                at, null, true, null);

            // The result goes straight back to Harmony: false skips the view's click.
            return SplitHooks.RunsOriginal(request);
        }
        catch (Exception ex)
        {
            Fail(ex);
            // On any exception, the view's own click runs.
            return true;
        }
    }

    /// <summary>The player's bag; null where no character has loaded.</summary>
    private static long? PlayersBag() =>
        GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.LeadingRoleId;

    private static void Fail(Exception ex)
    {
        _failures++;
        if (_failures <= MaxLoggedFailures)
        {
            _log(
                $"splitting a right-clicked stack in a station view failed, the click does what the game does (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }

    /// <summary>
    /// Every station view whose item clicks are patched, with the label it is
    /// logged under.
    /// </summary>
    private static readonly (string Label, Type Click)[] Views =
    [
        ("the crafting table", typeof(Ac_ToolTable_ItemClick)),
        ("brewing", typeof(Ac_Brew_ItemClick)),
        ("cooking", typeof(Ac_Cooking_ItemClick)),
        ("the shredder", typeof(Ac_Shredder_ItemClick)),
        ("the compressor", typeof(Ac_Compressor_ItemClick)),
        ("dyeing", typeof(Ac_Dye_ItemClick)),
        ("the drone hub", typeof(Ac_DroneHub_ItemClick)),
        ("greenhouse building", typeof(Ac_GreenhouseBuild_ItemClick)),
        ("the aid depot", typeof(Ac_AidDepot_ItemClick)),
        ("traps", typeof(Ac_TrapPanel_ItemClick)),
        ("the rat cage", typeof(Ac_RatCage_ItemClick)),
        ("the heater", typeof(Ac_Heater_ItemClick)),
        ("the fuel generator", typeof(Ac_FuelGenerator_ItemClick)),
        ("the material rack", typeof(Ac_MaterialRack_ItemClick)),
    ];

    private static Action<string> _log = _ => { };
}
