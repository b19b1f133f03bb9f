/*
 * Makes the game's own ship save keep BOX items for players who own a dedicated BOX. During a
 * server-side SaveGame or SaveItemsInShip, Begin spawns a real networked BOX beside each
 * qualifying player in the ship room, and End despawns them. A depth counter makes sure staging
 * and cleanup happen only in the outermost Begin/End pair. On host disconnect the boxes are
 * spawned for good, at most once per client until ResetSession clears the record. A postfix on
 * SaveItemsInShip reads the saved ES3 item ID array back by reflection only to log dog, plank and
 * BOX counts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace AlnoFen
{
    /// <summary>
    /// Static save-time state shared by the Harmony patches below.
    /// </summary>
    internal static class GJCardboardSaveBridge
    {
        /// <summary>
        /// Temporary boxes staged for the save in progress, which End removes.
        /// </summary>
        private static readonly List<NetworkObject> Shadows = new List<NetworkObject>();
        /// <summary>
        /// Client IDs that already received a permanent box at host exit. Begin skips them so no
        /// second box is staged.
        /// </summary>
        private static readonly HashSet<ulong> LeaveMaterialized = new HashSet<ulong>();
        /// <summary>
        /// Counts nested Begin calls and is 0 outside any save.
        /// </summary>
        private static int saveDepth;
        private static bool saving { get { return saveDepth > 0; } }

        /// <summary>
        /// Ignored while a save is in progress, so the staged boxes stay listed until End removes
        /// them.
        /// </summary>
        internal static void ResetSession()
        {
            if (!saving) { LeaveMaterialized.Clear(); Shadows.Clear(); }
        }

        internal static void ResetRun() { ResetSession(); }

        /// <summary>
        /// Turns a held item into a loose ship item. It clears the held flags, copies the player's
        /// ship and elevator flags, and reparents it to the elevator or props container at its
        /// current world position. Its fall target is set to where it is, so it stays put. Without
        /// StartOfRound only the flags are set.
        /// </summary>
        internal static void AttachVanillaShipDrop(PlayerControllerB player, GrabbableObject item)
        {
            if (player == null || item == null) return;
            item.isHeld = false; item.isPocketed = false;
            item.isInShipRoom = player.isInHangarShipRoom;
            item.isInElevator = player.isInElevator;
            item.isInFactory = false;
            if (StartOfRound.Instance == null) return;
            item.transform.SetParent(player.isInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer, true);
            item.startFallingPosition = item.transform.localPosition;
            item.targetFloorPosition = item.transform.localPosition;
            item.reachedFloorTarget = true;
        }

        // When the host disconnects, spawn one real BOX in the ship for each
        // player in the ship room who owns a dedicated BOX, at most once per
        // client, so the vanilla ship save keeps it.
        internal static void BeforeHostDisconnect()
        {
            NetworkManager network = NetworkManager.Singleton;
            StartOfRound start = StartOfRound.Instance;
            if (saving || network == null || !network.IsListening || !network.IsServer || start == null || GJCardboard.CardboardItem == null || start.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in start.allPlayerScripts)
            {
                // Uses the same filter as Begin. LeaveMaterialized makes a repeated call in the
                // same session skip players already given a box.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInHangarShipRoom || LeaveMaterialized.Contains(player.actualClientId) || !GJCardboard.OwnsDedicatedBox(player.actualClientId)) continue;
                NetworkObject shadow = SpawnShipBox(player);
                // Only successful spawns are recorded, so a player whose spawn failed is tried
                // again on a later call.
                if (shadow != null) { LeaveMaterialized.Add(player.actualClientId); GJDogDollPlugin.Instance?.DogLogger.LogInfo("[GJ SAVE] Permanent BOX restored for host exit: " + player.actualClientId); }
            }
        }

        /// <summary>
        /// Spawns the box 0.28 ahead of and 0.06 above the player. It returns null, after logging
        /// any exception, if spawning fails or the prefab lacks a NetworkObject or GrabbableObject,
        /// and callers then skip that player.
        /// </summary>
        private static NetworkObject SpawnShipBox(PlayerControllerB player)
        {
            try
            {
                Vector3 position = player.transform.position + player.transform.forward * .28f + Vector3.up * .06f;
                GameObject go = UnityEngine.Object.Instantiate(GJCardboard.CardboardItem.spawnPrefab, position, Quaternion.identity);
                NetworkObject no = go.GetComponent<NetworkObject>();
                GrabbableObject item = go.GetComponent<GrabbableObject>();
                if (no == null || item == null) { UnityEngine.Object.Destroy(go); return null; }
                no.Spawn(false);
                item.isHeld = false; item.isPocketed = false;
                // Marked as a loose item lying in the ship room and elevator, not held or
                // pocketed.
                item.isInShipRoom = true; item.isInElevator = true; item.isInFactory = false;
                return no;
            }
            catch (Exception ex)
            {
                GJDogDollPlugin.Instance?.DogLogger.LogWarning("[GJ SAVE] BOX materialization failed: " + ex.Message);
                return null;
            }
        }


        internal static void Begin()
        {
            // A nested Begin only raises the depth. Staging happens once, in the outermost call.
            if (saving) { saveDepth++; return; }
            NetworkManager network = NetworkManager.Singleton;
            StartOfRound start = StartOfRound.Instance;
            // Clients and missing game state return without raising the depth, so the matching End
            // finds saving false and does nothing.
            if (network == null || !network.IsListening || !network.IsServer || start == null || GJCardboard.CardboardItem == null) return;
            saveDepth = 1;
            foreach (PlayerControllerB player in start.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInHangarShipRoom ||
                    LeaveMaterialized.Contains(player.actualClientId) || !GJCardboard.OwnsDedicatedBox(player.actualClientId)) continue;
                NetworkObject shadow = SpawnShipBox(player);
                if (shadow != null) Shadows.Add(shadow);
            }
            if (Shadows.Count > 0) GJDogDollPlugin.Instance?.DogLogger.LogInfo("[GJ SAVE] Staged " + Shadows.Count + " real dedicated BOX item(s) for vanilla ship save.");
        }

        internal static void End()
        {
            // An End with no active Begin is a no-op.
            if (!saving) return;
            saveDepth--;
            // Only the outermost End removes the staged boxes, after the whole save has run.
            if (saveDepth > 0) return;
            foreach (NetworkObject shadow in Shadows)
            {
                if (shadow == null) continue;
                try
                {
                    // Spawned boxes are despawned with destruction on the server. Otherwise the
                    // GameObject is destroyed locally.
                    if (shadow.IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) shadow.Despawn(true);
                    else if (shadow != null) UnityEngine.Object.Destroy(shadow.gameObject);
                }
                catch (Exception ex) { GJDogDollPlugin.Instance?.DogLogger.LogWarning("[GJ SAVE] BOX cleanup deferred: " + ex.Message); }
            }
            // The list is cleared even when a cleanup attempt failed. Failures are only logged.
            Shadows.Clear();
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    internal static class GJVanillaNewRunResetPatch
    {
        /// <summary>
        /// The patch is skipped if the game has no such method.
        /// </summary>
        [HarmonyPrepare] private static bool Prepare() { return AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues") != null; }
        [HarmonyPostfix] private static void Postfix() { GJCardboard.ResetVirtualBoxesForNewRun(); }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    internal static class GJVanillaShipExitPatch
    {
        [HarmonyPrepare] private static bool Prepare() { return AccessTools.Method(typeof(GameNetworkManager), "Disconnect") != null; }
        [HarmonyPrefix] private static void Prefix() { GJCardboardSaveBridge.BeforeHostDisconnect(); }
        /// <summary>
        /// A finalizer runs whether or not Disconnect throws, and returning __exception leaves any
        /// exception unchanged.
        /// </summary>
        [HarmonyFinalizer] private static Exception Finalizer(Exception __exception) { GJCardboard.EndLobbySession43(); return __exception; }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
    internal static class GJVanillaShipSavePatch
    {
        [HarmonyPrepare] private static bool Prepare() { return AccessTools.Method(typeof(GameNetworkManager), "SaveGame") != null; }
        [HarmonyPrefix] private static void Prefix() { GJCardboardSaveBridge.Begin(); }
        /// <summary>
        /// A finalizer instead of a postfix, so End runs even when SaveGame throws, keeping
        /// saveDepth balanced with the prefix.
        /// </summary>
        [HarmonyFinalizer] private static Exception Finalizer(Exception __exception) { GJCardboardSaveBridge.End(); return __exception; }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    internal static class GJVanillaSaveItemsInShipPatch
    {
        [HarmonyPrepare] private static bool Prepare() { return AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip") != null; }
        /// <summary>
        /// When this runs inside SaveGame, the depth reaches 2 and no second set of boxes is
        /// staged.
        /// </summary>
        [HarmonyPrefix] private static void Prefix() { GJCardboardSaveBridge.Begin(); }

        // Reads the vanilla ES3 int[] shipGrabbableItemIDs for the slot via
        // reflection, without writing anything.
        private static bool TryReadNativeIds(string slot, out int[] ids)
        {
            ids = null;
            // ES3 is found by name at runtime, so it needs no compile-time reference.
            Type es3 = AccessTools.TypeByName("ES3");
            if (es3 == null) return false;
            var keyExists = es3.GetMethod("KeyExists", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null);
            // A missing key means there is nothing to inspect, so the method returns false.
            if (keyExists == null || !(bool)keyExists.Invoke(null, new object[] { "shipGrabbableItemIDs", slot })) return false;

            // Uses the first generic Load<T>(string key, string file) overload found and closes it
            // over int[].
            foreach (MethodInfo method in es3.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (method.Name == "Load" && method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1)
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string))
                    {
                        object loaded = method.MakeGenericMethod(typeof(int[])).Invoke(null, new object[] { "shipGrabbableItemIDs", slot });
                        ids = loaded as int[];
                        return ids != null;
                    }
                }
            return false;
        }

        // After the vanilla ship save, count the dog, plank and BOX entries in
        // the saved item IDs and log them; the save itself is left untouched.
        [HarmonyPostfix]
        private static void AfterVanillaShipSave()
        {
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                StartOfRound start = StartOfRound.Instance;
                if (gnm == null || start == null || start.allItemsList == null || start.allItemsList.itemsList == null) return;
                string slot = gnm.currentSaveFileName;
                if (string.IsNullOrEmpty(slot)) return;
                // IndexOf gives -1 for an unregistered item, and the >= 0 checks below keep such a
                // code from counting any entries.
                int dogCode = start.allItemsList.itemsList.IndexOf(GJDogDollPlugin.DogItem);
                int plankCode = start.allItemsList.itemsList.IndexOf(WoodPlankSystem.PlankItem);
                int boxCode = start.allItemsList.itemsList.IndexOf(GJCardboard.CardboardItem);
                int[] ids;
                if (!TryReadNativeIds(slot, out ids))
                {
                    GJDogDollPlugin.Instance?.DogLogger.LogWarning("[GJ VANILLA42] Could not inspect vanilla shipGrabbableItemIDs via reflection. GJ indices " + dogCode + "/" + plankCode + "/" + boxCode + "; vanilla saving is left untouched.");
                    return;
                }
                int dogCount = 0, plankCount = 0, boxCount = 0;
                if (ids != null) foreach (int id in ids) { if (id == dogCode && dogCode >= 0) dogCount++; if (id == plankCode && plankCode >= 0) plankCount++; if (id == boxCode && boxCode >= 0) boxCount++; }
                GJDogDollPlugin.Instance?.DogLogger.LogInfo("[GJ VANILLA42] VANILLA ES3 ship saved=" + (ids == null ? 0 : ids.Length) + " GJ counts dog=" + dogCount + " plank=" + plankCount + " box=" + boxCount + " (read-only verification; no custom save)");
            }
            catch (Exception ex) { GJDogDollPlugin.Instance?.DogLogger.LogWarning("[GJ VANILLA42] Read-only vanilla ship-save verification: " + ex.GetType().Name + " " + ex.Message); }
        }
        /// <summary>
        /// Balances this method's Begin even when SaveItemsInShip throws.
        /// </summary>
        [HarmonyFinalizer] private static Exception Finalizer(Exception __exception) { GJCardboardSaveBridge.End(); return __exception; }
    }
}
