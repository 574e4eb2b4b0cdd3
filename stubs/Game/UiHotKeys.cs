// Stand-in for the game's assembly (web UI): the hotkey manager, ticked by the frame loop.
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using UnityEngine;

namespace GameCore.HotUpdate.Battle.Show;

/// <summary>The game's hotkeys: the number keys pick a hotbar slot.</summary>
public class HotKeyManager(IntPtr pointer) : MonoBehaviour(pointer)
{
    /// <summary>The hotbar slot picked last, -1 before any.</summary>
    public int SelectedSlot { get; private set; } = -1;

    [MethodImpl(NoInlining)]
    private void Update()
    {
        for (var slot = 0; slot < 9; slot++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + slot)) SelectedSlot = slot;
    }
}
