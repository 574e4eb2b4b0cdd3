/*
 * The StackLimits settings, one per item category: For gives a category its default, 0, which
 * leaves the game's limit standing until the player sets one, and Describe its description in
 * English and Chinese with the range StackLimits.Clamp keeps.
 */
using BepInEx.Configuration;
using Stacking.Core;

namespace Stacking.Adapters;

internal static class StackCategories
{
    /// <summary>An item category as the settings name it, and its default limit.</summary>
    public readonly record struct Category(string Name, int Default);

    public static Category For(int value, string name) => new(name, 0);

    public static ConfigDescription Describe(Category category) =>
        new($"How many items of the {category.Name} category one stack holds, from 0 to {StackLimits.Highest}; "
            + "a game limit already as high stays. At 0 the game's own limit stands. "
            + "Items with uses and cooked dishes keep the game's limit.\n"
            + $"{category.Name} 类物品每堆最多叠放的数量，范围 0 到 {StackLimits.Highest}；"
            + "游戏原有上限不低于此值时保持不变。设为 0 时保持游戏原有的上限。有使用次数的物品和烹饪出的菜品保持游戏原有的上限。",
            new AcceptableValueRange<int>(0, StackLimits.Highest));
}
