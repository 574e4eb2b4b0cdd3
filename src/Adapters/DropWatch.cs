/*
 * Runs an injected drop-watching script in the game's web view and turns reported drops into stack
 * splits. Tick asks a DropScriptSchedule what to send at a given time: nothing, the full script or
 * a short probe. It reports NotSent when the web view is missing or execution throws, so the
 * schedule can retry, while Missing ends the schedule. DroppedOnto reads the dragged item and its
 * target from the live scene and builds a split request aimed at the target's bag cell; when the
 * trade split declines it, the game's own drop runs.
 */
using Stacking.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using System;
using System.IO;

namespace Stacking.Adapters;

/// <summary>
/// Watches drops in the web UI through an injected script that reports them over Vuplex's
/// message channel.
/// </summary>
internal sealed class DropWatch(Action<string> log)
{
    private const string ScriptResource = "Stacking.drops.js";
    private readonly Action<string> _log = log;
    private readonly DropScriptSchedule _schedule = new();
    /// <summary>
    /// Read from the embedded resource on first use and then cached.
    /// </summary>
    private string? _script;
    /// <summary>
    /// Kept across calls so only the first run failure is logged.
    /// </summary>
    private bool _hasReportedRunFailure;

    public void Tick(float now)
    {
        var send = _schedule.Next(now);
        if (send == DropScriptSend.Nothing)
            return;
        if (!TrySend(send == DropScriptSend.Script))
            _schedule.NotSent();
    }

    /// <summary>No page can run the script: the schedule ends on the spot.</summary>
    public void Missing() => _schedule.Missing();

    /// <summary>A stack dropped onto another item: split as a drop where that applies, otherwise the
    /// game's own drop runs.</summary>
    public static void DroppedOnto(PickerAnswer.Onto drop)
    {
        var kind = SplitKeys.ForDrop();
        var live = SplitScene.LiveItems();
        var dragged = live?.GetItemData(drop.ItemId);
        var target = live?.GetItemData(drop.TargetId);
        // Returns when either item is unknown, the stack is below the smallest size for this split
        // kind, or the item has its own weight.
        if (dragged is null || target is null || dragged.ItemCount < Splitting.SmallestStack(kind) ||
            dragged.InstanceWeight != 0)
            return;
        // The target's cell is passed as both cell arguments of the request.
        var slot = new Cell(target.BagPos.x, target.BagPos.y);
        var request = new SplitRequest(dragged.InstanceId, dragged.OwnerId, target.OwnerId,
            kind, slot, slot);
        if (!TradeSplit.DroppedOnto(request, dragged.ItemCount))
            SplitHooks.RunsOriginal(request);
    }

    /// <summary>Sends either the whole watch script or a short probe that posts a message through
    /// Vuplex's channel when the page does not hold the script.</summary>
    private bool TrySend(bool isScript)
    {
        var webView = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (webView is null)
            return false;
        try
        {
            var expression = isScript
        ? _script ?? (_script = ReadScript())
        : """
          window.__slstackingDrops||window.vuplex&&window.vuplex.postMessage('slmod|stacking|drops')
          """;
            webView.ExecuteJavaScript(expression, null);
            return true;
        }
        catch (Exception exception)
        {
            // Reported once; later retries stay quiet.
            if (!_hasReportedRunFailure)
                _log($"could not watch drops in the station views (reported once): {exception.Message}");
            // Set on every failure; the log above fires only while it is still false.
            _hasReportedRunFailure = true;
            return false;
        }
    }

    private static string ReadScript()
    {
        // A missing resource throws here, and TrySend counts that as a failed send.
        using var stream = typeof(DropWatch).Assembly.GetManifestResourceStream(ScriptResource) ??
                           throw new InvalidOperationException("Stacking.drops.js is not embedded");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
