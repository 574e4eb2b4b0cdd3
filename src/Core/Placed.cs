/*
 * Holds an item's owner, cell and count, plus a lookup result that is found, gone or unreadable.
 */
namespace Stacking.Core;

public record struct Placed(long OwnerId, Cell At, int Count);

public abstract record ItemLookup
{
    private ItemLookup() { }

    public sealed record Found(Placed Item) : ItemLookup;
    public sealed record Gone : ItemLookup;
    public sealed record Unreadable(string Why) : ItemLookup;
}
