/*
 * Tests PickerCalls, which builds JavaScript snippets for the page: Quote makes a string literal,
 * Check calls the page's check or posts gone, and Open passes the token, the range and the words
 * in the player's language.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class PickerCallsTests
{
    [Fact]
    public void Quote_escapes_backslashes_quotes_and_line_breaks_and_keeps_other_text()
    {
        Assert.Equal("""
            "a\"b\\c\u000a\u2028拆分"
            """, PickerCalls.Quote("a\"b\\c\n\u2028拆分"));
    }

    [Fact]
    public void Check_posts_gone_when_the_page_lost_the_picker()
    {
        // When the page's object is missing, the snippet posts the gone message with the token,
        // which PickerAnswer parses as Gone.
        Assert.Equal("""window.__slstacking?window.__slstacking.check(7):window.vuplex&&window.vuplex.postMessage("slmod|stacking|gone|7")""",
            PickerCalls.Check(7));
    }

    [Fact]
    public void Open_passes_the_range_and_the_words_in_the_players_language()
    {
        // The last flag switches the words to the other language.
        Assert.StartsWith("""window.__slstacking.open(7,10,4,{"title":"Split stack","hint":"How many to move: 1 to {0}",""",
            PickerCalls.Open(7, 10, 4, false));
        Assert.Contains("\"title\":\"拆分堆叠\"", PickerCalls.Open(7, 10, 4, true));
    }
}
