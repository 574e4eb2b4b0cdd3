/*
 * Steps that TradeOffers.Next returns for offers, joins and recounts; Wait is the zero default.
 */
namespace Stacking.Core;

public enum OfferStep
{
    Wait,
    Send,
    Done,
    Rejoin,
    GiveUp,
}
