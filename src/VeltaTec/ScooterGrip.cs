using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace VeltaTec
{
    // Replaces the scooter add-on's old first-person grip with IK on the local player's own arm rig,
    // so a first-person view sees real hands on the handlebars.
    internal static class ScooterFpHands
    {
        /// <summary>
        /// Resolved by reflection from VelriTra.ScooterPose. If that type is absent these all
        /// stay null and _pose is never set.
        /// </summary>
        private static FieldInfo _riding, _leftGrip, _rightGrip, _player, _scooter;
        private static object _pose;

        public static void Install(Harmony h)
        {
            try
            {
                var t = AccessTools.TypeByName("VelriTra.ScooterPose");
                if (t == null) { MerchantPlugin.Log.LogWarning("ELNEVEX merchant: ScooterPose not found"); return; }
                _riding = AccessTools.Field(t, "Riding");
                _leftGrip = AccessTools.Field(t, "LeftGrip");
                _rightGrip = AccessTools.Field(t, "RightGrip");
                _player = AccessTools.Field(t, "_player");
                _scooter = AccessTools.Field(t, "CurrentScooter");
                var kill = AccessTools.Method(t, "LockFirstPersonGrip");
                // A Harmony prefix that returns false skips the original method, so the old grip
                // never runs once this patch is applied.
                if (kill != null) h.Patch(kill, prefix: new HarmonyMethod(typeof(ScooterFpHands), "SkipOldGrip"));
                var late = AccessTools.Method(t, "LateUpdate");
                if (late != null) h.Patch(late, postfix: new HarmonyMethod(typeof(ScooterFpHands), "PoseLateUpdatePostfix"));
                // Runs after the local LateUpdate, so the rig has settled before the arms are posed.
                _runner = new GameObject("GJ_ScooterFpArmsIK");
                // Survives scene loads. Tick rebuilds it if it is destroyed anyway.
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _runner.hideFlags = HideFlags.HideAndDontSave;
                _runner.AddComponent<ScooterFpArmsRunner>();
                MerchantPlugin.Log.LogInfo("ELNEVEX merchant: scooter first-person arm IK installed");
            }
            catch (Exception e) { MerchantPlugin.Log.LogError("ELNEVEX merchant: scooter arms patch failed: " + e); }
        }

        private static GameObject _runner;
        private static Arm _armL, _armR;
        private static Transform _rigRoot;

        // Recreates the IK runner if it is gone; a cheap null test, so it can be checked every frame.
        public static void Tick()
        {
            if (_runner == null)
            {
                _runner = new GameObject("GJ_ScooterFpArmsIK");
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _runner.AddComponent<ScooterFpArmsRunner>();
            }
        }

        private static bool SkipOldGrip() { return false; }

        /// <summary>
        /// Stays -1 until the local player's ScooterPose has run once.
        /// </summary>
        private static int _poseFrame = -1;

        private static void PoseLateUpdatePostfix(object __instance)
        {
            try
            {
                // Every rider's ScooterPose passes through this postfix. Only the local player's
                // is recorded, so other riders never drive these arms.
                PlayerControllerB owner = _player?.GetValue(__instance) as PlayerControllerB;
                if (owner != null && owner == Store.LocalPlayer)
                { _pose = __instance; _poseFrame = Time.frameCount; }
            }
            catch { }
        }

        public static void RunIK()
        {
            // Runs before every early return, so last frame's pose is released even when nothing
            // is solved, such as after dismounting.
            UndoUnanimated();
            // Accepts a pose updated this frame or the one before. An older one means ScooterPose
            // stopped running, and the arms are left to the animator.
            if (_pose == null || Time.frameCount - _poseFrame > 1) return;
            PlayerControllerB p = _player.GetValue(_pose) as PlayerControllerB;
            if (p == null || p != Store.LocalPlayer || p.isPlayerDead || p.gameplayCamera == null) return;
            if (!(bool)_riding.GetValue(_pose)) return;
            Transform gl = _leftGrip.GetValue(_pose) as Transform, gr = _rightGrip.GetValue(_pose) as Transform;
            if (gl == null || gr == null) return;
            if (!FindRig(p)) return;
            Component sc = _scooter.GetValue(_pose) as Component;
            Transform cam = p.gameplayCamera.transform;

            Vector3 barAxis = gr.position - gl.position;
            // Grips closer than 1 mm give no usable direction, so the camera's right is used
            // instead.
            if (barAxis.sqrMagnitude < 1e-6f) barAxis = cam.right;
            barAxis.Normalize();
            Vector3 up = sc != null ? sc.transform.up : Vector3.up;
            // Removes the bar component from up, so barAxis, up and fwd form a right-angled frame.
            up = (up - barAxis * Vector3.Dot(up, barAxis)).normalized;
            Vector3 fwd = Vector3.Cross(barAxis, up);
            // Points fwd the way the camera faces, whichever sign the cross product gave.
            if (Vector3.Dot(fwd, cam.forward) < 0) fwd = -fwd;

            // barAxis runs from the left grip to the right, so each arm's outward direction points
            // away from the other grip.
            Solve(_armL, gl.position, -barAxis, up, fwd);
            Solve(_armR, gr.position, barAxis, up, fwd);
        }

        // Caches the left and right arm chains of the local first-person arms rig
        private static bool FindRig(PlayerControllerB p)
        {
            Transform root = p.playerModelArmsMetarig != null ? p.playerModelArmsMetarig
                : p.thisPlayerModelArms != null ? p.thisPlayerModelArms.rootBone : null;
            if (root == null) return false;
            // Bones are searched again only when the root changes or an arm was not found last
            // time.
            if (root == _rigRoot && _armL != null && _armR != null) return true;
            _rigRoot = root;
            _armL = Collect(root, "L");
            _armR = Collect(root, "R");
            bool ok = _armL != null && _armR != null;
            MerchantPlugin.LogOnceInfo("scooterRig", "ELNEVEX merchant: scooter first-person rig " + (ok ? "found" : "NOT found") + " under " + root.name);
            return ok;
        }

        private static Transform Find(Transform root, string name)
        {
            // The search includes inactive bones and the root itself. The first match in hierarchy
            // order wins.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private class Arm
        {
            /// <summary>
            /// U, L and H are the upper arm, forearm and hand. F and F1 hold the first and second
            /// bone of each finger, and index 0 is posed as the thumb.
            /// </summary>
            public Transform U, L, H;
            public Transform[] F = new Transform[5], F1 = new Transform[5];
        }

        private static Arm Collect(Transform root, string s)
        {
            Arm a = new Arm { U = Find(root, "arm." + s + "_upper"), L = Find(root, "arm." + s + "_lower"), H = Find(root, "hand." + s) };
            // Without all three arm bones the arm is unusable. Missing finger bones are allowed
            // and skipped later.
            if (a.U == null || a.L == null || a.H == null) return null;
            for (int i = 0; i < 5; i++)
            { a.F[i] = Find(root, "finger" + (i + 1) + "." + s); a.F1[i] = Find(root, "finger" + (i + 1) + "." + s + ".001"); }
            return a;
        }

        // ---- IK core (elbow over the bar line, wrist on the grip, palm facing the bar) ------
        // Every rotation is written to localRotation and remembered, so anything that writes LATER in
        // the frame reads as "a new value" and is kept.
        private static readonly Dictionary<Transform, KeyValuePair<Quaternion, Quaternion>> _written =
            new Dictionary<Transform, KeyValuePair<Quaternion, Quaternion>>();
        private static readonly Dictionary<Transform, KeyValuePair<Vector3, Vector3>> _writtenPos =
            new Dictionary<Transform, KeyValuePair<Vector3, Vector3>>();
        private static readonly Dictionary<Transform, KeyValuePair<Vector3, Vector3>> _writtenScale =
            new Dictionary<Transform, KeyValuePair<Vector3, Vector3>>();

        // Applies a world-space rotation and remembers the original and the written local rotation
        private static void Rot(Transform t, Quaternion worldDelta)
        {
            // The baseline is taken at the first write to a bone in a frame, so repeated writes
            // still restore the animated value, not an intermediate one.
            Quaternion baseline = _written.TryGetValue(t, out var kv) ? kv.Key : t.localRotation;
            t.rotation = worldDelta * t.rotation;
            _written[t] = new KeyValuePair<Quaternion, Quaternion>(baseline, t.localRotation);
        }

        // Scales the hand from its original scale and remembers the written value
        private static void ScaleHand(Transform t, float k)
        {
            if (Mathf.Abs(k - 1f) < 0.001f) return;
            Vector3 baseline = _writtenScale.TryGetValue(t, out var kv) ? kv.Key : t.localScale;
            // Scaling from the baseline keeps repeated calls from compounding: two calls at 0.995
            // give 0.995, not 0.990.
            t.localScale = baseline * k;
            _writtenScale[t] = new KeyValuePair<Vector3, Vector3>(baseline, t.localScale);
        }

        // Shifts a bone in world space and remembers the original and the written local position
        private static void Move(Transform t, Vector3 worldDelta)
        {
            Vector3 baseline = _writtenPos.TryGetValue(t, out var kv) ? kv.Key : t.localPosition;
            t.position += worldDelta;
            _writtenPos[t] = new KeyValuePair<Vector3, Vector3>(baseline, t.localPosition);
        }

        // Put animation back over our bones, but only where nothing wrote to them later: a transform
        // whose localRotation still holds our value is ours to release, otherwise the animator has
        // already overwritten it.
        private static void UndoUnanimated()
        {
            foreach (var kv in _written)
                if (kv.Key != null && kv.Key.localRotation == kv.Value.Value) kv.Key.localRotation = kv.Value.Key;
            foreach (var kv in _writtenPos)
                if (kv.Key != null && kv.Key.localPosition == kv.Value.Value) kv.Key.localPosition = kv.Value.Key;
            foreach (var kv in _writtenScale)
                if (kv.Key != null && kv.Key.localScale == kv.Value.Value) kv.Key.localScale = kv.Value.Key;
            // Cleared so the next frame's first write captures fresh baselines.
            _written.Clear();
            _writtenPos.Clear();
            _writtenScale.Clear();
        }

        // Inward hang so the wrist lands on the bar
        private const float BarRadius = 0.022f;
        // Fraction of the full arm length the wrist may reach before the forearm is shifted
        private const float ReachUse = 0.97f;
        private const float GripInset = 0f;

        private static void Solve(Arm a, Vector3 grip, Vector3 outward, Vector3 up, Vector3 fwd)
        {
            // Takes the centre of the four finger bases and leaves the thumb (index 0) out. If
            // none are found, the arm is left untouched.
            Vector3 tcp = Vector3.zero; int kn = 0;
            for (int i = 1; i < 5; i++) if (a.F[i] != null) { tcp += a.F[i].position; kn++; }
            if (kn == 0) return;
            tcp /= kn;
            float palmLen = Vector3.Distance(a.H.position, tcp);

            // Hand direction kept perpendicular to the bar, refined over two passes
            Vector3 bar = outward.normalized;
            Vector3 hf = HandDir(fwd - up * HandForward, bar);
            for (int i = 0; i < 2; i++)
            {
                Vector3 center = PalmFor(hf, bar, up);
                // Example: with palmLen 0.08, the wrist sits 0.030 off the bar along the palm
                // normal, 0.024 forward and 0.044 back along the hand.
                Vector3 wrist = grip - center * (BarRadius + palmLen * 0.1f) + fwd * (palmLen * HandForward) - hf * (palmLen * 0.55f);
                Vector3 elbow = ArmIK(a, wrist, outward, up, fwd);
                // The new direction is half the forearm direction and half the tilted forward
                // direction. The second pass uses the elbow found by the first.
                hf = HandDir((wrist - elbow).normalized * 0.5f + (fwd - up * HandForward).normalized * 0.5f, bar);
            }
            // Tilt the hand toward up by the wrist lift
            if (Mathf.Abs(WristLift) > 0.01f)
                hf = HandDir(Toward(hf, up, WristLift), bar);
            Vector3 palmF = PalmFor(hf, bar, up);

            // Sink the whole hand so the FIST CENTRE (not the wrist) sits on the bar
            float span = a.F[1] != null && a.F[4] != null ? Vector3.Distance(a.F[1].position, a.F[4].position) : palmLen * 0.6f;
            // The fist centre is aimed 0.005 above and 0.03 ahead of the grip.
            Vector3 barTarget = grip - bar * (span * GripInset) + up * HandUp + fwd * HandFwd;
            // Scale the hand, then pose the fingers around the bar
            ScaleHand(a.H, HandScale);
            PoseHand(a, hf, palmF, bar, kn);

            // Nudge the arm until the knuckle mass is on the target (two passes)
            Vector3 want = a.H.position;
            // Each pass shifts the wrist target by the remaining error, then re-poses the hand
            // that the arm rotation carried along. It stops early once the error is below 0.1 mm.
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 err = barTarget - FistCentre(a);
                if (err.sqrMagnitude < 1e-8f) break;
                want += err;
                ArmIK(a, want, outward, up, fwd);
                PoseHand(a, hf, palmF, bar, kn);
            }
        }

        // Knuckle mass: the average of each finger's base bone and its tip
        private static Vector3 FistCentre(Arm a)
        {
            Vector3 wrap = Vector3.zero, tips = Vector3.zero; int n = 0;
            for (int i = 1; i < 5; i++)
            {
                // A finger counts only if a tip bone sits under its second segment. With none
                // counted, the hand position is used.
                if (a.F[i] == null || a.F1[i] == null || a.F1[i].childCount == 0) continue;
                wrap += a.F[i].position; tips += a.F1[i].GetChild(0).position; n++;
            }
            if (n == 0) return a.H.position;
            return (wrap + tips) / (2f * n);
        }

        // Aligns the hand to the wanted direction and palm, bends each finger around the curl axis
        // and sweeps the thumb in around the bar.
        private static void PoseHand(Arm a, Vector3 hf, Vector3 palmF, Vector3 barAxis, int kn)
        {
            // Current hand direction from the average of the finger base bones
            Vector3 knuckles = Vector3.zero;
            for (int i = 1; i < 5; i++) if (a.F[i] != null) knuckles += a.F[i].position;
            // kn counts the same non-null F[1..4] as in Solve, so it is never zero here.
            knuckles /= kn;
            Vector3 curF = (knuckles - a.H.position).normalized;
            Vector3 curPalm = PalmNow(a, curF);
            // Maps the hand's current frame (direction, back of hand) onto the wanted one. Both
            // frames use minus the palm as up.
            Quaternion align = Quaternion.LookRotation(hf, -palmF) * Quaternion.Inverse(Quaternion.LookRotation(curF, -curPalm));
            // The hand is turned first, so the finger positions read below already follow it.
            Rot(a.H, align);

            Vector3 curl = Vector3.Cross(hf, palmF).normalized; // bends each finger around into the bar
            for (int i = 1; i < 5; i++)
            {
                // Fanned off the curl axis so the fist reads as four separate fingers, not one flat slab
                float fan = (i - 2.5f) * 2f;
                // Base and tip angles are both measured from hf, not from the previous bone.
                Aim(a.F[i], a.F1[i], Quaternion.AngleAxis(FingerBase + fan, curl) * hf);
                if (a.F1[i] != null && a.F1[i].childCount > 0)
                    Aim(a.F1[i], a.F1[i].GetChild(0), Quaternion.AngleAxis(FingerTip + fan, curl) * hf);
            }
            // Thumb wraps around the bar
            Vector3 td = Toward(Toward(-barAxis, palmF, ThumbPitch), hf, ThumbYaw);
            Aim(a.F[0], a.F1[0], td);
            if (a.F1[0] != null && a.F1[0].childCount > 0)
                Aim(a.F1[0], a.F1[0].GetChild(0), Toward(Toward(td, palmF, ThumbTipBend), hf, ThumbTipFwd));
        }

        private static Vector3 Toward(Vector3 v, Vector3 target, float deg)
        {
            Vector3 axis = Vector3.Cross(v, target);
            // Parallel or opposite vectors give no rotation plane, so v is returned unchanged.
            if (axis.sqrMagnitude < 1e-8f) return v;
            return Quaternion.AngleAxis(deg, axis.normalized) * v;
        }

        private static Vector3 HandDir(Vector3 v, Vector3 barAxis)
        {
            v -= barAxis * Vector3.Dot(v, barAxis);
            // Falls back to world forward when v lies along the bar.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        private static Vector3 PalmFor(Vector3 hf, Vector3 barAxis, Vector3 up)
        {
            Vector3 c = Vector3.Cross(hf, barAxis).normalized;
            // Picks the sign of the palm normal that does not point up.
            return Vector3.Dot(c, up) > 0 ? -c : c;
        }

        // Two-bone IK with the elbow pulled outward, down and back
        private static Vector3 ArmIK(Arm a, Vector3 wrist, Vector3 outward, Vector3 up, Vector3 fwd)
        {
            Vector3 sp = a.U.position, el = a.L.position, hp = a.H.position;
            float u = Vector3.Distance(sp, el), f = Vector3.Distance(el, hp);
            // If the wrist is out of reach, shift the forearm along the upper arm so the wrist
            // still lands on the bar.
            {
                Vector3 sw = wrist - sp;
                float dw = sw.magnitude;
                // Example: with u = f = 0.3 and the wrist 0.65 away, maxR is 0.582 and the forearm
                // moves 0.070. That makes u + f = 0.670, whose 97% is the 0.65 needed.
                float maxR = (u + f) * ReachUse;
                if (dw > maxR)
                {
                    Vector3 ao = (el - sp).normalized;
                    // Moves the forearm bone and everything under it. Its baseline is restored
                    // next frame.
                    Move(a.L, ao * ((dw - maxR) / ReachUse));
                    el = a.L.position;
                    u = Vector3.Distance(sp, el);
                }
            }
            // Keeps the triangle solvable: d stays above |u - f| and just under u + f. The 0.0001
            // keeps d from being zero when u equals f.
            float d = Mathf.Clamp(Vector3.Distance(sp, wrist), Mathf.Abs(u - f) + 0.0001f, (u + f) * 0.999f);
            Vector3 sd = (wrist - sp).normalized;
            // This is the preferred elbow side, made perpendicular to the shoulder-wrist line.
            Vector3 pole = outward * 0.75f - up * 0.65f - fwd * 0.15f;
            pole = (pole - sd * Vector3.Dot(pole, sd)).normalized;
            // Law of cosines: ex is the elbow's distance along the shoulder-wrist line and ey its
            // offset along pole. Example: u = f = 0.3 and d = 0.4 give ex 0.2 and ey 0.224.
            float ex = (u * u + d * d - f * f) / (2 * d);
            float ey = Mathf.Sqrt(Mathf.Max(0f, u * u - ex * ex));
            Vector3 elbow = sp + sd * ex + pole * ey;
            // The upper arm turns first. That moves the forearm and hand, so the forearm is then
            // aimed from its new position.
            Rot(a.U, Quaternion.FromToRotation(a.L.position - a.U.position, elbow - a.U.position));
            Rot(a.L, Quaternion.FromToRotation(a.H.position - a.L.position, wrist - a.L.position));
            return a.L.position;
        }

        private static void Aim(Transform bone, Transform child, Vector3 want)
        {
            if (bone == null || child == null) return;
            Vector3 cur = child.position - bone.position;
            // Coincident bones give no direction to rotate from.
            if (cur.sqrMagnitude < 1e-10f) return;
            Rot(bone, Quaternion.FromToRotation(cur, want));
        }

        // Palm normal in world space: the hand's own axis as a proxy, refined by the cross of the
        // finger root span (finger 2 to finger 5) with the finger direction.
        private static Vector3 PalmNow(Arm a, Vector3 curF)
        {
            Vector3 proxy = a.H.TransformDirection(new Vector3(0, 0, -1));
            // The hand's local -Z, made perpendicular to the finger direction.
            proxy = (proxy - curF * Vector3.Dot(proxy, curF)).normalized;
            if (a.F[1] == null || a.F[4] == null) return proxy;
            Vector3 across = Vector3.Cross(a.F[1].position - a.F[4].position, curF);
            if (across.sqrMagnitude < 1e-8f) return proxy;
            across.Normalize();
            // Quality gate: measure how far the finger tips curl along 'across'; if that is below
            // ~4% of reach, the sign is taken from the proxy instead.
            float spread = 0f; int sn = 0;
            for (int i = 1; i < 5; i++)
            {
                Transform ch = a.F1[i];
                if (a.F[i] == null || ch == null || ch.childCount == 0) continue;
                spread += Vector3.Dot(ch.GetChild(0).position - a.F[i].position, across);
                sn++;
            }
            // F[1] is known to be non-null here and stands in when F[2] is missing.
            float reachM = Vector3.Distance(a.H.position, a.F[2] != null ? a.F[2].position : a.F[1].position);
            bool noisy = sn == 0 || Mathf.Abs(spread / sn) < reachM * 0.04f;
            if (!noisy)
                return spread > 0 ? across : -across;
            if (Vector3.Dot(across, proxy) >= 0) return across;
            return -across;
        }

        // ---- Tuning ---
        private const float FingerBase = 73.909f, FingerTip = 129.289f;
        private const float ThumbPitch = 45.99f, ThumbYaw = 22.99f, ThumbTipBend = 63.122f, ThumbTipFwd = 90f;
        private const float HandScale = 0.995f;
        private const float WristLift = 25.127f;
        private const float HandUp = 0.005f, HandFwd = 0.03f;
        private const float HandForward = 0.3f;
    }

    /// <summary>
    /// A high execution order puts this LateUpdate after scripts with lower values.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal class ScooterFpArmsRunner : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Separate try blocks, so an IK failure does not stop Settings.LateTick. Each error is
            // logged once per key.
            try { ScooterFpHands.RunIK(); } catch (Exception e) { MerchantPlugin.LogOnce("scooterik", e); }
            try { Settings.LateTick(); } catch (Exception e) { MerchantPlugin.LogOnce("storelate", e); }
        }
    }
}
