/*
 * Builds a lined interior inside a container anchor under a showroom transform. It adds a floor,
 * roof, side and back walls, an optional front wall with a door opening, up to two ceiling lights,
 * a door frame and a hinged door leaf. It then attaches GJContainerDoorRuntime, which eases the
 * leaf open or shut. In assisted mode the runtime also lets the local player walk through the
 * doorway. It does this by turning off collision between the player and nearby container wall
 * colliders, then moving the player with a TeleportPlayer method found by reflection, but only
 * once a floor under the landing point has been found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CyviVik {
internal static class GJContainerRoom {
  /// <summary>
  /// Created on the first CreateAttached call and kept in static fields, so every room built
  /// afterwards shares these four materials.
  /// </summary>
  static Material _wall, _floor, _ceiling, _lamp;
  /// <summary>
  /// Takes the first shader found in each fallback chain, trying HDRP first. It sets the colour on
  /// whichever of _BaseColor or _Color exists and forces alpha to 1. It also forces opaque surface
  /// settings and the geometry render queue (2000), so the lining never draws as transparent. The
  /// unlit chain is used for the lamp panels.
  /// </summary>
  static Material OpaqueMaterial(string name, Color color, bool unlit = false)
  {
    Shader shader = unlit
      ? (Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard"))
      : (Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("HDRP/Unlit"));
    if (shader == null) throw new InvalidOperationException("No render shader for ELNEVEX interior lining");
    var m = new Material(shader) { name = name, renderQueue = 2000 };
    color.a = 1f;
    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
    if (m.HasProperty("_SurfaceType")) m.SetFloat("_SurfaceType", 0f);
    if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.12f);
    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
    m.SetOverrideTag("RenderType", "Opaque");
    m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
    return m;
  }

  /// <summary>
  /// Makes an unrotated cube in the parent's local space, scaled to size. Any dimension of .012 or
  /// less creates nothing; for example, FrontRight is skipped when the opening reaches the wall.
  /// When physical is false, the cube's collider is disabled and it is visual only.
  /// </summary>
  static void Panel(Transform parent, string name, Vector3 center, Vector3 size, Material material, bool physical = true)
  {
    if (size.x <= .012f || size.y <= .012f || size.z <= .012f) return;
    var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
    go.name = "GJ_Interior_" + name;
    go.transform.SetParent(parent, false);
    go.transform.localPosition = center;
    go.transform.localRotation = Quaternion.identity;
    go.transform.localScale = size;
    var renderer = go.GetComponent<MeshRenderer>();
    if (renderer != null) renderer.sharedMaterial = material;
    var c = go.GetComponent<BoxCollider>();
    if (c != null) c.enabled = physical;
  }

  internal static GJContainerDoorRuntime CreateAttached(Transform showroom, VanillaCompanyContainer.Anchor native,
    bool initiallyOpen, bool assistPassage, int pointLightCount, float proposedDoorWidth,
    float proposedDoorHeight, float floorRise, bool includeFrontLining, bool seamlessMerchantFront = false)
  {
    // The root sits at zero with identity rotation under the showroom, so every local position
    // below is also in showroom space.
    var root = new GameObject("GJ_Interior_INSIDE_Vanilla_Blue_Container");
    root.transform.SetParent(showroom, false);
    root.transform.localPosition = Vector3.zero;
    root.transform.localRotation = Quaternion.identity;

    // Anchor sizes are clamped to fixed ranges; for example, an anchor 20 wide is built 13.7 wide.
    float width = Mathf.Clamp(native.Width, 4.2f, 13.7f);
    float depth = Mathf.Clamp(native.Depth, 2.9f, 8f);
    float height = Mathf.Clamp(native.Height, 2.65f, 6.8f);
    // Since width is at least 4.2, width - 1 is at least 3.2, so the upper door width limit is
    // always 3. The door height stays at least .10 below the room height.
    float doorW = Mathf.Clamp(proposedDoorWidth, .85f, Mathf.Min(3f, width - 1f));
    float doorH = Mathf.Clamp(proposedDoorHeight, 1.9f, Mathf.Min(3.2f, height - .10f));
    floorRise = Mathf.Clamp(floorRise, 0f, .35f);
    // halfW and halfD are the wall centre lines, inset .11 from the clamped half sizes.
    float halfW = width * .5f - .11f;
    float halfD = depth * .5f - .11f;

    var localDoor = showroom.InverseTransformPoint(native.Door);
    // Keeps the opening, plus a .14 margin, between the side walls. With width 6 (halfW 2.89) and
    // doorW 1.2, centerX is held within ±2.15.
    float centerX = Mathf.Clamp(localDoor.x, -halfW + doorW * .5f + .14f, halfW - doorW * .5f - .14f);
    // The opening extends half the door height above and below the anchor's door point. The bottom
    // is clamped at 0 and the top is kept .16 under the room height.
    float openingBottom = Mathf.Max(0f, localDoor.y - doorH * .5f);
    float openingTop = Mathf.Min(height - .16f, localDoor.y + doorH * .5f);
    if (_wall == null) _wall = OpaqueMaterial("GJ_Inside_MatteNavy", new Color(.17f, .21f, .28f));
    if (_floor == null) _floor = OpaqueMaterial("GJ_Inside_WarmOak_FloorBase", new Color(.39f, .25f, .15f));
    if (_ceiling == null) _ceiling = OpaqueMaterial("GJ_Inside_Ceiling", new Color(.13f, .15f, .19f));
    if (_lamp == null) _lamp = OpaqueMaterial("GJ_Inside_LightPanel", new Color(.86f, .89f, .95f), true);
    // This panel's collider becomes "GJ_Interior_Floor", which TryGetSafeLanding looks up by name
    // to place the player inside. Its top is at floorRise + .05, just under the oak floor laid at
    // floorRise + .052.
    Panel(root.transform, "Floor", new Vector3(0f, floorRise - .01f, 0f), new Vector3(width - .2f, .12f, depth - .2f), _floor);
    GJOakFloor.Create(root.transform, width - .21f, depth - .21f, floorRise + .052f);
    Panel(root.transform, "Roof", new Vector3(0f, height - .07f, 0f), new Vector3(width - .2f, .12f, depth - .2f), _ceiling);
    Panel(root.transform, "Left", new Vector3(-halfW, height * .5f, 0f), new Vector3(.09f, height, depth - .14f), _wall);
    Panel(root.transform, "Right", new Vector3(halfW, height * .5f, 0f), new Vector3(.09f, height, depth - .14f), _wall);
    Panel(root.transform, "Back", new Vector3(0f, height * .5f, halfD), new Vector3(width - .2f, height, .09f), _wall);
    // The front wall is built if either flag is set. A non-seamless front is pushed .16 inward and
    // keeps its colliders. A seamless front stays on the container face and has no colliders.
    float frontZ = -halfD;
    if (includeFrontLining | seamlessMerchantFront)
    {
    if (!seamlessMerchantFront) frontZ += .16f;
    bool frontPhysical = !seamlessMerchantFront;
    float leftEnd = centerX - doorW * .5f;
    float rightStart = centerX + doorW * .5f;
    // FrontLeft spans from the left wall to the opening. With halfW 2.89, centerX 0 and doorW 1.2,
    // leftEnd is -0.6, so the panel is 2.31 wide and centred at -1.745.
    Panel(root.transform, "FrontLeft", new Vector3((-halfW + leftEnd) * .5f, height * .5f, frontZ), new Vector3(leftEnd + halfW + .02f, height, .09f), _wall, frontPhysical);
    Panel(root.transform, "FrontRight", new Vector3((rightStart + halfW) * .5f, height * .5f, frontZ), new Vector3(halfW - rightStart + .02f, height, .09f), _wall, frontPhysical);
    // The header fills the gap from the opening top up to the room height.
    Panel(root.transform, "FrontHeader", new Vector3(centerX, (openingTop + height) * .5f, frontZ), new Vector3(doorW, height - openingTop, .09f), _wall, frontPhysical);
    // The threshold panel is added only when the opening starts more than .08 above the floor.
    if (openingBottom > .08f) Panel(root.transform, "FrontThreshold", new Vector3(centerX, openingBottom * .5f, frontZ), new Vector3(doorW, openingBottom, .09f), _wall, frontPhysical);
    }
    // At most two lights. A single light is centred. With two, they sit at -.19 and +.23 of the
    // depth; for depth 5 that is -0.95 and 1.15.
    pointLightCount = Mathf.Clamp(pointLightCount, 0, 2);
    for (int index = 0; index < pointLightCount; index++)
    {
      float lightZ = pointLightCount == 1 ? 0f : depth * (index == 0 ? -.19f : .23f);
      Panel(root.transform, "CeilingLight_" + index, new Vector3(0f, height - .145f, lightZ), new Vector3(1.45f, .045f, .29f), _lamp, false);
      var lightObject = new GameObject("GJ_Interior_PointLight_" + index);
      lightObject.transform.SetParent(root.transform, false);
      lightObject.transform.localPosition = new Vector3(0f, height - .38f, lightZ);
      var light = lightObject.AddComponent<Light>();
      light.type = LightType.Point;
      // The range is never under 4.5. For example, when the smaller of width and depth is 5, the
      // range is 6.1.
      light.range = Mathf.Max(4.5f, Mathf.Min(width, depth) * 1.22f);
      light.intensity = pointLightCount == 1 ? 215f : 180f;
      light.shadows = LightShadows.None;
      light.color = new Color(.94f, .96f, 1f);
    }

    var frameBounds = RuntimeMeshes.GetLocalBounds("MerchantDoorFrame");
    // The frame mesh is scaled from a 1.44 by 2.43 reference opening to doorW by doorH. Its scaled
    // bounds are then subtracted so the frame's horizontal centre lands on centerX and its base on
    // openingBottom. Z is left unscaled.
    float frameScaleX = doorW / 1.44f, frameScaleY = doorH / 2.43f;
    var framePosition = new Vector3(centerX - frameBounds.center.x * frameScaleX,
      openingBottom - frameBounds.min.y * frameScaleY, localDoor.z - frameBounds.center.z);
    var frame = RuntimeMeshes.Create("MerchantDoorFrame", root.transform, framePosition, Quaternion.identity, 1f);
    if (frame != null) frame.transform.localScale = new Vector3(frameScaleX, frameScaleY, 1f);

    var doorBounds = RuntimeMeshes.GetLocalBounds("MerchantDoorLeaf");
    float targetW = doorW - .04f, targetH = doorH - .04f;
    // The leaf fits the opening minus .04. The bounds size is floored at .1 so a degenerate mesh
    // cannot divide by zero.
    float scaleX = targetW / Mathf.Max(.1f, doorBounds.size.x), scaleY = targetH / Mathf.Max(.1f, doorBounds.size.y);

    // The hinge pivot sits at the left edge of the opening. Offsetting the leaf by its minimum
    // bounds puts the mesh's lower-left corner on the pivot, so a Y rotation of the hinge swings
    // the leaf about that edge.
    var hinge = new GameObject("GJ_ExistingContainer_Door_LeftHinge");
    hinge.transform.SetParent(root.transform, false);
    hinge.transform.localPosition = new Vector3(centerX - doorW * .5f + .02f, openingBottom + .02f, localDoor.z);
    var leaf = RuntimeMeshes.Create("MerchantDoorLeaf", hinge.transform,
      new Vector3(-doorBounds.min.x * scaleX, -doorBounds.min.y * scaleY, -doorBounds.center.z), Quaternion.identity, 1f);
    if (leaf != null) leaf.transform.localScale = new Vector3(scaleX, scaleY, 1f);

    // A second copy of the leaf is turned 180 degrees with its X scale mirrored, so it faces
    // inward while covering the same span. Its child named mesh_8 is removed from this copy only.
    var insideFace = RuntimeMeshes.Create("MerchantDoorLeaf", hinge.transform,
      new Vector3(-doorBounds.min.x * scaleX, -doorBounds.min.y * scaleY, doorBounds.center.z),
      Quaternion.Euler(0f, 180f, 0f), 1f);
    if (insideFace != null)
    {
      insideFace.name = "GJ_Door_Inside_Decorative_Face";
      insideFace.transform.localScale = new Vector3(-scaleX, scaleY, 1f);
      var nativeButton = insideFace.transform.Find("mesh_8");
      if (nativeButton != null) UnityEngine.Object.Destroy(nativeButton.gameObject);
    }

    // Unlike the four cached materials, the seal material is made anew on every call.
    var seal = OpaqueMaterial("GJ057_Door_Seals", new Color(.16f, .19f, .23f));
    // The seals are parented to the hinge so they swing with the leaf. They have no colliders.
    Panel(hinge.transform, "Leaf_Seal_Left", new Vector3(.016f, doorH * .5f - .02f, 0f), new Vector3(.035f, doorH - .07f, .15f), seal, false);
    Panel(hinge.transform, "Leaf_Seal_Right", new Vector3(doorW - .055f, doorH * .5f - .02f, 0f), new Vector3(.05f, doorH - .07f, .15f), seal, false);
    Panel(hinge.transform, "Leaf_Seal_Top", new Vector3((doorW - .04f) * .5f, doorH - .055f, 0f), new Vector3(doorW - .06f, .05f, .15f), seal, false);
    Panel(hinge.transform, "Leaf_Seal_Bottom", new Vector3((doorW - .04f) * .5f, .02f, 0f), new Vector3(doorW - .06f, .035f, .15f), seal, false);
    // The jamb trim sits .155 behind the door plane, toward the back wall.
    float jambZ = localDoor.z + .155f;
    Panel(root.transform, "Inside_DoorJamb_Left", new Vector3(centerX - doorW * .5f - .03f, openingBottom + doorH * .5f, jambZ), new Vector3(.09f, doorH + .09f, .13f), seal, false);
    Panel(root.transform, "Inside_DoorJamb_Right", new Vector3(centerX + doorW * .5f + .03f, openingBottom + doorH * .5f, jambZ), new Vector3(.09f, doorH + .09f, .13f), seal, false);
    Panel(root.transform, "Inside_DoorJamb_Top", new Vector3(centerX, openingBottom + doorH + .032f, jambZ), new Vector3(doorW + .16f, .09f, .13f), seal, false);
    // This hinge box is the door's only collider. It is slightly smaller than the opening, rotates
    // with the leaf, and is what IsLeafAimed tests against.
    var doorCollider = hinge.AddComponent<BoxCollider>();
    doorCollider.center = new Vector3((doorW - .04f) * .5f, doorH * .5f - .02f, 0f);
    doorCollider.size = new Vector3(doorW - .08f, doorH - .08f, .18f);
    doorCollider.isTrigger = false;
    var runtime = root.AddComponent<GJContainerDoorRuntime>();
    // The interaction point is .38 in front of the door plane and .02 above the door point, stored
    // in root-local space.
    runtime.Initialize(hinge.transform, new Vector3(centerX, localDoor.y + .02f, localDoor.z - .38f),
      native, initiallyOpen, assistPassage);
    return runtime;
  }
}

internal sealed class GJContainerDoorRuntime : MonoBehaviour {
  /// <summary>
  /// Player colliders are gathered on the first wall scan and not refreshed while the list is
  /// non-empty. _ignoredWalls holds the walls whose collision with them is currently disabled.
  /// </summary>
  readonly List<Collider> _playerColliders = new List<Collider>();
  readonly List<Collider> _ignoredWalls = new List<Collider>();
  Transform _hinge; Quaternion _closed; Vector3 _interactionLocal;
  VanillaCompanyContainer.Anchor _native; bool _open, _assisted;
  /// <summary>
  /// These are Time.unscaledTime deadlines, so a changed time scale does not stretch the cooldowns.
  /// </summary>
  float _nextCross, _nextIgnoreScan;
  internal bool IsOpen { get { return _open; } }
  internal bool Assisted { get { return _assisted; } }
  internal Vector3 InteractionWorld { get { return transform.TransformPoint(_interactionLocal); } }
  /// <summary>
  /// Intersects the camera ray analytically with the plane z = center.z in hinge space, then checks
  /// x and y against the box with a .03 tolerance. For example, a camera 1.5 in front looking
  /// straight at the leaf gives travel 1.5. Nearly parallel rays (|dz| &lt; .006), hits closer than
  /// .03 and hits beyond maxDistance all return false.
  /// </summary>
  internal bool IsLeafAimed(Camera camera, float maxDistance)
  {
    if (camera == null || _hinge == null) return false;
    var col = _hinge.GetComponent<BoxCollider>(); if (col == null || !col.enabled) return false;
    var origin = _hinge.InverseTransformPoint(camera.transform.position);
    var direction = _hinge.InverseTransformDirection(camera.transform.forward);
    if (Mathf.Abs(direction.z) < .006f) return false;
    float travel = (col.center.z - origin.z) / direction.z;
    if (travel < .03f || travel > maxDistance) return false;
    Vector3 hit = origin + direction * travel, half = col.size * .5f;
    return hit.x >= col.center.x - half.x - .03f && hit.x <= col.center.x + half.x + .03f
      && hit.y >= col.center.y - half.y - .03f && hit.y <= col.center.y + half.y + .03f;
  }
  /// <summary>
  /// The hinge's current rotation becomes the closed pose. If the door starts open, the hinge snaps
  /// straight to 95 degrees, so it does not swing open on the first frames.
  /// </summary>
  internal void Initialize(Transform hinge, Vector3 interactionLocal, VanillaCompanyContainer.Anchor native, bool initiallyOpen, bool assisted)
  {
    _hinge = hinge; _closed = hinge.localRotation; _interactionLocal = interactionLocal; _native = native;
    _open = initiallyOpen; _assisted = assisted;
    _hinge.localRotation = _closed * Quaternion.Euler(0f, _open ? 95f : 0f, 0f);
    if (_assisted) Debug.LogWarning("[ELNEVEX Store] Native wall clip unavailable: using short assisted doorway within original container bounds.");
  }
  /// <summary>
  /// SetOpen only changes the target; Update animates the hinge toward it.
  /// </summary>
  internal void SetOpen(bool value) { _open = value; }
  void Update()
  {
    if (_hinge == null) return;
    var target = _closed * Quaternion.Euler(0f, _open ? 95f : 0f, 0f);
    // This is frame-rate independent easing. At 60 fps the factor is about .095 per frame, and
    // after half a second about 95% of the angle is covered, since exp(-3) is about .05.
    _hinge.localRotation = Quaternion.Slerp(_hinge.localRotation, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
    if (_assisted) UpdateAssistedPassage();
  }
  /// <summary>
  /// Walks up the parents looking for a name of ShippingContainer or one starting with
  /// "ShippingContainer (". The walk stops at an object named Environment or Map, and trigger
  /// colliders never match.
  /// </summary>
  static bool IsSpecificContainerCollider(Collider collider)
  {
    if (collider == null || collider.isTrigger) return false;
    for (Transform t = collider.transform; t != null; t = t.parent)
    {
      string name = t.name;
      if (name.Equals("ShippingContainer", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("ShippingContainer (", StringComparison.OrdinalIgnoreCase)) return true;
      if (name == "Environment" || name == "Map") break;
    }
    return false;
  }
  void UpdateAssistedPassage()
  {
    if (GameNetworkManager.Instance == null) return;
    var player = GameNetworkManager.Instance.localPlayerController;
    if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;
    // p is the player's offset from the door in the anchor's rotated frame; +z is the anchor
    // forward, which leads into the room.
    var p = Quaternion.Inverse(_native.Rotation) * (player.transform.position - _native.Door);
    // Keep the native intact. Ignore it only for the physical player near the short door.
    if (Mathf.Abs(p.x) < 1.65f && Mathf.Abs(p.z) < 2.35f && p.y > -2.4f && p.y < 1.1f)
    {
      // Inside the ±1.65 by ±2.35 zone, nothing happens while the door is shut or a crossing
      // cooldown runs. Walls are rescanned at most every 1.2 s.
      if (!_open || Time.unscaledTime < _nextCross) return;
      if (Time.unscaledTime >= _nextIgnoreScan) { _nextIgnoreScan = Time.unscaledTime + 1.2f; EnsureNativeWallCanBeCrossedLocally(player); }
      if (Mathf.Abs(p.x) > .55f || p.y < -1.95f || p.y > .65f) return;
      // An alignment above .18 means the player faces within about 80 degrees of the crossing
      // direction. Crossing also requires standing .06 to .84 from the door plane on the matching
      // side.
      float alignment = Vector3.Dot(player.transform.forward, _native.Rotation * Vector3.forward);
      if (p.z < -.06f && p.z > -.84f && alignment > .18f) Cross(player, true);
      else if (p.z > .06f && p.z < .84f && alignment < -.18f) Cross(player, false);
      return;
    }
    // Ignored walls are restored only once the player is more than 2.8 on the -z side. Leaving the
    // zone in any other direction keeps the current ignore list.
    if (p.z < -2.8f) RestoreIgnoredWalls();
  }
  void EnsureNativeWallCanBeCrossedLocally(GameNetcodeStuff.PlayerControllerB player)
  {
    if (_playerColliders.Count == 0) foreach (var collider in player.GetComponentsInChildren<Collider>(true))
      { if (collider != null && collider.enabled && !collider.isTrigger) _playerColliders.Add(collider); }
    // Keeps only container colliders within .85 of the door that are at least 1.45 tall. It
    // rejects anything far larger than the anchor; with anchor width 6, for example, anything
    // wider than 9.6 is skipped. Each accepted wall is ignored against every player collider and
    // recorded, so it is skipped on later scans.
    foreach (var wall in Physics.OverlapSphere(_native.Door, 1.65f, ~0, QueryTriggerInteraction.Ignore))
    {
      if (wall == null || !wall.enabled || _ignoredWalls.Contains(wall) || !IsSpecificContainerCollider(wall)) continue;
      if (wall.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null) continue;
      var b = wall.bounds;
      if (b.size.x > _native.Width * 1.6f || b.size.z > _native.Depth * 2.1f || b.size.y > _native.Height * 2.0f) continue;
      if (b.size.y < 1.45f) continue;
      if (Vector3.Distance(b.ClosestPoint(_native.Door), _native.Door) > .85f) continue;
      foreach (var collider in _playerColliders)
        if (collider != null && collider != wall) Physics.IgnoreCollision(collider, wall, true);
      _ignoredWalls.Add(wall);
      Debug.Log("[ELNEVEX Store SAFE] Ignoring ONLY local container wall collider: " + wall.name + " size=" + b.size.ToString("F2"));
    }
  }
  /// <summary>
  /// Re-enables every recorded pair and forgets the walls. The player collider list is kept.
  /// </summary>
  void RestoreIgnoredWalls()
  {
    foreach (var collider in _playerColliders) foreach (var wall in _ignoredWalls)
      if (collider != null && wall != null) Physics.IgnoreCollision(collider, wall, false);
    _ignoredWalls.Clear();
  }
  /// <summary>
  /// Inside the room, the landing must lie within the generated floor's xz bounds with a .18
  /// margin, and is raised .16 above its top. Outside, a 5-long downward ray from 2.7 above the
  /// target takes the nearest surface with normal y of at least .73, which is a slope of about 43
  /// degrees or less. Container walls and any GJ_ object are excluded. Either way, the landing
  /// height must be within 1.2 of the anchor centre.
  /// </summary>
  bool TryGetSafeLanding(bool intoRoom, Vector3 target, out Vector3 safePoint)
  {
  safePoint = target;
  if (intoRoom)
  {
    BoxCollider floor = null;
    foreach (var candidate in GetComponentsInChildren<BoxCollider>(true))
      if (candidate != null && candidate.enabled && candidate.name == "GJ_Interior_Floor") { floor = candidate; break; }
    if (floor == null)
    {
      return false;
    }
    var bounds = floor.bounds;
    if (target.x < bounds.min.x + .18f || target.x > bounds.max.x - .18f ||
        target.z < bounds.min.z + .18f || target.z > bounds.max.z - .18f)
    {
      return false;
    }
    safePoint.y = bounds.max.y + .16f;
    return Mathf.Abs(safePoint.y - _native.Center.y) < 1.2f;
  }
  var hits = Physics.RaycastAll(target + Vector3.up * 2.7f, Vector3.down, 5f,
      ~0, QueryTriggerInteraction.Ignore);
    float bestDistance = Mathf.Infinity; bool found = false;
    foreach (var hit in hits)
    {
      var collider = hit.collider;
      // RaycastAll returns hits in no set order, hence the bestDistance tracking.
      if (collider == null || hit.normal.y < .73f || hit.distance >= bestDistance) continue;
      if (IsSpecificContainerCollider(collider)) continue;
      bool generatedGjPrimitive = false;
      for (Transform t = collider.transform; t != null; t = t.parent)
        if (t.name.StartsWith("GJ_", StringComparison.OrdinalIgnoreCase)) { generatedGjPrimitive = true; break; }
      if (generatedGjPrimitive || Mathf.Abs(hit.point.y - _native.Center.y) > 1.2f) continue;
      found = true; bestDistance = hit.distance; safePoint.y = hit.point.y + .16f;
    }
    return found;
  }
  void Cross(GameNetcodeStuff.PlayerControllerB player, bool intoRoom)
  {
    var forward = _native.Rotation * Vector3.forward;
    // The landing target is 1.05 past the door plane, which lies outside the .06 to .84 trigger
    // band on the far side.
    var target = _native.Door + forward * (intoRoom ? 1.05f : -1.05f);
    Vector3 safePoint;
    if (!TryGetSafeLanding(intoRoom, target, out safePoint))
    {
      // A failed landing blocks further attempts for 2.5 s; a successful one blocks them for 1.15
      // s.
      _nextCross = Time.unscaledTime + 2.50f;
      Debug.LogWarning("[ELNEVEX Store SAFE] Door crossing cancelled: no verified "
        + (intoRoom ? "INTERIOR" : "EXTERIOR") + " floor at " + target.ToString("F2"));
      return;
    }
    _nextCross = Time.unscaledTime + 1.15f;
    // TeleportPlayer's parameters differ between game versions; only the position is supplied, the rest use defaults.
    foreach (var method in typeof(GameNetcodeStuff.PlayerControllerB).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
    {
      if (method.Name != "TeleportPlayer") continue;
      var pms = method.GetParameters();
      if (pms.Length < 1 || pms[0].ParameterType != typeof(Vector3)) continue;
      try
      {
        var args = new object[pms.Length]; args[0] = safePoint;
        for (int i = 1; i < pms.Length; i++)
        {
          object value = pms[i].HasDefaultValue ? pms[i].DefaultValue : null;
          // Reflection reports a missing default as DBNull.Value or Type.Missing.
          if (value == null || value == DBNull.Value || value == System.Type.Missing)
            value = pms[i].ParameterType.IsValueType ? Activator.CreateInstance(pms[i].ParameterType) : null;
          args[i] = value;
        }
        method.Invoke(player, args);
        return;
      }
      catch (Exception) { /* Try the remaining safe overloads; never fall back to raw transform. */ }
    }
    // This is reached only when no matching method exists or every call threw; the cooldown is
    // already set.
    Debug.LogWarning("[ELNEVEX Store SAFE] No usable TeleportPlayer overload; crossing cancelled, scene preserved.");
  }
  void OnDestroy()
  {
    // Re-enables every ignored pair so the collision change does not outlive this door.
    foreach (var collider in _playerColliders) foreach (var wall in _ignoredWalls)
      if (collider != null && wall != null) Physics.IgnoreCollision(collider, wall, false);
    _playerColliders.Clear(); _ignoredWalls.Clear();
  }
}
}
