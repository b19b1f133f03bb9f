using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace VeltaTec
{
    internal static class Patches
    {
        // Gameplay inputs that must not fire while the trade overlay is up, by the game's own
        // _performed handler names.
        private static readonly string[] BlockedInputs =
        {
            "OpenMenu_performed", "ActivateItem_performed", "ScrollMouse_performed", "Interact_performed",
            "Discard_performed", "Jump_performed", "Crouch_performed", "Emote1_performed", "Emote2_performed",
            "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "QEItemInteract_performed",
            "InspectItem_performed", "UseUtilitySlot_performed", "SpeedCheat_performed",
            "SetFreeCamera_performed",
        };

        public static void Install(Harmony h)
        {
            Type showroom = typeof(CyviVik.CompanyShowroomPlugin);

            Patch(h, AccessTools.Method(showroom, "TryMerchantReach"), prefix: nameof(TryMerchantReachPrefix));

            // As postfixes, the shovels are written and read after the game's own ship items,
            // using the same save file.
            Patch(h, AccessTools.Method(typeof(GameNetworkManager), "SaveItemsInShip"), postfix: nameof(SaveItemsPostfix));
            Patch(h, AccessTools.Method(typeof(StartOfRound), "LoadShipGrabbableItems"), postfix: nameof(LoadItemsPostfix));
            Patch(h, AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues)),
                postfix: nameof(ResetPostfix));

            Patch(h, AccessTools.Method(showroom, "TryPlaceHeldShovelOnDesk"), prefix: nameof(DeskPlacePrefix));

            // Handlers missing from PlayerControllerB are logged and skipped by Patch rather than
            // stopping the install.
            foreach (string name in BlockedInputs)
                Patch(h, AccessTools.Method(typeof(PlayerControllerB), name), prefix: nameof(BlockWhileTrading));
        }

        private static void Patch(Harmony h, MethodInfo target, string prefix = null, string postfix = null)
        {
            // Each failure is logged and skipped, so the remaining patches still install.
            if (target == null) { MerchantPlugin.Log.LogWarning("ELNEVEX merchant: patch target missing (" + (prefix ?? postfix) + ")"); return; }
            try
            {
                h.Patch(target,
                    prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix: postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
            }
            catch (Exception e) { MerchantPlugin.Log.LogError("ELNEVEX merchant: patch failed " + target.Name + ": " + e); }
        }

        // Replaces the showroom's merchant reach: opens the trade overlay when the merchant is aimed at.
        // If the overlay is already open, the press is swallowed and it stays open.
        private static bool TryMerchantReachPrefix(object __instance, ref bool __result)
        {
            try
            {
                if (TradeUI.IsOpen) { __result = true; return false; } // overlay up: ignore the E press
                if (!Showroom.MerchantAimed(__instance)) { __result = false; return false; }
                TradeUI.Open();
                __result = true;
            }
            catch (Exception e) { MerchantPlugin.LogOnce("reachprefix", e); __result = false; }
            // Returning false always skips the showroom's own reach code. __result tells the
            // caller whether the press was used.
            return false;
        }

        /// <summary>
        /// A prefix returning false skips the game's handler, which drops the input.
        /// </summary>
        private static bool BlockWhileTrading() { return !InputLock.Blocking; }

        // Blocked while trading and briefly after the held item changed, so the same press that
        // handed over a shovel does not also go through to the desk.
        private static bool DeskPlacePrefix(ref bool __result)
        {
            // Uses unscaled time, so the 0.6 s window still runs when time is scaled. A change at
            // 10.0 s blocks presses until 10.6 s.
            if (InputLock.Blocking || Time.unscaledTime - Store.LastHeldChange < 0.6f) { __result = false; return false; }
            return true;
        }

        private static void SaveItemsPostfix() { try { Store.HostSaveShovels(); } catch (Exception e) { MerchantPlugin.LogOnce("savepost", e); } }
        private static void LoadItemsPostfix() { try { Store.HostLoadShovels(); } catch (Exception e) { MerchantPlugin.LogOnce("loadpost", e); } }

        private static void ResetPostfix()
        {
            try
            {
                // Clients leave the wallet and the save file untouched.
                if (!Net.IsHost) return;
                Store.HostResetWallet();
                string save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
                // Skipped when there is no current save file name. The key is deleted only when
                // present.
                if (!string.IsNullOrEmpty(save) && ES3.KeyExists("VeltaTecShovels", save)) ES3.DeleteKey("VeltaTecShovels", save);
            }
            catch (Exception e) { MerchantPlugin.LogOnce("resetpost", e); }
        }
    }
}
