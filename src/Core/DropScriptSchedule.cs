/*
 * Paces the drop script so the page is asked at most every three seconds. The page is sent Check
 * when the script is believed present and the script itself otherwise. A Missing call forces the
 * script out on the very next call, and NotSent marks it absent.
 */
namespace Stacking.Core;

/// When to ask the page whether the drop script is there, and when a missing
/// one needs sending again.
public sealed class DropScriptSchedule
{
    public const float CheckSeconds = 3f;
    public const string Check = "window.__slstackingDrops"
        + "||window.vuplex&&window.vuplex.postMessage('slmod|stacking|drops')";

    /// <summary>
    /// Negative infinity makes the first call always due.
    /// </summary>
    private float _lastAt = float.NegativeInfinity;
    private bool _isScriptOnPage;
    private bool _isAskedFor;

    public DropScriptSend Next(float now)
    {
        if (_isAskedFor)
        {
            _isAskedFor = false;
            _lastAt = now;
            _isScriptOnPage = true;
            return DropScriptSend.Script;
        }
        if (now - _lastAt < CheckSeconds) return DropScriptSend.Nothing;
        _lastAt = now;
        if (_isScriptOnPage) return DropScriptSend.Check;
        _isScriptOnPage = true;
        return DropScriptSend.Script;
    }

    public void Missing() => _isAskedFor = true;

    public void NotSent() => _isScriptOnPage = false;
}
