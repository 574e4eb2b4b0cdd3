/*
 * Checks the trade offer rules: how split drags and clicks are routed by grid name and keys, how
 * the offered-stack JSON is parsed, and how pending offers, take-backs and joins step over time.
 * Every test calls static TradeOffers functions with plain values, with times given as seconds in
 * floats.
 */
using Stacking.Core;
using Xunit;

namespace Stacking.Tests.Rules;

public class TradeOffersTests
{
    /// <summary>
    /// Bag to drone offers, drone to bag takes back, drone to drone splits the offer and bag to bag
    /// stays in the bag; a box target or the Join key leaves the drag to the game.
    /// </summary>
    [Theory]
    [InlineData("bag", "drone", SplitKind.Half, TradeDrag.Offer)]
    [InlineData("drone", "bag", SplitKind.One, TradeDrag.TakeBack)]
    [InlineData("drone", "drone", SplitKind.Choose, TradeDrag.SplitOffer)]
    [InlineData("bag", "bag", SplitKind.Half, TradeDrag.InBag)]
    [InlineData("bag", "box", SplitKind.Half, TradeDrag.Game)]
    [InlineData("bag", "drone", SplitKind.Join, TradeDrag.Game)]
    public void DragOf_routes_split_drags_by_grid(string from, string to, SplitKind keys, TradeDrag expected) =>
        Assert.Equal(expected, TradeOffers.DragOf(from, to, keys));

    /// <summary>
    /// Rows: a highlighted bag right-click and any box source go to the game; a drone right-click
    /// splits; from the bag, a right click with no keys or a left click with Choose offers one.
    /// </summary>
    [Theory]
    [InlineData("bag", true, SplitKind.Half, true, TradeClick.Game)]
    [InlineData("box", true, SplitKind.Half, false, TradeClick.Game)]
    [InlineData("drone", true, SplitKind.One, false, TradeClick.Split)]
    [InlineData("bag", true, SplitKind.None, false, TradeClick.OfferOne)]
    [InlineData("bag", false, SplitKind.Choose, false, TradeClick.OfferOne)]
    [InlineData("drone", false, SplitKind.Half, false, TradeClick.Game)]
    [InlineData("bag", false, SplitKind.One, false, TradeClick.Game)]
    public void ClickOf_splits_on_a_right_click_and_offers_one_from_the_bag(string from, bool right, SplitKind keys,
        bool highlight, TradeClick expected) =>
        Assert.Equal(expected, TradeOffers.ClickOf(from, right, keys, highlight));

    [Fact]
    public void Offered_reads_entries_with_a_readable_id_and_defaults_the_slot_to_zero()
    {
        // Expected: "42" is read from a string, " 7", a missing id, a bare number and 1.5 are
        // dropped, and "+9" is kept with the non-number x as 0 and y as 2.
        const string json = """[{"id":"42","x":3},{"id":" 7"},{"x":1},5,{"id":"+9","x":"a","y":2},{"id":1.5}]""";
        Assert.Equal(new OfferedStack[] { new(42, new(3, 0)), new(9, new(0, 2)) }, TradeOffers.Offered(json));
        // Malformed JSON, an object instead of an array and null each give an empty result.
        Assert.Empty(TradeOffers.Offered("[{"));
        Assert.Empty(TradeOffers.Offered("""{"id":1}"""));
        Assert.Empty(TradeOffers.Offered(null));
    }

    [Fact]
    public void OfferedAt_takes_the_first_entry_of_an_id()
    {
        const string json = """[{"id":4,"x":1},{"id":4,"x":2}]""";
        // Id 4 appears twice; the first entry's x of 1 wins.
        Assert.Equal(new Cell(1, 0), TradeOffers.OfferedAt(json, 4));
        Assert.False(TradeOffers.IsOffered(json, 5));
    }

    [Fact]
    public void An_offer_is_sent_once_in_the_trade_bag_and_given_up_after_a_second()
    {
        // Created at 10: at 11 it still waits, and at 11.2, over a second later, it gives up.
        var offer = new PendingOffer(1, 2, new OfferTarget(null), 10);
        Assert.Equal(OfferStep.Send, TradeOffers.Next(offer, 20, isInTradeBag: true, isOffered: false));
        Assert.Equal(OfferStep.Wait, TradeOffers.Next(offer, 11, false, false));
        Assert.Equal(OfferStep.GiveUp, TradeOffers.Next(offer, 11.2f, false, false));
    }

    [Fact]
    public void A_sent_offer_is_done_when_offered_and_rejoined_after_half_a_second()
    {
        // Sent at 12: at 12.5 it waits, and at 12.6, past half a second after sending, it rejoins.
        var sent = new PendingOffer(1, 2, new OfferTarget(null), 10, SentAt: 12);
        Assert.Equal(OfferStep.Done, TradeOffers.Next(sent, 20, true, isOffered: true));
        Assert.Equal(OfferStep.Wait, TradeOffers.Next(sent, 12.5f, true, false));
        Assert.Equal(OfferStep.Rejoin, TradeOffers.Next(sent, 12.6f, true, false));
    }

    [Fact]
    public void A_take_back_waits_for_the_trade_bag_and_a_join_for_the_offer_slot_to_empty()
    {
        var takeBack = new PendingTakeBack(1, 2, default, 10);
        Assert.Equal(OfferStep.Send, TradeOffers.Next(takeBack, 20, isInTradeBag: true));
        Assert.Equal(OfferStep.GiveUp, TradeOffers.Next(takeBack, 11.2f, false));
        var join = new PendingJoin(1, 10);
        // The join sends once the offer slot is no longer offered, and gives up between 10.5 and
        // 10.6 if it stays offered.
        Assert.Equal(OfferStep.Send, TradeOffers.Next(join, 20, isStillOffered: false));
        Assert.Equal(OfferStep.Wait, TradeOffers.Next(join, 10.5f, true));
        Assert.Equal(OfferStep.GiveUp, TradeOffers.Next(join, 10.6f, true));
    }

    [Fact]
    public void The_offer_is_taken_back_first_only_when_the_join_covers_all_of_it()
    {
        // True only when the first flag is set and the two counts are equal.
        Assert.True(TradeOffers.TakesBackFirst(true, 5, 5));
        Assert.False(TradeOffers.TakesBackFirst(true, 4, 5));
        Assert.False(TradeOffers.TakesBackFirst(false, 5, 5));
    }
}
