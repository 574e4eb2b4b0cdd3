/*
 * Collects, for each item kind, the sizes of its whole stacks and a running count of its cut units
 * as inventories are walked, so CanFill can tell whether a recipe can be covered without building
 * a full plan. The calls must run in order: Start, then Add for each stack of one owner followed
 * by EndOwner, repeated for each owner, and only then CanFill or IsCut. Kind entries survive
 * between walks and are reset only by Start. The state and items handles let IsBuiltFor reuse a
 * finished walk.
 */
using System;
using System.Collections.Generic;

namespace Stacking.Core;

/// <summary>
/// The ingredients found in the inventories walked for a recipe, by item kind: the
/// sizes of their whole stacks and how many units their cut stacks hold.
///
/// <para>A walk goes owner by owner; <see cref="EndOwner"/> sorts the whole stacks
/// each owner added of a kind largest first, so the fewest stacks of it are moved.
/// The walk is kept until another one starts or it is forgotten.</para>
/// </summary>
public sealed class CraftingShelves
{
    /// <summary>Every item kind noted so far.</summary>
    private readonly Dictionary<int, Kind> _kinds = [];

    /// <summary>The cut items in it, in the order they were found.</summary>
    private readonly List<int> _cutConfigs = [];

    /// <summary>The kinds the container being walked has whole stacks of.</summary>
    private readonly List<Kind> _inOwner = [];

    /// <summary>
    /// Handles of what was walked, only ever compared for equality in IsBuiltFor.
    /// </summary>
    private nint _state;
    private nint _items;
    private bool _isBuilt;

    /// <summary>The walks started, over the mod's lifetime.</summary>
    public int Builds { get; private set; }

    /// <summary>Whether any ingredient in the walked inventories has a cut.</summary>
    public bool HasAnyCut => _cutConfigs.Count > 0;

    /// <summary>The item kinds cut in the last walk, in the order they were found.</summary>
    public IReadOnlyList<int> CutConfigs => _cutConfigs;

    /// <summary>
    /// Whether the walk was of <paramref name="state"/> and <paramref name="items"/>,
    /// so a recipe can be placed on a walk it kept rather than walking again.
    /// </summary>
    public bool IsBuiltFor(nint state, nint items)
    {
        return _isBuilt && _state == state && _items == items;
    }

    /// <summary>Drop the walk.</summary>
    public void Forget() => _isBuilt = false;

    /// <summary>
    /// Begin a walk: forget the last one, and remember what the walk is of.
    /// </summary>
    public void Start(nint state, nint items)
    {
        // Kinds from earlier walks are emptied rather than removed, so their lists are reused. An
        // emptied kind then behaves in CanFill like one never noted.
        foreach (var kind in _kinds.Values)
        {
            kind.Whole.Clear();
            kind.CutUnits = 0;
            kind.HasCut = false;
            kind.OwnerStart = -1;
        }

        _cutConfigs.Clear();
        _inOwner.Clear();
        _state = state;
        _items = items;
        _isBuilt = true;
        Builds++;
    }

    /// <summary>Note one ingredient stack, whole or cut.</summary>
    public void Add(int configId, int count, bool isCut)
    {
        if (!_kinds.TryGetValue(configId, out var kind))
        {
            kind = new Kind();
            _kinds[configId] = kind;
        }

        //
        // A cut only adds to the units that can be taken off the kind.
        //
        if (isCut)
        {
            // A cut with a count below one still adds one unit, the same floor CraftingPick uses.
            kind.CutUnits += Math.Max(count, 1);

            // HasCut keeps each kind in the cut list at most once per walk.
            if (!kind.HasCut)
            {
                kind.HasCut = true;
                _cutConfigs.Add(configId);
            }

            return;
        }

        //
        // The first whole stack of a kind in this owner marks where the owner's
        // stacks of it begin, so they can be sorted when the owner ends.
        //
        if (kind.OwnerStart < 0)
        {
            // Without EndOwner between owners, OwnerStart stays set and the next owner's stacks
            // are sorted together with this owner's.
            kind.OwnerStart = kind.Whole.Count;
            _inOwner.Add(kind);
        }

        kind.Whole.Add(Math.Max(count, 1));
    }

    /// <summary>
    /// The current owner is done: sort the whole stacks it added of each kind,
    /// largest first.
    /// </summary>
    public void EndOwner()
    {
        foreach (var kind in _inOwner)
        {
            // Only this owner's range is sorted, so stacks stay grouped owner by owner and largest
            // first within each owner, the same order Candidates produces in CraftingPick.
            kind.Whole.Sort(
                kind.OwnerStart, kind.Whole.Count - kind.OwnerStart, LargestFirst);
            kind.OwnerStart = -1;
        }

        _inOwner.Clear();
    }

    /// <summary>Whether <paramref name="configId"/> has a cut in the walk.</summary>
    public bool IsCut(int configId) => _kinds.TryGetValue(configId, out var kind) && kind.HasCut;

    /// <summary>
    /// Whether the cut units cover what each need leaves once its whole stacks took
    /// their share, with at least one needed kind cut.  A need of a kind never noted
    /// is covered only when it is for nothing.
    /// </summary>
    public bool CanFill(IReadOnlyList<KeyValuePair<int, int>> needs)
    {
        var anyCut = false;
        for (var i = 0; i < needs.Count; i++)
        {
            var (configId, count) = needs[i];
            if (!_kinds.TryGetValue(configId, out var kind))
            {
                // A need of zero or less for an unseen kind is skipped.
                if (count > 0) return false;
                continue;
            }

            anyCut |= kind.HasCut;
            // Example: a need of 10 with whole stacks [6, 5] leaves 4, so cut units of 4 or more
            // pass and 3 fails.
            if (kind.CutUnits < LeftAfterWhole(kind.Whole, count)) return false;
        }

        // Needs covered entirely by whole stacks still return false unless some needed kind has a
        // cut.
        return anyCut;
    }

    /// <summary>
    /// What is left of a need once the whole stacks that still fit took their share,
    /// in order.
    /// </summary>
    private static int LeftAfterWhole(List<int> whole, int needed)
    {
        var left = needed;
        for (var i = 0; i < whole.Count && left > 0; i++)
        {
            // Stacks larger than what is left are skipped, matching TakeWhole in CraftingPick.
            if (whole[i] <= left) left -= whole[i];
        }

        return left;
    }

    /// <summary>What one item kind has in the walk so far: its whole stacks and its cut units.</summary>
    private sealed class Kind
    {
        public long CutUnits;
        public bool HasCut;
        public readonly List<int> Whole = [];

        /// <summary>
        /// Where the current owner's stacks of this kind begin in <see cref="Whole"/>,
        /// so a kind is sorted only once per owner; -1 when there are none.
        /// </summary>
        public int OwnerStart = -1;
    }

    /// <summary>Orders counts largest first.</summary>
    private static readonly IComparer<int> LargestFirst =
        Comparer<int>.Create((a, b) => b.CompareTo(a));
}
