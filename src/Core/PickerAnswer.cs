/*
 * What the page scripts post back, "slmod|stacking|<kind>|…": IsOurs tells such a message from the
 * game's own, and Parse reads it into one of the closed set of records. A message of ours that
 * does not read as any of them is Unknown, carrying its text.
 */
using System.Globalization;

namespace Stacking.Core;

public abstract record PickerAnswer
{
    public const string Prefix = "slmod|stacking|";

    private PickerAnswer() { }

    public sealed record Shown(int Token) : PickerAnswer;
    public sealed record Split(int Token, int Units) : PickerAnswer;
    public sealed record Cancel(int Token) : PickerAnswer;
    public sealed record Gone(int Token) : PickerAnswer;
    /// <summary>The drop script arrived on a new page, so any picker on the old one is gone.</summary>
    public sealed record Ready : PickerAnswer;
    public sealed record Onto(long ItemId, long TargetId) : PickerAnswer;
    /// <summary>The page was asked for the drop script and does not hold it.</summary>
    public sealed record DropsMissing : PickerAnswer;
    public sealed record Unknown(string Text) : PickerAnswer;

    public static bool IsOurs(string? message) =>
        message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

    public static PickerAnswer Parse(string message) =>
        (IsOurs(message) ? message[Prefix.Length..].Split('|') : []) switch
        {
            ["shown", var t] when Number(t) is { } token => new Shown(token),
            ["split", var t, var u] when Number(t) is { } token && Number(u) is { } units => new Split(token, units),
            ["cancel", var t] when Number(t) is { } token => new Cancel(token),
            ["gone", var t] when Number(t) is { } token => new Gone(token),
            ["ready"] => new Ready(),
            ["onto", var i, var o] when IdOf(i) is { } item && IdOf(o) is { } target => new Onto(item, target),
            ["drops"] => new DropsMissing(),
            _ => new Unknown(message),
        };

    /// <summary>Digits only, so "7" gives 7 while "-7", " 7" or "7.0" give null.</summary>
    private static int? Number(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static long? IdOf(string text) =>
        long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;
}
