// One test per thing Stacking does for the player: Stacking loaded once by the example host (as BepInEx would), each
// job run through the example's commands (the game entries the real game calls) and checked in state.
using System.Diagnostics;
using System.Text.RegularExpressions;
using BepInEx;
using Example;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using UnityEngine;
using Xunit;

namespace Stacking.Tests.Jobs;

/// <summary>
/// xUnit runs the tests of one collection one after another, never side by side, which these tests
/// need: they share one host, the frame loop, Time, Input and the item store, all of them static.
/// </summary>
[Collection("jobs")]
public sealed class JobTests
{
    /// <summary>The one host of the run: Food, Material and Tool limits are set before the first sweep, so
    /// apple, salt and cloth are newly stackable in every test.</summary>
    private static readonly Lazy<Host> Game = new(() =>
    {
        var host = new Host();
        // The host starts in a fresh temporary folder with the toolkit, so it reads no settings
        // file or log from another run.
        host.Start(Directory.CreateTempSubdirectory("stacking-jobs").FullName, withToolkit: true);
        foreach (var line in new[] { "set StackLimits/Food 50", "set StackLimits/Material 30", "set StackLimits/Tool 20" })
            host.Run(line);
        // The limits reach the table only at a sweep, so frames run one by one until apple (item
        // 11) reads 50. The 100-frame cap keeps a start that never applies them from hanging;
        // J02's first check then fails instead.
        for (var frames = 0; Limit(11) != 50 && frames < 100; frames++) host.Run("frames 1");
        return host;
    });

