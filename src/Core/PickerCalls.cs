/*
 * Builds JavaScript snippets that drive a page-side picker object. The snippets open it with a
 * token, the limits and a label map, close it if it exists, or check a token. Quote makes JS
 * double-quoted literals and Number formats integers independent of culture.
 */
using System.Linq;
using System.Text;
using System.Globalization;

namespace Stacking.Core;

public static class PickerCalls
{
    private const string Page = "window.__slstacking";

    public static string Open(int token, int max, int suggested, bool isChinese)
        => $"{Page}.open({Number(token)},{Number(max)},{Number(suggested)},{Words(isChinese)})";

    public static string Close() => $"{Page}&&{Page}.close()";

    /// <summary>
    /// When the page object is absent, this posts a "gone" message instead; for example, token 7
    /// gives "slmod|stacking|gone|7".
    /// </summary>
    public static string Check(int token) =>
        $"{Page}?{Page}.check({Number(token)}):window.vuplex&&window.vuplex.postMessage({Quote("slmod|stacking|gone|" + Number(token))})";

    public static string Quote(string text)
    {
        var s = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
            switch (c)
            {
                case '\\': s.Append("\\\\"); break;
                case '"': s.Append("\\\""); break;
                case < ' ' or '\u2028' or '\u2029': s.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: s.Append(c); break;
            }
        return s.Append('"').ToString();
    }

    private static string Words(bool isChinese)
    {
        (string Key, Phrase Text)[] words =
        [
            ("title", Texts.PickerTitle), ("hint", Texts.PickerHint),
            ("half", Texts.PickerHalf), ("max", Texts.PickerMax),
            ("cancel", Texts.PickerCancel), ("split", Texts.PickerSplit),
        ];
        // Produces an object literal such as {"title":"…","hint":"…"}, with each label chosen by
        // language.
        return "{" + string.Join(",", words.Select(word => Quote(word.Key) + ":" + Quote(word.Text.Pick(isChinese)))) + "}";
    }

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
