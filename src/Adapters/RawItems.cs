/*
 * Holds what is needed to read bag items straight from memory: the learned field offsets,
 * dictionary readers for owners and held items, and a cache of each owner's held dictionary.
 * `GiveUp` is the single exit from direct reading. It switches direct mode off, empties the cache,
 * reports, and returns false, so a caller can return its result directly.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Reads the game's bags straight from memory, an item at a time, at field
/// offsets learned from the running game.
/// </summary>
internal sealed class RawItems
{
    /// <summary>
    /// A factory, so the log action is looked up when a message is written and not when the object
    /// is built.
    /// </summary>
    private readonly Func<Action<string>> _log;

    private bool _hasLearned;
    private bool _isDirect;
    private RawDictionary? _owners;
    private RawDictionary? _held;
    private IntPtr _itemClass;
    private int _logicIdAt;
    private int _ownerIdAt;
    private int _itemCountAt;
    private int _itemConfigIdAt;
    private int _instanceWeightAt;

    /// <summary>What each owner holds, by owner id; cleared when direct reading is given up.</summary>
    private readonly Dictionary<long, IntPtr> _heldByOwner = new();

    public RawItems(Func<Action<string>> log)
    {
        _log = log;
    }

    /// <summary>
    /// Stops reading directly, reports it, and returns false, so the storages
    /// are read through the game's objects instead.
    /// </summary>
    private bool GiveUp(string what)
    {
        _isDirect = false;
        // Emptied so no pointer from the direct path is used after falling back.
        _heldByOwner.Clear();
        _log().Invoke(
            $"could not read {what} directly, the crafting table reads its storages through the game's objects instead (reported once)");
        return false;
    }

    /// <summary>
    /// One bag entry as read from memory. <c>HasOwnWeight</c> tells whether the
    /// item carries its own weight rather than its configuration's.
    /// </summary>
    public readonly record struct Item(long LogicId, long OwnerId, int Count, int ConfigId, bool HasOwnWeight);
}
