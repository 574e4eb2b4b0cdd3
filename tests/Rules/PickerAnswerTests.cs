/*
 * Tests PickerAnswer.Parse, which reads the body after the fixed prefix by its first field and its
 * numeric fields after each bar. A negative token, too few fields or a non-number falls back to
 * Unknown, which holds the whole text.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class PickerAnswerTests
{
    [Theory]
    [InlineData("shown|7", "Shown { Token = 7 }")]
    [InlineData("split|7|3", "Split { Token = 7, Units = 3 }")]
    [InlineData("cancel|2", "Cancel { Token = 2 }")]
    [InlineData("gone|2", "Gone { Token = 2 }")]
    [InlineData("ready", "Ready { }")]
    [InlineData("onto|-5|9", "Onto { ItemId = -5, TargetId = 9 }")]
    [InlineData("drops", "DropsMissing { }")]
    [InlineData("shown|-7", "Unknown { Text = slmod|stacking|shown|-7 }")]
    [InlineData("split|7", "Unknown { Text = slmod|stacking|split|7 }")]
    [InlineData("onto|x|9", "Unknown { Text = slmod|stacking|onto|x|9 }")]
    public void Parse_reads_each_message_of_ours_and_keeps_the_rest_as_unknown(string body, string expected) =>
        Assert.Equal(expected, PickerAnswer.Parse(PickerAnswer.Prefix + body).ToString());

    [Fact]
    public void Only_messages_with_our_exact_prefix_are_ours()
    {
        // The prefix check is case-sensitive, and text without the prefix parses to Unknown.
        Assert.False(PickerAnswer.IsOurs(null));
        Assert.False(PickerAnswer.IsOurs("SLMOD|stacking|ready"));
        Assert.True(PickerAnswer.IsOurs("slmod|stacking|ready"));
        Assert.Equal(new PickerAnswer.Unknown("game|ready"), PickerAnswer.Parse("game|ready"));
    }
}
