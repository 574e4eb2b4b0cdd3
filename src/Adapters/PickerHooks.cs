/*
 * Carries the split picker's answers from the web UI to the frame loop, and shields the game while
 * the picker is open. `TakeOurs` filters web messages and queues the parsed picker answers, which
 * `TryTakeAnswer` drains. `Opened` and `Closed` flip a flag that both the hotkey prefix and the
 * raycast postfix read. `Closed` also extends hotkey blocking by one frame. A concurrent queue and
 * a volatile flag let the message hook and the frame loop share this state without locks.
 */
using System.Collections.Concurrent;
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Stacking.Core;
using UnityEngine;

using Vuplex.WebView.Internal;

namespace Stacking.Adapters;

/// <summary>
/// Listens to the game's web UI for the split picker's answers, and keeps the
/// game's hotkeys and clicks away from the game while the picker is open.
/// </summary>
internal static class PickerHooks
{
    /// <summary>
    /// Answers come out in the order the picker gave them.
    /// </summary>
    private static readonly ConcurrentQueue<PickerAnswer> Answers = new();
    private static volatile bool _isPickerOpen;

    /// <summary>
    /// The last frame through which the game's hotkeys are still skipped after
    /// the picker closed, or -1 when none is pending.
    /// </summary>
    private static int _blockedThroughFrame = -1;

    /// <summary>Patches the web UI's messages and the game's hotkeys, as far as the game allows.</summary>
    public static bool Apply(Harmony harmony, Action<string> log)
    {
        // Only the message hook is required: without it no answer ever arrives, so `Apply` fails.
        // The hotkey and click patches only log when they are missing.
        if (!Hooks.TryPatch(
                harmony,
                typeof(PickerHooks),
                "the web UI's messages",
                () => AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                log,
                prefix: nameof(TakeOurs)))
        {
            return false;
        }

        if (!Hooks.TryPatch(
                harmony,
                typeof(PickerHooks),
                "the game's hotkeys",
                () => AccessTools.Method(typeof(HotKeyManager), "Update"),
                log,
                prefix: nameof(SkipWhileOpen)))
        {
            log("numbers typed in the split picker will also reach the hotbar");
        }

        if (!Hooks.TryPatch(
                harmony,
                typeof(PickerHooks),
                "where clicks go",
                () => AccessTools.Method(typeof(WebUILayer), nameof(WebUILayer.ValidateRaycast)),
                log,
                postfix: nameof(RouteClicksToPicker)))
        {
            log("clicks on the split picker may fall through to the game");
        }

        return true;
    }

    /// <summary>Takes one answer the picker has given since the last call.</summary>
    public static bool TryTakeAnswer(out PickerAnswer answer) => Answers.TryDequeue(out answer);

    public static void Opened() => _isPickerOpen = true;

    /// <summary>
    /// Closes it, and keeps the hotkeys skipped through the next frame, so the
    /// key that closed it does not also reach the game.
    /// </summary>
    public static void Closed()
    {
        _isPickerOpen = false;
        // Example: closed in frame 100, hotkeys stay skipped through frame 101 and run again from
        // frame 102.
        _blockedThroughFrame = Time.frameCount + 1;
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the game's handler. A picker message is therefore
    /// consumed here, and every other message passes through.
    /// </summary>
    private static bool TakeOurs(string serializedMessage)
    {
        if (!PickerAnswer.IsOurs(serializedMessage))
        {
            return true;
        }

        Answers.Enqueue(PickerAnswer.Parse(serializedMessage));
        return false;
    }

    private static bool SkipWhileOpen()
    {
        if (_isPickerOpen)
        {
            return false;
        }

        // -1 means no post-close window is pending, which is the common case.
        if (_blockedThroughFrame < 0)
        {
            return true;
        }

        if (Time.frameCount <= _blockedThroughFrame)
        {
            return false;
        }

        // Reset once the window has passed, so later frames take the early exit above.
        _blockedThroughFrame = -1;
        return true;
    }

    /// <summary>
    /// While the picker is open, the check reports true whatever the game computed.
    /// </summary>
    private static void RouteClicksToPicker(ref bool __result)
    {
        if (_isPickerOpen)
        {
            __result = true;
        }
    }
}
