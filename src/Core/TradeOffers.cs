/*
 * Turns input and trade-box state into decisions for question-mark box trades: what kind of drag
 * or click a gesture is, which stacks the box offers, and what a pending offer, take-back or join
 * should do next. The offered stacks arrive as a JSON snapshot that is parsed afresh on every
 * call. The Next overloads are pure timers: the caller passes the current time and the observed
 * state, then acts on the returned step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Stacking.Core;

/// <summary>
///   Moving a stack in a question-mark box trade. <c>fromGrid</c> and <c>toGrid</c>
///   are grid names: the bag or the drone.
/// </summary>
public static class TradeOffers {
    public const string BagGrid = "bag";
    public const string DroneGrid = "drone";

    /// <summary>How long to wait for a split stack to show up before giving up.</summary>
    public const float ShowWaitSeconds = 1f;

    /// <summary>How long after sending to wait for the box to offer the stack.</summary>
    public const float AnswerWaitSeconds = 0.5f;

    /// <summary>
    /// Only Half, Choose and JoinBack count as split keys; with any other keys every drag goes to
    /// the game. Grid names are compared as exact strings, so a bag-to-drone drag with Half held
    /// gives Offer, while any unknown grid name falls back to Game.
    /// </summary>
    public static TradeDrag DragOf(string fromGrid, string toGrid, SplitKind heldKeys) {
        if (!IsSplit(heldKeys)) {
            return TradeDrag.Game;
        }

        return fromGrid switch {
            BagGrid when toGrid == DroneGrid => TradeDrag.Offer,
            DroneGrid when toGrid == BagGrid => TradeDrag.TakeBack,
            DroneGrid when toGrid == DroneGrid => TradeDrag.SplitOffer,
            BagGrid when toGrid == BagGrid => TradeDrag.InBag,
            _ => TradeDrag.Game,
        };
    }

    /// <summary>
    ///   What a click does. A right click with a split held splits; a right click, or
    ///   a click with half or choose held, in the bag offers one; anything else is
    ///   left to the game.
    /// </summary>
    public static TradeClick ClickOf(string fromGrid, bool isRightClick, SplitKind heldKeys, bool isHighlightHeld) {
        // Highlight takes priority over everything, and clicks outside the bag and drone grids are
        // never handled here.
        if (isHighlightHeld || fromGrid != BagGrid && fromGrid != DroneGrid) {
            return TradeClick.Game;
        }

        if (isRightClick && IsSplit(heldKeys)) {
            return TradeClick.Split;
        }

        // A right click without split keys, or a left click with Half or Choose, asks for a single
        // unit. Only the bag can offer one, so the same click on the drone goes to the game, as
        // does a left click with JoinBack.
        var oneOnly = isRightClick || heldKeys == SplitKind.Half || heldKeys == SplitKind.Choose;
        return fromGrid == BagGrid && oneOnly ? TradeClick.OfferOne : TradeClick.Game;
    }

    /// <summary>Whether dragging from <paramref name="fromGrid"/> takes the original back.</summary>
    public static bool TakesBack(string fromGrid) => fromGrid == DroneGrid;

    /// <summary>
    ///   What is put up for trade: a JSON array of objects with an <c>id</c> and the
    ///   slot's <c>x</c> and <c>y</c>. Entries without a readable id are skipped.
    /// </summary>
    public static IReadOnlyList<OfferedStack> Offered(string? offeredJson) {
        var stacks = new List<OfferedStack>();
        // Empty, blank, malformed or non-array input all give an empty list rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(offeredJson)) {
            return stacks;
        }

        JsonDocument document;
        try {
            document = JsonDocument.Parse(offeredJson);
        } catch (JsonException) {
            return stacks;
        }

        using (document) {
            if (document.RootElement.ValueKind != JsonValueKind.Array) {
                return stacks;
            }

            foreach (var entry in document.RootElement.EnumerateArray()) {
                if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out var raw)) {
                    continue;
                }

                // Entries whose id can't be read are dropped. A missing or non-integer x or y
                // becomes 0, so {"id":"42","x":3} gives id 42 at cell (3, 0).
                if (IdOf(raw) is { } id) {
                    stacks.Add(new OfferedStack(id, CellOf(entry)));
                }
            }
        }

        return stacks;
    }

    /// <summary>
    ///   The next step for an offer: send once it is in the trade bag, then wait for the
    ///   box to offer it, rejoining if it does not in time.
    /// </summary>
    public static OfferStep Next(PendingOffer offer, float now, bool isInTradeBag, bool isOffered) {
        // An offer has two phases keyed on SentAt. Before it is sent, the offer waits up to
        // ShowWaitSeconds after SplitAt for the stack to reach the trade bag: with SplitAt 10, now
        // 11 still waits and 11.2 gives up, because the test is strictly greater.
        if (offer.SentAt is not { } sent) {
            if (isInTradeBag) {
                return OfferStep.Send;
            }

            return now - offer.SplitAt > ShowWaitSeconds ? OfferStep.GiveUp : OfferStep.Wait;
        }
        // Once sent, an offered stack ends the offer; otherwise it rejoins after more than
        // AnswerWaitSeconds have passed since SentAt.
        if (isOffered) {
            return OfferStep.Done;
        }

        return now - sent > AnswerWaitSeconds ? OfferStep.Rejoin : OfferStep.Wait;
    }

    /// <summary>The next step for a take-back: send once it is in the trade bag.</summary>
    public static OfferStep Next(PendingTakeBack takeBack, float now, bool isInTradeBag) {
        // Mirrors the first phase of an offer; this overload has no sent time and never returns
        // Done or Rejoin.
        if (isInTradeBag) {
            return OfferStep.Send;
        }

        return now - takeBack.SplitAt > ShowWaitSeconds ? OfferStep.GiveUp : OfferStep.Wait;
    }

    /// <summary>Whether the dragged stack is offered and the join covers all of it.</summary>
    public static bool TakesBackFirst(bool isDraggedOffered, int unitsJoined, int draggedCount) =>
        isDraggedOffered && unitsJoined >= draggedCount;

    /// <summary>
    ///   The next step for a join: send once the stack is no longer offered, otherwise
    ///   wait for it, giving up if that takes too long.
    /// </summary>
    public static OfferStep Next(PendingJoin join, float now, bool isStillOffered) {
        // The timer counts from TakenBackAt, so the stack has at most AnswerWaitSeconds to leave
        // its offer slot before the join gives up.
        if (!isStillOffered) {
            return OfferStep.Send;
        }

        return now - join.TakenBackAt > AnswerWaitSeconds ? OfferStep.GiveUp : OfferStep.Wait;
    }

    /// <summary>Where a stack is offered, if it is.</summary>
    public static Cell? OfferedAt(string? offeredJson, long stackId) {
        // Returns the first entry with a matching id, so with duplicate ids the earlier one wins.
        foreach (var offered in Offered(offeredJson)) {
            if (offered.Id == stackId) {
                return offered.At;
            }
        }

        return null;
    }

    /// <summary>Whether a stack is among the offered ones.</summary>
    public static bool IsOffered(string? offeredJson, long stackId) => OfferedAt(offeredJson, stackId) is not null;

    private static bool IsSplit(SplitKind heldKeys) => heldKeys is SplitKind.Half
        or SplitKind.Choose
        or SplitKind.JoinBack;

    private static Cell CellOf(JsonElement entry) => new(IntOf(entry, "x"), IntOf(entry, "y"));

    private static int IntOf(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var raw) && raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var value)
            ? value
            : 0;

    /// <summary>
    /// Accepts a whole JSON number within long range, or a string holding one with an optional
    /// sign. Spaces, decimals or separators make the id unreadable, so "+7" gives 7 but " 7" gives
    /// null.
    /// </summary>
    private static long? IdOf(JsonElement id) {
        if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var number)) {
            return number;
        }

        return id.ValueKind == JsonValueKind.String
               && long.TryParse(id.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}

/// <summary>Where an offer is aimed, if anywhere.</summary>
public readonly record struct OfferTarget(Cell? At);

/// <summary>A stack the question-mark box is offering, and where it sits.</summary>
public readonly record struct OfferedStack(long Id, Cell At);

/// <summary>A split stack sent to the box, waiting to be offered.</summary>
public sealed record PendingOffer(
    long StackId,
    long SourceId,
    OfferTarget Target,
    float SplitAt,
    float? SentAt = null);

/// <summary>A stack being taken back out of an offer slot.</summary>
public sealed record PendingTakeBack(long StackId, long OfferedId, Cell OfferedAt, float SplitAt);

/// <summary>A stack being joined back, waiting until it is no longer offered.</summary>
public sealed record PendingJoin(long StackId, float TakenBackAt);
