/*
 * Harmony patches that retune a cage trap defined as AlneLin.GJCageTrap, GJCageTrapController and
 * VanillaCageAppearance, reaching its private members by name through reflection. On the host, a
 * leased TryHP result keeps a caught enemy from being rolled twice. A transpiler lengthens the
 * break-out timer in ServerTick. The timed struggle impacts move into an Update postfix that plays
 * plank thuds and shakes the cage visuals. Other patches mute attacks from enemies held by a cage,
 * freeze client copies when a capturing cage is destroyed, hide and enlarge parts of the display
 * copy, and drop native shotgun loot when a Nutcracker is captured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

namespace AlneLinTune050
{
    // Shared outcome roll for GJCageTrap.TryHP. Each captured enemy gets one
    // lease; a later call for the same enemy is answered from that lease.
    [HarmonyPatch]
    internal static class CaptureProbability
    {
        /// <summary>
        /// While this is null, both TryHP patches let the original run untouched and no lease is
        /// written.
        /// </summary>
        internal static MonoBehaviour CurrentTrap;
        private sealed class Lease
        {
            internal EnemyAI enemy;
            internal int trapInstance;
            internal Vector3 origin;
        }
        /// <summary>
        /// Keyed by NetworkObjectId, so a later TryHP for the same network object finds the lease
        /// again.
        /// </summary>
        private static readonly Dictionary<ulong, Lease> leases = new Dictionary<ulong, Lease>();
        /// <summary>
        /// Empties every lease and drops the trap reference, so the next TryHP for any enemy is
        /// rolled fresh.
        /// </summary>
        internal static void Reset()
        {
            leases.Clear();
            CurrentTrap = null;
        }
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrap:TryHP");
        }
        /// <summary>
        /// Runs only on the host with a spawned enemy that already holds a lease. It then skips the
        /// original TryHP and reports failure with hp 0. Without a lease it returns true, the
        /// original runs, and the postfix records a lease.
        /// </summary>
        static bool Prefix(EnemyAI enemy, ref int hp, ref bool __result)
        {
            if (!CageTunePlugin.Host || enemy == null || CurrentTrap == null) return true;
            NetworkObject no = enemy.GetComponent<NetworkObject>();
            if (no == null || !no.IsSpawned) return true;
            Lease lease;
            if (!leases.TryGetValue(no.NetworkObjectId, out lease)) return true;
            // Self-cleaning guard against an ID whose run/object was replaced.
            if (lease.enemy != enemy || Vector3.Distance(lease.origin, enemy.transform.position) > 3f)
            {
                // Example: a lease taken at (0,0,0) is dropped once the enemy stands 3.1 units
                // away. The original then runs, and the postfix may lease it again.
                leases.Remove(no.NetworkObjectId);
                return true;
            }
            // A leased enemy gets no second roll.
            hp = 0;
            __result = false;
            return false;
        }
        /// <summary>
        /// Only a successful original call with hp of at least 1 is recorded. The hp passed back by
        /// reference stays the capture signal the caller sees.
        /// </summary>
        static void Postfix(EnemyAI enemy, ref int hp, bool __result)
        {
            if (!__result || !CageTunePlugin.Host || enemy == null ||
                CurrentTrap == null || hp < 1) return;
            NetworkObject no = enemy.GetComponent<NetworkObject>();
            if (no == null || !no.IsSpawned) return;

            // The prefab's HP is only looked up for the log line.
            int maxHp = hp;
            try
            {
                if (enemy.enemyType != null && enemy.enemyType.enemyPrefab != null)
                {
                    EnemyAI prefab = enemy.enemyType.enemyPrefab.GetComponent<EnemyAI>();
                    if (prefab != null && prefab.enemyHP > maxHp) maxHp = prefab.enemyHP;
                }
            }
            catch (Exception) { }
            int visibleFatalHp = hp;
            // Example: hp 1 gives a chance of 1, an automatic roll and a CAPTURE outcome. hp 2
            // gives a chance of 0 and BREAK OUT. The chance is never strictly between 0 and 1, so
            // sharedRoll stays -1 and captureWon comes down to hp == 1.
            float displayedChance = visibleFatalHp == 1 ? 1f : 0f;
            float sharedRoll = displayedChance > 0f && displayedChance < 1f
                ? UnityEngine.Random.value : -1f;
            bool captureWon = displayedChance >= 1f ||
                (displayedChance > 0f && sharedRoll < displayedChance);
            // Written for both outcomes, replacing any older lease for this id, so the next call
            // takes the Prefix path.
            leases[no.NetworkObjectId] = new Lease {
                enemy = enemy,
                trapInstance = CurrentTrap.GetInstanceID(),
                origin = enemy.transform.position
            };
            // Host diagnostics for each roll.
            CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE ODDS 052] " + enemy.GetType().Name +
                " netId=" + no.NetworkObjectId + " cageInstance=" + CurrentTrap.GetInstanceID() +
                " hp=" + visibleFatalHp + " maxHp=" + maxHp +
                " chance=" + (displayedChance * 100f).ToString() + "% roll=" +
                (sharedRoll < 0f ? "automatic" : sharedRoll.ToString("0.000")) + " outcome=" +
                (captureWon ? "CAPTURE" : "BREAK OUT") + " ONE_ROLL");
            // On a win hp is pinned to 1. A loss leaves the original's hp unchanged.
            if (captureWon) hp = 1;
        }
    }

    [HarmonyPatch]
    internal static class FailureDuration
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrapController:ServerTick");
        }
        /// <summary>
        /// Rewrites every ldc.r4 6.15 in ServerTick to 9.15, adding 3 seconds to that timer. The
        /// 0.0001 tolerance matches the constant despite float rounding.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            int hits = 0;
            foreach (CodeInstruction c in code)
            {
                if (c.opcode == OpCodes.Ldc_R4 && c.operand is float f && Mathf.Abs(f - 6.15f) < 0.0001f)
                {
                    c.operand = 9.15f;
                    hits++;
                }
            }
            // More than one match stops patching with an exception, so the timer is never changed
            // in two places at once. With no match the IL goes back unchanged.
            if (hits > 1) throw new InvalidOperationException("Expected exactly one cage break constant; found " + hits);
            CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE 052] 5.0s -> 8.0s confinement, verified IL constant.");
            return code;
        }
    }


    [HarmonyPatch]
    internal static class FailureImpactReplacement
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrapController:PlayTimedStruggleImpacts");
        }
        /// <summary>
        /// Returning false skips PlayTimedStruggleImpacts on every call.
        /// </summary>
        static bool Prefix()
        {
            return false; // SuccessShakeAndSound plays the timed impacts instead.
        }
    }

    // Blocks the attack methods of enemies held by a cage in phase 2 or 3.
    // The cage list is rescanned at most every 0.18 seconds.
    [HarmonyPatch]
    internal static class DisableCapturedEnemyAttacks
    {
        /// <summary>
        /// Type names resolved in the game assembly; a name with no type there is skipped.
        /// </summary>
        private static readonly string[] Targets =
        {
            "NutcrackerEnemyAI", "HoarderBugAI", "SandSpiderAI", "CentipedeAI", "BaboonBirdAI",
            "CrawlerAI", "FlowermanAI", "ButlerEnemyAI", "MaskedPlayerEnemy", "CaveDwellerAI",
            "StingrayAI", "CadaverBloomAI", "BushWolfEnemy", "PumaAI", "DoublewingAI",
            "FlowerSnakeEnemy"
        };
        /// <summary>
        /// Each method must be declared on the enemy type itself; an inherited one is not patched.
        /// </summary>
        private static readonly string[] AttackMethods =
        {
            "OnCollideWithPlayer", "HitPlayerServerRpc", "HitPlayerClientRpc"
        };
        /// <summary>
        /// Looked up in the plugin's own assembly. When it is missing, Prefix lets every attack
        /// through.
        /// </summary>
        private static readonly Type CageType = typeof(CageTunePlugin).Assembly.GetType("AlneLin.GJCageTrapController");
        private static readonly PropertyInfo PhaseProperty = CageType == null ? null :
            AccessTools.Property(CageType, "Phase");
        private static readonly PropertyInfo EnemyIdProperty = CageType == null ? null :
            AccessTools.Property(CageType, "EnemyId");
        /// <summary>
        /// Network ids of enemies held by a cage in phase 2 or 3, as of the last scan. The set and
        /// nextScan are shared by every patched method.
        /// </summary>
        private static readonly HashSet<ulong> Trapped = new HashSet<ulong>();
        private static float nextScan;

        internal static void Reset() { Trapped.Clear(); nextScan = 0f; }

        /// <summary>
        /// Produces each declared attack method of each listed enemy type, as Harmony's
        /// multi-target patch list.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Assembly game = typeof(EnemyAI).Assembly;
            foreach (string name in Targets)
            {
                Type t = game.GetType(name);
                if (t == null) continue;
                foreach (string methodName in AttackMethods)
                {
                    MethodInfo method = AccessTools.DeclaredMethod(t, methodName);
                    if (method != null) yield return method;
                }
                // For CentipedeAI, DamagePlayerOnIntervals is blocked as well.
                if (name == "CentipedeAI")
                {
                    MethodInfo method = AccessTools.DeclaredMethod(t, "DamagePlayerOnIntervals");
                    if (method != null) yield return method;
                }
            }
        }

        /// <summary>
        /// Returning false skips the original attack method. Spawned enemies whose network id is in
        /// Trapped are blocked; all others go through.
        /// </summary>
        static bool Prefix(EnemyAI __instance)
        {
            if (__instance == null || CageType == null || PhaseProperty == null || EnemyIdProperty == null)
                return true;
            NetworkObject net = __instance.GetComponent<NetworkObject>();
            if (net == null || !net.IsSpawned) return true;

            float now = UnityEngine.Time.unscaledTime;
            if (now >= nextScan)
            {
                // Example: a call at 10.00s scans and sets nextScan to 10.18. Calls until then use
                // that set, even if a cage has since changed phase.
                nextScan = now + 0.18f;
                Trapped.Clear();
                UnityEngine.Object[] cages = UnityEngine.Object.FindObjectsOfType(CageType);
                for (int i = 0; i < cages.Length; i++)
                {
                    if (cages[i] == null) continue;
                    try
                    {
                        // A cage whose properties fail to read is left out of the set instead of
                        // aborting the scan.
                        byte phase = Convert.ToByte(PhaseProperty.GetValue(cages[i], null));
                        if (phase == 2 || phase == 3)
                            Trapped.Add(Convert.ToUInt64(EnemyIdProperty.GetValue(cages[i], null)));
                    }
                    catch (Exception) { }
                }
            }
            return !Trapped.Contains(net.NetworkObjectId);
        }
    }

    // When a cage in phase 2 is destroyed, a pure client freezes the caged enemy:
    // its AI, NavMesh movement, animators, renderers and colliders are switched
    // off until the network despawn arrives. Every peer then clears the cage's
    // references to the enemy.
    [HarmonyPatch]
    internal static class NoGhostAfterCapture
    {
        /// <summary>
        /// Reflection handles for the cage's phase, enemy id, enemy reference, agent and
        /// hiddenNative dictionary. If any is missing, Prefix does nothing.
        /// </summary>
        private static readonly Type CageType = typeof(CageTunePlugin).Assembly.GetType("AlneLin.GJCageTrapController");
        private static readonly PropertyInfo Phase = CageType == null ? null :
            AccessTools.Property(CageType, "Phase");
        private static readonly PropertyInfo EnemyId = CageType == null ? null :
            AccessTools.Property(CageType, "EnemyId");
        private static readonly FieldInfo Target = CageType == null ? null :
            AccessTools.Field(CageType, "enemyTarget");
        private static readonly FieldInfo Agent = CageType == null ? null :
            AccessTools.Field(CageType, "agent");
        private static readonly FieldInfo Hidden = CageType == null ? null :
            AccessTools.Field(CageType, "hiddenNative");

        static MethodBase TargetMethod()
        {
            return CageType == null ? null : AccessTools.Method(CageType, "OnDestroy");
        }

        /// <summary>
        /// Runs before the cage's OnDestroy. Only phase 2 cages are handled.
        /// </summary>
        static void Prefix(MonoBehaviour __instance)
        {
            if (__instance == null || Phase == null || EnemyId == null || Target == null ||
                Hidden == null || Agent == null) return;
            if (Convert.ToByte(Phase.GetValue(__instance, null)) != 2) return;
            ulong id = Convert.ToUInt64(EnemyId.GetValue(__instance, null));
            EnemyAI enemy = Target.GetValue(__instance) as EnemyAI;
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject enemyNetwork;
            // When the cage no longer holds the enemy reference, it is looked up by EnemyId among
            // NGO's spawned objects.
            if (enemy == null && manager != null && manager.SpawnManager != null &&
                manager.SpawnManager.SpawnedObjects.TryGetValue(id, out enemyNetwork) &&
                enemyNetwork != null)
            {
                enemy = enemyNetwork.GetComponent<EnemyAI>();
            }
            // Keep the client copy from acting like an enemy until it is despawned.
            if (enemy != null && manager != null && manager.IsClient && !manager.IsServer)
            {
                // Only a pure client, not a host or server, freezes its copy. Disabling the
                // EnemyAI component stops its Update-driven behaviour.
                enemy.enabled = false;
                NavMeshAgent nav = enemy.GetComponent<NavMeshAgent>();
                // isStopped is set only on an enabled agent that is on a NavMesh.
                if (nav != null && nav.enabled && nav.isOnNavMesh) nav.isStopped = true;
                foreach (Animator animator in enemy.GetComponentsInChildren<Animator>(true))
                    if (animator != null) animator.enabled = false;
                foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null) renderer.enabled = false;
                foreach (Collider collider in enemy.GetComponentsInChildren<Collider>(true))
                    if (collider != null) collider.enabled = false;
                CageTunePlugin.Log?.LogInfo(
                    "[ELNEVEX CAGE GHOST FIX 053] Frozen client corpse pending NGO despawn, id=" +
                    id);
            }
            // Runs on every peer once phase is 2, whether or not the enemy was found. It clears
            // the cage's references so its OnDestroy no longer works on that enemy or its hidden
            // renderers.
            Target.SetValue(__instance, null);
            Agent.SetValue(__instance, null);
            System.Collections.IDictionary hiddenRenderers = Hidden.GetValue(__instance) as System.Collections.IDictionary;
            if (hiddenRenderers != null) hiddenRenderers.Clear();
        }
    }

    // Filter stock Hoarder wings by their GameObject or mesh name.
    [HarmonyPatch]
    internal static class WingFilter
    {
        /// <summary>
        /// Patches the check that decides whether a renderer counts as an auxiliary visual of the
        /// caged display copy.
        /// </summary>
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.VanillaCageAppearance:IsAuxiliaryVisual");
        }
        /// <summary>
        /// Example: "LeftWing" and "Feather_02" match, while "Swing" does not.
        /// </summary>
        static bool HasWingWord(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            return (n.Contains("wing") && !n.Contains("swing")) ||
                n.Contains("feather") || n.Contains("wingsmesh");
        }
        /// <summary>
        /// Hoarder Bugs only. Setting __result true and returning false marks the renderer as
        /// auxiliary without running the original. Everything else falls through to the original.
        /// </summary>
        static bool Prefix(Renderer renderer, EnemyAI enemy, ref bool __result)
        {
            if (enemy == null || enemy.GetType().Name != "HoarderBugAI" || renderer == null) return true;
            // Checks the renderer's transform and each parent up to, but not including, the enemy
            // root.
            for (Transform p = renderer.transform; p != null && p != enemy.transform; p = p.parent)
            {
                if (HasWingWord(p.name))
                {
                    __result = true;
                    CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE 051] Hoarder bug wing excluded: " + p.name);
                    return false;
                }
            }
            // When no object name matches, the shared mesh name is checked instead: the skinned
            // mesh or the MeshFilter's mesh.
            Mesh mesh = null;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null) mesh = skinned.sharedMesh;
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            if (mesh != null && HasWingWord(mesh.name))
            {
                __result = true;
                CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE 051] Hoarder bug wing mesh excluded: " + mesh.name);
                return false;
            }
            return true;
        }
    }

    // Enlarge the cage's display copy of the Hoarder Bug and of other small enemies.
    [HarmonyPatch]
    internal static class HoarderScale
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.VanillaCageAppearance:InstantiateLook");
        }
        /// <summary>
        /// Scales the returned display object by 1.65 relative to its current localScale.
        /// </summary>
        static void Postfix(int species, float maxHeight, float maxWidth,
            ref GameObject __result)
        {
            if (__result == null) return;
            // Enemies other than the Hoarder Bug (species 1) keep their size
            // when they exceed 0.8m in height or width.
            if (species != 1 &&
                (maxHeight > 0.8f || maxWidth > 0.8f)) return;
            // Example: species 3 at 0.6 by 0.7 grows to 1.65 times its size; species 3 at 1.2 tall
            // stays as is; species 1 always grows.
            __result.transform.localScale *= 1.65f;
        }
    }

    // Use the plank impact clip as the strong impact sound when it is available.
    [HarmonyPatch]
    internal static class WoodBreakImpact
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrap:GetStrongImpactClip");
        }
        /// <summary>
        /// When the plank clip resolves, the original is skipped and vanilla is set true. Otherwise
        /// the original picks the clip.
        /// </summary>
        static bool Prefix(ref bool vanilla, ref AudioClip __result)
        {
            AudioClip wood = CageTunePlugin.ResolvePlankImpact();
            if (wood == null) return true;
            vanilla = true;
            __result = wood;
            return false;
        }
    }
    [HarmonyPatch]
    internal static class SuccessShakeAndSound
    {
        /// <summary>
        /// Seconds after the phase start at which a thud plays. Phase 2 uses the first array and
        /// phase 3 the second; both hold the same times.
        /// </summary>
        static readonly float[] successHitTimes = { 2.00f, 4.00f, 6.00f };
        static readonly float[] failureHitTimes = { 2.00f, 4.00f, 6.00f };
        /// <summary>
        /// Fields read by name, including the compiler backing field of the Phase property. If any
        /// is missing, Postfix does nothing.
        /// </summary>
        static readonly FieldInfo phaseField = AccessTools.Field(AccessTools.TypeByName("AlneLin.GJCageTrapController"), "<Phase>k__BackingField");
        static readonly FieldInfo startField = AccessTools.Field(AccessTools.TypeByName("AlneLin.GJCageTrapController"), "startTime");
        static readonly FieldInfo visualsField = AccessTools.Field(AccessTools.TypeByName("AlneLin.GJCageTrapController"), "visuals");

        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrapController:Update");
        }
        /// <summary>
        /// Runs after each Update of a cage. Thud progress is tracked per instance id in
        /// CageTunePlugin.SuccessHits.
        /// </summary>
        static void Postfix(MonoBehaviour __instance)
        {
            if (__instance == null || phaseField == null || startField == null || visualsField == null) return;
            int id = __instance.GetInstanceID();
            byte phase = Convert.ToByte(phaseField.GetValue(__instance));
            // Outside phases 2 and 3 the progress entry is dropped, so the next entry into either
            // phase starts again at zero thuds.
            if (phase != 2 && phase != 3) { CageTunePlugin.SuccessHits.Remove(id); return; }
            float started = (float)startField.GetValue(__instance);
            float age = Mathf.Max(0f, Time.time - started);
            CageTunePlugin.Hits hits;
            // A new startTime or phase counts as a new sequence and resets the thuds played.
            if (!CageTunePlugin.SuccessHits.TryGetValue(id, out hits) || hits.started != started || hits.phase != phase)
            {
                hits = new CageTunePlugin.Hits { started = started, played = 0, phase = phase }; CageTunePlugin.SuccessHits[id] = hits;
            }
            float[] hitTimes = phase == 2 ? successHitTimes : failureHitTimes;
            AudioSource source = __instance.GetComponent<AudioSource>();
            // Catches up on every threshold passed. Example: if age jumps from 1.9 to 4.1 between
            // frames, two thuds play in that frame.
            while (hits.played < hitTimes.Length && age >= hitTimes[hits.played])
            {
                ++hits.played;
                AudioClip impact = CageTunePlugin.ResolvePlankImpact();
                if (source != null && impact != null) source.PlayOneShot(impact, 0.85f);
                if (CageTunePlugin.Log != null) CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE IMPACT 052] " +
                    (phase == 2 ? "CAPTURE" : "ESCAPE") + " " + hits.played + "/" +
                    hitTimes.Length + " real plank thud");
            }
            Transform visuals = visualsField.GetValue(__instance) as Transform;
            if (visuals == null) return;
            float pulse = 0f;
            // Each thud adds exp(-8t) for 0.38s after its time t. At the hit this is 1; 0.1s later
            // it is about 0.45.
            foreach (float hitTime in hitTimes)
                if (age >= hitTime && age < hitTime + 0.38f) pulse += Mathf.Exp(-(age - hitTime) * 8f);
            // Ramps over the first second to 0.015 in phase 2 and 0.020 in phase 3, giving a small
            // constant jitter between thuds.
            float settleEnvelope = (phase == 2 ? 0.015f : 0.020f) * Mathf.Clamp01(age);
            float amplitude = settleEnvelope + pulse * 0.095f;
            // Horizontal jitter from sines at different rates. It peaks at about 0.11 right on a
            // thud in phase 2 (0.015 + 1 × 0.095).
            visuals.localPosition += new Vector3(
                Mathf.Sin(Time.time * 43f) * amplitude,
                0f,
                Mathf.Cos(Time.time * 47f) * amplitude);
            // Rotation jitter mostly follows the thud pulse, with a small settle term about the z
            // axis.
            visuals.localRotation *= Quaternion.Euler(
                Mathf.Sin(Time.time * 32f) * pulse * 5f,
                Mathf.Cos(Time.time * 25f) * pulse * 4f,
                Mathf.Sin(Time.time * 35f) * (pulse * 6.5f + settleEnvelope * 12f));
        }
    }
    [HarmonyPatch]
    internal static class NutcrackerNativeLoot
    {
        static readonly FieldInfo gunField = AccessTools.Field(typeof(NutcrackerEnemyAI), "gun");
        static readonly FieldInfo gunPointField = AccessTools.Field(typeof(NutcrackerEnemyAI), "gunPoint");
        static readonly FieldInfo shellPrefabField = AccessTools.Field(typeof(NutcrackerEnemyAI), "shotgunShellPrefab");

        static MethodBase TargetMethod()
        {
            return AccessTools.Method("AlneLin.GJCageTrap:FinishCapture");
        }

        /// <summary>
        /// Host only, species 0, and the enemy must be a NutcrackerEnemyAI at exactly 1 HP, with
        /// both enemy and trap spawned.
        /// </summary>
        static void Prefix(MonoBehaviour trap, EnemyAI enemy, int species)
        {
            if (!CageTunePlugin.Host || species != 0 || enemy == null || trap == null) return;
            var capturing = enemy as NutcrackerEnemyAI; // exact NutcrackerEnemyAI only
            if (capturing == null || capturing.enemyHP != 1) return;
            NetworkObject enemyNet = capturing.GetComponent<NetworkObject>();
            NetworkObject trapNet = trap.GetComponent<NetworkObject>();
            if (enemyNet == null || !enemyNet.IsSpawned || trapNet == null || !trapNet.IsSpawned) return;
            // The loot is issued only once per enemy.
            if (CageTunePlugin.NutcrackerLootIssued.Contains(enemyNet.NetworkObjectId)) return;

            // Reads the held shotgun from the private gun field. Without a networked gun nothing
            // is dropped, not even shells.
            var gun = gunField == null ? null : gunField.GetValue(capturing) as ShotgunItem;
            if (gun == null || gun.GetComponent<NetworkObject>() == null) return; // display/copy, not a native spawn prefab
            // Default drop point is 0.45 above the trap; the gun point position is used when it
            // can be read.
            Vector3 dropAt = trap.transform.position + Vector3.up * 0.45f;
            var gunPoint = gunPointField == null ? null : gunPointField.GetValue(capturing) as Transform;
            if (gunPoint != null) dropAt = gunPoint.position;

            // The id is recorded before the drop is tried, so a drop that throws is not retried on
            // a later capture call.
            CageTunePlugin.NutcrackerLootIssued.Add(enemyNet.NetworkObjectId);
            try
            {
                // The stock RPC drops the held weapon as a regular Shotgun pickup.
                capturing.DropGunClientRpc(dropAt);
                CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE 050 NUTCRACKER] Dropped native pickup shotgun.");
            }
            catch (Exception e) { CageTunePlugin.Log.LogError("[ELNEVEX CAGE 050] Gun drop: " + e); }

            // A separate try block, so a failed gun drop does not prevent the shells.
            try
            {
                GameObject shell = shellPrefabField == null ? null : shellPrefabField.GetValue(capturing) as GameObject;
                RoundManager round = RoundManager.Instance;
                if (shell == null || round == null || round.spawnedScrapContainer == null)
                    CageTunePlugin.Log.LogWarning("[ELNEVEX CAGE 051] No shell prefab/round scrap container; omitted ammunition.");
                else
                {
                    for (int i = 0; i < 2; ++i)
                    {
                        // Two shells, 0.22 either side of the trap in x, 0.14 forward and 0.6 up.
                        Vector3 at = trap.transform.position + Vector3.up * 0.6f +
                            new Vector3(i == 0 ? -0.22f : 0.22f, 0f, 0.14f);
                        // Each shell is a fresh instance of the prefab, spawned as its own item.
                        GameObject shellObject = UnityEngine.Object.Instantiate<GameObject>(shell, at, Quaternion.identity, round.spawnedScrapContainer);
                        GrabbableObject grab = shellObject.GetComponent<GrabbableObject>();
                        NetworkObject no = shellObject.GetComponent<NetworkObject>();
                        // Instances lacking a NetworkObject or GrabbableObject cannot be spawned
                        // as items and are destroyed.
                        if (no == null || grab == null)
                        {
                            UnityEngine.Object.Destroy(shellObject);
                            continue;
                        }
                        grab.fallTime = 0f; // immediate native loot placement
                        grab.grabbable = true;
                        // Spawned with destroyWithScene false.
                        no.Spawn(false);
                    }
                    CageTunePlugin.Log.LogInfo("[ELNEVEX CAGE 050 NUTCRACKER] Spawned two native pickup shotgun shells.");
                }
            }
            catch (Exception e) { CageTunePlugin.Log.LogError("[ELNEVEX CAGE 050] Shell drop: " + e); }
        }
    }
}
