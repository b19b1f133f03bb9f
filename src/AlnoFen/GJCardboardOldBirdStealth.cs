/*
 * Keeps players for whom GJCardboard.IsThirdPersonHidden holds from being targeted by the Old Bird
 * (RadMechAI). Harmony prefixes and postfixes on its Update, DoAIInterval and CheckSightForThreat
 * clear its target player and every reflected target, threat or focus field that resolves to such
 * a player. The vanilla sensing code therefore still runs but cannot keep them as a target. A
 * separate prefix skips OnCollideWithPlayer when any argument resolves to a hidden player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace AlnoFen
{
    /// <summary>
    /// Keep Old Bird's normal scanner/sight/contact code running, while clearing
    /// its target player and any of its own target/threat/focus fields that point
    /// at a hidden player, both before and after the vanilla logic runs.
    /// </summary>
    internal static class GJCardboardOldBirdStealth
    {
        /// <summary>
        /// DeclaredOnly limits the scan to fields declared on RadMechAI itself, not those from base
        /// classes.
        /// </summary>
        private const BindingFlags OwnFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Computed once: writable instance fields whose name contains target, threat or focus in
        /// any case, and whose type holds a Component, GameObject or IVisibleThreat, so null can be
        /// stored.
        /// </summary>
        private static readonly FieldInfo[] FocusFields = typeof(RadMechAI).GetFields(OwnFields)
            .Where(f => !f.IsStatic && !f.IsInitOnly &&
                        (f.Name.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         f.Name.IndexOf("threat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         f.Name.IndexOf("focus", StringComparison.OrdinalIgnoreCase) >= 0) &&
                        (typeof(Component).IsAssignableFrom(f.FieldType) ||
                         typeof(GameObject).IsAssignableFrom(f.FieldType) ||
                         typeof(IVisibleThreat).IsAssignableFrom(f.FieldType)))
            .ToArray();

        /// <summary>
        /// Only living, player-controlled players can count as hidden.
        /// </summary>
        internal static bool Hidden(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead && GJCardboard.IsThirdPersonHidden(player);
        }

        /// <summary>
        /// Resolves a value to a player, either directly or through the nearest PlayerControllerB
        /// on the object or its parents. Null and any other kind of value give false.
        /// </summary>
        private static bool IsHiddenFocus(object focus)
        {
            if (focus is PlayerControllerB player) return Hidden(player);
            if (focus is Component component) return Hidden(component.GetComponentInParent<PlayerControllerB>());
            if (focus is GameObject gameObject) return Hidden(gameObject.GetComponentInParent<PlayerControllerB>());
            return false;
        }

        internal static void ForgetHiddenTargets(RadMechAI mech)
        {
            if (mech == null || mech.isEnemyDead) return;
            // movingTowardsTargetPlayer is cleared too, so the AI stops heading toward the player
            // it just forgot.
            if (Hidden(mech.targetPlayer)) { mech.targetPlayer = null; mech.movingTowardsTargetPlayer = false; }
            foreach (FieldInfo field in FocusFields)
            {
                // An exception on one field is swallowed so the remaining fields are still checked
                // and the patched method still runs.
                try { if (IsHiddenFocus(field.GetValue(mech))) field.SetValue(mech, null); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Scans every argument of the patched call. A null array gives false.
        /// </summary>
        internal static bool IsHiddenWearer(object[] args)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++) if (IsHiddenFocus(args[i])) return true;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class GJCardboardOldBirdTickPatch
    {
        /// <summary>
        /// The patch is skipped when none of the named methods exist.
        /// </summary>
        [HarmonyPrepare] private static bool Prepare() { return TargetMethods().Any(); }
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(RadMechAI).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsStatic && !m.IsGenericMethod &&
                            (m.Name == "Update" || m.Name == "DoAIInterval" || m.Name == "CheckSightForThreat"))
                .Cast<MethodBase>().ToArray();
        }
        /// <summary>
        /// Clearing both before and after the original drops a hidden player that the call itself
        /// picked.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(RadMechAI __instance) { GJCardboardOldBirdStealth.ForgetHiddenTargets(__instance); }
        [HarmonyPostfix] private static void Postfix(RadMechAI __instance) { GJCardboardOldBirdStealth.ForgetHiddenTargets(__instance); }
    }

    [HarmonyPatch]
    internal static class GJCardboardOldBirdContactPatch
    {
        [HarmonyPrepare] private static bool Prepare() { return TargetMethods().Any(); }
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return typeof(RadMechAI).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == "OnCollideWithPlayer" && m.ReturnType == typeof(void) &&
                            m.GetParameters().Any(p => typeof(Collider).IsAssignableFrom(p.ParameterType) || typeof(PlayerControllerB).IsAssignableFrom(p.ParameterType)))
                .Cast<MethodBase>().ToArray();
        }
        /// <summary>
        /// Returning false skips the original method for a hidden player, while other contacts run
        /// normally.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(object[] __args) { return !GJCardboardOldBirdStealth.IsHiddenWearer(__args); }
    }
}
