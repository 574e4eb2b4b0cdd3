/*
 * Reads the open backpack screen's state to learn which owners it draws and the grid size for
 * each, giving null when the screen isn't active.
 */
using GameCore.HotUpdate.ReduxUI;

namespace Stacking.Adapters;

/// <summary>
///   The backpack screen's own state: the dual-bag check and the grid dimensions
///   come from the screen's state rather than a second copy of its layout logic.
/// </summary>
internal static class BackpackScreen {
    private static Il2CppSystem.Type? _screenType;

    public static State_Web_BackpackUI? Open() {
        var screens = GameSingleton.Existing<ReduxUISystem>();
        // The interop type lookup is done once and cached in _screenType.
        var type = _screenType ??= Il2CppInterop.Runtime.Il2CppType.Of<WebUI_BackpackUI>();
        if (screens is null || !screens.IsUIActive(type)) {
            return null;
        }

        return screens.GetStateByUI(type)?.TryCast<State_Web_BackpackUI>();
    }

    public static (int Cols, int Rows)? DrawnGrid(long ownerId) {
        var screen = Open();
        if (screen is null) {
            return null;
        }
        // Owner A is checked first; owner B is considered only when the screen is showing two
        // bags.
        if (screen.OwnerId_A == ownerId) {
            return (screen.BagCols_A, screen.BagRows_A);
        }

        return screen.IsDualBag && screen.OwnerId_B == ownerId
            ? (screen.BagCols_B, screen.BagRows_B)
            : null;
    }
}
