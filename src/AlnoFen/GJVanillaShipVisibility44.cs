using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace AlnoFen
{
    /// <summary>
    /// Keeps Poppy, the wood plank and the cardboard box visible while they rest loose in the ship:
    /// one of them left with its meshes hidden (pocketed or suppressed when its holder let go) is
    /// shown again. Scans once a second; each item is logged once per lobby.
    /// </summary>
    internal static class GJVanillaShipVisibility44
    {
        private static readonly HashSet<ulong> Reshown = new HashSet<ulong>();
        private static float nextScan;

        internal static void Tick()
        {
            if (Time.time < nextScan) return;
            nextScan = Time.time + 1f;
            foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
            {
                if (item == null || !item.isInShipRoom || item.isHeld || item.isPocketed || item.playerHeldBy != null) continue;
                Item kind = item.itemProperties;
                if (kind == null || (kind != GJDogDollPlugin.DogItem && kind != WoodPlankSystem.PlankItem && kind != GJCardboard.CardboardItem)) continue;
                if (item.mainObjectRenderer == null || item.mainObjectRenderer.enabled) continue;
                item.EnableItemMeshes(true);
                NetworkObject net = item.GetComponent<NetworkObject>();
                if (net != null && Reshown.Add(net.NetworkObjectId))
                    GJDogDollPlugin.Instance?.DogLogger.LogInfo("[GJ VANILLA44] Re-shown hidden ship item " + kind.itemName + " NGO=" + net.NetworkObjectId);
            }
        }

        internal static void ResetSession()
        {
            Reshown.Clear();
            nextScan = 0f;
        }
    }
}
