/*
 * What a click in the trade window does; Game is the zero default.
 */
namespace Stacking.Core;

public enum TradeClick
{
    Game,
    Split,
    OfferOne,
}
