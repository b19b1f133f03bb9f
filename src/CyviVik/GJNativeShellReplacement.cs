/*
 * Finds one blue shipping container collider in the CompanyBuilding scene, works out which
 * horizontal face a door belongs on, and can temporarily hide that container behind a generated
 * shell of cube panels with a doorway cut into that face. TrySelectOriginal, WorldAxisAligned and
 * the side helpers feed TryLocate, TrySnap and TryFindStandaloneHouseAnchor, which check or
 * compute door anchors; TryReplace runs TryLocate and then BuildShell. Static fields hold the
 * disabled original renderer and collider, their earlier enabled flags, their world bounds and the
 * shell root, and TryReplace, Restore and NativeBounds all share them. TryReplace calls Restore
 * first, so at most one shell is recorded at a time. Sides are numbered 0 to 3 for the min-z,
 * max-z, min-x and max-x faces.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object=UnityEngine.Object;
using Mathf=UnityEngine.Mathf;
namespace CyviVik {
internal static class GJNativeShellReplacement {
    /// <summary>
    /// Overwritten by TryReplace on every success or failure path, so it always describes the most
    /// recent replacement attempt.
    /// </summary>
    internal static string LastStatus = "Not attempted";
    /// <summary>
    /// Result of TryLocate: the container's blue renderer and collider, the chosen side (0 to 3),
    /// and the world bounds read through NativeBounds.
    /// </summary>
    struct Located { internal MeshRenderer renderer; internal BoxCollider box; internal int side; internal Bounds worldBounds; }

    /// <summary>
    /// The renderer and collider that TryReplace disabled, kept so that Restore can re-enable
    /// exactly those components.
    /// </summary>
    static MeshRenderer _originalRenderer;
    static BoxCollider _originalBox;
    /// <summary>
    /// Enabled flags captured just before TryReplace disables the originals; Restore writes them
    /// back rather than forcing true.
    /// </summary>
    static bool _oldRendererEnabled;
    static bool _oldBoxEnabled;
    /// <summary>
    /// Root of the current replacement shell; null when nothing is committed.
    /// </summary>
    static GameObject _shell;
    /// <summary>
    /// Created lazily on the first shell build and reused for later shells; Restore does not clear
    /// it.
    /// </summary>
    static Material _doorTrimMaterial;
    /// <summary>
    /// Bounds captured while the original collider was still enabled, so NativeBounds can keep
    /// reporting the container footprint after TryReplace disables it.
    /// </summary>
    static Bounds _originalWorldBounds;

    /// <summary>
    /// Returns the stored bounds only for the replaced collider while it is disabled; every other
    /// collider, including the replaced one once Restore re-enables it, reports its live bounds.
    /// </summary>
    static Bounds NativeBounds(BoxCollider box){return box == _originalBox && box!=null && !box.enabled ? _originalWorldBounds : box.bounds;}

    /// <summary>
    /// Matches by hierarchy rather than by material: the object must be named ShippingContainer,
    /// have a parent named ShippingContainers, and sit in a loaded, valid scene named
    /// CompanyBuilding.
    /// </summary>
    static bool ExactVanillaBlue(Transform t){
        return t!=null && t.name=="ShippingContainer" && t.parent!=null && t.parent.name=="ShippingContainers" &&
            t.gameObject.scene.IsValid() && t.gameObject.scene.isLoaded && t.gameObject.scene.name=="CompanyBuilding";
    }

    /// <summary>
    /// World length of a local direction after the full transform chain, in effect the world scale
    /// along that axis; a lossy x scale of 2 returns 2 for Vector3.right.
    /// </summary>
    static float AxisSize(Transform t, Vector3 localDirection){return t.TransformVector(localDirection).magnitude;}

    /// <summary>
    /// True if any non-null shared material has ShippingContainerBlue anywhere in its name,
    /// ignoring case.
    /// </summary>
    internal static bool IsBlueMaterial(MeshRenderer renderer){
        if(renderer==null) return false;
        Material[] mats=renderer.sharedMaterials;
        if(mats==null) return false;
        foreach(Material m in mats)
            if(m!=null && m.name.IndexOf("ShippingContainerBlue", StringComparison.OrdinalIgnoreCase)>=0) return true;
        return false;
    }

    /// <summary>
    /// Prefers a blue renderer on the collider's own object and otherwise takes the first blue one
    /// among its children, including inactive children.
    /// </summary>
    static MeshRenderer FindOriginalRenderer(BoxCollider box){
        if(box==null) return null;
        MeshRenderer own=box.GetComponent<MeshRenderer>();
        if(IsBlueMaterial(own)) return own;
        foreach(MeshRenderer candidate in box.GetComponentsInChildren<MeshRenderer>(true))
            if(IsBlueMaterial(candidate)) return candidate;
        return null;
    }

    /// <summary>
    /// Converts the point into the box's local space relative to its centre, takes how far each
    /// coordinate exceeds the half size, rescales those excesses to world metres and returns their
    /// length. A point inside the box gives 0. With size x = 4 and scale 1, a point at local x = 3
    /// is 1 m out and returns 1.
    /// </summary>
    static float DistanceToBox(BoxCollider box, Vector3 worldPoint){
        Vector3 local=box.transform.InverseTransformPoint(worldPoint)-box.center;
        Vector3 e=box.size*0.5f;
        Vector3 outside=new Vector3(Mathf.Max(0,Mathf.Abs(local.x)-e.x)*AxisSize(box.transform,Vector3.right),
            Mathf.Max(0,Mathf.Abs(local.y)-e.y)*AxisSize(box.transform,Vector3.up),
            Mathf.Max(0,Mathf.Abs(local.z)-e.z)*AxisSize(box.transform,Vector3.forward));
        return outside.magnitude;
    }

    /// <summary>
    /// Scans every BoxCollider for the container nearest the door. It keeps only non-trigger,
    /// enabled colliders on the exact hierarchy that have an enabled blue renderer and a world size
    /// of 2.8 to 24 m horizontally and 2.8 to 10 m vertically. It tracks the best and second-best
    /// distance to the door.
    /// </summary>
    static bool TrySelectOriginal(Vector3 door, out MeshRenderer originalRenderer, out BoxCollider originalBox, out string reason){
        originalRenderer=null; originalBox=null;
        // These counters only feed the failure message, showing at which filter the candidates
        // dropped out.
        int exact=0, materialPairs=0, validLarge=0;
        float best=float.PositiveInfinity, second=float.PositiveInfinity;
        foreach(BoxCollider box in Object.FindObjectsOfType<BoxCollider>()){
            // A disabled collider is still accepted when it is the one TryReplace disabled, so a
            // container that is already replaced can be found again.
            if(box==null || box.isTrigger || (!box.enabled && box!=_originalBox)) continue;
            if(!ExactVanillaBlue(box.transform)) continue;
            exact++;
            MeshRenderer r=FindOriginalRenderer(box);
            // The renderer exception mirrors the collider one: the renderer hidden by TryReplace
            // still counts.
            if(r==null || (!r.enabled && r!=_originalRenderer)) continue;
            materialPairs++;
            Vector3 s=box.size;
            if(s.x<=0.001f || s.y<=0.001f || s.z<=0.001f) continue;
            float scaledX=s.x*AxisSize(box.transform,Vector3.right);
            float scaledY=s.y*AxisSize(box.transform,Vector3.up);
            float scaledZ=s.z*AxisSize(box.transform,Vector3.forward);
            if(scaledX<2.8f || scaledZ<2.8f || scaledY<2.8f) continue;
            if(scaledX>24 || scaledZ>24 || scaledY>10) continue;
            validLarge++;
            float d=DistanceToBox(box, door);
            // When a closer box is found, the old best is demoted to second, so both smallest
            // distances are kept in a single pass.
            if(d<best){second=best; best=d; originalRenderer=r; originalBox=box;}
            else if(d<second) second=d;
        }
        // Rejects when the nearest box is over 12 m from the door, or when two boxes are too close
        // to call. For example, best 2.0 m and second 3.0 m differ by 1.0 m, which is under 1.25
        // m, so the selection fails and both outputs are reset to null.
        if(originalBox==null || best>12f || (second<float.PositiveInfinity && second-best<1.25f)){
            reason="Exact native blue container selection failed: originalRoots="+exact+", blueRendererPairs="+materialPairs+", validShapes="+validLarge+", closestDoorDistance="+(best<float.PositiveInfinity?best.ToString("F2"):"none")+"m, second="+(second<float.PositiveInfinity?second.ToString("F2"):"none")+"m. No native geometry was changed.";
            originalRenderer=null; originalBox=null; return false;
        }
        reason="Exact original blue ShippingContainer selected; distance="+best.ToString("F2")+"m, candidates="+validLarge;
        return true;
    }

    /// <summary>
    /// Inward normal of each face: side 0 (min-z) looks +z, 1 (max-z) looks -z, 2 (min-x) looks +x,
    /// and any other value, including -1, maps to -x, so callers must reject negative sides first.
    /// </summary>
    static Vector3 WorldInsideDirection(int side){
        return side==2 ? Vector3.right : side==1 ? Vector3.back : side==0 ? Vector3.forward : Vector3.left;
    }

    /// <summary>
    /// Each local axis must map to within about 1.8 degrees (cosine 0.9995) of a world axis, and
    /// the three must land on different world axes, which the bitmask records; covered == 7 means
    /// x, y and z were each hit once. Zero-length axes fail. Because absolute components are used,
    /// mirrored axes and quarter-turn yaws pass.
    /// </summary>
    static bool WorldAxisAligned(BoxCollider box){
        Transform t=box.transform;
        Vector3[] axes={t.TransformVector(Vector3.right),t.TransformVector(Vector3.up),t.TransformVector(Vector3.forward)};
        int covered=0;
        foreach(Vector3 raw in axes){
            if(raw.sqrMagnitude<1e-5f) return false;
            Vector3 a=raw.normalized;
            float x=Mathf.Abs(a.x), y=Mathf.Abs(a.y), z=Mathf.Abs(a.z);
            int dominant=x>=y && x>=z ? 0 : y>=z ? 1 : 2;
            float dominance=dominant==0?x:(dominant==1?y:z);
            if(dominance<0.9995f || (covered & (1<<dominant))!=0) return false;
            covered |= 1<<dominant;
        }
        return covered==7;
    }

    /// <summary>
    /// Distance from the point to the face plane along that face's normal, ignoring how far the
    /// point lies along the face.
    /// </summary>
    static float DistanceToWorldFace(Bounds b, Vector3 point, int side){
        switch(side){case 2:return Mathf.Abs(point.x-b.min.x);case 1:return Mathf.Abs(point.z-b.max.z);case 0:return Mathf.Abs(point.z-b.min.z);default:return Mathf.Abs(point.x-b.max.x);}
    }

    /// <summary>
    /// Centre of the chosen face in x or z, with y replaced by the given floor height.
    /// </summary>
    static Vector3 FaceWorldCenter(Bounds b, int side, float floorY){
        Vector3 c=b.center; c.y=floorY;
        if(side==0) c.z=b.min.z; else if(side==1) c.z=b.max.z; else if(side==2) c.x=b.min.x; else c.x=b.max.x;
        return c;
    }

    /// <summary>
    /// Flattens the rotation's forward vector. It returns -1 when the horizontal part has squared
    /// length under 0.5, i.e. the forward vector is tilted more than 45 degrees, and otherwise
    /// returns the side whose inward direction lies within 14 degrees. A yaw of 10 degrees gives
    /// side 0; a yaw of 30 degrees gives -1.
    /// </summary>
    static int SideFromHorizontalFacing(Quaternion q){
        Vector3 raw=q*Vector3.forward; raw.y=0;
        if(raw.sqrMagnitude<0.5f) return -1;
        raw.Normalize(); int best=-1; float bestAngle=360;
        for(int side=0;side<4;side++){float a=Vector3.Angle(raw,WorldInsideDirection(side)); if(a<bestAngle){best=side;bestAngle=a;}}
        return bestAngle<=14f ? best : -1;
    }

    /// <summary>
    /// Scores each face by plane distance, plus 3 m if the host is more than 0.30 m past that face
    /// towards the interior, plus twice how far the host lies beyond the face's span. Example: a
    /// box with x from 0 to 10 and z from 0 to 4, host at x 5, z -1: side 0 scores 1, side 1 scores
    /// 8, and sides 2 and 3 score 10, so side 0 is chosen.
    /// </summary>
    static int SideNearPlayer(Bounds bounds, Vector3 host, out string reason){
        reason="";
        float[] dist=new float[4];
        dist[0]=Mathf.Abs(host.z-bounds.min.z); dist[1]=Mathf.Abs(host.z-bounds.max.z);
        dist[2]=Mathf.Abs(host.x-bounds.min.x); dist[3]=Mathf.Abs(host.x-bounds.max.x);
        for(int i=0;i<4;i++){
            // Inside faces are farther than exterior faces, but normal standing offset must not
            // reject a valid front merely because a player is close to the opposite interior wall.
            bool intoRoom=i==0 ? host.z>bounds.min.z+0.30f : i==1 ? host.z<bounds.max.z-0.30f : i==2 ? host.x>bounds.min.x+0.30f : host.x<bounds.max.x-0.30f;
            if(intoRoom) dist[i]+=3f;
            float offsideAllowance=i<2 ? Mathf.Max(0,Mathf.Abs(host.x-bounds.center.x)-bounds.extents.x) : Mathf.Max(0,Mathf.Abs(host.z-bounds.center.z)-bounds.extents.z);
            dist[i]+=offsideAllowance*2.0f;
        }
        // Finds the two smallest scores, seeding the pair from sides 0 and 1 and then folding in
        // sides 2 and 3.
        int nearest=0, second=1;
        if(dist[1]<dist[0]){nearest=1;second=0;}
        for(int i=2;i<4;i++){if(dist[i]<dist[nearest]){second=nearest;nearest=i;}else if(dist[i]<dist[second])second=i;}
        // Room/corner centers are plausible, not exterior permission. A real front is both near and unambiguous.
        if(dist[nearest]>8.0f || dist[second]-dist[nearest]<0.5f){reason="Cannot safely choose original container front: host too far or at corner (nearest="+dist[nearest].ToString("F2")+"m, second="+dist[second].ToString("F2")+"m). Stand in front of the desired blue wall."; return -1;}
        reason="Front selected from host position: side="+nearest+", surfaceDistance="+dist[nearest].ToString("F2")+"m";
        return nearest;
    }

    /// <summary>
    /// Uses anchor.Door both to choose the container and to check the face. The side comes from the
    /// anchor's yaw, and the door must lie within 0.45 m of that face plane and between the bounds'
    /// bottom and top.
    /// </summary>
    static bool TryLocate(VanillaCompanyContainer.Anchor anchor, out Located found, out string reason){
        found=default(Located);
        MeshRenderer renderer; BoxCollider box;
        if(!TrySelectOriginal(anchor.Door, out renderer, out box, out reason)) return false;
        if(!WorldAxisAligned(box)){reason="Original container collision is not world-axis aligned; refusing replacement."; return false;}
        Bounds b=NativeBounds(box);
        int side=SideFromHorizontalFacing(anchor.Rotation);
        if(side<0){reason="Door yaw is not horizontal/aligned. Use 053 auto-snap in front of original blue wall."; return false;}
        float faceGap=DistanceToWorldFace(b,anchor.Door,side);
        if(faceGap>0.45f || anchor.Door.y<b.min.y || anchor.Door.y>b.max.y){reason="Door not on native BLUE horizontal face (faceGap="+faceGap.ToString("F2")+"m, doorY="+anchor.Door.y.ToString("F2")+"). Use 053 auto-snap from outside the desired wall."; return false;}
        found=new Located{renderer=renderer,box=box,side=side,worldBounds=b};
        return true;
    }

    /// <summary>
    /// Adds host checks to TryLocate: the host must be within 8 m of the collider box, and the side
    /// that SideNearPlayer picks from the host position must equal the side taken from the door
    /// yaw.
    /// </summary>
    internal static bool CanApplyExactContainerFromEditor(VanillaCompanyContainer.Anchor anchor, Vector3 hostPosition, out string reason){
        Located l; if(!TryLocate(anchor, out l, out reason)) return false;
        float proximity=DistanceToBox(l.box, hostPosition);
        if(proximity>8.0f){reason="Stand closer to original blue container ("+proximity.ToString("F2")+"m; limit 8m).";return false;}
        string sideReason; int nearest=SideNearPlayer(l.worldBounds,hostPosition,out sideReason);
        if(nearest!=l.side || nearest<0){reason="Host must stand OUTSIDE the selected entrance wall. "+sideReason;return false;}
        reason="Exact world-space blue face verified. "+sideReason;
        return true;
    }

    /// <summary>Recalculates a safe door from the immutable original blue container and current host side.</summary>
    internal static bool TrySnap(VanillaCompanyContainer.Anchor current, float doorWidth, float doorHeight, out VanillaCompanyContainer.Anchor aligned, out string reason){
        // Unlike TryLocate, this picks the side from the local player's position, not from
        // current.Rotation. The door yaw is then rebuilt to face into the container, and the old
        // anchor's only other input is its lateral door offset. On any failure, aligned keeps the
        // unchanged current anchor.
        aligned=current;
        MeshRenderer renderer; BoxCollider box;
        if(!TrySelectOriginal(current.Door, out renderer, out box, out reason)) return false;
        if(!WorldAxisAligned(box)){reason="Native collider rotated away from world axes; safe snap cancelled.";return false;}
        Bounds b=NativeBounds(box);
        GameNetcodeStuff.PlayerControllerB host=GameNetworkManager.Instance!=null ? GameNetworkManager.Instance.localPlayerController : null;
        if(host==null){reason="Host player missing; cannot identify intended exterior front wall.";return false;}
        string sideReason; int side=SideNearPlayer(b,host.transform.position,out sideReason);
        if(side<0){reason=sideReason;return false;}

        // Length is measured along the chosen face and width is the depth perpendicular to it;
        // sides 0 and 1 run along x.
        float length=side<2 ? b.size.x : b.size.z;
        float width=side<2 ? b.size.z : b.size.x;
        float hgt=b.size.y;
        if(length<4.3f || length>22f || width<2.8f || width>15f || hgt<2.8f || hgt>9f){reason="Unexpected ORIGINAL blue container world bounds="+b.size.ToString("F2")+". No geometry modified.";return false;}

        // Forward of rot is the inward normal, so the computed centre lies half the depth inside
        // the face.
        Quaternion rot=Quaternion.LookRotation(WorldInsideDirection(side),Vector3.up);
        // Example with bounds 12 x 3 x 3 on side 0: room width 11.55, depth 2.64 clamped up to
        // 2.9, room height 2.62 clamped up to 2.65.
        float roomWidth=Mathf.Clamp(length-0.45f,4.2f,13.7f);
        float depth=Mathf.Clamp(width-0.36f,2.9f,8.0f);
        float roomHeight=Mathf.Clamp(hgt-0.38f,2.65f,6.8f);
        const float finishedFloor=0.17f;
        // The floor is taken as 0.17 m above the collider's bottom, and the door centre height is
        // measured from there.
        float floorY=b.min.y + finishedFloor;
        Vector3 doorCenter=FaceWorldCenter(b,side,floorY);
        Vector3 center=doorCenter + rot*(Vector3.forward*(depth*0.5f));
        Vector3 widthRight=rot*Vector3.right;
        // Keeps the door edge 0.25 m inside the room half-width, with at least 0.15 m of travel.
        // With room width 11.55 and door width 1.2 this gives 4.925, and the old door's offset
        // along the face is clamped to that.
        float allowedOffset=Mathf.Max(0.15f,roomWidth*0.5f-doorWidth*0.5f-0.25f);
        float offset=Mathf.Clamp(Vector3.Dot(current.Door-doorCenter,widthRight),-allowedOffset,allowedOffset);
        float requiredSill=Mathf.Max(doorHeight*0.5f+0.04f, 1.26f);
        // With door height 2.2, the sill target is max(1.14, 1.26) = 1.26, which falls within 1.1
        // to 1.55 for room height 2.65, so the door centre sits 1.26 m above the floor.
        float lift=Mathf.Clamp(requiredSill, doorHeight*0.5f, roomHeight-doorHeight*0.5f);
        Vector3 door=doorCenter + widthRight*offset + Vector3.up*lift;
        aligned=new VanillaCompanyContainer.Anchor{Center=center,Door=door,Rotation=rot,Width=roomWidth,Depth=depth,Height=roomHeight,
            Source="GJ053 world-axes blue container + host-side verified"};
        reason="Original blue container WORLD-FACE FOUND: side="+side+", worldBounds="+b.size.ToString("F2")+", floorY="+floorY.ToString("F2")+", doorAboveFloor="+lift.ToString("F2")+", yaw="+rot.eulerAngles.y.ToString("F1")+", offset="+offset.ToString("F2")+", faceGap="+DistanceToWorldFace(b,door,side).ToString("F3")+"m. "+sideReason;
        return true;
    }

    /// <summary>
    /// Creates a cube whose local position and scale are taken directly as a centre and size. Under
    /// a root at the origin with identity rotation and scale, these equal world values. Panels
    /// thinner than 8 mm on any axis are skipped and return null. A missing collider throws, which
    /// aborts TryReplace through its catch.
    /// </summary>
    static GameObject AddPanel(Transform parent, Material material, string label, Vector3 center, Vector3 size){
        if (size.x < 0.008f || size.y < 0.008f || size.z < 0.008f) return null;
        GameObject p=GameObject.CreatePrimitive(PrimitiveType.Cube);
        p.name="GJ_NATIVE049_"+label;
        p.transform.SetParent(parent,false);
        p.transform.localPosition=center;
        p.transform.localRotation=Quaternion.identity;
        p.transform.localScale=size;
        MeshRenderer mr=p.GetComponent<MeshRenderer>(); if(mr!=null){mr.sharedMaterial=material; mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
        BoxCollider bc=p.GetComponent<BoxCollider>(); if(bc==null) throw new InvalidOperationException("Replacement panel has no BoxCollider");
        bc.isTrigger=false;
        return p;
    }

    /// <summary>
    /// Runtime recovery only: accepts the original blue container even when the player is far from it,
    /// but still requires a live scene-backed BoxCollider whose renderer uses the native blue material.
    /// No scene object, prefab or native asset is serialized/replaced.
    /// </summary>
    internal static bool TryFindStandaloneHouseAnchor(Vector3 formerDoor, float requestedDoorWidth, float requestedDoorHeight, out VanillaCompanyContainer.Anchor anchor, out string reason){
        // Unlike TrySelectOriginal, this ignores distance. The number of colliders that pass the
        // hierarchy, blue-renderer, axis-alignment and size filters must be exactly one, and the
        // front side is then chosen from a reference point rather than from the door yaw.
        anchor=default(VanillaCompanyContainer.Anchor);
        BoxCollider box=null;
        int candidates=0;
        foreach(BoxCollider candidate in Object.FindObjectsOfType<BoxCollider>()){
            if(candidate==null || candidate.isTrigger || (!candidate.enabled && candidate!=_originalBox)) continue;
            if(!ExactVanillaBlue(candidate.transform) || FindOriginalRenderer(candidate)==null || !WorldAxisAligned(candidate)) continue;
            Bounds b=NativeBounds(candidate);
            // These bounds limits are in world metres on the axis-aligned bounds, not per face, so
            // x and z carry separate ranges.
            if(b.size.x<4.2f || b.size.x>24f || b.size.z<3f || b.size.z>16f || b.size.y<2.8f || b.size.y>10f) continue;
            candidates++;
            // The last match is kept, but it is used only when the count ends at one.
            box=candidate;
        }
        // Refuse ambiguous matches.
        if(candidates!=1 || box==null){
            reason="Automatic standalone-house selection requires exactly one verified Company/ShippingContainers/ShippingContainer blue BoxCollider. matches="+candidates+"; no scene object was changed.";
            return false;
        }

        Bounds b2=NativeBounds(box);
        Vector3 reference=formerDoor;
        // The smallest distance from the saved door to any of the four face planes; planes are
        // infinite, so the footprint check below is also needed.
        float referenceGap=Mathf.Min(Mathf.Min(Mathf.Abs(reference.z-b2.min.z),Mathf.Abs(reference.z-b2.max.z)),
            Mathf.Min(Mathf.Abs(reference.x-b2.min.x),Mathf.Abs(reference.x-b2.max.x)));
        bool savedDoorUsable=reference.x>=b2.min.x-1.5f && reference.x<=b2.max.x+1.5f &&
            reference.z>=b2.min.z-1.5f && reference.z<=b2.max.z+1.5f;
        string referenceKind="saved entrance";
        // The saved door is kept only if it lies within 1.5 m of the footprint in x and z and
        // within 1.45 m of some face plane. Otherwise the deposit desk is used, then a host within
        // 18 m of the centre, and if neither exists the method waits by failing.
        if(!savedDoorUsable || referenceGap>1.45f){
            // Prefer the deposit desk over a previous door that lies away from the container faces.
            DepositItemsDesk desk=Object.FindObjectOfType<DepositItemsDesk>();
            if(desk!=null){reference=desk.transform.position; referenceKind="Company deposit desk";}
            else{
                GameNetcodeStuff.PlayerControllerB host=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
                if(host!=null && Vector3.Distance(host.transform.position,b2.center)<18f){reference=host.transform.position; referenceKind="nearby host";}
                else{reason="Verified blue container found, but no reliable entrance-facing reference yet. Waiting for Company desk/host to load."; return false;}
            }
        }

        float[] planeGap={Mathf.Abs(reference.z-b2.min.z),Mathf.Abs(reference.z-b2.max.z),
            Mathf.Abs(reference.x-b2.min.x),Mathf.Abs(reference.x-b2.max.x)};
        int side=0;
        float bestScore=float.PositiveInfinity;
        for(int candidateSide=0;candidateSide<4;candidateSide++){
            float facingOffside=candidateSide<2 ? Mathf.Max(0,Mathf.Abs(reference.x-b2.center.x)-b2.extents.x)
                : Mathf.Max(0,Mathf.Abs(reference.z-b2.center.z)-b2.extents.z);
            // On near ties the long wall wins.
            float score=planeGap[candidateSide]+facingOffside*2f+(candidateSide>=2 && b2.size.x>b2.size.z ? 0.65f : 0f);
            // Example with a box 12 long in x and 3 deep in z, reference 0.5 m outside the min-z
            // face at the centre x: side 0 scores 0.5, while the x faces score 6 plus the
            // long-wall penalty of 0.65, so side 0 wins.
            if(score<bestScore){bestScore=score;side=candidateSide;}
        }
        Quaternion rot=Quaternion.LookRotation(WorldInsideDirection(side),Vector3.up);
        float length=side<2 ? b2.size.x : b2.size.z;
        float width=side<2 ? b2.size.z : b2.size.x;
        float roomWidth=Mathf.Clamp(length-0.32f,4.2f,13.7f);
        float depth=Mathf.Clamp(width-0.32f,2.9f,8.0f);
        float roomHeight=Mathf.Clamp(b2.size.y-0.26f,2.65f,6.8f);
        const float finishedFloor=0.17f;
        float floorY=b2.min.y+finishedFloor;
        Vector3 doorCenter=FaceWorldCenter(b2,side,floorY);
        float maxOffset=roomWidth*0.5f-requestedDoorWidth*0.5f-0.27f;
        // The lateral door offset is carried over only from a saved entrance; desk or host
        // references centre the door on the face.
        float centreDelta=referenceKind=="saved entrance" ? Mathf.Clamp(Vector3.Dot(formerDoor-doorCenter,rot*Vector3.right),-maxOffset,maxOffset) : 0f;
        float requiredLift=Mathf.Clamp(requestedDoorHeight*0.5f+0.06f,requestedDoorHeight*0.5f,roomHeight-requestedDoorHeight*0.5f);
        Vector3 door=doorCenter+rot*Vector3.right*centreDelta+Vector3.up*requiredLift;
        // Unlike TrySnap, Center is the footprint centre at floor height rather than a point half
        // the depth inside the door.
        Vector3 standIn=new Vector3(b2.center.x,floorY,b2.center.z);
        anchor=new VanillaCompanyContainer.Anchor{Center=standIn,Door=door,Rotation=rot,
            Width=roomWidth,Depth=depth,Height=roomHeight,
            Source="GJ054 custom merchant house on verified blue container footprint"};
        reason="AUTO HOUSE TARGET ready: original bounds="+b2.size.ToString("F2")+", front side="+side+" ("+referenceKind+"), floor="+floorY.ToString("F2")+", door="+door.ToString("F2")+", center="+standIn.ToString("F2")+".";
        return true;
    }

    /// <summary>
    /// Builds a continuous closed wall around the existing native blue bounds with a native-material doorway.
    /// The original renderer and collider are disabled only while capture is active; Restore() re-enables them.
    /// </summary>
    static void BuildShell(Located placement, VanillaCompanyContainer.Anchor anchor, float doorWidth, float doorHeight, GameObject group){
        // Panels are built in world coordinates on the faces of the stored bounds, each 0.14 m
        // thick and straddling its face plane. The front face is split into left, right, header
        // and sill around the opening, and rear, two side, top and bottom panels close the box.
        // Three trim bars follow, making twelve panels before any are skipped.
        Bounds wb=placement.worldBounds;
        Vector3 c=wb.center;
        float minX=wb.min.x,maxX=wb.max.x,minY=wb.min.y,maxY=wb.max.y,minZ=wb.min.z,maxZ=wb.max.z;
        // Span of the front face along its own axis: x for sides 0 and 1, z for sides 2 and 3.
        float facingDepth=placement.side<2 ? wb.size.x : wb.size.z;
        float facingCenter=placement.side<2 ? c.x : c.z;
        float faceMin=facingCenter-facingDepth*0.5f;
        float faceMax=facingCenter+facingDepth*0.5f;
        float doorCenter=placement.side<2 ? anchor.Door.x : anchor.Door.z;
        // Keeps the opening at least 0.2 m from each face end. For a face from 0 to 12 with a 1.2
        // m door, the centre is clamped to between 0.8 and 11.2.
        doorCenter=Mathf.Clamp(doorCenter,faceMin+doorWidth*0.5f+0.2f,faceMax-doorWidth*0.5f-0.2f);
        // A door centre from TrySnap sits 1.43 m above the bottom (0.17 floor plus 1.26 lift);
        // with height 2.2, the bottom lands 0.33 m above minY.
        float doorBottom=Mathf.Clamp(anchor.Door.y-doorHeight*0.5f,minY+0.06f,maxY-doorHeight-0.08f);
        float doorTop=doorBottom+doorHeight;
        float doorMin=doorCenter-doorWidth*0.5f;
        float doorMax=doorCenter+doorWidth*0.5f;
        float wallThickness=0.14f;

        Material blue=null;
        // Reuses the container's own blue material so the shell matches it; the first matching
        // shared material wins.
        foreach(Material m in placement.renderer.sharedMaterials) if(m!=null && m.name.IndexOf("ShippingContainerBlue", StringComparison.OrdinalIgnoreCase)>=0){blue=m;break;}
        if(blue==null) throw new InvalidOperationException("Native blue shell material unavailable");

        if(placement.side<2){
            float faceZ=placement.side==0 ? minZ : maxZ;
            // FrontLeft and FrontRight fill the full height on each side of the opening, while the
            // header and sill fill above and below it within the door width.
            AddPanel(group.transform,blue,"FrontLeft",new Vector3((minX+doorMin)*.5f,c.y,faceZ),new Vector3((doorMin-minX),wb.size.y,wallThickness));
            AddPanel(group.transform,blue,"FrontRight",new Vector3((doorMax+maxX)*.5f,c.y,faceZ),new Vector3((maxX-doorMax),wb.size.y,wallThickness));
            AddPanel(group.transform,blue,"FrontHeader",new Vector3(doorCenter,(doorTop+maxY)*.5f,faceZ),new Vector3(doorWidth,(maxY-doorTop),wallThickness));
            AddPanel(group.transform,blue,"FrontSill",new Vector3(doorCenter,(minY+doorBottom)*.5f,faceZ),new Vector3(doorWidth,(doorBottom-minY),wallThickness));
            AddPanel(group.transform,blue,"Rear",new Vector3(c.x,c.y,placement.side==0?maxZ:minZ),new Vector3(wb.size.x,wb.size.y,wallThickness));
            AddPanel(group.transform,blue,"Left",new Vector3(minX,c.y,c.z),new Vector3(wallThickness,wb.size.y,wb.size.z));
            AddPanel(group.transform,blue,"Right",new Vector3(maxX,c.y,c.z),new Vector3(wallThickness,wb.size.y,wb.size.z));
        } else {
            float faceX=placement.side==2 ? minX : maxX;
            // The same split as above with x and z swapped, because on sides 2 and 3 the door runs
            // along z.
            AddPanel(group.transform,blue,"FrontLeft",new Vector3(faceX,c.y,(minZ+doorMin)*.5f),new Vector3(wallThickness,wb.size.y,doorMin-minZ));
            AddPanel(group.transform,blue,"FrontRight",new Vector3(faceX,c.y,(doorMax+maxZ)*.5f),new Vector3(wallThickness,wb.size.y,maxZ-doorMax));
            AddPanel(group.transform,blue,"FrontHeader",new Vector3(faceX,(doorTop+maxY)*.5f,doorCenter),new Vector3(wallThickness,maxY-doorTop,doorWidth));
            AddPanel(group.transform,blue,"FrontSill",new Vector3(faceX,(minY+doorBottom)*.5f,doorCenter),new Vector3(wallThickness,doorBottom-minY,doorWidth));
            AddPanel(group.transform,blue,"Rear",new Vector3(placement.side==2?maxX:minX,c.y,c.z),new Vector3(wallThickness,wb.size.y,wb.size.z));
            AddPanel(group.transform,blue,"Left",new Vector3(c.x,c.y,minZ),new Vector3(wb.size.x,wb.size.y,wallThickness));
            AddPanel(group.transform,blue,"Right",new Vector3(c.x,c.y,maxZ),new Vector3(wb.size.x,wb.size.y,wallThickness));
        }
        AddPanel(group.transform,blue,"Top",new Vector3(c.x,maxY,c.z),new Vector3(wb.size.x,wallThickness,wb.size.z));
        AddPanel(group.transform,blue,"Bottom",new Vector3(c.x,minY,c.z),new Vector3(wb.size.x,wallThickness,wb.size.z));

        // Door trim intentionally belongs to the native side shell. It does not create a free-floating prop,
        // and it is destroyed/restored with the rest of the reversible native replacement.
        Shader trimShader=Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("HDRP/Unlit");
        if(_doorTrimMaterial==null && trimShader!=null){
            _doorTrimMaterial=new Material(trimShader);
            _doorTrimMaterial.name="GJ054_MerchantHouse_DoorTrim";
            Color trimColor=new Color(0.23f,0.28f,0.33f,1);
            // Both colour properties are set when present because HDRP Lit uses _BaseColor and the
            // Standard shader uses _Color.
            if(_doorTrimMaterial.HasProperty("_BaseColor")) _doorTrimMaterial.SetColor("_BaseColor",trimColor);
            if(_doorTrimMaterial.HasProperty("_Color")) _doorTrimMaterial.SetColor("_Color",trimColor);
        }
        Material trimMaterial=_doorTrimMaterial!=null ? _doorTrimMaterial : blue;
        float trim=0.085f;
        if(placement.side<2){
            // The trim sits 0.015 m outside the face and is 0.02 m thicker than the wall, so it
            // overlaps the wall edge around the opening.
            float z=placement.side==0 ? minZ-0.015f : maxZ+0.015f;
            AddPanel(group.transform,trimMaterial,"DoorFrame_Left",new Vector3(doorMin,(doorTop+doorBottom)*.5f,z),new Vector3(trim,doorHeight+0.17f,wallThickness+0.02f));
            AddPanel(group.transform,trimMaterial,"DoorFrame_Right",new Vector3(doorMax,(doorTop+doorBottom)*.5f,z),new Vector3(trim,doorHeight+0.17f,wallThickness+0.02f));
            AddPanel(group.transform,trimMaterial,"DoorFrame_Top",new Vector3(doorCenter,doorTop+0.03f,z),new Vector3(doorWidth+0.17f,trim,wallThickness+0.02f));
        } else {
            float x=placement.side==2 ? minX-0.015f : maxX+0.015f;
            AddPanel(group.transform,trimMaterial,"DoorFrame_Left",new Vector3(x,(doorTop+doorBottom)*.5f,doorMin),new Vector3(wallThickness+0.02f,doorHeight+0.17f,trim));
            AddPanel(group.transform,trimMaterial,"DoorFrame_Right",new Vector3(x,(doorTop+doorBottom)*.5f,doorMax),new Vector3(wallThickness+0.02f,doorHeight+0.17f,trim));
            AddPanel(group.transform,trimMaterial,"DoorFrame_Top",new Vector3(x,doorTop+0.03f,doorCenter),new Vector3(wallThickness+0.02f,trim,doorWidth+0.17f));
        }
    }

    /// <summary>
    /// Any earlier shell is undone first so that the static fields describe only this attempt. Door
    /// sizes must be 0.85 to 3 m wide and 1.9 to 3.2 m tall, and the container must pass TryLocate,
    /// before anything is built.
    /// </summary>
    internal static bool TryReplace(VanillaCompanyContainer.Anchor anchor, float doorWidth, float doorHeight, out string detail){
        Restore(); detail="";
        if(doorWidth<0.85f || doorWidth>3f || doorHeight<1.9f || doorHeight>3.2f){detail="Door dimensions outside native shell safe range";LastStatus=detail;return false;}
        Located placement; if(!TryLocate(anchor,out placement,out detail)){LastStatus=detail;return false;}
        GameObject shell=null;
        try{
            // The root is placed at the origin with identity rotation and scale so the world
            // coordinates in BuildShell can be used as local ones. It is moved into the
            // container's scene so it lives alongside it.
            shell=new GameObject("GJ_NATIVE049_Reversible_Blue_Container_Shell");
            shell.transform.position=Vector3.zero;
            shell.transform.rotation=Quaternion.identity;
            shell.transform.localScale=Vector3.one;
            SceneManager.MoveGameObjectToScene(shell,placement.box.gameObject.scene);
            BuildShell(placement,anchor,doorWidth,doorHeight,shell);
            // Counts enabled box colliders in the shell; skipped thin panels lower the total, and
            // fewer than nine aborts the build.
            int colliders=0; foreach(BoxCollider b in shell.GetComponentsInChildren<BoxCollider>()) if(b!=null && b.enabled) colliders++;
            if(colliders<9) throw new InvalidOperationException("Incomplete replacement wall shell: "+colliders+" segments");
            // The originals are recorded before the doorway check so that a throw from that check
            // lets Restore re-enable them and destroy this shell.
            _originalRenderer=placement.renderer; _originalBox=placement.box;
            _originalWorldBounds=placement.worldBounds;
            _oldRendererEnabled=_originalRenderer.enabled; _oldBoxEnabled=_originalBox.enabled;
            _shell=shell;
            _originalRenderer.enabled=false; _originalBox.enabled=false;

            // Capture remains fail-closed if any unrelated scene collider still crosses or sits directly on the new opening.
            Vector3 inward=anchor.Rotation*Vector3.forward;
            // Casts from 1.05 m outside the door to 1.05 m inside it, through all layers and
            // ignoring triggers. Hits on the original collider, the shell, players and objects
            // whose hierarchy names start with GJ_ or CozyRoom are skipped. A CompanyBuilding
            // collider with a wall-like normal (|y| under 0.6) throws and rolls everything back.
            foreach(RaycastHit h in Physics.RaycastAll(anchor.Door-inward*1.05f,inward,2.1f,~0,QueryTriggerInteraction.Ignore)){
                Collider col=h.collider; if(col==null || col==_originalBox || col.transform.IsChildOf(_shell.transform)) continue;
                if(col.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>()!=null) continue;
                bool gjOwned=false;
                for(Transform t=col.transform;t!=null;t=t.parent) if(t.name.StartsWith("GJ_",StringComparison.OrdinalIgnoreCase) || t.name.StartsWith("CozyRoom",StringComparison.OrdinalIgnoreCase)) {gjOwned=true;break;}
                if(gjOwned) continue;
                if(col.gameObject.scene.IsValid() && col.gameObject.scene.name=="CompanyBuilding" && Mathf.Abs(h.normal.y)<0.6f)
                    throw new InvalidOperationException("An independent CompanyBuilding collider still obstructs the doorway: "+col.name);
            }
            detail="TRUE WALKABLE DOOR: replaced ONLY original blue ShippingContainer renderer+BoxCollider with "+colliders+" reversible blue-material shell pieces; original scene geometry retained for Restore(). Visual shell approximates native geometry; not a mesh-exact carve.";
            LastStatus=detail;return true;
        }catch(Exception e){
            // This path runs only when the failure came before _shell was set; the shell is
            // deactivated first because Destroy takes effect at the end of the frame.
            if(_shell==null && shell!=null){shell.SetActive(false);Object.Destroy(shell);}
            Restore();
            detail="Native blue container shell NOT committed: "+e.Message;LastStatus=detail;return false;
        }
    }

    /// <summary>Restore only the exact renderer/collider replaced by TryReplace.</summary>
    internal static void Restore(){
        // Restores the saved enabled flags, destroys the shell and clears the shared state; with
        // nothing recorded it changes nothing. The trim material is kept for later builds.
        if(_originalRenderer!=null) _originalRenderer.enabled=_oldRendererEnabled;
        if(_originalBox!=null) _originalBox.enabled=_oldBoxEnabled;
        if(_shell!=null){_shell.SetActive(false);Object.Destroy(_shell);}
        _originalRenderer=null; _originalBox=null; _shell=null; _originalWorldBounds=default(Bounds);
    }
}
}
