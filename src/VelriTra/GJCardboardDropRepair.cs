/*
 * Repairs what happens to a player's carried items when they hide under a cardboard box from
 * another plugin, whose types are resolved by reflection. It also keeps dropped items pinned to
 * the moving ship floor on clients. Harmony hooks installed by Install snapshot holders and
 * capture item IDs before native drops. Poll watches the local player's box selection and hide
 * transitions and, on the host, remote players' hides. Captured IDs become drop targets in front
 * of the owner: the host applies them in ServerReconcile, while guests send named requests that
 * are retried until a State message confirms them. All state is static, the host also broadcasts
 * ship-relative item positions that FollowShipDropsLate reapplies while the ship moves, and Unbind
 * resets everything when the network manager changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using VelriTra;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace VelriTra
{
    internal static class GJCardboardDropRepair
    {
        /// <summary>
        /// Named message a guest sends to the host to ask for a drop; the payload is the item ID,
        /// then the target's x, y and z.
        /// </summary>
        private const string Request = "soltedor.cardboard.drop.v036.request";
        /// <summary>
        /// Named message the host broadcasts after applying a drop; a guest's retry loop stops once
        /// one arrives naming that guest.
        /// </summary>
        private const string State = "soltedor.cardboard.drop.v036.state";
        /// <summary>
        /// Radius around the owner that a requested target must fall within; ServerReconcile
        /// compares squared distances, so the limit it checks is 64.
        /// </summary>
        private const float MaxDistance = 8f;
        /// <summary>
        /// Network manager the handlers are registered on; it is null whenever no listening manager
        /// is bound, and most entry points then return early.
        /// </summary>
        private static Unity.Netcode.NetworkManager _net;
        /// <summary>
        /// Reflected static predicates on the box type; any of them may be null when the type or
        /// method is absent, and Check then reports false.
        /// </summary>
        private static MethodInfo _isBoxSelected, _isRegularBoxEquipped, _isBoxHidden, _isCardboard;
        private static MethodInfo _playPickup, _playDrop;
        private static MethodInfo _playLift;
        /// <summary>
        /// Static dictionary on the box type that maps a client ID to that wearer's box object;
        /// CoverBoxGeometryOnly reads it.
        /// </summary>
        private static FieldInfo _boxVisualsField;
        private static MethodInfo _isThirdPersonHidden, _thirdPersonWearProgress;
        /// <summary>
        /// Local player seen on the previous Poll; a change of player resets the cached item list
        /// and the edge flags.
        /// </summary>
        private static PlayerControllerB _local;
        /// <summary>
        /// Selected and hidden states from the previous Poll, used to detect the moment the box
        /// becomes selected or hidden.
        /// </summary>
        private static bool _previousHidden, _previousSelected;
        /// <summary>
        /// Time _localItems was last refreshed; a hide more than 6 seconds after this ignores the
        /// cache.
        /// </summary>
        private static float _lastTrackedAt;
        /// <summary>
        /// Host throttle for RecordServerHolders in Poll, which runs at most every 0.12 seconds.
        /// </summary>
        private static float _lastServerSnapshot;
        /// <summary>
        /// Named message carrying one item's ship-local position from the host to every peer.
        /// </summary>
        private const string ShipFloorState = "soltedor.ship.floor.v036";
        /// <summary>
        /// Earliest unscaled time for the next ship floor scan, unless the moving or stopped phase
        /// changes first.
        /// </summary>
        private static float _nextShipFloorScan;
        private static bool _wasShipMoving;
        /// <summary>
        /// Hull transform and pose from the last ShipActuallyMoving call, compared against the
        /// current pose to detect real movement.
        /// </summary>
        private static Transform _motionHull;
        private static Vector3 _motionPosition;
        private static Quaternion _motionRotation;
        /// <summary>
        /// End of the short window after the ship stops, during which scans run every 0.65 seconds.
        /// </summary>
        private static float _shipFloorArrivalUntil;

        /// <summary>
        /// Reads a bool field of GrabbableObject by name through reflection, or failing that a bool
        /// property. A missing member, a wrong type or a thrown exception all yield false, so
        /// callers can ask for members a given game build may not have.
        /// </summary>
        private static bool ItemFlag(GrabbableObject item, string name)
        {
            if (item == null) return false;
            try
            {
                var field = AccessTools.Field(typeof(GrabbableObject), name);
                if (field != null && field.FieldType == typeof(bool)) return (bool)field.GetValue(item);
                var prop = AccessTools.Property(typeof(GrabbableObject), name);
                if (prop != null && prop.PropertyType == typeof(bool)) return (bool)prop.GetValue(item, null);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reports whether the hull transform has really moved within the last 0.4 seconds. A move
        /// counts when the position shifts by at least 0.008 units (squared, 0.000064) or the
        /// rotation turns by 0.1 degrees between calls. Switching to a different hull sets a new
        /// baseline and returns false, since there is no earlier pose to compare. Each call
        /// overwrites the stored pose, so it measures motion between successive calls.
        /// </summary>
        private static bool ShipActuallyMoving(Transform frame)
        {
            if (frame == null) return false;
            if (_motionHull != frame)
            {
                _motionHull = frame;
                _motionPosition = frame.position;
                _motionRotation = frame.rotation;
                // -99 puts the last motion far in the past, so a new hull reads as still until it
                // actually moves.
                _lastActualHullMotionAt = -99f;
                return false;
            }
            var p = frame.position;
            var r = frame.rotation;
            if ((p - _motionPosition).sqrMagnitude >= 0.000064f || Quaternion.Angle(r, _motionRotation) >= 0.1f)
                _lastActualHullMotionAt = Time.unscaledTime;
            _motionPosition = p;
            _motionRotation = r;
            return Time.unscaledTime - _lastActualHullMotionAt < 0.4f;
        }

        /// <summary>
        /// Decides whether a free-lying item counts as on the ship. Anything held, pocketed or with
        /// a holder is excluded. Then the item's ship or elevator flag, being a child of the hull,
        /// or lying inside the ship's inner room bounds each qualify.
        /// </summary>
        private static bool ItemAboard(GrabbableObject item, StartOfRound round, Transform frame)
        {
            if (item == null || round == null || frame == null || item.isHeld || item.isPocketed || item.playerHeldBy != null) return false;
            if (ItemFlag(item, "isInShipRoom") || ItemFlag(item, "isInElevator") || item.transform.IsChildOf(frame)) return true;
            try
            {
                if (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(item.transform.position))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Drops the item's stored ship anchor so FollowShipDropsLate stops moving it. It also
        /// stamps the time of the native action, so ship floor messages arriving within 1.6 seconds
        /// are ignored for that item. Items without a network object are skipped.
        /// </summary>
        private static void ForgetOldAnchor(GrabbableObject item)
        {
            if (item == null || item.NetworkObject == null) return;
            var id = item.NetworkObjectId;
            bool removed = _shipLocalDrops.Remove(id);
            _shipAnchorReceivedAt.Remove(id);
            _recentNativeDropAt[id] = Time.unscaledTime;
            if (removed) ScooterPlugin.Log.LogInfo("[SHIP FLOOR 036] Vanilla item action cleared stale position NGO=" + id);
        }

        /// <summary>
        /// Harmony prefix on every DiscardHeldObject overload; the item is still the player's
        /// current held object at this point, so its anchor can be found.
        /// </summary>
        private static void BeforeVanillaDiscard(PlayerControllerB __instance)
        {
            if (__instance == null) return;
            ForgetOldAnchor(__instance.currentlyHeldObjectServer);
        }

        /// <summary>
        /// Harmony prefix on GrabItem, EquipItem and DiscardItemOnClient; here __instance is the
        /// item itself.
        /// </summary>
        private static void BeforeVanillaGrab(GrabbableObject __instance)
        {
            ForgetOldAnchor(__instance);
        }

        /// <summary>
        /// Host-only sweep that sends each aboard item's position in hull space to every peer.
        /// Scans run every 1.3 seconds while the ship moves, every 0.65 seconds for 3.2 seconds
        /// after it stops, and every 6 seconds otherwise. A change between moving and stopped
        /// triggers an immediate scan. Example: the ship stops at t=100, so the arrival window
        /// lasts until 103.2 and scans repeat at 100, 100.65, 101.3 and so on.
        /// </summary>
        private static void ScanShipFloor()
        {
            if (_net == null || !_net.IsServer || _net.SpawnManager == null || _net.CustomMessagingManager == null) return;
            StartOfRound round = StartOfRound.Instance;
            Transform frame = ScooterPlugin.ShipFrame();
            if (round == null || frame == null) return;
            // Moving means the round flags say leaving or not landed, and the hull has really
            // moved. The non-short-circuit & still calls ShipActuallyMoving every time, so its
            // stored pose stays current even when the flags say landed.
            bool moving = (RoundFlag(round, "shipIsLeaving", false) || !RoundFlag(round, "shipHasLanded", true)) & ShipActuallyMoving(frame);
            bool phaseChanged = moving != _wasShipMoving;
            // Only the edge from moving to stopped opens the arrival window.
            if (phaseChanged && !moving) _shipFloorArrivalUntil = Time.unscaledTime + 3.2f;
            if (Time.unscaledTime < _nextShipFloorScan && !phaseChanged) return;
            // Recorded only after the throttle check, which a phase change always passes.
            _wasShipMoving = moving;
            float interval = moving ? 1.3f : Time.unscaledTime < _shipFloorArrivalUntil ? 0.65f : 6f;
            _nextShipFloorScan = Time.unscaledTime + interval;
            int sent = 0;
            foreach (var pair in _net.SpawnManager.SpawnedObjects)
            {
                if (pair.Value == null || !pair.Value.IsSpawned) continue;
                GrabbableObject item = pair.Value.GetComponent<GrabbableObject>();
                if (!ItemAboard(item, round, frame)) continue;
                Vector3 local = frame.InverseTransformPoint(item.transform.position);
                // The host records the anchor as well, though FollowShipDropsLate never moves
                // items on the host.
                _shipLocalDrops[pair.Key] = local;
                if (!ValidTarget(local)) continue;
                // One reliable, ordered message per item: an 8-byte ID plus three floats, 20 bytes
                // in a 32-byte buffer.
                using (var message = new Unity.Netcode.FastBufferWriter(32, Unity.Collections.Allocator.Temp, -1))
                {
                    ulong id = pair.Key; message.WriteValueSafe(ref id);
                    message.WriteValueSafe(ref local.x); message.WriteValueSafe(ref local.y); message.WriteValueSafe(ref local.z);
                    _net.CustomMessagingManager.SendNamedMessageToAll(ShipFloorState, message, Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
                // Sending stops after 256 items in one scan.
                if (++sent >= 256) break;
            }
            if (sent > 0) ScooterPlugin.DebugLog("[SHIP FLOOR 036] synchronized " + sent + " ALL floor items/equipment; moving=" + moving + " phaseChanged=" + phaseChanged);
        }

        /// <summary>
        /// Handler for ship floor messages, accepted only from the server. A held item loses its
        /// anchor. Otherwise the item gets a fresh anchor and receipt time, which
        /// FollowShipDropsLate honours for 1.65 seconds. An unknown ID is logged once per ID.
        /// </summary>
        private static void OnShipFloorState(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            if (_net == null || sender != Unity.Netcode.NetworkManager.ServerClientId) return;
            ulong id; reader.ReadValueSafe(out id);
            float x, y, z; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
            Vector3 local = new Vector3(x, y, z);
            // NaN or infinite coordinates are discarded before any item is touched.
            if (!ValidTarget(local)) return;
            GrabbableObject item = FindItem(id);
            if (item == null)
            {
                if (_missingShipObjectsLogged.Add(id)) ScooterPlugin.Log.LogWarning("[SHIP FLOOR 036] Missing spawned item NGO=" + id + " on this peer. A host re-grab can force a vanilla respawn; the underlying prefab registration must be audited.");
                return;
            }
            if (item.isHeld || item.isPocketed || item.playerHeldBy != null)
            {
                _shipLocalDrops.Remove(id);
                _shipAnchorReceivedAt.Remove(id);
                return;
            }
            // On a client, an item that the host reports on the floor but that is inactive here is
            // shown again.
            if (_net != null && !_net.IsServer && !item.gameObject.activeSelf && item.NetworkObject.IsSpawned)
            {
                item.gameObject.SetActive(true);
                item.EnableItemMeshes(true);
                ScooterPlugin.Log.LogWarning("[SHIP FLOOR 036] Reactivated hidden ship floor NGO=" + id);
            }
            // A fresh native drop/throw is newer than this scan, which was queued
            // earlier. Do not allow the stale anchor to snap the item back onto
            // the hull floor.
            float nativeDropAt;
            if (_recentNativeDropAt.TryGetValue(id, out nativeDropAt) && Time.unscaledTime - nativeDropAt < 1.6f) return;
            RememberShipDrop(item, true, local);
            _shipAnchorReceivedAt[id] = Time.unscaledTime;
        }

        /// <summary>
        /// Same reflection read as ItemFlag, but on StartOfRound and with a caller-chosen fallback.
        /// ScanShipFloor passes false for shipIsLeaving and true for shipHasLanded. So when neither
        /// member can be read, the ship counts as landed and not leaving, and it is never treated
        /// as moving.
        /// </summary>
        private static bool RoundFlag(StartOfRound round, string fieldName, bool fallback)
        {
            if (round == null) return fallback;
            try
            {
                var field = AccessTools.Field(typeof(StartOfRound), fieldName);
                if (field != null && field.FieldType == typeof(bool)) return (bool)field.GetValue(round);
                var prop = AccessTools.Property(typeof(StartOfRound), fieldName);
                if (prop != null && prop.PropertyType == typeof(bool)) return (bool)prop.GetValue(round, null);
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Stores the item's hull-space position when it lies inside the ship and a hull exists.
        /// Otherwise it removes any stored anchor, so an item dropped outside stops following the
        /// ship.
        /// </summary>
        private static void RememberShipDrop(GrabbableObject item, bool insideShip, Vector3 local)
        {
            if (item == null) return;
            if (insideShip && ScooterPlugin.ShipFrame() != null) _shipLocalDrops[item.NetworkObjectId] = local;
            else _shipLocalDrops.Remove(item.NetworkObjectId);
        }

        /// <summary>
        /// Client-side correction that runs while the ship is actually moving: it puts each
        /// anchored item back at its hull-space point, converted to world space. An anchor applies
        /// only for 1.65 seconds after its last floor message, and not within 1.6 seconds of a
        /// native drop or grab. Items less than 0.05 units away (squared, 0.0025) are left alone.
        /// Missing or held items are removed after the loop, because a dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        internal static void FollowShipDropsLate()
        {
            // Skipped when the bound manager is no longer the live singleton, or when nothing is
            // anchored.
            if (_net == null || _net != Unity.Netcode.NetworkManager.Singleton || _shipLocalDrops.Count == 0) return;
            StartOfRound round = StartOfRound.Instance;
            Transform frame = ScooterPlugin.ShipFrame();
            if (round == null || frame == null) return;
            bool moving = (RoundFlag(round, "shipIsLeaving", false) || !RoundFlag(round, "shipHasLanded", true)) & ShipActuallyMoving(frame);
            // The host is skipped; only clients pull items back, and only while the ship moves.
            if (_net.IsServer || !moving) return;
            _staleShipDrops.Clear();
            foreach (var pair in _shipLocalDrops)
            {
                GrabbableObject item = FindItem(pair.Key);
                if (item == null || item.isHeld || item.isPocketed || item.playerHeldBy != null) { _staleShipDrops.Add(pair.Key); continue; }
                float at;
                // An anchor without a recent floor message is kept but not applied until another
                // message refreshes it.
                if (!_shipAnchorReceivedAt.TryGetValue(pair.Key, out at) || Time.unscaledTime - at > 1.65f) continue;
                float nativeDropAt;
                if (_recentNativeDropAt.TryGetValue(pair.Key, out nativeDropAt) && Time.unscaledTime - nativeDropAt < 1.6f) continue;
                Vector3 world = frame.TransformPoint(pair.Value);
                if ((item.transform.position - world).sqrMagnitude < 0.0025f) continue;
                item.transform.position = world;
                Transform parent = item.transform.parent;
                // The falling fields are written in the parent's space, as in ApplyRelease, so the
                // item's own floor logic targets the same point.
                Vector3 parented = parent == null ? world : parent.InverseTransformPoint(world);
                SetOptional(item, "startFallingPosition", parented);
                SetOptional(item, "targetFloorPosition", parented);
                SetOptional(item, "reachedFloorTarget", true);
            }
            foreach (ulong id in _staleShipDrops) { _shipLocalDrops.Remove(id); _shipAnchorReceivedAt.Remove(id); }
        }

        /// <summary>
        /// Resolves the cardboard box and audio types by name and caches their methods, any of
        /// which may be missing. It then installs several Harmony patches: a geometry postfix on
        /// the box's UpdateVisuals, a prefix on the lift sound that may swap it for the pickup
        /// sound, prefixes on every DiscardHeldObject and DropAllHeldItems overload of
        /// PlayerControllerB, and prefixes on GrabbableObject's grab, equip and discard methods.
        /// Each failed patch is logged and skipped.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type box = AccessTools.TypeByName("AlnoFen.GJCardboard");
            Type audio = AccessTools.TypeByName("AlnoFen.GJCardboardAudio");
            _isBoxSelected = box == null ? null : AccessTools.Method(box, "IsBoxSelected");
            _isRegularBoxEquipped = box == null ? null : AccessTools.Method(box, "IsRegularBoxEquipped");
            _isBoxHidden = box == null ? null : AccessTools.Method(box, "IsLocalBoxHidden");
            _isCardboard = box == null ? null : AccessTools.Method(box, "IsCardboard");
            _playPickup = audio == null ? null : AccessTools.Method(audio, "PlayPickup");
            _playDrop = audio == null ? null : AccessTools.Method(audio, "PlayDrop");
            _playLift = audio == null ? null : AccessTools.Method(audio, "PlayLift");
            _boxVisualsField = box == null ? null : AccessTools.Field(box, "visuals");
            _isThirdPersonHidden = box == null ? null : AccessTools.Method(box, "IsThirdPersonHidden");
            _thirdPersonWearProgress = box == null ? null : AccessTools.Method(box, "GetThirdPersonWearProgress");
            MethodInfo visualUpdate = box == null ? null : AccessTools.Method(box, "UpdateVisuals");
            // The visual postfix needs all three members, since CoverBoxGeometryOnly reads both
            // the visuals dictionary and the wear progress.
            if (visualUpdate != null && _boxVisualsField != null && _thirdPersonWearProgress != null)
                harmony.Patch(visualUpdate, postfix: new HarmonyMethod(AccessTools.Method(typeof(GJCardboardDropRepair), "CoverBoxGeometryOnly")));
            else
                ScooterPlugin.Log.LogWarning("[BOX HEAD 036] Visual geometry hook not available.");
            if (_playLift != null)
                harmony.Patch(_playLift, prefix: new HarmonyMethod(AccessTools.Method(typeof(GJCardboardDropRepair), "BeforeLiftSound")));
            // Every method with this name is patched, covering all overloads.
            foreach (MethodInfo method in typeof(PlayerControllerB).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "DiscardHeldObject") continue;
                try { harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(GJCardboardDropRepair), "BeforeVanillaDiscard"))); } catch (Exception error) { ScooterPlugin.Log.LogWarning("[SHIP FLOOR 036] Discard hook: " + error.Message); }
            }
            foreach (string grabName in new[] { "GrabItem", "EquipItem", "DiscardItemOnClient" })
            {
                MethodInfo grab = AccessTools.Method(typeof(GrabbableObject), grabName);
                if (grab == null) continue;
                try { harmony.Patch(grab, prefix: new HarmonyMethod(AccessTools.Method(typeof(GJCardboardDropRepair), "BeforeVanillaGrab"))); } catch (Exception error) { ScooterPlugin.Log.LogWarning("[SHIP FLOOR 036] " + grabName + " hook: " + error.Message); }
            }
            int found = 0;
            foreach (MethodInfo method in typeof(PlayerControllerB).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "DropAllHeldItems") continue;
                try { harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(GJCardboardDropRepair), "BeforeNativeDrop"))); found++; }
                catch (Exception ex) { ScooterPlugin.Log.LogWarning("[BOX SYNC 036] bulk hook failed " + ex.Message); }
            }
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] native bulk hooks=" + found);
            // Without the selected and hidden predicates, Poll returns before any box tracking, so
            // the drop repair stays inactive.
            if (_isBoxSelected == null || _isBoxHidden == null)
                ScooterPlugin.Log.LogError("[BOX SYNC 036] Cardboard state methods missing; drop repair disabled.");
            else ScooterPlugin.Log.LogInfo("[BOX SYNC 036] Monitoring box hide transitions, item IDs, and holder state; no new items spawned.");
        }

        /// <summary>
        /// Binds the three named-message handlers to the current listening network manager. If no
        /// manager is listening, the reference is cleared so the other entry points idle. A new
        /// manager first goes through Unbind, which unregisters the old handlers and clears all
        /// per-session state, before the handlers are registered again. Calling it again with the
        /// same manager does nothing.
        /// </summary>
        internal static void EnsureNetwork()
        {
            Unity.Netcode.NetworkManager manager = Unity.Netcode.NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null) { _net = null; return; }
            if (manager == _net) return;
            Unbind();
            _net = manager;
            _net.CustomMessagingManager.RegisterNamedMessageHandler(Request, OnRequest);
            _net.CustomMessagingManager.RegisterNamedMessageHandler(State, OnState);
            _net.CustomMessagingManager.RegisterNamedMessageHandler(ShipFloorState, OnShipFloorState);
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] Network + ship-floor handlers ready; host=" + manager.IsServer);
        }

        /// <summary>
        /// Restores any box shells changed by CoverBoxGeometryOnly and unregisters the handlers,
        /// ignoring errors from a manager already shut down. It then resets every cache and timer
        /// to its starting value, so nothing from the previous session carries over.
        /// </summary>
        internal static void Unbind()
        {
            RestoreBoxShells();
            if (_net != null && _net.CustomMessagingManager != null)
            {
                try { _net.CustomMessagingManager.UnregisterNamedMessageHandler(Request); } catch { }
                try { _net.CustomMessagingManager.UnregisterNamedMessageHandler(State); } catch { }
                try { _net.CustomMessagingManager.UnregisterNamedMessageHandler(ShipFloorState); } catch { }
            }
            _net = null; _local = null; _previousHidden = false; _previousSelected = false; _lastTrackedAt = 0f; _lastTildeAt = -99f; _lastPickupSoundAt = -99f;
            _localItems.Clear(); _sentAt.Clear(); _confirmedDrops.Clear(); _serverProcessed.Clear(); _remoteWasHidden.Clear(); _serverHeld.Clear(); _dropSoundAt.Clear(); _shipLocalDrops.Clear(); _staleShipDrops.Clear(); _shipAnchorReceivedAt.Clear(); _recentNativeDropAt.Clear(); _missingShipObjectsLogged.Clear(); _headCoverLastLog.Clear(); _nextShipFloorScan = 0f; _shipFloorArrivalUntil = 0f; _wasShipMoving = false; _motionHull = null; _lastActualHullMotionAt = -99f; _lastServerSnapshot = 0f;
        }

        /// <summary>
        /// Invokes one of the cached static predicates with the player; a missing method, a missing
        /// player or a thrown exception counts as false.
        /// </summary>
        private static bool Check(MethodInfo method, PlayerControllerB player)
        {
            if (method == null || player == null) return false;
            try { return (bool)method.Invoke(null, new object[] { player }); }
            catch (Exception ex) { ScooterPlugin.DebugLog("[BOX SYNC 036] Box selector check: " + ex.Message); return false; }
        }

        /// <summary>
        /// Accepts a spawned networked item that is not itself a cardboard box. The reflected
        /// IsCardboard test comes first, and an exception from it falls through to the name test.
        /// The item name is then checked case-insensitively for "cardboard" or the second name
        /// fragment. An item with no name is accepted.
        /// </summary>
        private static bool Candidate(GrabbableObject item)
        {
            if (item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned) return false;
            try { if (_isCardboard != null && (bool)_isCardboard.Invoke(null, new object[] { item })) return false; }
            catch { }
            string name = item.itemProperties == null ? string.Empty : item.itemProperties.itemName;
            if (!string.IsNullOrEmpty(name))
                return name.IndexOf("cardboard", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("종이박스", StringComparison.OrdinalIgnoreCase) < 0;
            return true;
        }

        internal static void BeforePlayerUpdate(PlayerControllerB player)
        {
        }

        /// <summary>
        /// Harmony prefix on DropAllHeldItems, run before the native method. The host first
        /// snapshots all holders, so HasOrRecentlyHeld can still prove ownership afterwards. For
        /// the local player with a box selected, equipped or hidden, the distinct candidate IDs
        /// from the slots and the utility slot are cached and handed to SendAfterHide.
        /// </summary>
        private static void BeforeNativeDrop(PlayerControllerB __instance)
        {
            if (_net == null || __instance == null || __instance.ItemSlots == null) return;
            if (_net.IsServer) RecordServerHolders();
            PlayerControllerB local = StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;
            if (__instance != local) return;
            if (!(Check(_isBoxSelected, local) || Check(_isRegularBoxEquipped, local) || Check(_isBoxHidden, local))) return;
            List<ulong> ids = new List<ulong>(4);
            foreach (GrabbableObject item in local.ItemSlots)
                if (Candidate(item) && !ids.Contains(item.NetworkObjectId)) ids.Add(item.NetworkObjectId);
            GrabbableObject utility = local.ItemOnlySlot;
            if (Candidate(utility) && !ids.Contains(utility.NetworkObjectId)) ids.Add(utility.NetworkObjectId);
            if (ids.Count == 0) return;
            _localItems.Clear(); _localItems.AddRange(ids); _lastTrackedAt = Time.unscaledTime;
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] BULK CAPTURE ids=" + string.Join(",", ids) + " owner=" + local.actualClientId + " at " + local.transform.position);
            if (ScooterPlugin.Instance != null) ScooterPlugin.Instance.StartCoroutine(SendAfterHide(local, ids));
        }

        /// <summary>
        /// The host scans the ship floor, snapshots holders at most every 0.12 seconds and checks
        /// remote players for new hides. For the local player, the method tracks box selection and
        /// hiding. While the box is selected and not hidden, it refreshes the list of carried
        /// candidates. On the frame hiding starts, it sends that list through SendAfterHide if the
        /// list was refreshed within 6 seconds. The cache is cleared after a hide, on death and
        /// when the local player changes.
        /// </summary>
        internal static void Poll()
        {
            if (_net == null || _net != Unity.Netcode.NetworkManager.Singleton) return;
            if (_net.IsServer) ScanShipFloor();
            if (_net.IsServer && Time.unscaledTime >= _lastServerSnapshot + 0.12f) { _lastServerSnapshot = Time.unscaledTime; RecordServerHolders(); }
            if (_net.IsServer) HostRemoteHideFallback();
            PlayerControllerB local = StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;
            if (local == null || !local.isPlayerControlled || local.isPlayerDead) { _local = null; _localItems.Clear(); _previousHidden = _previousSelected = false; return; }
            if (_local != local) { _local = local; _localItems.Clear(); _previousHidden = _previousSelected = false; _lastTrackedAt = 0f; }
            if (_isBoxSelected == null || _isBoxHidden == null) return;
            bool selected = Check(_isBoxSelected, local) || Check(_isRegularBoxEquipped, local);
            bool hidden = Check(_isBoxHidden, local);
            // Remembers when the backquote key was last held: through the new input system when a
            // keyboard exists, and through the legacy Input API otherwise. Errors from either are
            // ignored.
            try { if ((Keyboard.current != null ? Keyboard.current.backquoteKey.isPressed : Input.GetKey(KeyCode.BackQuote))) _lastTildeAt = Time.unscaledTime; } catch { }
            // A pickup sound plays on the frame the box becomes selected, but only if backquote
            // was held within 0.8 seconds and no pickup sound played in the last 0.5 seconds.
            if (selected && !_previousSelected && !hidden && Time.unscaledTime - _lastTildeAt < 0.80f && Time.unscaledTime - _lastPickupSoundAt > 0.5f)
            { _lastPickupSoundAt = Time.unscaledTime; PlaySound(_playPickup, local.transform.position); }

            // Cache only a confirmed selected cardboard state.
            if (!hidden && local.ItemSlots != null && selected)
            {
                _localItems.Clear();
                HashSet<ulong> seen = new HashSet<ulong>();
                foreach (GrabbableObject item in local.ItemSlots)
                {
                    if (!Candidate(item)) continue;
                    // Only items still held, pocketed or held by this player are cached, and the
                    // set keeps each ID once.
                    if ((item.isHeld || item.isPocketed || item.playerHeldBy == local) && seen.Add(item.NetworkObjectId)) _localItems.Add(item.NetworkObjectId);
                }
                GrabbableObject utility = local.ItemOnlySlot;
                if (Candidate(utility) && seen.Add(utility.NetworkObjectId)) _localItems.Add(utility.NetworkObjectId);
                _lastTrackedAt = Time.unscaledTime;
            }

            if (hidden && !_previousHidden)
            {
                int count = _localItems.Count;
                ScooterPlugin.Log.LogInfo("[BOX SYNC 036] HIDE transition, cached items=" + count + " at " + local.transform.position + ", local=" + _net.LocalClientId);
                // A cache more than 6 seconds past its last refresh does not trigger any drops.
                if (count > 0 && Time.unscaledTime - _lastTrackedAt < 6f && ScooterPlugin.Instance != null)
                { var ids = new List<ulong>(_localItems); ScooterPlugin.Instance.StartCoroutine(SendAfterHide(local, ids)); }
                _localItems.Clear();
            }
            _previousSelected = selected; _previousHidden = hidden;
        }

        /// <summary>
        /// Host snapshot of which client holds each candidate item, and when. Entries are
        /// overwritten on each pass and never removed here. ServerReconcile removes an entry once
        /// its drop is applied, and HasOrRecentlyHeld trusts an entry for 8 seconds.
        /// </summary>
        private static void RecordServerHolders()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.ItemSlots == null) continue;
                foreach (GrabbableObject item in player.ItemSlots)
                    if (Candidate(item)) _serverHeld[item.NetworkObjectId] = new KnownHeld { Client = player.actualClientId, When = Time.unscaledTime };
                GrabbableObject utility = player.ItemOnlySlot;
                if (Candidate(utility)) _serverHeld[utility.NetworkObjectId] = new KnownHeld { Client = player.actualClientId, When = Time.unscaledTime };
            }
        }

        /// <summary>
        /// Host-side backup for drops by remote players. For each live remote player, it compares
        /// the third-person hidden state with the last call. On the change to hidden, it gathers
        /// the player's candidate items from the slots, the utility slot and any holder snapshots
        /// younger than 3 seconds, then schedules HostFinishRemoteDrops.
        /// </summary>
        private static void HostRemoteHideFallback()
        {
            if (_net == null || !_net.IsServer || _isThirdPersonHidden == null || StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || player == local || !player.isPlayerControlled || player.isPlayerDead) continue;
                bool hidden = Check(_isThirdPersonHidden, player);
                bool wasHidden;
                // A player seen for the first time reads as not previously hidden, since
                // TryGetValue leaves the value false.
                _remoteWasHidden.TryGetValue(player.actualClientId, out wasHidden);
                _remoteWasHidden[player.actualClientId] = hidden;
                if (!hidden || wasHidden) continue;
                var ids = new List<ulong>(5);
                if (player.ItemSlots != null)
                    foreach (GrabbableObject item in player.ItemSlots)
                        if (Candidate(item) && !ids.Contains(item.NetworkObjectId)) ids.Add(item.NetworkObjectId);
                GrabbableObject utility = player.ItemOnlySlot;
                if (Candidate(utility) && !ids.Contains(utility.NetworkObjectId)) ids.Add(utility.NetworkObjectId);
                foreach (var held in _serverHeld)
                    if (held.Value.Client == player.actualClientId && Time.unscaledTime - held.Value.When < 3.0f && !ids.Contains(held.Key)) ids.Add(held.Key);
                if (ids.Count == 0) continue;
                ScooterPlugin.Log.LogInfo("[BOX SYNC 036] HOST observed guest hiding. Pending server audit owner=" + player.actualClientId + " NGO=" + string.Join(",", ids));
                if (ScooterPlugin.Instance != null) ScooterPlugin.Instance.StartCoroutine(HostFinishRemoteDrops(player, ids));
            }
        }

        /// <summary>
        /// Waits 0.36 seconds, longer than the 0.16-second delay in SendAfterHide, then drops items
        /// only if the player is still hidden. IDs that ServerReconcile handled in the last 2
        /// seconds, for example through the guest's own request, are skipped.
        /// </summary>
        private static System.Collections.IEnumerator HostFinishRemoteDrops(PlayerControllerB owner, List<ulong> ids)
        {
            yield return new WaitForSecondsRealtime(0.36f);
            if (_net == null || !_net.IsServer || owner == null || !Check(_isThirdPersonHidden, owner)) yield break;
            // Items are spread along the owner's right vector, 0.33 apart and centred. With 3 IDs
            // the offsets are -0.33, 0 and +0.33; with 2 they are -0.165 and +0.165. The base
            // point is 0.55 ahead of the owner and 0.13 up.
            Vector3 baseTarget = owner.transform.position + owner.transform.forward*0.55f + Vector3.up*0.13f;
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i]; float processed;
                if (_serverProcessed.TryGetValue(id, out processed) && Time.unscaledTime - processed < 2f) continue;
                GrabbableObject item = FindItem(id);
                if (!Candidate(item) || !HasOrRecentlyHeld(owner, item)) continue;
                bool slot = owner.ItemOnlySlot == item;
                if (!slot && owner.ItemSlots != null) foreach (GrabbableObject s in owner.ItemSlots) if (s == item) { slot = true; break; }
                // If the native third-person hide left a slot orphaned while the
                // server object remains held/pocketed, release it anyway. Do not
                // require the slot anchor.
                if (!slot && item.playerHeldBy == null && !item.isHeld && !item.isPocketed && item.grabbable) continue;
                Vector3 target = baseTarget + owner.transform.right * ((i-(ids.Count-1)*0.5f)*0.33f);
                ScooterPlugin.Log.LogWarning("[BOX SYNC 036] HOST fallback release guest NGO=" + id + " slot=" + slot);
                ServerReconcile(owner.actualClientId, id, target);
            }
        }

        /// <summary>
        /// Waits 0.16 seconds after the hide, then computes a spread target for each item, as
        /// HostFinishRemoteDrops does. An ID sent within the last 2 seconds is skipped, so the
        /// capture in BeforeNativeDrop and the hide transition in Poll never send the same item
        /// twice within that span. The host reconciles directly; a guest clears any old
        /// confirmation and starts a retry loop.
        /// </summary>
        private static System.Collections.IEnumerator SendAfterHide(PlayerControllerB owner, List<ulong> ids)
        {
            yield return new WaitForSecondsRealtime(0.16f);
            // Stops if the session changed during the wait.
            if (_net == null || owner == null || Unity.Netcode.NetworkManager.Singleton != _net) yield break;
            Vector3 baseTarget = owner.transform.position + owner.transform.forward * 0.55f + Vector3.up * 0.13f;
            for (int i = 0; i < ids.Count; i++)
            {
                ulong id = ids[i]; float at;
                if (_sentAt.TryGetValue(id, out at) && Time.unscaledTime - at < 2f) continue;
                _sentAt[id] = Time.unscaledTime;
                Vector3 target = baseTarget + owner.transform.right * ((i - (ids.Count - 1) * 0.5f) * 0.33f);
                if (_net.IsServer) ServerReconcile(_net.LocalClientId, id, target);
                else if (ScooterPlugin.Instance != null) { _confirmedDrops.Remove(id); ScooterPlugin.Instance.StartCoroutine(RetryGuestDropUntilConfirmed(id, target)); }
            }
        }

        /// <summary>
        /// Sends the drop request up to 5 times, 0.42 seconds apart. It stops as soon as OnState
        /// records a confirmation for this ID, or once the peer is no longer a pure client. The
        /// payload order (ID, then the target's x, y and z) is the order OnRequest reads.
        /// </summary>
        private static System.Collections.IEnumerator RetryGuestDropUntilConfirmed(ulong id, Vector3 target)
        {
            const int maxAttempts=5;
            for(int attempt=1;attempt<=maxAttempts;attempt++)
            {
                if(_confirmedDrops.Contains(id)) yield break;
                if(_net==null||!_net.IsClient||_net.IsServer||_net.CustomMessagingManager==null) yield break;
                using (var writer = new Unity.Netcode.FastBufferWriter(32, Unity.Collections.Allocator.Temp, -1))
                {
                    writer.WriteValueSafe(ref id); writer.WriteValueSafe(ref target.x); writer.WriteValueSafe(ref target.y); writer.WriteValueSafe(ref target.z);
                    _net.CustomMessagingManager.SendNamedMessage(Request, Unity.Netcode.NetworkManager.ServerClientId, writer, Unity.Netcode.NetworkDelivery.ReliableSequenced);
                }
                ScooterPlugin.Log.LogInfo("[BOX SYNC 036] guest request NGO=" + id + " attempt=" + attempt + " target=" + target);
                yield return new WaitForSecondsRealtime(0.42f);
            }
            if(!_confirmedDrops.Contains(id))
                ScooterPlugin.Log.LogWarning("[BOX SYNC 036] NO SERVER CONFIRMATION NGO="+id+" after "+maxAttempts+" attempts. Do not trust local pickup/visual state.");
        }
        /// <summary>
        /// Host handler for guest drop requests. The sender's transport client ID, not anything in
        /// the payload, names the owner, and ServerReconcile then checks that player against the
        /// item.
        /// </summary>
        private static void OnRequest(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            if (_net == null || !_net.IsServer) return;
            ulong id; reader.ReadValueSafe(out id);
            float x, y, z; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] HOST received request NGO=" + id + " sender=" + sender + " target=" + new Vector3(x, y, z));
            ServerReconcile(sender, id, new Vector3(x, y, z));
        }

        /// <summary>
        /// Returns the first controlled player whose actualClientId matches, or null; uncontrolled
        /// players with the same ID are passed over.
        /// </summary>
        private static PlayerControllerB FindPlayer(ulong clientId)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player != null && player.actualClientId == clientId && player.isPlayerControlled) return player;
            return null;
        }
        /// <summary>
        /// Looks the ID up among spawned network objects; an unknown ID, or an object without a
        /// GrabbableObject, gives null.
        /// </summary>
        private static GrabbableObject FindItem(ulong id)
        {
            if (_net == null || _net.SpawnManager == null) return null;
            Unity.Netcode.NetworkObject obj;
            return _net.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) && obj != null ? obj.GetComponent<GrabbableObject>() : null;
        }

        /// <summary>
        /// Ownership proof used by the host. The owner either holds the item now, has it in a slot
        /// or the utility slot, or appears in the holder snapshot within the last 8 seconds while
        /// nobody holds the item now. The snapshot branch lets a drop go through after the slots no
        /// longer show the item.
        /// </summary>
        private static bool HasOrRecentlyHeld(PlayerControllerB owner, GrabbableObject item)
        {
            if (item.playerHeldBy == owner) return true;
            if (owner.ItemSlots != null) foreach (GrabbableObject slot in owner.ItemSlots) if (slot == item) return true;
            if (owner.ItemOnlySlot == item) return true;
            KnownHeld held;
            return _serverHeld.TryGetValue(item.NetworkObjectId, out held) && held.Client == owner.actualClientId && Time.unscaledTime - held.When < 8f && item.playerHeldBy == null;
        }

        /// <summary>
        /// Rejects NaN and infinite components; any finite vector passes, however far away.
        /// </summary>
        private static bool ValidTarget(Vector3 target)
        {
            return !float.IsNaN(target.x) && !float.IsNaN(target.y) && !float.IsNaN(target.z) && !float.IsInfinity(target.x) && !float.IsInfinity(target.y) && !float.IsInfinity(target.z);
        }

        /// <summary>
        /// Host-side authority for one drop. It needs a valid target, a controlled owner, a
        /// candidate item, a target within 8 units of the owner, and proof of holding; then
        /// ApplyRelease moves the item. On success, the method marks the ID as processed, returns
        /// ownership to the server if a client owned it, and forgets the holder snapshot. It then
        /// records or clears the ship anchor and broadcasts the final position and rotation.
        /// </summary>
        private static void ServerReconcile(ulong clientId, ulong id, Vector3 target)
        {
            if (_net == null || !_net.IsServer || !ValidTarget(target)) return;
            PlayerControllerB owner = FindPlayer(clientId);
            GrabbableObject item = FindItem(id);
            if (owner == null || !Candidate(item)) return;
            // Example: an owner at the origin and a target at (6, 0, 6) give 72 > 64, so the
            // request returns with no log.
            if ((owner.transform.position - target).sqrMagnitude > MaxDistance * MaxDistance) return;
            if (!HasOrRecentlyHeld(owner, item)) { ScooterPlugin.Log.LogWarning("[BOX SYNC 036] REJECT NGO=" + id + ": server has no recent holder proof for " + clientId + ", heldBy=" + (item.playerHeldBy == null ? "null" : item.playerHeldBy.actualClientId.ToString()) + ", heldFlag=" + item.heldByPlayerOnServer + ", owner=" + item.NetworkObject.OwnerClientId); return; }
            if (!ApplyRelease(item, owner, target)) return;
            _serverProcessed[id] = Time.unscaledTime;
            try
            {
                Unity.Netcode.NetworkObject obj = item.NetworkObject;
                if (obj != null && obj.IsSpawned && obj.OwnerClientId != Unity.Netcode.NetworkManager.ServerClientId)
                {
                    // RemoveOwnership is looked up by reflection and skipped when absent.
                    MethodInfo remove = AccessTools.Method(typeof(Unity.Netcode.NetworkObject), "RemoveOwnership");
                    if (remove != null) remove.Invoke(obj, null);
                    ScooterPlugin.Log.LogInfo("[BOX SYNC 036] server reclaimed NGO=" + id);
                }
            }
            catch (Exception error) { ScooterPlugin.Log.LogWarning("[BOX SYNC 036] authority reset NGO=" + id + ": " + error.Message); }
            _serverHeld.Remove(id);
            // Whether the item counts as inside the ship follows the owner's room flags. The
            // broadcast uses the grounded position ApplyRelease chose, not the requested target.
            Transform shipFrame=ScooterPlugin.ShipFrame(); bool insideShip=shipFrame!=null && (ReadOwnerFlag(owner,"isInHangarShipRoom") || ReadOwnerFlag(owner,"isInElevator")); Vector3 world=item.transform.position; Vector3 local=insideShip?shipFrame.InverseTransformPoint(world):Vector3.zero; RememberShipDrop(item,insideShip,local); Quaternion worldRotation=item.transform.rotation;
            // Layout: client ID, item ID, world x, y and z, the inside flag, local x, y and z,
            // then rotation x, y, z and w; OnState reads them in the same order.
            using (var w = new Unity.Netcode.FastBufferWriter(96, Unity.Collections.Allocator.Temp, -1))
            {
                w.WriteValueSafe(ref clientId); w.WriteValueSafe(ref id); w.WriteValueSafe(ref world.x); w.WriteValueSafe(ref world.y); w.WriteValueSafe(ref world.z);
                w.WriteValueSafe(ref insideShip); w.WriteValueSafe(ref local.x); w.WriteValueSafe(ref local.y); w.WriteValueSafe(ref local.z); w.WriteValueSafe(ref worldRotation.x); w.WriteValueSafe(ref worldRotation.y); w.WriteValueSafe(ref worldRotation.z); w.WriteValueSafe(ref worldRotation.w);
                _net.CustomMessagingManager.SendNamedMessageToAll(State, w, Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] HOST drop NGO=" + id + " owner=" + clientId + " target=" + target);
        }

        /// <summary>
        /// Drop broadcast handler on every peer, accepted only from the server. For an item inside
        /// the ship, the target is rebuilt from the ship-local point using this peer's hull, so the
        /// item lands in the same spot on the ship even if the hull has moved. Clients then apply
        /// the release with the server's position and rotation, and the anchor is updated. A drop
        /// by another player plays a sound, at most once every 0.25 seconds per owner.
        /// </summary>
        private static void OnState(ulong sender, Unity.Netcode.FastBufferReader reader)
        {
            if (_net == null || sender != Unity.Netcode.NetworkManager.ServerClientId) return;
            ulong clientId; reader.ReadValueSafe(out clientId);
            ulong id; reader.ReadValueSafe(out id);
            // The confirmation is recorded before the rest is read or checked, so it holds even if
            // the item cannot be found on this peer.
            if (clientId==_net.LocalClientId) { _confirmedDrops.Add(id); ScooterPlugin.Log.LogInfo("[BOX SYNC 036] SERVER CONFIRMED NGO="+id); }
            float x, y, z; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
            bool inside; float lx,ly,lz,wqx,wqy,wqz,wqw;reader.ReadValueSafe(out inside);reader.ReadValueSafe(out lx);reader.ReadValueSafe(out ly);reader.ReadValueSafe(out lz);reader.ReadValueSafe(out wqx);reader.ReadValueSafe(out wqy);reader.ReadValueSafe(out wqz);reader.ReadValueSafe(out wqw); Quaternion serverRotation=new Quaternion(wqx,wqy,wqz,wqw); Vector3 target = new Vector3(x, y, z); Vector3 local=new Vector3(lx,ly,lz); Transform frame=ScooterPlugin.ShipFrame(); if(inside&&frame!=null&&ValidTarget(local))target=frame.TransformPoint(local);
            if(!ValidTarget(target)) return;
            GrabbableObject item = FindItem(id); PlayerControllerB owner = FindPlayer(clientId);
            if (owner == null || item == null) return;
            // On the host, ServerReconcile has already applied the release, so only clients apply
            // it here, skipping the ground search.
            if(!_net.IsServer && !ApplyRelease(item, owner, target, true, serverRotation)) return;
            RememberShipDrop(item,inside&&ValidTarget(local),local);
            ScooterPlugin.Log.LogInfo("[BOX SYNC 036] OBSERVER drop NGO=" + id + " owner=" + clientId + " target=" + target);
            if (clientId != _net.LocalClientId)
            {
                float last; if (!_dropSoundAt.TryGetValue(clientId, out last) || Time.unscaledTime - last > 0.25f) { _dropSoundAt[clientId] = Time.unscaledTime; PlaySound(_playDrop, target); }
            }
        }

        /// <summary>
        /// Harmony prefix on the box audio's lift sound; returning false suppresses the original.
        /// The pickup sound plays instead, at most every 0.5 seconds, when the local player has the
        /// box selected but not hidden and backquote is held or was held within 0.35 seconds. Any
        /// exception lets the original sound play.
        /// </summary>
        private static bool BeforeLiftSound(Vector3 __0)
        {
            try
            {
                PlayerControllerB local = StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;
                if (local == null || Check(_isBoxHidden, local) || !(Check(_isBoxSelected, local) || Check(_isRegularBoxEquipped, local))) return true;
                if (!(Keyboard.current != null ? Keyboard.current.backquoteKey.isPressed : Input.GetKey(KeyCode.BackQuote)) && Time.unscaledTime - _lastTildeAt > 0.35f) return true;
                if (Time.unscaledTime - _lastPickupSoundAt > 0.5f) { _lastPickupSoundAt = Time.unscaledTime; PlaySound(_playPickup, __0); }
                return false;
            }
            catch { return true; }
        }

        private static void CoverThirdPersonHeads(PlayerControllerB local)
        {
            try
            {
                if (_boxVisualsField == null || _thirdPersonWearProgress == null) return;
                var visuals = _boxVisualsField.GetValue(null) as Dictionary<ulong, GameObject>;
                if (visuals == null) return;
                foreach (KeyValuePair<ulong, GameObject> pair in visuals)
                {
                    PlayerControllerB wearer = FindPlayer(pair.Key);
                    GameObject box = pair.Value;
                    if (wearer == null || wearer == local || box == null || !box.activeInHierarchy || wearer.gameplayCamera == null) continue;
                    if (_isThirdPersonHidden != null && !(bool)_isThirdPersonHidden.Invoke(null, new object[] { wearer })) continue;
                    if ((float)_thirdPersonWearProgress.Invoke(null, new object[] { pair.Key }) < 0.94f) continue;

                    if (box.transform.childCount > 0)
                    {
                        Transform shell = box.transform.GetChild(0);
                        float shellLow, shellHigh;
                        if (MeshWorldY(shell, out shellLow, out shellHigh))
                        {
                            float height = Mathf.Max(0.35f, shellHigh - shellLow);
                            float stretch = 1f + Mathf.Clamp(0.18f / height, 0.06f, 0.17f);
                            Vector3 localScale = shell.localScale;
                            shell.localScale = new Vector3(localScale.x, localScale.y * stretch, localScale.z);
                            float shellLowAfter, shellHighAfter; if (MeshWorldY(shell, out shellLowAfter, out shellHighAfter)) shell.position += Vector3.up * (shellHigh - shellHighAfter);
                        }
                    }
                    float low, high;
                    if (!MeshWorldY(box.transform, out low, out high)) continue;
                    float eyeY = wearer.gameplayCamera.transform.position.y + 0.22f;
                    float lift = Mathf.Clamp(eyeY - high, 0f, 0.30f);
                    if (lift <= 0.001f) continue;
                    box.transform.position += Vector3.up * lift;
                    float lastLog;
                    if (!_headCoverLastLog.TryGetValue(pair.Key, out lastLog) || Time.unscaledTime - lastLog > 12f)
                    { _headCoverLastLog[pair.Key] = Time.unscaledTime; ScooterPlugin.Log.LogInfo("[BOX HEAD 036] wearer=" + pair.Key + " lift=" + lift.ToString("F3") + " boxTop=" + high.ToString("F2") + " headTop=" + eyeY.ToString("F2")); }
                }
            }
            catch (Exception error) { ScooterPlugin.DebugLog("[BOX HEAD 036] fallback: " + error.Message); }
        }

        /// <summary>
        /// Original local scale and position of a wearer's shell, kept so that changes can be
        /// undone exactly.
        /// </summary>
        private struct BoxShellBase
        {
            internal Transform Shell;
            internal Vector3 Scale;
            internal Vector3 LocalPosition;
        }
        private static readonly Dictionary<ulong, float> _headCoverLastLog = new Dictionary<ulong, float>();
        /// <summary>
        /// Baselines keyed by the wearer's client ID; an entry exists while that wearer's shell may
        /// differ from its baseline.
        /// </summary>
        private static readonly Dictionary<ulong, BoxShellBase> _boxShellBases = new Dictionary<ulong, BoxShellBase>();
        /// <summary>
        /// Apron objects created under each wearer's shell; RestoreBoxShell destroys them.
        /// </summary>
        private static readonly Dictionary<ulong, GameObject> _boxLowerAprons = new Dictionary<ulong, GameObject>();

        /// <summary>
        /// Destroys the wearer's apron, puts the shell back to its recorded scale and position,
        /// then forgets both entries. Shells or aprons that were already destroyed are simply
        /// removed from the maps.
        /// </summary>
        private static void RestoreBoxShell(ulong wearerId)
        {
            GameObject apron;
            if (_boxLowerAprons.TryGetValue(wearerId, out apron))
            {
                if (apron != null) UnityEngine.Object.Destroy(apron);
                _boxLowerAprons.Remove(wearerId);
            }
            BoxShellBase baseline;
            if (!_boxShellBases.TryGetValue(wearerId, out baseline)) return;
            if (baseline.Shell != null) { baseline.Shell.localScale = baseline.Scale; baseline.Shell.localPosition = baseline.LocalPosition; }
            _boxShellBases.Remove(wearerId);
        }
        private static void RestoreBoxShells()
        {
            // The keys are copied first, because RestoreBoxShell removes entries from the
            // dictionary being walked.
            foreach (ulong id in new List<ulong>(_boxShellBases.Keys)) RestoreBoxShell(id);
        }

        /// <summary>
        /// Appends one quad as four vertices and two triangles, (a, b, c) and (a, c, d), indexed
        /// from the current vertex count. Every quad uses the same UV rectangle, so all sides
        /// sample one patch of the box texture.
        /// </summary>
        private static void AddApronQuad(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            uv.Add(new Vector2(0.27f,0.10f));uv.Add(new Vector2(0.73f,0.10f));uv.Add(new Vector2(0.73f,0.23f));uv.Add(new Vector2(0.27f,0.23f));
            triangles.Add(start);triangles.Add(start+1);triangles.Add(start+2);triangles.Add(start);triangles.Add(start+2);triangles.Add(start+3);
        }

        /// <summary>
        /// Builds a four-sided open skirt in the shell's mesh space that reaches below the box's
        /// lower edge, using the shell's own material with shadows off. Returns null when the shell
        /// has no mesh or renderer, or when the mesh is under 0.08 units on any axis.
        /// </summary>
        private static GameObject MakeLowerCardboardApron(Transform shell)
        {
            if (shell == null) return null;
            MeshFilter filter = shell.GetComponent<MeshFilter>();
            MeshRenderer boxRenderer = shell.GetComponent<MeshRenderer>();
            if (filter == null || filter.sharedMesh == null || boxRenderer == null) return null;
            Bounds b = filter.sharedMesh.bounds;
            if (b.size.x < 0.08f || b.size.z < 0.08f || b.size.y < 0.08f) return null;
            // World heights are turned into mesh units by dividing by the vertical scale, clamped
            // to at least 0.08. Example: a scale of 0.5 puts the rim top 0.07 and the skirt bottom
            // 0.44 mesh units from the mesh bottom, which is 0.035 above and 0.22 below in world
            // units.
            float sy = Mathf.Max(0.08f, Mathf.Abs(shell.lossyScale.y));
            float topRim = b.min.y + 0.035f / sy;
            float bottomSkirt = b.min.y - 0.22f / sy;
            // Each wall is inset by 5.5% of the mesh size from its side.
            float ix = b.min.x + b.size.x * 0.055f;
            float ax = b.max.x - b.size.x * 0.055f;
            float iz = b.min.z + b.size.z * 0.055f;
            float az = b.max.z - b.size.z * 0.055f;
            var vertices = new List<Vector3>(16);
            var uv = new List<Vector2>(16);
            var triangles = new List<int>(24);
            // Quads for the max-z, min-z, max-x and min-x sides; the top and bottom stay open.
            AddApronQuad(vertices, uv, triangles, new Vector3(ix,bottomSkirt,az), new Vector3(ax,bottomSkirt,az), new Vector3(ax,topRim,az), new Vector3(ix,topRim,az));
            AddApronQuad(vertices, uv, triangles, new Vector3(ax,bottomSkirt,iz), new Vector3(ix,bottomSkirt,iz), new Vector3(ix,topRim,iz), new Vector3(ax,topRim,iz));
            AddApronQuad(vertices, uv, triangles, new Vector3(ax,bottomSkirt,az), new Vector3(ax,bottomSkirt,iz), new Vector3(ax,topRim,iz), new Vector3(ax,topRim,az));
            AddApronQuad(vertices, uv, triangles, new Vector3(ix,bottomSkirt,iz), new Vector3(ix,bottomSkirt,az), new Vector3(ix,topRim,az), new Vector3(ix,topRim,iz));
            var go = new GameObject("GJ_Cardboard_LowerRim_VisualOnly");
            // Parented with local coordinates kept, so the mesh-space vertices line up with the
            // shell.
            go.transform.SetParent(shell, false);
            var mesh = new Mesh(); mesh.name = "GJ_Cardboard_LowerRim";
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = boxRenderer.sharedMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // Only transform visual geometry. Parent, carried inventory, and
        // network ownership are untouched.
        private static void CoverBoxGeometryOnly(PlayerControllerB local)
        {
            // Postfix on the box's UpdateVisuals. First, shells of wearers no longer in the
            // visuals map are restored. A wearer qualifies when they are remote and alive, and
            // their box is active, has a shell child, is hidden in third person and is at least
            // 94% worn. For a qualifying wearer, the shell is reset to its baseline and an apron
            // is made or reactivated; any other wearer's shell is restored. A baseline is captured
            // the first time a shell is seen, or when the shell object changes.
            try
            {
                if (_boxVisualsField == null || _thirdPersonWearProgress == null || _isThirdPersonHidden == null) return;
                var visuals = _boxVisualsField.GetValue(null) as Dictionary<ulong, GameObject>;
                if (visuals == null) return;
                foreach (ulong wearer in new List<ulong>(_boxShellBases.Keys)) if (!visuals.ContainsKey(wearer)) RestoreBoxShell(wearer);
                foreach (KeyValuePair<ulong, GameObject> pair in visuals)
                {
                    PlayerControllerB wearer = FindPlayer(pair.Key);
                    GameObject box = pair.Value;
                    if (wearer == null || wearer == local || wearer.isPlayerDead || box == null || !box.activeInHierarchy || box.transform.childCount <= 0 || !(bool)_isThirdPersonHidden.Invoke(null, new object[] { wearer }) || (float)_thirdPersonWearProgress.Invoke(null, new object[] { pair.Key }) < 0.94f) { RestoreBoxShell(pair.Key); continue; }
                    Transform shell = box.transform.GetChild(0);
                    BoxShellBase baseline;
                    // A new shell object first restores and discards the old baseline and apron.
                    if (!_boxShellBases.TryGetValue(pair.Key, out baseline) || baseline.Shell != shell) { RestoreBoxShell(pair.Key); baseline = new BoxShellBase { Shell = shell, Scale = shell.localScale, LocalPosition = shell.localPosition }; _boxShellBases[pair.Key] = baseline; }
                    // Prefab scale and localPosition are the complete baseline.
                    shell.localScale = baseline.Scale; shell.localPosition = baseline.LocalPosition;
                    GameObject apron;
                    if (!_boxLowerAprons.TryGetValue(pair.Key, out apron) || apron == null)
                    {
                        apron = MakeLowerCardboardApron(shell);
                        if (apron != null) { _boxLowerAprons[pair.Key] = apron; ScooterPlugin.Log.LogInfo("[BOX APRON 036] Created lower rim for wearer=" + pair.Key); }
                        else ScooterPlugin.Log.LogWarning("[BOX APRON 036] Box mesh unavailable for wearer=" + pair.Key);
                    }
                    // Reactivates an apron that was switched off without being destroyed.
                    if (apron != null && !apron.activeSelf) apron.SetActive(true);
                }
            }
            catch (Exception error) { ScooterPlugin.DebugLog("[BOX VISUAL 036] fallback: " + error.Message); }
        }

        /// <summary>
        /// Invokes a static audio method that takes a position; a missing method or an exception
        /// plays nothing.
        /// </summary>
        private static void PlaySound(MethodInfo method, Vector3 position)
        {
            if (method == null) return;
            try { method.Invoke(null, new object[] { position }); } catch (Exception ex) { ScooterPlugin.DebugLog("[BOX SYNC 036] Sound: " + ex.Message); }
        }

        /// <summary>
        /// Sets a GrabbableObject field by name when it exists; a type mismatch or any other error
        /// is swallowed, so optional fields can be named freely.
        /// </summary>
        private static void SetOptional(GrabbableObject item, string name, object value)
        {
            try { FieldInfo field = AccessTools.Field(typeof(GrabbableObject), name); if (field != null) field.SetValue(item, value); }
            catch { }
        }

        /// <summary>
        /// Reads a bool field, public or not, on the player's runtime type; anything missing or not
        /// bool reads false.
        /// </summary>
        private static bool ReadOwnerFlag(PlayerControllerB owner, string fieldName)
        {
            if (owner == null) return false;
            try
            {
                FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(owner);
            }
            catch { return false; }
        }
        /// <summary>
        /// World-space vertical extent of a hierarchy. Inactive children are searched, but only
        /// active objects with enabled renderers or colliders count. Mesh filter bounds come first,
        /// with each of the 8 local box corners transformed so that rotation and scale are
        /// honoured. If none qualify, skinned local bounds are used the same way, and then collider
        /// bounds, which are already in world space. Returns false, with infinite outputs, when
        /// nothing qualifies.
        /// </summary>
        private static bool MeshWorldY(Component root, out float low, out float high)
        {
            low = float.PositiveInfinity; high = float.NegativeInfinity;
            if (root == null) return false;
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            if (filters == null) return false;
            for (int i=0;i<filters.Length;i++)
            {
                MeshFilter filter=filters[i];
                if(filter==null||filter.sharedMesh==null||!filter.gameObject.activeInHierarchy)continue;
                MeshRenderer renderer=filter.GetComponent<MeshRenderer>();
                if(renderer==null||!renderer.enabled)continue;
                Bounds b=filter.sharedMesh.bounds;Vector3 min=b.min,max=b.max;
                for(int xi=0;xi<2;xi++)for(int yi=0;yi<2;yi++)for(int zi=0;zi<2;zi++)
                {
                    Vector3 point=filter.transform.TransformPoint(new Vector3(xi==0?min.x:max.x,yi==0?min.y:max.y,zi==0?min.z:max.z));
                    low=Mathf.Min(low,point.y);high=Mathf.Max(high,point.y);
                }
            }
            if(!float.IsPositiveInfinity(low)&&!float.IsNegativeInfinity(high))return true;
            SkinnedMeshRenderer[] skinned=root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if(skinned==null)return false;
            for(int i=0;i<skinned.Length;i++)
            {
                SkinnedMeshRenderer renderer=skinned[i];
                if(renderer==null||!renderer.enabled||!renderer.gameObject.activeInHierarchy)continue;
                Bounds b=renderer.localBounds;Vector3 min=b.min,max=b.max;
                for(int xi=0;xi<2;xi++)for(int yi=0;yi<2;yi++)for(int zi=0;zi<2;zi++)
                {
                    Vector3 point=renderer.transform.TransformPoint(new Vector3(xi==0?min.x:max.x,yi==0?min.y:max.y,zi==0?min.z:max.z));
                    low=Mathf.Min(low,point.y);high=Mathf.Max(high,point.y);
                }
            }
            if(!float.IsPositiveInfinity(low)&&!float.IsNegativeInfinity(high))return true;
            Collider[] colliders=root.GetComponentsInChildren<Collider>(true);
            if(colliders==null)return false;
            for(int i=0;i<colliders.Length;i++)
            {
                Collider c=colliders[i];
                if(c==null||!c.enabled||!c.gameObject.activeInHierarchy)continue;
                Bounds b=c.bounds;low=Mathf.Min(low,b.min.y);high=Mathf.Max(high,b.max.y);
            }
            return !float.IsPositiveInfinity(low) && !float.IsNegativeInfinity(high);
        }

        /// <summary>
        /// Finds the host's placement for a drop, with the floor defaulting to 0.08 below the
        /// owner's position. A downward cast starts 1.25 above the target and runs 3.5 units,
        /// ignoring triggers and layer 2, Unity's Ignore Raycast layer. It keeps the highest hit
        /// that faces mostly up, is not part of the item, the owner or any other item, and lies no
        /// more than 0.25 above the owner.
        /// </summary>
        private static Vector3 FindGroundedDrop(GrabbableObject item, PlayerControllerB owner, Vector3 requested)
        {
            float floorY=owner.transform.position.y-0.08f;
            try
            {
                var hits=Physics.RaycastAll(requested+Vector3.up*1.25f,Vector3.down,3.5f,~(1<<2),QueryTriggerInteraction.Ignore);
                float best=float.NegativeInfinity;
                foreach(var hit in hits)
                {
                    // A normal.y of at least 0.65 accepts slopes up to about 49 degrees.
                    if(hit.collider==null||hit.normal.y<0.65f)continue;
                    if(hit.collider.transform.IsChildOf(item.transform)||hit.collider.transform.IsChildOf(owner.transform))continue;
                    if(hit.collider.GetComponentInParent<GrabbableObject>()!=null)continue;
                    if(hit.point.y>owner.transform.position.y+0.25f)continue;
                    if(hit.point.y>best)best=hit.point.y;
                }
                if(!float.IsNegativeInfinity(best))floorY=best;
            }catch{}

            try
            {
                Vector3 vanillaResting=Vector3.zero;
                if(item.itemProperties!=null)
                {
                    FieldInfo restingField=AccessTools.Field(item.itemProperties.GetType(),"restingRotation");
                    if(restingField!=null&&restingField.FieldType==typeof(Vector3))
                        vanillaResting=(Vector3)restingField.GetValue(item.itemProperties);
                }
                // Uses the item's resting rotation from its properties, turned to the owner's
                // heading.
                Quaternion baseRotation=Quaternion.Euler(vanillaResting.x,owner.transform.eulerAngles.y+vanillaResting.y,vanillaResting.z);
                Quaternion[] candidates={baseRotation};
                // Items whose name contains "Shovel" also try four 90-degree tilts, and the one
                // with the smallest vertical span wins.
                if(item.name.IndexOf("Shovel",StringComparison.OrdinalIgnoreCase)>=0)
                    candidates=new[]{baseRotation,baseRotation*Quaternion.Euler(90f,0f,0f),baseRotation*Quaternion.Euler(-90f,0f,0f),baseRotation*Quaternion.Euler(0f,0f,90f),baseRotation*Quaternion.Euler(0f,0f,-90f)};
                // Placed 0.45 above the floor for sampling, so the mesh measurements use the final
                // x and z.
                item.transform.position=new Vector3(requested.x,floorY+0.45f,requested.z);
                float bestSpan=float.PositiveInfinity;Quaternion bestRotation=baseRotation;
                for(int i=0;i<candidates.Length;i++)
                {
                    item.transform.rotation=candidates[i];
                    float sampleLow,sampleHigh;
                    if(MeshWorldY(item,out sampleLow,out sampleHigh)&&sampleHigh-sampleLow<bestSpan)
                    {bestSpan=sampleHigh-sampleLow;bestRotation=candidates[i];}
                }
                item.transform.rotation=bestRotation;
                float low,high;
                if(MeshWorldY(item,out low,out high))
                {
                    // Shifts the item so its lowest point sits 0.035 above the floor. Example: a
                    // floorY of 2.0 and a sampled low of 2.30 move the item down by 0.265.
                    Vector3 corrected=item.transform.position+Vector3.up*(floorY+0.035f-low);
                    ScooterPlugin.Log.LogInfo("[BOX FLOOR 036] NGO=" + item.NetworkObjectId + " requestedY=" + requested.y.ToString("F2") + " floorY=" + floorY.ToString("F2") + " correctedY=" + corrected.y.ToString("F2"));
                    return corrected;
                }
            }
            catch(Exception error){ScooterPlugin.DebugLog("[BOX SYNC 036] Floor alignment fallback: " + error.Message);}
            // Used when the mesh extents cannot be measured or an exception occurs: the item goes
            // 0.25 above the floor.
            return new Vector3(requested.x,floorY+0.25f,requested.z);
        }

        /// <summary>
        /// Turns a held item into a free floor item for the given owner. It refuses non-candidates,
        /// items held by someone else and, on the host, dead owners, and it clears the item's held
        /// flags. On the host, and on clients for remote owners, it also removes the item from the
        /// owner's slots, and clears the owner's holding flags when nothing else is held in hand.
        /// The item is then placed, by FindGroundedDrop or at the server's position and rotation,
        /// and its fall state is set to finished.
        /// </summary>
        private static bool ApplyRelease(GrabbableObject item, PlayerControllerB owner, Vector3 target, bool serverAlreadyGrounded=false, Quaternion serverRotation=default(Quaternion))
        {
            if (!Candidate(item) || owner == null) return false;
            if (item.playerHeldBy != null && item.playerHeldBy != owner) return false;
            if (_net != null && _net.IsServer && owner.isPlayerDead) return false;
            item.isHeld = false; item.isPocketed = false; item.heldByPlayerOnServer = false;
            item.grabbable = true; item.playerHeldBy = null; item.parentObject = null;
            bool localOwner = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == owner;
            // On a client, the local owner's own inventory arrays are left as they are.
            if (_net != null && (_net.IsServer || !localOwner))
            {
                if (owner.ItemSlots != null)
                    for (int i = 0; i < owner.ItemSlots.Length; i++) if (owner.ItemSlots[i] == item) owner.ItemSlots[i] = null;
                if (owner.ItemOnlySlot == item) { owner.ItemOnlySlot = null; ScooterPlugin.Log.LogInfo("[BOX UTILITY 036] released slot50 NGO=" + item.NetworkObjectId + " owner=" + owner.actualClientId); }
                if (owner.currentlyHeldObjectServer == item) owner.currentlyHeldObjectServer = null;
                bool any = false;
                // Only items actually in hand count; pocketed items do not keep the holding flags
                // set.
                if (owner.ItemSlots != null) foreach (GrabbableObject slot in owner.ItemSlots) if (slot != null && slot.playerHeldBy == owner && slot.isHeld && !slot.isPocketed) any = true;
                if (owner.ItemOnlySlot != null && owner.ItemOnlySlot.playerHeldBy == owner && owner.ItemOnlySlot.isHeld) any = true;
                if (!any)
                {
                    owner.isHoldingObject = false;
                    try
                    {
                        FieldInfo twoHand = AccessTools.Field(typeof(PlayerControllerB), "isHoldingObjectTwoHanded");
                        if (twoHand != null && twoHand.FieldType == typeof(bool)) twoHand.SetValue(owner, false);
                    }
                    catch { }
                }
            }
            Unity.Netcode.NetworkObject obj = item.NetworkObject;
            bool ownerInside=ReadOwnerFlag(owner,"isInHangarShipRoom") || ReadOwnerFlag(owner,"isInElevator");
            // On the host, an item keeps its current parent when the owner is in the ship room or
            // elevator; otherwise it is detached.
            if (_net != null && _net.IsServer && obj != null && obj.IsSpawned && obj.transform.parent != null && !ownerInside)
            {
                try
                {
                    MethodInfo tryRemove = AccessTools.Method(typeof(Unity.Netcode.NetworkObject), "TryRemoveParent", new[] { typeof(bool) });
                    if (tryRemove != null) { object result = tryRemove.Invoke(obj, new object[] { true }); ScooterPlugin.DebugLog("[BOX SYNC 036] TryRemoveParent " + item.NetworkObjectId + " -> " + result); }
                }
                catch (Exception error) { ScooterPlugin.Log.LogWarning("[BOX SYNC 036] Cannot detach " + item.NetworkObjectId + ": " + error.Message); }
            }
            item.EnableItemMeshes(true); item.EnablePhysics(true);
            // Clients skip the ground search and use the server's position.
            Vector3 pos=serverAlreadyGrounded?target:FindGroundedDrop(item,owner,target);
            if(serverAlreadyGrounded)item.transform.rotation=serverRotation;
            item.transform.position=pos;
            Transform dropParent=item.transform.parent;
            Vector3 parentedPos=dropParent==null?pos:dropParent.InverseTransformPoint(pos);
            // The ship and elevator flags follow the owner, and ItemAboard later reads them.
            SetOptional(item,"isInShipRoom",ReadOwnerFlag(owner,"isInHangarShipRoom"));
            SetOptional(item,"isInElevator",ReadOwnerFlag(owner,"isInElevator"));
            // Native drop animation reads these in local transform space.
            SetOptional(item,"startFallingPosition",parentedPos);
            SetOptional(item,"targetFloorPosition",parentedPos);
            // A fall time of 1, together with the reached and hit-ground flags, marks the fall as
            // already complete.
            SetOptional(item,"fallTime",1f);
            SetOptional(item,"reachedFloorTarget",true);
            SetOptional(item,"hasHitGround",true);
            return true;
        }

        /// <summary>
        /// -99 means long ago, so the first key press or sound is never throttled.
        /// </summary>
        private static float _lastPickupSoundAt = -99f;
        private static float _lastTildeAt = -99f;
        /// <summary>
        /// Per-item time a drop was last sent, used to skip repeats within 2 seconds.
        /// </summary>
        private static readonly Dictionary<ulong, float> _sentAt = new Dictionary<ulong, float>();
        /// <summary>
        /// IDs the host has confirmed for this client; they end the retry loop.
        /// </summary>
        private static readonly HashSet<ulong> _confirmedDrops = new HashSet<ulong>();
        /// <summary>
        /// Host: per-item time of the last applied drop, checked by HostFinishRemoteDrops.
        /// </summary>
        private static readonly Dictionary<ulong, float> _serverProcessed = new Dictionary<ulong, float>();
        /// <summary>
        /// Host: last known third-person hidden state per remote client, used for edge detection.
        /// </summary>
        private static readonly Dictionary<ulong, bool> _remoteWasHidden = new Dictionary<ulong, bool>();
        /// <summary>
        /// Host holder snapshot filled by RecordServerHolders and read by HasOrRecentlyHeld.
        /// </summary>
        private static readonly Dictionary<ulong, KnownHeld> _serverHeld = new Dictionary<ulong, KnownHeld>();
        /// <summary>
        /// Local candidate IDs cached while the box is selected.
        /// </summary>
        private static readonly List<ulong> _localItems = new List<ulong>(4);
        /// <summary>
        /// Per-owner time of the last drop sound.
        /// </summary>
        private static readonly Dictionary<ulong, float> _dropSoundAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Ship-local anchor per item ID, applied by FollowShipDropsLate.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> _shipLocalDrops = new Dictionary<ulong, Vector3>();
        /// <summary>
        /// Reused scratch list for anchors to remove after enumeration.
        /// </summary>
        private static readonly List<ulong> _staleShipDrops = new List<ulong>(8);
        /// <summary>
        /// Last time the hull moved past the thresholds in ShipActuallyMoving.
        /// </summary>
        private static float _lastActualHullMotionAt = -99f;
        /// <summary>
        /// Per-item time the last ship floor message was received.
        /// </summary>
        private static readonly Dictionary<ulong, float> _shipAnchorReceivedAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Per-item time of the last native grab, equip or discard hook.
        /// </summary>
        private static readonly Dictionary<ulong, float> _recentNativeDropAt = new Dictionary<ulong, float>();
        /// <summary>
        /// IDs already warned about as missing, so each is logged once.
        /// </summary>
        private static readonly HashSet<ulong> _missingShipObjectsLogged = new HashSet<ulong>();

        /// <summary>
        /// Holder snapshot: the client ID and the unscaled time that client was seen holding the
        /// item.
        /// </summary>
        private struct KnownHeld
        {
            public ulong Client;
            public float When;
        }
    }
}
