// The example host: does BepInEx's part (loads Stacking), the game's (a small world) and the
// player's (one command a line). Each command calls the game entry the real game calls for it.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace Example;

/// <summary>The world, the loader and the command runner; a test drives the same <see cref="Run"/>.</summary>
public sealed class Host
{
    /// <summary>Item names by config id.</summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [11] = "apple", [12] = "meat", [13] = "salt", [14] = "beans", [21] = "stew", [22] = "soup",
        [31] = "plank", [32] = "cloth", [41] = "knife", [51] = "radio", [61] = "can", [62] = "fiber",
    };

    /// <summary>
    /// Printed once by Start. It restates the owners Start declares and the rows LoadItems loads,
    /// so a change to either one needs the same change here. The blank line before the closing
    /// quotes ends the text with a newline, since Console.Write adds none.
    /// </summary>
    private const string Legend = """
        owners: 1 bag 6x4 (player, load 30) | 2 cooler 4x3 (storage, time x0.5) | 3 cooking bench 4x2
          4 crafting bench 3x2 (linked: 5) | 5 shelf 4x2 (storage) | 6 shredder hopper 2x1 -> 7 tray 2x2 (yields fiber)
          8 drone 4x3 (trade) | 0 the ground
        items (id name category limit shelf-life): 11 apple Food 1 48h (never stacked) | 12 meat Food 5 24h
          13 salt Food 1 never spoils | 14 beans Food 5 never spoils, leaves a can | 21 stew, 22 soup: cooked dishes
          31 plank Material 20 | 32 cloth Material 1 | 41 knife Tool 1, 10 uses | 51 radio ElectricalAppliances 1
          61 can Waste 10 | 62 fiber Material 10
        cooking: 1 stew = 1 apple + 2 protein (tag of meat, beans) | 2 soup = 1 beans + 1 salt
        crafting: 1 = 2 cloth + 1 radio | 2 = 3 cloth + 10 plank
        type `help` for the commands

        """;

    /// <summary>
    /// Printed by the default case of Do, so any command word Do does not know prints it, `help`
    /// included. Each line names the game entry that its command reaches.
    /// </summary>
    private const string Help = """
        new <owner> <item> <n> [x y] [preset]  a stack the world places (ItemManager.CreateItem)
        add <owner> <item> <n> [x y]  pick up: TryAddItemToBag, or AddItem at x y
        hold|release shift|ctrl|esc|1-9  keys (Input)
        open <bag> [bag2] | close      the bag screen, one or two bags
        drag <item> <owner> <x> <y> [cx cy]  bag drag (RA_DragItem)
        onto <item> <target>          bag drag dropped onto another stack
        rclick <item>                 right mouse button on it in the bag screen
        view <View> <station>         open a station view (Cooking 3, ToolTable 4, Shredder 6, Heater 2, ...)
        vclick <item> [r]             click in that view (Ac_<View>_ItemClick)
        vdrag <item> <owner> <x> <y>  drag in that view (Ac_View_ItemMove)
        move|cdrag <item> <owner> <x> <y>  OnMoveItem | OnCookingDragMove
        quick|qclick|cquick <item> <owner>  TryQuickMoveItem | OnQuickMoveItem | OnCookingQuickMove
        swap <item> <target> | movebag <from> <to>  OnSwapItem | ExecuteMoveBag
        moveone <item> <owner>        another mod's call: Stacking.UnitMoves.MoveOne
        recipe <id> | recipes         crafting table: fill a recipe | rebuild the list
        plan | cook | shred           cooking planner | finish a cook | finish a shred
        trade | tdrag <from> <to> <item> <x> <y> | tclick <item> <grid> [r]  trade window (grids bag, drone)
        post <message>                the page posts a message
        set <Section/Key> <value>     a setting
        frames <n> | wait <ms> | hours <n>  run frames | let real time | game time pass
        details <item> | raycast <x> <y>  click that opens item details | where a click lands
        show <owner> | limit [item] | reload  a bag (0: the ground) | item table limits | the game reloads its table
        scripts | toasts | log [n] | cfg | uisize | ticks  what the web view ran, toasts, stacking.log, ...

        """;

    /// <summary>
    /// _view holds the view name last given to `view`, and `vclick` and `vdrag` reuse it. While it
    /// is empty, View finds no type and those commands end in the error line. _log is set by Start
    /// and read by `log`.
    /// </summary>
    private string _view = "", _log = "";
    /// <summary>
    /// Cursors into Web.Scripts, Web.Messages and ItemManager.Notices. Run prints the entries from
    /// each cursor to the end and then advances it, so each entry is reported once. The `scripts`
    /// command lists from index 0 and leaves the cursor alone.
    /// </summary>
    private int _scripts, _messages, _notices;
    /// <summary>
    /// Both are set by Start. If Run is called first, State reads the null _hotkeys and the command
    /// ends in Capture's error line.
    /// </summary>
    private Stacking.Plugin _plugin = null!;
    private HotKeyManager _hotkeys = null!;

    /// <summary>
    /// These getters read the singletons again on every access instead of keeping a reference.
    /// </summary>
    private static ItemManager Items => BattleLogicWorld.Instance._ItemManager;
    private static ReduxUISystem Ui => ReduxUISystem.Instance;
    private static Vuplex.WebView.Internal.BaseWebView Web => Ui.GetWebUILayer().canvasWebViewPrefab.WebView!;

    /// <summary>Loads Stacking from a BepInEx folder under <paramref name="dir"/>, then lays out the world.</summary>
    public string Start(string dir, bool withToolkit) => Capture(() =>
    {
        // The root is set before ConfigPath is read, so the config folder and stacking.log land
        // under <dir>/BepInEx.
        Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(dir), "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        _log = Path.Combine(Paths.BepInExRootPath, "stacking.log");
        // When the toolkit is wanted it is loaded before Stacking, and --no-toolkit skips it.
        if (withToolkit) IL2CPPChainloader.Instance.Load<ToolkitPlugin>();
        _plugin = IL2CPPChainloader.Instance.Load<Stacking.Plugin>();

        // The item table is loaded before any owner or item exists, and `reload` calls the same
        // LoadItems to swap in a fresh table.
        LoadItems();
        // Recipe 1 makes stew (21) from one apple (11) and two units of tag 2, which LoadItems
        // gives to meat (12) and beans (14). Recipe 2 makes soup (22) from one beans and one salt
        // and asks for no tags.
        ConfigManager.Instance.LoadRecipes(
            Recipe(1, 21, new() { [11] = 1 }, new() { [2] = 2 }),
            Recipe(2, 22, new() { [14] = 1, [13] = 1 }, new()));
        // Owner ids 1 to 8 match the Legend. The fifth argument on owner 4 is the linked shelf, 5.
        // The bag gets a load of 30 and the cooler a time scale of 0.5.
        ItemManager.DeclareOwner(1, OwnerKind.Bag, 6, 4).MaxLoad = 30;
        ItemManager.DeclareOwner(2, OwnerKind.Storage, 4, 3).TimeScale = 0.5f;
        ItemManager.DeclareOwner(3, OwnerKind.CookingBench, 4, 2);
        ItemManager.DeclareOwner(4, OwnerKind.CraftingBench, 3, 2, 5);
        ItemManager.DeclareOwner(5, OwnerKind.Storage, 4, 2);
        ItemManager.DeclareOwner(6, OwnerKind.ShredderHopper, 2, 1);
        ItemManager.DeclareOwner(7, OwnerKind.ShredderTray, 2, 2);
        ItemManager.DeclareOwner(8, OwnerKind.Drone, 4, 3);
        // The leading role id is set to 1, the same number as the bag owner.
        BattleLogicWorld.Instance._AgentManager.LeadingRoleId = 1;
        // The web UI layer is given this one panel rectangle from 0,0 to 800,600. `raycast` checks
        // its points through that layer.
        Ui.GetWebUILayer().Panels.Add((new(0, 0), new(800, 600)));
        // The hotkey component joins the frame loop, so `frames` steps it and State reads its
        // selected slot.
        _hotkeys = (HotKeyManager)FrameLoop.Add(typeof(HotKeyManager));
        // Written inside Capture, so Start returns the Legend and Program prints it.
        Console.Write(Legend);
    });

    /// <summary>Runs one command and returns what it printed, ending with what changed.</summary>
    public string Run(string line) => Capture(() =>
    {
        // Split on spaces with empty entries dropped, so "  add 1  12 3 " gives add, 1, 12, 3. A
        // blank line or one starting with # returns before State runs and prints nothing.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith('#')) return;
        // State is taken before and after the command, and the difference is printed. A stack that
        // moves from 0,0 to 1,0 shows as a "-" line for the old text and a "+" line for the new.
        // Except works on sets, so two identical lines count as one.
        var before = State();
        Do(a);
        var after = State();
        foreach (var gone in before.Except(after)) Console.WriteLine("  - " + gone);
        foreach (var come in after.Except(before)) Console.WriteLine("  + " + come);
        for (; _scripts < Web.Scripts.Count; _scripts++) Console.WriteLine("  web view ran: " + Short(Web.Scripts[_scripts]));
        for (; _messages < Web.Messages.Count; _messages++) Console.WriteLine("  the game got the page's: " + Web.Messages[_messages]);
        for (; _notices < ItemManager.Notices.Count; _notices++) Console.WriteLine("  game shows: " + ItemManager.Notices[_notices]);
    });

    /// <summary>
    /// A missing argument, a number that does not parse or a failing game call throws out of Do,
    /// and Capture prints it as "error: ...".
    /// </summary>
    private void Do(string[] a)
    {
        // These helpers read argument i only when a case calls them. It(i) fetches the live item
        // instance, and Json(i) inserts a[i] as given, so "vclick 5 r" gives
        // {"itemId":5,"rightClick":true}.
        long L(int i) => long.Parse(a[i]);
        int I(int i) => int.Parse(a[i]);
        ItemData It(int i) => Items.GetItemData(L(i)) ?? throw new ArgumentException("no item #" + a[i]);
        string Json(int i) => $"{{\"itemId\":{a[i]},\"rightClick\":{(a.Length > i + 1 && a[i + 1] == "r" ? "true" : "false")}}}";
        // The game hour is read once before the switch, and `add` uses it as the start time of the
        // new stack.
        var hour = BattleLogicWorld.Instance._GameTimeManager.NowHour;
        switch (a[0])
        {
            case "new":
                // The cell is used only when there are more than five words, and otherwise it is
                // -1,-1. The preset flag tests the last word, so "new 1 11 1 preset" has no cell
                // but is a preset, and "new 1 11 1 2" ignores the lone 2.
                Items.CreateItem(L(1), I(2), I(3), a.Length > 5 ? I(4) : -1, a.Length > 5 ? I(5) : -1, a[^1] == "preset");
                break;
            case "add":
                // A config id missing from the table makes row null, and the command ends in the
                // error line.
                var row = ConfigManager.Instance.Get_Config_Item(I(2))!;
                // Given x and y, the stack goes to that cell. Without them, TryAddItemToBag is
                // passed the row's UseTimes as both the current and the maximum uses.
                if (a.Length > 5) Items.AddItem(L(1), I(2), I(3), hour, row.Life, new Vector2Int(I(4), I(5)));
                else Console.WriteLine("all in the bag: " + Items.TryAddItemToBag(L(1), I(2), I(3), hour, row.Life,
                    row.UseTimes, 1f, row.UseTimes));
                break;
            case "hold" or "release":
                // A digit n maps to Alpha1 + n - 1, so "hold 3" presses Alpha3. Any other word
                // fails int.Parse.
                Input.SetKey(a[1] switch
                {
                    "shift" => KeyCode.LeftShift, "ctrl" => KeyCode.LeftControl, "esc" => KeyCode.Escape,
                    _ => KeyCode.Alpha1 + I(1) - 1,
                }, a[0] == "hold");
                break;
            // With one bag given, 0 is passed as the second bag.
            case "open": Ac_BackpackUI_Open.SendAction(L(1), a.Length > 2 ? L(2) : 0); break;
            case "close": Ac_BackpackUI_Close.SendAction(); break;
            case "drag":
                // The source owner is the item's current owner. The cursor cell is used only at
                // seven words and is otherwise -1,-1.
                Ac_BackpackUI_DragItem.SendAction(L(1), It(1).OwnerId, L(2), I(3), I(4),
                    a.Length > 6 ? I(5) : -1, a.Length > 6 ? I(6) : -1);
                break;
            case "onto":
                var target = It(2);
                // The drop cell and the cursor cell are both the target stack's own cell.
                Ac_BackpackUI_DragItem.SendAction(L(1), It(1).OwnerId, target.OwnerId, target.BagPos.x,
                    target.BagPos.y, target.BagPos.x, target.BagPos.y);
                break;
            case "rclick":
                // The right button is held through one frame step before the action is sent, and
                // it is released afterwards. A dual-bag screen then gets a quick transfer, and any
                // other screen gets a drop.
                Input.SetMouseButton(1, true);
                FrameLoop.Step();
                if (Ui.GetStateByUI(Il2CppType.Of<WebUI_BackpackUI>()) is State_Web_BackpackUI { IsDualBag: true })
                    Ac_BackpackUI_QuickTransferItem.SendAction(L(1));
                else Ac_BackpackUI_DropItem.SendAction(L(1));
                Input.SetMouseButton(1, false);
                break;
            case "view":
                // _view is assigned before View resolves the name, so a bad name fails here and
                // also stays as _view for the next vclick.
                var ui = View(_view = a[1]);
                // Only Cooking and ToolTable get their own state types. The two ToolTable recipes
                // repeat the Legend's crafting lines: 2 cloth + 1 radio, and 3 cloth + 10 plank.
                State_Web_Station state = a[1] switch
                {
                    "Cooking" => new State_Web_Cooking(),
                    "ToolTable" => new State_Web_ToolTable { Recipes = [Craft(1, 32, 2, 51, 1), Craft(2, 32, 3, 31, 10)] },
                    _ => new State_Web_Station(),
                };
                state.BagOwnerId = 1;
                state.StationOwnerId = L(2);
                // OpenUI is generic and the view type is known only at run time, so reflection
                // builds OpenUI<ui>. Exceptions then arrive wrapped, and Capture prints the inner
                // one.
                typeof(ReduxUISystem).GetMethod(nameof(ReduxUISystem.OpenUI))!.MakeGenericMethod(ui).Invoke(Ui, [state]);
                break;
            case "vclick":
                ui = View(_view);
                // After `view Cooking`, this resolves
                // GameCore.HotUpdate.ReduxUI.Ac_Cooking_ItemClick and calls its static SendAction
                // with the JSON.
                ui.Assembly.GetType($"{ui.Namespace}.Ac_{_view}_ItemClick")!.GetMethod("SendAction")!.Invoke(null, [Json(1)]);
                break;
            case "vdrag": Ac_View_ItemMove.SendAction(Il2CppSystem.Type.For(View(_view)), L(1), It(1).OwnerId, L(2), I(3), I(4)); break;
            case "move": Items.OnMoveItem(It(1).OwnerId, L(1), L(2), new Vector2Int(I(3), I(4))); break;
            case "cdrag": Items.OnCookingDragMove(L(1), It(1).OwnerId, L(2), new Vector2Int(I(3), I(4))); break;
            case "quick": Console.WriteLine("moved: " + Items.TryQuickMoveItem(L(1), It(1).OwnerId, L(2), false, false)); break;
            case "qclick": Items.OnQuickMoveItem(L(1), It(1).OwnerId, L(2)); break;
            case "cquick": Items.OnCookingQuickMove(L(1), It(1).OwnerId, L(2)); break;
            case "swap": Items.OnSwapItem(L(1), L(2)); break;
            case "movebag": Items.ExecuteMoveBag(L(1), L(2)); break;
            case "moveone": Console.WriteLine("moved one: " + Stacking.UnitMoves.MoveOne(L(1), It(1).OwnerId, L(2))); break;
            case "recipe": Ac_ToolTable_SelectRecipe.SendAction(I(1)); break;
            case "recipes":
                Ac_ToolTable_RefreshBag.SendAction();
                // When no ToolTable state is open, the list is empty and nothing is printed after
                // the refresh.
                foreach (var recipe in Open<State_Web_ToolTable, WebUI_ToolTable>()?.Recipes ?? [])
                    Console.WriteLine($"crafting recipe {recipe.RecipeId}: {(recipe.CanMake ? "can make" : "short")}");
                break;
            case "plan":
                Ac_Cooking_RefreshBag.SendAction();
                Console.WriteLine("planned dishes (recipe ids): " +
                    string.Join(", ", Open<State_Web_Cooking, WebUI_Cooking>()?.MatchedRecipeIds ?? new()));
                break;
            case "cook":
                // `cook` needs an open Cooking view. It settles the station owner with the recipe
                // ids that the state holds at that moment.
                var cooking = Open<State_Web_Cooking, WebUI_Cooking>() ?? throw new ArgumentException("open: view Cooking 3");
                new Furniture(cooking.StationOwnerId).SettleCookingResult(cooking.MatchedRecipeIds);
                break;
            // A new Furniture is built on every call, with hopper 6, tray 7 and yield 62 (fiber).
            case "shred": new Furniture(6) { _shredderComp = new ShredderComp(6, 7, 62) }.SettleShred(); break;
            case "trade": Ui.OpenUI<WebUI_TradeUI>(new State_Web_TradeUI { BagOwnerId = 1 }); break;
            case "tdrag": Ac_TradeUI_DragItem.SendAction(a[1], a[2], a[3], I(4), I(5)); break;
            case "tclick": Ac_TradeUI_ClickItem.SendAction(a[1], a[2], a.Length > 3 && a[3] == "r"); break;
            // The words are joined with single spaces, so runs of spaces inside the message
            // collapse to one.
            case "post": Web.HandleMessageEmitted(string.Join(' ', a[1..])); break;
            case "set":
                // The key must read Section/Key. Without a slash, key[1] is out of range and the
                // command ends in the error line.
                var key = a[1].Split('/');
                _plugin.Config[key[0], key[1]].SetSerializedValue(a[2]);
                break;
            // Zero or a negative count steps no frames.
            case "frames": for (var n = I(1); n > 0; n--) FrameLoop.Step(); break;
            case "wait": Thread.Sleep(I(1)); break;
            // Game time advances in seconds, so `hours 2` adds 7200.
            case "hours": BattleLogicWorld.Instance._GameTimeManager.AddSeconds(I(1) * 3600.0); break;
            case "details":
                // The popup is closed first, so "open" afterwards can only come from this click.
                Ui.CloseUI<WebUI_ItemDetailPopup>();
                Ac_ItemDetailPopup_OpenUI.SendAction(L(1));
                Console.WriteLine("item details: " + (Ui.IsUIActive(Il2CppType.Of<WebUI_ItemDetailPopup>()) ? "open" : "shut"));
                break;
            case "raycast":
                Console.WriteLine("the click goes to the " +
                    (Ui.GetWebUILayer().ValidateRaycast(new Vector2Int(I(1), I(2))) ? "page" : "world"));
                break;
            case "show": foreach (var item in Items.GetItemDataList(L(1))) Console.WriteLine(Describe(item)); break;
            case "limit":
                foreach (var (id, name) in Names.Where(n => a.Length < 2 || n.Key == I(1)))
                    Console.WriteLine($"{id} {name}: stack limit {ConfigManager.Instance.Get_Config_Item(id)!.StackLimit}");
                break;
            case "reload": LoadItems(); break;
            case "scripts": for (var i = 0; i < Web.Scripts.Count; i++) Console.WriteLine($"{i + 1}: {Short(Web.Scripts[i])}"); break;
            case "toasts": foreach (var (id, toast) in Toasts.Shown) Console.WriteLine($"toast {id.Value} {toast.Kind}: {toast.Text}"); break;
            case "log":
                // The 200 ms wait lets lines written during it be included. Without a count, the
                // last 30 lines are shown.
                Thread.Sleep(200);
                // A missing file gives no lines and is reported as 0 bytes.
                var lines = File.Exists(_log) ? File.ReadAllLines(_log) : [];
                Console.WriteLine($"{_log}: {(File.Exists(_log) ? new FileInfo(_log).Length : 0)} bytes");
                foreach (var text in lines.TakeLast(a.Length > 1 ? I(1) : 30)) Console.WriteLine(text);
                break;
            case "cfg":
                Console.WriteLine(_plugin.Config.ConfigFilePath);
                // Blank lines and lines starting with # are skipped.
                foreach (var text in File.ReadAllLines(_plugin.Config.ConfigFilePath))
                    if (text.Length > 0 && text[0] != '#') Console.WriteLine(text);
                break;
            case "uisize": Console.WriteLine("Toolkit ModUiSize for Stacking: " + (ModUiSize.Get("Stacking")?.ToString() ?? "not set")); break;
            case "ticks":
                Console.WriteLine($"frame {Time.frameCount}, components: " +
                    string.Join(", ", FrameLoop.Components.Select(c => c.GetType().Name)));
                break;
            default: Console.Write(Help); break;
        }
    }

    /// <summary>What the player can see: every stack, the hotbar slot, the drone's offers, the page's keyboard.</summary>
    private List<string> State()
    {
        // The ground, owner 0, comes first, then every declared owner, each stack as the line
        // Describe makes.
        var lines = ItemManager.Owners.Keys.Prepend(0L).SelectMany(owner => Items.GetItemDataList(owner)).Select(Describe).ToList();
        // The selected slot is printed one-based, so index 0 reads as slot 1.
        lines.Add("hotbar slot " + (_hotkeys.SelectedSlot + 1));
        lines.Add("web view keyboard " + (Ui.GetWebUILayer().IsKeyboardEnabled ? "on" : "off"));
        // The drone's offers appear only while the trade window's state is open.
        if (Open<State_Web_TradeUI, WebUI_TradeUI>() is { } trade) lines.Add("drone offers " + trade.GiveJson);
        return lines;
    }

    /// <summary>
    /// An id missing from Names prints as "item &lt;id&gt;". Time is shown only when TimeLeft is
    /// not 0, as the whole part plus the fraction, so 47 and 0.5 print as 47.5h. Uses are shown
    /// when MaxUseTimes is above 0.
    /// </summary>
    private static string Describe(ItemData item) =>
        $"#{item.InstanceId} {Names.GetValueOrDefault(item.ItemConfigId, "item " + item.ItemConfigId)} x{item.ItemCount}" +
        (item.OwnerId == 0 ? " on the ground" : $" at {item.BagPos.x},{item.BagPos.y} of {item.OwnerId}") +
        (item.TimeLeft != 0 ? $" (from hour {item.StartTime}, {item.TimeLeft + item.TimeLeftFrac:0.##}h at x{item.TimeScale:0.##})" : "") +
        (item.MaxUseTimes > 0 ? $" uses {item.UseTimes}/{item.MaxUseTimes}" : "") + (item.IsMapPreset ? " map preset" : "");

    /// <summary>A script as the web view got it: a page script by its first and last line.</summary>
    private static string Short(string script) =>
        script.Contains('\n') ? script[..script.IndexOf('\n')] + " ... " + script[(script.LastIndexOf('\n') + 1)..] : script;

    /// <summary>The game's item table, loaded afresh (a new table, as when the game reloads it).</summary>
    private static void LoadItems() => ConfigManager.Instance.LoadItems(
        Item(11, ItemCategory.Food, 1, 1, 48), Item(12, ItemCategory.Food, 2, 5, 24), Item(13, ItemCategory.Food, 3, 1, 0),
        Item(14, ItemCategory.Food, 2, 5, 0, back: 61), Item(21, ItemCategory.Food, 4, 1, 12), Item(22, ItemCategory.Food, 4, 1, 12),
        Item(31, ItemCategory.Material, 0, 20, 0, 2), Item(32, ItemCategory.Material, 0, 1, 0),
        Item(41, ItemCategory.Tool, 0, 1, 0, uses: 10), Item(51, ItemCategory.ElectricalAppliances, 0, 1, 0, 3),
        Item(61, ItemCategory.Waste, 0, 10, 0), Item(62, ItemCategory.Material, 0, 10, 0));

    /// <summary>
    /// The tag becomes SubCategory. Weight defaults to 1, uses to 0 and leftover to 0, so Item(14,
    /// Food, 2, 5, 0, back: 61) is beans with tag 2, limit 5, no spoiling, and a can (61) left
    /// after use.
    /// </summary>
    private static Config_Item Item(int id, ItemCategory category, int tag, int limit, int life, int weight = 1,
        int uses = 0, int back = 0) => new()
    {
        ID = id, Category = (int)category, SubCategory = tag, StackLimit = limit, Life = life, weight = weight,
        UseTimes = uses, ConsumeReturnId = back,
    };

    /// <summary>
    /// The same dish is set for the perfect, good and normal grades, and the fail grade is not set.
    /// </summary>
    private static Config_CookingRecipe Recipe(int id, int dish, Dictionary<int, int> materials, Dictionary<int, int> tags) =>
        new() { ID = id, PerfectItemID = dish, GoodItemID = dish, NormalItemID = dish, Materials = materials, Tags = tags };

    /// <summary>
    /// When item1 equals item2, the second write replaces the first amount.
    /// </summary>
    private static Data_ToolTableRecipe Craft(int id, int item1, int units1, int item2, int units2)
    {
        var recipe = new Data_ToolTableRecipe { RecipeId = id };
        recipe.Materials[item1] = units1;
        recipe.Materials[item2] = units2;
        return recipe;
    }

    /// <summary>
    /// A name that matches no WebUI_ type in the game assembly throws, and the command reports "no
    /// view &lt;name&gt;".
    /// </summary>
    private static Type View(string name) =>
        typeof(WebUI_Cooking).Assembly.GetType("GameCore.HotUpdate.ReduxUI.WebUI_" + name)
        ?? throw new ArgumentException("no view " + name);

    /// <summary>
    /// This returns null when no state is open for TUi, or when the open state is not a TState.
    /// </summary>
    private static TState? Open<TState, TUi>() where TState : Il2CppSystem.Object =>
        Ui.GetStateByUI(Il2CppType.Of<TUi>()) as TState;

    /// <summary>Runs the action with the console captured, and returns what it printed.</summary>
    private static string Capture(Action action)
    {
        // The console is swapped for a StringWriter and restored in finally, even when the action
        // throws. A thrown exception becomes one "error:" line, using the inner exception when
        // there is one, so reflection's wrapper shows the real message.
        var console = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); }
        catch (Exception error) { Console.WriteLine("error: " + (error.InnerException ?? error).Message); }
        finally { Console.SetOut(console); }
        return text.ToString();
    }
}
