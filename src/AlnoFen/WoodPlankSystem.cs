using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
    internal static class WoodPlankSystem
    {
        private const string PlaceMsg = "gj.items.plank.place.v1";
        private const string HitMsg = "gj.items.plank.hit.v1";
        private const string StateMsg = "gj.items.plank.state.v2";
        private const string SyncMsg = "gj.items.plank.sync.v1";
        private const float Reach = 2.45f;
        private const int RequiredShovelHits = 3;
        private const int RequiredMonsterHits = 7;
        private const float MonsterAttackCooldown = 1.35f;
        private static float nextMonsterPoll;
        private const float MonsterBlockedTargetMemory = 12f;
        private static readonly Dictionary<string, float> EnemySawBlockedTargetAt = new Dictionary<string, float>();
        private static readonly Dictionary<int, ulong> BoardTargets = new Dictionary<int, ulong>();
        private static readonly Dictionary<string, float> MonsterCooldown = new Dictionary<string, float>();
        private static readonly Dictionary<ulong, BoardState> Boards = new Dictionary<ulong, BoardState>();
        private static readonly List<GameObject> TemporaryBrokenPieces = new List<GameObject>();
        private static readonly Dictionary<string, float> HitCooldown = new Dictionary<string, float>();
        private static readonly string[] PreferredImpactNames = {"DoorSlam1", "DoorSlam2", "Ram1", "Ram2", "Ram3"};
        private static GJDogDollPlugin plugin;
        private static Item plankItem;
        private static Mesh plankMesh, hammerMesh;
        private static Material plankMat, hammerMat;
        private static AudioClip hammerTap, woodBreak, woodDrop, monsterDoorImpact;
        private static bool impactSearchLogged;
        private static NetworkManager boundManager;
        private static float inputCooldown, nextSync;
        private static bool handlers, registered;

        private static float nextAliasCheck;

        // ---- External pose config (BepInEx\config\gj.items.woodplank.cfg) ----
        // Position(x,y,z), Rotation(x,y,z), Scale.
        private static ConfigFile poseConfig;
        private static ConfigEntry<string> handPosCfg, handRotCfg, floorPosCfg, floorRotCfg, doorPosCfg, doorRotCfg;
        private static ConfigEntry<float> handScaleCfg, floorScaleCfg, doorScaleCfg;
        internal static Pose HandPose = new Pose(new Vector3(0f, -0.08f, 0.10f), Vector3.zero, 0.82f);
        internal static Pose FloorPose = new Pose(Vector3.zero, Vector3.zero, 1f);
        internal static Pose DoorPose = new Pose(new Vector3(0f, 0f, 0.13f), new Vector3(0f, 0f, -35f), 1f);
        internal sealed class Pose { public Vector3 pos, rot; public float scale; public Pose(Vector3 p, Vector3 r, float s) { pos = p; rot = r; scale = s; } }

        private sealed class BoardState
        {
            public ulong id;
            public DoorLock door;
            public GameObject root;
            public Transform boardVisual;
            public int hits;
            public int monsterHits;
            public Coroutine effect;
            public int hammerSide = 1;
        }

        public static void Initialize(GJDogDollPlugin owner)
        {
            plugin = owner;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(owner.Info.Location), "Assets");
                plankMesh = RuntimeAssets.LoadMesh(Path.Combine(dir, "woodplank.bin"));
                hammerMesh = RuntimeAssets.LoadMesh(Path.Combine(dir, "hammer.bin"));
                plankMat = RuntimeAssets.LoadMaterial(Path.Combine(dir, "woodplank.png"));
                hammerMat = RuntimeAssets.LoadMaterial(Path.Combine(dir, "hammer.png"));
                hammerTap = RuntimeAssets.LoadPcmWav(Path.Combine(dir, "woodhammer.wav"));
                woodBreak = RuntimeAssets.LoadPcmWav(Path.Combine(dir, "woodbreak.wav"));
                woodDrop = RuntimeAssets.LoadPcmWav(Path.Combine(dir, "wooddrop.wav"));
                InitPoseConfig(owner);
                Register();
            }
            catch (Exception ex) { owner.DogLogger.LogError("[PLANK ASSET/REGISTER FAILED] " + ex); }
        }

        private static void Register()
        {
            if (registered) return;
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "GJItems_WoodPlank_ItemData";
            item.itemName = "Wood Plank";
            item.isScrap = false;
            item.creditsWorth = 20;
            item.weight = 1.1764f;
            item.twoHanded = true;
            item.twoHandedAnimation = true;
            item.grabAnim = "HoldLung"; item.grabAnimationTime = 0.25f;
            item.requiresBattery = false;
            SetOptional(item, "positionOffset", new Vector3(0.10f, 0.05f, 0.15f));
            SetOptional(item, "rotationOffset", new Vector3(0f, 90f, 0f));
            SetOptional(item, "restingRotation", new Vector3(0f, 0f, 90f));
            SetOptional(item, "verticalOffset", 0.08f);
            SetOptional(item, "toolTips", new[] { "LMB : Barricade key-lockable door" });
            item.itemIcon = RuntimeAssets.LoadSprite(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "plank_icon.png"));

            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("GJItems_WoodPlank_Prefab_v1");
            var no = prefab.GetComponent<NetworkObject>();
            if (no != null)
            {
                var f = AccessTools.Field(no.GetType(), "DontDestroyWithOwner");
                if (f != null)
                    f.SetValue(no, true);
            }
            prefab.name = "GJItems_WoodPlank_Prefab_v1";
            int propLayer = LayerMask.NameToLayer("Props");
            if (propLayer >= 0) prefab.layer = propLayer;
            try { prefab.tag = "PhysicsProp"; } catch { }
            GameObject visual = new GameObject("WoodPlankVisual");
            visual.transform.SetParent(prefab.transform, false);
            visual.layer = prefab.layer;
            visual.AddComponent<MeshFilter>().sharedMesh = plankMesh;
            MeshRenderer renderer = visual.AddComponent<MeshRenderer>(); renderer.sharedMaterial = plankMat;
            BoxCollider col = prefab.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = new Vector3(0.30f, 0.075f, 1.22f);
            Rigidbody rb = prefab.AddComponent<Rigidbody>(); rb.mass = 8f;
            rb.isKinematic = true; rb.useGravity = false;
            AudioSource source = prefab.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1f;
            PhysicsProp prop = prefab.AddComponent<PhysicsProp>();
            prop.itemProperties = item;
            prop.grabbable = true;
            prop.grabbableToEnemies = true;
            prop.isInFactory = false;
            SetOptional(prop, "mainObjectRenderer", renderer);
            prefab.AddComponent<WoodPlankHeldTracker>();

            item.spawnPrefab = prefab;
            plankItem = item;
            Items.RegisterShopItem(item, 20);
            registered = true;
            plugin.DogLogger.LogInfo("[PLANK v0.3.27 float-pose] Registered");
        }

        internal static Item PlankItem { get { return plankItem; } }
        private static void SetOptional(object obj, string name, object value)
        {
            try
            {
                FieldInfo f = AccessTools.Field(obj.GetType(), name);
                if (f != null && f.FieldType.IsAssignableFrom(value.GetType())) f.SetValue(obj, value);
            }
            catch { }
        }

        // External pose config: BepInEx\config\gj.items.woodplank.cfg.
        // DOOR rotations saved with the V1 axis mapping are migrated once.
        private static void InitPoseConfig(GJDogDollPlugin owner)
        {
            string path = Path.Combine(Paths.ConfigPath, "gj.items.woodplank.cfg");
            poseConfig = new ConfigFile(path, true);
            handPosCfg = poseConfig.Bind("HAND", "Position", "0,-0.08,0.10", "First-person wood plank position; reads saved values (no hotkeys).");
            handRotCfg = poseConfig.Bind("HAND", "Rotation", "0,0,0", "Held plank mesh Euler XYZ.");
            handScaleCfg = poseConfig.Bind("HAND", "Scale", 0.82f, "Held plank mesh scale.");
            floorPosCfg = poseConfig.Bind("FLOOR", "Position", "0,0,0", "Resting plank visual position XYZ.");
            floorRotCfg = poseConfig.Bind("FLOOR", "Rotation", "0,0,0", "Resting plank visual Euler XYZ.");
            floorScaleCfg = poseConfig.Bind("FLOOR", "Scale", 1f, "Resting plank mesh scale.");
            doorPosCfg = poseConfig.Bind("DOOR", "Position", "0,0,0.13", "Barricade offset relative to door center. Z is distance out of door.");
            doorRotCfg = poseConfig.Bind("DOOR", "Rotation", "90,0,-35", "DOOR V2: X/Y fine tilt, Z diagonal in door plane. Old V1 X angles migrate automatically.");
            ConfigEntry<int> mappingVersionCfg = poseConfig.Bind("DOOR", "PoseMappingVersion", 1, "Internal DOOR axis-mapping migration; do not edit.");
            doorScaleCfg = poseConfig.Bind("DOOR", "Scale", 1f, "Barricade mesh size.");
            HandPose = new Pose(
                ParseVec(handPosCfg.Value, HandPose.pos),
                ParseVec(handRotCfg.Value, HandPose.rot),
                handScaleCfg.Value);
            FloorPose = new Pose(
                ParseVec(floorPosCfg.Value, FloorPose.pos),
                ParseVec(floorRotCfg.Value, FloorPose.rot),
                floorScaleCfg.Value);
            Vector3 doorRot = ParseVec(doorRotCfg.Value, new Vector3(90f, 0f, -35f));
            if (mappingVersionCfg.Value < 2)
            {
                doorRot.x -= 90f;
                doorRotCfg.Value = FormatVec(doorRot);
                mappingVersionCfg.Value = 2;
                poseConfig.Save();
                owner.DogLogger.LogInfo("[PLANK POSE] DOOR rotation migrated to V2 mapping");
            }
            DoorPose = new Pose(
                ParseVec(doorPosCfg.Value, DoorPose.pos),
                doorRot,
                doorScaleCfg.Value);
            owner.DogLogger.LogInfo("[PLANK POSE] Loaded hand/floor/door visual settings " + path);
        }

        private static string FormatVec(Vector3 v)
        {
            return v.x.ToString("0.000", CultureInfo.InvariantCulture) + ","
                 + v.y.ToString("0.000", CultureInfo.InvariantCulture) + ","
                 + v.z.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static Vector3 ParseVec(string text, Vector3 fallback)
        {
            string[] parts = (text ?? "").Split(',');
            if (parts.Length != 3) return fallback;
            float x, y, z;
            if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                return fallback;
            return new Vector3(x, y, z);
        }

        internal static void ApplyPose(Transform model, Pose pose)
        {
            if (model == null || pose == null) return;
            model.localPosition = pose.pos;
            model.localRotation = Quaternion.Euler(pose.rot);
            model.localScale = Vector3.one * pose.scale;
        }

        private static void ApplyDoorPose(Transform model)
        {
            if (model == null) return;
            Vector3 p = DoorPose.pos;
            model.localPosition = new Vector3(
                Mathf.Clamp(p.x, -0.13f, 0.13f),
                Mathf.Clamp(p.y, -0.12f, 0.12f),
                Mathf.Clamp(Mathf.Abs(p.z), 0.08f, 0.27f));
            // Z turns the plank diagonally in the door plane; X/Y are small tilts.
            model.localRotation = Quaternion.AngleAxis(DoorPose.rot.z, Vector3.forward)
                * Quaternion.AngleAxis(90f, Vector3.right)
                * Quaternion.Euler(
                    Mathf.Clamp(DoorPose.rot.x, -12f, 12f),
                    Mathf.Clamp(DoorPose.rot.y, -12f, 12f),
                    0f);
            model.localScale = Vector3.one * DoorPose.scale;
        }

        private static bool TryPanelAxes(Transform t, Vector3 localSize, out Vector3 faceNormal,
                                         out float width, out float height, out float thickness)
        {
            faceNormal = Vector3.zero; width = height = thickness = 0f;
            if (t == null) return false;
            Vector3 s = t.lossyScale;
            float[] size = { Mathf.Abs(localSize.x * s.x), Mathf.Abs(localSize.y * s.y), Mathf.Abs(localSize.z * s.z) };
            Vector3[] axes = { t.right, t.up, t.forward };
            float best = float.MinValue;
            for (int i = 0; i < 3; i++)
            {
                Vector3 n = axes[i];
                if (Mathf.Abs(Vector3.Dot(n, Vector3.up)) > 0.32f) continue;
                int a = (i + 1) % 3, b = (i + 2) % 3;
                float vertical = Mathf.Max(size[a] * Mathf.Abs(Vector3.Dot(axes[a], Vector3.up)),
                                    size[b] * Mathf.Abs(Vector3.Dot(axes[b], Vector3.up)));
                float horizontal = Mathf.Max(size[a] * (1f - Mathf.Abs(Vector3.Dot(axes[a], Vector3.up))),
                                    size[b] * (1f - Mathf.Abs(Vector3.Dot(axes[b], Vector3.up))));
                float thin = size[i];
                if (vertical < 1.05f || vertical > 3.75f || horizontal < 0.48f || horizontal > 4.2f || thin > 0.48f || thin > horizontal * 0.38f) continue;
                float score = vertical * horizontal / Mathf.Max(0.035f, thin);
                if (score > best) { best = score; faceNormal = n; height = vertical; width = horizontal; thickness = thin; }
            }
            faceNormal.y = 0f;
            if (faceNormal.sqrMagnitude <= 0.05f) return false;
            faceNormal.Normalize(); return true;
        }

        private static bool IsPanelAccessory(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            return n.Contains("frame") || n.Contains("wall") || n.Contains("hinge") || n.Contains("handle")
                || n.Contains("knob") || n.Contains("trim") || n.Contains("railing") || n.Contains("windowframe");
        }

        private static void PositionBoardRoot(DoorLock door, Vector3 installerPosition, out Vector3 center, out Quaternion rotation)
        {
            Vector3 doorPos = door.transform.position;
            Vector3 triggerPos = door.doorTrigger != null ? door.doorTrigger.transform.position : doorPos;
            Vector3 faceNormal = door.transform.forward;
            center = triggerPos; if (door.doorTrigger == null) center.y = doorPos.y + 1.05f;
            Transform selected = null;
            float bestScore = float.NegativeInfinity;
            AnimatedObjectTrigger door3D = FindDoorAnimation(door);
            Transform animatedRoot = door3D != null && door3D.triggerAnimator != null ? door3D.triggerAnimator.transform : null;

            foreach (MeshFilter mf in door.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null || IsPanelAccessory(mf.name)) continue;
                Renderer mr = mf.GetComponent<Renderer>(); if (mr == null || !mr.enabled) continue;
                Vector3 n; float w, h, thin;
                if (!TryPanelAxes(mf.transform, mf.sharedMesh.bounds.size, out n, out w, out h, out thin)) continue;
                Vector3 rel = mr.bounds.center - triggerPos;
                float horizontal = new Vector2(rel.x, rel.z).magnitude;
                if (horizontal > 1.7f || Mathf.Abs(rel.y) > 1.2f || w > 1.85f || h > 2.85f || h < 1.25f) continue;

                float score = (animatedRoot != null && (mf.transform == animatedRoot || mf.transform.IsChildOf(animatedRoot)) ? 80f : 0f)
                    - 12f * horizontal - 9f * Mathf.Abs(rel.y) - 25f * Mathf.Abs(w - 0.95f)
                    - 10f * Mathf.Abs(h - 2f) - 5f * thin;
                if (score > bestScore) { bestScore = score; center = mr.bounds.center; faceNormal = n; selected = mf.transform; }
            }
            if (selected == null)
            {
                foreach (BoxCollider col in door.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (col == null || col.isTrigger || IsPanelAccessory(col.name)) continue;
                    Vector3 n; float w, h, thin;
                    if (!TryPanelAxes(col.transform, col.size, out n, out w, out h, out thin)) continue;
                    Vector3 c = col.transform.TransformPoint(col.center);
                    Vector3 rel = c - triggerPos; float horizontal = new Vector2(rel.x, rel.z).magnitude;
                    if (horizontal > 1.5f || Mathf.Abs(rel.y) > 1.2f || w > 1.85f || h > 2.85f) continue;
                    float score = -12f * horizontal - 9f * Mathf.Abs(rel.y) - 25f * Mathf.Abs(w - 0.95f) - 10f * Mathf.Abs(h - 2f);
                    if (score > bestScore) { bestScore = score; center = c; faceNormal = n; selected = col.transform; }
                }
            }
            // The barricade faces the side the installing player stands on.
            Vector3 outward = installerPosition - center; outward.y = 0f;
            if (selected == null)
            {
                Vector3 f = door.transform.forward; Vector3 r = door.transform.right;
                f.y = r.y = 0f; if (f.sqrMagnitude < .01f) f = Vector3.forward; if (r.sqrMagnitude < .01f) r = Vector3.right;
                f.Normalize(); r.Normalize();
                faceNormal = Mathf.Abs(Vector3.Dot(outward, f)) >= Mathf.Abs(Vector3.Dot(outward, r)) ? f : r;
            }
            faceNormal.y = 0f;
            if (faceNormal.sqrMagnitude < .05f) faceNormal = Vector3.forward;
            faceNormal.Normalize();
            if (Vector3.Dot(faceNormal, outward) < 0f) faceNormal = -faceNormal;
            center.y = Mathf.Clamp(center.y, triggerPos.y - 0.18f, triggerPos.y + 0.22f);
            rotation = Quaternion.LookRotation(faceNormal, Vector3.up);
            if (plugin != null && plugin.DogLogger != null) plugin.DogLogger.LogInfo("[PLANK FACE v0.5.18] door=" + door.name + " leaf=" + (selected != null ? selected.name : "frame fallback") + " face=" + faceNormal.ToString("F2") + " position=" + center.ToString("F2"));
        }

        private static bool IsBetweenRounds()
        {
            StartOfRound rounds = StartOfRound.Instance;
            return rounds != null && (rounds.inShipPhase || rounds.shipIsLeaving ||
                                       rounds.beganLoadingNewLevel || !rounds.shipHasLanded);
        }

        public static void Tick()
        {
            // Levels are regenerated between rounds. Clear every local session object
            // before any held-item/input/network validation can use stale transforms.
            if (IsBetweenRounds() && (Boards.Count > 0 || TemporaryBrokenPieces.Count > 0))
            {
                if (plugin != null)
                    plugin.DogLogger.LogInfo("[PLANK ROUND CLEANUP] Removing " + Boards.Count + " placed boards and " + TemporaryBrokenPieces.Count + " broken visuals.");
                ClearBoards();
            }
            inputCooldown = Mathf.Max(0, inputCooldown - Time.deltaTime);
            EnsureSingleWordStoreKeyword();
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                if (boundManager != null) ClearBoards();
                boundManager = null; handlers = false; return;
            }
            if (!handlers || nm != boundManager)
            {
                try
                {
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(PlaceMsg, OnPlace);
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(HitMsg, OnHit);
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg, OnState);
                    nm.CustomMessagingManager.RegisterNamedMessageHandler(SyncMsg, OnSync);
                    handlers = true; boundManager = nm; nextSync = Time.time + 2f;
                    plugin.DogLogger.LogInfo("[PLANK NET] Ready host=" + nm.IsServer);
                }
                catch (Exception ex) { plugin.DogLogger.LogError("[PLANK NET] " + ex.Message); }
            }

            if (handlers && !nm.IsServer && Time.time >= nextSync)
            {
                nextSync = Time.time + 8f;
                using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
                    nm.CustomMessagingManager.SendNamedMessage(SyncMsg, NetworkManager.ServerClientId, w);
            }
            if (nm.IsServer)
            {
                foreach (KeyValuePair<ulong, BoardState> kv in Boards.ToArray())
                    if (kv.Value.door == null) RemoveLocal(kv.Key, false);
                if (Time.time >= nextMonsterPoll) { nextMonsterPoll = Time.time + 0.24f; PollMonsterAttacks(); }
            }

            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu || inputCooldown > 0) return;
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held == null && player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length)
                held = player.ItemSlots[player.currentItemSlot];
            if (held == null || held.itemProperties != plankItem || held.isPocketed || !held.isHeld || held.playerHeldBy != player) return;
            if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return;
            DoorLock door = LookAtKeyDoor(player);
            if (door == null) return;
            if (!DoorIsClosed(door)) { inputCooldown = 0.3f; ShowOpenDoorHint(); return; }
            NetworkObject doorNet = door.GetComponent<NetworkObject>() ?? door.GetComponentInParent<NetworkObject>();
            NetworkObject itemNet = held.GetComponent<NetworkObject>();
            if (doorNet == null || itemNet == null || !doorNet.IsSpawned || !itemNet.IsSpawned) return;
            if (Boards.ContainsKey(doorNet.NetworkObjectId)) return;

            inputCooldown = 0.35f;
            if (nm.IsServer) Install(player.actualClientId, doorNet.NetworkObjectId, itemNet.NetworkObjectId);
            else using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
                {
                    ulong id = doorNet.NetworkObjectId, iid = itemNet.NetworkObjectId;
                    w.WriteValueSafe(id); w.WriteValueSafe(iid);
                    nm.CustomMessagingManager.SendNamedMessage(PlaceMsg, NetworkManager.ServerClientId, w);
                }
            WoodPlankHeldTracker tracker = held.GetComponent<WoodPlankHeldTracker>();
            if (tracker != null) tracker.SuppressNextFloorDropSound();
            Transform cam = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            player.DiscardHeldObject(true, null, cam.position + cam.forward * 0.65f, true);
        }

        private static void EnsureSingleWordStoreKeyword()
        {
            if (!registered || Time.time < nextAliasCheck) return;
            nextAliasCheck = Time.time + 0.8f;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null) return;
            bool changed = false;
            foreach (TerminalKeyword keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword == null || keyword.word != "wood-plank") continue;
                keyword.word = "woodplank";
                changed = true;
            }
            if (changed) plugin.DogLogger.LogInfo("[PLANK STORE] Hyphenated alias replaced with 'woodplank' only.");
        }

        private static bool IsExcludedGreenhouseDoor(DoorLock door)
        {
            if (door == null) return false;
            if (door.twinDoor != null && door.twinDoor != door) return true;
            if (HasLargeGlassDoorPanel(door)) return true;
            Transform t = door.transform;
            for (int i = 0; t != null && i < 6; i++, t = t.parent)
                if (HasGreenhouseDoorName(t.name)) return true;
            Transform parent = door.transform.parent;
            if (parent != null)
                for (int i = 0; i < parent.childCount; i++)
                    { Transform child = parent.GetChild(i); if (child != null && HasGreenhouseDoorName(child.name)) return true; }
            return false;
        }

        private static bool HasLargeGlassDoorPanel(DoorLock door)
        {
            foreach (Renderer r in door.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.bounds.size.y < 0.72f || r.bounds.size.x < 0.28f) continue;
                if (IsGlassNamed(r.name)) return true;
                Material[] materials = r.sharedMaterials;
                if (materials != null)
                    foreach (Material material in materials)
                        if (material != null && IsGlassNamed(material.name)) return true;
            }
            return false;
        }

        private static bool IsGlassNamed(string value)
        {
            string n = string.IsNullOrEmpty(value) ? "" : value.ToLowerInvariant();
            return n.Contains("glass") || n.Contains("windowpane") || n.Contains("window_pane") || n.Contains("windowglass");
        }

        private static bool HasGreenhouseDoorName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            return n.Contains("greenhouse") || n.Contains("conservatory") ||
                   n.Contains("glassdouble") || n.Contains("glass_double") ||
                   n.Contains("whitedouble") || n.Contains("white_double") ||
                   (n.Contains("white") && n.Contains("door") && n.Contains("glass"));
        }

        // Sphere-casts from the camera and resolves the door lock behind the
        // first solid hit; trigger colliders are looked through.
        private static DoorLock LookAtKeyDoor(PlayerControllerB player)
        {
            Transform cam = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            RaycastHit[] hits = Physics.SphereCastAll(cam.position, 0.12f, cam.forward, Reach, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform)) continue;
                DoorLock door = hit.collider.GetComponentInParent<DoorLock>() ?? hit.collider.GetComponentInChildren<DoorLock>();
                if (door == null)
                {
                    foreach (DoorLock candidate in UnityEngine.Object.FindObjectsOfType<DoorLock>())
                        if (Vector3.Distance(candidate.transform.position, hit.point) < 1.15f) { door = candidate; break; }
                }
                if (door != null && door.isActiveAndEnabled)
                {
                    if (IsExcludedGreenhouseDoor(door)) return null;
                    return door;
                }
                if (hit.collider.isTrigger) continue;
                return null;
            }
            return null;
        }

        private static bool DoorIsClosed(DoorLock door)
        {
            if (door == null || !door.isActiveAndEnabled) return false;
            AnimatedObjectTrigger anim = FindDoorAnimation(door);
            if (anim != null && anim.isBool && anim.boolValue) return false;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
                if (f != null && (bool)f.GetValue(door)) return false;
            }
            catch (Exception ex)
            {
                if (plugin != null) plugin.DogLogger.LogWarning("[PLANK DOOR STATUS] " + ex.Message);
                return false;
            }
            return true;
        }

        private static void ShowOpenDoorHint()
        {
            if (HUDManager.Instance == null) return;
            HUDManager.Instance.DisplayTip("Wood Plank", GJItemsLocalization.IsKorean ? "닫힌 문에만 판자를 설치할 수 있습니다." : "Wood Plank can only be placed on a closed door.", false, false, "LC_Tip1");
        }

        private static bool FindNetworkDoor(ulong doorId, out DoorLock door)
        {
            door = null;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return false;
            NetworkObject no;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(doorId, out no) || no == null) return false;
            door = no.GetComponent<DoorLock>() ?? no.GetComponentInChildren<DoorLock>();
            return door != null;
        }

        private static void OnPlace(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            r.ReadValueSafe(out ulong doorId); r.ReadValueSafe(out ulong itemId); Install(sender, doorId, itemId);
        }

        private static PlayerControllerB FindPlayer(ulong sender)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return null;
            return StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == sender);
        }

        private static void Install(ulong sender, ulong doorId, ulong itemId)
        {
            NetworkManager nm = NetworkManager.Singleton; if (nm == null || !nm.IsServer || Boards.ContainsKey(doorId)) return;
            DoorLock door; if (!FindNetworkDoor(doorId, out door)) return;
            if (IsExcludedGreenhouseDoor(door)) { plugin.DogLogger.LogInfo("[PLANK BLOCKED] Conservatory/paired white door excluded: " + door.name); return; }
            if (!DoorIsClosed(door)) { plugin.DogLogger.LogInfo("[PLANK BLOCKED] Door already open: " + door.name); return; }
            PlayerControllerB player = FindPlayer(sender);
            if (player == null || player.isPlayerDead || Vector3.Distance(player.transform.position, door.transform.position) > (Reach + 1.35f)) return;
            NetworkObject itemNet; if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out itemNet) || itemNet == null) return;
            GrabbableObject item = itemNet.GetComponent<GrabbableObject>();
            WoodPlankHeldTracker tracker = itemNet.GetComponent<WoodPlankHeldTracker>();
            if (item == null || item.itemProperties != plankItem || tracker == null || !tracker.WasRecentlyHeldBy(sender)) return;
            tracker.SuppressNextFloorDropSound();
            Vector3 worldPos; Quaternion worldRot; PositionBoardRoot(door, player.transform.position, out worldPos, out worldRot);
            AddLocal(doorId, door, 0, true, 1, worldPos, worldRot);
            BroadcastState(doorId, 1, 0);
            plugin.DogLogger.LogInfo("[PLANK PLACE] door=" + doorId + " by=" + sender + " consumed=" + itemId);
            BeginPlankCoroutine(ConsumeAfterRelease(itemNet, item), "consume installed board");
        }

        private static IEnumerator ConsumeAfterRelease(NetworkObject itemNet, GrabbableObject item)
        {
            // Wait (at most 1.3 s) until the discarded item is no longer held
            // before despawning it.
            float max = Time.time + 1.3f;
            while (item != null && item.isHeld && Time.time < max) yield return null;
            if (itemNet != null && itemNet.IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                itemNet.Despawn(true);
        }

        private static void OnHit(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton; if (nm == null || !nm.IsServer) return;
            r.ReadValueSafe(out ulong id); RegisterHit(sender, id);
        }

        public static void OnLocalShovelHit(Shovel shovel)
        {
            if (shovel == null || shovel.playerHeldBy == null) return;
            PlayerControllerB player = shovel.playerHeldBy;
            if (GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController) return;
            if (player.isPlayerDead || player.currentlyHeldObjectServer != shovel) return;
            plugin.DogLogger.LogInfo("[PLANK SHOVEL] swing detected; boarded doors=" + Boards.Count);
            Transform cam = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            ulong best = ulong.MaxValue; float bestDist = float.MaxValue;
            foreach (BoardState b in Boards.Values)
            {
                if (b.boardVisual == null || b.door == null) continue;
                Vector3 point = b.boardVisual.position;
                Vector3 rel = point - cam.position;
                float ahead = Vector3.Dot(rel, cam.forward);
                if (ahead < .20f || ahead > 2.9f) continue;
                float lateral = (rel - cam.forward * ahead).magnitude;
                if (lateral > 0.85f || Vector3.Distance(player.transform.position, point) > 3.6f) continue;
                float score = lateral + .06f * ahead;
                if (score < bestDist) { bestDist = score; best = b.id; }
            }
            if (best == ulong.MaxValue) return;
            plugin.DogLogger.LogInfo("[PLANK SHOVEL] hit attempt door=" + best + " aim=" + bestDist.ToString("0.00"));
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            if (nm.IsServer) RegisterHit(player.actualClientId, best);
            else using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
                { w.WriteValueSafe(best); nm.CustomMessagingManager.SendNamedMessage(HitMsg, NetworkManager.ServerClientId, w); }
        }

        private static void RegisterHit(ulong sender, ulong id)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            BoardState board; if (!Boards.TryGetValue(id, out board) || board.door == null) return;
            PlayerControllerB player = FindPlayer(sender);
            if (player == null || player.isPlayerDead || !(player.currentlyHeldObjectServer is Shovel) || Vector3.Distance(player.transform.position, board.door.transform.position) > 3.8f) return;
            string key = sender + ":" + id; float cool; if (HitCooldown.TryGetValue(key, out cool) && Time.time < cool) return;
            HitCooldown[key] = Time.time + .42f; board.hits++;
            if (board.hits >= RequiredShovelHits) { BroadcastState(id, 3, board.hits); BreakLocal(id); plugin.DogLogger.LogInfo("[PLANK BROKEN] door=" + id + " after 3 shovel hits"); }
            else { PlayAtDoor(hammerTap, board.door); BroadcastState(id, 2, board.hits); plugin.DogLogger.LogInfo("[PLANK HIT] door=" + id + " " + board.hits + "/3"); }
        }

        private static bool IsMasked(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string type = enemy.GetType().Name;
            string name = enemy.enemyType != null ? enemy.enemyType.enemyName : "";
            return type.IndexOf("Masked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Masked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Mask", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("가면", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool EligibleAttacker(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead) return false;
            if (IsMasked(enemy)) return false;
            string type = enemy.GetType().Name;
            switch (type)
            {
                case "NutcrackerEnemyAI":
                case "ButlerEnemyAI":
                case "ClaySurgeonAI":
                case "ForestGiantAI":
                case "SpringManAI":
                case "FlowermanAI":
                case "CentipedeAI":
                case "CrawlerAI":
                case "RadMechAI":
                case "SandSpiderAI":
                case "HoarderBugAI":
                case "BaboonBirdAI":
                case "MouthDogAI":
                    return true;
                case "JesterAI":
                    return enemy.currentBehaviourStateIndex > 1;
                case "CaveDwellerAI":
                {
                    string[] fields = { "isAdult", "isGrownUp", "fullyGrown", "hasTransformed" };
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo f = AccessTools.Field(enemy.GetType(), fields[i]);
                        if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(enemy);
                    }
                    return enemy.currentBehaviourStateIndex > 2;
                }
            }
            return false;
        }

        private static bool Alive(PlayerControllerB player)
        {
            return player != null && !player.isPlayerDead && player.isPlayerControlled;
        }

        private static bool OnOtherSide(BoardState board, Vector3 enemyPosition, Vector3 playerPosition)
        {
            if (board == null || board.root == null) return false;
            Vector3 normal = board.root.transform.forward;
            Vector3 origin = board.root.transform.position;
            float enemySide = Vector3.Dot(enemyPosition - origin, normal);
            float playerSide = Vector3.Dot(playerPosition - origin, normal);
            if (enemySide * playerSide >= -.25f || Mathf.Abs(playerSide) < .35f) return false;
            Vector3 playerDelta = playerPosition - origin;
            Vector3 groundDelta = Vector3.ProjectOnPlane(playerDelta, normal);
            return groundDelta.magnitude < 6f && Vector3.Distance(playerPosition, origin) < 15f;
        }

        private static PlayerControllerB FindTransformedJesterBlockedTarget(BoardState board, EnemyAI enemy)
        {
            if (board == null || board.root == null || enemy == null || enemy.GetType().Name != "JesterAI" ||
                enemy.currentBehaviourStateIndex != 2 || StartOfRound.Instance == null ||
                StartOfRound.Instance.allPlayerScripts == null) return null;
            Vector3 origin = board.root.transform.position;
            Vector3 enemyPosition = enemy.transform.position;
            float enemyDist = Vector3.Distance(enemyPosition, origin);
            if (enemyDist > 14f) return null;
            Vector3 normal = board.root.transform.forward;
            PlayerControllerB best = null; float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (Alive(p) && OnOtherSide(board, enemyPosition, p.transform.position))
                {
                    Vector3 pp = p.transform.position;
                    float pd = Vector3.Distance(origin, pp);
                    if (pd > 14f || Mathf.Abs(pp.y - enemyPosition.y) > 2.6f) continue;
                    // The segment from the Jester to the player must cross the
                    // board plane close to the barricade itself.
                    float eSide = Vector3.Dot(enemyPosition - origin, normal);
                    float pSide = Vector3.Dot(pp - origin, normal);
                    float crossing = eSide - pSide;
                    if (Mathf.Abs(crossing) < .01f) continue;
                    float t = eSide / crossing;
                    if (t <= 0f || t >= 1f) continue;
                    Vector3 contact = Vector3.Lerp(enemyPosition, pp, t);
                    Vector3 rel = Vector3.ProjectOnPlane(contact - origin, normal);
                    rel.y = 0f;
                    if (rel.magnitude > 1.65f) continue;
                    if (pd < bestDist) { bestDist = pd; best = p; }
                }
            return best;
        }

        private static bool ShouldAttackBarricade(BoardState board, EnemyAI enemy)
        {
            if (board == null || board.door == null || !EligibleAttacker(enemy)) return false;
            bool transformedJester = enemy.GetType().Name == "JesterAI" && enemy.currentBehaviourStateIndex == 2;
            float maxDistance = transformedJester ? 3.45f : 2.65f;
            if (Vector3.Distance(enemy.transform.position, board.root.transform.position) > maxDistance) return false;
            PlayerControllerB[] sees = null;
            try { sees = enemy.GetAllPlayersInLineOfSight(90f, 38, null, -1f, -1); }
            catch { }
            if (sees != null)
                foreach (PlayerControllerB p in sees)
                    if (Alive(p) && !OnOtherSide(board, enemy.transform.position, p.transform.position)) return false;
            // Remember recent blocked-target contact per enemy per barricade.
            string key = enemy.GetInstanceID() + ":" + board.id;
            PlayerControllerB target = enemy.targetPlayer;
            if (Alive(target) && !OnOtherSide(board, enemy.transform.position, target.transform.position))
                return false;
            bool blocked = Alive(target) && OnOtherSide(board, enemy.transform.position, target.transform.position);
            if (!blocked && transformedJester) blocked = FindTransformedJesterBlockedTarget(board, enemy) != null;
            if (!blocked && sees != null)
                foreach (PlayerControllerB p in sees)
                    if (Alive(p) && OnOtherSide(board, enemy.transform.position, p.transform.position))
                    { blocked = true; break; }
            if (!blocked && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                foreach (var q in StartOfRound.Instance.allPlayerScripts)
                    if (Alive(q) && OnOtherSide(board, enemy.transform.position, q.transform.position) &&
                        Vector3.Distance(q.transform.position, board.root.transform.position) <= 5.5f)
                    { blocked = true; break; }
            if (blocked)
            {
                EnemySawBlockedTargetAt[key] = Time.time;
                return true;
            }
            float lastSeen;
            if (EnemySawBlockedTargetAt.TryGetValue(key, out lastSeen) &&
                Time.time - lastSeen <= MonsterBlockedTargetMemory)
            {
                // Stop batting once any living player is in sight again.
                if (target != null && Alive(target) && sees != null)
                    return !sees.Any(Alive);
                return true;
            }
            return false;
        }

        private static void PreferBoardedDoorOnChase(BoardState board, EnemyAI enemy)
        {
            if (board == null || board.root == null || enemy == null ||
                enemy.agent == null || !enemy.agent.enabled || !enemy.agent.isOnNavMesh ||
                !EligibleAttacker(enemy))
                return;
            PlayerControllerB target = enemy.targetPlayer;
            bool protectedTarget = Alive(target) && OnOtherSide(board, enemy.transform.position, target.transform.position);
            if (!Alive(target) || !protectedTarget)
                if (enemy.GetType().Name == "JesterAI" && enemy.currentBehaviourStateIndex == 2)
                    target = FindTransformedJesterBlockedTarget(board, enemy);
            if (!Alive(target) || !OnOtherSide(board, enemy.transform.position, target.transform.position)) return;
            Vector3 origin = board.root.transform.position;
            Vector3 enemyPos = enemy.transform.position;
            Vector3 targetPos = target.transform.position;
            if (Vector3.Distance(enemyPos, origin) > 14f) return;
            Vector3 normal = board.root.transform.forward;
            float eS = Vector3.Dot(enemyPos - origin, normal);
            float pS = Vector3.Dot(targetPos - origin, normal);
            if (eS * pS >= 0f || Mathf.Abs(eS - pS) < .01f) return;
            float t = eS / (eS - pS);
            if (t < 0f || t > 1f) return;
            if (Vector3.Distance(Vector3.Lerp(enemyPos, targetPos, t), origin) > 1.25f) return;
            // Route the enemy to a point 0.95 m in front of the board on its own side.
            UnityEngine.AI.NavMeshHit hit;
            if (UnityEngine.AI.NavMesh.SamplePosition(origin + (eS >= 0f ? normal : -normal) * .95f, out hit, 1.25f, -1))
                if ((enemy.agent.destination - hit.position).sqrMagnitude > 0.36f)
                    enemy.agent.SetDestination(hit.position);
        }

        private static bool CanDiscoverBarricade(EnemyAI enemy, BoardState board)
        {
            if (enemy == null || board == null || board.root == null || board.boardVisual == null) return false;
            if (!EligibleAttacker(enemy)) return false;
            if (enemy.GetType().Name == "NutcrackerEnemyAI") return false;
            Vector3 enemyEye = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up * 1.1f;
            Vector3 toBoard = board.boardVisual.position - enemyEye;
            float dist = toBoard.magnitude;
            if (dist < 0.05f || dist > MonsterBlockedTargetMemory) return false;
            Vector3 toDir = toBoard / dist;
            bool withinEnemyVerticalBand =
                Mathf.Abs(enemy.transform.position.y - board.root.transform.position.y) <= 2.8f;
            if (!withinEnemyVerticalBand) return false;
            // Must lie inside a forward cone; very close proximity is always seen.
            if (dist > 3f && Vector3.Dot(enemy.transform.forward, toDir) < 0.12f) return false;
            RaycastHit[] hits = Physics.RaycastAll(enemyEye, toDir, dist + .4f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                Transform ct = hit.collider.transform;
                if (ct == enemy.transform || ct.IsChildOf(enemy.transform)) continue;
                if (hit.distance >= dist - .85f) return true;
                if (board.door != null && (ct == board.door.transform || ct.IsChildOf(board.door.transform))) return true;
                return false;
            }
            return true;
        }

        private static BoardState GetEnemyBoardTarget(EnemyAI enemy, BoardState[] boards)
        {
            if (enemy == null || !EligibleAttacker(enemy)) return null;
            if (enemy.GetType().Name == "NutcrackerEnemyAI") return null;
            int enemyId = enemy.GetInstanceID();
            ulong selected;
            if (BoardTargets.TryGetValue(enemyId, out selected))
            {
                BoardState existing;
                if (Boards.TryGetValue(selected, out existing) && existing.root != null) return existing;
                BoardTargets.Remove(enemyId);
            }
            BoardState best = null; float bestDist = float.MaxValue;
            foreach (BoardState candidate in boards)
            {
                if (!CanDiscoverBarricade(enemy, candidate)) continue;
                float d = (candidate.root.transform.position - enemy.transform.position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = candidate; }
            }
            if (best != null)
            {
                BoardTargets[enemyId] = best.id;
                plugin.DogLogger.LogInfo("[PLANK SPOTTED] " + enemy.GetType().Name + " -> barricade=" + best.id);
            }
            return best;
        }

        private static void PreferDiscoveredBarricade(EnemyAI enemy, BoardState board)
        {
            if (enemy == null || board == null || board.root == null || enemy.agent == null || !enemy.agent.enabled || !enemy.agent.isOnNavMesh)
                return;
            Vector3 origin = board.root.transform.position;
            Vector3 normal = board.root.transform.forward;
            float side = Vector3.Dot(enemy.transform.position - origin, normal);
            UnityEngine.AI.NavMeshHit hit;
            if (!UnityEngine.AI.NavMesh.SamplePosition(origin + (side >= 0f ? normal : -normal) * 0.95f, out hit, 1.65f, enemy.agent.areaMask))
                return;
            if ((enemy.agent.destination - hit.position).sqrMagnitude > 0.12f)
                enemy.agent.SetDestination(hit.position);
        }

        private static bool NearForBoardAttack(EnemyAI enemy, BoardState board)
        {
            float required = enemy.GetType().Name == "JesterAI" ? 3.45f : 2.7f;
            return board.root != null && Vector3.Distance(enemy.transform.position, board.root.transform.position) <= required;
        }

        private static void PollMonsterAttacks()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || Boards.Count == 0) return;
            // Sweep every active enemy against the live barricades.
            EnemyAI[] enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
            BoardState[] boards = Boards.Values
                .Where(b => b.door != null && b.root != null).ToArray();
            foreach (EnemyAI enemy in enemies)
            {
                if (!EligibleAttacker(enemy)) continue;
                if (enemy.GetType().Name != "NutcrackerEnemyAI")
                {
                    BoardState targetBoard = GetEnemyBoardTarget(enemy, boards);
                    if (targetBoard != null)
                    {
                        PreferDiscoveredBarricade(enemy, targetBoard);
                        if (!NearForBoardAttack(enemy, targetBoard)) continue;
                        RegisterMonsterDamage(targetBoard, enemy);
                        continue;
                    }
                }
                foreach (BoardState board in boards)
                {
                    PreferBoardedDoorOnChase(board, enemy);
                    if (ShouldAttackBarricade(board, enemy))
                    {
                        RegisterMonsterDamage(board, enemy);
                        break;
                    }
                }
            }
        }

        // An enemy trying to open a boarded door damages the barricade instead.
        internal static void OnEnemyOpenAttempt(DoorLock door)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || door == null) return;
            BoardState board = Boards.Values.FirstOrDefault(b => b.door == door);
            if (board == null) return;
            EnemyAI best = null;
            float bestDist = 2.65f;
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                float dist = enemy != null
                    ? Vector3.Distance(enemy.transform.position, door.transform.position)
                    : float.MaxValue;
                if (dist >= bestDist) continue;
                bool targetsThisBoard = enemy != null && enemy.GetType().Name != "NutcrackerEnemyAI" &&
                    GetEnemyBoardTarget(enemy, new[] { board }) == board;
                if (!targetsThisBoard && !ShouldAttackBarricade(board, enemy)) continue;
                bestDist = dist; best = enemy;
            }
            if (best != null) RegisterMonsterDamage(board, best);
        }

        // A Nutcracker's shotgun ray that crosses a board plane near the
        // barricade counts as a monster hit on it.
        internal static void OnShotgunFired(ShotgunItem gun, Vector3 origin, Vector3 forward)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || gun == null || Boards.Count == 0) return;
            FieldInfo heldByEnemyField = AccessTools.Field(typeof(ShotgunItem), "heldByEnemy");
            EnemyAI enemyAi = heldByEnemyField != null ? heldByEnemyField.GetValue(gun) as EnemyAI : null;
            if (enemyAi == null || enemyAi.GetType().Name != "NutcrackerEnemyAI" || enemyAi.isEnemyDead) return;
            if (forward.sqrMagnitude < .1f) return;
            forward.Normalize();
            BoardState best = null;
            float bestDepth = 25f;
            foreach (BoardState board in Boards.Values)
            {
                if (board.root == null || board.boardVisual == null) continue;
                Vector3 point = board.boardVisual.position;
                Vector3 normal = board.root.transform.forward;
                float denom = Vector3.Dot(forward, normal);
                if (Mathf.Abs(denom) < .06f) continue;
                float depth = Vector3.Dot(point - origin, normal) / denom;
                if (depth <= .15f || depth > 20f || depth >= bestDepth) continue;
                Vector3 hit = origin + forward * depth;
                if (Vector3.Distance(hit, point) > 1f) continue;
                best = board;
                bestDepth = depth;
            }
            if (best == null) return;
            RegisterMonsterDamage(best, enemyAi);
        }

        private static void RegisterMonsterDamage(BoardState board, EnemyAI enemy)
        {
            if (board == null || !EligibleAttacker(enemy)) return;
            if (!Boards.ContainsKey(board.id)) return;
            // Per-instance cooldown: one hit per monster per barricade every 1.35 s.
            string key = board.id + ":" + enemy.GetInstanceID();
            float cool; if (MonsterCooldown.TryGetValue(key, out cool) && Time.time < cool) return;
            MonsterCooldown[key] = Time.time + MonsterAttackCooldown;
            board.monsterHits++;
            if (enemy.GetType().Name == "NutcrackerEnemyAI" && Vector3.Distance(enemy.transform.position, board.root.transform.position) <= 1.65f && enemy.creatureAnimator != null)
                enemy.creatureAnimator.SetTrigger("Kick");
            PlayMonsterImpact(board);
            BroadcastState(board.id, 5, board.monsterHits);
            plugin.DogLogger.LogInfo("[PLANK MONSTER] " + (enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.GetType().Name) + " attacked barricade=" + board.id + " " + board.monsterHits + "/" + RequiredMonsterHits);
            if (board.monsterHits < RequiredMonsterHits) return;
            BroadcastState(board.id, 3, board.monsterHits);
            BreakLocal(board.id);
            plugin.DogLogger.LogInfo("[PLANK MONSTER OUTCOME] door=" + board.id + " outcome=BREAK(100%), unlock + animated door open");
        }

        private static void WritePlacementPose(FastBufferWriter writer, Transform root)
        {
            Vector3 position = root.position;
            float x = position.x, y = position.y, z = position.z, yaw = root.eulerAngles.y;
            writer.WriteValueSafe(x); writer.WriteValueSafe(y); writer.WriteValueSafe(z); writer.WriteValueSafe(yaw);
        }

        private static void BroadcastState(ulong id, byte kind, int hits)
        {
            NetworkManager nm = NetworkManager.Singleton; if (nm == null || !nm.IsServer || !nm.IsListening) return;
            // The server messages connected peers only, never itself.
            foreach (ulong clientId in nm.ConnectedClientsIds) {
                if (clientId == nm.LocalClientId) continue;
                using (FastBufferWriter w = new FastBufferWriter(96, Allocator.Temp)) {
                int hammerSide = 1;
                BoardState board;
                if (Boards.TryGetValue(id, out board)) hammerSide = board.hammerSide;
                w.WriteValueSafe(id); w.WriteValueSafe(kind); w.WriteValueSafe(hits); w.WriteValueSafe(hammerSide);
                if (kind == 1 && board != null && board.root != null) WritePlacementPose(w, board.root.transform);
                nm.CustomMessagingManager.SendNamedMessage(StateMsg, clientId, w);
            }
            }
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton; if (nm == null || nm.IsServer || sender != NetworkManager.ServerClientId) return;
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out byte kind); r.ReadValueSafe(out int hits); r.ReadValueSafe(out int hammerSide);
            DoorLock door; if (!FindNetworkDoor(id, out door)) return;
            if (kind == 1) { r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); r.ReadValueSafe(out float yaw); AddLocal(id, door, hits, true, hammerSide, new Vector3(x, y, z), Quaternion.Euler(0, yaw, 0)); }
            else if (kind == 2) { BoardState b; if (Boards.TryGetValue(id, out b)) { b.hits = hits; PlayAtDoor(hammerTap, b.door); } }
            else if (kind == 3) BreakLocal(id);
            else if (kind == 5) { BoardState board; if (Boards.TryGetValue(id, out board)) { board.monsterHits = hits; PlayMonsterImpact(board); } }
        }

        private static void OnSync(ulong sender, FastBufferReader r)
        {
            NetworkManager nm = NetworkManager.Singleton; if (nm == null || !nm.IsServer || sender == nm.LocalClientId) return;
            foreach (BoardState b in Boards.Values.ToArray())
            {
                if (b.door == null) continue;
                using (FastBufferWriter w = new FastBufferWriter(96, Allocator.Temp))
                {
                    ulong doorId = b.id; byte kind = 1; int hits = b.hits; int hammerSide = b.hammerSide;
                    w.WriteValueSafe(doorId); w.WriteValueSafe(kind); w.WriteValueSafe(hits); w.WriteValueSafe(hammerSide);
                    if (b.root != null) WritePlacementPose(w, b.root.transform);
                    nm.CustomMessagingManager.SendNamedMessage(StateMsg, sender, w);
                }
            }
        }

        // Coroutines run on an active game-owned behaviour.
        private static UnityEngine.Coroutine BeginPlankCoroutine(System.Collections.IEnumerator routine, string purpose)
        {
            MonoBehaviour owner = GameNetworkManager.Instance;
            if (owner == null || !owner.isActiveAndEnabled) owner = StartOfRound.Instance;
            if (owner == null || !owner.isActiveAndEnabled)
            {
                if (plugin != null) plugin.DogLogger.LogError("[PLANK COROUTINE] No active game runner for " + purpose);
                return null;
            }
            try
            {
                UnityEngine.Coroutine c = owner.StartCoroutine(routine);
                if (plugin != null) plugin.DogLogger.LogInfo("[PLANK COROUTINE v32] " + purpose + " started on " + owner.GetType().Name);
                return c;
            }
            catch (Exception ex)
            {
                if (plugin != null) plugin.DogLogger.LogError("[PLANK COROUTINE] " + purpose + " failed: " + ex);
                return null;
            }
        }

        private static void AddLocal(ulong id, DoorLock door, int hits, bool animate, int hammerSide, Vector3 worldPosition, Quaternion worldRotation)
        {
            BoardState state;
            if (Boards.TryGetValue(id, out state)) { state.hits = hits; state.hammerSide = hammerSide >= 0 ? 1 : -1; return; }
            CloseAndLockDoorForBarricade(door);
            GameObject root = new GameObject("GJItems_Barricade_" + id);
            root.transform.SetPositionAndRotation(worldPosition, worldRotation);
            root.transform.SetParent(door.transform, true);
            GameObject plank = new GameObject("Plank");
            // Parent first, then apply the local door pose.
            plank.transform.SetParent(root.transform, false);
            ApplyDoorPose(plank.transform);
            plank.AddComponent<MeshFilter>().sharedMesh = plankMesh;
            plank.AddComponent<MeshRenderer>().sharedMaterial = plankMat;
            BoxCollider c = plank.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = new Vector3(.32f, .09f, 1.20f);
            WoodPlankHitTarget target = plank.AddComponent<WoodPlankHitTarget>(); target.doorId = id;
            BoardState board = new BoardState { id = id, door = door, root = root, boardVisual = plank.transform, hits = hits, hammerSide = hammerSide >= 0 ? 1 : -1 };
            Boards[id] = board;
            if (animate) board.effect = BeginPlankCoroutine(HammerAnimation(board), "hammer animation");
        }

        private static IEnumerator HammerAnimation(BoardState state)
        {
            if (state == null || state.boardVisual == null || state.root == null || hammerMesh == null) yield break;
            GameObject hammer = new GameObject("WoodPlank_ActualHeadStrikes");
            hammer.transform.SetParent(state.boardVisual, false);
            hammer.AddComponent<MeshFilter>().sharedMesh = hammerMesh;
            hammer.AddComponent<MeshRenderer>().sharedMaterial = hammerMat;
            hammer.transform.localScale = Vector3.one * 0.94f;
            float hx = hammerMesh.bounds.extents.x * 0.92f;
            Vector3 headInModel = new Vector3(-hx, 0f, 0f) * 0.94f;
            Vector3 motionRightBoardFace = state.root.transform.right + state.root.transform.up;
            float endRight = Vector3.Dot(state.boardVisual.TransformDirection(Vector3.forward), motionRightBoardFace) >= 0f ? 1f : -1f;
            // Two strikes per plank end: four head impacts total.
            for (int beat = 0; beat < 4; beat++)
            {
                if (state.root == null || state.boardVisual == null || hammer == null) break;
                bool firstSide = beat < 2;
                float end = firstSide ? endRight : -endRight;
                Vector3 strike = new Vector3(0f, 0f, 0.40f * end);
                bool sfxDone = false;
                float time = 0f;
                while (time < 0.34f && state.root != null && state.boardVisual != null && hammer != null)
                {
                    time += Time.deltaTime;
                    float t = Mathf.Clamp01(time / 0.34f);
                    float visualStrike = t < .57f ? Mathf.SmoothStep(0f, 1f, t / .57f) : 1f - .72f * Mathf.SmoothStep(0f, 1f, (t - .57f) / .43f);
                    float upSign = Vector3.Dot(state.boardVisual.up, state.root.transform.forward) >= 0f ? 1f : -1f;
                    float endHeight = Mathf.Lerp(.24f, 0.015f, visualStrike);
                    float endSide = Mathf.Lerp(.22f, .09f, visualStrike);
                    Vector3 desiredHead = strike + Vector3.up * (upSign * endHeight);
                    Vector3 desiredToEnd = strike + Vector3.up * (upSign * (endHeight + .39f)) + Vector3.right * (end * endSide) - desiredHead;
                    Vector3 localDir = desiredToEnd.normalized;
                    Quaternion rot = Quaternion.FromToRotation(Vector3.right, localDir);
                    hammer.transform.localRotation = rot;
                    hammer.transform.localPosition = desiredHead - (rot * headInModel);
                    if (!sfxDone && t >= .57f) { sfxDone = true; PlayAtDoor(hammerTap, state.door); }
                    yield return null;
                }
                yield return new WaitForSeconds(beat == 1 ? .18f : .075f);
            }
            if (hammer != null) UnityEngine.Object.Destroy(hammer);
        }

        private static AnimatedObjectTrigger FindDoorAnimation(DoorLock door)
        {
            if (door == null) return null;
            return door.GetComponent<AnimatedObjectTrigger>()
                ?? door.GetComponentInChildren<AnimatedObjectTrigger>()
                ?? door.GetComponentInParent<AnimatedObjectTrigger>();
        }

        private static void CloseAndLockDoorForBarricade(DoorLock door)
        {
            if (door == null) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
            {
                AnimatedObjectTrigger anim = FindDoorAnimation(door);
                if (anim != null && anim.isBool && anim.boolValue)
                    try { anim.TriggerAnimationNonPlayer(false, false, false); }
                    catch (Exception ex) { plugin.DogLogger.LogWarning("[PLANK CLOSE VISUAL] " + ex.Message); }
            }
            door.SetDoorAsOpen(false);
            if (!door.isLocked) door.LockDoor(30f);
        }

        private static void OpenVisualDoorAfterRemoval(DoorLock door)
        {
            if (door == null) return;
            if (door.isLocked) door.UnlockDoor();
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
            {
                AnimatedObjectTrigger anim = FindDoorAnimation(door);
                if (anim != null && anim.isBool && !anim.boolValue)
                    try { anim.TriggerAnimationNonPlayer(false, false, false); }
                    catch (Exception ex) { plugin.DogLogger.LogWarning("[PLANK OPEN VISUAL] " + ex.Message); }
            }
            door.SetDoorAsOpen(true);
        }

        private static void RemoveLocal(ulong id, bool unlockDoor)
        {
            foreach (int key in BoardTargets.Where(p => p.Value == id).Select(p => p.Key).ToArray()) BoardTargets.Remove(key);
            BoardState b; if (!Boards.TryGetValue(id, out b)) return;
            Boards.Remove(id);
            if (b.effect != null && plugin != null) plugin.StopCoroutine(b.effect);
            if (unlockDoor && b.door != null) OpenVisualDoorAfterRemoval(b.door);
            if (b.root != null) UnityEngine.Object.Destroy(b.root);
            foreach (string key in HitCooldown.Keys.Where(k => k.EndsWith(":" + id)).ToArray()) HitCooldown.Remove(key);
            foreach (string key in MonsterCooldown.Keys.Where(k => k.StartsWith(id + ":")).ToArray()) MonsterCooldown.Remove(key);
        }

        private static void BreakLocal(ulong id)
        {
            foreach (int key in BoardTargets.Where(p => p.Value == id).Select(p => p.Key).ToArray()) BoardTargets.Remove(key);
            BoardState b; if (!Boards.TryGetValue(id, out b)) return;
            Boards.Remove(id);
            if (b.effect != null && plugin != null) plugin.StopCoroutine(b.effect);
            if (b.door != null) OpenVisualDoorAfterRemoval(b.door);
            Vector3 pos = b.boardVisual != null ? b.boardVisual.position : (b.door != null ? b.door.transform.position : Vector3.zero);
            if (b.root != null)
            {
                if (b.boardVisual != null) SpawnBrokenHalves(b.boardVisual);
                UnityEngine.Object.Destroy(b.root);
            }
            if (woodBreak != null && pos != Vector3.zero) AudioSource.PlayClipAtPoint(woodBreak, pos, .85f);
        }

        private struct PointData { public Vector3 v, n; public Vector2 uv; public PointData(Vector3 a, Vector3 b, Vector2 c) { v=a; n=b; uv=c; } }
        private static PointData IntersectHalf(PointData a, PointData b)
        {
            float t = Mathf.Clamp01(a.v.z / (a.v.z - b.v.z));
            return new PointData(Vector3.Lerp(a.v,b.v,t), Vector3.Lerp(a.n,b.n,t).normalized, Vector2.Lerp(a.uv,b.uv,t));
        }
        private static Mesh MakeHalfMesh(bool positive)
        {
            List<Vector3> verts = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<Vector3> norms = new List<Vector3>(); List<int> tris = new List<int>();
            Vector3[] sv = plankMesh.vertices; Vector3[] sn = plankMesh.normals; Vector2[] su = plankMesh.uv; int[] st = plankMesh.triangles;
            for (int t = 0; t + 2 < st.Length; t += 3)
            {
                List<PointData> p = new List<PointData>(3);
                for (int k = 0; k < 3; k++) { int i=st[t+k]; p.Add(new PointData(sv[i], sn.Length>i?sn[i]:Vector3.up, su.Length>i?su[i]:Vector2.zero)); }
                List<PointData> inPts = new List<PointData>();
                for (int k = 0; k < p.Count; k++)
                {
                    PointData a=p[k], b=p[(k+1)%p.Count];
                    bool ai = positive ? a.v.z>=0f : a.v.z<=0f, bi = positive ? b.v.z>=0f : b.v.z<=0f;
                    if (ai) inPts.Add(a);
                    if (ai!=bi) inPts.Add(IntersectHalf(a,b));
                }
                if (inPts.Count >= 3)
                {
                    int first = verts.Count;
                    foreach (PointData q in inPts) { verts.Add(q.v); uvs.Add(q.uv); norms.Add(q.n); }
                    for (int k = 1; k + 1 < inPts.Count; k++) { tris.Add(first); tris.Add(first+k); tris.Add(first+k+1); }
                }
            }
            Mesh m = new Mesh { name = positive ? "WoodPlank_RightBroken" : "WoodPlank_LeftBroken" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetNormals(norms); m.SetTriangles(tris,0); m.RecalculateBounds(); return m;
        }
        private static void SpawnBrokenHalves(Transform boardPose)
        {
            for (int s=0;s<2;s++)
            {
                float side = s==0 ? -1f : 1f;
                GameObject piece = new GameObject("WoodPlank_BrokenHalf");
                piece.transform.position = boardPose.position; piece.transform.rotation = boardPose.rotation; piece.transform.localScale = boardPose.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = MakeHalfMesh(s==1);
                piece.AddComponent<MeshRenderer>().sharedMaterial = plankMat;
                var c = piece.AddComponent<BoxCollider>(); c.center=new Vector3(0,0,side*.30f); c.size=new Vector3(.28f,.06f,.59f);
                var rb = piece.AddComponent<Rigidbody>(); rb.mass=1.2f; rb.useGravity=true; rb.velocity=boardPose.right*(side*1.1f)+Vector3.up*.65f; rb.angularVelocity=boardPose.forward*(side*1.1f);
                TemporaryBrokenPieces.RemoveAll(p => p == null);
                TemporaryBrokenPieces.Add(piece);
                UnityEngine.Object.Destroy(piece, 8f);
            }
        }

        private static AudioClip GetMonsterImpactClip()
        {
            if (monsterDoorImpact != null) return monsterDoorImpact;
            try
            {
                AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (string name in PreferredImpactNames)
                {
                    monsterDoorImpact = clips.FirstOrDefault(c => c != null && string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
                    if (monsterDoorImpact != null) break;
                }
                if (!impactSearchLogged)
                {
                    impactSearchLogged = true;
                    plugin.DogLogger.LogInfo("[PLANK MONSTER SFX] " + (monsterDoorImpact != null ? monsterDoorImpact.name : "vanilla clip unavailable; fallback woodhammer.wav"));
                }
            }
            catch (Exception ex)
            {
                if (!impactSearchLogged) plugin.DogLogger.LogWarning("[PLANK MONSTER SFX] " + ex.Message);
                impactSearchLogged = true;
            }
            return monsterDoorImpact != null ? monsterDoorImpact : hammerTap;
        }

        private static void PlayMonsterImpact(BoardState board)
        {
            if (board == null || board.door == null) return;
            AudioClip clip = GetMonsterImpactClip();
            if (clip == null) return;
            Vector3 position = board.boardVisual != null ? board.boardVisual.position : board.door.transform.position;
            AudioSource.PlayClipAtPoint(clip, position, 0.9f);
        }

        // One-shot plank floor pickup/drop sounds.
        internal static void PlayFloorPickupSound(Vector3 location)
        {
            if (woodDrop != null) AudioSource.PlayClipAtPoint(woodDrop, location, .85f);
        }

        internal static void PlayFloorDropSound(Vector3 location)
        {
            if (woodDrop != null) AudioSource.PlayClipAtPoint(woodDrop, location, .85f);
        }

        private static void PlayAtDoor(AudioClip clip, DoorLock door)
        {
            if (clip == null || door == null) return;
            AudioSource.PlayClipAtPoint(clip, door.transform.position, .85f);
        }

        public static bool IsBoarded(DoorLock door)
        {
            if (door == null) return false;
            foreach (BoardState b in Boards.Values)
                if (b.door == door) return true;
            return false;
        }

        public static void ClearBoards()
        {
            foreach (BoardState b in Boards.Values)
            {
                if (b.effect != null && plugin != null) plugin.StopCoroutine(b.effect);
                if (b.root != null) UnityEngine.Object.Destroy(b.root);
            }
            foreach (GameObject piece in TemporaryBrokenPieces) if (piece != null) UnityEngine.Object.Destroy(piece);
            TemporaryBrokenPieces.Clear();
            Boards.Clear(); HitCooldown.Clear(); MonsterCooldown.Clear(); EnemySawBlockedTargetAt.Clear(); BoardTargets.Clear(); nextMonsterPoll = 0f;
        }
    }
}
