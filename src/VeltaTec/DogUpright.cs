/*
 * Keeps the dog doll's visual mesh posed each frame through a postfix on its controller's
 * LateUpdate, and levels loose dogs from Tick. The controller's visual, Item and firstPersonVisual
 * are read by reflection. While held, the visual is turned to the holder's yaw and its mesh centre
 * placed just above the holder's item bone; the first-person visual is reset to its recorded local
 * pose, then fitted in front of the camera. Once dropped, the visual is levelled and shifted by
 * the change in its lowest corner. Tick rescans for dogs every two seconds and eases or snaps them
 * level.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace VeltaTec;

/// <summary>Upright dog doll and correct in-hand fit. The controller's
/// LateUpdate is postfixed per instance to hold the scale, rebuild the
/// held orientation from the carrier's facing yaw only (pitch and roll
/// are what twist the dog onto its tail), fit its own mesh to the item
/// hand, and stand it upright again once it is dropped.</summary>
internal static class DogUpright
{
    // visual, Item and firstPersonVisual are read by reflection from the
    // controller; the in-hand fit uses the holder's serverItemHolder bone.
    private static FieldInfo _visual;
    /// <summary>
    /// Records each first-person visual's local pose the first time it is seen, keyed by its
    /// Transform; entries are never removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Transform, FpPose> _fpBase
        = new System.Collections.Generic.Dictionary<Transform, FpPose>();
    private static FieldInfo _fpVisual;

    private const float HeldScale = 1.0f;
    private const float SitInPalm = 0.18f;
    private const float FpForward = 0.16f;

    private static void FitInHand(Transform v, Quaternion want,
        Vector3 hand)
    {
        // Third-person overload, which shifts along world up.
        FitInHand(v, want, hand, Vector3.up);
    }

    private static void FitInHand(Transform v, Quaternion want,
        Vector3 hand, Vector3 up)
    {
        v.localScale = v.localScale * HeldScale;
        v.rotation = want;
        var mf = v.GetComponent<MeshFilter>();
        // Without a mesh only scale and rotation are applied and the position is left as it was.
        if (mf == null || mf.sharedMesh == null)
        {
            return;
        }
        var b = mf.sharedMesh.bounds;
        var s = v.lossyScale;
        var centre = Vector3.Scale(b.center, s);
        var height = b.size.y * s.y;
        var shift = up * (height * SitInPalm);
        var pos = hand + shift;
        // Places the scaled mesh bounds centre, rotated by want, at the hand moved along up by
        // SitInPalm of the mesh height: a mesh 1 unit tall at scale 1 ends with its centre 0.18
        // above the hand.
        v.position = pos - want * centre;
    }

    public static void Install(Harmony h)
    {
        try
        {
            var type = AccessTools.TypeByName(
                "AlnoFen.DogDollController");
            var m = type != null ? AccessTools.Method(type, "LateUpdate")
                : null;
            _visual = type != null ? AccessTools.Field(type, "visual") : null;
            _item = type != null ? AccessTools.Property(type, "Item")
                : null;
            _fpVisual = type != null
                ? AccessTools.Field(type, "firstPersonVisual") : null;
            // firstPersonVisual is optional; the postfix is installed whenever LateUpdate, visual
            // and Item are all found.
            if (m == null || _visual == null || _item == null)
            {
                MerchantPlugin.Log.LogWarning(
                    "ELNEVEX merchant: dog pose hook not found");
                return;
            }
            h.Patch(m, postfix: new HarmonyMethod(
                typeof(DogUpright), nameof(LateUpdatePostfix)));
        }
        catch (System.Exception e)
        {
            MerchantPlugin.Log.LogError(
                "ELNEVEX merchant: dog pose patch failed: " + e);
        }
    }

    private static void StandAboutCentre(Transform v, Quaternion want)
    {
        var mf = v.GetComponent<MeshFilter>();
        var c = mf != null && mf.sharedMesh != null
            ? Vector3.Scale(mf.sharedMesh.bounds.center, v.lossyScale)
            : Vector3.zero;
        Quaternion was = v.rotation;
        v.rotation = want;
        // Turns about the scaled bounds centre instead of the pivot: adding was*c - want*c keeps
        // that centre in place. With no mesh, c is zero and the turn is about the pivot.
        v.position += was * c - want * c;
    }

    /// <summary>Lowest bounds-corner height of the mesh at the given rotation.</summary>
    private static float LowestY(Transform v, Quaternion rot)
    {
        var mf = v.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null)
        {
            // With no mesh it returns 0, which makes the drop computed in LateUpdatePostfix zero.
            return 0f;
        }
        var b = mf.sharedMesh.bounds;
        var s = v.lossyScale;
        float lo = float.MaxValue;
        // Bits 0, 1 and 2 of i pick the sign of the extent on x, y and z, covering all 8 corners;
        // the heights are relative to the pivot, scaled, and rotated only by rot.
        for (int i = 0; i < 8; i++)
        {
            var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                (i & 4) == 0 ? -1 : 1));
            lo = Mathf.Min(lo, (rot * Vector3.Scale(corner, s)).y);
        }
        return lo;
    }

    private static PropertyInfo _item;

    private class FpPose
    {
        public Vector3 Pos;
        public Vector3 Scale;
        public Quaternion Rot;
    }

    private static void LateUpdatePostfix(object __instance)
    {
        try
        {
            var v = _visual.GetValue(__instance) as Transform;
            var item = _item.GetValue(__instance, null) as GrabbableObject;
            // Pocketed dogs are left untouched.
            if (v == null || item == null || item.isPocketed)
            {
                return;
            }
            // A dog counts as held by either flag; when only isHeld is set the holder is null and
            // the item's own yaw and position are used instead.
            if (item.isHeld || item.playerHeldBy != null)
            {
                var holder = item.playerHeldBy;

                // player's YAW only (floor up)
                float yaw = (holder != null
                    ? holder.transform.eulerAngles.y
                    : item.transform.eulerAngles.y) - 90f;
                // The yaw is offset by -90 degrees, so a holder facing 90 degrees yields a visual
                // yaw of 0.
                var want = Quaternion.Euler(0f, yaw, 0f);
                FitInHand(v, want, holder != null
                    && holder.serverItemHolder != null
                    ? holder.serverItemHolder.position
                    : item.transform.position);

                // First person: the viewmodel's own visual, fitted at the
                // local item holder in front of the camera with the
                // camera's up, posed from its original local transform
                // each frame.
                var fpObj = _fpVisual != null
                    ? _fpVisual.GetValue(__instance) : null;
                // The field may hold a Transform, a GameObject or another Component; each is
                // reduced to its Transform, anything else to null.
                var fpv = fpObj as Transform
                    ?? (fpObj as GameObject)?.transform
                    ?? (fpObj as Component)?.transform;
                // Skipped when there is no first-person visual or it is the same transform already
                // fitted above.
                if (fpv != null && fpv != v)
                {
                    FpPose bp;
                    if (!_fpBase.TryGetValue(fpv, out bp))
                    {
                        bp = new FpPose
                        {
                            Pos = fpv.localPosition,
                            Rot = fpv.localRotation,
                            Scale = fpv.localScale
                        };
                        _fpBase[fpv] = bp;
                    }
                    // reset to its own neutral pose so it cannot drift
                    fpv.localPosition = bp.Pos;
                    fpv.localRotation = bp.Rot;
                    fpv.localScale = bp.Scale;
                    var cam = holder != null
                        && holder.gameplayCamera != null
                        ? holder.gameplayCamera.transform : null;
                    // Without a local item holder the parent's position is used, then the visual's
                    // own.
                    var hold = holder != null
                        && holder.localItemHolder != null
                        ? holder.localItemHolder.position
                        : fpv.parent != null
                            ? fpv.parent.position : fpv.position;
                    if (cam != null)
                    {
                        // The camera rotation turned -90 degrees about its own up, placed
                        // FpForward (0.16) along the camera's forward from the item holder and
                        // lifted along camera up rather than world up.
                        var fpWant = cam.rotation
                            * Quaternion.Euler(0f, -90f, 0f);
                        FitInHand(fpv, fpWant,
                            hold + cam.forward * FpForward, cam.up);
                    }
                    else
                    {
                        FitInHand(fpv, want, hold);
                    }
                }
                // Returning here keeps the dropped-state levelling below from acting on a held
                // dog.
                return;
            }

            {
                float y = item.transform.eulerAngles.y;
                var upright = Quaternion.Euler(0f, y, 0f);

                var now = v.rotation;
                // Only tilts of at least 0.5 degrees are corrected.
                if (Quaternion.Angle(now, upright) >= 0.5f)
                {
                    // stand upright, moved by the height its lean
                    // changed at the lowest point
                    float drop = LowestY(v, now) - LowestY(v, upright);
                    // drop is the lowest-corner height when tilted minus that when level: a lowest
                    // corner at -0.3 tilted and -0.2 level gives -0.1, so the visual moves down
                    // 0.1 and that lowest point stays at the same height.
                    v.rotation = upright;
                        v.position += new Vector3(0f, drop, 0f);

                }
            }
        }
        catch (System.Exception e)
        {
            MerchantPlugin.LogOnce("dogpose", e);
        }
    }

    // world upright: dogs lying loose in the level
    private static readonly System.Collections.Generic.List<GrabbableObject>
        _dogs
        = new System.Collections.Generic.List<GrabbableObject>();
    /// <summary>
    /// Kept in unscaled time, so the two-second rescan still runs when timeScale is zero.
    /// </summary>
    private static float _nextScan;

    /// <summary>
    /// Same test as DogThrow.IsDog.
    /// </summary>
    private static bool IsDog(GrabbableObject g)
    {
        if (g == null || g.itemProperties == null)
        {
            return false;
        }
        return g.itemProperties.name == "GJ_DogDoll_ItemData"
            || g.gameObject.name.StartsWith(
                "GJ_DogDoll", System.StringComparison.Ordinal);
    }

    public static void Tick()
    {
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 2f;
            // The list is rebuilt each scan, so destroyed dogs drop out within two seconds; in
            // between, a destroyed entry compares equal to null and is skipped.
            _dogs.Clear();
            foreach (var g in MonoBehaviour.FindObjectsOfType<GrabbableObject>())
            {
                if (IsDog(g))
                {
                    _dogs.Add(g);
                }
            }
        }
        // Frame-rate independent blend factor: at 60 fps it is 1 - e^-0.2, about 0.18 per frame,
        // giving the same easing per second at any frame rate.
        float k = 1f - Mathf.Exp(-Time.deltaTime * 12f);
        foreach (var g in _dogs)
        {
            // Only dogs lying free are touched; anything held, pocketed or parented keeps its
            // rotation.
            if (g == null || g.isHeld || g.isPocketed
                || g.playerHeldBy != null || g.parentObject != null)
            {
                continue;
            }
            var t = g.transform;
            // yaw kept, zero tilt
            var upright = Quaternion.Euler(0f, t.eulerAngles.y, 0f);
            // Within 0.2 degrees of level nothing is written.
            if (Quaternion.Angle(t.rotation, upright) < 0.2f)
            {
                continue;
            }
            // eased upright while it falls, snapped once it has landed
            t.rotation = g.fallTime < 1f
                ? Quaternion.Slerp(t.rotation, upright, k) : upright;
        }
    }
}
