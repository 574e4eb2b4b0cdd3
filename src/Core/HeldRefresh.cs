/*
 * Holds nest as a counter, and Pass tells the caller whether to refresh now or leave the refresh
 * noted until the outermost Release.
 */
namespace Stacking.Core;

/// Refreshes asked for while a hold is on are noted, not passed. Counted rather
/// than flagged, because a hold is over when the last of them lets go.
public sealed class HeldRefresh
{
    private int _depth;
    private bool _isAsked;

    public bool IsHeld => _depth > 0;
    public bool IsAsked => _isAsked;

    public void Hold() => _depth++;

    /// A refresh asked while a hold is on, noted for when it lets go.
    public bool Pass()
    {
        if (_depth == 0) return true;
        _isAsked = true;
        return false;
    }

    /// <param name="isSentNext">a refresh is going out anyway, so the noted one
    /// need not be sent</param>
    public bool Release(bool isSentNext = false)
    {
        // A Release with no hold on returns false and keeps the depth at zero. Example: Hold,
        // Hold, Pass, Release gives false, and a second Release then gives true.
        if (_depth == 0 || --_depth > 0) return false;
        var isAsked = _isAsked;
        _isAsked = false;
        return isAsked && !isSentNext;
    }
}
