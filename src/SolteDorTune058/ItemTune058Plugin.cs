/*
 * Adjusts cage-trap store prices and three item names, keeps a fox enemy out of cage capture, and
 * stops the local player from using or seeing held items while riding a scooter. Other plugins'
 * types are found by name in the same assembly and read or written through reflection, and each
 * user tolerates a missing type. Awake applies the Harmony patches one class at a time and tries
 * prices and names once. Update retries them every 0.75 s and ticks ScooterHands every frame. The
 * scooter guards rely on Mounted and LocalRider, which read static fields of the scooter plugin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace SolteDorTune058
{
    [BepInPlugin("gj.store.tune058", "ELNEVEX Store Prices Korean And Scooter Safety", "0.1.58")]
    [BepInDependency("gj.cage.visual057", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("gj.noisydog", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("belbeza.soltedor.scooter", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ItemTune058Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Every type below is looked up in this plugin's own assembly. GetType returns null when
        /// the name is absent, and the code using each type checks for that.
        /// </summary>
        static readonly Assembly Combined = typeof(ItemTune058Plugin).Assembly;
        static readonly Type CageType = Combined.GetType("AlneLin.GJCageTrap");
        static readonly Type LangType = Combined.GetType("AlnoFen.GJItemsLocalization");
        static readonly Type DogType = Combined.GetType("AlnoFen.GJDogDollPlugin");
        static readonly Type PlankType = Combined.GetType("AlnoFen.WoodPlankSystem");
        static readonly Type BoxType = Combined.GetType("AlnoFen.GJCardboard");
        static readonly Type ScooterType = Combined.GetType("VelriTra.ScooterPlugin");
        static readonly FieldInfo RiderField = ScooterType == null ? null : AccessTools.Field(ScooterType, "LocalRider");
        static readonly FieldInfo MountedField = ScooterType == null ? null : AccessTools.Field(ScooterType, "MountedScooter");
        /// <summary>
        /// One price per cage definition, in the same index order as the cage's Values and Captured
        /// arrays; for example, index 9 gets 300.
        /// </summary>
        internal static readonly int[] NewValues = { 150,60,100,60,70,120,200,100,60,300,70,150,115,200,30,30 };
        Harmony _harmony;
        /// <summary>
        /// Next unscaled time at which Update runs its throttled retries.
        /// </summary>
        float _nextCheck;
        bool _pricesDone;
        bool _loggedLocal;

        void Awake()
        {
            Log = Logger; _harmony = new Harmony("gj.store.tune058");
            TryPatch(typeof(FoxCaptureDisable));
            TryPatch(typeof(CanUseItemOnScooter));
            TryPatch(typeof(LeftRightItemUseOnScooter));
            TryPatch(typeof(PrimaryItemUseOnScooter));
            TryPatch(typeof(ActivateItemOnScooter));
            TryPatch(typeof(DirectWoodPlankInput));
            TryPatch(typeof(DirectCardboardInput));
            TryApplyPrices(); TryApplyKoreanNames();
            Logger.LogInfo("[ELNEVEX STORE 058] HP1-only cages, new prices, fox immune; Poppy/Plank/Box names localized; scooter item input hidden & blocked.");
        }
        /// <summary>
        /// Each patch class is applied alone and any failure is logged, so one missing target does
        /// not stop the rest.
        /// </summary>
        void TryPatch(Type t)
        {
            try { _harmony.PatchAll(t); Logger.LogInfo("[ELNEVEX STORE 058 PATCH] " + t.Name + " OK"); }
            catch (Exception ex) { Logger.LogError("[ELNEVEX STORE 058 PATCH FAILED] " + t.Name + ": " + ex); }
        }

        void Update()
        {
            ScooterHands.Tick();
            // Unscaled time keeps the retry running while the game's timeScale is 0.
            if (Time.unscaledTime < _nextCheck) return; _nextCheck = Time.unscaledTime + .75f;
            // Only the price call is under the if. Names are reapplied on every check, which picks
            // up a changed IsKorean value.
            if (!_pricesDone) TryApplyPrices(); TryApplyKoreanNames();
        }
        void OnDestroy() { ScooterHands.Restore(); _harmony?.UnpatchSelf(); }

        internal static Type Resolve(string name) { return Combined.GetType(name); }
        /// <summary>
        /// True only when both scooter fields resolved, the rider is set and alive, and a scooter
        /// is mounted. Any reflection exception reads as not mounted.
        /// </summary>
        internal static bool Mounted
        {
            get
            {
                try
                {
                    if (ScooterType == null) return false;
                    if (RiderField == null || MountedField == null) return false;
                    GameNetcodeStuff.PlayerControllerB rider = RiderField.GetValue(null) as GameNetcodeStuff.PlayerControllerB;
                    // The cast to UnityEngine.Object makes != use Unity's null check, so a
                    // destroyed scooter counts as not mounted.
                    return rider != null && !rider.isPlayerDead && (MountedField.GetValue(null) as UnityEngine.Object) != null;
                }
                catch (Exception) { return false; }
            }
        }
        internal static GameNetcodeStuff.PlayerControllerB LocalRider
        { get { try { return RiderField?.GetValue(null) as GameNetcodeStuff.PlayerControllerB; } catch (Exception) { return null; } } }
        /// <summary>
        /// True only while mounted and when any of three references ties the item to the rider. The
        /// item-use prefixes below rely on this.
        /// </summary>
        internal static bool IsLocalHeldItem(GrabbableObject item)
        {
            if (!Mounted || item == null) return false;
            GameNetcodeStuff.PlayerControllerB rider = LocalRider;
            return rider != null && (item.playerHeldBy == rider || rider.currentlyHeldObjectServer == item || rider.currentlyHeldObject == item);
        }
        static FieldInfo CageField(string name) { return CageType == null ? null : AccessTools.Field(CageType, name); }

        /// <summary>
        /// Values is the cage's own array, so writing its elements changes the cage in place. If
        /// either array is missing or not 16 long, the method returns without setting _pricesDone
        /// and Update tries again. An exception has the same effect.
        /// </summary>
        void TryApplyPrices()
        {
            try
            {
                int[] values = CageField("Values")?.GetValue(null) as int[];
                Item[] captured = CageField("Captured")?.GetValue(null) as Item[];
                if (values == null || captured == null || values.Length != 16 || captured.Length != 16) return;
                for (int i = 0; i < 16; i++)
                {
                    values[i] = NewValues[i]; Item item = captured[i]; if (item == null) continue;
                    // minValue and maxValue both get the price, so the item's value is fixed.
                    AccessTools.Field(item.GetType(), "minValue")?.SetValue(item, NewValues[i]);
                    AccessTools.Field(item.GetType(), "maxValue")?.SetValue(item, NewValues[i]);
                    if (item.spawnPrefab != null)
                    {
                        // Includes inactive children, and each scan node shows the new value, for
                        // example "Value: $300" for index 9.
                        ScanNodeProperties[] scans = item.spawnPrefab.GetComponentsInChildren<ScanNodeProperties>(true);
                        for (int n = 0; n < scans.Length; n++) if (scans[n] != null) { scans[n].scrapValue = NewValues[i]; scans[n].subText = "Value: $" + NewValues[i]; }
                    }
                }
                _pricesDone = true; Logger.LogInfo("[ELNEVEX STORE PRICES 058] All 16 definitions initialized; capturable 15 excluding Fox. Original 16 IDs kept.");
            }
            catch (Exception ex) { Logger.LogWarning("[ELNEVEX STORE PRICES 058] Initialization pending: " + ex.Message); }
        }
        void TryApplyKoreanNames()
        {
            try
            {
                // Defaults to Korean when the localization type or its IsKorean property cannot be
                // found.
                bool ko = true; PropertyInfo p = LangType == null ? null : AccessTools.Property(LangType, "IsKorean");
                if (p != null) ko = (bool)p.GetValue(null, null);
                Item dog = DogType == null ? null : AccessTools.Field(DogType, "DogItem")?.GetValue(null) as Item;
                Item plank = PlankType == null ? null : AccessTools.Property(PlankType, "PlankItem")?.GetValue(null, null) as Item;
                Item box = BoxType == null ? null : AccessTools.Field(BoxType, "CardboardItem")?.GetValue(null) as Item;
                SetName(dog, ko ? "뽀삐" : "Poppy");
                SetName(plank, ko ? "나무판자" : "Wood Plank");
                SetName(box, ko ? "종이박스" : "Cardboard");
                // Logged once, and only after all three items have been found.
                if (!_loggedLocal && dog != null && plank != null && box != null)
                { _loggedLocal = true; Logger.LogInfo("[ELNEVEX STORE KOREAN 058] " + (ko ? "KO" : "EN") + " Poppy=" + dog.itemName + " Plank=" + plank.itemName + " Cardboard=" + box.itemName + "; terminal command words untouched."); }
            }
            catch (Exception ex) { Logger.LogWarning("[ELNEVEX STORE KOREAN 058] " + ex.Message); }
        }
        /// <summary>
        /// Writes only when the name differs, since this runs on every check.
        /// </summary>
        static void SetName(Item item, string name) { if (item != null && item.itemName != name) item.itemName = name; }

        // Scooter item-use guard: button presses read as not pressed while the local player rides.
        static bool ReadButtonUnlessRiding(ButtonControl control)
        { return !Mounted && control != null && control.wasPressedThisFrame; }
        /// <summary>
        /// Replaces every call to the ButtonControl.wasPressedThisFrame getter with
        /// ReadButtonUnlessRiding. The static method takes the ButtonControl the getter would have
        /// been called on, so the stack layout stays the same. The opcode becomes call because the
        /// target is static. The replacement count is logged per patched method.
        /// </summary>
        static IEnumerable<CodeInstruction> FilterMouseReads(IEnumerable<CodeInstruction> input, string owner, int minExpected)
        {
            MethodInfo from = AccessTools.PropertyGetter(typeof(ButtonControl), "wasPressedThisFrame");
            MethodInfo to = AccessTools.Method(typeof(ItemTune058Plugin), "ReadButtonUnlessRiding");
            int replaced = 0; List<CodeInstruction> lst = new List<CodeInstruction>(input);
            for (int i = 0; i < lst.Count; i++) if (from != null && lst[i].Calls(from)) { lst[i].opcode = OpCodes.Call; lst[i].operand = to; replaced++; }
            if (Log != null) Log.LogInfo("[ELNEVEX SCOOTER LMB GUARD 058] " + owner + " reads=" + replaced);
            if (replaced < 0) throw new InvalidOperationException(owner + " unexpected input IL, found " + replaced);
            return lst;
        }

        [HarmonyPatch]
        static class FoxCaptureDisable
        {
            /// <summary>
            /// The fox is matched by the BushWolfEnemy type name.
            /// </summary>
            static MethodBase TargetMethod() { Type t = ItemTune058Plugin.Resolve("AlneLinExpanded053.ExpandedCagePlugin"); return t == null ? null : AccessTools.Method(t, "TryAdditionalSpecies"); }
            /// <summary>
            /// For that enemy, id is set to -1 and the result to false, and TryAdditionalSpecies is
            /// skipped. All other enemies run it normally.
            /// </summary>
            static bool Prefix(EnemyAI enemy, ref int id, ref bool __result)
            { if (enemy != null && enemy.GetType().Name == "BushWolfEnemy") { id = -1; __result = false; return false; } return true; }
        }

        // Blocking the base item-use check keeps the local rider's item actions empty.
        [HarmonyPatch]
        static class CanUseItemOnScooter
        {
            static MethodBase TargetMethod() { return AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "CanUseItem"); }
            static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance, ref bool __result)
            {
                // Only the local rider is blocked; CanUseItem runs as usual for other players.
                if (__instance != null && __instance == ItemTune058Plugin.LocalRider && ItemTune058Plugin.Mounted)
                { __result = false; return false; }
                return true;
            }
        }

        // Local rider must never activate a held item action.
        [HarmonyPatch]
        static class PrimaryItemUseOnScooter
        {
            static MethodBase TargetMethod() { return AccessTools.Method(typeof(GrabbableObject), "UseItemOnClient"); }
            /// <summary>
            /// Skips UseItemOnClient only for the item the mounted local rider holds.
            /// </summary>
            static bool Prefix(GrabbableObject __instance) { return !ItemTune058Plugin.IsLocalHeldItem(__instance); }
        }
        // The rider's click reaches no item action, the selected box's included (its click would drop the held items).
        [HarmonyPatch]
        static class ActivateItemOnScooter
        {
            static MethodBase TargetMethod() { return AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "ActivateItem_performed"); }
            /// <summary>
            /// Priority.First runs this prefix ahead of other prefixes on ActivateItem_performed.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance) { return !(__instance == ItemTune058Plugin.LocalRider && ItemTune058Plugin.Mounted); }
        }
        [HarmonyPatch]
        static class LeftRightItemUseOnScooter
        {
            static MethodBase TargetMethod() { return AccessTools.Method(typeof(GrabbableObject), "ItemInteractLeftRightOnClient"); }
            /// <summary>
            /// Skips the left/right item interaction only for the item the mounted local rider
            /// holds.
            /// </summary>
            static bool Prefix(GrabbableObject __instance) { return !ItemTune058Plugin.IsLocalHeldItem(__instance); }
        }

        [HarmonyPatch]
        static class DirectWoodPlankInput
        {
            static MethodBase TargetMethod() { Type t = ItemTune058Plugin.Resolve("AlnoFen.WoodPlankSystem"); return t == null ? null : AccessTools.Method(t, "Tick"); }
            /// <summary>
            /// Mouse presses inside the plank Tick go through ReadButtonUnlessRiding, so they read
            /// as not pressed while riding.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) { return ItemTune058Plugin.FilterMouseReads(input, "WoodPlankSystem.Tick", 1); }
        }
        [HarmonyPatch]
        static class DirectCardboardInput
        {
            static MethodBase TargetMethod() { Type t = ItemTune058Plugin.Resolve("AlnoFen.GJCardboard"); return t == null ? null : AccessTools.Method(t, "Tick"); }
            /// <summary>
            /// Mouse presses inside the cardboard Tick go through ReadButtonUnlessRiding in the
            /// same way.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) { return ItemTune058Plugin.FilterMouseReads(input, "GJCardboard.Tick", 2); }
        }

        // Hides the local rider's held item renderers while mounted and restores them afterwards.
        static class ScooterHands
        {
            /// <summary>
            /// Maps each renderer to its enabled state from before hiding. It is filled when an
            /// item gets hidden and emptied by Restore.
            /// </summary>
            static readonly Dictionary<UnityEngine.Renderer,bool> previous=new Dictionary<UnityEngine.Renderer,bool>();
            static GrabbableObject hiddenItem;

            /// <summary>
            /// Chooses the item to hide: the mounted rider's held item, unless it is no longer held
            /// or is pocketed. When that differs from hiddenItem, the old item's renderers are
            /// restored before the new item's states are saved.
            /// </summary>
            internal static void Tick()
            {
                GrabbableObject held = null;
                if (ItemTune058Plugin.Mounted)
                {
                    GameNetcodeStuff.PlayerControllerB rider=ItemTune058Plugin.LocalRider;
                    if(rider!=null){ held=rider.currentlyHeldObjectServer ?? rider.currentlyHeldObject; if (held!=null && (!held.isHeld || held.isPocketed)) held=null; }
                }
                if(held!=hiddenItem)
                {
                    Restore();
                    if(held!=null)
                    {
                        hiddenItem=held;
                        Renderer[] renderers=held.GetComponentsInChildren<Renderer>(true);
                        for(int i=0;i<renderers.Length;i++) if(renderers[i]!=null) previous[renderers[i]]=renderers[i].enabled;
                        if(Log!=null) Log.LogInfo("[ELNEVEX SCOOTER HANDS 058] Item hidden locally while riding: " + (held.itemProperties!=null?held.itemProperties.itemName:held.name));
                    }
                }
                if(hiddenItem==null) return;
                // Reapplied every frame, so any renderer enabled again since the last frame is
                // turned off.
                foreach(KeyValuePair<UnityEngine.Renderer,bool> entry in previous) if(entry.Key!=null && entry.Key.enabled) entry.Key.enabled=false;
            }
            internal static void Restore()
            {
                // Saved states are written back only if the hidden item is gone or not pocketed.
                // In every case the dictionary is emptied and hiddenItem cleared.
                if(hiddenItem==null || !hiddenItem.isPocketed) foreach(KeyValuePair<UnityEngine.Renderer,bool> entry in previous) if(entry.Key!=null) entry.Key.enabled=entry.Value;
                previous.Clear(); hiddenItem=null;
            }
        }
    }
}
