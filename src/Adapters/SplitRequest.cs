using Stacking.Core;

namespace Stacking.Adapters;

/// <summary>
/// One drop that asked to split: what the hook saw when it stopped the
/// drop, so the main thread can finish the job.
/// </summary>
internal sealed record SplitRequest(
    long ItemId,
    long SrcOwnerId,
    long DstOwnerId,
    SplitKind Kind,
    Cell DropAt,
    Cell? Cursor,
    bool IsRightClick = false,
    Action<long>? OnLanded = null);
