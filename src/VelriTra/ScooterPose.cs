/*
 * Poses a player's rig for scooter riding in LateUpdate, after the animator has written bones for
 * the frame. Each frame it decides whether the player is really riding, advances a timed mount or
 * dismount transition, and turns the timing into stance, arm and step weights. It then rotates
 * body and first-person bones toward the stance and layers a step, head look, foot planting and
 * hand grip IK on top. Each original local rotation, position, renderer flag and active flag is
 * recorded the first time it is touched and put back by RestoreView. RestoreView runs when the
 * component removes itself after a dismount or when it is not riding, and again in OnDestroy.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace VelriTra;

/// <summary>
/// Order 2750 runs before ScooterVisorStabilizer's 2900, so the stabilizer corrects the visor after
/// this pose has been applied.
/// </summary>
[DefaultExecutionOrder(2750)]
public sealed class ScooterPose : MonoBehaviour
{
    /// <summary>
    /// Riding only counts together with a CurrentScooter whose RiderId is not ulong.MaxValue and
    /// whose RideView exists.
    /// </summary>
    public bool Riding;
    public ScooterItem CurrentScooter;
    public Transform LeftGrip;
    public Transform RightGrip;
    /// <summary>
    /// Bones are found by name, ignoring case; when names repeat, the first transform found is
    /// kept.
    /// </summary>
    readonly Dictionary<string, Transform> _body = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds bones below an ancestor whose name contains "ArmsOnly", so the first-person arms are
    /// posed apart from the body.
    /// </summary>
    readonly Dictionary<string, Transform> _firstPerson = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pre-ride local rotations, captured on first touch. Stance and head look blend from these
    /// values, and RestoreView writes them back.
    /// </summary>
    readonly Dictionary<Transform, Quaternion> _mountPose = new();
    readonly Dictionary<Transform, Vector3> _footOriginalPositions = new();
    readonly Dictionary<Transform, Vector3> _firstPersonArmOffsets = new();
    /// <summary>
    /// Each entry is an ancestor that was inactive when the rig was cached, stored with false so
    /// RestoreView can deactivate it again.
    /// </summary>
    readonly Dictionary<GameObject, bool> _firstPersonObjects = new();
    /// <summary>
    /// Enabled flag each first-person renderer had before riding forced it on.
    /// </summary>
    readonly Dictionary<Renderer, bool> _renderDefaults = new();
    PlayerControllerB _player;
    ScooterVisorStabilizer _visorStabilizer;
    bool _cached;
    bool _warnedRig;
    float _blend;
    bool _wasRiding;
    float _transitionTime;
    RideTransition _transition;
    /// <summary>
    /// ApplyStance reads only the keys, which choose the bones to pose; the angles it applies come
    /// from ScooterPoseEditor.GetAngle.
    /// </summary>
    internal static readonly Dictionary<string, Vector3> DefaultStance = new()
    {
        { "spine", new Vector3(2f, 0f, 0f) },
        { "spine.001", new Vector3(2f, 0f, 0f) },
        { "spine.002", new Vector3(3f, 0f, 0f) },
        { "spine.003", new Vector3(1f, 0f, 0f) },
        { "spine.004", new Vector3(-9f, 0f, 0f) },
        { "shoulder.L", new Vector3(-4f, 4f, -8f) },
        { "shoulder.R", new Vector3(-4f, -4f, 8f) },
        { "arm.L_upper", new Vector3(-35f, 12f, -39f) },
        { "arm.L_lower", new Vector3(-10f, 0f, -35f) },
        { "arm.R_upper", new Vector3(-35f, -12f, 39f) },
        { "arm.R_lower", new Vector3(-10f, 0f, 35f) },
        { "hand.L", new Vector3(-4f, 0f, 4f) },
        { "hand.R", new Vector3(-4f, 0f, -4f) },
        { "thigh.L", new Vector3(3f, 0f, 8f) },
        { "shin.L", new Vector3(0f, 0f, -3f) },
        { "foot.L", new Vector3(-4f, 0f, -4f) },
        { "thigh.R", new Vector3(3f, 0f, -8f) },
        { "shin.R", new Vector3(0f, 0f, 3f) },
        { "foot.R", new Vector3(-4f, 0f, 4f) }
    };

    enum RideTransition
    {
        None,
        Mount,
        Mounted,
        Dismount
    }

    /// <summary>
    /// Length in seconds of each transition; LateUpdate divides elapsed time by these to get 0..1
    /// progress.
    /// </summary>
    const float MountSeconds = .82f;
    const float DismountSeconds = .62f;

    void Awake() => _player = GetComponent<PlayerControllerB>();

    /// <summary>
    /// Walks from t up through its parents, stopping before root. A match at any level puts t in
    /// the first-person set, and t equal to root gives false.
    /// </summary>
    static bool IsUnderArmsOnly(Transform t, Transform root)
    {
        for (var a = t; a != null && a != root; a = a.parent)
            if (a.name.IndexOf("ArmsOnly", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Sorts every child transform, inactive ones included, into the body or first-person map. For
    /// the local player it also records the renderer and active states it will later override.
    /// </summary>
    void CacheRig()
    {
        _body.Clear();
        _firstPerson.Clear();
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            // "(Clone)" objects are skipped so spawned copies cannot take a bone name before the
            // real bone.
            if (t == null || t.name.Contains("(Clone)")) continue;
            var bucket = IsUnderArmsOnly(t, transform) ? _firstPerson : _body;
            if (!bucket.ContainsKey(t.name)) bucket[t.name] = t;
        }
        // Only the local player sees the first-person arms, so other players get no renderer or
        // object bookkeeping.
        if ((GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController) == _player)
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (IsUnderArmsOnly(t, transform))
                {
                    var r = t.GetComponent<Renderer>(); if (r != null && !_renderDefaults.ContainsKey(r)) { _renderDefaults.Add(r, r.enabled); for (var o = r.transform; o != null && o != transform; o = o.parent) if (!o.gameObject.activeSelf && !_firstPersonObjects.ContainsKey(o.gameObject)) _firstPersonObjects.Add(o.gameObject, false); }
                }
        _cached = true;
        // Warns once per component. Grip IK still runs, but GripArm returns early on any missing
        // bone.
        if (!_warnedRig && (!_body.ContainsKey("arm.L_upper") || !_body.ContainsKey("arm.R_upper") ||
            !_body.ContainsKey("hand.L") || !_body.ContainsKey("hand.R")))
        {
            _warnedRig = true;
            ScooterPlugin.Log.LogWarning("[ELNEVEX SCOOTER POSE] Third-person arm/wrist rig not found; verify installed scavenger model bone naming. grip IK will be skipped.");
        }
        ScooterPlugin.DebugLog("[ELNEVEX SCOOTER POSE] Rig linked: bodyBones=" + _body.Count +
            " firstPersonBones=" + _firstPerson.Count + " firstPersonMeshes=" + _renderDefaults.Count);
    }

    static bool IsArmOrShoulder(string name) =>
        name.StartsWith("arm.", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("shoulder.", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("hand.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Slerps each listed bone from its stored original toward original times the editor angle.
    /// Because it starts from the stored value and not the current one, a given blend gives the
    /// same pose every frame and does not compound.
    /// </summary>
    void ApplyStance(Dictionary<string, Transform> rig, float bodyBlend, float armBlend, bool firstPerson)
    {
        foreach (var entry in DefaultStance)
            if (rig.TryGetValue(entry.Key, out var bone) && bone != null)
            {
                // Remember the original local pose once so both the riding stance
                // and the dismount blend back start from the real animation.
                if (!_mountPose.TryGetValue(bone, out var original)) { original = bone.localRotation; _mountPose[bone] = original; }
                // Bones named arm., shoulder. or hand. follow armBlend, so the hands can reach the
                // grips later than the torso bends.
                var amount = IsArmOrShoulder(entry.Key) ? armBlend : bodyBlend;
                var riding = original * Quaternion.Euler(ScooterPoseEditor.GetAngle(entry.Key, firstPerson));
                bone.localRotation = Quaternion.Slerp(original, riding, amount);
            }
    }

    /// <summary>
    /// Pulls the first-person arm onto a grip: GripArm first, then at near-full blend up to four
    /// extra bend passes, then a final shift of the upper arm.
    /// </summary>
    void LockFirstPersonGrip(string side, Transform grip, float blend)
    {
        if (grip == null || blend <= .001f) return;
        {
            if (_firstPerson.TryGetValue("arm." + side + "_upper", out var upper) && _firstPerson.TryGetValue("arm." + side + "_lower", out var lower) && _firstPerson.TryGetValue("hand." + side, out var hand) && upper != null && lower != null && hand != null)
            {
                // The upper arm is moved by the correction below, so it is reset to its first-seen
                // position each frame to keep that shift from building up.
                if (!_firstPersonArmOffsets.ContainsKey(upper)) _firstPersonArmOffsets[upper] = upper.localPosition;
                upper.localPosition = _firstPersonArmOffsets[upper];
                GripArm(_firstPerson, side, grip, _player.transform, blend);
                if (blend >= .99f)
                {
                    // .000064 is 0.008 squared, so the loop stops once the hand is within 8 mm of
                    // the grip.
                    for (var i = 0; i < 4 && (hand.position - grip.position).sqrMagnitude >= .000064f; i++)
                    {
                        BendToward(lower, hand, grip.position, 1f, 34f);
                        BendToward(upper, hand, grip.position, 1f, 34f);
                    }
                    var correction = grip.position - hand.position;
                    if (correction.sqrMagnitude > .000064f) upper.position += correction;
                }
            }
        }
    }

    /// <summary>
    /// Adds a left-leg step to the stance. The thigh lifts +26° when getting on and -24° when
    /// getting off, and the foot and spine.001 also tilt, all scaled by lift.
    /// </summary>
    static void TransitionFootStep(Dictionary<string, Transform> rig, float lift, bool gettingOff)
    {
        if (lift <= .001f) return;
        if (rig.TryGetValue("thigh.L", out var thigh) && thigh != null)
            thigh.localRotation *= Quaternion.Euler((gettingOff ? -24f : 26f) * lift, 0f, -5f * lift);
        if (rig.TryGetValue("foot.L", out var foot) && foot != null)
            foot.localRotation *= Quaternion.Euler(-18f * lift, 0f, 0f);
        if (rig.TryGetValue("spine.001", out var spine) && spine != null)
            spine.localRotation *= Quaternion.Euler(7f * lift, 0f, 0f);
    }

    /// <summary>
    /// Turns pivot in world space so the pivot-to-wrist direction swings toward target. Each call
    /// turns at most maxDegrees, so callers repeat it to converge.
    /// </summary>
    static void BendToward(Transform pivot, Transform wrist, Vector3 target, float blend, float maxDegrees = 40f)
    {
        if (pivot == null || wrist == null || blend <= 0f) return;
        var current = wrist.position - pivot.position;
        var wanted = target - pivot.position;
        // .0005 is about 2.2 cm squared; shorter vectors give no usable direction.
        if (current.sqrMagnitude < .0005f || wanted.sqrMagnitude < .0005f) return;
        var delta = Quaternion.FromToRotation(current, wanted);
        delta = Quaternion.RotateTowards(Quaternion.identity, delta, maxDegrees);
        pivot.rotation = Quaternion.Slerp(pivot.rotation, delta * pivot.rotation, Mathf.Clamp01(blend));
    }

    /// <summary>
    /// Places the elbow by the law of cosines, then aims the upper and lower arm and twists the
    /// hand.
    /// </summary>
    static void GripArm(Dictionary<string, Transform> rig, string side, Transform grip, Transform rider, float blend)
    {
        // Two-bone IK over the existing Proxy arm. Ancestor spine/shoulder motion stays unchanged.
        if (grip == null || rider == null || blend < .01f) return;
        if (!rig.TryGetValue("arm." + side + "_upper", out var upper) ||
            !rig.TryGetValue("arm." + side + "_lower", out var lower) ||
            !rig.TryGetValue("hand." + side, out var hand) || upper == null || lower == null || hand == null) return;

        var shoulder = upper.position;
        var upperLength = Vector3.Distance(upper.position, lower.position);
        var lowerLength = Vector3.Distance(lower.position, hand.position);
        if (upperLength < .04f || lowerLength < .04f) return;
        var toGrip = grip.position - shoulder;
        var distance = toGrip.magnitude;
        if (distance < .05f) return;
        var direction = toGrip / distance;
        // Keeps reach inside what the two bones can form, so the triangle never collapses or locks
        // straight.
        var reach = Mathf.Clamp(distance, Mathf.Abs(upperLength - lowerLength) + .018f,
            upperLength + lowerLength - .028f);
        // along is where the elbow projects onto the shoulder-to-grip line. With bones of 0.3 and
        // 0.25 and reach 0.5, along = (0.09 - 0.0625 + 0.25) / 1.0 = 0.2775 and height = sqrt(0.09
        // - 0.0770) ≈ 0.114.
        var along = Mathf.Clamp((upperLength * upperLength - lowerLength * lowerLength + reach * reach) /
            (2f * reach), 0f, upperLength);
        var height = Mathf.Sqrt(Mathf.Max(.001f, upperLength * upperLength - along * along));
        // Elbow pole points to the rider's outer side (negative right for L) and a little back,
        // kept perpendicular to the reach line. Cross with up is the fallback when that projection
        // vanishes.
        var outward = Vector3.ProjectOnPlane(rider.right * (side == "L" ? -1f : 1f) * .8f -
            rider.forward * .2f, direction);
        if (outward.sqrMagnitude < .0001f) outward = Vector3.Cross(direction, rider.up);
        outward.Normalize();
        var elbow = shoulder + direction * along + outward * height;
        var upperCurrent = lower.position - upper.position;
        var upperWanted = elbow - shoulder;
        if (upperCurrent.sqrMagnitude > .0001f && upperWanted.sqrMagnitude > .0001f)
        {
            var turn = Quaternion.FromToRotation(upperCurrent, upperWanted);
            turn = Quaternion.RotateTowards(Quaternion.identity, turn, 88f);
            upper.rotation = Quaternion.Slerp(upper.rotation, turn * upper.rotation, blend);
        }
        // The wrist target lies at reach, so a grip beyond the clamped reach leaves the hand short
        // of it.
        var wrist = shoulder + direction * reach;
        var lowerCurrent = hand.position - lower.position;
        var lowerWanted = wrist - lower.position;
        if (lowerCurrent.sqrMagnitude > .0001f && lowerWanted.sqrMagnitude > .0001f)
        {
            var turn = Quaternion.FromToRotation(lowerCurrent, lowerWanted);
            turn = Quaternion.RotateTowards(Quaternion.identity, turn, 105f);
            lower.rotation = Quaternion.Slerp(lower.rotation, turn * lower.rotation, blend);
        }
        var forearm = hand.position - lower.position;
        if (forearm.sqrMagnitude < .0001f) return;
        forearm.Normalize();
        // Rolls the hand about the forearm so its up matches the rider's up, at most 82° each way.
        var wantedUp = Vector3.ProjectOnPlane(rider.up, forearm);
        var handUp = Vector3.ProjectOnPlane(hand.up, forearm);
        if (wantedUp.sqrMagnitude > .0001f && handUp.sqrMagnitude > .0001f)
        {
            float twist = Mathf.Clamp(Vector3.SignedAngle(handUp, wantedUp, forearm), -82f, 82f);
            hand.rotation = Quaternion.AngleAxis(twist * blend, forearm) * hand.rotation;
        }
    }

    /// <summary>
    /// Turns the local rider's head (or neck) toward the camera. Camera forward is taken in player
    /// space; looking 90° right gives yaw 90, clamped to 65, applied as 46.8°.
    /// </summary>
    void FollowHeadLook(float blend)
    {
        if (blend <= 0f || _player == null || _player != ScooterPlugin.LocalRider ||
            _player.gameplayCamera == null) return;
        if (!_body.TryGetValue("head", out var head) || head == null)
            if (!_body.TryGetValue("neck", out head) || head == null) return;
        if (!_mountPose.TryGetValue(head, out var original)) { original = head.localRotation; _mountPose[head] = original; }
        var look = _player.transform.InverseTransformDirection(_player.gameplayCamera.transform.forward).normalized;
        float yaw = Mathf.Clamp(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, -65f, 65f);
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(look.y, -.98f, .98f)) * Mathf.Rad2Deg, -35f, 35f);
        head.localRotation = Quaternion.Slerp(original,
            original * Quaternion.Euler(pitch * .55f, yaw * .72f, 0f), blend);
    }

    /// <summary>
    /// Deck targets are in RideView local space. The right foot sits 0.14 further back than the
    /// left, and height includes the editor's FootClearance.
    /// </summary>
    void PlantFeetOnDeck(float blend)
    {
        if (blend <= .01f || CurrentScooter == null || CurrentScooter.RideView == null) return;
        var scooter = CurrentScooter.RideView.transform;
        float foot = .235f + ScooterPoseEditor.FootClearance;
        PlantOneFoot("L", new Vector3(-.12f, foot, -.16f), scooter, blend);
        PlantOneFoot("R", new Vector3(.12f,  foot, -.30f), scooter, blend);
    }

    /// <summary>
    /// Resets the foot, runs 12 alternating shin/thigh bends capped at 65° each, then lifts only
    /// this foot by any height still missing.
    /// </summary>
    void PlantOneFoot(string side, Vector3 localDeck, Transform scooter, float blend)
    {
        if (!_body.TryGetValue("thigh." + side, out var thigh) ||
            !_body.TryGetValue("shin." + side, out var shin) ||
            !_body.TryGetValue("foot." + side, out var foot) || thigh == null || shin == null || foot == null) return;
        if (!_footOriginalPositions.TryGetValue(foot, out var original))
        { original = foot.localPosition; _footOriginalPositions.Add(foot, original); }
        foot.localPosition = original;
        var target = scooter.TransformPoint(localDeck);
        for (int i = 0; i < 12; i++) { BendToward(shin, foot, target, blend, 65f); BendToward(thigh, foot, target, blend, 65f); }
        // Foot IK: if the thigh chain hits its safety limit, lift only this
        // shoe the missing distance instead of translating the entire model.
        var error = target.y - foot.position.y;
        // Only upward gaps are fixed, capped at 0.12 and scaled by blend; a foot below the deck is
        // left alone.
        if (error > .001f)
            foot.position += Vector3.up * (Mathf.Min(error, .12f) * blend);
    }

    /// <summary>
    /// Destroys the stabilizer, writes every recorded value back and clears the maps, so the next
    /// ride captures fresh originals.
    /// </summary>
    void RestoreView()
    {
        if (_visorStabilizer != null) { Destroy(_visorStabilizer); _visorStabilizer = null; }
        foreach (var pair in _mountPose) if (pair.Key != null) pair.Key.localRotation = pair.Value;
        _mountPose.Clear();
        foreach (var pair in _footOriginalPositions)
            if (pair.Key != null) pair.Key.localPosition = pair.Value;
        _footOriginalPositions.Clear();
        foreach (var pair in _firstPersonArmOffsets)
            if (pair.Key != null) pair.Key.localPosition = pair.Value;
        _firstPersonArmOffsets.Clear();
        foreach (var pair in _renderDefaults) if (pair.Key != null) pair.Key.enabled = pair.Value;
        _renderDefaults.Clear();
        foreach (var pair in _firstPersonObjects)
            if (pair.Key != null) pair.Key.SetActive(pair.Value);
        _firstPersonObjects.Clear();
    }
    void LateUpdate()
    {
        // All four conditions must hold; losing any one of them starts a dismount.
        bool riding = Riding && CurrentScooter != null &&
            CurrentScooter.RiderId != ulong.MaxValue && CurrentScooter.RideView != null;
        // Any change of riding state resets the timer and starts a mount or a dismount.
        if (riding != _wasRiding) { _transitionTime = 0f; _transition = riding ? RideTransition.Mount : RideTransition.Dismount; _wasRiding = riding; ScooterPlugin.DebugLog("[ELNEVEX SCOOTER ANIM] " + (riding ? "mount start (0.82s)" : "dismount start (0.62s)")); }
        // No transition and not riding: nothing to pose, so the component restores the rig and
        // removes itself.
        if (_transition == RideTransition.None && !riding) { RestoreView(); Destroy(this); return; }
        if (!_cached) CacheRig();
        _transitionTime += Time.deltaTime;
        float stanceBlend, armBlend; bool restoring = false; float step = 0f;
        switch (_transition)
        {
            case RideTransition.Mount:
                // At 0.41 s progress is 0.5: stanceBlend 0.5, armBlend smoothstep(0.286) ≈ 0.198,
                // step sin(150°) = 0.5.
                float progress = Mathf.Clamp01(_transitionTime / MountSeconds);
                stanceBlend = Mathf.SmoothStep(0f, 1f, progress);
                armBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - .30f) / .70f));
                step = Mathf.Sin(Mathf.PI * Mathf.Clamp01(progress / .60f));
                if (progress >= 1f) _transition = RideTransition.Mounted;
                break;
            case RideTransition.Dismount:
                restoring = true;
                // Arms let go within the first 65% of the dismount, and the step rises and falls
                // between 15% and 100%.
                float leaving = Mathf.Clamp01(_transitionTime / DismountSeconds);
                stanceBlend = 1f - Mathf.SmoothStep(0f, 1f, leaving);
                armBlend = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(leaving / .65f));
                step = Mathf.Sin(Mathf.PI * Mathf.Clamp01((leaving - .15f) / .85f));
                // Returns before posing, so the restored pose is not overwritten in the final
                // frame.
                if (leaving >= 1f) { RestoreView(); Destroy(this); return; }
                break;
            case RideTransition.Mounted:
                stanceBlend = 1f; armBlend = 1f; break;
            default:
                stanceBlend = 0f; armBlend = 0f; break;
        }
        _blend = stanceBlend;
        // Both rigs share the weights, so the first-person arms move with the body.
        ApplyStance(_body, stanceBlend, armBlend, false);
        ApplyStance(_firstPerson, stanceBlend, armBlend, true);
        TransitionFootStep(_body, step, restoring);
        // no feet/head IK after the riding stance is gone.
        if (riding)
        {
            FollowHeadLook(stanceBlend);
            PlantFeetOnDeck(stanceBlend);
        }
        // Only the local rider gets a visor stabilizer.
        if (riding && _player == ScooterPlugin.LocalRider && _visorStabilizer == null)
        {
            // the shared stabilizer lives on the player; reuse it rather than adding a duplicate.
            _visorStabilizer = GetComponent<ScooterVisorStabilizer>();
            if (_visorStabilizer == null) _visorStabilizer = gameObject.AddComponent<ScooterVisorStabilizer>();
        }
        if (riding && ScooterPoseEditor.AutoGripIK)
        {
            GripArm(_body, "L", LeftGrip, _player.transform, armBlend);
            GripArm(_body, "R", RightGrip, _player.transform, armBlend);
        }
        if (riding && _player == ScooterPlugin.LocalRider)
        {
            LockFirstPersonGrip("L", LeftGrip, armBlend);
            LockFirstPersonGrip("R", RightGrip, armBlend);
        }
        // Forces first-person objects and renderers on each frame while riding; RestoreView sets
        // back the recorded states.
        if (_player == ScooterPlugin.LocalRider && riding)
        {
            foreach (var pair in _firstPersonObjects)
                if (pair.Key != null && !pair.Key.activeSelf) pair.Key.SetActive(true);
            foreach (var pair in _renderDefaults)
                if (pair.Key != null) pair.Key.enabled = true;
        }
    }

    void OnDestroy() => RestoreView();
}
