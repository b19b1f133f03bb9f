/*
 * Keeps the Bracken (FlowermanAI) off a hidden wearer. Postfixes after Update and DoAIInterval
 * drop its target whenever that target is hidden. A prefix on OnCollideWithPlayer skips the
 * collision for a hidden player's collider. Unlike the baboon code, there is no per-enemy ignore
 * rule, server check or once-only release: a hidden target is cleared on every tick.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AlnoFen;

// Keeps the Bracken from targeting or touching a hidden wearer.
internal static class GJCardboardBrackenStealth
{
    /// <summary>
    /// Looks on the collider's own object first, then up its parents, so a hit on a child collider
    /// of the player still resolves.
    /// </summary>
    internal static bool IsHiddenWearer(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        var player = other.GetComponent<PlayerControllerB>();
        if (player == null)
        {
            player = other.GetComponentInParent<PlayerControllerB>();
        }

        return player != null && GJCardboard.IsThirdPersonHidden(player);
    }

    internal static void ForgetHiddenTarget(FlowermanAI enemy)
    {
        // Only a hidden target is cleared; all other state is left alone.
        if (enemy == null || enemy.isEnemyDead)
        {
            return;
        }

        var target = enemy.targetPlayer;
        if (target == null || !GJCardboard.IsThirdPersonHidden(target))
        {
            return;
        }

        enemy.targetPlayer = null;
        // The movement flag is cleared together with the target so neither is left set alone.
        enemy.movingTowardsTargetPlayer = false;
    }
}

[HarmonyPatch(typeof(FlowermanAI), "Update")]
internal static class GJCardboardBrackenUpdatePatch
{
    /// <summary>
    /// Skipped unless FlowermanAI itself declares Update.
    /// </summary>
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(FlowermanAI), "Update") != null;

    [HarmonyPostfix]
    private static void Postfix(FlowermanAI __instance)
    {
        GJCardboardBrackenStealth.ForgetHiddenTarget(__instance);
    }
}

[HarmonyPatch(typeof(FlowermanAI), "DoAIInterval")]
internal static class GJCardboardBrackenIntervalPatch
{
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(FlowermanAI), "DoAIInterval") != null;

    [HarmonyPostfix]
    private static void Postfix(FlowermanAI __instance)
    {
        GJCardboardBrackenStealth.ForgetHiddenTarget(__instance);
    }
}

// Skip contact with a hidden wearer.
[HarmonyPatch(typeof(FlowermanAI), "OnCollideWithPlayer", new[] { typeof(Collider) })]
internal static class GJCardboardBrackenContactPatch
{
    // Matches only the overload that takes a single Collider.
    [HarmonyPrepare] private static bool Prepare() => AccessTools.DeclaredMethod(typeof(FlowermanAI), "OnCollideWithPlayer", new[] { typeof(Collider) }) != null;

    [HarmonyPrefix]
    private static bool Prefix(Collider __0)
    {
        // Returning false skips the game's collision handler entirely for a hidden wearer.
        return !GJCardboardBrackenStealth.IsHiddenWearer(__0);
    }
}
