/*
 * Redirects the dog doll's throw onto the game's own discard path and gives the dog a
 * grenade-style fall. A prefix on the plugin's RequestThrow computes an aimed landing spot, stamps
 * it with the current frame and cancels the request. A prefix on DiscardHeldObject swaps that spot
 * into placePosition only for the local player's dog discard in that same frame. A prefix on
 * FallWithCurve replaces the fall for dogs using curves copied from a stun grenade prefab. A flag
 * set around the dog controller's Update lets a noise prefix override the range of noises raised
 * during it.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace VeltaTec;

/// <summary>Dog doll throw: the mod's own throw request is replaced by
/// the stock discard, whose drop spot is moved to where the player aims
/// (clamped by walls, settled on the floor below), and the fall follows
/// the stun grenade's arc curves.</summary>
internal static class DogThrow
{
    private const int GrenadeMask = 268437761;

    /// <summary>
    /// _dest and _destFrame hand the aimed spot from RequestThrowPrefix to DiscardPrefix; the frame
    /// number keeps the spot valid only in the frame it was computed, and -1 marks it as used or
    /// never set.
    /// </summary>
    private static Vector3 _dest;
    private static int _destFrame = -1;

    public static void Install(Harmony h)
    {
        try
        {
            // The type is looked up by name, so a missing dog plugin yields null rather than an
            // exception, and then nothing at all is patched.
            var type = AccessTools.TypeByName(
                "AlnoFen.GJDogDollPlugin");
            var m = type != null
                ? AccessTools.Method(type, "RequestThrow") : null;
            if (m == null)
            {
                MerchantPlugin.Log.LogWarning(
                    "ELNEVEX merchant: dog RequestThrow not found (vanilla throw off)");
                return;
            }
            // RequestThrowPrefix decides per call whether the plugin's own throw runs.
            h.Patch(m, prefix: new HarmonyMethod(
                typeof(DogThrow), nameof(RequestThrowPrefix)));
            // the stock DiscardHeldObject does the throw; only the drop
            // spot is changed.
            h.Patch(AccessTools.Method(typeof(PlayerControllerB),
                    "DiscardHeldObject"),
                prefix: new HarmonyMethod(
                    typeof(DogThrow), nameof(DiscardPrefix)));
            h.Patch(AccessTools.Method(typeof(GrabbableObject),
                    "FallWithCurve"),
                prefix: new HarmonyMethod(
                    typeof(DogThrow), nameof(FallPrefix)));
            MerchantPlugin.Log.LogInfo(
                "ELNEVEX merchant: Poppy uses the vanilla egg throw");
            // noises played from inside the dog's own Update get the
            // configured hearing range; all other noises are untouched.
            var dc = AccessTools.TypeByName(
                "AlnoFen.DogDollController");
            var upd = dc != null
                ? AccessTools.Method(dc, "Update") : null;
            // The noise hook is installed only together with the Update hook, because the flag
            // read by NoisePrefix is set nowhere else.
            if (upd != null)
            {
                // A finalizer runs even when Update throws, unlike a postfix, so _inDogUpdate
                // cannot stay true and change the range of every later noise.
                h.Patch(upd,
                    prefix: new HarmonyMethod(
                        typeof(DogThrow), nameof(DogUpdatePrefix)),
                    finalizer: new HarmonyMethod(
                        typeof(DogThrow), nameof(DogUpdateFinalizer)));
                h.Patch(AccessTools.Method(typeof(RoundManager),
                        "PlayAudibleNoise"),
                    prefix: new HarmonyMethod(
                        typeof(DogThrow), nameof(NoisePrefix)));
            }
        }
        catch (System.Exception e)
        {
            MerchantPlugin.Log.LogError(
                "ELNEVEX merchant: dog throw patch failed: " + e);
        }
    }

    private static bool _inDogUpdate;

    private static void DogUpdatePrefix()
    {
        _inDogUpdate = true;
    }

    private static Exception DogUpdateFinalizer(Exception __exception)
    {
        _inDogUpdate = false;
        // Returning the exception unchanged lets it propagate as it would without the patch.
        return __exception;
    }

    /// <summary>
    /// __1 binds the second parameter of PlayAudibleNoise by position; it is only replaced while
    /// the flag is set, and the void prefix never stops the noise itself.
    /// </summary>
    private static void NoisePrefix(ref float __1)
    {
        if (_inDogUpdate)
        {
            __1 = Settings.HearRange;
        }
    }

    /// <summary>
    /// A dog is matched by its item data name or by a GameObject name starting with GJ_DogDoll; a
    /// null object or null item data counts as not a dog.
    /// </summary>
    public static bool IsDog(GrabbableObject g)
    {
        if (g == null || g.itemProperties == null)
        {
            return false;
        }
        return g.itemProperties.name == "GJ_DogDoll_ItemData"
            || g.gameObject.name.StartsWith(
                "GJ_DogDoll", System.StringComparison.Ordinal);
    }

    private static bool RequestThrowPrefix()
    {
        try
        {
            var p = Store.LocalPlayer;
            // Returning true leaves the plugin's RequestThrow running unchanged for anything but a
            // dog held by the local player.
            if (p == null || !IsDog(p.currentlyHeldObjectServer))
            {
                return true;
            }
            _dest = Destination(p);
            // The frame stamp ties the spot to a discard in this same frame; a discard in any
            // later frame ignores it.
            _destFrame = Time.frameCount;
            return false; // stock egg throw follows
        }
        catch (System.Exception e)
        {
            MerchantPlugin.LogOnce("dogthrowreq", e);
            // On any failure the plugin's own throw runs instead.
            return true;
        }
    }

    private static void DiscardPrefix(PlayerControllerB __instance,
        bool placeObject, ref Vector3 placePosition)
    {
        // only the drop spot of this frame's dog throw is replaced
        if (!placeObject || _destFrame != Time.frameCount
            || __instance != Store.LocalPlayer)
        {
            return;
        }
        if (!IsDog(__instance.currentlyHeldObjectServer))
        {
            return;
        }
        // Overwriting the ref argument moves where the stock discard places the object; resetting
        // _destFrame makes the spot single-use, so a second discard in the same frame keeps its
        // own position.
        placePosition = _dest;
        _destFrame = -1;
    }

    /// <summary>Spot ahead of the camera; a wall ahead clamps it (so a
    /// throw can never sail through or out of the map), then it settles
    /// on the first surface below.</summary>
    private static Vector3 Destination(PlayerControllerB p)
    {
        // Aims from the gameplay camera when there is one, otherwise from the player's body.
        var eye = p.gameplayCamera != null
            ? p.gameplayCamera.transform : p.transform;
        var ray = new Ray(eye.position, eye.forward);
        Vector3 spot;
        RaycastHit hit;
        // Forward cast of up to 12 units: a hit at 7 units puts the spot at 6.95 along the ray,
        // just short of the surface; with no hit the spot is 10 units out.
        if (Physics.Raycast(ray, out hit, 12f, GrenadeMask,
            QueryTriggerInteraction.Ignore))
        {
            spot = ray.GetPoint(hit.distance - 0.05f);
        }
        else
        {
            spot = ray.GetPoint(10f);
        }
        var down = new Ray(spot, Vector3.down);
        // The spot is then dropped straight down up to 30 units and lifted 0.05 above the first
        // hit; with no floor found it returns the point 30 units below the spot.
        if (Physics.Raycast(down, out hit, 30f, GrenadeMask,
            QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * 0.05f;
        }
        return down.GetPoint(30f);
    }

    // arc curves reused straight from a stock arcing item
    // (StunGrenadeItem's fall curves).
    private static AnimationCurve _fall;
    private static AnimationCurve _vFall;
    private static AnimationCurve _vFallNoBounce;
    /// <summary>
    /// Makes the prefab scan run once; it is cleared again only when the item list is not available
    /// yet.
    /// </summary>
    private static bool _curvesTried;

    private static void LoadCurves()
    {
        if (_curvesTried)
        {
            return;
        }
        _curvesTried = true;
        try
        {
            var so = StartOfRound.Instance;
            if (so == null || so.allItemsList == null)
            {
                _curvesTried = false;
                return; // items not registered yet - retry next throw
            }
            // The first registered item whose prefab has a StunGrenadeItem with a fall curve
            // supplies all three curves; if none matches, the curves stay null, the scan is not
            // repeated, and FallPrefix keeps the stock fall.
            foreach (var it in so.allItemsList.itemsList)
            {
                var grenade = it != null && it.spawnPrefab != null
                    ? it.spawnPrefab.GetComponent<StunGrenadeItem>() : null;
                if (grenade == null || grenade.grenadeFallCurve == null)
                {
                    continue;
                }
                _fall = grenade.grenadeFallCurve;
                _vFall = grenade.grenadeVerticalFallCurve;
                _vFallNoBounce = grenade.grenadeVerticalFallCurveNoBounce;
                MerchantPlugin.Log.LogInfo(
                    "ELNEVEX merchant: Poppy throw arc from " + it.itemName);
                break;
            }
        }
        catch (System.Exception e)
        {
            MerchantPlugin.LogOnce("dogcurves", e);
        }
    }

    private static bool FallPrefix(GrabbableObject __instance)
    {
        if (!IsDog(__instance))
        {
            return true;
        }
        LoadCurves();
        // All three curves are needed; if any is missing the stock FallWithCurve runs.
        if (_fall == null || _vFall == null || _vFallNoBounce == null)
        {
            return true;
        }
        try
        {
            var t = __instance.transform;
            var start = __instance.startFallingPosition;
            var target = __instance.targetFloorPosition;
            // dist is clamped to at least 0.01 so the divisions below cannot divide by zero when
            // start and target coincide.
            float dist = Mathf.Max(0.01f, (start - target).magnitude);
            float time = __instance.fallTime;
            // Levels pitch and roll toward zero while keeping yaw; the blend step grows as dist
            // shrinks, so short drops straighten faster.
            t.rotation = Quaternion.Lerp(t.rotation,
                Quaternion.Euler(0f, t.eulerAngles.y, 0f),
                14f * Time.deltaTime / dist);
            var pos = Vector3.Lerp(start, target,
                _fall.Evaluate(time));
            // Horizontal position follows the fall curve and height follows a separate vertical
            // curve; drops longer than 5 units use the no-bounce vertical curve.
            var vCurve = dist > 5f ? _vFallNoBounce : _vFall;
            pos = Vector3.Lerp(
                new Vector3(pos.x, start.y, pos.z),
                new Vector3(pos.x, target.y, pos.z),
                vCurve.Evaluate(time));
            t.localPosition = pos;
            // fallTime advances by 12 * deltaTime / dist: for a 6-unit drop at 60 fps that is
            // about 0.033 per frame, so about 30 frames to reach 1.
            __instance.fallTime +=
                Mathf.Abs(Time.deltaTime * 12f / dist);
            return false; // skip the stock fall
        }
        catch (System.Exception e)
        {
            MerchantPlugin.LogOnce("dogfall", e);
            // On failure the stock fall runs for this frame.
            return true;
        }
    }
}
