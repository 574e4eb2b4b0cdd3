/*
 * A plain value record whose equality compares all five fields, including Freshness.
 */
using R3;

namespace Stacking.Core
{
    public readonly record struct StackFacts(
        int ConfigId,
        bool IsPolluted,
        bool IsMapPreset,
        bool HasOwnWeight,
        Freshness Freshness);

}
