/*
 * Tests LogLines, a queue of timestamped lines that TakeBatch drains into one string, or null when
 * nothing waits, and that refuses new lines once MaxPending are waiting.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class LogLinesTests
{
    private readonly LogLines _lines = new();

    [Fact]
    public void A_batch_holds_every_waiting_line_stamped_and_empties_the_queue()
    {
        var at = new DateTime(2024, 1, 2, 3, 4, 5, 678);
        _lines.Add(at, "one");
        _lines.Add(at, "two");
        // Each line is the stamp with milliseconds, a space, the text and a newline.
        Assert.Equal("2024-01-02 03:04:05.678 one\n2024-01-02 03:04:05.678 two\n", _lines.TakeBatch());
        Assert.Null(_lines.TakeBatch());
    }

    [Fact]
    public void Lines_past_the_pending_limit_are_declined_until_a_batch_is_taken()
    {
        for (int i = 0; i < LogLines.MaxPending; i++) Assert.True(_lines.Add(default, "x"));
        Assert.False(_lines.Add(default, "over"));
        // The refused line is not queued, and taking a batch makes room again.
        Assert.DoesNotContain("over", _lines.TakeBatch());
        Assert.True(_lines.Add(default, "again"));
    }
}
