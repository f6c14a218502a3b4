using HarmonyLib;
using Rewired;
using UnityEngine;

namespace BigWalkSprays;

/// <summary>
/// This state is static for the whole process; once a failure sets `broken`, input locking stays
/// off until restart.
/// </summary>
internal static class RewiredLock
{
    private static bool locked;
    private static bool broken;

    /// <summary>Disables every Rewired map on all local players while locked.</summary>
    public static void Set(bool lockInput)
    {
        // Repeated calls with the same state are no-ops, so Set can be called every frame.
        if (broken || locked == lockInput) return;
        try
        {
            int n = ReInput.players.playerCount;
            for (int i = 0; i < n; i++)
            {
                Player p = ReInput.players.GetPlayer(i);
                if (p != null) p.controllers.maps.SetAllMapsEnabled(!lockInput);
            }
            // `locked` changes only after every player has been updated, so a throw mid-loop
            // leaves it at its old value.
            locked = lockInput;
        }
        catch (System.Exception e)
        {
            broken = true; // never retry, never take the game down
            Plugin.Instance.Log.LogWarning("Rewired input lock failed (menu will not freeze movement): " + e.Message);
        }
    }
}

[HarmonyPatch]
internal static class InputBlock
{
    /// <summary>Game UI uses the cursor too; while it is up, leave the cursor alone.</summary>
    internal static bool Bypass;

    /// <summary>
    /// Blocking applies only while the spray menu is open and no game UI has asked for the cursor.
    /// </summary>
    private static bool Blocking => SprayManager.MenuOpen && !Bypass;

    /// <summary>
    /// While our menu is open, keep the cursor free and visible so the menu's
    /// own buttons work: writes that would lock or hide it are skipped.
    /// </summary>
    [HarmonyPatch(typeof(Cursor), nameof(Cursor.lockState), MethodType.Setter)]
    [HarmonyPrefix]
    private static bool LockState(CursorLockMode value) => !Blocking || value == CursorLockMode.None;

    /// <summary>
    /// Returning false skips the original setter. While blocking, only writes that show the cursor
    /// go through.
    /// </summary>
    [HarmonyPatch(typeof(Cursor), nameof(Cursor.visible), MethodType.Setter)]
    [HarmonyPrefix]
    private static bool Visible(bool value) => !Blocking || value;
}
