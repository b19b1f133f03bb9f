/*
 * Registers a rideable scooter as a shop item and runs mounting, dismounting and parking between a
 * host and its clients. Awake builds the network prefab and shop entry and installs Harmony
 * prefixes. Update polls the E key, raycasts for the scooter the local player is aiming at and
 * sends mount or dismount requests. The host decides each request, keeps RiderByItem as the rider
 * table, and sends rider, colour and parking state as named messages; peers store these in
 * dictionaries and apply them to scooters in AllScooters. Clients also ask for a full snapshot
 * every few seconds, so late joiners and missed messages catch up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelriTra
{
    /// <summary>
    /// Static fields hold all scooter state, so Harmony prefixes, the named-message handlers and
    /// ScooterItem code can reach it without holding a plugin reference.
    /// </summary>
    [BepInPlugin("belbeza.soltedor.scooter", "SolteDor - Electric Scooter", "0.1.40")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ScooterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, before anything that may call back into the plugin.
        /// </summary>
        internal static ScooterPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> VerboseLogging;
        /// <summary>
        /// Read only in BuildItem, where it sets both creditsWorth and the terminal price, so a
        /// change applies after a restart.
        /// </summary>
        internal static ConfigEntry<int> Price;
        /// <summary>
        /// Read every frame while riding and clamped to 5..40 wherever it is applied, except the
        /// first assignment in ApplyState, which the next Update clamps.
        /// </summary>
        internal static ConfigEntry<float> Speed;
        /// <summary>
        /// Used only through Scale, which clamps it to the range given in its description.
        /// </summary>
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<string> DisplayLanguage;
        /// <summary>
        /// Decided once in Awake; every Localized call after that returns the same language for the
        /// whole session.
        /// </summary>
        internal static bool Korean;
        internal static Item Definition;
        internal static GameObject Prefab;
        /// <summary>
        /// Set together with LocalRider in ApplyState and cleared together in ReleaseLocal, so the
        /// two are either both null or both set.
        /// </summary>
        internal static ScooterItem MountedScooter;
        internal static PlayerControllerB LocalRider;
        /// <summary>
        /// Movement speed captured at mount time; ReleaseLocal writes it back, and falls back to
        /// 4.6 if it is 0.1 or less.
        /// </summary>
        internal static float PreviousSpeed;
        /// <summary>
        /// Sprint meter captured at mount time; while riding and on release the meter is only ever
        /// raised to this floor, never lowered.
        /// </summary>
        internal static float PreviousSprintMeter;
        /// <summary>
        /// Unscaled time of the last accepted E action. Mount and dismount share it, so one press
        /// cannot do both within 0.2 s.
        /// </summary>
        internal static float LastKey;
        /// <summary>
        /// The NetworkManager whose message handlers are registered. It is null whenever no manager
        /// is listening, which blocks every send and handler.
        /// </summary>
        internal static NetworkManager BoundManager;
        /// <summary>
        /// Last time this client asked the host for a snapshot; Update compares it against a 1 s or
        /// 4 s interval.
        /// </summary>
        internal static float LastResyncTime;
        /// <summary>
        /// Set when E sends a dismount and cleared by Update on the first frame E is no longer
        /// held.
        /// </summary>
        internal static bool BlockLadderUntilEReleased;
        /// <summary>
        /// Host-side record of the colour rolled for each scooter, keyed by NetworkObjectId: 0 or
        /// 1.
        /// </summary>
        internal static readonly Dictionary<ulong, byte> VariantByItem = new Dictionary<ulong, byte>();
        /// <summary>
        /// Client-side cache of colours received from the host. It lets a scooter whose colour
        /// message arrived before its spawn pick up the colour in OnScooterSpawn.
        /// </summary>
        internal static readonly Dictionary<ulong, byte> ReceivedVariants = new Dictionary<ulong, byte>();
        /// <summary>
        /// Last parked position per scooter: hull-local when ParkedInShip is true for the same id,
        /// world space otherwise. ParkedInShip and DeployedYaw are kept parallel to it.
        /// </summary>
        internal static readonly Dictionary<ulong, Vector3> DeployedPositions = new Dictionary<ulong, Vector3>();
        internal static readonly Dictionary<ulong, bool> ParkedInShip = new Dictionary<ulong, bool>();
        internal static readonly Dictionary<ulong, float> DeployedYaw = new Dictionary<ulong, float>();
        /// <summary>
        /// Authoritative only on the host: scooter id to the client riding it. ProcessServerRequest
        /// lets a client appear in it at most once.
        /// </summary>
        internal static readonly Dictionary<ulong, ulong> RiderByItem = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Last rider state seen for each scooter on this peer, with ulong.MaxValue meaning free.
        /// It is replayed when a scooter spawns after its state message.
        /// </summary>
        internal static readonly Dictionary<ulong, ulong> ReceivedRiderStates = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Host only: the rider's position, refreshed each ServerTick while the ride is still
        /// allowed. It is where ParkAfterRide puts a scooter whose rider ended up inside the
        /// facility.
        /// </summary>
        internal static readonly Dictionary<ulong, Vector3> LastLegalRidePosition = new Dictionary<ulong, Vector3>();
        /// <summary>
        /// Every loop over this set checks for null and IsSpawned, because entries may be destroyed
        /// or not yet spawned.
        /// </summary>
        internal static readonly HashSet<ScooterItem> AllScooters = new HashSet<ScooterItem>();
        /// <summary>
        /// Throttles the aim diagnostic in Update to one log every 3 s.
        /// </summary>
        private static float LastAimDiagnostic;
        /// <summary>
        /// EnsureShortTerminalAlias runs at most every 2 s. AliasedTerminal remembers the terminal
        /// it finished, so a new terminal object is processed again.
        /// </summary>
        private static float NextTerminalAliasAttempt;
        private static Terminal AliasedTerminal;
        /// <summary>
        /// Message names must match on every peer. A peer using different strings neither receives
        /// nor answers the others' messages.
        /// </summary>
        internal const string RequestName = "soltedor.scooter.v2.request";
        internal const string StateName = "soltedor.scooter.v1.state";
        internal const string SnapshotName = "soltedor.scooter.v1.snapshot";
        internal const string VariantName = "soltedor.scooter.v2.color";
        internal const string DeployName = "soltedor.scooter.v4.shipyaw";
        /// <summary>
        /// Until this time, clients request snapshots every 1 s instead of every 4 s.
        /// BindNetIfPossible sets it 12 s ahead.
        /// </summary>
        private static float FastSnapshotUntil;
        /// <summary>
        /// The Harmony instance whose id UnpatchSelf uses in OnDestroy. It is also passed to
        /// ScooterRideGuards and GJCardboardDropRepair.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The null checks let this run before Awake has bound the config or the logger.
        /// </summary>
        internal static void DebugLog(string message)
        {
            if (VerboseLogging != null && VerboseLogging.Value && Log != null) Log.LogInfo(message);
        }

        /// <summary>
        /// Example: a stored 3.0 becomes 2.4, a stored 0.5 becomes 1.0, and the default 1.65 passes
        /// through. The prefab is built once, but later distance checks read Scale each time.
        /// </summary>
        internal static float Scale { get { return Mathf.Clamp(Size.Value, 1f, 2.4f); } }

        /// <summary>
        /// Both strings are always built; only the choice depends on Korean.
        /// </summary>
        internal static string Localized(string korean, string english) { return Korean ? korean : english; }

        // An explicit preference wins. Auto chooses Korean on a Korean OS language or when
        // LCKorean is installed.
        private static bool SelectKoreanLanguage(string pref)
        {
            // The match ignores case, so "korean" or "ENGLISH" also count; Auto and any other
            // value fall through to detection.
            if (string.Equals(pref, "Korean", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(pref, "English", StringComparison.OrdinalIgnoreCase)) return false;
            // Either the Unity system language or the current UI culture's two-letter code is
            // enough.
            if (Application.systemLanguage == SystemLanguage.Korean ||
                string.Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ko", StringComparison.OrdinalIgnoreCase))
                return true;
            // Any failure while enumerating loaded plugins is swallowed, and detection then
            // returns false.
            try
            {
                foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    // A null key or missing metadata is treated as an empty string, so the
                    // substring search never throws on it.
                    string id = p.Key ?? string.Empty;
                    string name = p.Value != null && p.Value.Metadata != null ? p.Value.Metadata.Name : string.Empty;
                    if (id.IndexOf("lckorean", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("lckorean", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the transform used as the ship's frame, cached per StartOfRound instance. It
        /// reads a field named elevatorTransform through reflection and falls back to the transform
        /// of shipInnerRoomBounds.
        /// </summary>
        internal static Transform ShipFrame()
        {
            StartOfRound round = StartOfRound.Instance;
            // Dropping both caches when no round exists stops a later round from being matched
            // against stale references.
            if (round == null) { _shipRoundCache = null; _shipFrameCache = null; return null; }
            // Unity's overloaded null check treats a destroyed transform as null, so a destroyed
            // cached frame causes a fresh lookup here.
            if (_shipRoundCache == round && _shipFrameCache != null) return _shipFrameCache;
            _shipRoundCache = round;
            _shipFrameCache = null;
            try
            {
                // Public and non-public instance fields are both searched, so the lookup works
                // with either visibility.
                var field = typeof(StartOfRound).GetField(
                    "elevatorTransform",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) _shipFrameCache = field.GetValue(round) as Transform;
                // Used only when the reflected field is missing or does not hold a Transform.
                if (_shipFrameCache == null && round.shipInnerRoomBounds != null)
                    _shipFrameCache = round.shipInnerRoomBounds.transform;
            }
            catch (Exception error)
            {
                // On failure the cache stays null, and the next call with the same round tries
                // again.
                Log.LogWarning("[ELNEVEX SCOOTER SHIP] Hull reference unavailable: " + error.Message);
            }
            return _shipFrameCache;
        }
        // Reference to the StartOfRound this cached it against; see ShipFrame() above.
        private static Transform _shipFrameCache;
        private static StartOfRound _shipRoundCache;

        // ----- Lifecycle -----

        void Awake()
        {
            // Instance and Log are set before any Config.Bind, so DebugLog and other helpers can
            // log from here on.
            Instance = this;
            Log = Logger;
            VerboseLogging = Config.Bind("Diagnostics", "VerboseLogging", false, "Print informational scooter debug logs. Errors and warnings are always reported.");
            Price = Config.Bind("Scooter", "Price", 100, "Terminal purchase price (default: 100 credits). Host value is authoritative.");
            // Only a stored value of exactly 250 is rewritten and saved; any other price is kept.
            if (Price.Value == 250) { Price.Value = 100; Config.Save(); DebugLog("[ELNEVEX SCOOTER] Migrated previous default price from 250 to 100 credits."); }
            Speed = Config.Bind("Scooter", "Speed", 11.96f, "Scooter movementSpeed while mounted. Default 11.96 (~1.3x a standard 9.2 Shift sprint); tune to match your gameplay mods.");
            // Compared within 0.001 rather than with ==, because the value went through float
            // parsing from the config file.
            if (Mathf.Abs(Speed.Value - 18.4f) < 0.001f) { Speed.Value = 11.96f; Config.Save(); DebugLog("[ELNEVEX SCOOTER SPEED] Migrated old 18.4 default to 11.96 (~1.3x Shift sprint)."); }
            Size = Config.Bind("Scooter", "Scale", 1.65f, "Visual scooter scale relative to 105 (default 1.65x). Range: 1.0 - 2.4. Restart the game after changing it. Multiplies interaction bounds too; all players should use the same value.");
            DisplayLanguage = Config.Bind("Scooter", "DisplayLanguage", "Auto", "Auto / Korean / English. Auto selects Korean on a Korean-language PC or if LCKorean is installed. Restart to apply.");
            // The pose editor receives the same ConfigFile. Update and OnGUI tick and draw it
            // later.
            ScooterPoseEditor.Initialize(Config);
            // Must run before BuildItem, because the scan text, item name, terminal text and hover
            // tips are fixed when the prefab is built.
            Korean = SelectKoreanLanguage(DisplayLanguage.Value);
            // A throw anywhere inside leaves every later step undone. For example, a missing icon
            // file stops both shop registration and all patches; the error is logged once.
            try
            {
                // Builds and registers the prefab first, since the patches only matter once a
                // scooter can exist.
                BuildItem();
                _harmony = new Harmony("belbeza.soltedor.scooter.patch");
                InstallScooterPatches(_harmony);
                ScooterRideGuards.Install(_harmony);
                GJCardboardDropRepair.Install(_harmony);
                DebugLog("[ELNEVEX SCOOTER] Shop item registered: " + Definition.itemName + "; scale=" + Scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "x; language=" + (Korean ? "Korean" : "English") + "; server-messaged Blue/Pink color; full-body E-to-ride triggers; E-to-dismount at facility doors; no pickup interaction; multiplayer handlers initialized.");
            }
            catch (Exception e) { Logger.LogError("[ELNEVEX SCOOTER] Initialization failed: " + e); }
        }

        /// <summary>
        /// Looks up each target and prefix by name and throws MissingMethodException if either is
        /// missing, so the failure reaches Awake's catch. The grab patch is applied before the
        /// Update lookup, so a missing Update target leaves the grab patch in place.
        /// </summary>
        private static void InstallScooterPatches(Harmony harmony)
        {
            var beginGrab = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
            var preventGrab = AccessTools.Method(typeof(PreventScooterGrabPatch), "BeforeGrab");
            if (beginGrab == null || preventGrab == null)
                throw new MissingMethodException("Scooter BeginGrabObject patch target/prefix missing");
            // The prefix returns bool, so returning false skips the game's BeginGrabObject
            // entirely.
            harmony.Patch(beginGrab, prefix: new HarmonyMethod(preventGrab));

            var playerUpdate = AccessTools.Method(typeof(PlayerControllerB), "Update");
            var fastUpdate = AccessTools.Method(typeof(FastRidePatch), "BeforeUpdate");
            if (playerUpdate == null || fastUpdate == null)
                throw new MissingMethodException("Scooter PlayerControllerB.Update patch target/prefix missing");
            harmony.Patch(playerUpdate, prefix: new HarmonyMethod(fastUpdate));
        }

        private static class PreventScooterGrabPatch
        {
            /// <summary>
            /// Blocks grabbing only for the local player while it is riding. Other players' grabs
            /// and all grabs when not mounted run normally.
            /// </summary>
            static bool BeforeGrab(PlayerControllerB __instance)
            {
                if (__instance == ScooterPlugin.GetLocalPlayer() && ScooterPlugin.LocalRider != null) return false;
                return true;
            }
        }

        // Runs before GameNetcodeStuff.PlayerControllerB.Update(): holds the mounted speed, turns
        // sprinting off and keeps stamina from dropping below its value at mount time.
        private static class FastRidePatch
        {
            /// <summary>
            /// Runs for every player's Update but acts only on the local rider. It applies the same
            /// clamp and stamina floor as Update, so the values hold before the game's movement
            /// code reads them.
            /// </summary>
            static void BeforeUpdate(PlayerControllerB __instance)
            {
                if (__instance != null && __instance == LocalRider && MountedScooter != null)
                {
                    __instance.movementSpeed = Mathf.Clamp(Speed.Value, 5f, 40f);
                    __instance.isSprinting = false;
                    __instance.sprintMeter = Mathf.Max(__instance.sprintMeter, PreviousSprintMeter);
                }
            }
        }

        /// <summary>
        /// Releases the local ride before removing handlers, so speed and stamina are restored even
        /// if unregistering fails.
        /// </summary>
        void OnDestroy()
        {
            ReleaseLocal();
            if (BoundManager != null && BoundManager.CustomMessagingManager != null)
            {
                // Each unregister has its own try, so one failing name does not keep the rest
                // registered.
                try { BoundManager.CustomMessagingManager.UnregisterNamedMessageHandler(RequestName); } catch { }
                try { BoundManager.CustomMessagingManager.UnregisterNamedMessageHandler(StateName); } catch { }
                try { BoundManager.CustomMessagingManager.UnregisterNamedMessageHandler(SnapshotName); } catch { }
                try { BoundManager.CustomMessagingManager.UnregisterNamedMessageHandler(VariantName); } catch { }
                try { BoundManager.CustomMessagingManager.UnregisterNamedMessageHandler(DeployName); } catch { }
            }
            // Called before unpatching, matching the Install calls in Awake.
            GJCardboardDropRepair.Unbind();
            // Removes every patch made under this Harmony id, including those ScooterRideGuards
            // and GJCardboardDropRepair installed with the same instance.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
        /// <summary>
        /// Assembles the network prefab: trigger body, kinematic rigidbody, looping audio,
        /// ScooterItem and ScooterTracker, scaled mesh and scan node. It then creates the Item and
        /// its terminal page, registers the shop item, and adds three ride triggers. The icon must
        /// be loaded before AddRideInteraction, which copies it into each hover icon.
        /// </summary>
        void BuildItem()
        {
            Prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("GJ_BlueElectricScooter");
            if (Prefab != null)
            {
                // DontDestroyWithOwner is set through reflection, so the write is skipped quietly
                // if the field is absent. When set, the scooter stays spawned after the owning
                // client leaves.
                var no = Prefab.GetComponent<Unity.Netcode.NetworkObject>();
                if (no != null)
                {
                    var f = AccessTools.Field(no.GetType(), "DontDestroyWithOwner");
                    if (f != null) f.SetValue(no, true);
                }
            }
            // Throwing here sends the failure to Awake's catch, before any component is added to a
            // null object.
            if (Prefab == null) throw new Exception("NetworkPrefabs.CreateNetworkPrefab returned null.");
            // Body collider
            var box = Prefab.AddComponent<BoxCollider>();
            // Scaled in place. At the default 1.65 the box centre is (0, 0.33, 0) and its size
            // about (0.94, 0.59, 2.18).
            box.center = new Vector3(0f, 0.2f, 0f) * Scale;
            box.size = new Vector3(0.57f, 0.36f, 1.32f) * Scale;
            // A trigger, so the body never blocks players physically.
            box.isTrigger = true;
            var rb = Prefab.AddComponent<Rigidbody>();
            rb.mass = 25f;
            // Kinematic with gravity off, so the scooter moves only when code sets its transform.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.None;
            var sfx = Prefab.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 1f;
            sfx.loop = true;
            // Starts silent, with spatial blend 1 so the sound is fully 3D once raised. A failed
            // clip load is only logged and leaves the source without a clip.
            sfx.volume = 0f;
            sfx.minDistance = 2f;
            sfx.maxDistance = 25f;
            sfx.rolloffMode = AudioRolloffMode.Logarithmic;
            try { sfx.clip = ScooterAudioLoader.LoadRideLoop(); } catch (Exception e) { Log.LogError("[ELNEVEX SCOOTER] Ride audio load failed: " + e); }
            var item = Prefab.AddComponent<ScooterItem>();
            Prefab.AddComponent<ScooterTracker>();
            // With grabbing disabled, the vanilla pickup path never takes the scooter; riding goes
            // through the child interaction triggers instead.
            item.grabbable = false;
            item.grabbableToEnemies = false;
            Prefab.tag = "Untagged";
            // Layer 2 is Unity's built-in Ignore Raycast layer, so the root body stays out of
            // default raycasts. The ~4 mask in FindParkingFloor also leaves it out.
            Prefab.layer = 2;
            var mesh = new GameObject("ScooterMesh");
            mesh.transform.SetParent(Prefab.transform, false);
            // Only the mesh child is scaled. The root stays at scale 1, which is why every
            // collider size and offset is multiplied by Scale separately.
            mesh.transform.localScale = Vector3.one * Scale;
            ScooterMeshLoader.LoadVisuals(mesh.transform);
            // GetComponentInChildren with true also finds renderers on inactive children; it takes
            // the first one found.
            item.mainObjectRenderer = mesh.GetComponentInChildren<MeshRenderer>(true);
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(Prefab.transform, false);
            scan.transform.localPosition = new Vector3(0f, 0.6f, 0f) * Scale;
            // If the ScanNode layer is missing, the node stays on its default layer.
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0) scan.layer = scanLayer;
            var scanCollider = scan.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = new Vector3(0.65f, 1.2f, 1.45f) * Scale;
            var scanNode = scan.AddComponent<ScanNodeProperties>();
            scanNode.headerText = Localized("전동킥보드", "Electric Scooter");
            scanNode.subText = Localized("GJItems · 100크레딧", "GJItems · 100 credits");
            scanNode.nodeType = 2; scanNode.minRange = 1; scanNode.maxRange = 13; scanNode.creatureScanID = -1;
            Definition = ScriptableObject.CreateInstance<Item>();
            Definition.name = "GJ_BlueElectricScooter_Item";
            Definition.itemName = Localized("전동킥보드", "Scooter");
            Definition.spawnPrefab = Prefab;
            Definition.twoHanded = false; Definition.twoHandedAnimation = false;
            Definition.itemSpawnsOnGround = true;
            Definition.canBeGrabbedBeforeGameStart = false;
            Definition.weight = 1.5249101f;
            Definition.isConductiveMetal = true;
            // Zero minimum and maximum value, so the scooter carries no scrap value.
            Definition.minValue = 0; Definition.maxValue = 0;
            Definition.creditsWorth = Price.Value;
            Definition.restingRotation = Vector3.zero; Definition.verticalOffset = 0f;
            Definition.allowDroppingAheadOfPlayer = false;
            // LoadIcon throws if the file is missing or cannot be decoded, which aborts the rest
            // of BuildItem.
            Definition.itemIcon = LoadIcon();
            item.itemProperties = Definition;
            var info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "GJ_Scooter_Info";
            info.displayText = Localized(
                "전동킥보드\n파란색 / 핑크색 랜덤 배송 (각 50%).\n가격: 100크레딧 / 무게: 25kg.\n함선 안/야외에서 킥보드 어디든 바라보고 E키: 탑승하기.\n탑승 중 E키: 내리기.\n시설 입구의 E키는 정상 작동하며 탑승 중 누르면 자동 하차.\n줍거나 벨트에 장비할 수 없음.\nShift 달리기의 약 1.3배 속도 · 스태미나 소모 없음 · 주행음.\n\n",
                "Electric Scooter\nRandom Blue / Pink variant (50% each).\nPrice: 100 credits / Mass: 25 kg.\nLook at any part of the scooter and press E to ride (ship or outdoors).\nPress E to dismount; holding E at a facility door still works.\nCannot be carried or equipped to a belt.\nAbout 1.3x sprint speed · No stamina cost · Motor sound.\n\n");
            info.clearPreviousText = true;
            // The price given here and creditsWorth above both come from the same config value.
            Items.RegisterShopItem(Definition, null, null, info, Price.Value);
            // Deck, steering pole and handlebar boxes, given in unscaled local units;
            // AddRideInteraction multiplies both centre and size by Scale.
            AddRideInteraction("Deck", new Vector3(0f, 0.21f, -0.02f), new Vector3(0.76f, 0.42f, 1.65f));
            AddRideInteraction("SteeringPole", new Vector3(0f, 0.66f, 0.58f), new Vector3(0.28f, 1.02f, 0.33f));
            AddRideInteraction("Handlebar", new Vector3(0f, 1.075f, 0.589f), new Vector3(0.78f, 0.29f, 0.36f));
        }

        /// <summary>
        /// Adds one child trigger per scooter part, tagged InteractTrigger on the
        /// InteractableObject layer, so the game's hover UI treats it as interactable. Because
        /// interactable is false and onInteract is an empty event, the game's own interact does
        /// nothing here. Mounting goes through the E check in Update and GetScooterAtHandle.
        /// </summary>
        private void AddRideInteraction(string part, Vector3 center, Vector3 dimensions)
        {
            var part_object = new GameObject("ScooterRideInteraction_" + part);
            part_object.transform.SetParent(Prefab.transform, false);
            part_object.transform.localPosition = center * Scale;
            part_object.tag = "InteractTrigger";
            int interactable_layer = LayerMask.NameToLayer("InteractableObject");
            // When the layer is missing, a warning is logged but the trigger is still built on the
            // default layer.
            if (interactable_layer < 0) Log.LogWarning("[ELNEVEX SCOOTER INTERACT] InteractableObject layer missing; native hover UI may not work.");
            else part_object.layer = interactable_layer;
            var part_collider = part_object.AddComponent<BoxCollider>();
            part_collider.size = dimensions * Scale;
            part_collider.isTrigger = true;
            var trigger = part_object.AddComponent<InteractTrigger>();
            trigger.hoverTip = Localized("탑승하기 : [E]", "Ride scooter : [E]");
            trigger.disabledHoverTip = string.Empty;
            trigger.holdInteraction = false;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.interactable = false;
            trigger.hoverIcon = Definition.itemIcon;
            trigger.onInteract = new InteractEvent();
            part_object.AddComponent<ScooterHandleInteract>();
        }

        /// <summary>
        /// Adds a short terminal keyword that buys the same item as the scooter's keyword. It
        /// clones that keyword, duplicates every compatible-noun entry pointing at it so the clone
        /// points at the alias, and appends the alias to allKeywords.
        /// </summary>
        private static void EnsureShortTerminalAlias()
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Returns at once for a terminal already handled, so the 2 s polling costs only a
            // FindObjectOfType.
            if (terminal == null || terminal == AliasedTerminal || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null)
                return;
            try
            {
                var keywords = terminal.terminalNodes.allKeywords;
                TerminalKeyword original = null;
                foreach (var k in keywords)
                {
                    if (k == null || string.IsNullOrEmpty(k.word)) continue;
                    // If the alias word already exists on this terminal, it is marked done without
                    // adding a second copy.
                    if (string.Equals(k.word, "전동", StringComparison.OrdinalIgnoreCase)) { AliasedTerminal = terminal; return; }
                    // If both the Korean and English scooter words exist, the last one in the
                    // array becomes the source.
                    if (string.Equals(k.word, "전동킥보드", StringComparison.OrdinalIgnoreCase) || string.Equals(k.word, "scooter", StringComparison.OrdinalIgnoreCase)) original = k;
                }
                // No source keyword yet means the shop entry is not there; AliasedTerminal stays
                // unset, so the next attempt 2 s later retries.
                if (original == null) return;
                var alias = UnityEngine.Object.Instantiate(original);
                alias.name = "GJ_Scooter_KoreanShortKeyword";
                alias.word = "전동";
                int linksAdded = 0;
                // Compatible nouns are read through reflection and handled as a plain Array, so
                // the code never names their element type.
                var compatibleNounsField = typeof(TerminalKeyword).GetField("compatibleNouns", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (compatibleNounsField != null)
                {
                    foreach (var keyword in keywords)
                    {
                        if (keyword == null) continue;
                        var compatibleNouns = compatibleNounsField.GetValue(keyword) as Array;
                        if (compatibleNouns == null || compatibleNouns.Length == 0) continue;
                        var nounType = compatibleNouns.GetType().GetElementType();
                        if (nounType == null) continue;
                        var nounField = nounType.GetField("noun", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (nounField == null) continue;
                        var additions = new List<object>();
                        foreach (var compatibleNoun in compatibleNouns)
                        {
                            // Only entries whose noun is the source keyword are duplicated; all
                            // others are left as they are.
                            if (compatibleNoun == null || nounField.GetValue(compatibleNoun) != original) continue;
                            // A shallow MemberwiseClone keeps every other field of the entry; only
                            // the noun is then pointed at the alias.
                            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (clone == null) continue;
                            var cloned = clone.Invoke(compatibleNoun, null);
                            nounField.SetValue(cloned, alias);
                            additions.Add(cloned);
                        }
                        if (additions.Count > 0)
                        {
                            // Arrays cannot grow in place. For example, 3 existing entries plus 1
                            // addition give a new array of 4, with the clone stored at index 3.
                            var grown = Array.CreateInstance(nounType, compatibleNouns.Length + additions.Count);
                            Array.Copy(compatibleNouns, grown, compatibleNouns.Length);
                            for (int index = 0; index < additions.Count; index++) grown.SetValue(additions[index], compatibleNouns.Length + index);
                            compatibleNounsField.SetValue(keyword, grown);
                            linksAdded += additions.Count;
                        }
                    }
                }
                // allKeywords is replaced by a copy one element longer, with the alias last.
                var withAlias = new TerminalKeyword[keywords.Length + 1];
                Array.Copy(keywords, withAlias, keywords.Length);
                withAlias[keywords.Length] = alias;
                terminal.terminalNodes.allKeywords = withAlias;
                AliasedTerminal = terminal;
                DebugLog("[ELNEVEX SCOOTER TERMINAL] Alias '전동' registered -> '" + original.word + "'; purchase noun links=" + linksAdded);
            }
            catch (Exception error) { Log.LogWarning("[ELNEVEX SCOOTER TERMINAL] Could not register '전동' alias: " + error.Message); }
        }

        /// <summary>
        /// Reads GJ_ScooterIcon.png from an Assets folder next to the plugin DLL. The 2x2 texture
        /// is resized by LoadImage to the file's size, and the sprite pivot is the centre.
        /// </summary>
        static Sprite LoadIcon()
        {
            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(dir, "Assets", "GJ_ScooterIcon.png");
            if (!File.Exists(path)) throw new FileNotFoundException("Scooter icon", path);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) throw new Exception("Cannot decode scooter icon");
            tex.name = "GJ_Scooter_Icon";
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // ---------------- Direct mount / dismount ----------------

        void Update()
        {
            // Bound first, so a request sent later in this frame has a registered manager.
            BindNetIfPossible();
            GJCardboardDropRepair.EnsureNetwork();
            GJCardboardDropRepair.Poll();
            // Uses unscaled time, so pausing or time scaling does not stop the retry.
            if (Time.unscaledTime >= NextTerminalAliasAttempt) { NextTerminalAliasAttempt = Time.unscaledTime + 2f; EnsureShortTerminalAlias(); }
            var player = GetLocalPlayer();
            // Called even with a null player, before the early return below.
            ScooterPoseEditor.Tick(player);
            // Without a local player, such as in menus, the ride is dropped locally without
            // messaging the host.
            if (player == null)
            {
                _showRidePrompt = false;
                if (LocalRider != null) ReleaseLocal();
                return;
            }
            // The prompt check raycasts, so it runs every 0.12 s instead of every frame.
            if (Time.unscaledTime >= _nextPromptCheck)
            {
                _nextPromptCheck = Time.unscaledTime + 0.12f;
                _showRidePrompt = LocalRider == null && GetScooterAtHandle(player) != null;
            }

            // End the ride when the rider or the scooter can no longer continue it.
            if (LocalRider != null && (player != LocalRider || player.isPlayerDead || !CanRideHere(player) || MountedScooter == null || !MountedScooter.IsSpawned))
            { RequestDismount(); ReleaseLocal(); }

            // E is ignored while the pose editor is editing, so editing keys never mount or
            // dismount.
            bool e = !ScooterPoseEditor.IsEditing && EPressed();
            if (!EHeld()) BlockLadderUntilEReleased = false;

            // Dismount only sends a request. LocalRider stays set until the host's state arrives
            // and ApplyState releases it.
            if (e && LocalRider != null && Time.unscaledTime > LastKey + 0.2f)
            {
                LastKey = Time.unscaledTime;
                BlockLadderUntilEReleased = true;
                RequestDismount();
            }
            // Mount needs no ride in progress, the shared 0.2 s debounce and a player not busy
            // with chat, terminal or an animation.
            if (e && LocalRider == null && Time.unscaledTime > LastKey + 0.2f && !IsBusy(player))
            {
                ScooterItem nearby = GetScooterAtHandle(player);
                if (nearby != null) { DebugLog("[ELNEVEX SCOOTER] E scooter body aim confirmed for item " + nearby.NetworkObjectId); TryMountFromHandle(player, nearby); }
                else if (Time.unscaledTime > LastAimDiagnostic + 3f)
                {
                    // Logs only the first spawned scooter within 4 × Scale (6.6 m at 1.65) and
                    // then stops the loop; LastAimDiagnostic throttles the log to every 3 s.
                    foreach (var s in AllScooters)
                    {
                        if (s != null && s.IsSpawned && Vector3.Distance(player.transform.position, s.transform.position) < 4f * Scale)
                        {
                            LastAimDiagnostic = Time.unscaledTime;
                            Camera camera = player.gameplayCamera != null ? player.gameplayCamera : Camera.main;
                            // The aim reference point is 0.6 up and 0.25 forward in the scooter's
                            // local space, scaled.
                            Vector3 center = s.transform.TransformPoint(new Vector3(0f, 0.6f, 0.25f) * Scale);
                            float miss = -1f, forward = -1f;
                            if (camera != null)
                            {
                                Vector3 toCenter = center - camera.transform.position;
                                // The camera forward is a unit vector, so the cross-product length
                                // is the point's perpendicular distance from the view ray. The dot
                                // product is its distance along the ray, negative when the point
                                // is behind the camera.
                                miss = Vector3.Cross(camera.transform.forward, toCenter).magnitude;
                                forward = Vector3.Dot(camera.transform.forward, toCenter);
                            }
                            DebugLog("[ELNEVEX SCOOTER] E near scooter but unable to mount: rideAreaAllowed=" + CanRideHere(player)
                                + " inShipBounds=" + IsInsideShip(player.transform.position)
                                + " insideFactory=" + player.isInsideFactory
                                + " shipRoom=" + BoolField(player, "isInHangarShipRoom") + " elevator=" + BoolField(player, "isInElevator")
                                + " busy=" + IsBusy(player) + " mounted=" + (LocalRider != null)
                                + " scooterSpawned=" + s.IsSpawned + " rider=" + s.RiderId
                                + " distance=" + Vector3.Distance(player.transform.position, s.transform.position).ToString("0.00")
                                + " aimMiss=" + miss.ToString("0.00") + " aimForward=" + forward.ToString("0.00"));
                            break;
                        }
                    }
                }
            }
            // Applies the same values as FastRidePatch once more after input handling. The rider
            // is also forced out of crouch each frame.
            if (LocalRider != null)
            {
                player.movementSpeed = Mathf.Clamp(Speed.Value, 5f, 40f);
                player.sprintMeter = Mathf.Max(PreviousSprintMeter, player.sprintMeter);
                player.isSprinting = false;
                if (player.isCrouching) player.Crouch(false);
            }
            // Only the host ends rides whose rider or scooter is gone.
            if (BoundManager != null && BoundManager.IsServer) ServerTick();
            // Every spawned scooter ticks on every peer, whoever rides it.
            foreach (var s in AllScooters)
                if (s != null && s.IsSpawned) s.TickRide();
            // Pure clients only. Because binding back-dates LastResyncTime by 4.1 s, the first
            // snapshot request goes out on the first frame after binding. After that it repeats
            // every 1 s for 12 s, then every 4 s.
            if (BoundManager != null && BoundManager.IsClient && !BoundManager.IsServer && Time.unscaledTime > LastResyncTime + (Time.unscaledTime < FastSnapshotUntil ? 1f : 4f)) { LastResyncTime = Time.unscaledTime; RequestSnapshot(); }
        }

        void LateUpdate()
        {
            GJCardboardDropRepair.FollowShipDropsLate();
        }

        /// <summary>
        /// Repeats the local checks before asking the host. The range is 2.7 × Scale, about 4.46 m
        /// at the default 1.65, and a RiderId of ulong.MaxValue means free. Only the host's answer
        /// actually mounts the player.
        /// </summary>
        internal static void TryMountFromHandle(PlayerControllerB player, ScooterItem scooter)
        {
            if (player == null || player != GetLocalPlayer() || scooter == null || !scooter.IsSpawned || scooter.RiderId != ulong.MaxValue || LocalRider != null || !CanRideHere(player) || IsBusy(player) || Time.unscaledTime <= LastKey + 0.2f || Vector3.Distance(player.transform.position, scooter.transform.position) > 2.7f * Scale) return;
            // The debounce time is taken when the request is sent, not when it is approved.
            LastKey = Time.unscaledTime;
            SendRequest(scooter.NetworkObjectId, true);
        }

        /// <summary>
        /// Refreshed every 0.12 s by Update and read by OnGUI each repaint.
        /// </summary>
        private bool _showRidePrompt;
        private float _nextPromptCheck;
        private GUIStyle _promptStyle;

        /// <summary>
        /// Draws only in the Repaint pass, just right of screen centre near the crosshair. The
        /// style is built once on first use, because GUI.skin is only available inside OnGUI.
        /// </summary>
        void OnGUI()
        {
            ScooterPoseEditor.Draw();
            if (!_showRidePrompt || LocalRider != null || Event.current == null || Event.current.type != EventType.Repaint) return;
            if (_promptStyle == null)
            {
                _promptStyle = new GUIStyle(GUI.skin.label);
                _promptStyle.alignment = TextAnchor.MiddleLeft;
                _promptStyle.fontSize = 16;
                _promptStyle.normal.textColor = new Color(0.95f, 0.95f, 0.85f, 0.95f);
            }
            GUI.Label(new Rect(Screen.width * 0.5f + 22f, Screen.height * 0.5f - 12f, 195f, 25f), Localized("탑승하기 : [E]", "Ride scooter : [E]"), _promptStyle);
        }

        /// <summary>
        /// Prefers the Input System keyboard and uses the legacy Input API when no keyboard is
        /// present. Any exception counts as not held.
        /// </summary>
        private static bool EHeld()
        {
            try { return Keyboard.current != null ? Keyboard.current.eKey.isPressed : Input.GetKey(KeyCode.E); }
            catch { return false; }
        }
        /// <summary>
        /// The Input System is tried first; an exception there falls through to the legacy check
        /// instead of returning false.
        /// </summary>
        private static bool EPressed()
        {
            try { var keyboard = Keyboard.current; if (keyboard != null) return keyboard.eKey.wasPressedThisFrame; }
            catch { }
            try { return Input.GetKeyDown(KeyCode.E); } catch { return false; }
        }
        private static PlayerControllerB GetLocalPlayer()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        }
        /// <summary>
        /// The only restriction is the facility interior, so the ship and outdoors both allow
        /// riding.
        /// </summary>
        internal static bool CanRideHere(PlayerControllerB player) { return player != null && !player.isInsideFactory; }
        private static bool IsBusy(PlayerControllerB p)
        {
            // Fields are read by name through reflection; a missing field counts as not busy.
            return p == null || !p.isPlayerControlled || p.isPlayerDead || BoolField(p, "isTypingChat") || BoolField(p, "inTerminalMenu") || BoolField(p, "inSpecialInteractAnimation");
        }

        /// <summary>
        /// Tries a field, then a property, with the given name. A member of any type other than
        /// bool, a missing member or any exception all give false.
        /// </summary>
        private static bool BoolField(object obj, string fieldName)
        {
            try
            {
                Type type = obj.GetType();
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool)) return (bool)field.GetValue(obj);
                PropertyInfo property = type.GetProperty(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return property != null && property.PropertyType == typeof(bool) && (bool)property.GetValue(obj, null);
            }
            catch { return false; }
        }

        private static ScooterItem GetScooterAtHandle(PlayerControllerB player)
        {
            // Returns the nearest free scooter whose interaction parts the camera ray hits.
            if (player == null || !CanRideHere(player) || IsBusy(player)) return null;
            Camera ray_camera = player.gameplayCamera != null ? player.gameplayCamera : Camera.main;
            if (ray_camera == null) return null;
            Ray ray = new Ray(ray_camera.transform.position, ray_camera.transform.forward);
            ScooterItem hit_scooter = null;
            float hit_distance = float.MaxValue;
            foreach (var candidate in AllScooters)
            {
                // Skips scooters already ridden or held, and those farther than 2.7 × Scale from
                // the player's body.
                if (candidate == null || !candidate.IsSpawned || candidate.RiderId != ulong.MaxValue || candidate.isHeld
                    || Vector3.Distance(player.transform.position, candidate.transform.position) > 2.7f * Scale) continue;
                foreach (var part in candidate.InteractionParts)
                {
                    if (part == null || !part.gameObject.activeInHierarchy) continue;
                    Collider collider = part.GetComponent<Collider>();
                    // Collider.Raycast tests only this one collider and ignores everything else,
                    // so the line-of-sight check is needed. Only hits within 3.6 × Scale that are
                    // nearer than the best hit so far are kept.
                    if (collider == null || !collider.enabled
                        || !collider.Raycast(ray, out RaycastHit hit, 3.6f * Scale)
                        || hit.distance >= hit_distance
                        || IsLineOfSightBlocked(ray.origin, hit.point, player, candidate)) continue;
                    hit_scooter = candidate; hit_distance = hit.distance;
                }
            }
            return hit_scooter;
        }

        private static bool IsLineOfSightBlocked(Vector3 eye, Vector3 target, PlayerControllerB player, ScooterItem scooter)
        {
            // Anything but a player or the scooter itself between the eye and the target blocks the view.
            var to_target = target - eye;
            // Targets closer than 0.05 are treated as visible.
            float distance = to_target.magnitude;
            if (distance < 0.05f) return false;
            // Casts against every layer, ignoring triggers. The cast stops 0.08 short of the
            // target, so the hit surface itself is not reported; it is never shorter than 0.01.
            foreach (var hit in UnityEngine.Physics.RaycastAll(eye, to_target / distance, Mathf.Max(0.01f, distance - 0.08f), ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) continue;
                Transform owner = hit.collider.transform;
                // Hits on the viewer, on the scooter or any of its children, or on any other
                // player are skipped.
                if (owner == player.transform || owner.IsChildOf(player.transform) || owner == scooter.transform || owner.IsChildOf(scooter.transform) || owner.GetComponentInParent<PlayerControllerB>() != null) continue;
                return true;
            }
            return false;
        }

        // ---------------- Multiplayer ----------------

        private void BindNetIfPossible()
        {
            // When no manager is listening, the binding is cleared but the tables are kept; they
            // are cleared on the next bind.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { BoundManager = null; return; }
            if (nm == BoundManager) return;
            // A different manager means a new session, so any ride from the old one is dropped
            // locally first.
            if (BoundManager != null) { ReleaseLocal(); }
            // NetworkObjectIds from an earlier session have no meaning now, so every per-item
            // table is emptied.
            RiderByItem.Clear(); ReceivedRiderStates.Clear();
            VariantByItem.Clear(); ReceivedVariants.Clear(); DeployedPositions.Clear(); ParkedInShip.Clear(); DeployedYaw.Clear(); LastLegalRidePosition.Clear();
            BoundManager = nm;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(StateName, OnState);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(SnapshotName, OnSnapshot);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(VariantName, OnVariant);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(DeployName, OnDeploy);
            // Back-dated past the 4 s interval so the first snapshot request goes out at once.
            LastResyncTime = Time.unscaledTime - 4.1f;
            FastSnapshotUntil = Time.unscaledTime + 12f;
            Log.LogInfo("[ELNEVEX SCOOTER NET 040] Handlers registered; server=" + nm.IsServer);
        }

        private static PlayerControllerB GetPlayerByClient(ulong clientId)
        {
            // Returns the controlled player with this client id, or null when none matches, such
            // as after a disconnect.
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p.actualClientId == clientId && p.isPlayerControlled) return p;
            return null;
        }

        /// <summary>
        /// Flattens the camera's forward onto the ground plane and converts it to degrees. Example:
        /// forward (1, 0, 0) gives Atan2(1, 0) = 90. When looking almost straight up or down, it
        /// uses the body's yaw instead.
        /// </summary>
        private static float LocalViewYaw(PlayerControllerB player)
        {
            if (player == null) return 0f;
            Vector3 forward = player.gameplayCamera != null ? player.gameplayCamera.transform.forward : player.transform.forward;
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (forward.sqrMagnitude <= 0.001f) return player.transform.eulerAngles.y;
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The host handles its own request directly with its LocalClientId. Clients send it
        /// reliably to client id 0, the server.
        /// </summary>
        private static void SendRequest(ulong item, bool mount)
        {
            NetworkManager nm = BoundManager;
            if (nm == null || !nm.IsClient)
            {
                Log.LogWarning("[ELNEVEX SCOOTER NET] Mount request not sent: network handlers not ready.");
                return;
            }
            float viewYaw = LocalViewYaw(GetLocalPlayer());
            if (nm.IsServer)
            {
                ProcessServerRequest(nm.LocalClientId, item, mount, viewYaw);
                return;
            }
            // The payload is id (8), flag (1) and yaw (4), 13 bytes in a 24-byte buffer. OnRequest
            // must read the fields in this order.
            using (var w = new FastBufferWriter(24, Allocator.Temp))
            {
                w.WriteValueSafe(item); w.WriteValueSafe(mount); w.WriteValueSafe(viewYaw);
                nm.CustomMessagingManager.SendNamedMessage(RequestName, 0, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            // Only the server acts on requests; other peers drop them unread.
            if (BoundManager == null || !BoundManager.IsServer)
                return;

            reader.ReadValueSafe(out ulong item);
            reader.ReadValueSafe(out bool mount);
            reader.ReadValueSafe(out float viewYaw);

            ProcessServerRequest(sender, item, mount, viewYaw);
        }

        /// <summary>
        /// On the host, checks and applies a mount or dismount for the sending client and then
        /// broadcasts the result. A rejected request sends nothing, so the requesting client stays
        /// as it was.
        /// </summary>
        private static void ProcessServerRequest(
            ulong sender,
            ulong itemId,
            bool mount,
            float viewYaw)
        {
            var player = GetPlayerByClient(sender);

            if (player == null || player.isPlayerDead)
            {
                Log.LogWarning("[ELNEVEX SCOOTER NET] Request ignored: no living player for client=" + sender);
                return;
            }

            if (!BoundManager.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject netObject))
            {
                Log.LogWarning("[ELNEVEX SCOOTER NET] Request ignored: spawned scooter not found id=" + itemId);
                return;
            }

            var scooter = netObject.GetComponent<ScooterItem>();

            if (scooter == null)
                return;

            if (mount)
            {
                bool areaAllowed = CanRideHere(player);
                float distance = Vector3.Distance(player.transform.position, scooter.transform.position);
                // Uses the host's own view of both positions, so a client's report of distance or
                // area does not count.
                if (!areaAllowed || scooter.isHeld || distance > 2.7f * Scale || RiderByItem.ContainsKey(itemId)) { Log.LogWarning("[ELNEVEX SCOOTER NET] Mount denied: areaAllowed=" + areaAllowed + " held=" + scooter.isHeld + " distance=" + distance.ToString("0.00") + " occupied=" + RiderByItem.ContainsKey(itemId) + " serverPlayer=" + player.transform.position.ToString("F2") + " serverScooter=" + scooter.transform.position.ToString("F2")); return; }

                // A client already riding some scooter is refused a second one without any log.
                foreach (var pair in RiderByItem)
                    if (pair.Value == sender) return;

                RiderByItem[itemId] = sender;
                // Seeds the parking fallback with the mount position, in case the ride ends before
                // a ServerTick refreshes it.
                LastLegalRidePosition[itemId] = player.transform.position;
                DebugLog("[ELNEVEX SCOOTER NET] Mount approved for " + sender + " scooter=" + itemId
                    + " color=" + (scooter.Variant == 1 ? "Pink" : "Blue"));
            }
            else
            {
                ulong riderId;

                // A dismount counts only when it comes from the client currently recorded as the
                // rider.
                if (!RiderByItem.TryGetValue(itemId, out riderId) || riderId != sender)
                    return;

                RiderByItem.Remove(itemId);

                // ParkAfterRide reads LastLegalRidePosition, so that entry is removed only after
                // parking.
                ParkAfterRide(scooter, player, viewYaw);
                LastLegalRidePosition.Remove(itemId);
            }

            // ulong.MaxValue marks the scooter free on every peer.
            BroadcastState(itemId, mount ? sender : ulong.MaxValue);
        }

        /// <summary>
        /// Picks a parking spot, settles it onto floor, decides whether it counts as inside the
        /// ship, cleans the yaw and parks the scooter. It then records the result and sends it to
        /// all peers, so late joiners get the same position from a snapshot.
        /// </summary>
        private static void ParkAfterRide(ScooterItem scooter, PlayerControllerB rider, float desiredYaw)
        {
            if (scooter == null || rider == null || !scooter.IsSpawned) return;
            Vector3 target;
            if (rider.isInsideFactory)
            {
                // Inside the facility, park at the last legal ride position, or where the scooter is.
                target = LastLegalRidePosition.TryGetValue(scooter.NetworkObjectId, out var legal) ? legal : scooter.transform.position;
            }
            else
            {
                target = rider.transform.position;

                // Step slightly back from the rider's facing direction.
                Vector3 backOff = Vector3.ProjectOnPlane(rider.transform.forward, Vector3.up);
                // 0.16 behind the rider along the rider's flattened facing direction.
                if (backOff.sqrMagnitude > 0.001f) target -= backOff.normalized * 0.16f;
            }
            target = FindParkingFloor(target, rider, scooter);
            bool inShip = IsInsideShip(target);

            // Without room bounds, the rider's own ship-room flag decides.
            if (StartOfRound.Instance == null || StartOfRound.Instance.shipInnerRoomBounds == null)
                inShip = BoolField(rider, "isInHangarShipRoom");
            // NaN, infinity and magnitudes above 360000 use the rider's body yaw. Other values
            // wrap into 0..360, for example −30 becomes 330 and 725 becomes 5.
            float yaw = float.IsNaN(desiredYaw) || float.IsInfinity(desiredYaw)
                        || Mathf.Abs(desiredYaw) > 360000f
                ? rider.transform.eulerAngles.y
                : Mathf.Repeat(desiredYaw, 360f);
            scooter.SetParked(target, inShip, yaw);

            // Ship parks are stored and sent in hull-local terms, so every peer places them
            // relative to the ship; other parks stay in world space.
            Vector3 stored = inShip ? scooter.ParkedShipLocalPosition : target;
            float storedYaw = inShip ? scooter.ParkedShipLocalYaw : yaw;
            DeployedPositions[scooter.NetworkObjectId] = stored;
            ParkedInShip[scooter.NetworkObjectId] = inShip;
            DeployedYaw[scooter.NetworkObjectId] = storedYaw;
            SendDeploy(scooter.NetworkObjectId, stored, inShip, storedYaw);
            DebugLog("[ELNEVEX SCOOTER RIDE] Parked item id=" + scooter.NetworkObjectId + " at " + target.ToString("F2") + " inShip=" + inShip);
        }

        /// <summary>
        /// Casts 4.5 down from 1.6 above the spot, so it covers 1.6 above to 2.9 below. Steep
        /// surfaces (normal y below 0.55), the rider, the scooter and anything more than 0.28 above
        /// the spot are skipped. The highest remaining hit wins. Example: hits at desired.y + 2, +
        /// 0.1 and − 1 give a floor at + 0.1, and the result sits 0.035 above it.
        /// </summary>
        private static Vector3 FindParkingFloor(Vector3 desired, PlayerControllerB rider, ScooterItem scooter)
        {
            // Keep the rider's X/Z and only settle the scooter onto a nearby supporting floor.
            RaycastHit[] hits = UnityEngine.Physics.RaycastAll(
                desired + Vector3.up * 1.6f, Vector3.down, 4.5f, ~4, QueryTriggerInteraction.Ignore);
            float floorY = float.NegativeInfinity;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.normal.y < 0.55f) continue;
                Transform owner = hit.collider.transform;
                if (rider != null && (owner == rider.transform || owner.IsChildOf(rider.transform))) continue;
                if (scooter != null && (owner == scooter.transform || owner.IsChildOf(scooter.transform))) continue;
                if (hit.point.y > desired.y + 0.28f) continue;
                if (hit.point.y > floorY) floorY = hit.point.y;
            }
            // With no usable floor, the position is returned unchanged.
            if (floorY <= float.NegativeInfinity) return desired;
            return new Vector3(desired.x, floorY + 0.035f, desired.z);
        }

        private static void BroadcastState(ulong itemId, ulong clientId)
        {
            // Only the server broadcasts. It also applies the state itself, so the host's own ride
            // starts or ends through the same ApplyState path as a client's.
            if (BoundManager == null || !BoundManager.IsServer) return;
            using (var w = new FastBufferWriter(20, Allocator.Temp))
            {
                w.WriteValueSafe(itemId); w.WriteValueSafe(clientId);
                BoundManager.CustomMessagingManager.SendNamedMessageToAll(StateName, w, NetworkDelivery.Reliable);
            }
            ApplyState(itemId, clientId);
        }

        /// <summary>
        /// State from any sender other than the server is ignored.
        /// </summary>
        private static void OnState(ulong sender, FastBufferReader reader)
        {
            if (BoundManager == null || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong item); reader.ReadValueSafe(out ulong rider);
            ApplyState(item, rider);
        }

        /// <summary>
        /// Teleports the rider onto the deck: 0.16 forward and 0.13 up from the mesh, facing its
        /// flattened forward. The camera keeps its pitch, which is taken from asin(−forward.y)
        /// clamped to about ±80°; for example, forward.y = −0.5 gives 30° down.
        /// </summary>
        private static void SnapOwnerToScooter(PlayerControllerB rider, ScooterItem scooter)
        {
            if (rider == null || scooter == null) return;
            Transform mesh = scooter.transform.Find("ScooterMesh");
            if (mesh == null) mesh = scooter.transform;
            Vector3 flatForward = Vector3.ProjectOnPlane(mesh.forward, Vector3.up);
            if (flatForward.sqrMagnitude < 0.001f) flatForward = Vector3.forward;
            flatForward.Normalize();
            Quaternion bodyRotation = Quaternion.LookRotation(flatForward, Vector3.up);
            Vector3 seat = mesh.position + flatForward * 0.16f + Vector3.up * 0.13f;

            bool cameraUnderBody = rider.gameplayCamera != null
                && rider.gameplayCamera.transform.IsChildOf(rider.transform);
            Transform camera = cameraUnderBody ? rider.gameplayCamera.transform : null;
            float pitch = cameraUnderBody
                ? Mathf.Asin(Mathf.Clamp(-camera.forward.y, -0.985f, 0.985f)) * Mathf.Rad2Deg
                : 0f;
            CharacterController controller = rider.thisController;
            bool controller_was_enabled = controller != null && controller.enabled;
            try
            {
                // An enabled CharacterController can overwrite a direct transform write, so it is
                // disabled for the teleport and re-enabled in finally, even if the write throws.
                if (controller_was_enabled) controller.enabled = false;
                rider.transform.SetPositionAndRotation(seat, bodyRotation);
            }
            finally
            {
                if (controller_was_enabled && controller != null) controller.enabled = true;
            }
            if (cameraUnderBody) camera.rotation = Quaternion.Euler(pitch, bodyRotation.eulerAngles.y, 0f);
            DebugLog("[ELNEVEX SCOOTER MOUNT] Snap rider=" + seat.ToString("F2") + " yaw=" + bodyRotation.eulerAngles.y.ToString("F1"));
        }

        // Nudges the former rider sideways off the deck.
        private static void StepOwnerOffDeck(PlayerControllerB rider)
        {
            // Skipped for a dead rider, a missing or disabled controller, or a rider inside the
            // facility. The move goes through CharacterController.Move, so walls still stop it.
            if (rider == null || rider.isPlayerDead || rider.thisController == null
                || !rider.thisController.enabled || rider.isInsideFactory) return;
            Vector3 outward = Vector3.ProjectOnPlane(rider.transform.right, Vector3.up);
            if (outward.sqrMagnitude > 0.001f)
                rider.thisController.Move(outward.normalized * 0.68f);
        }

        /// <summary>
        /// Records the state first, so a scooter that has not spawned yet receives it later in
        /// OnScooterSpawn. For the local client it mounts, capturing speed and stamina, adding a
        /// drive controller and snapping onto the deck. If the local player was on this scooter and
        /// is no longer its rider, it releases and steps off. For other players' rides only RiderId
        /// changes.
        /// </summary>
        private static void ApplyState(ulong itemId, ulong riderId)
        {
            ReceivedRiderStates[itemId] = riderId;
            NetworkManager nm = BoundManager;
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no)) return;
            var scooter = no.GetComponent<ScooterItem>();
            if (scooter == null) return;
            scooter.RiderId = riderId;
            var local = GetLocalPlayer();
            if (local == null) return;
            if (riderId == nm.LocalClientId)
            {
                // Repeated state for a ride already in place is ignored, so snapshots do not
                // re-snap the rider every second.
                if (LocalRider != local || MountedScooter != scooter)
                {
                    // Clears any earlier ride first, so the saved speed and stamina come from the
                    // unmounted player.
                    ReleaseLocal();
                    if (local.isCrouching) local.Crouch(false);
                    SnapOwnerToScooter(local, scooter);
                    LocalRider = local; MountedScooter = scooter;
                    PreviousSpeed = local.movementSpeed;
                    PreviousSprintMeter = local.sprintMeter;
                    if (local.GetComponent<ScooterDriveController>() == null) local.gameObject.AddComponent<ScooterDriveController>();
                    // Unclamped here; the next FastRidePatch prefix and Update clamp it to 5..40.
                    local.movementSpeed = Speed.Value;
                    DebugLog("[ELNEVEX SCOOTER] Mounted " + itemId);
                }
            }
            else if (MountedScooter == scooter)
            {
                ReleaseLocal();
                StepOwnerOffDeck(local);
            }
        }
        private static void RequestDismount() { if (MountedScooter != null) SendRequest(MountedScooter.NetworkObjectId, false); }
        /// <summary>
        /// Removes the drive controller after calling its Restore, and writes back the saved speed.
        /// Stamina is only raised, never lowered. Safe to call when not mounted, since the player
        /// steps are skipped.
        /// </summary>
        private static void ReleaseLocal()
        {
            if (LocalRider != null)
            {
                var drive = LocalRider.GetComponent<ScooterDriveController>();
                if (drive != null) { drive.Restore(); UnityEngine.Object.Destroy(drive); }
                LocalRider.movementSpeed = PreviousSpeed > 0.1f ? PreviousSpeed : 4.6f;
                LocalRider.sprintMeter = Mathf.Max(LocalRider.sprintMeter, PreviousSprintMeter);
            }
            LocalRider = null; MountedScooter = null;
        }

        private static void ServerTick()
        {
            // Ended rides are collected first, because RiderByItem cannot be changed while it is
            // being enumerated.
            var remove = new List<ulong>();
            foreach (var pair in RiderByItem)
            {
                var player = GetPlayerByClient(pair.Value);
                // A rider who left, died or entered the facility ends the ride.
                // LastLegalRidePosition is not refreshed in that case, so parking uses the last
                // allowed position.
                if (player == null || player.isPlayerDead || !CanRideHere(player)) { remove.Add(pair.Key); continue; }
                LastLegalRidePosition[pair.Key] = player.transform.position;
                NetworkObject no;
                if (!BoundManager.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out no) || no == null || no.GetComponent<ScooterItem>() == null) remove.Add(pair.Key);
            }
            foreach (var itemId in remove)
            {
                ulong riderId;
                if (RiderByItem.TryGetValue(itemId, out riderId) && BoundManager.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no))
                { var s = no.GetComponent<ScooterItem>(); var p = GetPlayerByClient(riderId); ParkAfterRide(s, p, p != null ? p.transform.eulerAngles.y : 0f); }
                // Each ended ride is removed and broadcast as free, whether or not parking
                // happened.
                RiderByItem.Remove(itemId); LastLegalRidePosition.Remove(itemId); BroadcastState(itemId, ulong.MaxValue);
            }
        }
        private static void RequestSnapshot()
        {
            if (BoundManager == null || !BoundManager.IsClient || BoundManager.IsServer) return;
            // The one-byte payload is never read by OnSnapshot; the message alone asks for a
            // snapshot.
            using (var w = new FastBufferWriter(1, Allocator.Temp)) { byte nonce = 1; w.WriteValueSafe(nonce); BoundManager.CustomMessagingManager.SendNamedMessage(SnapshotName, 0, w, NetworkDelivery.Reliable); }
        }
        /// <summary>
        /// Replies only to the asking client: the rider state of every spawned scooter, each known
        /// colour, and every recorded parking position with its ship flag and yaw, which default to
        /// false and 0.
        /// </summary>
        private static void OnSnapshot(ulong sender, FastBufferReader reader)
        {
            if (BoundManager == null || !BoundManager.IsServer) return;
            foreach (var s in AllScooters)
            {
                if (s == null || !s.IsSpawned) continue;
                ulong item = s.NetworkObjectId; ulong rider = RiderByItem.TryGetValue(item, out ulong found) ? found : ulong.MaxValue;
                using (var w = new FastBufferWriter(20, Allocator.Temp))
                {
                    w.WriteValueSafe(item); w.WriteValueSafe(rider);
                    BoundManager.CustomMessagingManager.SendNamedMessage(StateName, sender, w, NetworkDelivery.Reliable);
                }
            }
            foreach (var s in AllScooters)
                if (s != null && s.IsSpawned && s.Variant <= 1) SendVariant(s.NetworkObjectId, s.Variant, sender);
            foreach (var pair in DeployedPositions)
            {
                bool inShip, storedInShip; inShip = ParkedInShip.TryGetValue(pair.Key, out storedInShip) && storedInShip;
                float yaw, storedYaw; yaw = DeployedYaw.TryGetValue(pair.Key, out storedYaw) ? storedYaw : 0f;
                SendDeploy(pair.Key, pair.Value, inShip, yaw, sender);
            }
        }

        /// <summary>
        /// On the host, rolls the colour and anchors a delivery inside the ship to the hull, then
        /// sends both to everyone. On a client, it applies any cached colour, parking and rider
        /// state and then asks for a snapshot.
        /// </summary>
        internal static void OnScooterSpawn(ScooterItem scooter)
        {
            if (scooter == null || !scooter.IsSpawned) return;
            if (scooter.IsServer)
            {
                // The integer overload of Random.Range excludes its upper bound, so the result is
                // 0 (Blue) or 1 (Pink), each half the time.
                byte color = (byte)UnityEngine.Random.Range(0, 2);
                VariantByItem[scooter.NetworkObjectId] = color;
                scooter.SetVariant(color);
                DebugLog("[ELNEVEX SCOOTER COLOR] Spawned id=" + scooter.NetworkObjectId + " color=" + (color == 0 ? "Blue" : "Pink") + " (host roll)");
                SendVariant(scooter.NetworkObjectId, color);
                // Deliveries inside the ship are anchored to the hull so every player receives
                // the same hull-local position.
                if (IsInsideShip(scooter.transform.position))
                {
                    // Converts the current world position into hull-local terms before it is
                    // recorded and sent.
                    scooter.SetShipAnchorFromWorld();
                    DeployedPositions[scooter.NetworkObjectId] = scooter.ParkedShipLocalPosition;
                    ParkedInShip[scooter.NetworkObjectId] = true;
                    DeployedYaw[scooter.NetworkObjectId] = scooter.ParkedShipLocalYaw;
                    SendDeploy(scooter.NetworkObjectId, scooter.ParkedShipLocalPosition, true, scooter.ParkedShipLocalYaw);
                }
                DebugLog("[ELNEVEX SCOOTER SPAWN] id=" + scooter.NetworkObjectId + " shipDelivery=" + IsInsideShip(scooter.transform.position));
            }
            else
            {
                byte color;
                if (ReceivedVariants.TryGetValue(scooter.NetworkObjectId, out color)) scooter.SetVariant(color);
                Vector3 target; ulong rider;
                if (DeployedPositions.TryGetValue(scooter.NetworkObjectId, out target))
                {
                    // Without a stored yaw, the scooter's current yaw is kept.
                    bool inShip, storedInShip; inShip = ParkedInShip.TryGetValue(scooter.NetworkObjectId, out storedInShip) && storedInShip; float yaw, storedYaw; yaw = DeployedYaw.TryGetValue(scooter.NetworkObjectId, out storedYaw) ? storedYaw : scooter.transform.eulerAngles.y;
                    if (inShip) scooter.SetParkedInShipLocal(target, yaw);
                    else scooter.SetParked(target, false, yaw);
                }
                if (ReceivedRiderStates.TryGetValue(scooter.NetworkObjectId, out rider)) ApplyState(scooter.NetworkObjectId, rider);
                // Asks the host for a snapshot at once instead of waiting for the next periodic
                // resync.
                if (BoundManager != null && BoundManager.IsClient && !BoundManager.IsServer) RequestSnapshot();
            }
        }

        internal static void OnScooterDespawn(ulong itemId)
        {
            // Leaves the ride only if this exact scooter was the one being ridden.
            if (MountedScooter != null && MountedScooter.NetworkObjectId == itemId) ReleaseLocal();
            // Clears every per-item table, so a reused NetworkObjectId does not inherit old state.
            ReceivedRiderStates.Remove(itemId); VariantByItem.Remove(itemId); ReceivedVariants.Remove(itemId); DeployedPositions.Remove(itemId); ParkedInShip.Remove(itemId); DeployedYaw.Remove(itemId); RiderByItem.Remove(itemId); LastLegalRidePosition.Remove(itemId);
        }

        // ---- Color variant ------------------------------------------------

        private static void SendVariant(ulong itemId, byte color, ulong? recipient = null)
        {
            // Server only. Colours other than 0 and 1 are never sent, and a null recipient means
            // everyone.
            if (BoundManager == null || !BoundManager.IsServer || color > 1) return;
            // The payload is id (8) and colour (1).
            using (var w = new FastBufferWriter(16, Allocator.Temp))
            {
                w.WriteValueSafe(itemId); w.WriteValueSafe(color);
                if (recipient != null) BoundManager.CustomMessagingManager.SendNamedMessage(VariantName, recipient.Value, w, NetworkDelivery.Reliable);
                else BoundManager.CustomMessagingManager.SendNamedMessageToAll(VariantName, w, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// Stores the colour even when no matching scooter has spawned yet, so OnScooterSpawn can
        /// apply it later.
        /// </summary>
        private static void OnVariant(ulong sender, FastBufferReader reader)
        {
            if (BoundManager == null || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong item); reader.ReadValueSafe(out byte color);
            if (color > 1) return;
            byte known;
            // A colour equal to the one already known is dropped without touching the mesh.
            if (ReceivedVariants.TryGetValue(item, out known) && known == color) return;
            ReceivedVariants[item] = color;
            foreach (var s in AllScooters)
                if (s != null && s.IsSpawned && s.NetworkObjectId == item)
                {
                    s.SetVariant(color);
                    DebugLog("[ELNEVEX SCOOTER COLOR] Synced id=" + item + " color=" + (color == 0 ? "Blue" : "Pink"));
                    break;
                }
        }

        /// <summary>
        /// Server only. It records and sends a hull-local park for a scooter that is not being
        /// ridden and has no parking record yet. Existing records are never overwritten here.
        /// </summary>
        internal static void NotifyLateShipAnchor(ScooterItem scooter)
        {
            if (scooter == null || !scooter.IsSpawned || BoundManager == null || !BoundManager.IsServer
                || RiderByItem.ContainsKey(scooter.NetworkObjectId) || DeployedPositions.ContainsKey(scooter.NetworkObjectId)) return;
            ulong item = scooter.NetworkObjectId;
            DeployedPositions[item] = scooter.ParkedShipLocalPosition;
            ParkedInShip[item] = true;
            DeployedYaw[item] = scooter.ParkedShipLocalYaw;
            SendDeploy(item, scooter.ParkedShipLocalPosition, true, scooter.ParkedShipLocalYaw);
            DebugLog("[ELNEVEX SCOOTER NET 040] Late ship anchor sync id=" + item);
        }

        internal static bool IsInsideShipPublic(Vector3 position) { return IsInsideShip(position); }
        private static bool IsInsideShip(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            // The ship's room bounds, widened slightly horizontally.
            if (round == null || round.shipInnerRoomBounds == null) return false;
            // Bounds.Expand adds the amount to the total size, so each side grows by 0.05 on X and
            // Z; height is unchanged.
            Bounds b = round.shipInnerRoomBounds.bounds; b.Expand(new Vector3(0.10f, 0f, 0.10f));
            // The point tested is 0.35 above the given position, so a position resting on the ship
            // floor counts as inside.
            return b.Contains(position + Vector3.up * 0.35f);
        }

        /// <summary>
        /// Server only. The payload is id (8), three floats (12), a flag (1) and yaw (4), 25 bytes
        /// in a 40-byte buffer, and OnDeploy reads them in the same order.
        /// </summary>
        private static void SendDeploy(ulong itemId, Vector3 target, bool inShip, float parkedYaw, ulong? recipient = null)
        {
            if (BoundManager == null || !BoundManager.IsServer) return;
            using (var w = new FastBufferWriter(40, Allocator.Temp))
            {
                w.WriteValueSafe(itemId); w.WriteValueSafe(target.x); w.WriteValueSafe(target.y);
                w.WriteValueSafe(target.z); w.WriteValueSafe(inShip); w.WriteValueSafe(parkedYaw);
                if (recipient != null) BoundManager.CustomMessagingManager.SendNamedMessage(DeployName, recipient.Value, w, NetworkDelivery.Reliable);
                else BoundManager.CustomMessagingManager.SendNamedMessageToAll(DeployName, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnDeploy(ulong sender, FastBufferReader reader)
        {
            if (BoundManager == null || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong item); reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z);
            reader.ReadValueSafe(out bool inShip); reader.ReadValueSafe(out float parkedYaw);
            Vector3 target = new Vector3(x, y, z);
            // Messages from anyone but the host are ignored above. Reject absurd coordinates or
            // yaw before storing state or repositioning a mesh.
            if (target.sqrMagnitude > 100000000f || float.IsNaN(parkedYaw) || float.IsInfinity(parkedYaw) || Mathf.Abs(parkedYaw) > 360000f) return;
            // Wrapped into 0..360 before being stored, matching what the host sends.
            parkedYaw = Mathf.Repeat(parkedYaw, 360f);
            // Stored even when no matching scooter has spawned yet; OnScooterSpawn applies it
            // later.
            DeployedPositions[item] = target;
            ParkedInShip[item] = inShip;
            DeployedYaw[item] = parkedYaw;
            foreach (var s in AllScooters)
                if (s != null && s.IsSpawned && s.NetworkObjectId == item)
                {
                    // Ship parks are placed through the hull-local setter, others in world space.
                    if (inShip) s.SetParkedInShipLocal(target, parkedYaw);
                    else s.SetParked(target, false, parkedYaw);
                    break;
                }
        }
    }
}
