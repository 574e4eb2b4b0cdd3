/*
 * Answers whether the game shows Chinese, reading settings only through GameSingleton.Existing so
 * the check never creates the settings manager, and counting a missing manager or a failing read
 * as not Chinese.
 */
using GameCore.HotUpdate;
using System;

namespace Stacking.Adapters;

/// <summary>The game's display language, as the settings manager answers it. Where the manager is
/// not created yet, or the read fails, the language counts as not Chinese.</summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>Reads of a game singleton that must never create the singleton early: the first access
/// would create it on whatever thread asks.</summary>
internal static class GameSingleton
{
    public static T? Existing<T>() where T : BaseSingleton<T>, new() =>
        BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}
