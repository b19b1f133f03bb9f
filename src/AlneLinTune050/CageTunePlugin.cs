/*
 * Changes the cage trap's behaviour through a set of Harmony patch classes that Awake applies one
 * at a time. CurrentTrapScope exposes the trap being ticked to CaptureProbability, but only while
 * GJCageTrapController.ServerTick runs. SessionReset clears the per-session state of
 * CaptureProbability, DisableCapturedEnemyAttacks and NutcrackerLootIssued whenever
 * VanillaCageAppearance.ResetSession runs. Both targets are resolved by name when they are
 * patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AlneLinTune050
{
    [BepInPlugin("gj.cage.tune050", "ELNEVEX Cage Tune 050", "0.1.50")]
    [BepInDependency("gj.cagetrap.standalone", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class CageTunePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// True only when a NetworkManager exists and this instance is running as server, which
        /// includes a host.
        /// </summary>
        internal static bool Host => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        internal sealed class Hits { internal float started; internal int played; internal byte phase; }
        internal static readonly Dictionary<int, Hits> SuccessHits = new Dictionary<int, Hits>();
        internal static readonly HashSet<ulong> NutcrackerLootIssued = new HashSet<ulong>();
        /// <summary>
        /// Read once, when the type loads. ResolvePlankImpact reads it through ?. so that a null
        /// FieldInfo gives a null clip.
        /// </summary>
        static readonly FieldInfo PlankImpact = AccessTools.Field(typeof(CageTunePlugin).Assembly.GetType("AlnoFen.WoodPlankSystem"), "woodBreak");
        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            harmony = new Harmony("gj.cage.tune050");
            foreach (Type t in new[] { typeof(CurrentTrapScope), typeof(SessionReset), typeof(CaptureProbability), typeof(FailureDuration), typeof(FailureImpactReplacement), typeof(DisableCapturedEnemyAttacks),
                typeof(NoGhostAfterCapture), typeof(WingFilter), typeof(HoarderScale), typeof(WoodBreakImpact), typeof(SuccessShakeAndSound), typeof(NutcrackerNativeLoot) })
            {
                // Each class is patched in its own try, so if one target fails the remaining
                // patches are still applied.
                try { harmony.PatchAll(t); }
                catch (Exception e) { Logger.LogError("[ELNEVEX CAGE 050] Patch " + t.Name + " failed: " + e); }
            }
            Logger.LogInfo("[ELNEVEX CAGE 050] One roll per enemy, 8 s break-out, plank thuds, captured enemies disarmed.");
        }

        void OnDestroy() { harmony?.UnpatchSelf(); }

        /// <summary>The wood plank's impact clip, or null while the plank has none loaded.</summary>
        internal static AudioClip ResolvePlankImpact() => PlankImpact?.GetValue(null) as AudioClip;

        [HarmonyPatch]
        static class CurrentTrapScope
        {
            /// <summary>
            /// Resolved by its "Type:Method" name, so no compile-time reference to the trap
            /// controller is needed.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.Method("AlneLin.GJCageTrapController:ServerTick");
            static void Prefix(MonoBehaviour __instance) { CaptureProbability.CurrentTrap = __instance; }
            /// <summary>
            /// The finalizer runs whether ServerTick returns or throws. Returning __exception
            /// rethrows it unchanged, and CurrentTrap never stays set after the tick.
            /// </summary>
            static Exception Finalizer(Exception __exception) { CaptureProbability.CurrentTrap = null; return __exception; }
        }

        [HarmonyPatch]
        static class SessionReset
        {
            static MethodBase TargetMethod() => AccessTools.Method("AlneLin.VanillaCageAppearance:ResetSession");
            /// <summary>
            /// All three stores are cleared together, so nothing from a finished session carries
            /// over into the next one.
            /// </summary>
            static void Postfix() { CaptureProbability.Reset(); DisableCapturedEnemyAttacks.Reset(); NutcrackerLootIssued.Clear(); }
        }
    }
}
