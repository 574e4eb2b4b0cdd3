/*
 * Runs StackSplitting.Tick from a Unity Update every frame on unscaled time, so pending splits
 * keep advancing however game time is scaled.
 */
using Stacking.Core;
using UnityEngine;

namespace Stacking.Adapters;

/// <summary>
/// Where a split waits for its drag card to land: the pending splits are ticked once a
/// frame, on unscaled time. A tick that fails moves nothing, and only the first few
/// failures are logged.
/// </summary>
public sealed class SplitTicker : MonoBehaviour
{
    /// <summary>
    /// Counts failed ticks for the life of this component and is never reset, so after three
    /// failures the rest go unlogged.
    /// </summary>
    private int _failures;
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// Does nothing until assigned, so any failure before then is dropped silently.
    /// </summary>
    internal static Action<string> Log = _ => { };

    /// <summary>
    /// This pointer constructor lets Il2CppInterop wrap the component when the native side creates
    /// it.
    /// </summary>
    public SplitTicker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        try
        {
            StackSplitting.Tick(Time.unscaledTime);
        }
        catch (Exception ex)
        {
            _failures++;
            if (_failures <= MaxLoggedFailures)
                Log($"a stack split failed and nothing moved (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
