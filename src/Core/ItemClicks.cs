/* What a click inside the item detail view can be asked. The view's clicks are
   read back out of the page as a small JSON message. */
namespace Stacking.Core;

public readonly record struct ViewClick(long ItemId, bool IsRightClick);

public static class ItemClicks
{
    /// <summary>
    /// Details open with no keys held or with only the split-view keys held; any other key set
    /// keeps them closed.
    /// </summary>
    public static bool OpensDetails(SplitKind heldKeys) =>
        heldKeys is SplitKind.None or SplitKind.SplitView;

    /// <summary>
    /// A split in the view needs a right click, some held key, and the item in the player's own
    /// bag.
    /// </summary>
    public static bool SplitsInView(ViewClick click, SplitKind heldKeys, bool isInPlayersBag) =>
        click.IsRightClick && heldKeys != SplitKind.None && isInPlayersBag;

    public static ViewClick? ParseViewClick(string? json)
    {
        // Blank input, malformed JSON, a root that is not an object, or a missing or unusable
        // itemId all give null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("itemId", out var id)
                || ItemIdOf(id) is null) return null;
            // Only a JSON true counts, so the string "true" or the number 1 reads as a left click.
            var isRightClick = root.TryGetProperty("rightClick", out var right)
                && right.ValueKind == System.Text.Json.JsonValueKind.True;
            return new ViewClick(ItemIdOf(id)!.Value, isRightClick);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static long? ItemIdOf(System.Text.Json.JsonElement id)
    {
        // A number too large for a long fails TryGetInt64 and falls through to null.
        if (id.ValueKind == System.Text.Json.JsonValueKind.Number && id.TryGetInt64(out var number))
            return Positive(number);
        // NumberStyles.None accepts digits only, so "42" gives 42 while "-5", " 7" or "+7" give
        // null.
        return id.ValueKind == System.Text.Json.JsonValueKind.String
               && long.TryParse(id.GetString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? Positive(parsed)
            : null;
    }

    /// <summary>
    /// Zero and negative ids are rejected.
    /// </summary>
    private static long? Positive(long id) => id > 0 ? id : null;
}
