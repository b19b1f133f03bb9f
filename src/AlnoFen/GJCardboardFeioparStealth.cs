/*
 * Patches the PumaAI type, looked up by name at runtime, with hooks picked by method name and
 * signature: its tick methods, methods that return a player, collision handlers and boolean
 * detection checks. Each hook either clears a hidden player from the enemy or refuses to act on
 * one. If the type is not loaded, FindMethods returns nothing, every Prepare returns false and no
 * hook is installed. Here a player counts as hidden only if they are also player-controlled and
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace AlnoFen;

// Feiopar exists in this pack as PumaAI, not a second AI.
// These hooks run only when that type is actually loaded.
internal static class GJCardboardFeioparStealth
{
    /// <summary>
    /// DeclaredOnly limits lookups to members PumaAI declares itself, not ones inherited from
    /// EnemyAI.
    /// </summary>
    private const BindingFlags DeclaredInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Null when no loaded type has that name.
    /// </summary>
    private static readonly Type PumaType = AccessTools.TypeByName("PumaAI");
    /// <summary>
    /// Filled from the first enemy handled and reused afterwards: writable instance fields whose
    /// type is PlayerControllerB or a subtype.
    /// </summary>
    private static FieldInfo[] trackedPlayerFields;
    /// <summary>
    /// Set after the first Report call, so only one message is ever logged.
    /// </summary>
    private static bool hookReportLogged;

    internal static bool IsFeiopar(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        // Any one of three tests is enough: an instance of the loaded type, a class named PumaAI,
        // or an enemyName of "Feiopar" in any case.
        return (PumaType != null && PumaType.IsInstanceOfType(enemy)) ||
               string.Equals(enemy.GetType().Name, "PumaAI", StringComparison.Ordinal) ||
               (enemy.enemyType != null &&
                string.Equals(enemy.enemyType.enemyName, "Feiopar", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool Hidden(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead && GJCardboard.IsThirdPersonHidden(player);
    }

    internal static IEnumerable<MethodBase> FindMethods(Func<MethodInfo, bool> filter)
    {
        if (PumaType == null)
        {
            Report("PumaAI not present; Feiopar-specific hooks skipped.");
            return Enumerable.Empty<MethodBase>();
        }

        // Static and generic methods are excluded. Prepare and TargetMethods each call this with
        // the same filter, so both see the same list.
        return PumaType.GetMethods(DeclaredInstance)
            .Where(m => !m.IsStatic && !m.IsGenericMethod && filter(m))
            .Cast<MethodBase>()
            .ToArray();
    }

    internal static void Report(string msg)
    {
        if (hookReportLogged) return;
        hookReportLogged = true;
        // If the plugin instance is null, nothing is logged, but the flag is already set, so later
        // messages are still suppressed.
        GJDogDollPlugin.Instance?.DogLogger.LogInfo("[CARDBOARD FEIOPAR] " + msg);
    }

    internal static void ForgetHiddenTargets(EnemyAI enemy)
    {
        if (enemy == null || enemy.isEnemyDead || !IsFeiopar(enemy))
        {
            return;
        }

        // The base target is handled directly; PumaAI's own player fields are handled below.
        if (Hidden(enemy.targetPlayer))
        {
            enemy.targetPlayer = null;
            enemy.movingTowardsTargetPlayer = false;
        }

        // ??= builds the field list only once.
        trackedPlayerFields ??= enemy.GetType()
            .GetFields(DeclaredInstance)
            .Where(f => !f.IsStatic && !f.IsInitOnly && typeof(PlayerControllerB).IsAssignableFrom(f.FieldType))
            .ToArray();

        foreach (var field in trackedPlayerFields)
        {
            try
            {
                if (Hidden(field.GetValue(enemy) as PlayerControllerB))
                {
                    // Only fields holding a hidden player are nulled; a failing read or write is
                    // ignored.
                    field.SetValue(enemy, null);
                }
            }
            catch (Exception) { }
        }
    }

    internal static bool HasHiddenPlayerArgument(object[] args)
    {
        if (args == null)
        {
            return false;
        }

        foreach (var arg in args)
        {
            if (arg is PlayerControllerB player && Hidden(player))
            {
                return true;
            }

            // The explicit null check uses Unity's overloaded equality, so a destroyed collider is
            // skipped.
            if (arg is Collider collider && collider != null && Hidden(collider.GetComponentInParent<PlayerControllerB>()))
            {
                return true;
            }
        }

        return false;
    }
}

[HarmonyPatch]
internal static class GJCardboardFeioparTickPatch
{
    [HarmonyPrepare]
    private static bool Prepare() => GJCardboardFeioparStealth.FindMethods(m =>
        (m.Name == "Update" || m.Name == "DoAIInterval") &&
        m.ReturnType == typeof(void) && m.GetParameters().Length == 0).Any();

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods() => GJCardboardFeioparStealth.FindMethods(m =>
        (m.Name == "Update" || m.Name == "DoAIInterval") &&
        m.ReturnType == typeof(void) && m.GetParameters().Length == 0);

    [HarmonyPrefix]
    private static void Prefix(EnemyAI __instance) => GJCardboardFeioparStealth.ForgetHiddenTargets(__instance);

    [HarmonyPostfix]
    private static void Postfix(EnemyAI __instance) => GJCardboardFeioparStealth.ForgetHiddenTargets(__instance);
}

[HarmonyPatch]
internal static class GJCardboardFeioparPlayerSelectionPatch
{
    [HarmonyPrepare]
    private static bool Prepare() => GJCardboardFeioparStealth.FindMethods(m =>
        m.ReturnType == typeof(PlayerControllerB) &&
        (m.Name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
         m.Name.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0)).Any();

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods() => GJCardboardFeioparStealth.FindMethods(m =>
        m.ReturnType == typeof(PlayerControllerB) &&
        (m.Name.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
         m.Name.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0));

    [HarmonyPostfix]
    private static void Postfix(ref PlayerControllerB __result)
    {
        if (GJCardboardFeioparStealth.Hidden(__result))
        {
            // A hidden player chosen by the game's selector is turned into no player at all.
            __result = null;
        }
    }
}

[HarmonyPatch]
internal static class GJCardboardFeioparContactPatch
{
    [HarmonyPrepare]
    private static bool Prepare() => GJCardboardFeioparStealth.FindMethods(m =>
        m.Name == "OnCollideWithPlayer" && m.ReturnType == typeof(void) &&
        m.GetParameters().Any(p => typeof(Collider).IsAssignableFrom(p.ParameterType) ||
                                   typeof(PlayerControllerB).IsAssignableFrom(p.ParameterType))).Any();

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods() => GJCardboardFeioparStealth.FindMethods(m =>
        m.Name == "OnCollideWithPlayer" && m.ReturnType == typeof(void) &&
        m.GetParameters().Any(p => typeof(Collider).IsAssignableFrom(p.ParameterType) ||
                                   typeof(PlayerControllerB).IsAssignableFrom(p.ParameterType)));

    [HarmonyPrefix]
    private static bool Prefix(object[] __args) => !GJCardboardFeioparStealth.HasHiddenPlayerArgument(__args);
}

[HarmonyPatch]
internal static class GJCardboardFeioparDetectionPatch
{
    [HarmonyPrepare]
    private static bool Prepare() => GJCardboardFeioparStealth.FindMethods(IsDetectionMethod).Any();

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods() => GJCardboardFeioparStealth.FindMethods(IsDetectionMethod);

    private static bool IsDetectionMethod(MethodInfo m)
    {
        // Boolean methods named with detect, visible, targetable or spotplayer that take a player
        // parameter.
        return m.ReturnType == typeof(bool) &&
               (m.Name.IndexOf("detect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.Name.IndexOf("visible", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.Name.IndexOf("targetable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.Name.IndexOf("spotplayer", StringComparison.OrdinalIgnoreCase) >= 0) &&
               m.GetParameters().Any(p => typeof(PlayerControllerB).IsAssignableFrom(p.ParameterType));
    }

    [HarmonyPrefix]
    private static bool Prefix(object[] __args, ref bool __result)
    {
        if (!GJCardboardFeioparStealth.HasHiddenPlayerArgument(__args))
        {
            return true;
        }

        // For a hidden player the original is skipped and reports not detected. Any other argument
        // runs the original unchanged.
        __result = false;
        return false;
    }
}
