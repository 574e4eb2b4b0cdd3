// Stand-in for the game's assembly (web UI's call into the item logic): the bag screen's drop of a
// whole stack onto the ground.
namespace GameCore.HotUpdate.Battle.Logic;

public partial class ItemManager
{
    /// <summary>The stack leaves its bag and lies on the ground.</summary>
    public void OnDropItem(long itemId)
    {
        if (GetItemData(itemId) is not { OwnerId: not 0 } item) return;
        var from = item.OwnerId;
        Place(item, 0, default);
        BattleLogicWorld.Instance._DropItemManager.Drop(item);
        SyncBothBags(from, 0);
    }
}
