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
using System.Runtime.InteropServices;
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
    /// Whether the storages can be read directly, learning how on the first call; on true, what
    /// each owner holds is noted for <see cref="TryAddHeld"/>.
    /// </summary>
    public bool TryOpen(Il2CppSystem.Collections.Generic.Dictionary<long,
        Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> cache)
    {
        _heldByOwner.Clear();
        // Learned once: a failure gives up for good, so it is reported once.
        if (!_hasLearned)
        {
            _hasLearned = true;
            _isDirect = Learn(cache);
        }

        return _isDirect && (_owners!.TryRead(cache.Pointer, (owner, held) =>
        {
            _heldByOwner[owner] = held;
            return true;
        }) || GiveUp("the crafting table's storages"));
    }

    /// <summary>
    /// Adds what <paramref name="owner"/> holds to <paramref name="items"/>, read at the learned
    /// offsets; false, with part of it perhaps added, when it cannot be read directly.
    /// </summary>
    public bool TryAddHeld(long owner, List<Item> items)
    {
        if (!_isDirect)
        {
            return false;
        }

        // An owner the storages do not list, or list with no dictionary, holds nothing.
        if (!_heldByOwner.TryGetValue(owner, out var held) || held == IntPtr.Zero)
        {
            return true;
        }

        return _held!.TryRead(held, (_, item) => TryAdd(item, items)) || GiveUp($"what container {owner} holds");
    }

    /// <summary>
    /// Learns the dictionaries' layout and the item's fields by their backing-field names.
    /// </summary>
    private bool Learn(Il2CppSystem.Collections.Generic.Dictionary<long,
        Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>> cache)
    {
        _owners = RawDictionary.Learn(IL2CPP.il2cpp_object_get_class(cache.Pointer));
        _held = RawDictionary.Learn(
            Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Dictionary<long, Data_Item>>.NativeClassPtr);
        if (_owners is null || _held is null)
        {
            return GiveUp("the crafting table's storages");
        }

        _itemClass = Il2CppClassPointerStore<Data_Item>.NativeClassPtr;
        _logicIdAt = RawDictionary.FieldOffset(_itemClass, "<LogicId>k__BackingField");
        _ownerIdAt = RawDictionary.FieldOffset(_itemClass, "<OwnerId>k__BackingField");
        _itemCountAt = RawDictionary.FieldOffset(_itemClass, "<ItemCount>k__BackingField");
        _itemConfigIdAt = RawDictionary.FieldOffset(_itemClass, "<ItemConfigId>k__BackingField");
        _instanceWeightAt = RawDictionary.FieldOffset(_itemClass, "<InstanceWeight>k__BackingField");
        // -1 is a missing field, and 0 would be the object's header.
        if (_itemClass == IntPtr.Zero || _logicIdAt <= 0 || _ownerIdAt <= 0 || _itemCountAt <= 0 ||
            _itemConfigIdAt <= 0 || _instanceWeightAt <= 0)
        {
            return GiveUp("the items in the storages");
        }

        return true;
    }

    /// <summary>One held item, if it is of the learned class; a null entry adds nothing.</summary>
    private bool TryAdd(IntPtr item, List<Item> items)
    {
        if (item == IntPtr.Zero)
        {
            return true;
        }

        if (IL2CPP.il2cpp_object_get_class(item) != _itemClass)
        {
            return false;
        }

        items.Add(new Item(Marshal.ReadInt64(item, _logicIdAt), Marshal.ReadInt64(item, _ownerIdAt),
            Marshal.ReadInt32(item, _itemCountAt), Marshal.ReadInt32(item, _itemConfigIdAt),
            Marshal.ReadInt32(item, _instanceWeightAt) != 0));
        return true;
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
