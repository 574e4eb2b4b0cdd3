/*
 * The raised limits by item id, and the items that become stackable for the first time.
 */
using System.Collections.Generic;

namespace Stacking.Core;

public sealed record StackPlan(IReadOnlyDictionary<int, int> Limits, IReadOnlySet<int> NewlyStackable);
