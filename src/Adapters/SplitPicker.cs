/*
 * Shows and manages a split-amount picker inside the game's web view, driven by a PickerSession
 * that owns tokens and timing. Ask loads the embedded script and opens the page. The page then
 * reports back through Shown, Gone, Answered or Cancelled with a token, and each report does
 * nothing unless the session accepts it. Tick runs each frame to handle Escape and the session's
 * checks or give-ups. Every accepted end passes through Disengage, which tells PickerHooks,
 * restores the keyboard setting captured when the picker was shown, and closes the page.
 */
using Stacking.Core;
using ExiledToolkit;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;

namespace Stacking.Adapters;

/// <summary>
/// Draws the split picker on the game's web UI layer: a page that offers a
/// range and reports the player's choice. While it is open the web layer's
/// keyboard is enabled for it, and given back as it was when the picker
/// closes. The session decides when the picker never appeared, stopped
/// answering or was left open; each way it closes, nothing moves.
/// </summary>
internal sealed class SplitPicker
{
    // The picker's page script, embedded in this assembly.
    private const string ScriptResource = "Stacking.picker.js";

    /// <summary>
    /// Repeats of the toast logged last fall silent for this long.
    /// </summary>
    private const float RepeatedToastLogSeconds = 5f;

    private readonly Action<string> _log;
    private readonly PickerSession<SplitRequest> _session = new();
    private string? _script;
    /// <summary>
    /// Null whenever the keyboard is not claimed; otherwise it holds the layer's setting from
    /// before the first claim.
    /// </summary>
    private bool? _wasKeyboardEnabled;
    private bool _hasReportedRunFailure;
    private (string text, float loggedAt)? _lastLoggedToast;

    public SplitPicker(Action<string> log) => _log = log;

    /// <summary>Opens the picker for a request in the game's language,
    /// closing any picker already open.</summary>
    public void Ask(SplitRequest request, int max, int suggested, float now)
    {
        // Closing first runs Disengage for any open picker, so its hooks and keyboard are released
        // before a new session starts.
        Close();
        int token = _session.Ask(request, now);
        // The script is sent with this first call only. The token from the session's Ask goes to
        // the page along with the range, the suggestion and the language.
        if (!Run(PickerCalls.Open(token, max, suggested, GameLanguage.IsChinese()), load: true))
        {
            // Opening failed before Shown, so the keyboard was never claimed and only the session
            // needs closing.
            _session.Close();
            _log("could not open the split picker, so nothing moved");
        }
    }

    /// <summary>The picker appeared: tell the hooks and claim the
    /// keyboard.</summary>
    public void Shown(int token, float now)
    {
        // Nothing happens unless the session accepts this token.
        if (!_session.Shown(token, now))
            return;
        PickerHooks.Opened();
        ClaimKeyboard();
    }

    /// <summary>The page reported the picker gone without an
    /// answer.</summary>
    public void Gone(int token)
    {
        if (!_session.Gone(token))
            return;
        _log("the split picker was no longer on screen, so it closed and nothing moved");
        Disengage();
    }

    /// <summary>The web UI reloaded under the picker, which is gone with
    /// it.</summary>
    public void Reloaded()
    {
        if (!_session.Reloaded())
            return;
        _log("the game's web UI reloaded under the split picker, " +
             "so it closed and nothing moved");
        Disengage();
    }

    /// <summary>The player's choice: the request when the token is the open
    /// picker's, otherwise null.</summary>
    public SplitRequest? Answered(int token)
    {
        SplitRequest? chosen = _session.Answered(token);
        if (chosen is not null)
            Disengage();
        return chosen;
    }

    /// <summary>The player cancelled in the page: close without a
    /// message.</summary>
    public void Cancelled(int token)
    {
        if (_session.Cancelled(token))
            Disengage();
    }

