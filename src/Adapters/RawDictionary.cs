/*
 * Reads an IL2CPP `Dictionary` through raw offsets that are checked against the running game.
 * `Learn` looks up the `_entries` and `_count` fields by name and keeps their offsets. It returns
 * null when either field is missing. `IsEntryArray` accepts an entries array only if its elements
 * are 24 bytes long and key and value sit 8 and 16 bytes past the hash code. `FieldOffset` returns
 * -1 for a missing field, which every check here treats as a mismatch.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using System.Runtime.InteropServices;

namespace Stacking.Adapters;

/// <summary>
/// Reads a <c>System.Collections.Generic.Dictionary</c> the game built straight
/// from its memory, through the offsets of its entries array and its count.
/// </summary>
internal sealed class RawDictionary
{
    /// <summary>
    /// The entry layout is a 24-byte element with the key at 8 and the value at 16, counted from
    /// the hash code.
    /// </summary>
    private const int EntrySize = 24;
    private const int KeyAt = 8;
    private const int ValueAt = 16;

    private readonly IntPtr _class;
    private readonly int _entriesOffset;
    private readonly int _countOffset;

    private IntPtr _entriesClass;

    private RawDictionary(IntPtr dictionaryClass, int entriesOffset, int countOffset)
    {
        _class = dictionaryClass;
        _entriesOffset = entriesOffset;
        _countOffset = countOffset;
    }

    /// <summary>The reader for a managed dictionary class, or null when its fields do not line up as known.</summary>
    public static RawDictionary? Learn(IntPtr dictionaryClass)
    {
        if (dictionaryClass == IntPtr.Zero)
        {
            return null;
        }

        var entriesOffset = FieldOffset(dictionaryClass, "_entries");
        var countOffset = FieldOffset(dictionaryClass, "_count");
        // -1 means the field is missing. 0 is rejected too, because a reference-type object's
        // fields start after its header.
        if (entriesOffset <= 0 || countOffset <= 0)
        {
            return null;
        }

        return new RawDictionary(dictionaryClass, entriesOffset, countOffset);
    }

    /// <summary>
    /// Hands each entry in use of the dictionary at <paramref name="dictionary"/> to
    /// <paramref name="take"/>, its key and its value; false when the object is not of the learned
    /// class, its entries do not line up, or <paramref name="take"/> refuses one.
    /// </summary>
    public bool TryRead(IntPtr dictionary, Func<long, IntPtr, bool> take)
    {
        if (dictionary == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(dictionary) != _class)
        {
            return false;
        }

        var entries = Marshal.ReadIntPtr(dictionary, _entriesOffset);
        var count = Marshal.ReadInt32(dictionary, _countOffset);
        // A dictionary never added to has no entries array yet.
        if (entries == IntPtr.Zero)
        {
            return count == 0;
        }

        // The entries' class is checked in full once, then only compared.
        var arrayClass = IL2CPP.il2cpp_object_get_class(entries);
        if (arrayClass == IntPtr.Zero || arrayClass != _entriesClass && !IsEntryArray(arrayClass))
        {
            return false;
        }

        _entriesClass = arrayClass;
        // An array's length follows its header and bounds, and its elements follow the length.
        if (count < 0 || count > (long)Marshal.ReadIntPtr(entries, 3 * IntPtr.Size))
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            var entry = entries + 4 * IntPtr.Size + i * EntrySize;
            // A removed entry's hash code is -1.
            if (Marshal.ReadInt32(entry) >= 0 &&
                !take(Marshal.ReadInt64(entry, KeyAt), Marshal.ReadIntPtr(entry, ValueAt)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether an array class holds entries laid out as this reader expects.</summary>
    private static bool IsEntryArray(IntPtr arrayClass)
    {
        if (IL2CPP.il2cpp_array_element_size(arrayClass) != EntrySize)
        {
            return false;
        }

        var elementClass = IL2CPP.il2cpp_class_get_element_class(arrayClass);
        if (elementClass == IntPtr.Zero)
        {
            return false;
        }

        // The entry's fields may be counted from the struct itself or from a
        // boxed object's header; either way key and value follow the hash code.
        var hashCodeOffset = FieldOffset(elementClass, "hashCode");
        if (hashCodeOffset != 0 && hashCodeOffset != 2 * IntPtr.Size)
        {
            return false;
        }

        // Example on 64-bit with a boxed layout: hashCode is at 16, so key must be at 24 and value
        // at 32. A struct layout puts them at 0, 8 and 16.
        return FieldOffset(elementClass, "key") == hashCodeOffset + KeyAt &&
            FieldOffset(elementClass, "value") == hashCodeOffset + ValueAt;
    }

    public static int FieldOffset(IntPtr klass, string name)
    {
        var field = IL2CPP.GetIl2CppField(klass, name);
        return field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
    }
}
