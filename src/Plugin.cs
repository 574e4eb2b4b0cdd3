/*
 * Reads the per-category stack limits and two feature switches from the settings, opens a log
 * file, and then applies Harmony patches in a fixed order where later steps depend on earlier
 * results. The result of StackGuard.Apply decides whether stacks are kept out of stations, and it
 * is also passed to the LimitWriter. Limits are recomputed from the current setting values inside
 * the OptionalLive.Watch callback and handed to that writer. Static fields on StackTicker and
 * SplitTicker are set before their components are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Stacking.Adapters;
using Stacking.Core;

namespace Stacking;

/// <summary>
/// The id and version here repeat the Guid and Version constants: Guid names the Harmony instance
/// and Version goes into the log's start line, so change all of them together.
/// </summary>
[global::BepInEx.BepInPlugin("com.dev.lorrinex.stacking", "Stacking", "0.8.1")]
[global::BepInEx.BepInDependency("com.dev.lorrinex.exiledtoolkit", ">=0.11.0")]
public sealed class Plugin : BasePlugin
{
    private const string Guid = "com.dev.lorrinex.stacking";
    private const string Version = "0.8.1";

    public override void Load()
    {
        var limitEntries = BindLimits();
        OptionalUiSize.Bind(Config);

        // The value is read once, here in Load, so a change made during a session has no effect
        // until the plugin loads again.
        var countWholeStacks = Config.Bind("Cooking", "CountWholeStacks", true,
            new ConfigDescription(
                "On: a cooking bench counts every item in a stack as an ingredient, like loose items, "
                + "and the finished cook uses up the items its dishes took. Off: a stack counts as one "
                + "ingredient, as in the base game. Takes effect at the next game start.\n"
                + "开启：烹饪家具把堆叠里的每一件都算作食材，和散放的物品一样，烹饪完成时扣除菜品用掉的数量。"
                + "关闭：一个堆叠只算一份食材，与原版游戏相同。下次启动游戏时生效。",
                null, "ModManager.Restart")).Value;
        var splitStacks = Config.Bind("Splitting", "Enabled", true,
            new ConfigDescription(
                "Hold Shift while you drop a stack to move half, Ctrl to move one, or Ctrl+Shift to "
                + "choose how many; a right-click with the same keys splits the stack onto the nearest "
                + "free spot in the same bag or storage. Off: drags and right-clicks work as in the base "
                + "game. Takes effect at the next game start.\n"
                + "拖拽放下堆叠时按住 Shift 移动一半，按住 Ctrl 移动 1 件，按住 Ctrl+Shift 自选数量；"
                + "按住同样的键右键点击，会把堆叠拆分到同一背包或储物空间里最近的空位。关闭：拖拽和右键与原版游戏相同。"
                + "下次启动游戏时生效。",
                null, "ModManager.Restart")).Value;
        var harmony = new Harmony(Guid);

        // The log file sits in the BepInEx root folder; it is trimmed and started before the first
        // Write call.
        var log = new StackLog(Log, System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "stacking.log"));
        log.TrimIfLarge();
        log.Start();
        log.Write("===== Stacking " + Version + " started");

        // guarded is used twice below: it gates KeepStacksOutOfStations and is passed to the
        // LimitWriter.
        var guarded = StackGuard.Apply(harmony, log.Write, log.WriteFileOnly);
        BagAddFreshness.Apply(harmony, log.Write, log.WriteFileOnly);

        if (countWholeStacks)
        {
            Cooking.Apply(harmony, log.Write);
        }
        else
        {
            log.Write("cooking counts a stack as one ingredient: Cooking/CountWholeStacks is off");
        }

        // Station patches build on the stack guard, so they are skipped entirely when it could not
        // be applied.
        if (guarded)
        {
            KeepStacksOutOfStations(harmony, log);
        }

        ShredderStacks.Apply(harmony, log.Write, log.WriteFileOnly);
        // StackTicker reads Log and Writer from static fields, so both are assigned before
        // AddComponent creates it; Mover is assigned only when every station patch applied.
        StackTicker.Log = log.Write;
        var writer = new LimitWriter(guarded, log.Write, log.WriteFileOnly);
        // The callback rebuilds the wanted limits from the entries' current values, gives them to
        // the writer and logs them; an entry that clamps to 0 or below drops out, so its category
        // keeps the game's limit.
        OptionalLive.Watch(() =>
        {
            var wanted = WantedLimits(limitEntries);
            writer.UseLimits(wanted);
            log.Write("stack limits: " + Describe(wanted));
        }, limitEntries.Values.ToArray<ConfigEntryBase>());
        StackTicker.Writer = writer;
        AddComponent<StackTicker>();

        if (ItemDetailHooks.Apply(harmony, log.Write))
        {
            log.Write("a Ctrl-click on an item opens no item details");
        }

        // Returning here means StackSplitting is never patched and no SplitTicker is added.
        if (!splitStacks)
        {
            log.Write("stacks are not split: Splitting/Enabled is off");
            return;
        }

        // SplitTicker is added only when the splitting patches report success.
        if (StackSplitting.Apply(harmony, log.Write, log.WriteFileOnly))
        {
            SplitTicker.Log = log.Write;
            AddComponent<SplitTicker>();
        }
    }

    /// <summary>
    /// Patches the station guard and what builds on it. Nothing more is patched when new stacks
    /// cannot be started or the station guard cannot be applied.
    /// </summary>
    private static void KeepStacksOutOfStations(Harmony harmony, StackLog log)
    {
        // Order matters: without NewStacks the units kept out would have nowhere to go, so the
        // guard is never applied; the same mover instance is shared by StationGuard, StackTicker
        // and CraftingFill.
        if (!NewStacks.Apply(harmony, log.Write))
        {
            log.Write("stacks can go into cooking and crafting stations whole this session: "
                + "the units kept out could not start a stack of their own");
            return;
        }
        var mover = new StationMover(log.Write, log.WriteFileOnly);
        if (!StationGuard.Apply(harmony, mover, log.Write, log.WriteFileOnly))
        {
            return;
        }
        StackTicker.Mover = mover;
        ScreenRefresh.Apply(harmony, log.Write);
        CraftingFill.Apply(harmony, mover, log.Write, log.WriteFileOnly);
    }

    /// <summary>
    /// Binds one entry in the StackLimits section for each ItemCategory value except 0, named after
    /// the enum and keyed by its int value; the default comes from StackCategories.For.
    /// </summary>
    private Dictionary<int, ConfigEntry<int>> BindLimits()
    {
        var entries = new Dictionary<int, ConfigEntry<int>>();
        foreach (var category in Enum.GetValues(typeof(GameCore.HotUpdate.ItemCategory))
                     .Cast<GameCore.HotUpdate.ItemCategory>()
                     .Where(c => (int)c != 0))
        {
            var setting = StackCategories.For((int)category, category.ToString());
            entries[(int)category] = Config.Bind(
                "StackLimits",
                category.ToString(),
                setting.Default,
                StackCategories.Describe(setting));
        }
        return entries;
    }

    /// <summary>
    /// Clamps each entry and keeps only positive limits, so the result can be empty.
    /// </summary>
    private static Dictionary<int, int> WantedLimits(Dictionary<int, ConfigEntry<int>> entries)
    {
        var wanted = new Dictionary<int, int>();
        foreach (var (category, entry) in entries)
        {
            var limit = StackLimits.Clamp(entry.Value);
            if (limit > 0)
            {
                wanted[category] = limit;
            }
        }
        return wanted;
    }

    /// <summary>
    /// Produces entries such as "&lt;category name&gt; &lt;limit&gt;" joined by ", ", or a fixed
    /// notice when nothing is set.
    /// </summary>
    private static string Describe(Dictionary<int, int> wantedByCategory)
    {
        if (wantedByCategory.Count == 0)
        {
            return "no limits set, the game's limits stand";
        }
        return string.Join(", ", wantedByCategory.Select(pair =>
            $"{(GameCore.HotUpdate.ItemCategory)pair.Key} {pair.Value}"));
    }
}

/// <summary>
/// Moves of single units between owners.
/// </summary>
public static class UnitMoves
{
    /// <summary>
    /// Moves one unit of an item from one owner to another. See `StationGuard.MoveOne`.
    /// </summary>
    public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId)
        => StationGuard.MoveOne(itemId, fromOwnerId, toOwnerId);
}
