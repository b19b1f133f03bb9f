/*
 * Poses the local player's first-person arm skin so both hands hold the rim of a carried cardboard
 * box, and runs an in-game editor for grip, elbow, wrist, finger and box offsets. Show binds a
 * player through Bind, which resolves the arm chains, finger joints and existing IK targets and
 * then tries to build a cloned skinned-mesh rig. After that, SetRenderCamera runs PlaceView and
 * PoseNativeArms once per frame on the gameplay camera's render. When the clone is ready, posing
 * happens on clone bones that are re-copied from the game's bones each frame. Otherwise the game's
 * own bones are turned, and their rotations are recorded so RestoreNativePose can undo them next
 * frame. The editor methods share the static selection fields and write into the same offset
 * fields that posing reads, and Hide puts back the captured renderer flags, IK targets and bone
 * rotations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
    internal static partial class GJCardboardNativeArms
    {
        /// <summary>
        /// Shoulder-to-hand chain found by ResolveArm. Valid needs all three transforms, and
        /// ResolveArm clears Upper when either segment is shorter than 0.035, so a degenerate chain
        /// reports invalid.
        /// </summary>
        private sealed class ArmBones
        {
            internal Transform Upper;
            internal Transform Lower;
            internal Transform Hand;
            /// <summary>
            /// World-space segment lengths measured once when the chain is resolved. ViewReach
            /// reads them; SolveOriginalBones measures again each call instead of trusting these.
            /// </summary>
            internal float UpperLength;
            internal float LowerLength;
            internal bool Valid { get { return Upper != null && Lower != null && Hand != null; } }
        }
        /// <summary>
        /// Two joints of one finger, matched by name only: Base is the bone that normalizes to
        /// "fingerNl"/"fingerNr" and Tip the one with the extra "001" suffix, whatever their
        /// hierarchy.
        /// </summary>
        private sealed class FingerJointPair
        {
            internal Transform Base;
            internal Transform Tip;
            internal bool Valid { get { return Base != null && Tip != null; } }
        }

        /// <summary>
        /// The bound player and its thisPlayerModelArms renderer. Both are null after Hide, and
        /// most posing code assumes they are set, which Show and SetRenderCamera check before
        /// calling in.
        /// </summary>
        private static PlayerControllerB owner;
        private static SkinnedMeshRenderer renderer;
        private static ArmBones leftBones;
        private static ArmBones rightBones;
        /// <summary>
        /// IK target transforms found through reflection in Bind. Their local pose is captured at
        /// bind time so Hide can put them back when posing has moved them (movedTargets).
        /// </summary>
        private static Transform leftTarget, rightTarget;
        private static Vector3 leftTargetLocalPosition, rightTargetLocalPosition;
        private static Quaternion leftTargetLocalRotation, rightTargetLocalRotation;
        /// <summary>
        /// State captured from the renderer and player in Bind and written back in Hide.
        /// movedTargets records whether the original-bone path has moved the IK targets since the
        /// last Hide.
        /// </summary>
        private static bool originalArmsEnabled, originalCameraRig, originalForceOff, movedTargets;
        /// <summary>
        /// Box pivot, box mesh and wear progress from the latest Show call. viewWear near 0 means
        /// the box is fully held; PoseNativeArms and SupportEdge read it.
        /// </summary>
        private static Transform viewPivot, viewMesh;
        private static float viewWear;
        /// <summary>
        /// Time.frameCount of the last pose pass. -1 lets the next gameplay-camera render pose even
        /// when it falls in a frame that has already been counted.
        /// </summary>
        private static int renderedFrame = -1;
        private static bool isActive;
        /// <summary>
        /// World hand targets computed by SupportEdge each pose. UpdateGuides places the hand
        /// marker spheres on them.
        /// </summary>
        private static Vector3 desiredLeft, desiredRight;
        private static Quaternion desiredRotation;
        private static bool poseConfirmed;
        /// <summary>
        /// Five fingers per hand and seventeen editor handles: 0 left grip, 1 right grip, 2 box, 3
        /// left elbow, 4 right elbow, 5–9 left fingers, 10–14 right fingers, 15 left wrist and 16
        /// right wrist.
        /// </summary>
        private const int FingerCount = 5, ControlCount = 17;
        /// <summary>
        /// Maps each game bone to its clone. CreateBone fills it, SyncNativeArmRenderRig iterates
        /// it each frame, and DestroyNativeArmRenderRig clears it.
        /// </summary>
        private static readonly Dictionary<Transform, Transform> cloneBones = new Dictionary<Transform, Transform>();
        private static GameObject skinRigRoot;
        private static SkinnedMeshRenderer skinRigRenderer;
        private static Transform cloneTopBone;
        private static ArmBones visibleLeftBones, visibleRightBones;
        /// <summary>
        /// Local rotations of game bones before and after this code turns them. RestoreNativePose
        /// restores a "pre" value only while the bone still matches its "after" value.
        /// </summary>
        private static readonly Dictionary<Transform, Quaternion> prePoseRotations = new Dictionary<Transform, Quaternion>();
        private static readonly Dictionary<Transform, Quaternion> afterPoseRotations = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Frozen local rotations in the order left Upper, Lower, Hand, then right Upper, Lower,
        /// Hand, which matches the carryBones array built in PoseNativeArms.
        /// </summary>
        private static readonly Quaternion[] frozenCarryPose = new Quaternion[6];
        private static Quaternion frozenCameraRotation = Quaternion.identity;
        /// <summary>
        /// Finger joints indexed [hand, finger], with hand 0 on the left. originalFingers holds the
        /// game skin's joints and isolatedFingers the clone's joints.
        /// </summary>
        private static readonly FingerJointPair[,] originalFingers = new FingerJointPair[2, FingerCount];
        private static readonly FingerJointPair[,] isolatedFingers = new FingerJointPair[2, FingerCount];
        /// <summary>
        /// Tuning per [hand, finger, joint], where joint 0 is the root and joint 1 the tip. Each
        /// vector holds curl, spread and twist in degrees; initialFingerAngles keeps the defaults
        /// that Backspace and the reset button go back to.
        /// </summary>
        private static readonly Vector3[,,] fingerAngles = new Vector3[2, FingerCount, 2];
        private static readonly Vector3[,,] initialFingerAngles = new Vector3[2, FingerCount, 2];
        private static readonly Vector3[] wristAngles = new Vector3[2];
        /// <summary>
        /// Multiplier on every finger tuning angle. Show sets it from wear progress, so fingers
        /// relax toward the game pose as the box is tucked away.
        /// </summary>
        private static float fingerPoseBlend = 1f;
        private static bool fingerDefaultsReady;
        private static readonly string[] FingerLabels = { "THUMB", "INDEX", "MIDDLE", "RING", "LITTLE" };
        private static GameObject leftGuide, rightGuide, boxGuide;
        private static Material leftGuideMat, rightGuideMat, boxGuideMat;
        /// <summary>
        /// Carry-freeze bookkeeping: frozenCarryReady is set after frozenCarryWarmup reaches 5.
        /// frozenCrouch and frozenUsesClone remember the conditions the freeze was taken under, and
        /// a change in either drops it.
        /// </summary>
        private static bool originalUpdateOffscreen, frozenCarryReady, frozenCrouch, frozenUsesClone;
        private static int frozenCarryWarmup;
        private static Vector3 leftGripOffset;
        private static Vector3 rightGripOffset;
        private static Vector3 readyBoxOffset;
        private static Vector3 readyBoxRotationEuler;
        private static Vector3 crouchedBoxOffset;
        private static Vector3 hiddenBoxOffset;
        private static Vector3 hiddenBoxRotationEuler;
        private static int boxEditingStance = 0;   // 0 ready, 1 crouched, 2 hidden
        private static bool boxRotationMode;
        private static Vector3 leftElbowOffset, rightElbowOffset, lastLeftElbow, lastRightElbow;
        private static GameObject leftElbowGuide, rightElbowGuide, selectedFingerGuide;
        private static Material leftElbowGuideMat, rightElbowGuideMat, selectedFingerGuideMat;
        private static bool calibrationLoaded, calibrationOpen, groundEditor, cursorCaptured;
        private static PlayerControllerB lookLockOwner;
        private static bool previousLookInputDisabled, suppressBoxClickUntilRelease;
        private static CursorLockMode previousCursorLock;
        private static bool previousCursorVisibility, thirdPersonEditor;
        private static int selectedHandle, selectedFingerJoint;
        private const float BaseStep = 0.6f;
        private static float nextCalibrationLog;
        /// <summary>
        /// Routes editor box-offset reads and writes to one of three fields by boxEditingStance: 2
        /// hidden, 1 crouched, anything else ready.
        /// </summary>
        private static Vector3 EditorBoxOffset { get { return boxEditingStance == 2 ? hiddenBoxOffset : (boxEditingStance == 1 ? crouchedBoxOffset : readyBoxOffset); } set { if (boxEditingStance == 2) hiddenBoxOffset = value; else if (boxEditingStance == 1) crouchedBoxOffset = value; else readyBoxOffset = value; } }
        /// <summary>
        /// Only two rotation fields exist: stance 2 edits the hidden rotation, while stances 0 and
        /// 1 share the ready rotation.
        /// </summary>
        private static Vector3 EditorBoxEuler { get { return boxEditingStance == 2 ? hiddenBoxRotationEuler : readyBoxRotationEuler; } set { if (boxEditingStance == 2) hiddenBoxRotationEuler = value; else readyBoxRotationEuler = value; } }
        internal static bool HasViewPose { get { return owner != null && viewMesh != null; } }
        /// <summary>
        /// Uses the shorter total arm of the two resolved chains, clamped to 0.28–2.40. For
        /// example, left 0.30+0.28 and right 0.31+0.29 give 0.58. Any other player, or an
        /// unresolved chain, gets 0.66.
        /// </summary>
        internal static float ViewReach(PlayerControllerB player)
        {
            return player == owner && leftBones != null && rightBones != null && leftBones.Valid && rightBones.Valid
                ? Mathf.Clamp(Mathf.Min(leftBones.UpperLength + leftBones.LowerLength, rightBones.UpperLength + rightBones.LowerLength), 0.28f, 2.40f)
                : 0.66f;
        }
        /// <summary>
        /// Non-finite components collapse the whole offset to zero; otherwise the length is capped.
        /// With reach 0.66, SupportEdge passes a limit of 0.0792 m.
        /// </summary>
        private static Vector3 SafeArmOffset(Vector3 value, float limit)
        {
            if (float.IsNaN(value.x) || float.IsNaN(value.y) || float.IsNaN(value.z) || float.IsInfinity(value.x) || float.IsInfinity(value.y) || float.IsInfinity(value.z))
                return Vector3.zero;
            return Vector3.ClampMagnitude(value, limit);
        }
        /// <summary>
        /// Caps length at 0.80 m, so an editor value of (0,0,2) is used as (0,0,0.8), even though
        /// the editor itself allows ±10 per axis.
        /// </summary>
        private static Vector3 SafeBoxOffset(Vector3 value) { return Vector3.ClampMagnitude(value, 0.80f); }
        private static Vector3 AppliedBoxRotation(Vector3 value) { return WrapRotation(value); }
        /// <summary>
        /// Hidden returns the hidden offset directly. Otherwise the ready and crouched offsets are
        /// blended by GJCardboardGrip.CrouchBlend; a blend of 0.5 lands halfway, and a null player
        /// counts as standing.
        /// </summary>
        internal static Vector3 BoxOffsetFor(PlayerControllerB player, bool hidden)
        {
            EnsureLoaded();
            if (hidden) return SafeBoxOffset(hiddenBoxOffset);
            float crouch = player != null ? GJCardboardGrip.CrouchBlend(player) : 0f;
            return SafeBoxOffset(Vector3.Lerp(readyBoxOffset, crouchedBoxOffset, crouch));
        }
        /// <summary>
        /// Returns the raw stored offset for stance 2 (hidden), stance 1 (crouched) or any other
        /// value (ready), without the 0.80 cap applied.
        /// </summary>
        internal static Vector3 ReadBoxPosition(int stance)
        {
            EnsureLoaded();
            return stance == 2 ? hiddenBoxOffset : (stance == 1 ? crouchedBoxOffset : readyBoxOffset);
        }
        /// <summary>
        /// Clamps to 0.80 m before storing, with the same stance mapping as ReadBoxPosition.
        /// SaveBoxPositions must be called to persist the change.
        /// </summary>
        internal static void WriteBoxPosition(int stance, Vector3 position)
        {
            EnsureLoaded();
            position = Vector3.ClampMagnitude(position, 0.80f);
            if (stance == 2) hiddenBoxOffset = position;
            else if (stance == 1) crouchedBoxOffset = position;
            else readyBoxOffset = position;
        }
        internal static void SaveBoxPositions() { EnsureLoaded(); SaveCalibration(); }
        /// <summary>
        /// The player argument is not used. A crouched pose gets the ready rotation, and the stored
        /// angles are wrapped to (-180, 180] before conversion.
        /// </summary>
        internal static Quaternion BoxRotationFor(PlayerControllerB player, bool hidden)
        {
            EnsureLoaded();
            return Quaternion.Euler(AppliedBoxRotation(hidden ? hiddenBoxRotationEuler : readyBoxRotationEuler));
        }
        internal static bool IsCalibrationOpen { get { return calibrationOpen; } }
        /// <summary>
        /// Stays true after the editor closes until CalibrationCursorTick sees the left mouse
        /// button released, so the click that was held during closing does not reach the box.
        /// </summary>
        internal static bool BlockBoxClick { get { return calibrationOpen || suppressBoxClickUntilRelease; } }

        internal static bool ShouldBlockPlayerInput(PlayerControllerB player)
        {
            return player != null && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == player;
        }

        /// <summary>
        /// True only for the local player while the editor is open.
        /// </summary>
        internal static bool ShouldBlockLook(PlayerControllerB player)
        {
            return calibrationOpen && player != null && GameNetworkManager.Instance != null
                && GameNetworkManager.Instance.localPlayerController == player;
        }

        /// <summary>
        /// Gives the locked player back the disableLookInput value it had before the lock, then
        /// forgets that player.
        /// </summary>
        private static void RestoreLookInput()
        {
            if (lookLockOwner != null) lookLockOwner.disableLookInput = previousLookInputDisabled;
            lookLockOwner = null;
        }

        /// <summary>
        /// While the editor is open, the look flag is forced on at each call. The player's prior
        /// value is captured only once per player, and switching to a different local player first
        /// returns the old one's flag. When the editor is closed, or the player is missing or dead,
        /// the lock is released.
        /// </summary>
        private static void UpdateLookInputLock()
        {
            PlayerControllerB local = GameNetworkManager.Instance == null
                ? null : GameNetworkManager.Instance.localPlayerController;
            if (!calibrationOpen || local == null || local.isPlayerDead)
            {
                RestoreLookInput();
                return;
            }
            if (lookLockOwner != local)
            {
                RestoreLookInput();
                lookLockOwner = local;
                previousLookInputDisabled = local.disableLookInput;
                Log("F6 시점 고정: 마우스 시점 회전 차단");
            }
            local.disableLookInput = true;
        }
        internal static Vector3 ReadyBoxOffset { get { EnsureLoaded(); return readyBoxOffset; } }
        internal static Quaternion ReadyBoxRotation { get { EnsureLoaded(); return Quaternion.Euler(readyBoxRotationEuler); } }
        /// <summary>
        /// Calibration file inside the BepInEx config folder.
        /// </summary>
        private static string ConfigPath { get { return Path.Combine(Paths.ConfigPath, "gj.items.cardboard.nativehands.cfg"); } }
        /// <summary>
        /// Four decimals with the invariant culture, so a locale comma can never collide with the
        /// comma delimiter. For example, (0.1,-2,0) becomes "0.1000,-2.0000,0.0000".
        /// </summary>
        private static string VecText(Vector3 v) { return v.x.ToString("F4", CultureInfo.InvariantCulture) + "," + v.y.ToString("F4", CultureInfo.InvariantCulture) + "," + v.z.ToString("F4", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Runs once per session. Root and tip curls increase from finger 1 to finger 5, and finger
        /// 1 (thumb) gets the opposite sign: index root 31 and tip 24, thumb root -22 and tip -14.
        /// Both hands get identical defaults.
        /// </summary>
        private static void EnsureFingerDefaults()
        {
            if (fingerDefaultsReady) return; fingerDefaultsReady = true;
            float[] root = { 22f, 31f, 36f, 39f, 42f };
            float[] tip = { 14f, 24f, 27f, 29f, 31f };
            for (int hand = 0; hand < 2; hand++) for (int f = 0; f < FingerCount; f++)
            {
                float sign = f == 0 ? -1f : 1f;
                initialFingerAngles[hand, f, 0] = new Vector3(root[f] * sign, 0f, 0f);
                initialFingerAngles[hand, f, 1] = new Vector3(tip[f] * sign, 0f, 0f);
                fingerAngles[hand, f, 0] = initialFingerAngles[hand, f, 0];
                fingerAngles[hand, f, 1] = initialFingerAngles[hand, f, 1];
            }
        }
        private static bool ParseAngles(string input, out Vector3 v)
        {
            // Rejects anything but exactly three comma-separated parts, and rejects unparsable or
            // non-finite numbers.
            v = Vector3.zero; string[] p = input.Split(','); // curl, spread, twist only; never cross into XYZ.
            if (p.Length != 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z)) return false;
            // Clamps to curl ±110, spread ±45 and twist ±70, the same ranges the arrow-key editor
            // uses; "30,60,-90" becomes (30,45,-70).
            v = new Vector3(Mathf.Clamp(x, -110f, 110f),
                            Mathf.Clamp(y, -45f, 45f),
                            Mathf.Clamp(z, -70f, 70f));
            return true;
        }
        /// <summary>
        /// Finger handles are 5–14; wrist handles are 15 and 16, so SelectedWristHand gives 0 for
        /// left and 1 for right.
        /// </summary>
        private static bool SelectedFinger { get { return selectedHandle >= 5 && selectedHandle < 15; } }
        private static bool SelectedWrist { get { return selectedHandle == 15 || selectedHandle == 16; } }
        private static int SelectedWristHand { get { return selectedHandle - 15; } }
        private static bool SelectedBoxRotation { get { return selectedHandle == 2 && boxRotationMode; } }
        /// <summary>
        /// Mathf.DeltaAngle maps any angle into (-180, 180], so 270 becomes -90 and 540 becomes
        /// 180.
        /// </summary>
        private static float WrapAngle(float angle) { return Mathf.DeltaAngle(0f, angle); }
        private static Vector3 WrapRotation(Vector3 degrees)
        {
            return new Vector3(WrapAngle(degrees.x), WrapAngle(degrees.y), WrapAngle(degrees.z));
        }
        /// <summary>
        /// Parses like ParseAngles but does not clamp; it wraps each axis instead, so "370,0,-190"
        /// gives (10,0,170).
        /// </summary>
        private static bool ParseBoxRotation(string input, out Vector3 angles)
        {
            angles = Vector3.zero; string[] p = input.Split(',');
            if (p.Length != 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z)) return false;
            angles = WrapRotation(new Vector3(x, y, z));
            return true;
        }
        /// <summary>
        /// Only meaningful while SelectedFinger holds. Handle 12 gives (12-5)/5 = 1 (right hand)
        /// and (12-5)%5 = 2 (third finger, middle).
        /// </summary>
        private static int SelectedHand { get { return (selectedHandle - 5) / FingerCount; } }
        private static int SelectedDigit { get { return (selectedHandle - 5) % FingerCount; } }
        /// <summary>
        /// Requires exactly three invariant-culture numbers and clamps each component to ±10, the
        /// editor's position range.
        /// </summary>
        private static bool ParseVector(string input, out Vector3 v)
        {
            v = Vector3.zero; string[] p = input.Split(',');
            if (p.Length != 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            v = new Vector3(Mathf.Clamp(x, -10f, 10f), Mathf.Clamp(y, -10f, 10f), Mathf.Clamp(z, -10f, 10f)); return true;
        }
        /// <summary>
        /// Writes four comment lines, then key=value lines for grips, box offsets and rotations per
        /// stance, elbows and wrists, then 20 finger joint lines. Any IO failure is only logged,
        /// and the in-memory values stay as they are.
        /// </summary>
        private static void SaveCalibration()
        {
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                List<string> lines = new List<string> {
                    "# Original Lethal Company arms + Company Supply Box calibration v0.5.53",
                    "# F6 edit, F7 next target (Shift+F7 previous), F9: BOX position/rotation OR finger joint, F8 SAVE",
                    "# BoxRotation=X pitch,Y yaw,Z roll, local degrees applied only while carrying above the head.",
                    "# Finger values: curl(X), spread(Y), twist(Z) in degrees. Elbows in camera-local meters.",
                    "Left=" + VecText(leftGripOffset), "Right=" + VecText(rightGripOffset), "Box=" + VecText(readyBoxOffset), "BoxRotation=" + VecText(readyBoxRotationEuler), "BoxCrouched=" + VecText(crouchedBoxOffset), "BoxCrouchedRotation=" + VecText(readyBoxRotationEuler), "BoxHidden=" + VecText(hiddenBoxOffset), "BoxHiddenRotation=" + VecText(hiddenBoxRotationEuler), "ElbowLeft=" + VecText(leftElbowOffset), "ElbowRight=" + VecText(rightElbowOffset), "Wrist.L=" + VecText(wristAngles[0]), "Wrist.R=" + VecText(wristAngles[1]) };
                // Loop order gives Finger.L.1.Root, Finger.L.1.Tip, Finger.L.2.Root …
                // Finger.R.5.Tip, with 1-based finger numbers.
                for (int h = 0; h < 2; h++) for (int f = 0; f < FingerCount; f++) for (int j = 0; j < 2; j++)
                    lines.Add("Finger." + (h == 0 ? "L" : "R") + "." + (f + 1) + "." + (j == 0 ? "Root" : "Tip") + "=" + VecText(fingerAngles[h, f, j]));
                File.WriteAllLines(ConfigPath, lines.ToArray());
                Log("Saved original arm, BOX, 2 wrists, 10 fingers (20 joints) and 2 elbows: " + ConfigPath);
            }
            catch (Exception e) { Log("Could not save calibration: " + e.Message); }
        }

        /// <summary>
        /// Per-frame keyboard handler for the editor. Eligibility needs a living local player
        /// outside the terminal and chat who has the box selected or holds an unpocketed cardboard
        /// item. Near a ground box it hands over to the ground editor. Third-person editing is
        /// delegated, and only first-person editing is handled below.
        /// </summary>
        internal static void CalibrationTick()
        {
            EnsureLoaded(); Keyboard kb = Keyboard.current; if (kb == null) return;
            PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            bool eligible = local != null && !local.isPlayerDead && !local.inTerminalMenu && !local.isTypingChat &&
                (GJCardboard.IsBoxSelected(local) ||
                (GJCardboard.IsCardboard(local.currentlyHeldObjectServer) && local.currentlyHeldObjectServer.isHeld && !local.currentlyHeldObjectServer.isPocketed));
            bool nearGround = !eligible && local != null && GJCardboardGround.HasNearbyBox(local);
            // Losing both eligibility and a nearby box closes every editor mode and removes the
            // markers. The click guard is armed only if the editor was open, and the cursor call
            // puts the cursor and look input back at once.
            if (!eligible && !nearGround)
            { if (calibrationOpen) suppressBoxClickUntilRelease = true; calibrationOpen = false; thirdPersonEditor = false; groundEditor = false; GJCardboardThirdPerson.SetEditor(false); DestroyGuides(); CalibrationCursorTick(); return; }
            if (!calibrationOpen) return;
            if (groundEditor) { GJCardboardGround.EditTick(kb); return; }
            // Still open, but the player no longer carries the box while one lies nearby, so
            // editing continues in ground mode.
            if (!eligible) { SwitchGroundEditor(true); return; }
            if (thirdPersonEditor) { GJCardboardThirdPerson.CalibrationTick(kb); return; }
            bool fine = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            // F5 third person, F7/Shift+F7 next/previous part, F9 box rotation/position or finger joint, F8 save.
            if (kb.f5Key.wasPressedThisFrame) { SwitchThirdPersonEditor(true); return; }
            // Shift adds ControlCount-1, which modulo 17 steps back by one: from handle 0,
            // Shift+F7 goes to 16 and plain F7 goes to 1.
            if (kb.f7Key.wasPressedThisFrame) selectedHandle = (selectedHandle + (fine ? ControlCount - 1 : 1)) % ControlCount;
            // F9 swaps root and tip on a finger, or rotation and position on the box. It does
            // nothing for other handles.
            if (kb.f9Key.wasPressedThisFrame) { if (SelectedFinger) selectedFingerJoint = 1 - selectedFingerJoint; else if (selectedHandle == 2) boxRotationMode = !boxRotationMode; }
            // Saves only when the number fields accept their pending text, so a half-typed value
            // is not written out.
            if (kb.f8Key.wasPressedThisFrame && GJCardboardNumberFields.CommitBeforeSave(false)) SaveCalibration();
            // Backspace zeroes grips, elbows, wrists and the current box field. A finger goes back
            // to its default curl rather than zero.
            if (kb.backspaceKey.wasPressedThisFrame)
            {
                if (selectedHandle == 0) leftGripOffset = Vector3.zero; else if (selectedHandle == 1) rightGripOffset = Vector3.zero;
                else if (selectedHandle == 2)
                {
                    if (boxRotationMode) EditorBoxEuler = Vector3.zero;
                    else EditorBoxOffset = Vector3.zero;
                }
                else if (selectedHandle == 3) leftElbowOffset = Vector3.zero;
                else if (selectedHandle == 4) rightElbowOffset = Vector3.zero;
                else if (SelectedWrist) wristAngles[SelectedWristHand] = Vector3.zero;
                else fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint] = initialFingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint];
            }
            // x is Right minus Left, y is Up minus Down, and z is PageUp minus PageDown. Opposite
            // keys cancel to 0.
            Vector3 input = new Vector3((kb.rightArrowKey.isPressed ? 1f : 0f) - (kb.leftArrowKey.isPressed ? 1f : 0f),
                                        (kb.upArrowKey.isPressed ? 1f : 0f) - (kb.downArrowKey.isPressed ? 1f : 0f),
                                        (kb.pageUpKey.isPressed ? 1f : 0f) - (kb.pageDownKey.isPressed ? 1f : 0f));
            // With no held key the method returns early, which also skips the throttled log.
            if (input.sqrMagnitude <= 0f) return;
            // A key that went down this frame gives one fixed step. A key that is only held moves
            // at a per-second rate scaled by unscaled delta time, so pausing time scale does not
            // stall editing.
            bool press = kb.rightArrowKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame || kb.pageUpKey.wasPressedThisFrame || kb.pageDownKey.wasPressedThisFrame;
            if (SelectedWrist)
            {
                // Up/Down drives X (pitch) and Left/Right drives Y. Normalizing keeps a diagonal
                // from moving faster. Holding without Shift turns 45 deg/s, which is 0.75 degrees
                // per frame at 60 fps.
                Vector3 axes = new Vector3(input.y, input.x, input.z);
                float step = press ? (fine ? 0.25f : 2f) : (fine ? 8f : 45f) * Time.unscaledDeltaTime;
                wristAngles[SelectedWristHand] = WrapRotation(wristAngles[SelectedWristHand] + axes.normalized * step);
            }
            else if (SelectedBoxRotation)
            {
                // Box rotation uses the same key-to-axis mapping as the wrist, with a tap of 5
                // degrees (1 with Shift) and a hold of 90 deg/s (15 with Shift). Writes go through
                // EditorBoxEuler, so the stance decides which field changes.
                Vector3 axes = new Vector3(input.y, input.x, input.z);
                float step = press ? (fine ? 1f : 5f) : (fine ? 15f : 90f) * Time.unscaledDeltaTime;
                EditorBoxEuler = WrapRotation(EditorBoxEuler + axes.normalized * step);
            }
            else if (SelectedFinger)
            {
                Vector3 current = fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint];
                // Keys map straight to curl, spread and twist. The result is clamped to the same
                // ranges ParseAngles uses, so typed and key-driven values agree.
                float step = press ? (fine ? 0.5f : 3f) : (fine ? 12f : 60f) * Time.unscaledDeltaTime;
                Vector3 next = current + input.normalized * step;
                fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint] = new Vector3(Mathf.Clamp(next.x, -110f, 110f), Mathf.Clamp(next.y, -45f, 45f), Mathf.Clamp(next.z, -70f, 70f));
            }
            else
            {
            // Selects the offset for handles 0–4. Any other handle reaching this branch edits the
            // right elbow.
            Vector3 v = selectedHandle == 0 ? leftGripOffset : selectedHandle == 1 ? rightGripOffset : selectedHandle == 2 ? EditorBoxOffset : selectedHandle == 3 ? leftElbowOffset : rightElbowOffset;
            // Y and Z are swapped here: PageUp/PageDown moves height and Up/Down moves forward. A
            // tap moves 0.025 m (0.005 with Shift); a hold moves BaseStep 0.6 m/s, or 0.12 m/s
            // with Shift.
            Vector3 axes = new Vector3(input.x, input.z, input.y); float speed = press ? (fine ? 0.005f : 0.025f) : BaseStep * Time.unscaledDeltaTime * (fine ? 0.2f : 1f);
            Vector3 next = v + axes.normalized * speed;
            next = new Vector3(Mathf.Clamp(next.x, -10f, 10f), Mathf.Clamp(next.y, -10f, 10f), Mathf.Clamp(next.z, -10f, 10f));
            if (selectedHandle == 0) leftGripOffset = next; else if (selectedHandle == 1) rightGripOffset = next; else if (selectedHandle == 2) EditorBoxOffset = next; else if (selectedHandle == 3) leftElbowOffset = next; else rightElbowOffset = next;
            }
            // Logs the edited value at most once every 0.7 unscaled seconds.
            if (Time.unscaledTime >= nextCalibrationLog) { nextCalibrationLog = Time.unscaledTime + 0.7f; Log("F6 adjusting " + HandleName() + " => " + CurrentValueText()); }
        }
        /// <summary>
        /// Frees the cursor while the editor is open. The previous lock state and visibility are
        /// saved once on the first open tick and restored once after closing. The click guard
        /// clears when no mouse exists or its left button is up.
        /// </summary>
        internal static void CalibrationCursorTick()
        {
            UpdateLookInputLock();
            if (!calibrationOpen && suppressBoxClickUntilRelease && (Mouse.current == null || !Mouse.current.leftButton.isPressed))
                suppressBoxClickUntilRelease = false;
            if (calibrationOpen)
            {
                if (!cursorCaptured)
                {
                    previousCursorLock = Cursor.lockState;
                    previousCursorVisibility = Cursor.visible;
                    cursorCaptured = true;
                }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (cursorCaptured)
            {
                cursorCaptured = false;
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisibility;
            }
        }
        /// <summary>
        /// Ignored while the editor is closed or already in the requested mode. Any switch leaves
        /// ground mode, and entering third person removes the first-person markers.
        /// </summary>
        internal static void SwitchThirdPersonEditor(bool useThirdPerson)
        {
            if (!calibrationOpen) return;
            if (thirdPersonEditor == useThirdPerson) return;
            thirdPersonEditor = useThirdPerson; groundEditor = false; GJCardboardThirdPerson.SetEditor(thirdPersonEditor);
            if (thirdPersonEditor) DestroyGuides();
            Log("F6 edit mode changed: " + (thirdPersonEditor ? "3인칭 / 거울" : "1인칭"));
        }
        /// <summary>
        /// Ignored while closed. Enabling ground mode also turns off third-person editing and
        /// removes the markers; disabling it only clears the flag.
        /// </summary>
        internal static void SwitchGroundEditor(bool enable)
        { if (!calibrationOpen) return; groundEditor = enable; if (enable) { thirdPersonEditor = false; GJCardboardThirdPerson.SetEditor(false); DestroyGuides(); } }
        /// <summary>
        /// Same teardown as losing eligibility in CalibrationTick. The trailing cursor call
        /// restores the cursor and look input immediately instead of on the next tick.
        /// </summary>
        internal static void CloseCalibration()
        {
            if (calibrationOpen) suppressBoxClickUntilRelease = true;
            calibrationOpen = false; thirdPersonEditor = false; groundEditor = false; GJCardboardThirdPerson.SetEditor(false);
            DestroyGuides(); CalibrationCursorTick();
        }
        /// <summary>
        /// Label for the selected handle, used in logs and on the HUD. Handles 5–14 are split into
        /// hand, finger number and joint through SelectedHand and SelectedDigit.
        /// </summary>
        private static string HandleName()
        {
            if (selectedHandle == 0) return "왼손";
            if (selectedHandle == 1) return "오른손";
            if (selectedHandle == 2) return boxRotationMode ? "상자 각도" : "상자 위치";
            if (selectedHandle == 3) return "왼팔꿈치";
            if (selectedHandle == 4) return "오른팔꿈치";
            if (selectedHandle == 15) return "왼손목 각도";
            if (selectedHandle == 16) return "오른손목 각도";
            int hand = SelectedHand;
            int digit = SelectedDigit;
            return (hand == 0 ? "왼손 " : "오른손 ") + "손가락 " + (digit + 1) + (selectedFingerJoint == 0 ? " (첫 관절)" : " (두 번째 관절)");
        }
        /// <summary>
        /// Text for the throttled log, checked in the same order as the HUD: wrist, box rotation,
        /// finger, then the position handles.
        /// </summary>
        private static string CurrentValueText()
        {
            if (SelectedWrist) return "손목 X/Y/Z=" + VecText(wristAngles[SelectedWristHand]) + " deg";
            if (SelectedBoxRotation) return "Pitch(X), Yaw(Y), Roll(Z) = " + VecText(EditorBoxEuler) + " deg";
            if (SelectedFinger)
            {
                Vector3 angle = fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint];
                return "Curl/Spread/Twist = " + VecText(angle) + " deg";
            }
            Vector3 v = selectedHandle == 0 ? leftGripOffset : selectedHandle == 1 ? rightGripOffset : selectedHandle == 2 ? EditorBoxOffset : selectedHandle == 3 ? leftElbowOffset : rightElbowOffset;
            return "XYZ=" + VecText(v) + " m";
        }
        /// <summary>
        /// Axis 0, 1 or 2 selects x, y or z. In rotation mode the change wraps into (-180, 180];
        /// otherwise the position is clamped to ±10. Either way the write goes through the
        /// stance-routed properties.
        /// </summary>
        private static void ChangeBoxAxis(int axis, float amount)
        {
            if (boxRotationMode)
            {
                Vector3 angles = EditorBoxEuler;
                if (axis == 0) angles.x += amount; if (axis == 1) angles.y += amount; if (axis == 2) angles.z += amount;
                EditorBoxEuler = WrapRotation(angles);
                return;
            }
            Vector3 v = EditorBoxOffset;
            if (axis == 0) v.x = Mathf.Clamp(v.x + amount, -10f, 10f);
            if (axis == 1) v.y = Mathf.Clamp(v.y + amount, -10f, 10f);
            if (axis == 2) v.z = Mathf.Clamp(v.z + amount, -10f, 10f);
            EditorBoxOffset = v;
        }
        /// <summary>
        /// IMGUI panel for first-person editing. Ground and third-person modes draw their own
        /// panels instead. The font swap sits in try/finally, so the early return after the
        /// third-person button still restores the previous font.
        /// </summary>
        internal static void DrawCalibrationHUD()
        {
            if (!calibrationOpen) return;
            CalibrationCursorTick();
            if (groundEditor) { GJCardboardGround.DrawEditor(); return; }
            if (thirdPersonEditor) { GJCardboardThirdPerson.DrawEditor(); return; }
            Font oldFont = GJCardboardKoreanGUI.Use();
            try
            {
            GUI.Box(new Rect(18, 88, 452, 499), "종이박스 정밀 조절 · 1인칭");
            GUI.Label(new Rect(224, 93, 230, 21), "고개·상자 좌클릭 잠금");
            string[] stanceLabels = { "서서", "Ctrl 앉기", "숨기" };
            // Three stance buttons choose which box fields EditorBoxOffset and EditorBoxEuler
            // edit. The selected one is marked with a bullet.
            for (int mode = 0; mode < 3; mode++) if (GUI.Button(new Rect(222 + mode * 75, 114, 72, 29), (boxEditingStance == mode ? "● " : "") + stanceLabels[mode])) boxEditingStance = mode;
            if (GUI.Button(new Rect(32, 114, 185, 29), "3인칭 거울로 전환")) { SwitchThirdPersonEditor(true); return; }
            string[] hands = { "왼손", "오른손", "상자", "왼팔꿈치", "오른팔꿈치" };
            // Picking the box button also switches it to rotation mode; the two buttons below can
            // change that.
            for (int h = 0; h < hands.Length; h++) if (GUI.Button(new Rect(32 + h * 84, 151, 80, 27), (selectedHandle == h ? "● " : "") + hands[h])) { selectedHandle = h; if (h == 2) boxRotationMode = true; }
            if (GUI.Button(new Rect(33, 182, 202, 27), (selectedHandle == 15 ? "● " : "") + "왼손목 각도")) selectedHandle = 15;
            if (GUI.Button(new Rect(240, 182, 202, 27), (selectedHandle == 16 ? "● " : "") + "오른손목 각도")) selectedHandle = 16;
            GUI.Label(new Rect(34, 212, 418, 24), "선택: " + HandleName() + "   |   F7: 손가락·다음 부위");
            if (selectedHandle == 2)
            {
                if (GUI.Button(new Rect(34, 234, 199, 27), boxRotationMode ? "● 각도 조절" : "각도 조절")) boxRotationMode = true;
                if (GUI.Button(new Rect(241, 234, 203, 27), !boxRotationMode ? "● 위치 조절" : "위치 조절")) boxRotationMode = false;
            }
            else GUI.Label(new Rect(34, 235, 410, 24), "숫자 입력 또는 방향키로 현재 부위 조절");
            // Value shown in the fields, chosen by the same priority as CurrentValueText, so the
            // fields and the log show the same target.
            Vector3 current = SelectedWrist ? wristAngles[SelectedWristHand] : SelectedBoxRotation ? EditorBoxEuler : SelectedFinger ? fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint] : selectedHandle == 0 ? leftGripOffset : selectedHandle == 1 ? rightGripOffset : selectedHandle == 2 ? EditorBoxOffset : selectedHandle == 3 ? leftElbowOffset : rightElbowOffset;
            string[] finalLabels = SelectedWrist ? new[] { "위아래 X", "좌우 Y", "비틀기 Z" } : SelectedBoxRotation ? new[] { "앞뒤 기울기 X", "좌우 회전 Y", "옆 기울기 Z" } : SelectedFinger ? new[] { "굽힘 X", "벌림 Y", "비틀림 Z" } : new[] { "좌우 X", "높이 Y", "앞뒤 Z" };
            // Changes whenever stance, handle, box mode or finger joint changes, letting
            // GJCardboardNumberFields tell one edited target from another.
            string keyboardIdentity = "1P_" + boxEditingStance + "_" + selectedHandle + "_" + boxRotationMode + "_" + selectedFingerJoint;
            // Committed field values come back through this callback. Wrist and box angles are
            // wrapped; finger and position values are stored as passed.
            GJCardboardNumberFields.Draw(false, keyboardIdentity, 35, 267, current, finalLabels, SelectedBoxRotation || SelectedWrist, SelectedFinger, value => {
                if (SelectedWrist) wristAngles[SelectedWristHand] = WrapRotation(value);
                else if (SelectedBoxRotation) EditorBoxEuler = WrapRotation(value);
                else if (SelectedFinger) fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint] = value;
                else if (selectedHandle == 0) leftGripOffset = value; else if (selectedHandle == 1) rightGripOffset = value; else if (selectedHandle == 2) EditorBoxOffset = value; else if (selectedHandle == 3) leftElbowOffset = value; else rightElbowOffset = value;
            });
            // Reset follows the Backspace rules: zero for grips, elbows, wrists and the box field,
            // and defaults for a finger joint.
            if (GUI.Button(new Rect(32, 439, 127, 27), "선택 초기화"))
            {
                if (selectedHandle == 2)
                {
                    if (boxRotationMode) EditorBoxEuler = Vector3.zero;
                    else EditorBoxOffset = Vector3.zero;
                }
                else if (selectedHandle == 0) leftGripOffset = Vector3.zero; else if (selectedHandle == 1) rightGripOffset = Vector3.zero; else if (selectedHandle == 3) leftElbowOffset = Vector3.zero; else if (selectedHandle == 4) rightElbowOffset = Vector3.zero; else if (SelectedWrist) wristAngles[SelectedWristHand] = Vector3.zero; else fingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint] = initialFingerAngles[SelectedHand, SelectedDigit, selectedFingerJoint];
            }
            if (GUI.Button(new Rect(166, 439, 131, 27), "저장 (F8)")) { if (GJCardboardNumberFields.CommitBeforeSave(false)) SaveCalibration(); }
            if (GUI.Button(new Rect(305, 439, 139, 27), "닫기 (F6)")) CloseCalibration();
            GUI.Label(new Rect(34, 483, 421, 26), "실제 자세가 선택한 자세와 같을 때 화면에 즉시 반영됩니다.");
            GUI.Label(new Rect(34, 506, 421, 26), "위치 ±10m · F8 저장 · Shift 미세 · F5 3인칭");
            if (GUI.Button(new Rect(33, 537, 202, 27), "바닥 박스 편집")) SwitchGroundEditor(true);
            }
            finally { GJCardboardKoreanGUI.Restore(oldFont); }
        }
        /// <summary>
        /// Tries the HDRP unlit shader, then Unlit/Color, then Standard. It sets whichever colour
        /// property the shader exposes, and returns null when none of the shaders is found.
        /// </summary>
        private static Material MarkerMaterial(Color color)
        {
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null) return null;
            Material mat = new Material(shader) { name = "GJ_BoxGripMarker_DebugOnly" };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            return mat;
        }
        /// <summary>
        /// Sphere marker with its collider removed, so it does not block physics or raycasts. It
        /// goes on layer 5 when the gameplay camera renders that layer, otherwise layer 0. The
        /// material is handed out by ref so DestroyGuides can free it.
        /// </summary>
        private static GameObject MakeGuide(string name, Color color, ref Material mat)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere); g.name = name;
            Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c);
            // Bit 5 of the culling mask decides the layer, because a marker on a layer the camera
            // skips would never be seen.
            g.layer = owner != null && owner.gameplayCamera != null && (owner.gameplayCamera.cullingMask & (1 << 5)) != 0 ? 5 : 0;
            g.transform.localScale = Vector3.one * 0.085f;
            mat = MarkerMaterial(color);
            MeshRenderer mr = g.GetComponent<MeshRenderer>(); if (mr != null && mat != null) mr.sharedMaterial = mat;
            return g;
        }
        /// <summary>
        /// Creates missing markers on demand and moves them each pose. Hand markers sit on
        /// desiredLeft and desiredRight, elbow markers on the last solved elbows, and the box
        /// marker on the given position. The selected one is drawn larger.
        /// </summary>
        private static void UpdateGuides(Vector3 boxPosition)
        {
            if (!calibrationOpen) { DestroyGuides(); return; }
            if (leftGuide == null) leftGuide = MakeGuide("F6_LEFT_realHandTarget", Color.cyan, ref leftGuideMat);
            if (rightGuide == null) rightGuide = MakeGuide("F6_RIGHT_realHandTarget", new Color(1f, .55f, .1f), ref rightGuideMat);
            if (boxGuide == null) boxGuide = MakeGuide("F6_BOX_origin", Color.yellow, ref boxGuideMat);
            if (leftElbowGuide == null) leftElbowGuide = MakeGuide("F6_LEFT_realElbow", new Color(.75f,.25f,1f), ref leftElbowGuideMat);
            if (rightElbowGuide == null) rightElbowGuide = MakeGuide("F6_RIGHT_realElbow", Color.green, ref rightElbowGuideMat);
            leftElbowGuide.transform.position = lastLeftElbow; rightElbowGuide.transform.position = lastRightElbow;
            if (SelectedFinger)
            {
                // Prefers the clone's joint, which is the one visible on screen, and falls back to
                // the game skin's joint when the clone joint is missing.
                FingerJointPair finger = isolatedFingers[SelectedHand, SelectedDigit];
                if (finger == null || !finger.Valid) finger = originalFingers[SelectedHand, SelectedDigit];
                if (finger != null && finger.Valid)
                {
                    if (selectedFingerGuide == null) selectedFingerGuide = MakeGuide("F6_SELECTED_REAL_FINGER_JOINT", Color.magenta, ref selectedFingerGuideMat);
                    Transform picked = selectedFingerJoint == 0 ? finger.Base : finger.Tip;
                    selectedFingerGuide.transform.position = picked.position;
                    selectedFingerGuide.transform.localScale = Vector3.one * 0.055f;
                }
                else if (selectedFingerGuide != null) selectedFingerGuide.SetActive(false);
                // The marker is reactivated only when a valid joint was placed, so it stays hidden
                // for a finger that did not resolve.
                if (selectedFingerGuide != null && finger != null && finger.Valid) selectedFingerGuide.SetActive(true);
            }
            else if (selectedFingerGuide != null) selectedFingerGuide.SetActive(false);
            leftElbowGuide.transform.localScale = Vector3.one * (selectedHandle == 3 ? .16f : .075f);
            rightElbowGuide.transform.localScale = Vector3.one * (selectedHandle == 4 ? .16f : .075f);
            leftGuide.transform.position = desiredLeft; rightGuide.transform.position = desiredRight; boxGuide.transform.position = boxPosition;
            leftGuide.transform.localScale = Vector3.one * (selectedHandle == 0 ? .14f : .085f);
            rightGuide.transform.localScale = Vector3.one * (selectedHandle == 1 ? .14f : .085f);
            boxGuide.transform.localScale = Vector3.one * (selectedHandle == 2 ? .14f : .085f);
        }
        /// <summary>
        /// Destroys the marker objects and, separately, the materials that MarkerMaterial created
        /// at runtime. Every reference is then nulled, so UpdateGuides recreates them all on next
        /// use.
        /// </summary>
        private static void DestroyGuides()
        {
            if (leftGuide != null) UnityEngine.Object.Destroy(leftGuide);
            if (rightGuide != null) UnityEngine.Object.Destroy(rightGuide);
            if (boxGuide != null) UnityEngine.Object.Destroy(boxGuide);
            if (leftElbowGuide != null) UnityEngine.Object.Destroy(leftElbowGuide);
            if (rightElbowGuide != null) UnityEngine.Object.Destroy(rightElbowGuide);
            if (selectedFingerGuide != null) UnityEngine.Object.Destroy(selectedFingerGuide);
            if (selectedFingerGuideMat != null) UnityEngine.Object.Destroy(selectedFingerGuideMat);
            if (leftElbowGuideMat != null) UnityEngine.Object.Destroy(leftElbowGuideMat);
            if (rightElbowGuideMat != null) UnityEngine.Object.Destroy(rightElbowGuideMat);
            if (leftGuideMat != null) UnityEngine.Object.Destroy(leftGuideMat);
            if (rightGuideMat != null) UnityEngine.Object.Destroy(rightGuideMat);
            if (boxGuideMat != null) UnityEngine.Object.Destroy(boxGuideMat);
            boxGuide = null; rightGuide = null; leftGuide = null; selectedFingerGuide = null; rightElbowGuide = null; leftElbowGuide = null; selectedFingerGuideMat = null; rightElbowGuideMat = null; leftElbowGuideMat = null; boxGuideMat = null; rightGuideMat = null; leftGuideMat = null;
        }

        /// <summary>
        /// Writes through the plugin's logger with a fixed prefix. Nothing is written while no
        /// plugin instance exists.
        /// </summary>
        private static void Log(string message) { GJDogDollPlugin p = GJDogDollPlugin.Instance; if (p != null) p.DogLogger.LogInfo("[CARDBOARD NATIVE ARMS] " + message); }
        /// <summary>
        /// Lowercases the name, keeps only letters and digits, and strips a leading "originalbone",
        /// so clone names made as "OriginalBone_" + name match like the source. For example,
        /// "OriginalBone_hand.L" becomes "handl".
        /// </summary>
        private static string Normalize(string s)
        {
            if (s == null) return "";
            string cleaned = new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return cleaned.StartsWith("originalbone", StringComparison.Ordinal) ? cleaned.Substring("originalbone".Length) : cleaned;
        }
        /// <summary>
        /// Finger-like names are refused first, so "finger1l" never counts as a hand. Otherwise
        /// "handl", "lhand", "lefthand" and "handleft" match for the left side.
        /// </summary>
        private static bool MatchesHand(string n, bool left)
        {
            string word = left ? "left" : "right", letter = left ? "l" : "r";
            if (n.Contains("finger") || n.Contains("thumb") || n.Contains("index") || n.Contains("middle") || n.Contains("pinky")) return false;
            return n.Contains(word + "hand") || n.Contains("hand" + word) || n.EndsWith("hand" + letter) || n.EndsWith(letter + "hand");
        }
        /// <summary>
        /// Matches a side word together with forearm, lowerarm or elbow, or side-suffixed forms.
        /// For example, "arm.L_lower" normalizes to "armllower", which equals "arm" + "l" +
        /// "lower".
        /// </summary>
        private static bool MatchesForearm(string n, bool left)
        {
            string word = left ? "left" : "right", letter = left ? "l" : "r";
            return (n.Contains(word) && (n.Contains("forearm") || n.Contains("lowerarm") || n.Contains("elbow"))) ||
                   n.Contains(left ? "forearml" : "forearmr") || n.Contains(left ? "lowerarml" : "lowerarmr") ||
                   n == "arm" + letter + "lower" || n == "lowerarm" + letter || n == "forearm" + letter;
        }
        /// <summary>
        /// Matches the side word with upperarm, shoulder or a trailing "arm", or forms such as
        /// "arm.L_upper", which becomes "armlupper".
        /// </summary>
        private static bool MatchesUpper(string n, bool left)
        {
            string word = left ? "left" : "right", letter = left ? "l" : "r";
            return (n.Contains(word) && (n.Contains("upperarm") || n.EndsWith("arm") || n.Contains("shoulder"))) ||
                   n.Contains(left ? "upperarml" : "upperarmr") || n == "arm" + letter + "upper" || n == "upperarm" + letter;
        }
        /// <summary>
        /// Takes the first hand bone in the skin's bone-array order, then walks up its ancestors
        /// for a forearm, then further up for an upper arm. A missing link returns a partial chain,
        /// and segments under 0.035 clear Upper so Valid turns false.
        /// </summary>
        private static ArmBones ResolveArm(SkinnedMeshRenderer skin, bool left)
        {
            ArmBones result = new ArmBones();
            Transform[] bones = skin != null ? skin.bones : null;
            if (bones == null) return result;
            foreach (Transform b in bones) if (b != null && MatchesHand(Normalize(b.name), left)) { result.Hand = b; break; }
            if (result.Hand == null) return result;
            for (Transform p = result.Hand.parent; p != null; p = p.parent) if (MatchesForearm(Normalize(p.name), left)) { result.Lower = p; break; }
            if (result.Lower == null) return result;
            for (Transform p = result.Lower.parent; p != null; p = p.parent) if (MatchesUpper(Normalize(p.name), left)) { result.Upper = p; break; }
            if (result.Valid)
            {
                result.UpperLength = Vector3.Distance(result.Upper.position, result.Lower.position);
                result.LowerLength = Vector3.Distance(result.Lower.position, result.Hand.position);
                if (result.UpperLength < 0.035f || result.LowerLength < 0.035f) result.Upper = null;
            }
            return result;
        }
        /// <summary>
        /// Looks up "finger1l" … "finger5r" and their "001" tips by exact normalized name. With
        /// duplicate names the last match in the bone array wins. Joints not found stay null, which
        /// makes that pair invalid.
        /// </summary>
        private static void ResolveFingers(SkinnedMeshRenderer skin, FingerJointPair[,] target)
        {
            Transform[] bones = skin == null ? null : skin.bones;
            for (int hand = 0; hand < 2; hand++) for (int f = 0; f < FingerCount; f++)
            {
                FingerJointPair r = new FingerJointPair();
                string baseName = "finger" + (f + 1) + (hand == 0 ? "l" : "r");
                if (bones != null) foreach (Transform t in bones)
                {
                    if (t == null) continue;
                    string n = Normalize(t.name);
                    if (n == baseName) r.Base = t;
                    else if (n == baseName + "001") r.Tip = t;
                }
                target[hand, f] = r;
            }
        }
        /// <summary>
        /// Builds a frame on the finger: axis along the finger, across from handAcross made
        /// perpendicular to that axis (with fallbacks when it is parallel), and side perpendicular
        /// to both. Curl turns about across, spread about side and twist about axis, each scaled by
        /// fingerPoseBlend; for example, curl 31 at blend 0.32 gives 9.92 degrees. The turn is
        /// applied in world space on top of the current rotation.
        /// </summary>
        private static void ApplyFingerJoint(Transform bone, Vector3 fingerDirection, Vector3 handAcross, Vector3 tuning, bool needsRestore)
        {
            if (bone == null || fingerDirection.sqrMagnitude < .0001f) return;
            // Keeps the first saved rotation for this bone in a frame, so a second adjustment does
            // not overwrite the true pre-pose value.
            if (needsRestore && !prePoseRotations.ContainsKey(bone)) prePoseRotations[bone] = bone.localRotation;
            Vector3 axis = fingerDirection.normalized;
            Vector3 across = Vector3.ProjectOnPlane(handAcross, axis);
            if (across.sqrMagnitude < .0001f) across = Vector3.ProjectOnPlane(Vector3.right, axis);
            if (across.sqrMagnitude < .0001f) across = Vector3.Cross(Vector3.up, axis);
            across.Normalize();
            Vector3 side = Vector3.Cross(axis, across).normalized;
            Quaternion adjustment = Quaternion.AngleAxis(tuning.x * fingerPoseBlend, across) * Quaternion.AngleAxis(tuning.y * fingerPoseBlend, side) * Quaternion.AngleAxis(tuning.z * fingerPoseBlend, axis);
            bone.rotation = adjustment * bone.rotation;
        }
        /// <summary>
        /// For each hand, fingerSide is the camera's right for the left hand and its left for the
        /// right hand. The cross product with the finger direction gives the curl axis. Both joints
        /// use the direction measured before the base joint is turned.
        /// </summary>
        private static void ApplyFingerPose(FingerJointPair[,] fingers, bool needsRestore)
        {
            for (int hand = 0; hand < 2; hand++)
            {
                Vector3 fingerSide = owner.gameplayCamera.transform.right * (hand == 0 ? 1f : -1f);
                for (int f = 0; f < FingerCount; f++)
                {
                    FingerJointPair finger = fingers[hand, f]; if (finger == null || !finger.Valid) continue;
                    Vector3 direction = finger.Tip.position - finger.Base.position;
                    Vector3 across = Vector3.Cross(direction, fingerSide);
                    ApplyFingerJoint(finger.Base, direction, across, fingerAngles[hand, f, 0], needsRestore);
                    ApplyFingerJoint(finger.Tip, direction, across, fingerAngles[hand, f, 1], needsRestore);
                }
            }
        }
        /// <summary>
        /// Reads the target of an animation-rigging style constraint by reflection. It looks for
        /// m_Data or an auto-property backing field up the type chain, then a non-by-ref data
        /// property, then an m_Target or target field or property. Any failure returns null, and
        /// exceptions are logged.
        /// </summary>
        private static Transform ExistingIKTarget(object constraint)
        {
            if (constraint == null) return null;
            try
            {
                Type ct = constraint.GetType(); object data = null;
                // Byref properties cannot flow through Reflection `ref object`.  The
                // public/backing fields are the stable path and avoid BepInEx spam.
                for (Type t = ct; t != null && data == null; t = t.BaseType)
                {
                    FieldInfo df = t.GetField("m_Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? t.GetField("<data>k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (df != null) data = df.GetValue(constraint);
                }
                if (data == null)
                {
                    PropertyInfo pd = ct.GetProperty("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    MethodInfo gd = pd != null ? pd.GetGetMethod(true) : null;
                    if (gd != null && !gd.ReturnType.IsByRef) data = pd.GetValue(constraint, null);
                }
                if (data == null) return null;
                Type dt = data.GetType();
                FieldInfo tf = dt.GetField("m_Target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? dt.GetField("target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (tf != null) return tf.GetValue(data) as Transform;
                PropertyInfo pt = dt.GetProperty("target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo gt = pt != null ? pt.GetGetMethod(true) : null;
                return gt != null && !gt.ReturnType.IsByRef ? pt.GetValue(data, null) as Transform : null;
            }
            catch (Exception e) { Log("IK data inspection: " + e.Message); return null; }
        }
        /// <summary>
        /// Reads a named instance field from the player by reflection, returning null for a null
        /// player or an absent field.
        /// </summary>
        private static object GetPlayerRig(PlayerControllerB player, string member)
        {
            if (player == null) return null;
            Type t = player.GetType();
            FieldInfo f = t.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return f == null ? null : f.GetValue(player);
        }
        /// <summary>
        /// Finds a transform that contains every non-null skin bone. The assigned rootBone is used
        /// when it qualifies; otherwise it walks up from the first bone until an ancestor covers
        /// all bones. A null or empty bone array gives null.
        /// </summary>
        private static Transform FindSharedBoneRoot(SkinnedMeshRenderer skin)
        {
            Transform[] bones = skin.bones;
            if (bones == null || bones.Length == 0 || bones[0] == null) return null;
            Transform assigned = skin.rootBone;
            if (assigned != null && bones.All(b => b == null || b == assigned || b.IsChildOf(assigned))) return assigned;
            for (Transform cur = bones[0]; cur != null; cur = cur.parent)
                if (bones.All(b => b == null || b == cur || b.IsChildOf(cur))) return cur;
            return null;
        }
        /// <summary>
        /// Builds a separate copy of the arm skin. It clones only the chain from each skin bone up
        /// to the shared root and adds a new SkinnedMeshRenderer that reuses the game mesh and
        /// materials. Large bounds and updateWhenOffscreen keep it from being culled after it is
        /// moved before the camera. Shadows are off. On any exception the partial rig is destroyed,
        /// and the code falls back to posing the game bones.
        /// </summary>
        private static void BuildNativeArmRenderRig()
        {
            if (renderer == null || owner == null || renderer.sharedMesh == null) return;
            try
            {
                Transform common = FindSharedBoneRoot(renderer);
                if (common == null) { Log("Original-arm render rig unavailable: common root missing"); return; }
                Transform[] sourceBones = renderer.bones;
                HashSet<Transform> required = new HashSet<Transform>();
                // Recursive and memoized through cloneBones, so parents are created before
                // children and each bone is cloned once. A top clone under the rig root copies
                // world pose and lossyScale while the root still sits at the origin with identity
                // rotation; deeper clones copy local values.
                Transform CreateBone(Transform original)
                {
                    if (original == null || !required.Contains(original)) return null;
                    Transform existing;
                    if (cloneBones.TryGetValue(original, out existing)) return existing;
                    Transform parent = original.parent != null && required.Contains(original.parent) ? CreateBone(original.parent) : skinRigRoot.transform;
                    Transform clone = new GameObject("OriginalBone_" + original.name).transform;
                    clone.SetParent(parent, false);
                    if (parent == skinRigRoot.transform) { clone.SetPositionAndRotation(original.position, original.rotation); clone.localScale = original.lossyScale; }
                    else { clone.localPosition = original.localPosition; clone.localRotation = original.localRotation; clone.localScale = original.localScale; }
                    cloneBones.Add(original, clone);
                    return clone;
                }
                required.Add(common);
                // Marks each skin bone and its ancestors up to the common root as required, so
                // CreateBone can rebuild the parent links between them.
                foreach (Transform b in sourceBones) for (Transform x = b; x != null; x = x.parent) { required.Add(x); if (x == common) break; }
                skinRigRoot = new GameObject("GJ_ORIGINAL_LethalCompany_ArmsSkinRig_BOX");
                // Never offset an original bone: its mesh weights and aim transforms must
                // keep the exact spacing authored by the game.
                cloneTopBone = CreateBone(common);
                Transform[] mapped = new Transform[sourceBones.Length];
                for (int i = 0; i < mapped.Length; i++) mapped[i] = sourceBones[i] != null ? CreateBone(sourceBones[i]) : null;
                // A null entry in the source bone array maps to null and aborts the build here,
                // which leads to the catch block's cleanup.
                if (mapped.Any(b => b == null)) throw new InvalidOperationException("Skin bone map incomplete");
                GameObject plainRig = new GameObject("REAL_GAME_ArmMesh_NotGenerated");
                plainRig.transform.SetParent(skinRigRoot.transform, false);
                plainRig.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
                plainRig.transform.localScale = renderer.transform.lossyScale;
                plainRig.layer = renderer.gameObject.layer;
                // The copy takes the original's layer unless the gameplay camera does not render
                // it, in which case layer 0 is used.
                if (owner.gameplayCamera != null && (owner.gameplayCamera.cullingMask & (1 << plainRig.layer)) == 0) plainRig.layer = 0;
                skinRigRenderer = plainRig.AddComponent<SkinnedMeshRenderer>(); skinRigRenderer.sharedMesh = renderer.sharedMesh;
                skinRigRenderer.sharedMaterials = renderer.sharedMaterials;
                skinRigRenderer.bones = mapped;
                Transform mappedRoot;
                // The clone of the original renderer's root bone is used when one exists;
                // otherwise the topmost clone.
                skinRigRenderer.rootBone = (renderer.rootBone != null && cloneBones.TryGetValue(renderer.rootBone, out mappedRoot)) ? mappedRoot : cloneTopBone;
                skinRigRenderer.quality = renderer.quality; skinRigRenderer.updateWhenOffscreen = true;
                skinRigRenderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 40f);
                skinRigRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; skinRigRenderer.receiveShadows = false;
                skinRigRenderer.forceRenderingOff = false; skinRigRenderer.enabled = true;
                // Chains and fingers are resolved on the clone. Normalize strips the
                // "originalbone" prefix, so the same name rules apply to it.
                visibleLeftBones = ResolveArm(skinRigRenderer, true); visibleRightBones = ResolveArm(skinRigRenderer, false);
                ResolveFingers(skinRigRenderer, isolatedFingers);
                Log("ORIGINAL SKIN RENDERER CREATED (not a generated model): mesh=" + renderer.sharedMesh.name + " bones=" + mapped.Length
                    + " left=" + (visibleLeftBones != null && visibleLeftBones.Valid)
                    + " right=" + (visibleRightBones != null && visibleRightBones.Valid)
                    + " layer=" + plainRig.layer + " cameraMask=" + owner.gameplayCamera.cullingMask
                    + " originalShoulderL=" + (visibleLeftBones != null && visibleLeftBones.Upper != null ? visibleLeftBones.Upper.position.ToString("F2") : "NONE")
                    + " originalShoulderR=" + (visibleRightBones != null && visibleRightBones.Upper != null ? visibleRightBones.Upper.position.ToString("F2") : "NONE"));
            }
            catch (Exception e) { Log("Original skin clone failed: " + e); DestroyNativeArmRenderRig(); }
        }
        /// <summary>
        /// Copies the game bones' current pose into the clones, then moves the whole rig before the
        /// camera. The root is first parked at the shoulder midpoint with identity rotation while
        /// the top clone copies its world pose. The final root move then puts that midpoint at
        /// toView and turns the shoulder frame to match the camera. It assumes both game chains are
        /// resolved.
        /// </summary>
        private static void SyncNativeArmRenderRig()
        {
            if (skinRigRenderer == null || renderer == null || owner == null) return;
            Transform cam = owner.gameplayCamera.transform;
            Vector3 sourceShoulders = (leftBones.Upper.position + rightBones.Upper.position) * .5f;
            Vector3 shoulderAxis = (rightBones.Upper.position - leftBones.Upper.position).normalized;
            Vector3 upAlongAxis = Vector3.ProjectOnPlane(owner.transform.up, shoulderAxis);
            if (upAlongAxis.sqrMagnitude < .0001f) upAlongAxis = Vector3.ProjectOnPlane(cam.forward, shoulderAxis);
            // Frame built from the shoulder line and body up, with forward as their cross product.
            // It falls back to the player rotation when either axis is degenerate.
            Quaternion sourceFrame = shoulderAxis.sqrMagnitude > .0001f && upAlongAxis.sqrMagnitude > .0001f
                ? Quaternion.LookRotation(Vector3.Cross(shoulderAxis, upAlongAxis), upAlongAxis)
                : owner.transform.rotation;
            // Pose the original clone at its original world location first.
            skinRigRoot.transform.SetPositionAndRotation(sourceShoulders, Quaternion.identity);
            foreach (var pair in cloneBones)
            {
                if (pair.Key == null || pair.Value == null) continue;
                if (pair.Value == cloneTopBone)
                {
                    pair.Value.SetPositionAndRotation(pair.Key.position, pair.Key.rotation);
                    pair.Value.localScale = pair.Key.lossyScale;
                }
                else
                {
                    pair.Value.localPosition = pair.Key.localPosition;
                    pair.Value.localRotation = pair.Key.localRotation;
                    pair.Value.localScale = pair.Key.localScale;
                }
            }
            // The renderer object is a child of the rig root, so matching the original renderer
            // here makes it move with the root below.
            skinRigRenderer.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            skinRigRenderer.transform.localScale = renderer.transform.lossyScale;
            float reach = ViewReach(owner);
            // With reach 0.66, the shoulder midpoint goes 0.198 m below the camera and 0.0396 m in
            // front of it.
            Vector3 toView = cam.position - cam.up * (reach * .30f) + cam.forward * (reach * .06f);
            skinRigRoot.transform.SetPositionAndRotation(toView, cam.rotation * Quaternion.Inverse(sourceFrame));
        }
        /// <summary>
        /// Destroying the root takes the clones and the copied renderer with it. The cleared
        /// references make CloneReady false, so posing falls back to the game bones.
        /// </summary>
        private static void DestroyNativeArmRenderRig()
        {
            if (skinRigRoot != null) UnityEngine.Object.Destroy(skinRigRoot);
            skinRigRoot = null; skinRigRenderer = null; cloneTopBone = null; visibleLeftBones = null; visibleRightBones = null;
            for (int h=0;h<2;h++) for (int f=0;f<FingerCount;f++) isolatedFingers[h,f] = null;
            cloneBones.Clear();
        }
        /// <summary>
        /// Turns rendering of the arm copy (or the game arms when no copy exists) on only for the
        /// gameplay camera or a null camera. Posing itself runs once per frame, and only on the
        /// gameplay camera's render.
        /// </summary>
        internal static void SetRenderCamera(Camera camera)
        {
            if (!HasViewPose || renderer == null) return;
            bool firstPerson = camera == null || camera == owner.gameplayCamera;
            if (skinRigRenderer != null) skinRigRenderer.forceRenderingOff = !firstPerson;
            if (!CloneReady) renderer.forceRenderingOff = !firstPerson;
            // Sync exactly once per frame, on the first-person render. Regular
            // cameras also issue depth/forward/shadow passes with the same camera.
            if (camera != owner.gameplayCamera || camera == null || renderedFrame == Time.frameCount) return;
            renderedFrame = Time.frameCount;
            PlaceView();
            if (isActive) PoseNativeArms();
        }
        /// <summary>
        /// The copy is used only when its renderer exists and both of its arm chains resolved.
        /// Otherwise the game's own arm bones are posed.
        /// </summary>
        private static bool CloneReady { get { return skinRigRenderer != null && visibleLeftBones != null && visibleLeftBones.Valid && visibleRightBones != null && visibleRightBones.Valid; } }
        private static void PlaceView() { GJCardboardGrip.PlaceViewBox(owner, viewPivot, viewMesh, viewWear); }
        /// <summary>
        /// Rebinding is skipped when the same player and renderer are already bound and the copy
        /// still uses the same mesh. Otherwise Hide first undoes the previous binding, then the
        /// renderer state is captured, the bones and IK targets are resolved, and the render copy
        /// is built.
        /// </summary>
        private static void Bind(PlayerControllerB player)
        {
            if (owner == player && renderer != null && renderer == player.thisPlayerModelArms
                && (skinRigRenderer == null || skinRigRenderer.sharedMesh == renderer.sharedMesh)) return;
            Hide(); if (player == null || player.thisPlayerModelArms == null) return;
            owner = player; renderer = player.thisPlayerModelArms;
            originalArmsEnabled = renderer.enabled; originalForceOff = renderer.forceRenderingOff;
            originalCameraRig = player.localArmsMatchCamera; originalUpdateOffscreen = renderer.updateWhenOffscreen;
            renderer.updateWhenOffscreen = true;
            leftBones = ResolveArm(renderer, true); rightBones = ResolveArm(renderer, false);
            ResolveFingers(renderer, originalFingers);
            int resolvedFingers = 0; for (int h=0;h<2;h++) for (int f=0;f<FingerCount;f++) if (originalFingers[h,f] != null && originalFingers[h,f].Valid) resolvedFingers++;
            Log("ORIGINAL fingers resolved: " + resolvedFingers + "/10 (20 bendable joints expected)");
            // The secondary local rig is tried before the main rig. The hand-item targets below
            // are used only when both rig lookups fail and that side's bone chain is also
            // unresolved.
            leftTarget = ExistingIKTarget(GetPlayerRig(player, "leftArmRigSecondaryLocal")) ?? ExistingIKTarget(GetPlayerRig(player, "leftArmRig"));
            rightTarget = ExistingIKTarget(GetPlayerRig(player, "rightArmRigSecondaryLocal")) ?? ExistingIKTarget(GetPlayerRig(player, "rightArmRig"));
            if (leftTarget == null && (leftBones == null || !leftBones.Valid)) leftTarget = player.leftHandItemTarget;
            if (rightTarget == null && (rightBones == null || !rightBones.Valid)) rightTarget = player.rightArmProceduralTarget;
            if (leftTarget != null) { leftTargetLocalPosition = leftTarget.localPosition; leftTargetLocalRotation = leftTarget.localRotation; }
            if (rightTarget != null) { rightTargetLocalPosition = rightTarget.localPosition; rightTargetLocalRotation = rightTarget.localRotation; }
            string[] bones = renderer.bones != null ? renderer.bones.Where(b => b != null).Select(b => b.name).ToArray() : new string[0];
            Log("REAL SKIN=" + renderer.name + " boneCount=" + bones.Length + " 1P rig=" + player.playerModelArmsMetarig?.name + " leftChain=" + (leftBones != null && leftBones.Valid) + " rightChain=" + (rightBones != null && rightBones.Valid) + " leftIK=" + (leftTarget != null ? leftTarget.name : "NONE") + " rightIK=" + (rightTarget != null ? rightTarget.name : "NONE"));
            Log("REAL BONES: " + string.Join(", ", bones.Take(70).ToArray()));
            poseConfirmed = false;
            BuildNativeArmRenderRig();
            if (leftBones != null && leftBones.Valid && rightBones != null && rightBones.Valid)
                Log("Native v81 arms found: both chains usable; F6/F7 position adjustments now reach the original bones.");
            else Log("WARNING: arm chain incomplete: left=" + (leftBones != null && leftBones.Valid) + " right=" + (rightBones != null && rightBones.Valid) + ". Check REAL BONES line.");
            GJCardboardThirdPerson.EnsureCallbacks();
        }
        /// <summary>
        /// Hides and returns for any missing input or a disabled gameplay camera. Arms pose only
        /// while wearProgress is under 0.72, and exactly one of the game renderer or the copy is
        /// enabled at a time.
        /// </summary>
        internal static void Show(PlayerControllerB player, Transform pivot, Transform box, float wearProgress)
        {
            if (player == null || pivot == null || box == null || player.gameplayCamera == null || !player.gameplayCamera.enabled) { Hide(); return; }
            Bind(player); if (owner != player || renderer == null) return;
            viewPivot = pivot; viewMesh = box; viewWear = wearProgress; renderedFrame = -1;
            PlaceView();
            isActive = wearProgress < .72f;
            renderer.enabled = isActive && !CloneReady; if (skinRigRenderer != null) skinRigRenderer.enabled = isActive && CloneReady;
            if (!isActive) { DestroyGuides(); return; }
            player.localArmsMatchCamera = true;
            // Finger blend ramps up as wear falls: wear 0.59 gives 0.32×0.5 = 0.16, and wear 0.46
            // or lower gives the full 0.32.
            fingerPoseBlend = 0.32f * Mathf.Clamp01((0.72f - wearProgress) / .26f);
        }
        /// <summary>
        /// Moves a game IK target to a world position with the camera's rotation for this pose.
        /// </summary>
        private static void MoveExistingTarget(Transform target, Vector3 position)
        {
            if (target == null) return;
            target.position = position; target.rotation = desiredRotation;
        }
        /// <summary>
        /// Two-bone solve by the law of cosines, keeping each bone's measured length. With upper
        /// 0.30, lower 0.28 and distance 0.70, reach is capped at 0.5684; x ≈ 0.294 along the
        /// shoulder–hand line and y ≈ 0.058 toward the pole. The minimum reach |0.30−0.28|+0.018 =
        /// 0.038 stops the arm from folding flat.
        /// </summary>
        private static void SolveOriginalBones(ArmBones chain, Vector3 desiredHand, int side, bool restore)
        {
            if (chain == null || !chain.Valid) return;
            Transform upper = chain.Upper, lower = chain.Lower, hand = chain.Hand;
            float originalUpper = Vector3.Distance(upper.position, lower.position), originalLower = Vector3.Distance(lower.position, hand.position);
            Vector3 shoulder = upper.position;
            if (originalUpper < .035f || originalLower < .035f) { return; }
            Vector3 shoulderToHand = desiredHand - shoulder; float distance = shoulderToHand.magnitude; if (distance < .05f) return;
            Vector3 axis = shoulderToHand / distance;
            float maximum = Mathf.Max(.07f, (originalUpper + originalLower) * .98f);
            float reach = Mathf.Clamp(distance, Mathf.Abs(originalUpper - originalLower) + .018f, maximum);
            Vector3 target = shoulder + axis * reach;
            float x = Mathf.Clamp((originalUpper*originalUpper + reach*reach - originalLower*originalLower) / (2f*reach), -originalUpper, originalUpper);
            float y = Mathf.Sqrt(Mathf.Max(0f, originalUpper*originalUpper - x*x));
            Transform camera = owner.gameplayCamera.transform;
            Vector3 elbowOffset = Vector3.ClampMagnitude(side < 0 ? leftElbowOffset : rightElbowOffset, .25f);
            // The pole is camera-space (side×0.16, −0.72, 0.52) plus the elbow offset capped at
            // 0.25 m, made perpendicular to the shoulder–hand line, so elbows bend down, forward
            // and outward by default. Side −1 is left.
            Vector3 poleDirection = Vector3.ProjectOnPlane(camera.rotation * (new Vector3(side * .16f, -.72f, .52f) + elbowOffset), axis);
            if (poleDirection.sqrMagnitude < .001f) poleDirection = Vector3.ProjectOnPlane(camera.forward, axis);
            poleDirection.Normalize();
            Vector3 elbow = shoulder + axis * x + poleDirection * y;
            if (side < 0) lastLeftElbow = elbow; else lastRightElbow = elbow;
            // On the game-bone path, the rotations are saved before the bones are turned so
            // RestoreNativePose can undo them next frame.
            if (restore) { prePoseRotations[upper] = upper.localRotation; prePoseRotations[lower] = lower.localRotation; }
            Vector3 upperBone = lower.position - upper.position;
            if (upperBone.sqrMagnitude < .001f) return;
            // Keep each original bone at its original length. Aim both oriented
            // segments independently: humeral retraction must never push a longer
            // bent elbow back into the torso.
            upper.rotation = Quaternion.FromToRotation(upperBone, elbow - upper.position) * upper.rotation;
            // Measured after the upper bone turns, because turning the parent moves the hand.
            Vector3 lowerBone = hand.position - lower.position;
            if (lowerBone.sqrMagnitude >= .001f)
                lower.rotation = Quaternion.FromToRotation(lowerBone, target - lower.position) * lower.rotation;
        }
        /// <summary>
        /// Each wrist angle is wrapped and then clamped to ±18 degrees per axis before being
        /// applied in local space, so a stored 40 acts as 18.
        /// </summary>
        private static void ApplyRealWristAngles(ArmBones left, ArmBones right, bool restore)
        {
            ArmBones[] pair = { left, right };
            for (int i = 0; i < 2; i++)
            {
                Transform hand = pair[i] == null ? null : pair[i].Hand; if (hand == null) continue;
                if (restore && !prePoseRotations.ContainsKey(hand)) prePoseRotations[hand] = hand.localRotation;
                Vector3 angle = wristAngles[i];
                hand.localRotation = hand.localRotation * Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0, angle.x),-18,18), Mathf.Clamp(Mathf.DeltaAngle(0, angle.y),-18,18), Mathf.Clamp(Mathf.DeltaAngle(0, angle.z),-18,18));
            }
        }
        /// <summary>
        /// Bones changed by the game beyond 0.05 degrees keep their new rotation. Both maps are
        /// cleared either way.
        /// </summary>
        private static void RestoreNativePose()
        {
            foreach (var pair in prePoseRotations)
            {
                Quaternion after;
                // Native animation/IK may have changed this bone after we added the
                // manual rotation. Only restore bones still carrying our delta.
                if (pair.Key != null && afterPoseRotations.TryGetValue(pair.Key, out after)
                    && Quaternion.Angle(pair.Key.localRotation, after) < .05f) pair.Key.localRotation = pair.Value;
            }
            prePoseRotations.Clear(); afterPoseRotations.Clear();
        }
        /// <summary>
        /// Finds one hand's target at the box rim and poses the arm and palm toward it. Clearance
        /// is the hand-to-middle-finger-base distance clamped to 7–26% of reach, or 15% when
        /// unknown: 0.0462–0.1716 m, or 0.099 m, at reach 0.66. The grip offset is capped at 12% of
        /// reach. Tuck wear blends the target toward a tucked spot near the chest.
        /// </summary>
        private static void SupportEdge(ArmBones arm, FingerJointPair[,] fingers, int handIndex, bool restore)
        {
            int side = handIndex == 0 ? -1 : 1; Transform camera = owner.gameplayCamera.transform;
            float reach = ViewReach(owner), wear = GJCardboardGrip.Tuck(viewWear);
            // Palm-up direction: mostly camera up, tilted forward, and slightly outward by side.
            Vector3 up = (camera.up * .91f + camera.forward * .38f + camera.right * (side * .08f)).normalized;
            Transform fingerBase = fingers[handIndex,2] == null ? null : fingers[handIndex,2].Base;
            Transform thumbBase = fingers[handIndex,0] == null ? null : fingers[handIndex,0].Base;
            Transform pinkyBase = fingers[handIndex,4] == null ? null : fingers[handIndex,4].Base;
            bool usableArm = arm != null && arm.Valid;
            float clearance = usableArm && fingerBase != null ? Mathf.Clamp(Vector3.Distance(arm.Hand.position, fingerBase.position), reach*.07f, reach*.26f) : reach*.15f;
            Vector3 rimContact = GJCardboardGrip.ViewContact(viewMesh, side < 0);
            Vector3 manualSupportOffset = side < 0 ? leftGripOffset : rightGripOffset;
            Vector3 supportPosition = rimContact - up * clearance + camera.rotation * SafeArmOffset(manualSupportOffset, reach * .12f);
            // Tucked spot in camera space, (side×0.23, −0.34, 0.43) scaled by reach.
            Vector3 tucked = camera.position + camera.rotation * new Vector3(side * .23f, -.34f, .43f) * reach;
            Vector3 desired = Vector3.Lerp(supportPosition, tucked, wear);
            if (side < 0) desiredLeft = desired; else desiredRight = desired;
            // Game IK targets are moved only on the game-bone path, since the copy has no IK of
            // its own.
            if (restore) MoveExistingTarget(side < 0 ? leftTarget : rightTarget, desired);
            if (!usableArm) return;
            SolveOriginalBones(arm, desired, side, restore);
            if (fingerBase == null || thumbBase == null || pinkyBase == null) return;
            // Thumb and pinky describe the real palm plane. Anchoring on one joint is
            // unstable when either finger gets longer/curls; the thumb/pinky spread
            // makes this a full orientation target.  Joint tuning rotates this axis.
            Transform hand = arm.Hand;
            Vector3 finger = fingerBase.position - hand.position;
            // Thumb-to-pinky spread, with its component along the finger removed, gives the palm's
            // second axis.
            Vector3 across = Vector3.ProjectOnPlane(thumbBase.position - pinkyBase.position, finger);
            if (finger.sqrMagnitude < .000001f || across.sqrMagnitude < .000001f) return;
            if (restore) prePoseRotations[hand] = hand.localRotation;
            Quaternion source = Quaternion.LookRotation(finger, across);
            Quaternion target = Quaternion.LookRotation(up, camera.forward);
            // The palm rotation that maps the hand frame onto the target frame fades out as tuck
            // wear rises, so a fully tucked hand keeps its current pose.
            hand.rotation = Quaternion.Slerp(hand.rotation, target * Quaternion.Inverse(source) * hand.rotation, 1f - wear);
        }
        /// <summary>
        /// On the game-bone path, last frame's changes are undone first so adjustments do not
        /// stack. On the copy path, re-syncing from the game bones has the same effect. Then the
        /// edges, wrists and fingers are applied. While carrying, after 5 consecutive carry frames
        /// the six arm rotations are captured and reapplied each frame. A change in crouch or path,
        /// or a camera turn over 1.4 degrees, drops that freeze and restarts the count.
        /// </summary>
        private static void PoseNativeArms()
        {
            bool original = !CloneReady;
            if (original) RestoreNativePose();
            else SyncNativeArmRenderRig();
            ArmBones left = original ? leftBones : visibleLeftBones;
            ArmBones right = original ? rightBones : visibleRightBones;
            FingerJointPair[,] fingers = original ? originalFingers : isolatedFingers;
            desiredRotation = owner.gameplayCamera.transform.rotation;
            SupportEdge(left, fingers, 0, original); SupportEdge(right, fingers, 1, original);
            ApplyRealWristAngles(left, right, original); ApplyFingerPose(fingers, original);
            // The carry freeze applies only when the box is fully held, with viewWear under 0.025,
            // and not while the editor is open, so its edits show at once.
            bool carry = viewWear < .025f && owner != null && !calibrationOpen;
            bool crouching = owner != null && owner.isCrouching;
            Quaternion cameraRotation = owner != null ? owner.gameplayCamera.transform.rotation : Quaternion.identity;
            if (!carry || (frozenCarryReady && (frozenCrouch != crouching || frozenUsesClone != !original || Quaternion.Angle(frozenCameraRotation, cameraRotation) > 1.4f)))
            {
                frozenCarryReady = false; frozenCarryWarmup = 0;
            }
            if (carry)
            {
                Transform[] carryBones = { left != null ? left.Upper : null, left != null ? left.Lower : null, left != null ? left.Hand : null, right != null ? right.Upper : null, right != null ? right.Lower : null, right != null ? right.Hand : null };
                if (frozenCarryReady)
                {
                    for (int i=0;i<carryBones.Length;i++) if (carryBones[i] != null) carryBones[i].localRotation = frozenCarryPose[i];
                }
                else if (++frozenCarryWarmup >= 5)
                {
                    for (int i=0;i<carryBones.Length;i++) frozenCarryPose[i] = carryBones[i] != null ? carryBones[i].localRotation : Quaternion.identity;
                    frozenCameraRotation = cameraRotation; frozenCrouch = crouching; frozenUsesClone = !original; frozenCarryReady = true;
                }
            }
            // Records the post-pose rotations, including frozen ones, so the next
            // RestoreNativePose can tell which bones still carry these changes. movedTargets makes
            // Hide put the IK targets back.
            if (original)
            {
                movedTargets = true;
                foreach (Transform bone in prePoseRotations.Keys) if (bone != null) afterPoseRotations[bone] = bone.localRotation;
            }
            // Markers are shown only in the first-person editor and removed otherwise.
            if (calibrationOpen && !thirdPersonEditor) UpdateGuides(viewMesh.position); else DestroyGuides();
            // Logs the first successful pose after each bind.
            if (!poseConfirmed)
            {
                poseConfirmed = true;
                Log("Carried box: " + (original ? "native rig" : "isolated native skin") + ", both rim contacts active; view reach=" + ViewReach(owner).ToString("F2", CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// Drops the freeze, puts the IK targets and tracked bone rotations back, destroys the
        /// copy, then restores the renderer and player flags before clearing the binding. It is
        /// harmless when nothing is bound, which lets Bind call it first.
        /// </summary>
        internal static void Hide()
        {
            frozenCarryReady = false; frozenCarryWarmup = 0;
            isActive = false; viewMesh = null; viewPivot = null;
            if (movedTargets && leftTarget != null) { leftTarget.localPosition = leftTargetLocalPosition; leftTarget.localRotation = leftTargetLocalRotation; }
            if (movedTargets && rightTarget != null) { rightTarget.localPosition = rightTargetLocalPosition; rightTarget.localRotation = rightTargetLocalRotation; }
            movedTargets = false; RestoreNativePose(); DestroyNativeArmRenderRig();
            if (owner != null) owner.localArmsMatchCamera = originalCameraRig;
            if (renderer != null) { renderer.enabled = originalArmsEnabled; renderer.forceRenderingOff = originalForceOff; renderer.updateWhenOffscreen = originalUpdateOffscreen; }
            DestroyGuides();
            owner = null; renderer = null; leftBones = null; rightBones = null; for (int h=0;h<2;h++) for (int f=0;f<FingerCount;f++) originalFingers[h,f] = null; leftTarget = null; rightTarget = null; renderedFrame = -1; poseConfirmed = false;
        }
    }
}
