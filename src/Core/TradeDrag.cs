/*
 * What a drag in the trade window does; Game is the zero default, and Play another name for it.
 */
namespace Stacking.Core;

public enum TradeDrag
{
    Game,
    Offer,
    TakeBack,
    SplitOffer,
    InBag,
    Play = Game,
}
