/*
 * Tests ItemClicks: whether a click opens item details given the split kind from the held
 * modifiers, whether a click in the view splits, and how ParseViewClick turns a click message's
 * JSON into a ViewClick or null.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class ItemClicksTests
{
    [Fact]
    public void Details_open_plain_or_with_shift_and_stay_shut_with_ctrl()
    {
        // KindFor takes shift then ctrl: shift alone still opens details, and ctrl with or without
        // shift keeps them shut.
        Assert.True(ItemClicks.OpensDetails(SplitKind.None));
        Assert.True(ItemClicks.OpensDetails(Splitting.KindFor(true, false)));
        Assert.False(ItemClicks.OpensDetails(Splitting.KindFor(false, true)));
        Assert.False(ItemClicks.OpensDetails(Splitting.KindFor(true, true)));
    }

    [Fact]
    public void A_view_click_splits_only_with_a_right_click_a_key_and_the_item_in_the_players_bag()
    {
        var right = new ViewClick(4, true);
        Assert.True(ItemClicks.SplitsInView(right, SplitKind.One, true));
        Assert.False(ItemClicks.SplitsInView(right with { IsRightClick = false }, SplitKind.One, true));
        Assert.False(ItemClicks.SplitsInView(right, SplitKind.None, true));
        // The last argument is whether the item is in the player's bag.
        Assert.False(ItemClicks.SplitsInView(right, SplitKind.One, false));
    }

    [Theory]
    [InlineData("""{"itemId":"42","rightClick":true}""", 42L, true)]
    [InlineData("""{"itemId":5,"rightClick":"true"}""", 5L, false)]
    [InlineData("""{"itemId":"+7"}""", null, false)]
    [InlineData("""{"itemId":0}""", null, false)]
    [InlineData("""{"itemId":99999999999999999999}""", null, false)]
    [InlineData("""{"id":5}""", null, false)]
    [InlineData("[5]", null, false)]
    [InlineData("{", null, false)]
    [InlineData(" ", null, false)]
    public void ParseViewClick_reads_a_positive_item_id_and_a_true_right_click(string json, long? id, bool right) =>
        Assert.Equal(id is { } itemId ? new ViewClick(itemId, right) : null, ItemClicks.ParseViewClick(json));
}
