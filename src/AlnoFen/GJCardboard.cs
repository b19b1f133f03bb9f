/*
 * Implements a cardboard box that players wear to hide from enemies, either as a dedicated virtual
 * box kept in an extra HUD slot after its world object is despawned, or as a regular box held like
 * any other item. Clients turn input into one-byte request codes sent to the host, which changes
 * the authoritative per-player BoxState in ProcessRequest and pushes the result to other clients
 * through Broadcast and OnState. Tick is written to run every frame: it binds the message
 * handlers, reads input, rebroadcasts on a three-second timer and drives UpdateVisuals, the hold
 * pose and the slot UI. LateTick then places the first-person arms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace AlnoFen
{
    /// <summary>
    /// Every field is static, so on a host the request handler and the local presentation code read
    /// and write the same dictionaries for the host's own player.
    /// </summary>
    internal static class GJCardboard
    {
        /// <summary>
        /// Assigned only after registration succeeds in Initialize; IsCardboard compares against
        /// this reference, so every cardboard check returns false until then.
        /// </summary>
        internal static Item CardboardItem;

        /// <summary>
        /// After Initialize this holds the result of MakeTwoSidedInterior, so ground visuals and
        /// worn boxes share the split exterior and interior submeshes.
        /// </summary>
        private static Mesh mesh;
        private static Material material;
        private static Sprite icon;
        private static ManualLogSource log;
        /// <summary>
        /// The NetworkManager whose CustomMessagingManager currently holds both named handlers;
        /// Tick compares it with the singleton to notice a new or ended session.
        /// </summary>
        private static NetworkManager bound;
        /// <summary>
        /// Gates SendRequest and TryDirectStow, so no request is written before both handlers are
        /// registered on the current manager.
        /// </summary>
        private static bool handlersReady;
        /// <summary>
        /// Server-side unscaled time of the next periodic state rebroadcast; Tick pushes it three
        /// seconds ahead each time it fires.
        /// </summary>
        private static float nextSnapshot;
        /// <summary>
        /// Backquote state from the previous Tick; comparing against it turns a held key into a
        /// single toggle request on the press edge.
        /// </summary>
        private static bool wasPressed;
        /// <summary>
        /// Unscaled time before which no new local request is sent, giving a 0.18 to 0.2 second
        /// cooldown between clicks and key presses.
        /// </summary>
        private static float nextLocalAction;
        /// <summary>
        /// Seconds for a wear animation to go from 0 to 1; each frame moves progress by deltaTime /
        /// 0.82, e.g. about 0.0203 at 60 fps, so a full wear takes roughly 49 frames.
        /// </summary>
        private const float WearDuration = 0.82f;
        /// <summary>
        /// Non-uniform scale given to the box body while carried or worn, wider and taller than the
        /// ground prop; also exposed to third-person code through ThirdPersonBoxScale.
        /// </summary>
        private static readonly Vector3 WearableBoxScale =
            new Vector3(1.03f, 1.2f, 1.18f);
        /// <summary>
        /// Exterior and interior materials in submesh order; stays null until a split mesh has been
        /// built, and every reader falls back to the single exterior material.
        /// </summary>
        private static Material[] cardboardSurfaceMaterials;
        /// <summary>
        /// Seconds that must pass after the hide start in hiddenAt before IsLocalHidden reports
        /// true, which in turn gates forced crouching and bird impacts.
        /// </summary>
        internal const float HideCrouchDelay = 0.30f;
        /// <summary>
        /// Client ids whose crouch is being enforced by KeepCrouched; releasing only removes the id
        /// and leaves the player's crouch as it is.
        /// </summary>
        private static readonly HashSet<ulong> managedCrouch = new HashSet<ulong>();
        /// <summary>
        /// Unscaled time at which each player's concealment began; set on the client at click time
        /// and again from server state if missing.
        /// </summary>
        private static readonly Dictionary<ulong, float> hiddenAt = new Dictionary<ulong, float>();
        /// <summary>
        /// Per-player 0..1 wear animation of the dedicated box, present only while that box is
        /// selected.
        /// </summary>
        private static readonly Dictionary<ulong, float> wearProgress = new Dictionary<ulong, float>();
        /// <summary>
        /// Per-player 0..1 wear animation of a regular held box; entries are removed once they fall
        /// back to zero.
        /// </summary>
        private static readonly Dictionary<ulong, float> regularWearProgress = new Dictionary<ulong, float>();
        /// <summary>
        /// Reflection handles to non-public player fields; any of them may be null when the field
        /// does not exist, and every reader checks for null and for the expected type.
        /// </summary>
        private static readonly FieldInfo SprintMultiplier =
            AccessTools.Field(typeof(PlayerControllerB), "sprintMultiplier");
        private static readonly FieldInfo JumpingFlag =
            AccessTools.Field(typeof(PlayerControllerB), "isJumping");
        private static readonly FieldInfo FallingJumpFlag =
            AccessTools.Field(typeof(PlayerControllerB), "isFallingFromJump");
        private static readonly FieldInfo FallingFlag =
            AccessTools.Field(typeof(PlayerControllerB), "isFallingNoJump");
        /// <summary>
        /// Unscaled time of the last direct pickup request, used with directPendingObject to
        /// suppress repeated requests for the same object.
        /// </summary>
        private static float lastDirectPickup;
        /// <summary>
        /// Network id of the world box whose pickup request is awaiting a reply; ulong.MaxValue
        /// means none is pending.
        /// </summary>
        private static ulong directPendingObject = ulong.MaxValue;
        /// <summary>
        /// Both message names must match exactly on host and clients, because Tick registers
        /// handlers and SendRequest and Broadcast address messages by these strings.
        /// </summary>
        private const string RequestMessage = "gj.items.cardboard.035.request";
        private const string StateMessage = "gj.items.cardboard.035.state";
        /// <summary>
        /// Per-client box state keyed by actualClientId; Get creates entries on demand, so merely
        /// querying a player adds an entry that later loops will visit.
        /// </summary>
        private static readonly Dictionary<ulong, BoxState> states =
            new Dictionary<ulong, BoxState>();
        /// <summary>
        /// Root object of each player's dedicated box animation; its first child is the mesh body
        /// that renderers and arm placement read.
        /// </summary>
        private static readonly Dictionary<ulong, GameObject> visuals =
            new Dictionary<ulong, GameObject>();
        /// <summary>
        /// Per-player collision shell objects; RemoveCollisionShell destroys them and drops both
        /// this entry and the refresh timer.
        /// </summary>
        private static readonly Dictionary<ulong, GameObject> collisionShells =
            new Dictionary<ulong, GameObject>();
        private static readonly Dictionary<ulong, float> nextShellIgnoreRefresh =
            new Dictionary<ulong, float>();
        /// <summary>
        /// Interior gradient material for submesh 1; when it is null MakeTwoSidedInterior leaves
        /// meshes unsplit.
        /// </summary>
        private static Material darkerInterior;
        /// <summary>
        /// Last two-handed state applied by UpdateTwoHandPose, so animator triggers fire only on a
        /// change rather than every frame.
        /// </summary>
        private static bool customHoldPose;
        /// <summary>
        /// Local player's hand target positions captured once before the first pose change,
        /// restored when the box pose ends or the client is cleared.
        /// </summary>
        private static Vector3 originalLeftGrip;
        private static Vector3 originalRightGrip;
        private static bool originalGripPositionsSaved;
        /// <summary>
        /// Ordinary held item whose meshes were hidden while the dedicated box is selected, keyed
        /// by player, so the same item can be shown again later.
        /// </summary>
        private static readonly Dictionary<ulong, GrabbableObject> temporarilyHiddenHeldItems =
            new Dictionary<ulong, GrabbableObject>();

        /// <summary>
        /// HUD objects for the extra slot, created lazily by UpdateDedicatedSlotUI and destroyed in
        /// ClearClient.
        /// </summary>
        private static GameObject dedicatedSlotRoot;
        private static Image dedicatedSlotFrame;
        private static Image dedicatedSlotIcon;
        /// <summary>
        /// Set after the shop item is registered; a later Initialize call reloads assets but
        /// returns before creating a second item and prefab.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// The split ground mesh, also reused as the body of each dedicated box visual.
        /// </summary>
        internal static Mesh GroundVisualMesh { get { return mesh; } }
        // Uses the native cardboard_rear2 shell when present so observers see a textured back and interior.
        internal static Mesh ThirdPersonMesh
        {
            get
            {
                // Resolves plugin folder/Assets/cardboard_rear2.bin; every access calls LoadMesh
                // and MakeTwoSidedInterior again, producing a new Mesh instance when the split
                // applies and otherwise returning the shared ground mesh.
                string nativeRear = Path.Combine(
                    Path.Combine(
                        Path.GetDirectoryName(GJDogDollPlugin.Instance.Info.Location),
                        "Assets"),
                    "cardboard_rear2.bin");
                return File.Exists(nativeRear)
                    ? MakeTwoSidedInterior(RuntimeAssets.LoadMesh(nativeRear))
                    : mesh;
            }
        }
        internal static Material ThirdPersonMaterial { get { return material; } }
        internal static Material[] ThirdPersonMaterials
        {
            get
            {
                // Matches the submesh count of whichever mesh is in use: two materials after a
                // split, one otherwise.
                return cardboardSurfaceMaterials ??
                    new[] { material };
            }
        }
        /// <summary>
        /// Splits a mesh into exterior triangles (submesh 0) and interior triangles (submesh 1);
        /// interior corners get their own duplicated vertices with planar UVs, so the gradient
        /// texture is laid across the inside walls regardless of the original UVs while the
        /// exterior keeps them.
        /// </summary>
        private static Mesh MakeTwoSidedInterior(Mesh source)
        {
            // With no mesh or no interior material the input is returned unchanged and
            // cardboardSurfaceMaterials stays as it was.
            if (source == null || darkerInterior == null) return source;
            Vector3[] vertices = source.vertices;
            int[] triangles = source.triangles;
            List<int> outerTriangles = new List<int>(triangles.Length);
            List<int> innerTriangles = new List<int>(triangles.Length / 2);
            // Steps one triangle at a time; the i + 2 bound ignores a trailing incomplete triple.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 b = vertices[triangles[i + 1]];
                Vector3 c = vertices[triangles[i + 2]];
                Vector3 center = (a + b + c) / 3f;
                // The face normal comes from winding order, (b - a) x (c - a), not from stored
                // vertex normals, so classification depends on how triangles are wound.
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                // Only actual inward walls—plus the native ceiling tape and actual
                // back-bottom inner surface—are classified as interior.
                bool lateralInterior = center.y > 0.2f &&
                    (Mathf.Abs(normal.x) > 0.5f || Mathf.Abs(normal.z) > 0.5f) &&
                    normal.x * center.x + normal.z * center.z < -0.28f;
                // The lateral test above treats a wall as interior when its horizontal normal
                // points back toward the box's vertical axis: a wall at x = 0.8 with normal (-1,
                // 0, 0) scores -0.8 and is interior, while the outer face with normal (1, 0, 0)
                // scores 0.8 and stays exterior. Ceiling tape here means faces above 0.68 that
                // point down.
                bool ceilingTape = center.y > 0.68f && normal.y < -0.62f;
                // Faces below 0.22 that point up count as interior floor; all three indices of a
                // triangle go to the same list, so both lists stay whole triples.
                bool backBottomInterior = center.y < 0.22f && normal.y > 0.62f;
                (lateralInterior || ceilingTape || backBottomInterior
                    ? innerTriangles : outerTriangles).Add(triangles[i]);
                (lateralInterior || ceilingTape || backBottomInterior
                    ? innerTriangles : outerTriangles).Add(triangles[i + 1]);
                (lateralInterior || ceilingTape || backBottomInterior
                    ? innerTriangles : outerTriangles).Add(triangles[i + 2]);
            }
            // The original vertices, UVs and normals are copied unchanged so exterior indices stay
            // valid; interior vertices are appended after them.
            List<Vector3> dedicatedVertices = new List<Vector3>(vertices);
            List<Vector2> dedicatedUVs = new List<Vector2>(source.uv);
            List<Vector3> dedicatedNormals = new List<Vector3>(source.normals);
            List<int> dedicatedInnerTriangles = new List<int>(innerTriangles.Count);

            // Each interior corner becomes a new vertex even when shared, so its planar UV never
            // clashes with the exterior UV at the same position; for example 100 interior
            // triangles add 300 vertices.
            for (int i = 0; i + 2 < innerTriangles.Count; i += 3)
            {
                Vector3 a = vertices[innerTriangles[i]];
                Vector3 b = vertices[innerTriangles[i + 1]];
                Vector3 c = vertices[innerTriangles[i + 2]];
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                for (int corner = 0; corner < 3; corner++)
                {
                    int sourceIndex = innerTriangles[i + corner];
                    Vector3 local = vertices[sourceIndex];
                    float u;
                    float v;
                    // The projection plane follows the dominant axis of the face normal, and
                    // InverseLerp clamps coordinates to 0..1 over the box extents; a side-wall
                    // vertex at z = 0, y = 1.15 maps to u = 0.5, v = 1.
                    if (Mathf.Abs(normal.x) > 0.5f)
                    {
                        // side-left / side-right
                        u = Mathf.InverseLerp(-0.54f, 0.54f, local.z);
                        // Height range 0.04 to 1.15 spans the box walls, so v runs bottom to top
                        // on every wall.
                        v = Mathf.InverseLerp(0.04f, 1.15f, local.y);
                    }
                    else if (Mathf.Abs(normal.z) > 0.5f)
                    {
                        // back-top / front-bottom
                        u = Mathf.InverseLerp(-0.81f, 0.81f, local.x);
                        // Front and back walls use x across the wider 1.62 extent instead of z.
                        v = Mathf.InverseLerp(0.04f, 1.15f, local.y);
                    }
                    else
                    {
                        // ceiling tape / inner floor
                        u = Mathf.InverseLerp(-0.81f, 0.81f, local.x);
                        // Horizontal faces use x and z, so the floor and ceiling are mapped as a
                        // top-down plane.
                        v = Mathf.InverseLerp(-0.54f, 0.54f, local.z);
                    }
                    // The new vertex index is the list count minus one right after the add, which
                    // is what the interior triangle list records.
                    dedicatedVertices.Add(local);
                    dedicatedUVs.Add(new Vector2(u, v));
                    // The stored vertex normal of the source corner is copied, not the computed
                    // face normal.
                    dedicatedNormals.Add(source.normals[sourceIndex]);
                    dedicatedInnerTriangles.Add(dedicatedVertices.Count - 1);
                }
            }

            // The copy is edited instead of the loaded source mesh, then cleared so its old
            // buffers do not mix with the rebuilt ones.
            Mesh runtime = UnityEngine.Object.Instantiate(source);
            runtime.name = "GJ_Cardboard_Exterior_InnerGradient";
            runtime.Clear();
            runtime.SetVertices(dedicatedVertices);
            runtime.SetUVs(0, dedicatedUVs);
            runtime.SetNormals(dedicatedNormals);
            // The submesh count must be two before triangles are assigned to index 1.
            runtime.subMeshCount = 2;
            // Bounds calculation is skipped per submesh and done once afterwards with
            // RecalculateBounds.
            runtime.SetTriangles(outerTriangles.ToArray(), 0, false);
            runtime.SetTriangles(dedicatedInnerTriangles.ToArray(), 1, false);
            runtime.RecalculateBounds();

            // Side effect: publishes the two-material array used by ApplySurfaceMaterials and
            // ThirdPersonMaterials, ordered to match submesh 0 and 1.
            cardboardSurfaceMaterials = new[] { material, darkerInterior };
            log?.LogInfo("[CARDBOARD INTERIOR] outer triangles=" +
                (outerTriangles.Count / 3) +
                " inner triangles=" + (innerTriangles.Count / 3) +
                " (dark on every view, even while carried)");
            return runtime;
        }
        /// <summary>
        /// Assigns the split materials when available, otherwise a one-element array with the
        /// exterior material; null renderers are skipped.
        /// </summary>
        private static void ApplySurfaceMaterials(MeshRenderer renderer)
        {
            if (renderer != null)
            {
                renderer.sharedMaterials = cardboardSurfaceMaterials ??
                    new[] { material };
            }
        }
        internal static Vector3 ThirdPersonBoxScale { get { return WearableBoxScale; } }

        /// <summary>
        /// True when the player has the dedicated box and it is the active slot; Get creates an
        /// empty state for unknown ids.
        /// </summary>
        internal static bool IsThirdPersonDedicatedSelected(PlayerControllerB p)
        {
            return p != null && Get(p.actualClientId).Owns &&
                Get(p.actualClientId).Selected;
        }

        /// <summary>
        /// Covers both concealment forms, dedicated Hidden and regular RegularHidden, without
        /// checking wear progress.
        /// </summary>
        internal static bool IsThirdPersonHidden(PlayerControllerB p)
        {
            return p != null && (Get(p.actualClientId).Hidden ||
                Get(p.actualClientId).RegularHidden);
        }

        /// <summary>
        /// Third-person code reads the regular-box animation when the dedicated box is not selected
        /// and the dedicated animation otherwise; missing entries read as 0.
        /// </summary>
        internal static float GetThirdPersonWearProgress(ulong id)
        {
            if (!Get(id).Selected)
            {
                float regularProgress;
                return regularWearProgress.TryGetValue(id, out regularProgress)
                    ? regularProgress : 0f;
            }
            return GetWearProgress(id);
        }

        internal static bool IsRegularBoxHidden(PlayerControllerB p)
        {
            return p != null && Get(p.actualClientId).RegularHidden;
        }

        /// <summary>
        /// Uses TryGetValue, so unlike Get it does not add a state entry for an unknown player.
        /// </summary>
        internal static bool OwnsDedicatedBox(ulong playerId)
        {
            BoxState s;
            return states.TryGetValue(playerId, out s) && s.Owns;
        }

        /// <summary>
        /// Returns the renderer on the first child of the player's dedicated visual, or null when
        /// no dedicated visual exists yet.
        /// </summary>
        internal static Renderer GetThirdPersonSourceBoxRenderer(ulong id)
        {
            GameObject visual;
            if (!visuals.TryGetValue(id, out visual) || visual == null ||
                visual.transform.childCount == 0) return null;
            return visual.transform.GetChild(0).GetComponent<Renderer>();
        }

        /// <summary>
        /// Returns false when the field is missing, is not a bool or cannot be read, so an
        /// unreadable flag never blocks concealment by itself.
        /// </summary>
        private static bool IsAirborneFlag(PlayerControllerB player, FieldInfo field)
        {
            if (field == null || field.FieldType != typeof(bool)) return false;
            try { return (bool)field.GetValue(player); }
            catch { return false; }
        }

        /// <summary>
        /// Concealment may begin only on the ground: space held, any of three airborne flags, or an
        /// ungrounded CharacterController blocks it.
        /// </summary>
        public static bool CanBeginConcealment(PlayerControllerB player)
        {
            if (player == null) return false;

            // SPACE (jump) may begin before vanilla exposes the airborne flags.
            // Mid-air starts or jumps fail.
            var keyboard = Keyboard.current;
            // Holding space counts as a jump even before the airborne flags turn on.
            if (keyboard != null && keyboard.spaceKey != null && keyboard.spaceKey.isPressed) return false;
            if (IsAirborneFlag(player, JumpingFlag) ||
                IsAirborneFlag(player, FallingJumpFlag) ||
                IsAirborneFlag(player, FallingFlag)) return false;

            // Looks on the player first and then in its children; when no CharacterController is
            // found at all the player is treated as grounded.
            var controller = player.GetComponent<CharacterController>();
            if (controller == null) controller = player.GetComponentInChildren<CharacterController>();
            return controller == null || controller.isGrounded;
        }

        /// <summary>
        /// True while either Ctrl key is down; false when no keyboard is present.
        /// </summary>
        private static bool CrouchKeyHeld()
        {
            var keyboard = Keyboard.current;
            return keyboard != null &&
                ((keyboard.leftCtrlKey != null && keyboard.leftCtrlKey.isPressed) ||
                (keyboard.rightCtrlKey != null && keyboard.rightCtrlKey.isPressed));
        }

        /// <summary>
        /// Only the local player's id is removed; for remote players this does nothing.
        /// </summary>
        private static void ReleaseManagedCrouch(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player)) return;
            managedCrouch.Remove(player.actualClientId);
            // Never call Crouch(false) here. We merely stop enforcing.
        }


        /// <summary>
        /// Missing entries read as 0, meaning fully unworn.
        /// </summary>
        private static float GetWearProgress(ulong playerId)
        {
            float progress; return wearProgress.TryGetValue(playerId, out progress) ? progress : 0f;
        }

        /// <summary>
        /// Identity check against the registered Item asset; any other item, or any item before
        /// registration, returns false.
        /// </summary>
        internal static bool IsCardboard(GrabbableObject item)
        {
            return item != null && CardboardItem != null && item.itemProperties == CardboardItem;
        }

        /// <summary>
        /// Loads audio, meshes, materials and icon, then builds and registers the shop item once;
        /// audio sits in its own try so an audio failure still lets the box be registered.
        /// </summary>
        internal static void Initialize(GJDogDollPlugin plugin)
        {
            log = plugin.DogLogger;
            try
            {
                GJCardboardAudio.Initialize(Path.Combine(
                    Path.GetDirectoryName(plugin.Info.Location), "Assets"));
            }
            catch (Exception ex)
            {
                log.LogWarning("[CARDBOARD AUDIO] " + ex.Message);
            }
            try
            {
                // Mesh and materials come from the Assets folder beside the plugin, while the icon
                // at 325 is read from the plugin folder itself.
                string assets = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "Assets");
                mesh = RuntimeAssets.LoadMesh(Path.Combine(assets, "cardboard.bin"));
                material = RuntimeAssets.LoadMaterial(Path.Combine(assets, "cardboard.png"));
                // Disables back-face culling through whichever property the shader exposes, so the
                // cardboard is drawn from both sides.
                if (material != null)
                {
                    if (material.HasProperty("_DoubleSidedEnable"))
                        material.SetFloat("_DoubleSidedEnable", 1f);
                    if (material.HasProperty("_CullMode"))
                        material.SetFloat("_CullMode", 0f);
                    if (material.HasProperty("_Cull"))
                        material.SetFloat("_Cull", 0f);
                }
                // The interior material must be loaded before MakeTwoSidedInterior runs at 329,
                // otherwise the split is skipped.
                darkerInterior = RuntimeAssets.LoadMaterial(Path.Combine(
                    assets, "cardboard_inner_gradient.png"));
                if (darkerInterior != null)
                {
                    darkerInterior.name = "GJ_Cardboard_Interior_3DGradient_080";
                    if (darkerInterior.HasProperty("_DoubleSidedEnable"))
                        darkerInterior.SetFloat("_DoubleSidedEnable", 1f);
                    if (darkerInterior.HasProperty("_CullMode"))
                        darkerInterior.SetFloat("_CullMode", 0f);
                    if (darkerInterior.HasProperty("_Cull"))
                        darkerInterior.SetFloat("_Cull", 0f);
                }
                icon = RuntimeAssets.LoadSprite(Path.Combine(
                    Path.GetDirectoryName(plugin.Info.Location), "cardboard_icon.png"));
                // Throwing here lands in the outer catch, which logs an error; nothing is
                // registered and CardboardItem stays null.
                if (mesh == null || material == null)
                    throw new Exception("Missing cardboard mesh/material");
                // Replaces the loaded mesh with its split version and, as a side effect, sets
                // cardboardSurfaceMaterials.
                mesh = MakeTwoSidedInterior(mesh);
                // Asset reloads above still happen on repeated calls; only item and prefab
                // creation are skipped.
                if (registered) return;

                Item item = ScriptableObject.CreateInstance<Item>();
                item.name = "GJ_Cardboard_Item";
                item.itemName = "Cardboard";
                // Credit value and the shop price passed at 391 are both 25.
                item.creditsWorth = 25;
                item.isScrap = false;
                item.weight = 1.00f;
                item.twoHanded = false;
                // Inventory treats the box as one-handed while the player animation uses the
                // two-handed hold.
                item.twoHandedAnimation = true;
                item.disallowUtilitySlot = true;
                item.requiresBattery = false;
                item.itemIcon = icon;
                item.toolTips = Array.Empty<string>();
                item.positionOffset = new Vector3(0f, 0f, 0f);

                // Creates a networked prefab through LethalLib; the prefab name is what clients
                // use to match spawned instances.
                GameObject prefab = NetworkPrefabs.CreateNetworkPrefab(
                    "GJ_CompanySupplyBox_v035");
                if (prefab != null && prefab.GetComponent<NetworkObject>() != null)
                {
                    // DontDestroyWithOwner is set through reflection on the NetworkObject, so a
                    // spawned box is not destroyed when its owning client leaves; if the field is
                    // absent this is skipped.
                    FieldInfo dontDestroyWithOwnerField = AccessTools.Field(
                        prefab.GetComponent<NetworkObject>().GetType(), "DontDestroyWithOwner");
                    if (dontDestroyWithOwnerField != null)
                        dontDestroyWithOwnerField.SetValue(
                            prefab.GetComponent<NetworkObject>(), true);
                }
                prefab.name = "GJ_CompanySupplyBox_v035";
                // Uses the Props layer only if the project defines it; the tag assignment is
                // wrapped because Unity throws for a tag that is not defined.
                int layer = LayerMask.NameToLayer("Props");
                if (layer >= 0) prefab.layer = layer;
                try { prefab.tag = "PhysicsProp"; } catch { }
                // The visual child's scale 0.91, height 0.34 and -18 degree tilt are the same
                // ground pose that UpdateExtraHeldBoxVisuals restores at 1097 to 1099, so the two
                // places must be changed together.
                GameObject visual = new GameObject("Cardboard_Visual");
                visual.transform.SetParent(prefab.transform, false);
                float nativeCardboardPlusGScale = 0.91f;
                visual.transform.localScale = Vector3.one * nativeCardboardPlusGScale;
                visual.transform.localPosition = new Vector3(0f, 0.34f, 0f);
                visual.transform.localRotation = Quaternion.Euler(0f, 0f, -18f);
                GJCardboardGround.ApplyTo(visual.transform);
                visual.layer = prefab.layer;
                visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                visual.AddComponent<GJCardboardGroundVisual>();
                ApplySurfaceMaterials(visual.AddComponent<MeshRenderer>());

                // Collider covers the whole box, centred 0.7 up so its bottom sits near the prefab
                // origin.
                BoxCollider col = prefab.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.7f, 0f);
                col.size = new Vector3(2.10f, 1.39f, 1.63f);
                // Kinematic with no gravity, so physics never moves the box; X and Z rotation are
                // also frozen.
                Rigidbody rb = prefab.AddComponent<Rigidbody>();
                rb.mass = 0.2f;
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
                // Fully 3D audio source that does not play on spawn.
                AudioSource boxAudio = prefab.AddComponent<AudioSource>();
                boxAudio.playOnAwake = false;
                boxAudio.spatialBlend = 1f;

                // The box is an ordinary grabbable prop that enemies cannot pick up.
                GrabbableObject grabbable = prefab.AddComponent<PhysicsProp>();
                grabbable.itemProperties = item;
                grabbable.grabbable = true;
                grabbable.grabbableToEnemies = false;
                // Linking the prefab to the item lets ProcessRequest spawn a new world box when a
                // dedicated box is dropped.
                item.spawnPrefab = prefab;
                CardboardItem = item;

                LethalLib.Modules.Items.RegisterShopItem(item, 25);
                registered = true;
            }
            catch (Exception ex) { log.LogError("[CARDBOARD REGISTER] " + ex); }
        }

        /// <summary>
        /// Lazily creates and stores a state, so callers never receive null and every queried id
        /// gains an entry.
        /// </summary>
        private static BoxState Get(ulong id)
        {
            BoxState s; if (!states.TryGetValue(id, out s)) { s = new BoxState(); states[id] = s; } return s;
        }

        /// <summary>
        /// Linear search of allPlayerScripts by actualClientId; returns null before a round object
        /// or player list exists.
        /// </summary>
        private static PlayerControllerB Player(ulong id)
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || round.allPlayerScripts == null ? null :
                round.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == id);
        }

        /// <summary>
        /// True only for the controller this game instance is playing as.
        /// </summary>
        private static bool IsLocal(PlayerControllerB p)
        {
            return GameNetworkManager.Instance != null &&
                GameNetworkManager.Instance.localPlayerController == p;
        }


        /// <summary>
        /// Called when the vanilla slot changes; ignored while the box is worn or still mostly
        /// worn, so slot changes cannot take it off mid-wear.
        /// </summary>
        internal static void OnVanillaItemSlotSwitched(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player) || IsLocalBoxHidden(player)) return;

            // Selecting any other slot takes the BOX out of hand while preserving
            // virtual ownership.
            if (Get(player.actualClientId).Selected) SelectVanillaSlot(player);
        }
        /// <summary>
        /// Handles E on a world cardboard box by asking the server to move it into the dedicated
        /// slot; returns true when a request was sent or is still pending for that object, false to
        /// leave the press to normal pickup.
        /// </summary>
        internal static bool TryDirectStow(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player) || !handlersReady ||
                player.isPlayerDead || player.inTerminalMenu ||
                player.inSpecialInteractAnimation) return false;
            if (IsLocalBoxHidden(player)) return false;
            // A player holds at most one dedicated box, so any pending pickup is dropped and the
            // press goes to vanilla.
            if (Get(player.actualClientId).Owns) { directPendingObject = ulong.MaxValue; return false; }

            // Prefer vanilla's hovered item; otherwise take the nearest world cardboard
            // along the view ray.
            GrabbableObject vanillaHover = null;
            try
            {
                // Reads the game's private hovered-item field by reflection; any failure leaves
                // vanillaHover null and falls through to the raycast.
                FieldInfo hoverField = AccessTools.Field(typeof(PlayerControllerB), "hoveringOverItem");
                if (hoverField != null)
                    vanillaHover = hoverField.GetValue(player) as GrabbableObject;
            }
            catch { }
            Camera camera = player.gameplayCamera;
            if (!IsCardboard(vanillaHover) && camera != null)
            {
                // RaycastAll returns hits in no particular order, so they are sorted by distance
                // and the nearest unheld cardboard box wins; trigger colliders are included.
                RaycastHit[] hits = Physics.RaycastAll(
                    camera.transform.position, camera.transform.forward, 3.5f,
                    -1, QueryTriggerInteraction.Collide);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    GrabbableObject candidate = hit.collider == null ? null :
                        hit.collider.GetComponentInParent<GrabbableObject>();
                    if (IsCardboard(candidate) && !candidate.isHeld)
                    {
                        vanillaHover = candidate;
                        break;
                    }
                }
            }
            // 12.25 is 3.5 squared, matching the ray length; ProcessRequest checks the same
            // distance on the server.
            if (!IsCardboard(vanillaHover) || vanillaHover.playerHeldBy != null ||
                (vanillaHover.isHeld && !vanillaHover.reachedFloorTarget) ||
                (vanillaHover.transform.position - player.transform.position).sqrMagnitude > 12.25f)
                return false;

            NetworkObject no = vanillaHover.GetComponent<NetworkObject>();
            if (no == null || !no.IsSpawned) return false;
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.SpawnManager == null) return false;
            // A runtime deferred-destroy can transiently leave no.IsSpawned true after the
            // registry has removed it. Its ID must then be rejected, but vanilla E
            // must remain free to process the real ship item in the same frame.
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(
                no.NetworkObjectId, out NetworkObject registered) ||
                registered != no)
            {
                log?.LogWarning("[ELNEVEX PICKUP43] Stale BOX object=" + no.NetworkObjectId +
                    " found in scene but not in current spawned registry; vanilla E retained.");
                return false;
            }

            // A repeat press on the same object within 1.3 seconds is consumed without a second
            // request; Tick clears the pending id after 1 second, so in practice the window is
            // about one second.
            if (directPendingObject == no.NetworkObjectId &&
                Time.unscaledTime - lastDirectPickup < 1.30f) return true;
            directPendingObject = no.NetworkObjectId;
            lastDirectPickup = Time.unscaledTime;
            // Immediate local feedback; the authoritative state remains driven by
            // the server reply.
            GJCardboardAudio.PlayPickupEarly(player.transform.position);
            // Action 0 carries the world object's network id; all other actions send 0.
            SendRequest(0, no.NetworkObjectId);
            return true;
        }

        /// <summary>
        /// Matches by lower-cased class name or enemy display name, so renamed or variant
        /// leviathans are still recognised.
        /// </summary>
        private static bool IsLeviathan(EnemyAI enemy)
        {
            if (enemy == null) return false;
            string type = enemy.GetType().Name.ToLowerInvariant();
            string name = enemy.enemyType != null ? (enemy.enemyType.enemyName ?? "").ToLowerInvariant() : "";
            return type.Contains("sandworm") || name.Contains("earth leviathan") || name.Contains("leviathan") || name.Contains("sand worm");
        }

        // Must be true only for a hostile already aimed at this player BEFORE wear.
        internal static bool WasAggroBeforeHide(EnemyAI enemy, PlayerControllerB player)
        {
            // Looks up the enemy's network id in the snapshot taken when the player hid; enemies
            // without a NetworkObject always return false.
            if (enemy == null || player == null) return false;
            NetworkObject no = enemy.GetComponent<NetworkObject>();
            return no != null && Get(player.actualClientId).AggroBeforeHide.Contains(no.NetworkObjectId);
        }

        /// <summary>
        /// Decides whether an enemy should overlook this player while either box form is worn; not
        /// hidden, a null argument, a leviathan or a GiantKiwiAI always returns false.
        /// </summary>
        internal static bool ShouldIgnore(EnemyAI enemy, PlayerControllerB player)
        {
            if (enemy is GiantKiwiAI) return false;
            if (enemy == null || player == null || (!Get(player.actualClientId).Hidden && !Get(player.actualClientId).RegularHidden) || IsLeviathan(enemy)) return false;

            // While concealed, clear only birds that were not already hostile.
            // Hostile ownership is captured at hide start.
            if (enemy is BaboonBirdAI) return !WasAggroBeforeHide(enemy, player);
            // Bracken, old birds and Feiopar always ignore a concealed player.
            if (enemy is FlowermanAI || enemy is RadMechAI ||
                GJCardboardFeioparStealth.IsFeiopar(enemy)) return true;

            // Other AI only forgive players they were not already aimed at before hiding.
            return !WasAggroBeforeHide(enemy, player);
        }
        /// <summary>
        /// Lets a nearby enemy still physically hit a concealed local player: the enemy must be
        /// alive, out of its vent, unstunned, on the same side of the facility and within 3.7
        /// units, and the player alive, controlled, not in an enemy animation and sunk below 0.73.
        /// </summary>
        internal static bool AllowPhysicalAttack(EnemyAI enemy, PlayerControllerB player, bool inKillAnimation)
        {
            if (enemy == null || player == null || inKillAnimation || !IsLocal(player) ||
                (!Get(player.actualClientId).Hidden && !Get(player.actualClientId).RegularHidden) || enemy.isEnemyDead ||
                !enemy.ventAnimationFinished ||
                enemy.stunNormalizedTimer >= 0f || player.isPlayerDead ||
                !player.isPlayerControlled || player.inAnimationWithEnemy != null ||
                player.sinkingValue >= 0.73f || player.isInsideFactory == enemy.isOutside)
                    return false;
            // An outdoor enemy cannot reach a player inside the ship while the hangar doors are
            // closed.
            if (enemy.isOutside && player.isInHangarShipRoom &&
                StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed)
                    return false;
            return Vector3.Distance(player.transform.position, enemy.transform.position) < 3.7f;
        }


        /// <summary>
        /// Clears selection and hiding locally before the server replies, so following frames do
        /// not send action 5 again; does nothing unless the local player owns and has selected the
        /// dedicated box.
        /// </summary>
        private static void SelectVanillaSlot(PlayerControllerB player)
        {
            if (!IsLocal(player)) return;
            BoxState state = Get(player.actualClientId);
            if (!state.Owns || !state.Selected) return;
            state.Selected = false;
            state.Hidden = false;
            wearProgress.Remove(player.actualClientId);
            hiddenAt.Remove(player.actualClientId);
            SendRequest(5, 0UL);
            ReleaseManagedCrouch(player);
        }

        /// <summary>
        /// Switches the local player between the two-handed box hold and the normal hold, only when
        /// the desired state changes.
        /// </summary>
        private static void UpdateTwoHandPose(PlayerControllerB player)
        {
            if (player == null || player.playerBodyAnimator == null) return;
            BoxState state = Get(player.actualClientId);
            // A hidden dedicated box still counts as held until wear passes 0.72; for example
            // progress 0.8 while Hidden gives false.
            bool boxSelected = state.Owns && state.Selected &&
                (!state.Hidden || GetWearProgress(player.actualClientId) < 0.72f);
            bool actualCardboard = IsCardboard(ActualEquippedItem(player));
            bool shouldTwoHand = !IsNonCardboardEquipped(player) &&
                (boxSelected || actualCardboard);
            // Returns early when nothing changed, so triggers and grip writes happen only on
            // transitions.
            if (customHoldPose == shouldTwoHand) return;

            // Grip positions are saved once, before the first change, so the restore uses the
            // unmodified hand targets.
            if (!originalGripPositionsSaved && player.leftHandItemTarget != null &&
                player.rightArmProceduralTarget != null)
            {
                originalLeftGrip = player.leftHandItemTarget.localPosition;
                originalRightGrip = player.rightArmProceduralTarget.localPosition;
                originalGripPositionsSaved = true;
            }
            if (!shouldTwoHand && originalGripPositionsSaved)
            {
                if (player.leftHandItemTarget != null) player.leftHandItemTarget.localPosition = originalLeftGrip;
                if (player.rightArmProceduralTarget != null) player.rightArmProceduralTarget.localPosition = originalRightGrip;
            }
            customHoldPose = shouldTwoHand;
            try
            {
                // Keeps the two-handed flag if the actually held item itself uses a two-handed
                // animation.
                player.twoHandedAnimation = shouldTwoHand ||
                    (player.currentlyHeldObjectServer != null &&
                     player.currentlyHeldObjectServer.itemProperties.twoHandedAnimation);
                // Both triggers are reset first so a trigger left from an earlier switch cannot
                // fire after the new one.
                player.playerBodyAnimator.ResetTrigger("SwitchHoldAnimationTwoHanded");
                player.playerBodyAnimator.ResetTrigger("SwitchHoldAnimation");
                player.playerBodyAnimator.SetTrigger(shouldTwoHand ?
                    "SwitchHoldAnimationTwoHanded" : "SwitchHoldAnimation");
            }
            catch (Exception ex) { log.LogWarning("[CARDBOARD HANDS] " + ex.Message); }
        }

        /// <summary>
        /// Scans every live EnemyAI in the scene and collects the network ids of spawned enemies
        /// that target this player, or baboons already aware of it; the result becomes the aggro
        /// snapshot ShouldIgnore consults.
        /// </summary>
        private static HashSet<ulong> CaptureAggro(PlayerControllerB player)
        {
            HashSet<ulong> ids = new HashSet<ulong>();
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                bool hostile = enemy.targetPlayer == player;
                // A baboon can be aware of the player without targeting it yet.
                BaboonBirdAI baboon = enemy as BaboonBirdAI;
                if (!hostile) hostile = baboon != null &&
                    GJCardboardBaboonStealth.IsAwareOfPlayer(baboon, player);
                if (!hostile) continue;
                NetworkObject no = enemy.GetComponent<NetworkObject>();
                if (no != null && no.IsSpawned) ids.Add(no.NetworkObjectId);
            }
            return ids;
        }


        /// <summary>
        /// Tears down the old lobby: unregisters both handlers from the bound manager, clears
        /// client visuals and every state, and resets input and timing fields so the next Tick
        /// registers afresh.
        /// </summary>
        internal static void EndLobbySession43()
        {
            try
            {
                if (bound != null && bound.CustomMessagingManager != null)
                {
                    bound.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);
                    bound.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning("[ELNEVEX PICKUP43] Old-lobby handler disposal: " + ex.Message);
            }

            int stateCount = states.Count;
            try { ClearClient(); }
            catch (Exception ex) { log?.LogWarning("[ELNEVEX PICKUP43] Local UI reset: " + ex.Message); }
            states.Clear();
            bound = null;
            handlersReady = false;
            directPendingObject = ulong.MaxValue;
            lastDirectPickup = 0f;
            wasPressed = false;
            nextLocalAction = 0f;
            nextSnapshot = 0f;

            // Drop only this lobby's runtime cache.
            GJCardboardSaveBridge.ResetSession();
            GJVanillaShipVisibility44.ResetSession();
            log?.LogInfo("[ELNEVEX PICKUP43] Lobby exited; reset " + stateCount +
                " virtual box state(s) and 2 message registrations. Physical ship items untouched.");
        }

        /// <summary>
        /// Clears every virtual box at the start of a new run; the server broadcasts each state
        /// that changed before the dictionary is emptied, so clients receive all-false flags.
        /// </summary>
        internal static void ResetVirtualBoxesForNewRun()
        {
            foreach (var pair in states.ToArray())
            {
                BoxState state = pair.Value;
                bool changed = state.Owns || state.Hidden || state.Selected || state.RegularHidden;
                state.Owns = state.Hidden = state.Selected = state.RegularHidden = false;
                state.AggroBeforeHide.Clear();
                // Broadcast reads the same state object through Get, so it sends the cleared flags
                // and an empty aggro list.
                if (changed && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    Broadcast(pair.Key);
            }
            states.Clear();
            directPendingObject = ulong.MaxValue;
            hiddenAt.Clear();
            GJCardboardSaveBridge.ResetRun();
            ClearClient();
            log?.LogInfo("[ELNEVEX VANILLA RESET] Virtual boxes cleared; regular ship items remain vanilla-owned.");
        }

        /// <summary>
        /// Per-frame driver; the order matters: handler binding before input so requests can be
        /// sent, and input before visuals so this frame's state is drawn.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager network = NetworkManager.Singleton;
            // Without a listening manager all session data is dropped and no input is read.
            if (network == null || !network.IsListening || network.CustomMessagingManager == null)
            {
                GJCardboardSaveBridge.ResetSession();
                if (bound != null) { ClearClient(); states.Clear(); }
                bound = null; handlersReady = false; directPendingObject = ulong.MaxValue; return;
            }

            // Registers handlers on first use or when the singleton changed; state from a previous
            // manager is discarded first.
            if (!handlersReady || bound != network)
            {
                if (bound != null && bound != network) { ClearClient(); states.Clear(); }
                try
                {
                    network.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, OnRequest);
                    network.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, OnState);
                    bound = network; handlersReady = true;
                }
                catch (Exception ex) { log.LogWarning("[CARDBOARD NET] " + ex.Message); return; }
            }

            PlayerControllerB local = GameNetworkManager.Instance != null ?
                GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.isPlayerControlled && !local.isPlayerDead)
            {
                // Owning a dedicated box ends any pending pickup; otherwise a pending pickup older
                // than 1 second expires.
                if (Get(local.actualClientId).Owns) directPendingObject = ulong.MaxValue;
                else if (directPendingObject != ulong.MaxValue &&
                    Time.unscaledTime - lastDirectPickup > 1f) directPendingObject = ulong.MaxValue;
                if (Keyboard.current != null && Keyboard.current.eKey != null &&
                    Keyboard.current.eKey.wasPressedThisFrame)
                    TryDirectStow(local);
                // Box controls are ignored while the terminal, chat, quick menu, a special
                // interaction or the arm calibration is open.
                bool noInterfaceOpen = !GJCardboardNativeArms.IsCalibrationOpen &&
                    !local.inTerminalMenu && !local.isTypingChat &&
                    !local.inSpecialInteractAnimation &&
                    (local.quickMenuManager == null || !local.quickMenuManager.isMenuOpen);
                var kb = Keyboard.current;
                // isPressed rather than wasPressedThisFrame, paired with wasPressed at 725, so
                // holding the key toggles once.
                bool pressed = kb != null && kb.backquoteKey != null && kb.backquoteKey.isPressed;
                BoxState state = Get(local.actualClientId);
                // Number keys 1 to 4 or a scroll step count as picking a vanilla slot.
                bool slotKey = (kb != null && (
                    kb.digit1Key.wasPressedThisFrame || kb.digit2Key.wasPressedThisFrame ||
                    kb.digit3Key.wasPressedThisFrame || kb.digit4Key.wasPressedThisFrame)) ||
                    (Mouse.current != null && Mathf.Abs(Mouse.current.scroll.ReadValue().y) > 0.01f);
                // Picking a vanilla slot while the dedicated box is selected and not worn takes it
                // out of hand but keeps ownership.
                if (noInterfaceOpen && state.Selected && !IsLocalBoxHidden(local) && slotKey)
                    SelectVanillaSlot(local);
                if (state.Hidden && !state.Selected) SelectVanillaSlot(local);
                bool localCardboardHeld = IsRegularBoxEquipped(local);
                // Left click with a regular cardboard box in hand and no dedicated box selected
                // toggles regular concealment (action 6).
                if (noInterfaceOpen && Time.unscaledTime > nextLocalAction && !state.Selected && localCardboardHeld &&
                    Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                {
                        // Taking the box off is always allowed; putting it on requires the
                        // grounded checks in CanBeginConcealment.
                        if (state.RegularHidden || CanBeginConcealment(local))
                    {
                        // Start time is recorded at click time, before the server reply, so the
                        // crouch delay counts from the click.
                        if (!state.RegularHidden) hiddenAt[local.actualClientId] = Time.unscaledTime;
                    SendRequest(6, 0UL); nextLocalAction = Time.unscaledTime + 0.2f;
                    }
                }
                // Dedicated box controls in priority order: backquote edge toggles selection
                // (action 1), left click toggles wearing (action 2, unless the arm calibration
                // blocks clicks), G drops it (action 3, only when not worn).
                if (noInterfaceOpen && Time.unscaledTime > nextLocalAction && state.Owns)
                {
                    if (pressed && !wasPressed && !IsLocalBoxHidden(local)) { SendRequest(1, 0UL); nextLocalAction = Time.unscaledTime + 0.18f; }
                    else if (state.Selected && !GJCardboardNativeArms.BlockBoxClick && Mouse.current != null &&
                        Mouse.current.leftButton.wasPressedThisFrame && (state.Hidden || CanBeginConcealment(local)))
                        { if (!state.Hidden) hiddenAt[local.actualClientId] = Time.unscaledTime; SendRequest(2, 0UL); nextLocalAction = Time.unscaledTime + 0.18f; }
                    else if (state.Selected && !state.Hidden && kb != null && kb.gKey.wasPressedThisFrame) { SendRequest(3, 0UL); nextLocalAction = Time.unscaledTime + 0.2f; }
                }
                // Updated every frame the local player is alive, so edge detection stays correct
                // even while controls are blocked.
                wasPressed = pressed;
                // Sprint is cancelled every frame while either box form is worn.
                if (state.Hidden || state.RegularHidden) SuppressHiddenSprint(local);
            }

            // Every 3 seconds the server resends each relevant state so clients that missed a
            // message converge.
            if (network.IsServer && Time.unscaledTime >= nextSnapshot)
            {
                nextSnapshot = Time.unscaledTime + 3f;
                foreach (var pair in states.ToArray())
                {
                    PlayerControllerB player = Player(pair.Key);
                    // Dead, uncontrolled or missing players lose every flag, and the cleared state
                    // is broadcast once.
                    if (player == null || player.isPlayerDead || !player.isPlayerControlled)
                    {
                        if (pair.Value.Owns || pair.Value.Hidden || pair.Value.RegularHidden)
                            { pair.Value.Owns = pair.Value.Hidden = pair.Value.Selected = pair.Value.RegularHidden = false; pair.Value.AggroBeforeHide.Clear(); Broadcast(pair.Key); }
                    }
                    else
                    {
                        // A regular concealment whose box is no longer equipped is cleared on the
                        // server, e.g. after the box was dropped or a slot was switched.
                        bool staleRegular = pair.Value.RegularHidden &&
                            !IsRegularBoxEquipped(player);
                        if (staleRegular)
                        {
                            pair.Value.RegularHidden = false;
                            pair.Value.AggroBeforeHide.Clear();
                        }
                        // Owners and regular hiders are rebroadcast every period; idle states are
                        // not sent.
                        if (staleRegular || pair.Value.Owns || pair.Value.RegularHidden)
                            Broadcast(pair.Key);
                    }
                }
            }
            // Visuals update for all tracked players even when there is no local player.
            UpdateVisuals(local);
            if (local != null && local.isPlayerControlled) UpdateTwoHandPose(local);
            UpdateDedicatedSlotUI(local);
        }

        /// <summary>
        /// On the host the request runs directly with the host's own client id; a client writes one
        /// action byte and an 8-byte object id and sends them reliably to the server. Codes: 0 take
        /// world box, 1 toggle selection, 2 toggle dedicated wear, 3 drop, 4 break, 5 deselect for
        /// a vanilla slot, 6 toggle regular wear.
        /// </summary>
        private static void SendRequest(byte action, ulong objId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !handlersReady) return;
            if (network.IsServer) { ProcessRequest(network.LocalClientId, action, objId); return; }
            using (FastBufferWriter w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            { w.WriteValueSafe(in action); w.WriteValueSafe(in objId);
              network.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced); }
        }

        /// <summary>
        /// Only the server handles requests; fields are read in the same order SendRequest writes
        /// them.
        /// </summary>
        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            reader.ReadValueSafe(out byte action); reader.ReadValueSafe(out ulong objId);
            ProcessRequest(sender, action, objId);
        }

        /// <summary>
        /// Applies one request for the sender, then broadcasts and plays sounds based on the before
        /// and after state; requests from dead or uncontrolled players are ignored.
        /// </summary>
        private static void ProcessRequest(ulong sender, byte action, ulong objId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer) return;
            PlayerControllerB player = Player(sender);
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;
            BoxState s = Get(sender);
            // Flags captured before the change decide which sound plays at the end.
            bool previousOwns = s.Owns;
            bool previousSelected = s.Selected;
            bool previousHidden = s.Hidden || s.RegularHidden;
            if (action == 0)
            {
                // A duplicate pickup is answered with a rebroadcast so the requesting client can
                // correct its view.
                if (s.Owns)
                {
                    log?.LogWarning("[ELNEVEX PICKUP43] Rejected BOX request: player already owns ~ slot; client=" + sender);
                    Broadcast(sender); return;
                }
                NetworkObject no;
                // The object must be in the current spawn registry; an id from an earlier session
                // is rejected.
                if (!network.SpawnManager.SpawnedObjects.TryGetValue(objId, out no) || no == null)
                { log?.LogWarning("[ELNEVEX PICKUP43] Rejected BOX request: unknown current-lobby NGO=" + objId); return; }
                GrabbableObject obj = no.GetComponent<GrabbableObject>();
                if (!IsCardboard(obj))
                { log?.LogWarning("[ELNEVEX PICKUP43] Rejected BOX request: wrong Item asset NGO=" + objId); return; }
                // The box must be loose, active, unheld and within 3.5 units of the player (12.25
                // squared).
                bool fresh = !obj.isHeld && !obj.isPocketed && !obj.deactivated &&
                    obj.playerHeldBy == null &&
                    (obj.transform.position - player.transform.position).sqrMagnitude <= 12.25f;
                if (!fresh)
                {
                    log?.LogWarning("[ELNEVEX PICKUP43] Rejected BOX request NGO=" + objId +
                        " held=" + obj.isHeld + " holder=" + (obj.playerHeldBy == null ? "none" : obj.playerHeldBy.actualClientId.ToString()) +
                        " pocketed=" + obj.isPocketed + " disabled=" + obj.deactivated +
                        " dist=" + Vector3.Distance(obj.transform.position, player.transform.position));
                    return;
                }
                // Ownership moves into the dedicated slot and the world object is despawned and
                // destroyed, so nobody else can take it.
                s.Owns = true; s.Hidden = false; s.Selected = true;
                s.AggroBeforeHide.Clear();
                if (no.IsSpawned) no.Despawn(true);
            }
            else if (action == 1)
            {
                // From worn, the toggle unwears and keeps the box selected; otherwise it flips
                // selection. Requests are ignored during regular concealment.
                if (!s.Owns || s.RegularHidden) return;
                if (s.Hidden) { s.Selected = true; s.Hidden = false; hiddenAt.Remove(sender); }
                else s.Selected = !s.Selected;
            }
            else if (action == 5)
            {
                // Selection and wearing end while ownership stays.
                if (!s.Owns || s.RegularHidden) return;
                s.Selected = false; s.Hidden = false; hiddenAt.Remove(sender);
                // Native slot switch to another item: ownership is kept.
                s.AggroBeforeHide.Clear();
                if (IsLocal(player)) ReleaseManagedCrouch(player);
            }
            else if (action == 6)
            {
                // Rejected while the dedicated box is selected, or unless the server sees this
                // player actually holding a cardboard item.
                if (s.Selected || !IsCardboard(player.currentlyHeldObjectServer) || !player.currentlyHeldObjectServer.isHeld || player.currentlyHeldObjectServer.playerHeldBy != player) return;
                s.RegularHidden = !s.RegularHidden;
                if (s.RegularHidden)
                {
                    // Hiding records its start time and the current aggro snapshot; unhiding
                    // clears both.
                    hiddenAt[sender] = Time.unscaledTime;
                    s.AggroBeforeHide = CaptureAggro(player);
                    if (IsLocal(player)) { EnterBoxLocal(player); }
                }
                else { hiddenAt.Remove(sender); s.AggroBeforeHide.Clear(); }
            }
            else if (action == 2)
            {
                // Only a selected dedicated box can be put on or taken off.
                if (!s.Owns || !s.Selected) return;
              s.Hidden = !s.Hidden;
              if (s.Hidden)
              {
                  // An existing start time is kept, so on the host the click time recorded in Tick
                  // wins.
                  if (!hiddenAt.ContainsKey(sender)) hiddenAt[sender] = Time.unscaledTime;
              }
              else { hiddenAt.Remove(sender); }
              // A fresh snapshot is taken on each hide; unhiding leaves an empty set.
              s.AggroBeforeHide = s.Hidden ? CaptureAggro(player) : new HashSet<ulong>();
              if (IsLocal(player) && s.Hidden) { EnterBoxLocal(player); }
            }
            else if (action == 3)
            {
                if (!s.Owns || !s.Selected || s.Hidden) return;
          // The drop point is 0.65 units ahead; a 5-unit downward ray from 1.5 above finds the
          // highest walkable surface (normal.y at least 0.55) no more than 0.4 above the player's
          // feet, skipping the player's own colliders.
          Vector3 p = player.transform.position + player.transform.forward * 0.65f;
          RaycastHit[] hits = Physics.RaycastAll(p + Vector3.up * 1.5f, Vector3.down,
              5f, -1, QueryTriggerInteraction.Ignore);
          float y = float.NegativeInfinity;
          foreach (RaycastHit h in hits)
              if (h.collider != null && !h.collider.transform.IsChildOf(player.transform)
                  && h.normal.y >= 0.55f && h.point.y <= player.transform.position.y + 0.4f
                  && h.point.y > y) y = h.point.y;
          // Without a valid hit the player's own height is used; 0.04 lifts the box off the
          // surface. Example: player at y 0, floor at 0 and a table at 0.9 gives the floor, so the
          // box spawns at 0.04.
          p.y = (y > float.NegativeInfinity ? y : player.transform.position.y) + 0.04f;
                try {
                  // A new world box is spawned from the registered prefab and handed to the save
                  // bridge; on any failure the state is left unchanged and nothing is broadcast.
                  UnityEngine.GameObject g = UnityEngine.Object.Instantiate(CardboardItem.spawnPrefab, p,
                     UnityEngine.Quaternion.identity); NetworkObject gno = g.GetComponent<NetworkObject>();
                    if (gno == null) { UnityEngine.Object.Destroy(g); return; }
                    gno.Spawn(false);
                    GrabbableObject spawned = g.GetComponent<GrabbableObject>();
                    if (spawned != null) GJCardboardSaveBridge.AttachVanillaShipDrop(player, spawned);
                }
                catch (Exception ex) { log.LogWarning("[CARDBOARD G DROP] " + ex); return; }
                // After a successful drop the player no longer owns a dedicated box.
                s.Owns = false; s.Hidden = false; s.Selected = false;
                s.AggroBeforeHide.Clear();
            }
            else if (action == 4)
            {
                // Break applies only while some box is worn.
                if (!s.Hidden && !s.RegularHidden) return;
                // Break: a worn dedicated box is lost; a worn regular box is only taken off.
                if (s.RegularHidden) s.RegularHidden = false;
                else { s.Hidden = false; s.Owns = false; s.Selected = false; }
                s.AggroBeforeHide.Clear();
            }
            else return;
            // The host plays sounds here; other clients play the matching sounds from OnState.
            Broadcast(sender);
            if (!previousOwns && s.Owns)
                GJCardboardAudio.PlayPickup(player.transform.position);
            bool currentHidden = s.Hidden || s.RegularHidden;
            if (!previousHidden && currentHidden)
                GJCardboardAudio.PlayHide(player.transform.position);
            // Lift plays only for wear toggles that ended concealment, not for breaks.
            if ((action == 2 || action == 6) && previousHidden && !s.Hidden && !s.RegularHidden)
                GJCardboardAudio.PlayLift(player.transform.position);
            if (action == 3 && previousOwns && previousSelected && !previousHidden && !s.Owns)
                GJCardboardAudio.PlayDrop(player.transform.position);
        }

        /// <summary>
        /// Sends a player's state to every connected client except the host itself. Layout: player
        /// id, four bools, a count and up to 64 aggro ids; 64 ids take 512 bytes, well within the
        /// 1152-byte buffer.
        /// </summary>
        private static void Broadcast(ulong playerId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || network.CustomMessagingManager == null) return;
            BoxState s = Get(playerId);
            foreach (ulong id in network.ConnectedClientsIds)
            {
                if (id == network.LocalClientId) continue;
                using (FastBufferWriter w = new FastBufferWriter(1152, Unity.Collections.Allocator.Temp))
                {
                    w.WriteValueSafe(in playerId); w.WriteValueSafe(in s.Owns); w.WriteValueSafe(in s.Hidden); w.WriteValueSafe(in s.Selected);
                    w.WriteValueSafe(in s.RegularHidden);
                    int count = Mathf.Min(64, s.AggroBeforeHide.Count); w.WriteValueSafe(in count);
                    foreach (ulong objectId in s.AggroBeforeHide.Take(count)) { ulong snapshot = objectId; w.WriteValueSafe(in snapshot); }
                    network.CustomMessagingManager.SendNamedMessage(StateMessage, id, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
        }

        /// <summary>
        /// Clients accept state only from the server; the host never applies its own broadcasts.
        /// </summary>
        private static void OnState(ulong sender, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong playerId); reader.ReadValueSafe(out bool owns);
            reader.ReadValueSafe(out bool hidden); reader.ReadValueSafe(out bool selected);
            reader.ReadValueSafe(out bool regularHidden);
            reader.ReadValueSafe(out int aggroCount);
            // Counts outside 0..64 are rejected before any state changes, mirroring the sender's
            // cap.
            if (aggroCount < 0 || aggroCount > 64) return;
            BoxState s = Get(playerId);
            bool previousOwns = s.Owns;
            bool previousSelected = s.Selected;
            bool previousHidden = s.Hidden || s.RegularHidden;
            // A hide start is recorded when the player becomes hidden and none is stored yet, and
            // cleared when neither flag is set.
            if (!previousHidden && (hidden && owns || regularHidden) && !hiddenAt.ContainsKey(playerId))
                hiddenAt[playerId] = Time.unscaledTime;
            else if (!hidden && !regularHidden) hiddenAt.Remove(playerId);
            // Normalises the received flags: Hidden and Selected require Owns, and RegularHidden
            // is dropped while the dedicated box is selected.
            s.Owns = owns; s.Hidden = hidden && owns; s.Selected = selected && owns;
            s.RegularHidden = regularHidden && (!s.Selected);
            s.AggroBeforeHide.Clear();
            for (int i = 0; i < aggroCount; i++)
            {
                reader.ReadValueSafe(out ulong objectId);
                s.AggroBeforeHide.Add(objectId);
            }
            PlayerControllerB statePlayer = Player(playerId);
            if (statePlayer != null)
            {
                if (!previousOwns && s.Owns)
                    GJCardboardAudio.PlayPickup(statePlayer.transform.position);
                bool currentHidden = s.Hidden || s.RegularHidden;
                if (!previousHidden && currentHidden)
                    GJCardboardAudio.PlayHide(statePlayer.transform.position);
                if (previousHidden && !currentHidden &&
                    ((s.Owns && s.Selected) || IsRegularBoxEquipped(statePlayer)))
                    GJCardboardAudio.PlayLift(statePlayer.transform.position);
                if (previousOwns && previousSelected && !previousHidden && !s.Owns)
                    GJCardboardAudio.PlayDrop(statePlayer.transform.position);
            }
            // On the transition into hiding, the client merges its own aggro snapshot with the
            // server's list.
            if (!previousHidden && (s.Hidden || s.RegularHidden))
            {
                PlayerControllerB p = Player(playerId);
                if (p != null) s.AggroBeforeHide.UnionWith(CaptureAggro(p));
                if (p != null && IsLocal(p)) EnterBoxLocal(p);
            }
        }


        private static void EnterBoxLocal(PlayerControllerB player)
        {
        }


        /// <summary>
        /// Ends the local player's concealment after damage or death: sends action 4, applies the
        /// same change locally at once, then removes crouch control, wear data and the visual with
        /// break particles.
        /// </summary>
        private static void BreakLocal()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || !IsLocalConcealing(player)) return;
            BoxState state = Get(player.actualClientId);
            // Read before the request: on the host it changes this same state at once.
            bool regular = state.RegularHidden;
            SendRequest(4, 0UL);
            // A regular box is only taken off; a worn dedicated box is lost entirely, matching the
            // server's action 4.
            if (regular) state.RegularHidden = false;
            else { state.Hidden = false; state.Owns = false; state.Selected = false; }
            ReleaseManagedCrouch(player);
            wearProgress.Remove(player.actualClientId);
            hiddenAt.Remove(player.actualClientId);
            DestroyVisual(player.actualClientId, true);
            ClearMask();
        }

        /// <summary>
        /// Removes a player's collision shell and dedicated visual; with particles, six thin
        /// cardboard-textured cubes burst from about 0.8 above the box and are destroyed after 3
        /// seconds.
        /// </summary>
        private static void DestroyVisual(ulong id, bool particles)
        {
            RemoveCollisionShell(id);
            GameObject visual;
            if (!visuals.TryGetValue(id, out visual) || visual == null) return;
            if (particles)
            {
                for (int i = 0; i < 6; i++)
                {
                    GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    piece.name = "CardboardBreakPiece";
                    piece.transform.position = visual.transform.position + Vector3.up * 0.8f +
                        UnityEngine.Random.insideUnitSphere * 0.35f;
                    piece.transform.localScale = new Vector3(0.2f, 0.025f, 0.28f);
                    var renderer = piece.GetComponent<Renderer>();
                    if (renderer != null) renderer.sharedMaterial = material;
                    Rigidbody body = piece.AddComponent<Rigidbody>();
                    body.mass = 0.04f;
                    body.AddForce(UnityEngine.Random.insideUnitSphere * 2f, ForceMode.Impulse);
                    UnityEngine.Object.Destroy(piece, 3f);
                }
            }
            UnityEngine.Object.Destroy(visual);
            visuals.Remove(id);
        }

        /// <summary>
        /// Places the first-person arms after the frame's movement: on the dedicated box body when
        /// it is selected and has a visual, otherwise on a held regular box's visual child; in any
        /// other case, or when the view is unavailable, the arms are hidden.
        /// </summary>
        internal static void LateTick()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ?
                GameNetworkManager.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || !player.isPlayerControlled ||
                player.gameplayCamera == null || !player.gameplayCamera.enabled ||
                player.inTerminalMenu || player.inSpecialInteractAnimation)
            { GJCardboardNativeArms.Hide(); return; }
            BoxState state = Get(player.actualClientId);
            GameObject visual;
            if (state.Owns && state.Selected && visuals.TryGetValue(player.actualClientId, out visual) &&
                visual != null && visual.transform.childCount > 0)
                GJCardboardNativeArms.Show(player, visual.transform,
                    visual.transform.GetChild(0), GetWearProgress(player.actualClientId));
            else
            {
                GrabbableObject held = player.currentlyHeldObjectServer;
                if (IsCardboard(held) && held.isHeld && !held.isPocketed &&
                    held.playerHeldBy == player)
                {
                    Transform displayed = held.transform.Find("Cardboard_Visual");
                    if (displayed != null)
                    {
                        float regularWear;
                        float wear = regularWearProgress.TryGetValue(
                            player.actualClientId, out regularWear) ? regularWear : 0f;
                        GJCardboardNativeArms.Show(player, displayed, displayed, wear);
                        return;
                    }
                }
                GJCardboardNativeArms.Hide();
            }
        }

        /// <summary>
        /// Keyed by item instance id; marks regular boxes whose visual was moved into a carry pose,
        /// so the ground pose is restored exactly once when the box is released.
        /// </summary>
        private static readonly Dictionary<int, bool> extraBoxHeldState = new Dictionary<int, bool>();
        /// <summary>
        /// Last hit time per bird, keyed by network id or instance id, for the 0.8 second cooldown
        /// in CanApplyBirdImpact.
        /// </summary>
        private static readonly Dictionary<ulong, float> fallbackHits = new Dictionary<ulong, float>();

        /// <summary>
        /// Positions the visual child of every held regular cardboard box for its holder and
        /// restores the ground pose once it is released.
        /// </summary>
        private static void UpdateExtraHeldBoxVisuals()
        {
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!IsCardboard(item)) continue;
                Transform mesh = item.transform.Find("Cardboard_Visual");
                if (mesh == null) continue;
                int id = item.GetInstanceID();
                bool held = item.isHeld && !item.isPocketed && item.playerHeldBy != null;
                PlayerControllerB holder = item.playerHeldBy;
                // When the holder has the dedicated box selected, this box's renderer is turned
                // off so only one box is drawn.
                bool dedicatedBoxOwnsPose = held && holder != null &&
                    Get(holder.actualClientId).Selected;
                // Avoid rendering the held box twice while the dedicated BOX owns the pose.
                MeshRenderer extraMesh = mesh.GetComponent<MeshRenderer>();
                if (extraMesh != null) extraMesh.forceRenderingOff = dedicatedBoxOwnsPose;
                if (held && !dedicatedBoxOwnsPose)
                {
                    PlayerControllerB extraHolder = item.playerHeldBy;
                    float regularWear;
                    float wear = regularWearProgress.TryGetValue(
                        extraHolder.actualClientId, out regularWear) ? regularWear : 0f;
                    // The local holder gets the first-person placement; other holders get a
                    // computed third-person carry.
                    if (IsLocal(extraHolder) && extraHolder.gameplayCamera != null)
                    {
                        GJCardboardGrip.PlaceViewBox(
                            extraHolder, mesh, mesh, wear);
                    }
                    else
                    {
                        // Same size, but placed in the native hands.
                        Quaternion boxRotation = GJCardboardGrip.CarryRotation(extraHolder);
                        // The offset scaled by WearableBoxScale is (0.824, 1.152, 0), moving the
                        // box centre from the eye position to in front of the body.
                        Vector3 extraLocalOffset = Vector3.Scale(new Vector3(
                            0.8f, 0.96f, 0f), WearableBoxScale);
                        // Uses the camera position when available, otherwise the player's position
                        // plus 1.56 up as an eye estimate.
                        Vector3 extraVisible = (extraHolder.gameplayCamera != null ?
                            extraHolder.gameplayCamera.transform.position :
                            extraHolder.transform.position + Vector3.up *
                            1.56f) +
                            extraHolder.transform.forward * 0.08f -
                            extraHolder.transform.up * 0.05f -
                            boxRotation * extraLocalOffset;
                        // Wear progress blends linearly from the carry position to the worn
                        // position; the dedicated box uses the eased value instead.
                        mesh.position = Vector3.Lerp(
                            GJCardboardGrip.ThirdPersonCarry(extraHolder),
                            extraVisible, wear);
                        mesh.rotation = boxRotation;
                        mesh.localScale = WearableBoxScale;
                    }
                    extraBoxHeldState[id] = true;
                }
                else if (!held && extraBoxHeldState.Remove(id))
                {
                    // Same pose as the prefab's visual child, so a dropped box looks as it did
                    // before pickup.
                    mesh.localPosition = new Vector3(0f, 0.34f, 0f);
                    mesh.localRotation = Quaternion.Euler(0f, 0f, -18f);
                    mesh.localScale = Vector3.one * 0.91f;
                }
            }
        }

        /// <summary>
        /// Advances both wear animations for every tracked player and builds, places or removes the
        /// dedicated box visuals.
        /// </summary>
        private static void UpdateVisuals(PlayerControllerB local)
        {
            foreach (var pair in states.ToArray())
            {
                // Regular wear heads toward 1 only while the player is flagged and still equips a
                // cardboard box.
                bool regularTarget = pair.Value.RegularHidden &&
                    IsRegularBoxEquipped(Player(pair.Key));
                float previousRegularWear;
                float nextRegularWear = Mathf.MoveTowards(
                    regularWearProgress.TryGetValue(pair.Key, out previousRegularWear) ?
                        previousRegularWear : 0f,
                    regularTarget ? 1f : 0f,
                    Time.unscaledDeltaTime / WearDuration);
                // Zero entries are removed, so a missing entry means not worn.
                if (nextRegularWear <= 0f) regularWearProgress.Remove(pair.Key);
                else regularWearProgress[pair.Key] = nextRegularWear;
                PlayerControllerB owner = Player(pair.Key);
                if (owner != null && IsLocal(owner))
                {
                    // The local player is held crouched while the regular box is going on or worn,
                    // and released once it has mostly come off (0.22 or lower).
                    if (regularTarget) KeepCrouched(owner);
                    else if (nextRegularWear <= 0.22f) ReleaseManagedCrouch(owner);
                }
            }
            UpdateExtraHeldBoxVisuals();
            foreach (var pair in states.ToArray())
            {
                PlayerControllerB player = Player(pair.Key);
                // Visuals exist only for a living player who owns and has selected the dedicated
                // box.
                bool active = pair.Value.Owns && pair.Value.Selected && player != null && !player.isPlayerDead;
                float progress = GetWearProgress(pair.Key);
                // An inactive player gets crouch control released, any hidden held item shown
                // again, and the visual removed.
                if (!active)
                {
                    if (player != null) ReleaseManagedCrouch(player);
                    GrabbableObject suppressedItem;
                    if (temporarilyHiddenHeldItems.TryGetValue(pair.Key, out suppressedItem))
                    {
                        try {
                            if (suppressedItem != null && !suppressedItem.isPocketed)
                                suppressedItem.EnableItemMeshes(true);
                        } catch { }
                        temporarilyHiddenHeldItems.Remove(pair.Key);
                    }
                    wearProgress.Remove(pair.Key);
                    DestroyVisual(pair.Key, false); RemoveCollisionShell(pair.Key); continue;
                }
                float target = pair.Value.Hidden ? 1f : 0f;
                // Eases toward 1 while worn and 0 otherwise at the WearDuration rate.
                progress = Mathf.MoveTowards(progress, target, Time.unscaledDeltaTime / WearDuration);
                wearProgress[pair.Key] = progress;
                // Smoothstep easing: progress 0.25 gives 0.0625 * 2.5 = 0.15625, so motion starts
                // and ends slowly.
                float eased = progress * progress * (3f - 2f * progress);
                bool isLocalView = IsLocal(player) && player.gameplayCamera != null;
                // Dedicated BOX selection hides the regular held item's meshes.
                GrabbableObject suppressedHeld = pair.Value.Selected && player != null ?
                    player.currentlyHeldObjectServer : null;
                // A held cardboard box is never suppressed here; UpdateExtraHeldBoxVisuals handles
                // it.
                GrabbableObject itemToSuppress = IsCardboard(suppressedHeld) ? null : suppressedHeld;
                GrabbableObject oldSuppressed;
                // If the held item changed, the previously hidden one is shown again before a new
                // one is hidden.
                if (temporarilyHiddenHeldItems.TryGetValue(pair.Key, out oldSuppressed) &&
                    oldSuppressed != itemToSuppress)
                {
                    try {
                        if (oldSuppressed != null && !oldSuppressed.isPocketed)
                            oldSuppressed.EnableItemMeshes(true);
                    } catch { }
                    temporarilyHiddenHeldItems.Remove(pair.Key);
                }
                if (itemToSuppress != null && !temporarilyHiddenHeldItems.ContainsKey(pair.Key))
                {
                    try {
                        itemToSuppress.EnableItemMeshes(false);
                        temporarilyHiddenHeldItems[pair.Key] = itemToSuppress;
                    } catch { }
                }
                GameObject root;
                // The root is built on first use: a body child with the ground mesh and two grip
                // markers on the flaps.
                if (!visuals.TryGetValue(pair.Key, out root) || root == null)
                {
                    root = new GameObject("GJ_CompanySupplyBox_WearAnimation_" + pair.Key);
                    GameObject mesh = new GameObject("RealCompanySupplyBox_Mesh");
                    mesh.transform.SetParent(root.transform, false);
                    mesh.AddComponent<MeshFilter>().sharedMesh = GroundVisualMesh;
                    ApplySurfaceMaterials(mesh.AddComponent<MeshRenderer>());
                    GameObject leftGrip = new GameObject("LeftHandGrip_LeftFlap");
                    leftGrip.transform.SetParent(mesh.transform, false);
                    leftGrip.transform.localPosition = GJCardboardGrip.LeftRimLocal;
                    GameObject rightGrip = new GameObject("RightHandGrip_RightFlap");
                    rightGrip.transform.SetParent(mesh.transform, false);
                    rightGrip.transform.localPosition = GJCardboardGrip.RightRimLocal;
                    visuals[pair.Key] = root;
                }
                // The body is always the first child, which other lookups rely on.
                Transform body = root.transform.GetChild(0);
                // The root is detached and reset every frame so placement is always in world
                // space.
                if (root.transform.parent != null) root.transform.SetParent(null, false);
                root.transform.localScale = Vector3.one;
                body.localScale = WearableBoxScale;
                body.localPosition = Vector3.zero;
                body.localRotation = Quaternion.identity;
                // First-person placement uses raw progress, while other players' view uses the
                // eased value.
                if (isLocalView)
                {
                    GJCardboardGrip.PlaceViewBox(player, root.transform, body, progress);
                }
                else
                {
                    Quaternion boxRotation = GJCardboardGrip.CarryRotation(player);
                    Vector3 visibleCenterOffset =
                        Vector3.Scale(new Vector3(0.8f, 0.96f, 0f),
                        WearableBoxScale);
                    Vector3 visibleCenter = (player.gameplayCamera != null ?
                        player.gameplayCamera.transform.position :
                        player.transform.position + Vector3.up *
                        1.56f) +
                        player.transform.forward * 0.08f -
                        player.transform.up * 0.05f -
                        boxRotation * visibleCenterOffset;
                    root.transform.SetPositionAndRotation(
                        Vector3.Lerp(GJCardboardGrip.ThirdPersonCarry(player),
                            visibleCenter, eased), boxRotation);
                }
                // Only the local view updates the hold pose and crouch; the crouch is released
                // once the box is off and progress is at or below 0.22.
                if (isLocalView)
                {
                    UpdateTwoHandPose(player);
                    if (pair.Value.Hidden) KeepCrouched(player);
                    if (!pair.Value.Hidden && progress <= 0.22f) ReleaseManagedCrouch(player);
                }
                // Reapplied every frame so the split materials take effect even if they were
                // created after the visual.
                ApplySurfaceMaterials(body.GetComponent<MeshRenderer>());
                UpdateCollisionShell(pair.Key, pair.Value.Hidden && progress >= 0.96f, player);
            }
        }

        /// <summary>
        /// Drops the local player's dedicated wear progress, so the next use starts unworn.
        /// </summary>
        private static void ClearMask()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null) wearProgress.Remove(local.actualClientId);
        }

        private static void RemoveCollisionShell(ulong id)
        {
            GameObject shell;
            if (collisionShells.TryGetValue(id, out shell))
            { if (shell != null) UnityEngine.Object.Destroy(shell); collisionShells.Remove(id); }
            nextShellIgnoreRefresh.Remove(id);
        }

        private static void UpdateCollisionShell(
            ulong id, bool hidden, PlayerControllerB player)
        {
            RemoveCollisionShell(id);
        }

        /// <summary>
        /// Adds a named child under the shell with a solid box collider at the given local centre
        /// and size.
        /// </summary>
        private static void MakePanel(GameObject shell, string name,
            Vector3 center, Vector3 size)
        {
            GameObject panel = new GameObject(name);
            panel.layer = 2; // Ignore Raycast
            panel.transform.SetParent(shell.transform, false);
            BoxCollider box = panel.AddComponent<BoxCollider>();
            box.center = center; box.size = size; box.isTrigger = false;
        }

        /// <summary>
        /// Resets all client-side presentation: arms, crouch control, hide times, HUD slot, grip
        /// positions, visuals, wear progress, hidden renderers and suppressed held items.
        /// </summary>
        private static void ClearClient()
        {
            GJCardboardNativeArms.Hide();
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ?
                GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null) ReleaseManagedCrouch(localPlayer);
            managedCrouch.Clear();
            hiddenAt.Clear();
            if (dedicatedSlotRoot != null) UnityEngine.Object.Destroy(dedicatedSlotRoot);
            dedicatedSlotRoot = null; dedicatedSlotFrame = null; dedicatedSlotIcon = null;
            ClearMask();
            extraBoxHeldState.Clear();
            foreach (ulong id in collisionShells.Keys.ToArray()) RemoveCollisionShell(id);

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (originalGripPositionsSaved && local != null)
            {
                if (local.leftHandItemTarget != null) local.leftHandItemTarget.localPosition = originalLeftGrip;
                if (local.rightArmProceduralTarget != null) local.rightArmProceduralTarget.localPosition = originalRightGrip;
            }
            originalGripPositionsSaved = false; customHoldPose = false;
            foreach (ulong id in visuals.Keys.ToArray()) DestroyVisual(id, false);
            wearProgress.Clear();
            regularWearProgress.Clear();
            // Turns rendering back on for every cardboard visual UpdateExtraHeldBoxVisuals may
            // have switched off.
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!IsCardboard(item)) continue;
                Transform mesh = item.transform.Find("Cardboard_Visual");
                MeshRenderer renderer = mesh != null ?
                    mesh.GetComponent<MeshRenderer>() : null;
                if (renderer != null) renderer.forceRenderingOff = false;
            }
            foreach (GrabbableObject suppressed in temporarilyHiddenHeldItems.Values)
            {
                try
                {
                    if (suppressed != null && !suppressed.isPocketed)
                        suppressed.EnableItemMeshes(true);
                }
                catch { }
            }
            temporarilyHiddenHeldItems.Clear();
        }


        internal static void DrawSlotHUD()
        {
        }

        /// <summary>
        /// Shows an extra HUD slot for an owned dedicated box by copying the last vanilla slot
        /// frame and placing it to the right; it is hidden when nothing is owned or the vanilla
        /// frames are missing.
        /// </summary>
        private static void UpdateDedicatedSlotUI(PlayerControllerB local)
        {
            bool owned = local != null && !local.isPlayerDead && Get(local.actualClientId).Owns;
            Image[] frames = HUDManager.Instance != null ? HUDManager.Instance.itemSlotIconFrames : null;
            if (!owned || frames == null || frames.Length == 0 ||
                frames[frames.Length - 1] == null)
            {
                if (dedicatedSlotRoot != null) dedicatedSlotRoot.SetActive(false);
                return;
            }

            Image lastFrame = frames[frames.Length - 1];
            if (dedicatedSlotRoot == null)
            {
                dedicatedSlotRoot = new GameObject("GJ_Cardboard_Separate_BOX_Slot",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                // Parented next to the vanilla slots, and re-parented at 1338 if the HUD rebuilt
                // them, so it shares their canvas layout.
                dedicatedSlotRoot.transform.SetParent(lastFrame.transform.parent, false);
                dedicatedSlotFrame = dedicatedSlotRoot.GetComponent<Image>();
                dedicatedSlotFrame.sprite = lastFrame.sprite;
                dedicatedSlotFrame.type = lastFrame.type;
                dedicatedSlotFrame.raycastTarget = false;

                GameObject img = new GameObject("BOX_Item_Icon",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                img.transform.SetParent(dedicatedSlotRoot.transform, false);
                RectTransform ir = img.GetComponent<RectTransform>();
                ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
                // The icon fills the frame minus a 5-pixel margin on each side.
                ir.offsetMin = new Vector2(5f, 5f); ir.offsetMax = new Vector2(-5f, -5f);
                dedicatedSlotIcon = img.GetComponent<Image>();
                dedicatedSlotIcon.sprite = icon;
                dedicatedSlotIcon.preserveAspect = true;
                dedicatedSlotIcon.raycastTarget = false;
            }
            if (dedicatedSlotRoot.transform.parent != lastFrame.transform.parent)
                dedicatedSlotRoot.transform.SetParent(lastFrame.transform.parent, false);
            dedicatedSlotRoot.SetActive(true);

            RectTransform rt = dedicatedSlotRoot.GetComponent<RectTransform>();
            RectTransform a = lastFrame.rectTransform;
            rt.anchorMin = a.anchorMin;
            rt.anchorMax = a.anchorMax;
            rt.pivot = a.pivot;
            rt.sizeDelta = a.sizeDelta;
            // The shift is the larger of 52 and the frame width plus 11: a 40-wide frame moves 52,
            // a 60-wide frame moves 71.
            rt.anchoredPosition = a.anchoredPosition + new Vector2(
                Mathf.Max(52f, a.rect.width + 11f), 0f);
            bool active = Get(local.actualClientId).Selected;
            // A gold frame marks the dedicated box as the active slot; grey means owned but not
            // selected.
            dedicatedSlotFrame.color = active ?
                new Color(0.92f, 0.76f, 0.4f, 0.98f) :
                new Color(0.55f, 0.55f, 0.55f, 0.92f);
            if (dedicatedSlotIcon != null)
            {
                dedicatedSlotIcon.sprite = icon;
                dedicatedSlotIcon.color = Color.white;
            }
        }

        /// <summary>
        /// Returns the item the player really has in hand: the server-held object if it is held by
        /// this player and not pocketed, else the current slot item under the same test, else null.
        /// </summary>
        internal static GrabbableObject ActualEquippedItem(PlayerControllerB player)
        {
            if (player == null) return null;
            // Prefer the server-held object only when it is genuinely held;
            // otherwise fall back to the current item slot.
            GrabbableObject actual = player.currentlyHeldObjectServer;
            if (actual != null && actual.isHeld && !actual.isPocketed &&
                actual.playerHeldBy == player) return actual;
            if (player.ItemSlots != null && player.currentItemSlot >= 0 &&
                player.currentItemSlot < player.ItemSlots.Length)
            {
                actual = player.ItemSlots[player.currentItemSlot];
                if (actual != null && actual.isHeld && !actual.isPocketed &&
                    actual.playerHeldBy == player) return actual;
            }
            return null;
        }

        /// <summary>
        /// True only when something other than cardboard is genuinely in hand; an empty hand
        /// returns false.
        /// </summary>
        internal static bool IsNonCardboardEquipped(PlayerControllerB player)
        {
            GrabbableObject actual = ActualEquippedItem(player);
            return actual != null && !IsCardboard(actual);
        }

        internal static bool IsRegularBoxEquipped(PlayerControllerB player)
        {
            return IsCardboard(ActualEquippedItem(player));
        }

        /// <summary>
        /// Same as the dedicated selection test but true only for the local player.
        /// </summary>
        internal static bool IsBoxSelected(PlayerControllerB player)
        {
            return player != null && IsLocal(player) && Get(player.actualClientId).Owns &&
                Get(player.actualClientId).Selected;
        }

        /// <summary>
        /// Counts the dedicated box as worn as soon as wear passes 0.25, even while it is coming
        /// off, so slot changes and the selection toggle stay blocked during the animation.
        /// </summary>
        internal static bool IsLocalBoxHidden(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player)) return false;
            BoxState state = Get(player.actualClientId);
            return (state.Owns && state.Selected && (state.Hidden ||
                GetWearProgress(player.actualClientId) >= 0.25f)) ||
                (state.RegularHidden && IsRegularBoxEquipped(player));
        }

        /// <summary>
        /// Uses the flags alone, with no wear-progress threshold and no crouch delay.
        /// </summary>
        internal static bool IsLocalConcealing(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player)) return false;
            BoxState state = Get(player.actualClientId);
            return ((state.Owns && state.Selected && state.Hidden) ||
                (state.RegularHidden && IsRegularBoxEquipped(player)));
        }

        /// <summary>
        /// Adds the HideCrouchDelay to concealment: hidden at t = 10 reads true from t = 10.3
        /// onward.
        /// </summary>
        internal static bool IsLocalHidden(PlayerControllerB player)
        {
            if (player == null || !IsLocal(player)) return false;
            BoxState state = Get(player.actualClientId);
            if ((!state.Owns || !state.Selected || !state.Hidden) &&
                (!state.RegularHidden || !IsRegularBoxEquipped(player))) return false;
            float start;
            return hiddenAt.TryGetValue(player.actualClientId, out start) &&
                Time.unscaledTime - start >= HideCrouchDelay;
        }

        /// <summary>
        /// Forces sprint off and resets the sprint multiplier to 1 while concealed; failures
        /// writing the field are ignored.
        /// </summary>
        internal static void SuppressHiddenSprint(PlayerControllerB player)
        {
            if (!IsLocalConcealing(player)) return;
            // Ctrl-crouch is allowed. Sprint itself remains suppressed.
            player.isSprinting = false;
            try { if (SprintMultiplier != null && SprintMultiplier.FieldType == typeof(float))
                    SprintMultiplier.SetValue(player, 1f); }
            catch { }
        }

        /// <summary>
        /// After the hide delay, keeps the local player crouched and not sprinting, and limits
        /// cameraUp to no less than -45.
        /// </summary>
        internal static void KeepCrouched(PlayerControllerB player)
        {
            if (!IsLocalHidden(player)) return;
            SuppressHiddenSprint(player);
            managedCrouch.Add(player.actualClientId);
            if (!player.isCrouching)
                player.Crouch(true);
            try {
                // cameraUp is read by reflection and cast to float; any failure there is ignored.
                FieldInfo cameraUpField = AccessTools.Field(typeof(PlayerControllerB), "cameraUp");
                if (cameraUpField != null && (float)cameraUpField.GetValue(player) < -45f) cameraUpField.SetValue(player, -45f);
            } catch { }
        }

        /// <summary>
        /// Applies a bird's hit to a concealed local player when the attack is underway, the player
        /// is within 2.8 units, health has not yet dropped below beforeHp and no wall lies between
        /// them; returns true when damage was applied.
        /// </summary>
        internal static bool CanApplyBirdImpact(EnemyAI bird, Collider other, int beforeHp,
            bool isAttacking, int damage)
        {
            if (!isAttacking || bird == null || other == null) return false;
            PlayerControllerB player = other.GetComponentInParent<PlayerControllerB>();
            if (player == null || !IsLocalHidden(player) || player.isPlayerDead ||
                player.health < beforeHp) return false;
            if (Vector3.Distance(player.transform.position, bird.transform.position) > 2.8f)
                return false;
            if (StartOfRound.Instance != null && Physics.Linecast(
                bird.transform.position + Vector3.up * 0.7f,
                player.transform.position + Vector3.up * 0.7f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return false;
            NetworkObject networkObject = bird.GetComponent<NetworkObject>();
            // Birds without a NetworkObject are keyed by instance id, so each bird still gets its
            // own cooldown.
            ulong id = (ulong)(networkObject != null ?
                (long)networkObject.NetworkObjectId : bird.GetInstanceID());
            float last;
            // At most one hit per bird every 0.8 seconds of scaled time.
            if (fallbackHits.TryGetValue(id, out last) && Time.time - last < 0.8f) return false;
            fallbackHits[id] = Time.time;
            player.DamagePlayer(damage, true, true);
            return true;
        }

        /// <summary>
        /// Breaks the local box only when damage actually lowered health; zero damage or no health
        /// loss keeps it on.
        /// </summary>
        internal static void OnDamage(PlayerControllerB player, int damageNumber, int beforeHealth)
        {
            if (player == null || !IsLocal(player) || damageNumber <= 0 || player.health >= beforeHealth) return;
            BreakLocal();
        }

        internal static void OnKilled(PlayerControllerB player)
        {
            if (player != null && IsLocal(player)) BreakLocal();
        }

        /// <summary>
        /// One player's box state: Owns and Selected describe the dedicated slot, Hidden is
        /// dedicated wearing, RegularHidden is wearing a held regular box, and AggroBeforeHide
        /// holds the enemy ids snapshotted when hiding began.
        /// </summary>
        private sealed class BoxState
        {
            internal bool Owns;
            internal bool Hidden;
            internal bool Selected;
            internal bool RegularHidden;
            internal HashSet<ulong> AggroBeforeHide = new HashSet<ulong>();
        }
    }
}