    /// <summary>A second start in its own folder, for what only a start reads: Cooking/CountWholeStacks and
    /// Splitting/Enabled off in the file, and a 1.6 MB stacking.log left from earlier sessions.</summary>
    private static readonly Lazy<(string Output, string Log)> Restart = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("stacking-restart").FullName;
        var log = Path.Combine(dir, "BepInEx", "stacking.log");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // The settings file is written before the process starts, since these two values are read
        // only at start.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.dev.lorrinex.stacking.cfg"),
            "[Cooking]\nCountWholeStacks = False\n[Splitting]\nEnabled = False\n");
        // Each line is a six-digit number, a space and 56 characters, 64 bytes with a one-byte
        // newline, so 25000 lines make 1,600,000 bytes; J17 checks what is left of them.
        File.WriteAllLines(log, Enumerable.Range(0, 25000).Select(i => $"{i:D6} an old line of an earlier session, long enough to matter"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The example's own assembly runs under dotnet in a new process, with the folder as its
        // one argument.
        start.ArgumentList.Add(typeof(Host).Assembly.Location);
        start.ArgumentList.Add(dir);
        using var example = Process.Start(start)!;
        // The script sets up the cooking case J05 reads (meat, apples, beans and salt in station
        // 3) and a shift-drag of ten planks in bag 1 to 2,0 for J19, then shows both.
        example.StandardInput.Write("new 1 31 10 0 0\nnew 3 12 4 0 0\nnew 3 11 1 1 0\nnew 3 11 1 2 0\nnew 3 14 3 0 1\n" +
            "new 3 13 1 1 1\nview Cooking 3\nplan\ncook\nshow 3\nopen 1\nhold shift\nframes 1\ndrag 1 1 2 0\nframes 1\nshow 1\n");
        // Closing the input ends the script, so the example reaches its end and exits.
        example.StandardInput.Close();
        // The output is read to its end before waiting for exit, so a full output pipe cannot
        // stall the process while the test waits on it.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return (output, File.ReadAllText(log));
    });

    /// <summary>
    /// Run sets this when any line starts with "hold". The constructor releases only shift and
    /// ctrl, so a test that holds another key releases it itself, as J11 does with 7.
    /// </summary>
    private static bool _keysHeld;

    private static ItemManager Items => BattleLogicWorld.Instance._ItemManager;

    /// <summary>Each test starts on an empty world with no key held (nor held within Stacking's grace).</summary>
    public JobTests()
    {
        _ = Game.Value;
        if (_keysHeld)
        {
            Run("release shift", "release ctrl");
            // The wait is real time, not frames, so a key released here lies past Stacking's grace
            // by the time the test's first command runs.
            Thread.Sleep(300);
            _keysHeld = false;
        }
        // Owner 0 is appended so its stacks are emptied too when it is not a key in Owners. Each
        // stack is cut by its whole count, so every test starts with no items anywhere.
        foreach (var owner in ItemManager.Owners.Keys.Append(0L))
            foreach (var item in Items.GetItemDataList(owner)) Items.DecreaseItemCount(item, item.ItemCount);
    }

    [Fact]
    public void J01_StartBindsSettingsOpensTheLogHooksAllAndAddsTheTickers()
    {
        var frame = Time.frameCount;
        Run("frames 2");
        // Two "frames" commands must advance the frame count by exactly two.
        Assert.Equal(frame + 2, Time.frameCount);
        Assert.Contains(FrameLoop.Components, c => c is Stacking.Adapters.StackTicker);
        Assert.Contains(FrameLoop.Components, c => c is Stacking.Adapters.SplitTicker);
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.dev.lorrinex.stacking.cfg"));
        // The two "True" entries are the Cooking and Splitting defaults written at this first
        // start.
        foreach (var key in new[] { "[StackLimits]", "Waste = ", "[Interface]", "UiScale = ", "CountWholeStacks = True", "Enabled = True" })
            Assert.Contains(key, cfg);
        var log = Log();
        Assert.Contains("===== Stacking 0.8.1 started", log);
        Assert.DoesNotContain(" could not hook", log);
    }

    [Fact]
    public void J02_StackLimitsAreWrittenChangedLiveAndWrittenAgainOverAReplacedTable()
    {
        // Items 11 and 12 read 50, the Food limit set at start; items 21 and 41 keep 1.
        Assert.Equal((50, 50, 1, 1), (Limit(11), Limit(12), Limit(21), Limit(41)));
        Run("set StackLimits/Waste 40");
        // Waste reaches item 61 only at the next sweep, so the check waits for it instead of
        // reading at once.
        Await(() => Limit(61) == 40);
        Run("reload");
        // Right after "reload" the new table holds the game's own limit of 1, until a later sweep
        // writes Stacking's limits into it again.
        Assert.Equal(1, Limit(11));
        Await(() => Limit(11) == 50 && Limit(61) == 40 && Limit(31) == 30);
    }

    [Fact]
    public void J03_ANewlyStackableItemJoinsOnlyAFreshStackAndNeverSpoilingOnesIgnoreThePresetFlag()
    {
        var apples = New("1 11 4 0 0");
        // 4 apples plus 3 added in the same hour make one stack of 7; the 2 added two hours later
        // start a stack of their own, so "2 7".
        Run("add 1 11 3", "hours 2", "add 1 11 2");
        Assert.Equal(7, Count(apples));
        Assert.Equal("2 7", Counts(1, 11));
        var salt = New("1 13 1 0 1 preset");
        // The preset salt still takes the 2 added into one stack of 3, since it never spoils.
        Run("add 1 13 2");
        Assert.Equal("3", Counts(1, 13));
        Assert.Equal(3, Count(salt));
    }

    [Fact]
    public void J04_ATopUpInTheCoolerKeepsTheAddedUnitsShelfTime()
    {
        var meat = New("2 12 2 0 0");
        // Two meat in the cooler (owner 2), topped up with 2 more ten hours later, make one stack
        // of 4 whose start is the current hour and whose time left, whole plus fraction, is 48
        // within 0.01.
        Run("hours 10", "add 2 12 2");
        var stack = Items.GetItemData(meat)!;
        Assert.Equal(4, stack.ItemCount);
        Assert.Equal(BattleLogicWorld.Instance._GameTimeManager.NowHour, stack.StartTime);
        Assert.Equal(48f, stack.TimeLeft + stack.TimeLeftFrac, 0.01f);
    }

    [Fact]
    public void J05_CookingCountsEveryUnitAndTheCookTakesThemOff()
    {
        // Beans are the only protein: each stew takes 2, the soup 1, and each bean leaves a can.
        New("3 11 2 1 0");
        var beans = New("3 14 5 0 1");
        New("3 13 1 1 1");
        Run("view Cooking 3", "plan");
        // The 5 beans count as 5 units: two stews at 2 each and the soup at 1, hence recipe 1
        // twice.
        Assert.Equal([1, 1, 2], Screen<State_Web_Cooking, WebUI_Cooking>()!.MatchedRecipeIds.ToArray());
        Run("cook");
        // After the cook the apples and all 5 beans are gone, items 21 and 22 hold the two stews
        // and the soup, and five cans (item 61) are left, each named in the last notice.
        Assert.Equal(("", 0, "1 1", "1", "5"), (Counts(3, 11), Count(beans), Counts(3, 21), Counts(3, 22), Counts(3, 61)));
        Assert.Equal("left behind: " + string.Join(", ", Enumerable.Repeat("1 of item 61", 5)), ItemManager.Notices[^1]);
        // Off at the start: a stack counts as one, so one stew and 3 of the 4 meat stay.
        Assert.Contains("planned dishes (recipe ids): 1, 2", Restart.Value.Output);
        Assert.Matches(@"\n#\d+ meat x3 at 0,0 of 3", Restart.Value.Output);
    }

    [Fact]
    public void J06_AStackGoesIntoAStationOneUnitAtATime()
    {
        var apples = New("1 11 5 0 0");
        New("1 11 5 1 0");
        Run($"move {apples} 3 0 0", "frames 1");
        // Moving the stack of 5 into station 3 takes in only one apple, leaving "4 5" in the bag.
        Assert.Equal(("1", "4 5"), (Counts(3, 11), Counts(1, 11)));
        Run($"quick {IdOf(1, 11, 5)} 3", "frames 1");
        Run($"moveone {IdOf(1, 11, 4)} 3");
        // The quick move and the single move each add one more unit: station "1 1 1", bag "3 4".
        Assert.Equal(("1 1 1", "3 4"), (Counts(3, 11), Counts(1, 11)));
        // Moving a lone apple, placed at 5,3, gives an empty "moved one" line.
        Assert.Contains("moved one: \n", Run($"moveone {New("1 11 1 5 3")} 3"));
    }

    [Fact]
    public void J07_ACraftingFillTakesSingleUnitsOffStacks()
    {
        New("5 32 5 0 0");
        New("1 51 1 1 0");
        Run("view ToolTable 4", "recipes");
        Assert.True(Screen<State_Web_ToolTable, WebUI_ToolTable>()!.Recipes.First(r => r.RecipeId == 1).CanMake);
        Run("recipe 1", "frames 2");
        // Filling recipe 1 puts two single units of item 32 and the one item 51 on table 4, and
        // the owner 5 stack drops from 5 to 3.
        Assert.Equal(("1 1", "1", "3"), (Counts(4, 32), Counts(4, 51), Counts(5, 32)));
    }

    [Fact]
    public void J08_AShredTakesOneUnitOffTheStack()
    {
        var planks = New("6 31 10 0 0");
        Run("shred");
        // One shred takes one plank off the 10 and puts one item 62 in owner 7.
        Assert.Equal((9, "1"), (Count(planks), Counts(7, 62)));
    }

    [Fact]
    public void J09_CtrlKeepsTheItemDetailsShut()
    {
        var knife = New("1 41 1 0 0");
        Assert.Contains("item details: shut", Run("hold ctrl", $"details {knife}"));
        // The 150 ms real wait lets ctrl's release pass before shift is held and the details open
        // again.
        Run("release ctrl", "wait 150", "hold shift");
        Assert.Contains("item details: open", Run($"details {knife}"));
    }

    [Fact]
    public void J10_ADragWithShiftSplitsHalfAndARefusalToastsAndMovesNothing()
    {
        var planks = New("1 31 10 0 0");
        Run("open 1", "hold shift", "frames 1", $"drag {planks} 1 2 0", "frames 1");
        // The shift-drag of 10 planks to 2,0 leaves halves of 5 and 5.
        Assert.Equal("5 5", Counts(1, 31));
        // Apples two hours apart: the game would merge them; Stacking refuses.
        var stale = New("1 11 4 0 1");
        Run("hours 2");
        var fresh = New("1 11 4 1 1");
        // The ctrl-drop of the older apples onto the fresh ones leaves both stacks at 4 and shows
        // the refusal toast.
        Run("release shift", "hold ctrl", "frames 1", $"onto {stale} {fresh}", "frames 1");
        Assert.Equal("4 4", Counts(1, 11));
        Assert.Equal("Those don't stack: freshness or condition differs", Toasts.Shown[^1].Request.Text);
    }

    [Fact]
    public void J11_ThePickerOpensInTheWebViewAndItsAnswerSplits()
    {
        var planks = New("1 31 10 0 0");
        // ctrl and shift together open the picker instead of splitting at once; both are released
        // in the same line, so the later frames run with no modifier.
        Run("open 1", "hold ctrl", "hold shift", "frames 1", $"drag {planks} 1 2 0", "frames 1", "release ctrl", "release shift");
        var token = PickerToken();
        var hotkeys = FrameLoop.Components.OfType<HotKeyManager>().Single();
        var slot = hotkeys.SelectedSlot;
        // Once the page reports "shown", pressing 7 must leave the selected hotkey slot as it was.
        Run($"post slmod|stacking|shown|{token}", "frames 1", "hold 7", "frames 1", "release 7");
        Assert.Equal(slot, hotkeys.SelectedSlot);
        Assert.Contains("goes to the page", Run("raycast 900 900"));
        Run($"post slmod|stacking|split|{token}|3", "frames 1");
        // The answer 3 moves three planks into a new stack: "3 7".
        Assert.Equal("3 7", Counts(1, 31));
        Run("hold ctrl", "hold shift", "frames 1", $"drag {planks} 1 3 0", "frames 1", "release ctrl", "release shift");
        // The first argument is evaluated before the assignment, so the old token is compared with
        // the new one, which must differ for the second picker.
        Assert.NotEqual(token, token = PickerToken());
        // A cancel moves nothing and gives the raycast back to the world.
        Run($"post slmod|stacking|shown|{token}", $"post slmod|stacking|cancel|{token}", "frames 1");
        Assert.Equal("3 7", Counts(1, 31));
        Assert.Contains("goes to the world", Run("raycast 900 900"));
    }

    [Fact]
    public void J12_AShiftRightClickSplitsOntoTheNearestFreeSpotInTheBag()
    {
        var planks = New("1 31 10 0 0");
        Run("open 1", "hold shift", "frames 1", $"rclick {planks}", "frames 1");
        Assert.Equal("5 5", Counts(1, 31));
        // The new half of 5 lands at 1,0, the free spot beside the stack at 0,0.
        Assert.Contains(Items.GetItemDataList(1), i => i.ItemCount == 5 && i.BagPos == new Vector2Int(1, 0));
        // Two bags open: the game would transfer the stack; Stacking splits it in its own bag.
        Run("open 1 5", "frames 1", $"rclick {planks}", "frames 1");
        Assert.Equal(("2 3 5", ""), (Counts(1, 31), Counts(5, 31)));
    }

    [Fact]
    public void J13_AShiftRightClickInAStationViewSplitsInTheBag()
    {
        var meat = New("1 12 4 0 0");
        Run("view Cooking 3", "hold shift", "frames 1", $"vclick {meat} r", "frames 1");
        // The 4 meat split into 2 and 2 in the bag, and station 3 gets none.
        Assert.Equal(("2 2", ""), (Counts(1, 12), Counts(3, 12)));
    }

    [Fact]
    public void J14_AShiftDragInAStationViewSplits()
    {
        var planks = New("1 31 10 0 0");
        Run("view Shredder 6", "hold shift", "frames 1", $"vdrag {planks} 1 3 0", "frames 1");
        Assert.Equal("5 5", Counts(1, 31));
    }

    [Fact]
    public void J15_AShiftDropOntoAStackInAStationViewJoinsHalf()
    {
        var planks = New("1 31 10 0 0");
        var target = New("1 31 4 1 0");
        Run("view ToolTable 4", "frames 1", "hold shift", $"post slmod|stacking|onto|{planks}|{target}", "frames 1");
        // Half of the 10 planks, 5, joins the 4: 5 and 9.
        Assert.Equal((5, 9), (Count(planks), Count(target)));
        // The post stands for drops.js, which must be in the page to make it.
        Assert.Contains(ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView!.Scripts, s => s.Contains("post('onto|'"));
    }

    [Fact]
    public void J16_TheTradeWindowOffersTheSplitPartAndATransferClickOneUnit()
    {
        var planks = New("1 31 10 0 0");
        Run("trade", "frames 1", "hold shift", "frames 1", $"tdrag bag drone {planks} 0 0", "frames 5");
        var trade = Screen<State_Web_TradeUI, WebUI_TradeUI>()!;
        Assert.Equal("5 5", Counts(1, 31));
        Assert.Contains("\"count\":5}", trade.GiveJson);
        // 300 ms of real time lets the shift release pass before a right click moves one more
        // unit, 5 to 4 in the bag and 5 to 6 on the give side.
        Run("release shift", "wait 300", $"tclick {planks} bag r", "frames 5");
        Assert.Equal(("4 6", 4), (Counts(1, 31), Count(planks)));
        Assert.Contains("\"count\":6}", trade.GiveJson);
        // The trade window is closed so it does not stay open into later tests.
        ReduxUISystem.Instance.CloseUI<WebUI_TradeUI>();
    }

    [Fact]
    public void J17_TheLogFileGetsTheLinesAndALargeOneIsCutAtStart()
    {
        var planks = New("1 31 10 0 0");
        Run("open 1", "hold shift", "frames 1", $"drag {planks} 1 2 0", "frames 1");
        Assert.Contains("split 5 of 10 (item 31) into a new stack at 2,0", Log());
        var (_, cut) = Restart.Value;
        Assert.InRange(cut.Length, 200 * 1024, 220 * 1024);
        Assert.Matches(@"^02\d{4} an old line", cut);
        Assert.Contains("===== Stacking 0.8.1 started", cut);
    }

    [Fact]
    public void J18_UiScaleGoesToTheToolkitsModUiSize()
    {
        Run("set Interface/UiScale 150");
        Assert.Equal(150, ModUiSize.Get("Stacking"));
    }

    [Fact]
    public void J19_WithSplittingOffADragMovesTheWholeStack()
    {
        var (output, log) = Restart.Value;
        // With splitting off at start, the shift-drag moved all 10 planks to 2,0 of bag 1.
        Assert.Matches(@"\n#1 plank x10 at 2,0 of 1\n", output);
        Assert.Contains("stacks are not split: Splitting/Enabled is off", log);
    }

    private static string Run(params string[] lines)
    {
        // The |= keeps the flag set once any hold has run in this test, even when a later Run
        // holds nothing.
        _keysHeld |= lines.Any(line => line.StartsWith("hold"));
        // Lines run in order on the shared host and their outputs are joined, so a test can search
        // all of them at once.
        return string.Concat(lines.Select(Game.Value.Run));
    }

    /// <summary>Creates a stack with the example's `new` and answers its id.</summary>
    private static long New(string args) => long.Parse(Regex.Match(Run("new " + args), @"\+ #(\d+)").Groups[1].Value);

    /// <summary>
    /// A stack that was used up or merged away reads 0.
    /// </summary>
    private static int Count(long id) => Items.GetItemData(id)?.ItemCount ?? 0;

    /// <summary>The sizes of an owner's stacks of an item, smallest first (as "5 5").</summary>
    private static string Counts(long owner, int configId) =>
        string.Join(' ', Items.GetItemDataList(owner).Where(i => i.ItemConfigId == configId).Select(i => i.ItemCount).Order());

    private static int Limit(int configId) => ConfigManager.Instance.Get_Config_Item(configId)!.StackLimit;

    private static TState? Screen<TState, TUi>() where TState : class =>
        ReduxUISystem.Instance.GetStateByUI(Il2CppType.Of<TUi>()) as TState;

    /// <summary>
    /// The first of the owner's stacks with that item and count; First throws when none matches.
    /// </summary>
    private static long IdOf(long owner, int configId, int count) =>
        Items.GetItemDataList(owner).First(i => i.ItemConfigId == configId && i.ItemCount == count).InstanceId;

    /// <summary>The token of the last picker the web view was asked to open.</summary>
    private static string PickerToken() => Regex.Match(ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView!
        .Scripts.Last(script => script.Contains("__slstacking.open(")), @"__slstacking\.open\((\d+),").Groups[1].Value;

    /// <summary>stacking.log, once its writer thread has caught up.</summary>
    private static string Log()
    {
        Thread.Sleep(200);
        return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "stacking.log"));
    }

    /// <summary>Runs frames until it holds: a setting's change reaches the table at the next sweep, 5 s of
    /// real time after the one before.</summary>
    private static void Await(Func<bool> holds)
    {
        // The 7 s cap lies above the 5 s gap between sweeps; each try runs one frame, then sleeps
        // 20 ms.
        for (var clock = Stopwatch.StartNew(); !holds() && clock.ElapsedMilliseconds < 7000; Thread.Sleep(20)) Run("frames 1");
        // Checking once more turns a timeout into a failed assertion, not a hang.
        Assert.True(holds());
    }
}
