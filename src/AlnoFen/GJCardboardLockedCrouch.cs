/*
 * Locks the local hidden player's crouch and blocks their sprint input. The Crouch call that would
 * stand them up is refused, and the crouch press and release handlers are skipped while they are
 * hidden. Sprint presses are skipped while they are concealing, which is a separate GJCardboard
 * check. Each patch applies only if the method exists on PlayerControllerB.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen;

[HarmonyPatch(typeof(PlayerControllerB), "Crouch")]
internal static class GJCardboardLockedCrouch
{
    [HarmonyPrepare] private static bool Prepare() =>
        AccessTools.Method(typeof(PlayerControllerB), "Crouch") != null;

    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance, bool __0)
    {
        // __0 is Crouch's bool argument. Crouch(true) always passes; Crouch(false) is skipped
        // while the local player is hidden, so they stay crouched.
        return !GJCardboard.IsLocalHidden(__instance) || __0;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
internal static class GJCardboardBlockCrouchKey
{
    [HarmonyPrepare] private static bool Prepare() =>
        AccessTools.Method(typeof(PlayerControllerB), "Crouch_performed") != null;

    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance)
    {
        return !GJCardboard.IsLocalHidden(__instance);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Crouch_canceled")]
internal static class GJCardboardBlockUncrouchKey
{
    [HarmonyPrepare] private static bool Prepare() =>
        AccessTools.Method(typeof(PlayerControllerB), "Crouch_canceled") != null;

    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance)
    {
        return !GJCardboard.IsLocalHidden(__instance);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Sprint_performed")]
internal static class GJCardboardBlockSprintKey
{
    [HarmonyPrepare] private static bool Prepare() =>
        AccessTools.Method(typeof(PlayerControllerB), "Sprint_performed") != null;

    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance)
    {
        // Uses IsLocalConcealing, not IsLocalHidden, so sprint is blocked under a different
        // condition than crouch.
        return !GJCardboard.IsLocalConcealing(__instance);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Sprint_canceled")]
internal static class GJCardboardBlockSprintRelease
{
    [HarmonyPrepare] private static bool Prepare() =>
        AccessTools.Method(typeof(PlayerControllerB), "Sprint_canceled") != null;

    [HarmonyPrefix]
    private static bool Prefix(PlayerControllerB __instance)
    {
        // Always returns true, so the sprint-release handler runs unchanged; only the press is
        // blocked.
        return true;
    }
}
