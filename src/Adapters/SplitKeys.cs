/*
 * Decides which split a drop or right-click asks for from Shift and Ctrl. A key counts if it is
 * held now or was seen by Sample within a grace window. Sample must run every frame to keep the
 * last-seen times fresh. Current, ForDrop and ForClick read those times against their own window
 * and pass the two flags to Splitting.
 */
using System.Diagnostics;
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Reads Shift and Ctrl for a split, with a short grace so a key released
/// just before the drop or click still counts.
/// </summary>
internal static class SplitKeys
{
    /// <summary>How long a modifier released before a drop still counts.</summary>
    private const long DropGraceMs = 250;
    /// <summary>How long a modifier released before a right-click still counts.</summary>
    private const long ClickGraceMs = 100;

    // Monotonic, so a clock change cannot stretch or cut the grace window.
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    // Negative, because the clock starts at 0: a zero field would answer
    // "held for 0 ms" against the grace window before any sample.
    private static long _shiftSeenAt = -DropGraceMs - 1;
    /// <summary>
    /// Because ClickGraceMs is shorter than DropGraceMs, this starting value lies outside both
    /// windows: at 0 ms it reads as 251 ms old.
    /// </summary>
    private static long _ctrlSeenAt = -DropGraceMs - 1;

    /// <summary>
    /// Notes which modifiers are held now; called once a frame so a drop
    /// read a little later still sees them.
    /// </summary>
    public static void Sample()
    {
        long now = Clock.ElapsedMilliseconds;
        if (IsShiftDown()) _shiftSeenAt = now;
        if (IsCtrlDown()) _ctrlSeenAt = now;
    }

    /// <summary>The modifier a drop is on, given the grace window: held now
    /// or within it.</summary>
    public static SplitKind Current() => HeldWithin(DropGraceMs);

    private static SplitKind HeldWithin(long graceMs)
    {
        long now = Clock.ElapsedMilliseconds;
        // Example: Shift last seen at 1000 ms and read at 1200 ms is 200 ms old. That is inside
        // the 250 ms drop grace but outside the 100 ms click grace.
        bool shiftDown = IsShiftDown() || now - _shiftSeenAt <= graceMs;
        bool ctrlDown = IsCtrlDown() || now - _ctrlSeenAt <= graceMs;
        return Splitting.KindFor(shiftDown, ctrlDown);
    }

    /// <summary>The split a drop asks for.</summary>
    public static SplitKind ForDrop() => Splitting.ForDrop(Current());

    /// <summary>The modifier a right-click is on, with the shorter click
    /// grace.</summary>
    public static SplitKind ForClick() =>
        HeldWithin(ClickGraceMs);

    private static bool IsShiftDown() =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    private static bool IsCtrlDown() =>
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
}