    /// <summary>Runs every frame while the picker is open: reads Escape and
    /// does what the session asks.</summary>
    public void Tick(float now)
    {
        if (!_session.IsOpen)
            return;

        // Escape closes the picker.
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape))
        {
            // Goes through Close, which releases the picker only if the session reports it was
            // open.
            Close();
            return;
        }

        var step = _session.Tick(now);
        switch (step)
        {
            case PickerStep.Wait:
                return;
            case PickerStep.Check check:
                // Sends the page a check call carrying the session's token; the result of Run is
                // not used here.
                Run(PickerCalls.Check(check.Token));
                return;
            case PickerStep.GaveUp gave:
                _log(GaveUpText(gave.Reason));
                Disengage();
                return;
            default:
                // A step type with no case throws here instead of being skipped.
                throw new InvalidOperationException(
                    "every picker step needs handling: " + step);
        }
    }

    /// <summary>Releases the screen if it is open.</summary>
    public void Close()
    {
        if (_session.Close())
            Disengage();
    }

    /// <summary>Shows the words as a toast; when it cannot be shown, logs
    /// them instead, and a repeat only once in a while.</summary>
    public void Toast(Phrase words, ToastKind kind = default)
    {
        bool chinese = GameLanguage.IsChinese();
        string text = words.Pick(chinese);
        var id = Toasts.Show(new ToastRequest(Texts.Source.Pick(chinese), text) { Kind = kind });
        if (!id.IsNone)
            return;
        // Unscaled time, so a paused or slowed game does not stretch the silence.
        float now = UnityEngine.Time.unscaledTime;
        // A failed toast with the same text as the last logged one within 5 s is dropped. At 10 s
        // and 13 s the second is silent; at 16 s it is logged again, because the silent one did
        // not move the stamp.
        if (_lastLoggedToast is { } last &&
            last.text == text && now - last.loggedAt < RepeatedToastLogSeconds) return;
        _lastLoggedToast = (text, now);
        _log("could not show this message in the game: " + text);
    }

    // Each way of giving up spells out its effect: nothing moved.
    private static string GaveUpText(PickerGiveUp reason) => reason switch
    {
        PickerGiveUp.NeverAppeared =>
            "the split picker did not appear, so the game kept its keys " +
            "and clicks and nothing moved",
        PickerGiveUp.StoppedAnswering =>
            "the split picker stopped answering, so it closed and nothing moved",
        PickerGiveUp.LeftOpen =>
            "the split picker was left open 120s, so it closed " +
            "and nothing moved",
        _ =>
            throw new ArgumentOutOfRangeException(nameof(reason), reason,
                "every way the picker gives up needs a message"),
    };

    /// <summary>Every way the picker ends: tell the hooks, give the keyboard
    /// back and close the page.</summary>
    private void Disengage()
    {
        PickerHooks.Closed();
        ReleaseKeyboard();
        // Run's result is ignored, since the session is already closed either way.
        Run(PickerCalls.Close());
    }

    /// <summary>
    /// Enables the web layer's keyboard for the picker's lifetime. The
    /// original setting comes back when the picker goes away, so a layer
    /// that had the keyboard disabled keeps it disabled.
    /// </summary>
    private void ClaimKeyboard()
    {
        var layer = WebLayer();
        if (layer is null)
            return;

        // ??= keeps the first captured value if Shown arrives twice, so the release still restores
        // the setting from before the picker.
        _wasKeyboardEnabled ??= layer.IsKeyboardEnabled;
        layer.SetKeyboardEnabled(true);
    }

    private void ReleaseKeyboard()
    {
        if (_wasKeyboardEnabled is not { } wasEnabled)
            return;
        // Cleared before restoring, so a second release does nothing.
        _wasKeyboardEnabled = null;
        // If the layer is gone by then, the captured setting is dropped with it.
        WebLayer()?.SetKeyboardEnabled(wasEnabled);
    }

    /// <summary>Runs a call in the web UI's page, after the picker's script
    /// when asked to load it; false when there is no page or the call
    /// failed.</summary>
    private bool Run(string call, bool load = false)
    {
        var web = WebLayer();
        if (web?.canvasWebViewPrefab is not { } prefab)
            return false;
        var view = prefab.WebView;
        if (view is null)
            return false;
        try
        {
            // The script and the call are joined with ';', so the call runs after the script's
            // code in the same execution.
            view.ExecuteJavaScript(load ? Script() + ";" + call : call, null);
            return true;
        }
        catch (Exception ex)
        {
            // Reported once, so a repeated failure does not flood the log.
            if (!_hasReportedRunFailure)
                _log("could not run the split picker's script in the web UI " +
                     $"(reported once): {ex.Message}");
            _hasReportedRunFailure = true;
            return false;
        }
    }

    private static WebUILayer? WebLayer() =>
        GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer();

    private string Script()
    {
        // Read from the assembly once and then cached. A missing resource throws inside Run's try
        // block, so it counts as a failed run.
        if (_script is { } cached)
            return cached;
        using var stream = typeof(SplitPicker).Assembly
                               .GetManifestResourceStream(ScriptResource) ??
                           throw new InvalidOperationException(
                               ScriptResource + " is not embedded");
        using var reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
