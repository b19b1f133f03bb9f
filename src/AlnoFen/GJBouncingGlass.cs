/*
 * Harmony patches hook the player controller, enemy AI and grabbable items so that GJCardboard can
 * hide a player from enemies, lock input while the box is stowed, and play box sounds. Most enemy
 * patches are postfixes: vanilla detection runs first, and GJCardboard can then only remove a
 * player from its result. Input patches are prefixes that return false to skip the vanilla method.
 * The damage and bird-contact patches save health in a prefix through __state and hand it to the
 * postfix, so GJCardboard can compare health before and after. GJCardboardAudio must be given its
 * clips through Initialize first; until then every sound call is silent.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
    /// <summary>
    /// Has no members, so the only thing it can signal is whether it is attached to a GameObject.
    /// </summary>
    internal sealed class GJCardboardPhysicsMarker : MonoBehaviour { }

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    internal static class GJCardboardDirectGrabPatch
    {
        /// <summary>
        /// Harmony calls Prepare before patching. Returning false makes it skip this class instead
        /// of failing when the game has no method with this name; the same guard recurs in most
        /// classes below.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // While the box is stowed, never let the vanilla BeginGrabObject
            // call turn the key press into a pickup.
            if (GJCardboard.IsLocalBoxHidden(__instance))
            {
                return false;
            }
            // TryDirectStow returning true means the box handled this press itself, so vanilla
            // grab is skipped. Only when it declines does the early pickup-sound preview run and
            // the vanilla grab go ahead.
            if (GJCardboard.TryDirectStow(__instance)) return false;
            GJCardboardAudio.PreviewOrdinaryPickup(__instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions")]
    internal static class GJCardboardMeleeContactPatch
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, Collider other, bool inKillAnimation,
            ref PlayerControllerB __result)
        {
            // This postfix only widens vanilla. A player vanilla already accepted is left as is,
            // and a null collider gives nothing to check.
            if (__result != null || other == null)
            {
                return;
            }

            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // Only the local player can be forced through. The PlayerControllerB must sit on the
            // collider's own GameObject, not on a parent.
            if (local == null || other.gameObject.GetComponent<PlayerControllerB>() != local)
            {
                return;
            }

            // AllowPhysicalAttack decides whether a contact that vanilla rejected should still
            // count as touching the local player.
            if (GJCardboard.AllowPhysicalAttack(__instance, local, inKillAnimation))
            {
                __result = local;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
    internal static class GJCardboardEnemyTargetPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(EnemyAI), "PlayerIsTargetable") != null;

        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, PlayerControllerB playerScript,
            ref bool __result)
        {
            // This only narrows the result. A player vanilla found untargetable is never made
            // targetable here.
            if (__result && GJCardboard.ShouldIgnore(__instance, playerScript))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "CheckLineOfSightForPlayer")]
    internal static class GJCardboardEnemySightPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(EnemyAI), "CheckLineOfSightForPlayer") != null;

        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, ref PlayerControllerB __result)
        {
            // Nulling the result makes this sight check report that no player was seen.
            if (__result != null && GJCardboard.ShouldIgnore(__instance, __result))
            {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "CheckLineOfSightForClosestPlayer")]
    internal static class GJCardboardClosestSightPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(EnemyAI), "CheckLineOfSightForClosestPlayer") != null;

        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, ref PlayerControllerB __result)
        {
            // Same narrowing as the single-player sight check: an ignored closest player becomes
            // no player at all.
            if (__result != null && GJCardboard.ShouldIgnore(__instance, __result))
            {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "GetClosestPlayer")]
    internal static class GJCardboardClosestPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(EnemyAI), "GetClosestPlayer") != null;

        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, ref PlayerControllerB __result)
        {
            // The closest player is not replaced by the next-closest one; an ignored result just
            // becomes null.
            if (__result != null && GJCardboard.ShouldIgnore(__instance, __result))
            {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "GetAllPlayersInLineOfSight")]
    internal static class GJCardboardAllSightPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(EnemyAI), "GetAllPlayersInLineOfSight") != null;

        [HarmonyPostfix]
        private static void Postfix(EnemyAI __instance, ref PlayerControllerB[] __result)
        {
            if (__result == null) return;
            // Every ignored player is filtered out. For example, three seen with one ignored gives
            // a two-element array, and all ignored gives null, so callers that test for null see
            // nobody.
            PlayerControllerB[] safe = __result
                .Where(p => !GJCardboard.ShouldIgnore(__instance, p))
                .ToArray();
            __result = safe.Length == 0 ? null : safe;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class GJCardboardDamagePatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer") != null;

        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance, out int __state)
        {
            // Health before the hit is saved for the postfix; a null instance records 0.
            __state = __instance != null ? __instance.health : 0;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, int damageNumber, int __state)
        {
            // OnDamage gets the requested damage and the pre-hit health, so it can compare them
            // with the player's health after vanilla has applied the hit.
            GJCardboard.OnDamage(__instance, damageNumber, __state);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
    internal static class GJCardboardDeathPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "KillPlayer") != null;

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Runs after vanilla KillPlayer has finished.
            GJCardboard.OnKilled(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    internal static class GJCardboardVanillaSlotSwitchPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Harmony runs postfixes even when a prefix skips the original. This call therefore
            // also happens when the lock below blocks the switch.
            GJCardboard.OnVanillaItemSlotSwitched(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    internal static class GJCardboardHiddenInventorySwitchLock
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // While the local box is hidden, the slot change is skipped outright.
            return !GJCardboard.IsLocalBoxHidden(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
    internal static class GJCardboardHiddenWheelLock
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "ScrollMouse_performed") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // Blocks scroll-wheel slot cycling while hidden. Together with the slot and
            // switch-input locks, the held slot cannot change from player input.
            return !GJCardboard.IsLocalBoxHidden(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SwitchItem_performed")]
    internal static class GJCardboardHiddenSwitchInputLock
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "SwitchItem_performed") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // Same hidden-state lock for the keyboard item-switch input.
            return !GJCardboard.IsLocalBoxHidden(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
    internal static class GJBoxNoVanillaAttackPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "ActivateItem_performed") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // When the box is selected, the click never reaches vanilla activation. At most it
            // starts concealment by dropping held items.
            if (GJCardboard.IsBoxSelected(__instance))
            {
                if (!GJCardboard.IsLocalBoxHidden(__instance) &&
                    GJCardboard.CanBeginConcealment(__instance))
                {
                    // DropAllHeldItems is found by reflection on the runtime type; if it is
                    // missing, the click is swallowed and nothing is dropped.
                    var dropAllHeldItems = AccessTools.Method(
                        __instance.GetType(),
                        "DropAllHeldItems");
                    if (dropAllHeldItems == null) return false;
                    // The argument array is built for exactly nine parameters. Any other signature
                    // aborts quietly, but the click is still consumed.
                    if (dropAllHeldItems.GetParameters().Length != 9) return false;
                    dropAllHeldItems.Invoke(
                        __instance,
                        new object[]
                        {
                            true, false, __instance.isInHangarShipRoom,
                            __instance.isInElevator,
                            Vector3.zero, Vector3.zero, Vector3.zero,
                            Vector3.zero, Vector3.zero
                        });
                }
                // Always false for a selected box, whether or not anything was dropped.
                return false;
            }

            // Both the static flag and the per-player check must hold for native-arms code to
            // block the click.
            if (GJCardboardNativeArms.BlockBoxClick &&
                GJCardboardNativeArms.ShouldBlockPlayerInput(__instance))
            {
                return false;
            }

            // An equipped regular box also swallows the click; only when none of the three cases
            // applies does vanilla activation run.
            if (GJCardboard.IsRegularBoxEquipped(__instance))
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
    internal static class GJBoxNoVanillaDiscardPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "DiscardHeldObject") != null;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            // Discard is skipped only when the box is selected and G is held down at that moment.
            // Discards from any other key or source go through.
            if (GJCardboard.IsBoxSelected(__instance))
            {
                // Keyboard.current is null when no keyboard is present, and then discard is never
                // blocked.
                var kb = Keyboard.current;
                if (kb != null && kb.gKey.isPressed)
                {
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class GJBoxNoSprintPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "Update") != null;

        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance)
        {
            // Called both before and after vanilla Update, so whatever vanilla sets in between is
            // overridden again before other code reads it.
            GJCardboard.SuppressHiddenSprint(__instance);
            GJCardboard.KeepCrouched(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            GJCardboard.SuppressHiddenSprint(__instance);
            GJCardboard.KeepCrouched(__instance);
        }
    }


    [HarmonyPatch(typeof(PlayerControllerB), "FixedUpdate")]
    internal static class GJBoxSprintPhysicsLock
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(PlayerControllerB), "FixedUpdate") != null;

        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance)
        {
            // Sprint is also suppressed around the physics step; crouch is enforced only around
            // Update.
            GJCardboard.SuppressHiddenSprint(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            GJCardboard.SuppressHiddenSprint(__instance);
        }
    }


    [HarmonyPatch(typeof(BaboonBirdAI), "OnCollideWithPlayer")]
    internal static class GJCardboardBaboonContactFix
    {
        [HarmonyPrefix]
        private static void Prefix(Collider other, out int __state)
        {
            // GetComponentInParent finds the player from any child collider. Health before contact
            // is saved, or 0 when no player was hit.
            var player = other != null ? other.GetComponentInParent<PlayerControllerB>() : null;
            __state = player != null ? player.health : 0;
        }

        [HarmonyPostfix]
        private static void Postfix(BaboonBirdAI __instance, Collider other, int __state)
        {
            var player = other != null ? other.GetComponentInParent<PlayerControllerB>() : null;
            // An ignored player gets no extra impact at all. Otherwise CanApplyBirdImpact gets the
            // pre-contact health, whether the behaviour state index is 2, and the value 20, and
            // its result is discarded.
            if (player != null && GJCardboard.ShouldIgnore(__instance, player)) return;
            GJCardboard.CanApplyBirdImpact(__instance, other, __state,
                __instance != null && __instance.currentBehaviourStateIndex == 2, 20);
        }
    }

    [HarmonyPatch(typeof(GiantKiwiAI), "OnCollideWithPlayer")]
    internal static class GJCardboardWoodpeckerContactFix
    {
        [HarmonyPrefix]
        private static void Prefix(Collider other, out int __state)
        {
            var player = other != null ? other.GetComponentInParent<PlayerControllerB>() : null;
            __state = player != null ? player.health : 0;
        }

        [HarmonyPostfix]
        private static void Postfix(GiantKiwiAI __instance, Collider other, int __state)
        {
            // Without either private field, the patch does nothing. Unlike the baboon patch, this
            // one does not check ShouldIgnore first.
            if (__instance == null || AttackField == null || LandingTime == null) return;
            bool attacking = (bool)AttackField.GetValue(__instance);
            float landing = (float)LandingTime.GetValue(__instance);
            // The impact condition needs attacking and less than 0.22 s since landing: 0.1 s
            // qualifies, 0.3 s does not.
            GJCardboard.CanApplyBirdImpact(__instance, other, __state,
                attacking && landing < 0.22f, 10);
        }

        /// <summary>
        /// The private fields are resolved once, when the class is first used; either can be null.
        /// </summary>
        private static readonly FieldInfo AttackField =
            AccessTools.Field(typeof(GiantKiwiAI), "attacking");
        private static readonly FieldInfo LandingTime =
            AccessTools.Field(typeof(GiantKiwiAI), "timeSinceHittingGround");
    }

    internal static class GJCardboardAudio
    {
        /// <summary>
        /// Each clip is null before Initialize or after a failed load, and Play then returns
        /// without a sound.
        /// </summary>
        private static AudioClip pickup, drop, hide;
        /// <summary>
        /// Keys have the form event:x:z and map to the unscaled time of the last playback for that
        /// key.
        /// </summary>
        private static readonly Dictionary<string, float> lastPlayed =
            new Dictionary<string, float>();
        /// <summary>
        /// Starts far in the past so that the first early pickup always passes the 0.22 s gate.
        /// </summary>
        private static float lastEarlyPickupAt = -999f;
        private static Vector3 lastEarlyPickupPos;

        internal static void Initialize(string folder)
        {
            pickup = Load(folder, "cardboard_pickup.wav");
            drop = Load(folder, "cardboard_drop.wav");
            hide = Load(folder, "cardboard_hide.wav");
        }

        private static AudioClip Load(string folder, string file)
        {
            string path = Path.Combine(folder, file);
            try
            {
                // Any load failure is logged and yields null, so that sound is just missing later.
                var clip = RuntimeAssets.LoadPcmWav(path);
                clip.name = "GJ_Cardboard_" + Path.GetFileNameWithoutExtension(file);
                return clip;
            }
            catch (Exception ex)
            {
                GJDogDollPlugin.Instance?.DogLogger.LogWarning(
                    "[CARDBOARD AUDIO] Could not load " + file + ": " + ex.Message);
                return null;
            }
        }

        private static void Play(AudioClip clip, Vector3 location, string eventName,
            float volume)
        {
            if (clip == null) return;

            // A 150 ms per-place/per-event gate turns repeated calls for one
            // action into a single sound, while different places/actions keep
            // separate throttles.
            string key = eventName + ":" +
                Mathf.RoundToInt(location.x * 2f) + ":" +
                Mathf.RoundToInt(location.z * 2f);
            // Positions are grouped into half-unit cells. x 3.3 and 3.6 both round to 7, so two
            // drops there 0.1 s apart play once, while the same event at x 4.0 (cell 8) plays on
            // its own. Height is not part of the key.
            if (lastPlayed.TryGetValue(key, out float last) &&
                Time.unscaledTime - last < 0.15f)
            {
                return;
            }
            lastPlayed[key] = Time.unscaledTime;

            try
            {
                // Each sound gets its own temporary GameObject at the event position.
                var go = new GameObject("GJ_Cardboard_" + eventName + "_SFX");
                go.transform.position = location;
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // The sound is fully 3D with linear rolloff, so it fades to silence at 17 units
                // and is full volume within 1.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 1f;
                source.maxDistance = 17f;
                source.dopplerLevel = 0f;
                source.volume = volume;
                source.clip = clip;
                source.Play();
                // The object is destroyed 0.15 s after the clip ends, so the playback is not cut
                // off.
                UnityEngine.Object.Destroy(go, clip.length + 0.15f);
            }
            catch (Exception ex)
            {
                GJDogDollPlugin.Instance?.DogLogger.LogWarning(
                    "[CARDBOARD AUDIO] " + ex.Message);
            }
        }

        internal static void PlayPickupEarly(Vector3 p)
        {
            // This 0.22 s gate is separate from the per-key gate in Play and applies to early
            // pickups at any position.
            if (Time.unscaledTime - lastEarlyPickupAt < 0.22f) return;
            lastEarlyPickupAt = Time.unscaledTime;
            // The time and place are saved so that PlayPickup can recognise the later GrabItem
            // call as the same pickup.
            lastEarlyPickupPos = p;
            Play(pickup, p, "pickup", 0.9f);
        }

        internal static void PlayPickup(Vector3 p)
        {
            // If the nearby-grab preview already made the same local sound a
            // fraction of a second earlier, skip the vanilla GrabItem tail.
            if (Time.unscaledTime - lastEarlyPickupAt < 0.95f &&
                (p - lastEarlyPickupPos).sqrMagnitude < 4f)
            {
                return;
            }
            // For example, a preview at t=10.0 followed by GrabItem at t=10.4 within 2 units is
            // skipped. At t=11.0, or 2.5 units away, it plays.
            Play(pickup, p, "pickup", 0.9f);
        }

        internal static void PreviewOrdinaryPickup(PlayerControllerB player)
        {
            // Only the local player previews, since the sound is meant to run ahead of its own
            // grab.
            if (player == null || GameNetworkManager.Instance == null ||
                GameNetworkManager.Instance.localPlayerController != player)
            {
                return;
            }
            try
            {
                // The private hovered item is read by reflection on every call. A missing field,
                // or an object that is not a GrabbableObject, leaves item null.
                var field = AccessTools.Field(
                    typeof(PlayerControllerB), "hoveringOverItem");
                var item = field != null
                    ? field.GetValue(player) as GrabbableObject : null;
                // The preview needs a cardboard item that is not already held and lies within 3.5
                // units. The sound plays at the player's position, not the item's.
                if (GJCardboard.IsCardboard(item) && !item.isHeld &&
                    (item.transform.position - player.transform.position).sqrMagnitude <
                        3.5f * 3.5f)
                {
                    PlayPickupEarly(player.transform.position);
                }
            }
            catch (Exception) { }
        }

        internal static void PlayDrop(Vector3 p)
        {
            Play(drop, p, "drop", 0.9f);
        }

        internal static void PlayHide(Vector3 p)
        {
            Play(hide, p, "hide", 0.82f);
        }

        internal static void PlayLift(Vector3 p)
        {
            // Lift reuses the hide clip under its own event name, so it is throttled apart from
            // hide.
            Play(hide, p, "lift", 0.82f);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "GrabItem")]
    internal static class GJCardboardPickupAudioPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(GrabbableObject), "GrabItem") != null;

        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance)
        {
            // Runs after every successful vanilla GrabItem. PlayPickup drops it when the preview
            // already played.
            if (GJCardboard.IsCardboard(__instance))
            {
                GJCardboardAudio.PlayPickup(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "DiscardItem")]
    internal static class GJCardboardDropAudioPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() =>
            AccessTools.Method(typeof(GrabbableObject), "DiscardItem") != null;

        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance)
        {
            // Plays at the item's position after vanilla discard has run.
            if (GJCardboard.IsCardboard(__instance))
            {
                GJCardboardAudio.PlayDrop(__instance.transform.position);
            }
        }
    }
}
