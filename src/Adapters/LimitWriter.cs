/*
 * Raises stack limits in the game's item table through one pass at a time, run as a sliced job:
 * Sweep starts a pass and Continue carries it on in 2ms slices. A pass collects the cooking recipe
 * outcomes and turns every item into a row, judged from the limit the game first had. StackLimits
 * then plans the limits, StackGuard's sets are updated around the writes, and changed limits are
 * written. Finally a stamp of the tables and a few canary items are recorded. Later sweeps compare
 * against that record to notice a replaced or reloaded table, and UseLimits forgets it so that new
 * rules get applied.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Stacking.Core;

namespace Stacking.Adapters;

/// <summary>
/// Writes the raised stack limits over the item table. Only the number is rewritten and
/// only when it differs, so a row already right after a reload is not set again.
///
/// The writes are spread over frames instead of all at once: each slice gets 2ms of work.
/// </summary>
internal sealed class LimitWriter
{
    /// <summary>
    /// How long one slice of the writing may run.
    /// </summary>
    private const double SliceMilliseconds = 2;

    private readonly bool _canGuardFreshness;
    private readonly Action<string> _log;
    /// <summary>
    /// Receives the per-item account, called from a background task.
    /// </summary>
    private readonly Action<string> _logFileOnly;

    /// <summary>
    /// The table the last finished pass wrote onto: what to compare the table now against
    /// to know whether it has to be written again.
    /// </summary>
    private TableStamp? _lastStamp;

    /// <summary>
    /// The pass in flight, stepped on while the slice's budget lasts. Null while nothing is
    /// being written.
    /// </summary>
    private SlicedJob? _job;

    /// <summary>
    /// What the table said when the pass in flight read it, which no later reading may
    /// differ from.
    /// </summary>
    private TableStamp _jobStamp;

    /// <summary>
    /// The pass's budget, measured from the start of each slice.
    /// </summary>
    private readonly Func<bool> _isSliceSpent;
    private readonly Stopwatch _slice = new();
    /// <summary>
    /// Wanted limits by category number, as UseLimits last gave them; empty until then.
    /// </summary>
    private IReadOnlyDictionary<int, int> _wantedByCategory = new Dictionary<int, int>();
    /// <summary>
    /// False until the first pass reports, and again after UseLimits, so the next report is a full
    /// one.
    /// </summary>
    private bool _hasApplied;
    private bool _hasReportedWaiting;

    /// <summary>
    /// What each item's limit was in the game's own table when first seen, by id, so a row
    /// that has been raised is still judged from the game's number.
    /// </summary>
    private readonly Dictionary<int, int> _gameLimits = new();

    /// <summary>
    /// A few raised items with the limit written for them; a reload that puts the game's
    /// numbers back shows on them.
    /// </summary>
    private Dictionary<int, int> _canaries = new();

    private readonly List<Canary> _canariesNow = new();

    public LimitWriter(bool canGuardFreshness, Action<string> log, Action<string> logFileOnly)
    {
        _canGuardFreshness = canGuardFreshness;
        _log = log;
        _logFileOnly = logFileOnly;
        // A slice counts as spent once at least 2 milliseconds have gone by since Continue last
        // restarted the stopwatch.
        _isSliceSpent = () => _slice.Elapsed.TotalMilliseconds >= SliceMilliseconds;
    }

    /// <summary>
    /// Whether a pass is writing right now.
    /// </summary>
    public bool IsWriting => _job != null;

    public void UseLimits(IReadOnlyDictionary<int, int> wantedByCategory)
    {
        _wantedByCategory = wantedByCategory;
        // Both resets make the next Sweep build a fresh pass and report it in full, even over a
        // table whose stamp has not changed.
        _hasApplied = false;
        _lastStamp = null;
        // The pass in flight, if any, was judged against the previous rules and must not go on.
        _job = null;
    }

    /// <summary>
    /// Checks whether the table has to be written and starts writing onto it. Cheap while
    /// the table is unchanged.
    /// </summary>
    public void Sweep()
    {
        // Nothing happens until the ConfigManager exists and its item table has rows.
        if (!TryTables(out var configManager, out var table))
            return;
        var stamp = Stamp(configManager, table);
        var recipes = configManager._Config_CookingRecipe_Dict;
        // Skipped only when the stamp equals the last finished one and TableWatch accepts the
        // canaries. For example, a canary written as 99 that the table now shows as 20 reaches it
        // as a Canary of 99 and 20. Before any pass has finished, _lastStamp is null and equals no
        // stamp.
        if (_lastStamp == stamp && TableWatch.IsUnchanged(_lastStamp, stamp, Canaries(table)))
            return;
        // The cooking recipes decide what counts as cooked, so nothing is judged without them.
        if (recipes == null || recipes.Count <= 0)
        {
            // Nothing is written here, so nothing is remembered: the next sweep looks again.
            ReportWaitingForRecipes();
            return;
        }
        // Any pass in flight is replaced by a new one that starts from its first step; its stamp
        // is kept so Continue can tell if the tables are swapped under it.
        _jobStamp = stamp;
        _job = new SlicedJob(Steps(table, recipes, stamp));
        // The first slice runs at once.
        Continue();
    }

    /// <summary>
    /// Carries the pass in flight on, for as long as the slice's budget allows; a no-op
    /// while nothing is being written.
    /// </summary>
    public void Continue()
    {
        var job = _job;
        if (job == null)
            return;
        // If the tables disappeared mid-pass, the pass is dropped and the next Sweep starts over.
        if (!TryTables(out var configManager, out var table))
        {
            _job = null;
            return;
        }
        // The pass started on what was read; writing the rest into a table that has been
        // replaced since is pointless, so the pass starts over.
        if (Stamp(configManager, table) != _jobStamp)
        {
            _job = null;
            // Sweep reads the new tables and, unless they match the last finished pass, starts and
            // runs a fresh pass.
            Sweep();
            return;
        }
        // Each slice's budget starts here, just before stepping.
        _slice.Restart();
        try
        {
            if (job.Advance(_isSliceSpent))
                _job = null;
        }
        catch
        {
            // The pass is abandoned mid-write.
            _job = null;
            throw;
        }
    }

    private static bool TryTables(
        [NotNullWhen(true)] out ConfigManager? config,
        [NotNullWhen(true)] out Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item>? table)
    {
        // Instance is read only once IsInstanceCreated says the manager exists.
        config = BaseSingleton<ConfigManager>.IsInstanceCreated
            ? BaseSingleton<ConfigManager>.Instance
            : null;
        table = config?._Config_Item_Dict;
        // False for a missing manager, a missing item table or an empty one.
        return config != null && table is { Count: > 0 };
    }

    private static TableStamp Stamp(ConfigManager config,
        Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> table)
    {
        var recipes = config._Config_CookingRecipe_Dict;
        // Native addresses and counts of both tables, so a replaced or resized table changes the
        // stamp, while rows rewritten in place leave it as it was, which is what the canaries
        // watch. A missing recipe table stamps as 0 and 0.
        return new TableStamp(
            table.Pointer.ToInt64(),
            table.Count,
            recipes?.Pointer.ToInt64() ?? 0,
            recipes?.Count ?? 0);
    }

    private List<Canary> Canaries(
        Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> table)
    {
        // The list is reused across sweeps, so what is returned holds only until the next call.
        _canariesNow.Clear();
        foreach (var (id, raised) in _canaries)
        {
            var alive = table.TryGetValue(id, out var item) && item != null;
            // An id no longer in the table, or mapped to null, reads as limit 0.
            _canariesNow.Add(new Canary(raised, alive ? item!._StackLimit_k__BackingField : 0));
        }
        return _canariesNow;
    }

    private void Remember(TableStamp stamp, StackPlan plan)
    {
        _lastStamp = stamp;
        // Each picked id keeps the limit the plan gave it.
        _canaries = TableWatch.PickCanaries(plan.Limits.Keys).ToDictionary(id => id, id => plan.Limits[id]);
    }

    private ItemRow GameRow(Config_Item item, IReadOnlySet<int> cookedItems)
    {
        var id = item._ID_k__BackingField;
        // The first limit seen for an id is kept for good, so after an item was raised from 20 to
        // 99 a later pass still judges it from 20.
        if (!_gameLimits.TryGetValue(id, out var limit))
            _gameLimits[id] = limit = item._StackLimit_k__BackingField;
        // The row's last two values are whether a recipe produces the item and whether it is not
        // marked unusable.
        return new ItemRow(id, item._Category_k__BackingField, limit, item._UseTimes_k__BackingField,
            item._Life_k__BackingField, cookedItems.Contains(id), !item._CantUse_k__BackingField);
    }

    /// <summary>
    /// The property's body is a plain field write, so this is the same write with a guard
    /// in front; an equal number is not written again.
    /// </summary>
    private static bool Write(Config_Item item, int limit)
    {
        if (item._StackLimit_k__BackingField == limit)
            return false;
        item._StackLimit_k__BackingField = limit;
        return true;
    }

    /// <summary>
    /// Nothing can be judged until the cooking recipe table is loaded. Said once, so the
    /// log is not flooded while waiting.
    /// </summary>
    private void ReportWaitingForRecipes()
    {
        if (_hasReportedWaiting)
            return;
        _hasReportedWaiting = true;
        _log("the item table is loaded but the cooking recipe table is not; " +
             "stack limits wait for it, so no limit is raised until then");
    }

    private void Report(List<ItemRow> rows, StackPlan plan, int written, IReadOnlySet<int> neverSpoils)
    {
        // After the first report, a later pass speaks only when a reload made it write something.
        if (_hasApplied)
        {
            if (written > 0)
                _log($"the game reloaded its item table, {written} stack limits written again");
            return;
        }
        _hasApplied = true;
        _log($"stack limits written for {written} items, {plan.Limits.Count} raised, " +
             $"{plan.NewlyStackable.Count} of which the game never stacked");
        // Counts the newly stackable items that appear in the never-spoiling set.
        _log($"{plan.NewlyStackable.Count(neverSpoils.Contains)} of the newly stackable items " +
             "never spoil, so when they were picked up does not keep them apart");
        // The per-item account goes to the log file only, built off the game's thread.
        Task.Run(() =>
        {
            try
            {
                // Runs on a thread-pool thread over this pass's rows and plan, which nothing in
                // the pass changes afterwards.
                foreach (var line in StackLimits.Describe(rows, plan, CategoryName))
                    _logFileOnly(line);
            }
            catch (Exception)
            {
                // The account is only extra detail in the log file.
            }
        });
    }

    private static string CategoryName(int category)
    {
        // A number with no ItemCategory name reads as "category 7" for 7.
        return Enum.IsDefined(typeof(ItemCategory), category)
            ? ((ItemCategory)category).ToString()
            : $"category {category}";
    }

    /// <summary>
    /// The pass, one step per recipe, per item read and per item written, so it can stop
    /// whenever the slice's budget is spent and go on in the next.
    /// </summary>
    private IEnumerable<bool> Steps(
        Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> table,
        Il2CppSystem.Collections.Generic.Dictionary<int, Config_CookingRecipe> recipes,
        TableStamp stamp)
    {
        // Each recipe contributes its four outcome item ids; null recipes are skipped.
        var entries = new List<RecipeOutputs>(recipes.Count);
        foreach (var recipe in recipes.Values)
        {
            if (recipe == null)
                continue;
            entries.Add(new RecipeOutputs(recipe._PerfectItemID_k__BackingField,
                recipe._GoodItemID_k__BackingField,
                recipe._NormalItemID_k__BackingField,
                recipe._FailItemID_k__BackingField));
            yield return true;
        }
        // The cooked set is derived once here and shared by every row.
        var cooked = StackLimits.CookedItems(entries);

        // The live items and their rows are kept index for index, so the write loop can pair
        // items[i] with rows[i].
        var items = new List<Config_Item>(table.Count);
        var rows = new List<ItemRow>(table.Count);
        foreach (var item in table.Values)
        {
            if (item == null)
                continue;
            items.Add(item);
            rows.Add(GameRow(item, cooked));
            yield return true;
        }

        var stackPlan = StackLimits.Plan(rows, _wantedByCategory, _canGuardFreshness);
        yield return true;

        var neverSpoils = StackLimits.NeverSpoiling(rows);
        yield return true;

        // While rows are being written, StackGuard holds the set GuardedWhileWriting builds from
        // the previous and the planned newly stackable items; the never-spoiling set is replaced
        // at once.
        StackGuard.NewlyStackable = StackLimits.GuardedWhileWriting(StackGuard.NewlyStackable, stackPlan.NewlyStackable);
        StackGuard.NeverSpoils = neverSpoils;
        yield return true;

        var written = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // Only rows whose limit actually changes are counted, so a table that is already right
            // writes 0.
            if (Write(items[i], StackLimits.LimitFor(stackPlan, rows[i])))
                written++;
            yield return true;
        }

        // Once every row holds its new limit, the guard takes the plan's own set.
        StackGuard.NewlyStackable = stackPlan.NewlyStackable;
        yield return true;

        Report(rows, stackPlan, written, neverSpoils);
        // Recorded last, so a pass that is dropped or abandoned leaves the tables to be judged
        // again on the next sweep.
        Remember(stamp, stackPlan);
    }
}
