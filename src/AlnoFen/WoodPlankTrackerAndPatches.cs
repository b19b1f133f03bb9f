/*
 * Tracks a wood plank item's held state to choose its visual pose and play pickup and drop sounds.
 * It also hooks shotgun, shovel and door methods through Harmony so WoodPlankSystem can react to
 * hits and block boarded doors. The tracker re-applies the pose every frame and records the last
 * holder, so other code can ask who just held the plank. Door prefixes return false for boarded
 * doors, which skips the game's own open logic for players, enemies and the enemy server RPC.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AlnoFen
{
    /// <summary>
    /// Carries the id of a door and holds no logic of its own.
    /// </summary>
    public sealed class WoodPlankHitTarget : MonoBehaviour
    {
        public ulong doorId;
    }

    public sealed class WoodPlankHeldTracker : MonoBehaviour
    {
        private GrabbableObject item;
        private Transform model;
        private bool hadHeldState;
        private bool previousHeld;
        /// <summary>
        /// Set by SuppressNextFloorDropSound to silence only the next release; it is cleared on any
        /// release, whether or not a sound played.
        /// </summary>
        private bool suppressNextFloorDrop;
        /// <summary>
        /// ulong.MaxValue and -999 mean no holder yet, so WasRecentlyHeldBy fails its time window
        /// until someone holds the plank.
        /// </summary>
        private ulong lastHolder = ulong.MaxValue;
        private float lastHeldAt = -999f;

        internal void SuppressNextFloorDropSound()
        {
            suppressNextFloorDrop = true;
        }

        private void Awake()
        {
            item = GetComponent<GrabbableObject>();
            model = transform.Find("WoodPlankVisual");
            // Sets the pose at once rather than waiting for the first Update.
            ApplyHeldOrFloorPose();
        }

        private void ApplyHeldOrFloorPose()
        {
            if (item == null || model == null)
            {
                return;
            }

            // A pocketed item always gets the floor pose; either isHeld or a holder reference
            // counts as held here, a looser test than the one Update uses for sounds.
            bool held = !item.isPocketed && (item.isHeld || item.playerHeldBy != null);
            WoodPlankSystem.ApplyPose(model, held ? WoodPlankSystem.HandPose : WoodPlankSystem.FloorPose);
        }

        private void LateUpdate()
        {
            // Applied again here so the pose is set after every script's Update has run this
            // frame.
            ApplyHeldOrFloorPose();
        }

        private void Update()
        {
            if (item == null)
            {
                return;
            }

            ApplyHeldOrFloorPose();

            bool currentlyHeld = item.isHeld && item.playerHeldBy != null;
            // The first Update only records the state, so a plank that starts out held plays no
            // pickup sound.
            if (!hadHeldState)
            {
                hadHeldState = true;
                previousHeld = currentlyHeld;
            }
            else if (currentlyHeld != previousHeld)
            {
                if (currentlyHeld)
                {
                    WoodPlankSystem.PlayFloorPickupSound(item.playerHeldBy.transform.position);
                }
                else
                {
                    // Pocketing counts as a release but plays no drop sound.
                    if (!item.isPocketed && !suppressNextFloorDrop)
                    {
                        WoodPlankSystem.PlayFloorDropSound(transform.position);
                    }
                    suppressNextFloorDrop = false;
                }
                previousHeld = currentlyHeld;
            }

            if (item.playerHeldBy != null)
            {
                lastHolder = item.playerHeldBy.actualClientId;
                lastHeldAt = Time.time;
            }
        }

        public bool WasRecentlyHeldBy(ulong clientId)
        {
            // True while the client holds the plank, or for 1.5 s after; e.g. if it was last held
            // at 10.0 s, a check at 11.2 s passes and one at 11.6 s fails.
            return item != null
                && ((item.playerHeldBy != null && item.playerHeldBy.actualClientId == clientId)
                    || (lastHolder == clientId && Time.time - lastHeldAt < 1.5f));
        }
    }

    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    internal static class GJItemsNutcrackerShotPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
        {
            WoodPlankSystem.OnShotgunFired(__instance, shotgunPosition, shotgunForward);
        }
    }

    [HarmonyPatch(typeof(Shovel), "HitShovel")]
    internal static class WoodPlankShovelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Shovel __instance, bool cancel)
        {
            // A cancelled swing is not forwarded.
            if (!cancel)
            {
                WoodPlankSystem.OnLocalShovelHit(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(DoorLock), "OpenOrCloseDoor")]
    internal static class WoodPlankDoorInteractionGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(DoorLock __instance, PlayerControllerB playerWhoTriggered)
        {
            // Doors that are not boarded run the original method unchanged.
            if (!WoodPlankSystem.IsBoarded(__instance))
            {
                return true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Only the local player who triggered the door sees the tip, but returning false
            // blocks the door in every case.
            if (localPlayer != null && playerWhoTriggered == localPlayer && HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Wood Plank", GJItemsLocalization.BlockedDoorMessage);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(DoorLock), "OpenDoorAsEnemy")]
    internal static class WoodPlankEnemyGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(DoorLock __instance)
        {
            if (!WoodPlankSystem.IsBoarded(__instance))
            {
                return true;
            }

            // The attempt is reported first, and then the original opening is skipped.
            WoodPlankSystem.OnEnemyOpenAttempt(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(DoorLock), "OpenDoorAsEnemyServerRpc")]
    internal static class WoodPlankEnemyServerGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(DoorLock __instance)
        {
            // Returning false skips the RPC body while the door is boarded.
            return !WoodPlankSystem.IsBoarded(__instance);
        }
    }
}
