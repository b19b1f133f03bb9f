/*
 * Adds three behaviours on top of other plugins in the same assembly, all reached through
 * reflection. A Harmony prefix blocks the local player's vanilla discard while a dedicated
 * cardboard box is selected. Two prefixes on a scooter pose class replace arm, hand and shoulder
 * entries in its mount pose with rotations recorded while the player stood empty-handed, and write
 * the remembered rotations back when the view is restored. Update samples those neutral rotations
 * every 0.5 s while not riding and checks every 2 s whether a showroom lacks its merchant.
 * LateUpdate hides renderers of held items and the box during a ride, and OnDestroy undoes
 * visuals, patches, merchant and caches.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SolteDorQuality059
{
    [BepInEx.BepInDependency("gj.noisydog", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInDependency("belbeza.soltedor.scooter", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInDependency("gj.store.tune058", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInPlugin("gj.store.quality059", "ELNEVEX Scooter Box and Merchant Restore 059", "0.1.59")]
    [UnityEngine.DefaultExecutionOrder(31900)]
    public sealed class QualityPlugin : BepInEx.BaseUnityPlugin
    {
        internal static QualityPlugin Instance;
        static readonly System.Reflection.Assembly Combined = typeof(QualityPlugin).Assembly;
        /// <summary>
        /// Looked up by name in this plugin's own assembly. If it is absent, Rider is always null
        /// and Riding always false.
        /// </summary>
        internal static readonly Type ScooterType = Combined.GetType("VelriTra.ScooterPlugin");
        static readonly System.Reflection.FieldInfo RiderField = ScooterType == null ? null : AccessTools.Field(ScooterType, "LocalRider");
        static readonly System.Reflection.FieldInfo ScooterField = ScooterType == null ? null : AccessTools.Field(ScooterType, "MountedScooter");
        /// <summary>
        /// Reads a static field; yields null if the field is missing or holds something other than
        /// a player.
        /// </summary>
        internal static PlayerControllerB Rider { get { return RiderField?.GetValue(null) as PlayerControllerB; } }
        /// <summary>
        /// Riding requires a live local rider and a non-null mounted scooter. The Unity Object cast
        /// makes a destroyed scooter count as null.
        /// </summary>
        internal static bool Riding { get { return Rider != null && !Rider.isPlayerDead && ScooterField != null && (ScooterField.GetValue(null) as UnityEngine.Object) != null; } }
        HarmonyLib.Harmony harmony;
        float nextRigCapture;
        float nextMerchantCheck;
        float nextFailureMessage;

        void Awake()
        {
            Instance = this;
            harmony = new HarmonyLib.Harmony("gj.store.quality059");
            // Each patch class is applied separately so one failed target does not stop the
            // others.
            TryPatch(typeof(OnlyDropDedicatedCardboard));
            TryPatch(typeof(RebaseStandingScooterPose));
            TryPatch(typeof(RestoreOriginalMountPose));
            Logger.LogInfo("[ELNEVEX STORE 059] Box G shortcut isolated; neutral arm/hand scooter baseline and late item visual hiding ready.");
        }

        void TryPatch(Type t)
        {
            try { harmony.PatchAll(t); Logger.LogInfo("[ELNEVEX STORE 059 PATCH] " + t.Name + " OK"); }
            catch (Exception exception) { Logger.LogError("[ELNEVEX STORE 059 PATCH FAILED] " + t.Name + ": " + exception); }
        }

        void Update()
        {
            // Rest poses are sampled only while not riding, so a mounted pose is never recorded as
            // neutral.
            if (!Riding && Time.unscaledTime >= nextRigCapture)
            {
                nextRigCapture = Time.unscaledTime + 0.5f;
                CaptureNeutralRig();
            }
            if (Time.unscaledTime >= nextMerchantCheck)
            {
                nextMerchantCheck = Time.unscaledTime + 2f;
                TickMerchant();
            }
        }
        /// <summary>
        /// Runs in LateUpdate, after every Update of the frame, so the hiding is reapplied each
        /// frame.
        /// </summary>
        void LateUpdate() { LateScooterVisuals.Tick(); }

        void OnDestroy()
        {
            LateScooterVisuals.Restore();
            harmony?.UnpatchSelf();
            CleanupMerchant();
            // These static caches outlive the instance, so they are emptied here.
            NeutralRotations.Clear();
            BeforeMount.Clear();
        }

        [HarmonyPatch]
        static class OnlyDropDedicatedCardboard
        {
            static System.Reflection.MethodBase TargetMethod()
            { return AccessTools.Method(typeof(PlayerControllerB), "Discard_performed"); }

            /// <summary>
            /// Returning false skips the original Discard_performed. Only the local player with the
            /// box selected is blocked; everyone else passes through.
            /// </summary>
            static bool Prefix(PlayerControllerB __instance)
            {
                if (__instance == null || !CardboardSelected(__instance)) return true;
                // Box remains a shortcut only. ~ must never become the normal drop path.
                if (__instance != GameNetworkManager.Instance?.localPlayerController) return true;
                Instance?.Logger.LogInfo("[ELNEVEX BOX G 059] Skipped vanilla discard because ~ dedicated box is selected");
                return false;
            }
        }

        [HarmonyPatch]
        static class RebaseStandingScooterPose
        {
            static System.Reflection.MethodBase TargetMethod()
            { return AccessTools.Method(Combined.GetType("VelriTra.ScooterPose"), "ApplyStance"); }

            /// <summary>
            /// Before ApplyStance runs, overwrites the arm entries of the pose's private _mountPose
            /// with recorded neutral rotations. Each bone's current localRotation is remembered per
            /// pose instance in BeforeMount so RestoreView can put it back.
            /// </summary>
            static void Prefix(MonoBehaviour __instance, Dictionary<string, Transform> rig)
            {
                if (__instance == null || !Riding || rig == null || MountPoseField == null) return;
                // Only the pose on the local rider's object is changed.
                if (__instance.GetComponent<PlayerControllerB>() != Rider) return;
                Dictionary<Transform, Quaternion> mountPose = MountPoseField.GetValue(__instance) as Dictionary<Transform, Quaternion>;
                if (mountPose == null) return;
                int id = __instance.GetInstanceID();
                Dictionary<Transform, Quaternion> saved;
                if (!BeforeMount.TryGetValue(id, out saved))
                {
                    saved = new Dictionary<Transform, Quaternion>();
                    BeforeMount[id] = saved;
                }
                foreach (KeyValuePair<string, Transform> bone in rig)
                {
                    Transform t = bone.Value;
                    Quaternion neutral;
                    // Bones with no captured neutral rotation keep whatever the pose already
                    // holds.
                    if (t == null || !IsArmBone(bone.Key) || !NeutralRotations.TryGetValue(t, out neutral)) continue;
                    // Only the first value per bone is kept, so repeated ApplyStance calls do not
                    // replace it with an overridden one.
                    if (!saved.ContainsKey(t)) saved[t] = t.localRotation;
                    mountPose[t] = neutral;
                }
            }
        }

        [HarmonyPatch]
        static class RestoreOriginalMountPose
        {
            static System.Reflection.MethodBase TargetMethod()
            { return AccessTools.Method(Combined.GetType("VelriTra.ScooterPose"), "RestoreView"); }

            /// <summary>
            /// Before RestoreView runs, writes the remembered rotations back into _mountPose and
            /// forgets the instance. Nothing happens if ApplyStance saved nothing for it.
            /// </summary>
            static void Prefix(MonoBehaviour __instance)
            {
                if (__instance == null || MountPoseField == null) return;
                int id = __instance.GetInstanceID();
                Dictionary<Transform, Quaternion> saved;
                if (!BeforeMount.TryGetValue(id, out saved)) return;
                Dictionary<Transform, Quaternion> mountPose = MountPoseField.GetValue(__instance) as Dictionary<Transform, Quaternion>;
                if (mountPose != null)
                {
                    foreach (KeyValuePair<Transform, Quaternion> entry in saved)
                        if (entry.Key != null) mountPose[entry.Key] = entry.Value;
                }
                // Removing the entry lets the next ApplyStance start a fresh record.
                BeforeMount.Remove(id);
            }
        }

        static readonly Type CardboardType = Combined.GetType("AlnoFen.GJCardboard");
        static readonly System.Reflection.MethodInfo BoxSelected = CardboardType == null ? null : AccessTools.Method(CardboardType, "IsBoxSelected");
        /// <summary>
        /// Calls the static IsBoxSelected(player) on the cardboard type. A missing method or any
        /// exception counts as not selected.
        /// </summary>
        static bool CardboardSelected(PlayerControllerB p)
        {
            if (p == null || BoxSelected == null) return false;
            try { return (bool)BoxSelected.Invoke(null, new object[] { p }); } catch (Exception) { return false; }
        }

        /// <summary>
        /// Keyed by Transform. The first captured rotation per bone is kept until OnDestroy clears
        /// it.
        /// </summary>
        static readonly Dictionary<Transform, Quaternion> NeutralRotations = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Pose instance ID, then bone, then the localRotation saved before the first override.
        /// </summary>
        static readonly Dictionary<int, Dictionary<Transform, Quaternion>> BeforeMount =
            new Dictionary<int, Dictionary<Transform, Quaternion>>();
        static readonly System.Reflection.FieldInfo MountPoseField = AccessTools.Field(
            Combined.GetType("VelriTra.ScooterPose"), "_mountPose");

        /// <summary>
        /// Case-insensitive prefix test: "Hand.L" matches, "forearm.L" does not.
        /// </summary>
        static bool IsArmBone(string name)
        {
            return name.StartsWith("arm.", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("hand.", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("shoulder.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Samples only while the local player is alive, standing, empty-handed and without the
        /// box, so the recorded arm rotations are a plain standing pose.
        /// </summary>
        void CaptureNeutralRig()
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead || player.isCrouching || player.isHoldingObject ||
                player.currentlyHeldObjectServer != null || CardboardSelected(player)) return;
            int captured = 0;
            Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform t = transforms[i];
                // Already-recorded bones are skipped, so each bone is captured once; inactive
                // children are included.
                if (t == null || !IsArmBone(t.name) || NeutralRotations.ContainsKey(t)) continue;
                NeutralRotations[t] = t.localRotation;
                captured++;
            }
            if (captured > 0)
                Logger.LogInfo("[ELNEVEX SCOOTER POSE 059] Recorded " + captured.ToString() +
                    " neutral standing bones (empty-handed, not crouched).");
        }

        static readonly Type MerchantType = Combined.GetType("CyviVik.Cloak20Merchant");
        static readonly Type NativeType = Combined.GetType("CyviVik.VanillaCompanyContainer");
        static readonly Type RuntimeType = Combined.GetType("CyviVik.RuntimeMeshes");
        static readonly Type RoomType = Combined.GetType("CyviVik.GJContainerRoom");
        static readonly Type FaceType = Combined.GetType("CyviVik.VeltaTecCustomerFacing");

        /// <summary>
        /// Reads an instance field by name on the object's runtime type; a null object or missing
        /// field gives null.
        /// </summary>
        static object ReadField(object obj, string name)
        { if (obj == null) return null; var f = AccessTools.Field(obj.GetType(), name); return f == null ? null : f.GetValue(obj); }
        /// <summary>
        /// Every 2 s: when the company showroom stands without its merchant, a CLOAK_20 merchant is
        /// put back behind the desk, facing customers; once the showroom is gone it is cleaned up.
        /// </summary>
        void TickMerchant()
        {
            // Without the merchant, runtime mesh or facing types, nothing can be built.
            if (MerchantType == null || RuntimeType == null || FaceType == null) return;
            try
            {
                BepInEx.PluginInfo info;
                // The showroom plugin is found by GUID in BepInEx's loaded plugin table. A missing
                // plugin gives a null object and therefore no showroom.
                object showroomPlugin = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("ELNEVEX.CompanyShowroom", out info) ? info.Instance : null;
                GameObject showroom = ReadField(showroomPlugin, "_showroom") as GameObject;
                // With no showroom, any merchant created earlier is removed.
                if (showroom == null) { CleanupMerchant(); return; }
                // A customer-facing component anywhere under the showroom, inactive objects
                // included, means a merchant already exists, so nothing is created.
                if (showroom.GetComponentInChildren(FaceType, true) != null) return;
                object anchor = ReadField(showroomPlugin, "_nativeAnchor");
                float width = (float)ReadField(anchor, "Width"), depth = (float)ReadField(anchor, "Depth");
                string assets = (string)AccessTools.Property(RuntimeType, "DirectoryPath").GetValue(null);
                // Offset is (3.1, 0.05, depth*0.5 - 1.5); a depth of 10 gives z 3.5. The assets
                // directory comes from the runtime mesh type's static DirectoryPath.
                merchantRoot = (GameObject)AccessTools.Method(MerchantType, "Create").Invoke(null, new object[] {
                    showroom.transform, new Vector3(3.1f, .05f, depth * .5f - 1.5f), Quaternion.identity, 1f, assets, 8f, 2f, 10f, 24f, true });
                // Attaches the facing component to the new root and configures it with the
                // showroom transform, width and depth.
                AccessTools.Method(FaceType, "Configure").Invoke(merchantRoot.AddComponent(FaceType), new object[] { showroom.transform, width, depth });
                // The collider is 0.9 by 2.033 by 0.7, centred at half its height so its base sits
                // at the root's origin.
                BoxCollider body = merchantRoot.AddComponent<BoxCollider>();
                body.center = new Vector3(0f, 1.0165f, 0f);
                body.size = new Vector3(.9f, 2.033f, .7f);
                Logger.LogInfo("[ELNEVEX MERCHANT 059] Showroom merchant was missing; restored behind the desk.");
            }
            catch (Exception e)
            {
                // Failures are logged at most once every 30 s, since the check repeats every 2 s.
                if (Time.unscaledTime < nextFailureMessage) return;
                nextFailureMessage = Time.unscaledTime + 30f;
                Logger.LogWarning("[ELNEVEX MERCHANT 059] Merchant restore failed: " + e.GetBaseException().Message);
            }
        }

        GameObject merchantRoot;
        bool carvedWall;
        void CleanupMerchant()
        {
            // Unity destroys the object later in the frame, but the reference is cleared at once.
            if (merchantRoot != null) UnityEngine.Object.Destroy(merchantRoot);
            merchantRoot = null;
            if (carvedWall && NativeType != null)
            {
                try { AccessTools.Method(NativeType, "Restore")?.Invoke(null, null); }
                catch (Exception e) { Logger.LogWarning("[ELNEVEX MERCHANT 059] Restore native container: " + e.Message); }
            }
            carvedWall = false;
        }

        static class LateScooterVisuals
        {
            /// <summary>
            /// Maps each renderer to its forceRenderingOff value before it was hidden, so it can be
            /// put back.
            /// </summary>
            static readonly Dictionary<Renderer, bool> OriginalForce = new Dictionary<Renderer, bool>();
            /// <summary>
            /// Rebuilt every tick with the renderers that must be hidden this frame.
            /// </summary>
            static readonly HashSet<Renderer> Required = new HashSet<Renderer>();
            /// <summary>
            /// Scratch list so entries are not removed from OriginalForce while enumerating it.
            /// </summary>
            static readonly List<Renderer> NoLongerRequired = new List<Renderer>();
            /// <summary>
            /// These caches avoid calling GetComponentsInChildren every frame; each refreshes only
            /// when the held object, slot item or box object changes.
            /// </summary>
            static GrabbableObject cachedHeld;
            static GrabbableObject cachedSlot;
            static GameObject cachedBox;
            static Renderer[] heldRenderers = Array.Empty<Renderer>();
            static Renderer[] slotRenderers = Array.Empty<Renderer>();
            static Renderer[] boxRenderers = Array.Empty<Renderer>();
            static float nextBoxLookup;

            /// <summary>
            /// Puts every tracked renderer back to its saved flag and empties all caches, so later
            /// lookups start fresh.
            /// </summary>
            internal static void Restore()
            {
                foreach (KeyValuePair<Renderer, bool> entry in OriginalForce)
                    if (entry.Key != null) entry.Key.forceRenderingOff = entry.Value;
                OriginalForce.Clear(); Required.Clear(); NoLongerRequired.Clear();
                cachedSlot = null; cachedHeld = null;
                heldRenderers = slotRenderers = boxRenderers = Array.Empty<Renderer>();
                cachedBox = null; nextBoxLookup = 0f;
            }

            static void Add(Renderer r) { if (r != null) Required.Add(r); }
            static void AddAll(Renderer[] list)
            {
                for (int i = 0; i < list.Length; i++) Add(list[i]);
            }

            /// <summary>
            /// While riding, hides the renderers of the held item, the current slot item and, when
            /// the box is selected, the player's box object. Renderers that stop being required get
            /// their saved flag back.
            /// </summary>
            internal static void Tick()
            {
                if (!Riding)
                {
                    // Restores only when something is tracked, so a non-riding frame with nothing
                    // hidden does no work.
                    if (OriginalForce.Count > 0 || cachedHeld != null || cachedBox != null) Restore();
                    return;
                }
                PlayerControllerB player = Rider;
                if (player == null) return;
                GrabbableObject held = player.currentlyHeldObjectServer ?? player.currentlyHeldObject;
                GrabbableObject slot = null;
                // Guards against a slot index outside the ItemSlots array.
                if (player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length)
                    slot = player.ItemSlots[player.currentItemSlot];

                if (held != cachedHeld)
                {
                    cachedHeld = held;
                    heldRenderers = held == null ? Array.Empty<Renderer>() : held.GetComponentsInChildren<Renderer>(true);
                }
                if (slot != cachedSlot)
                {
                    cachedSlot = slot;
                    slotRenderers = slot == null ? Array.Empty<Renderer>() : slot.GetComponentsInChildren<Renderer>(true);
                }

                Required.Clear();
                AddAll(heldRenderers);
                AddAll(slotRenderers);

                if (CardboardSelected(player))
                {
                    // GameObject.Find scans the scene, so once a box is cached it runs at most
                    // once per second; while none is found it is searched every frame.
                    if (cachedBox == null || Time.unscaledTime >= nextBoxLookup)
                    {
                        nextBoxLookup = Time.unscaledTime + 1f;
                        // The box object's name ends with the player's client ID.
                        GameObject box = GameObject.Find("GJ_3P_RealCompanySupplyBox_" + player.actualClientId);
                        if (box != cachedBox)
                        {
                            cachedBox = box;
                            boxRenderers = box == null ? Array.Empty<Renderer>() : box.GetComponentsInChildren<Renderer>(true);
                        }
                    }
                    AddAll(boxRenderers);
                }

                NoLongerRequired.Clear();
                foreach (KeyValuePair<Renderer, bool> entry in OriginalForce)
                {
                    // Destroyed renderers compare equal to null and are dropped without being
                    // touched.
                    if (entry.Key == null || !Required.Contains(entry.Key))
                    {
                        if (entry.Key != null) entry.Key.forceRenderingOff = entry.Value;
                        NoLongerRequired.Add(entry.Key);
                    }
                }
                for (int i = 0; i < NoLongerRequired.Count; i++) OriginalForce.Remove(NoLongerRequired[i]);
                foreach (Renderer r in Required)
                {
                    // The original flag is stored only the first time, so the forced true is never
                    // saved as the original.
                    if (!OriginalForce.ContainsKey(r)) OriginalForce[r] = r.forceRenderingOff;
                    r.forceRenderingOff = true;
                }
            }
        }
    }
}
