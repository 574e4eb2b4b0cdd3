/*
 * Snapshots a stack's config id, position, size, freshness, uses, quality arrays and flags, then
 * rebuilds stacks from that snapshot. AddNewStack passes the saved values to the game's AddItem
 * inside NewStacks.Start. CopyFreshnessTo then sets the created stack's original time and
 * fraction, which AddItem does not take. The quality arrays are cloned when captured and again on
 * every add, so no two stacks share an array.
 */
using GameCore.HotUpdate.Battle.Logic;

namespace Stacking.Adapters;

/// <summary>
/// What a stack was, kept so a new stack can be created with the same freshness clock,
/// use counter, quality and flags.
/// </summary>
internal sealed class StackCopy
{
    private readonly int _configId;
    private readonly Core.Cell _stoodAt;
    private readonly UnityEngine.Vector2Int _size;
    private readonly int _startTime;
    private readonly int _timeLeft;
    private readonly int _originalTimeLeft;
    private readonly float _timeLeftFrac;
    private readonly float _timeScale;
    private readonly int _useTimes;
    private readonly int _maxUseTimes;
    /// <summary>
    /// Held as private copies, so later changes to the source stack's arrays do not reach the
    /// snapshot.
    /// </summary>
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _instanceVD;
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _instanceEffectEnd;
    private readonly int _instanceBurnValue;
    private readonly bool _isPolluted;
    private readonly bool _isMapPreset;
    private readonly bool _hasNoPackage;

    private StackCopy(ItemData item)
    {
        _configId = item.ItemConfigId;
        _stoodAt = new Core.Cell(item.BagPos.x, item.BagPos.y);
        _size = item.ItemSize;
        _startTime = item.StartTime;
        _timeLeft = item.TimeLeft;
        _originalTimeLeft = item.OriginalTimeLeft;
        _timeLeftFrac = item.TimeLeftFrac;
        _timeScale = item.TimeScale;
        _useTimes = item.UseTimes;
        _maxUseTimes = item.MaxUseTimes;
        _instanceVD = Clone(item.InstanceVD);
        _instanceEffectEnd = Clone(item.InstanceEffectEnd);
        _instanceBurnValue = item.InstanceBurnValue;
        _isPolluted = item.Polluted;
        _isMapPreset = item.IsMapPreset;
        _hasNoPackage = item.NoPackage;
    }

    public static StackCopy Of(ItemData item) => new(item);

    public int ConfigId => _configId;
    public Core.Cell StoodAt => _stoodAt;
    public UnityEngine.Vector2Int Size => _size;

    /// <summary>
    /// The owner, cell and unit count come from the caller, not from where the source stood. Times,
    /// uses, scale, quality and flags come from the snapshot.
    /// </summary>
    public ItemData AddNewStack(ItemManager items, long ownerId, Core.Cell at, int units) =>
        NewStacks.Start(() => items.AddItem(ownerId, _configId, units, _startTime, _timeLeft,
            new UnityEngine.Vector2Int(at.X, at.Y), _useTimes, false, _timeScale,
            Clone(_instanceVD), Clone(_instanceEffectEnd), _maxUseTimes, _instanceBurnValue, _isPolluted, _isMapPreset,
            _hasNoPackage, 0));

    /// <remarks>
    /// The fraction is copied only when the new stack measures time on the same scale:
    /// <see cref="ItemData.TimeLeftFrac"/> is a fraction of a specific length, and putting
    /// one length's fraction on another's would change the remaining time.
    /// </remarks>
    public void CopyFreshnessTo(ItemData created)
    {
        // For example, a snapshot on scale 1 and a new stack on scale 2 leave the new stack's own
        // original time and fraction untouched.
        if (created.TimeScale != _timeScale) return;

        created.OriginalTimeLeft = _originalTimeLeft;
        created.TimeLeftFrac = _timeLeftFrac;
    }

    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>? Clone(
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>? values)
    {
        // A null array stays null, so a stack without quality values is rebuilt without them.
        if (values == null) return null;
        // Copies element by element into a new array of the same length.
        var clone = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(values.Length);
        for (var i = 0; i < values.Length; i++) clone[i] = values[i];
        return clone;
    }
}
