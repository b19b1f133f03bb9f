using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace AlnoFen {
internal static class GJCardboardThirdPerson {
    /// <summary>
    /// One player's calibration. Offset, CrouchOffset and HiddenOffset are indexed 0 left hand, 1
    /// right hand, 2 box, 3 left elbow, 4 right elbow, in metres relative to the body. Fingers is
    /// [hand, finger, joint] in degrees of curl, spread and twist, and the Euler and wrist fields
    /// are degrees.
    /// </summary>
    private sealed class Profile {
        internal readonly Vector3[] Offset = new Vector3[5];
        internal readonly Vector3[] CrouchOffset = new Vector3[5];
        internal readonly Vector3[] HiddenOffset = new Vector3[5];
        internal readonly Vector3[,,] Fingers = new Vector3[2, 5, 2];
        internal readonly Vector3[] Wrist = new Vector3[2];
        internal readonly Vector3[] HiddenWrist = new Vector3[2];
        internal Vector3 BoxEuler, HiddenBoxEuler;
        internal Profile() {
            // Default curl per finger for the first and second joints. The thumb (f == 0) takes
            // the negative sign, so it bends against the other four; a new Profile for an unknown
            // remote player starts from this pose.
            float[] curl1 = { 22f, 31f, 35f, 38f, 40f }, curl2 = { 12f, 21f, 24f, 26f, 28f };
            for (int h = 0; h < 2; h++) for (int f = 0; f < 5; f++) {
                float side = f == 0 ? -1f : 1f;
                Fingers[h, f, 0] = new Vector3(side * curl1[f], 0f, 0f);
                Fingers[h, f, 1] = new Vector3(side * curl2[f], 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Upper arm, forearm and hand of one side of the suit rig, as found by bone name.
    /// </summary>
    private sealed class Bones {
        internal Transform Upper, Lower, Hand;
        internal float UpperLength, LowerLength;
        /// <summary>
        /// Every IK step checks this first, because any of the three bones can be absent from a
        /// given skin.
        /// </summary>
        internal bool Valid { get { return Upper != null && Lower != null && Hand != null; } }
    }

    /// <summary>
    /// Per-client runtime state: the box objects, the suit renderer being posed, cached bones and
    /// the bookkeeping needed to undo or freeze the arm pose.
    /// </summary>
    private sealed class Avatar {
        internal PlayerControllerB Player; internal ulong Id;
        internal bool Active, Hidden, OriginalBodyForceOff, VisorAttempted, HeadAttempted;
        internal float WearProgress;
        internal GameObject Root; internal Transform MeshTransform, HeadBone;
        internal MeshRenderer BoxRenderer, RealVisorRenderer;
        internal Renderer SourceRenderer; internal SkinnedMeshRenderer Skin, HeadOnly;
        internal Mesh HeadOnlyMesh, RealVisorMesh, VisorSourceMesh;
        /// <summary>
        /// CarryLockReady and CarryCrouch mark a frozen carry pose and the crouch state it was
        /// captured in; MissingRigLogged and PoseLogged keep each warning to one log line per
        /// avatar.
        /// </summary>
        internal Bones Left, Right; internal bool MissingRigLogged, PoseLogged, CarryLockReady, CarryCrouch;
        internal Vector3 GripLeft, GripRight, ElbowLeft, ElbowRight, ElbowOffsetLeft, ElbowOffsetRight;
        /// <summary>
        /// LastPoseFrame stops the pose from being applied twice in one frame, and CarryWarmup
        /// counts settled frames before the carry lock is taken.
        /// </summary>
        internal int LastPoseFrame = -1, LastVisibleCameraFrame = -1, CarryWarmup;
        internal readonly List<Material> VisorMaterials = new List<Material>();
        internal readonly List<Material> CurrentVisorMaterials = new List<Material>();
        internal readonly MaterialPropertyBlock VisorProperties = new MaterialPropertyBlock();
        internal readonly Transform[,,] Finger = new Transform[2, 5, 2];
        /// <summary>
        /// BeforePose holds each touched bone's rotation before this code changed it, and AfterPose
        /// what it set, so RestorePose can tell whether anything else has moved the bone since.
        /// </summary>
        internal readonly Dictionary<Transform, Quaternion> BeforePose = new Dictionary<Transform, Quaternion>();
        internal readonly Dictionary<Transform, Quaternion> AfterPose = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Local rotations of left upper, lower and hand, then right upper, lower and hand, in that
        /// order.
        /// </summary>
        internal readonly Quaternion[] CarryLock = new Quaternion[6];
    }

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Number of offset slots per stance; file keys and network data both loop over it.
    /// </summary>
    private const int Digits = 5;
    /// <summary>
    /// Controls is the number of editor selections, 0–16, so F7 wraps modulo 17. Request carries a
    /// client's profile to the server, and Reply carries the server's copy on to the other clients.
    /// </summary>
    private const int Controls = 17; private const string Request = "gj.items.cardboard.thirdperson.053.profile.request";
    private const string Reply = "gj.items.cardboard.thirdperson.053.profile.state";
    /// <summary>
    /// Keyed by actualClientId. An entry is created when that player starts being mirrored and
    /// destroyed when they stop.
    /// </summary>
    private static readonly Dictionary<ulong, Avatar> Avatars = new Dictionary<ulong, Avatar>();
    /// <summary>
    /// Profiles received from or relayed for other players. The local player always reads
    /// localProfile instead.
    /// </summary>
    private static readonly Dictionary<ulong, Profile> Profiles = new Dictionary<ulong, Profile>();
    private static Profile localProfile;
    /// <summary>
    /// Cameras that are currently rendering, innermost on top, so the right visibility can be put
    /// back when a nested camera finishes.
    /// </summary>
    private static readonly Stack<Camera> RenderStack = new Stack<Camera>();
    private static int renderStackFrame = -1;
    /// <summary>
    /// Camera|layer|mask keys already logged, so each visibility report appears once.
    /// </summary>
    private static readonly HashSet<string> InspectedCameras = new HashSet<string>();
    /// <summary>
    /// Marker spheres for left grip, right grip, box root, left elbow and right elbow, coloured by
    /// the matching GuideColors entry.
    /// </summary>
    private static readonly GameObject[] Guides = new GameObject[5];
    private static readonly Material[] GuideMaterials = new Material[5];
    private static readonly Color[] GuideColors = { Color.cyan, new Color(1f,.55f,.1f), Color.yellow, new Color(.75f,.3f,1f), Color.green };
    private static bool loaded, editorActive, callbacksRegistered, isServerBound;
    /// <summary>
    /// Unscaled time before which SyncNetwork will not resend the profiles.
    /// </summary>
    private static NetworkManager bound; private static float nextBroadcast;
    private static float nextInfo;
    /// <summary>
    /// selected: 0–4 are the offset slots, 5–9 left fingers, 10–14 right fingers, 15–16 left and
    /// right wrist. selectedJoint picks the finger joint, and rotationMode switches slot 2 between
    /// box angle and box position.
    /// </summary>
    private static int selected, selectedJoint; private static bool rotationMode;

    private static void Log(string message) {
        var plugin = GJDogDollPlugin.Instance;
        if (plugin != null) plugin.DogLogger.LogInfo("[CARDBOARD 3P MIRROR] " + message);
    }

    /// <summary>
    /// Four decimals with the invariant culture, so a file written on one machine reads back the
    /// same under any locale, e.g. "0.1500,-0.0200,1.0000".
    /// </summary>
    private static string Encode(Vector3 v) {
        return v.x.ToString("F4", CI) + "," + v.y.ToString("F4", CI) + "," + v.z.ToString("F4", CI);
    }

    /// <summary>
    /// Accepts exactly three invariant-culture floats and rejects NaN or infinity, so a bad line is
    /// skipped rather than loaded as a broken pose.
    /// </summary>
    private static bool Decode(string input, out Vector3 result) {
        result = Vector3.zero;
        string[] p = input.Split(',');
        float x, y, z;
        if (p.Length != 3 || !float.TryParse(p[0], System.Globalization.NumberStyles.Float, CI, out x) ||
            !float.TryParse(p[1], System.Globalization.NumberStyles.Float, CI, out y) ||
            !float.TryParse(p[2], System.Globalization.NumberStyles.Float, CI, out z) ||
            float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
            return false;
        result = new Vector3(x, y, z); return true;
    }

    /// <summary>
    /// Brings each angle into the -180..180 range, e.g. 190 becomes -170 and 360 becomes 0.
    /// </summary>
    private static Vector3 WrapAngle(Vector3 v) {
        return new Vector3(Mathf.DeltaAngle(0f, v.x), Mathf.DeltaAngle(0f, v.y), Mathf.DeltaAngle(0f, v.z));
    }

    /// <summary>
    /// The offset array for the stance picked in the editor: 2 hiding, 1 crouching, anything else
    /// standing.
    /// </summary>
    private static Vector3[] EditingOffsets {
        get { return editingStance == 2 ? localProfile.HiddenOffset : editingStance == 1 ? localProfile.CrouchOffset : localProfile.Offset; }
    }

    /// <summary>
    /// Standing and crouching read the shared BoxEuler. The setter only stores a value in the
    /// hiding stance, so writes made while another stance is picked have no effect.
    /// </summary>
    private static Vector3 EditingBoxEuler {
        get { return editingStance == 2 ? localProfile.HiddenBoxEuler : localProfile.BoxEuler; }
        set { if (editingStance == 2) localProfile.HiddenBoxEuler = value; }
    }
    private static Vector3[] EditingWrists {
        get { return editingStance == 2 ? localProfile.HiddenWrist : localProfile.Wrist; }
    }

    /// <summary>
    /// Selections 15 and 16 are wrists; SelectedWristIndex turns them into 0 (left) and 1 (right).
    /// </summary>
    private static bool SelectedWrist { get { return selected == 15 || selected == 16; } }
    private static int SelectedWristIndex { get { return selected - 15; } }
    /// <summary>
    /// 0 standing, 1 crouching, 2 hiding; set when the editor opens or by its stance buttons.
    /// </summary>
    private static int editingStance;

    /// <summary>
    /// Box position (slot 2) of the requested stance, loading the file first if that has not
    /// happened yet.
    /// </summary>
    internal static Vector3 ReadBoxPosition(int stance) {
        Load();
        return stance == 2 ? localProfile.HiddenOffset[2]
            : stance == 1 ? localProfile.CrouchOffset[2]
            : localProfile.Offset[2];
    }

    internal static void WriteBoxPosition(int stance, Vector3 position) {
        Load();
        // Caps the box position to 0.8 m from the body anchor, keeping direction, e.g. (0, 1, 0)
        // is stored as (0, 0.8, 0).
        position = Vector3.ClampMagnitude(position, .8f);
        if (stance == 2) localProfile.HiddenOffset[2] = position;
        else if (stance == 1) localProfile.CrouchOffset[2] = position;
        else localProfile.Offset[2] = position;
    }

    /// <summary>
    /// Loads first so that saving before any read writes the file's values and not an empty
    /// profile.
    /// </summary>
    internal static void SaveBoxPositions() { Load(); Save(); }

    private static string ConfigPath { get { return Path.Combine(Paths.ConfigPath, "gj.items.cardboard.thirdperson.cfg"); } }
    /// <summary>
    /// Reads the config file once per session. Unknown keys, lines without '=' and values that fail
    /// Decode are skipped, so a partly broken file still loads the rest.
    /// </summary>
    private static void Load() {
        // loaded is set before the read, so a missing or failing file leaves the defaults from new
        // Profile() and is not retried.
        if (loaded) return; loaded = true; localProfile = new Profile();
        try {
            if (!File.Exists(ConfigPath)) return;
            foreach (string line in File.ReadAllLines(ConfigPath)) {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = line.Substring(0, eq).Trim();
                Vector3 v; if (!Decode(line.Substring(eq + 1).Trim(), out v)) continue;
                // Angle values are wrapped into -180..180 on load; offsets and fingers are stored
                // as read.
                if (k == "Wrist.L") localProfile.Wrist[0] = WrapAngle(v);
                else if (k == "Wrist.R") localProfile.Wrist[1] = WrapAngle(v);
                else if (k == "HiddenWrist.L") localProfile.HiddenWrist[0] = WrapAngle(v);
                else if (k == "HiddenWrist.R") localProfile.HiddenWrist[1] = WrapAngle(v);
                else if (k == "BoxEuler") localProfile.BoxEuler = WrapAngle(v);
                else if (k == "HiddenBoxEuler") localProfile.HiddenBoxEuler = WrapAngle(v);
                else if (k.StartsWith("CrouchOffset.", StringComparison.Ordinal)) { int i; if (int.TryParse(k.Substring(13), out i) && i >= 0 && i < Digits) localProfile.CrouchOffset[i] = v; continue; }
                else if (k.StartsWith("HiddenOffset.", StringComparison.Ordinal)) { int i; if (int.TryParse(k.Substring(13), out i) && i >= 0 && i < Digits) localProfile.HiddenOffset[i] = v; continue; }
                else if (k.StartsWith("Offset.", StringComparison.Ordinal)) {
                    // Index after the prefix must be 0–4, e.g. "Offset.2" is the box and
                    // "Offset.7" is ignored.
                    int i; if (int.TryParse(k.Substring(7), out i) && i >= 0 && i < Digits) localProfile.Offset[i] = v;
                } else if (k.StartsWith("Finger.", StringComparison.Ordinal)) {
                    // Keys look like Finger.hand.finger.joint, e.g. "Finger.1.0.1" is the right
                    // thumb's second joint; anything out of range is dropped.
                    string[] p = k.Split('.'); int h, f, j;
                    if (p.Length == 4 && int.TryParse(p[1], out h) && int.TryParse(p[2], out f) && int.TryParse(p[3], out j) &&
                        h >= 0 && h < 2 && f >= 0 && f < 5 && j >= 0 && j < 2) localProfile.Fingers[h, f, j] = v;
                }
            }
            Log("Independent 3P mirror calibration loaded from " + ConfigPath);
        } catch (Exception e) { Log("Calibration load failed: " + e.Message); }
    }

    /// <summary>
    /// Rewrites the whole file from localProfile: the header lines, then every offset slot for the
    /// three stances, then all twenty finger joints.
    /// </summary>
    private static void Save() {
        Load();
        try {
            var lines = new List<string> {
                "# 3P cardboard: standing and crouching share BoxEuler; hiding has its own pose",
                "# F6 open; F5 switch 1P/3P; UI buttons directly control selected parts",
                "BoxEuler=" + Encode(localProfile.BoxEuler),
                "HiddenBoxEuler=" + Encode(localProfile.HiddenBoxEuler),
                "CrouchBoxEuler=" + Encode(localProfile.BoxEuler),
                "Wrist.L=" + Encode(localProfile.Wrist[0]), "Wrist.R=" + Encode(localProfile.Wrist[1]),
                "HiddenWrist.L=" + Encode(localProfile.HiddenWrist[0]), "HiddenWrist.R=" + Encode(localProfile.HiddenWrist[1])
            };
            for (int i = 0; i < Digits; i++) {
                lines.Add("Offset." + i + "=" + Encode(localProfile.Offset[i]));
                lines.Add("CrouchOffset." + i + "=" + Encode(localProfile.CrouchOffset[i]));
                lines.Add("HiddenOffset." + i + "=" + Encode(localProfile.HiddenOffset[i]));
            }
            for (int h = 0; h < 2; h++) for (int f = 0; f < 5; f++) for (int j = 0; j < 2; j++)
                lines.Add("Finger." + h + "." + f + "." + j + "=" + Encode(localProfile.Fingers[h, f, j]));
            // Overwrites the file. On a failure the error is logged and the profile is not sent
            // on.
            File.WriteAllLines(ConfigPath, lines.ToArray());
            Log("Saved third-person box, hands, elbows, wrists and fingers to " + ConfigPath);
            // Pushes the saved profile to peers at once instead of waiting for the periodic
            // resend.
            SendLocalProfile();
        } catch (Exception e) { Log("Calibration save failed: " + e.Message); }
    }

    /// <summary>
    /// Opening resets the selection to the box in position mode and removes nothing; closing
    /// removes the guide spheres at once.
    /// </summary>
    internal static void SetEditor(bool visible) {
        editorActive = visible;
        if (!visible) ClearGuides();
        if (visible) {
            Load(); selected = 2; rotationMode = false;
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Starts editing the stance the local player is in now: hiding wins over crouching,
            // and crouching over standing.
            editingStance = p != null && GJCardboard.IsThirdPersonHidden(p) ? 2 : p != null && p.isCrouching ? 1 : 0;
            Log("3P F6 mirror editor ON: edit stance=" + editingStance);
        }
    }

    /// <summary>
    /// Keyboard path of the editor, called while it is open. Arrow and Page keys move the selected
    /// value: one fixed step on the frame a key goes down, then a per-second rate while held. Shift
    /// selects the fine step.
    /// </summary>
    internal static void CalibrationTick(Keyboard kb) {
        if (!editorActive || kb == null) return;
        Load();
        bool fine = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // F5 first person, F7/Shift+F7 next/previous part, F9 box rotation/position or finger joint, F8 save.
        if (kb.f5Key.wasPressedThisFrame) { GJCardboardNativeArms.SwitchThirdPersonEditor(false); return; }
        // Shift+F7 adds Controls - 1, which steps back one modulo 17, e.g. selection 0 goes to 16.
        if (kb.f7Key.wasPressedThisFrame) selected = (selected + (fine ? Controls - 1 : 1)) % Controls;
        // On a finger (5–14) F9 toggles joint 0/1; on the box it toggles angle and position;
        // elsewhere it does nothing.
        if (kb.f9Key.wasPressedThisFrame) { if (selected >= 5 && selected <= 14) selectedJoint = 1 - selectedJoint; else if (selected == 2) rotationMode = !rotationMode; }
        // Saves only when the number fields report that they committed.
        if (kb.f8Key.wasPressedThisFrame && GJCardboardNumberFields.CommitBeforeSave(true)) Save();
        if (kb.backspaceKey.wasPressedThisFrame) {
            // The shared carry angle of standing and crouching is left untouched here; only the
            // hiding angle can be zeroed.
            if (selected == 2 && rotationMode && editingStance != 2) {
            } else if (selected == 2 && rotationMode) EditingBoxEuler = Vector3.zero;
            else if (selected < 5) EditingOffsets[selected] = Vector3.zero;
            else if (SelectedWrist) EditingWrists[SelectedWristIndex] = Vector3.zero;
            else localProfile.Fingers[(selected-5)/5,(selected-5)%5,selectedJoint] = Vector3.zero;
        }
        // Standing and crouching box angles cannot be moved from the keyboard, matching the setter
        // of EditingBoxEuler.
        if (selected == 2 && rotationMode && editingStance != 2) return;
        // d.x is right/left, d.y up/down arrows, d.z Page Up/Down; each is -1, 0 or 1.
        Vector3 d = new Vector3((kb.rightArrowKey.isPressed?1:0)-(kb.leftArrowKey.isPressed?1:0),
            (kb.upArrowKey.isPressed?1:0)-(kb.downArrowKey.isPressed?1:0),
            (kb.pageUpKey.isPressed?1:0)-(kb.pageDownKey.isPressed?1:0));
        // No direction key held, so nothing changes and no value is logged.
        if (d.sqrMagnitude < .1f) return;
        // True only on the frame a key goes down, which gives one fixed step; on later frames the
        // held rate is used.
        bool press = kb.rightArrowKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame ||
            kb.downArrowKey.wasPressedThisFrame || kb.pageUpKey.wasPressedThisFrame || kb.pageDownKey.wasPressedThisFrame;
        if (SelectedWrist) {
            // Wrist, e.g. holding right arrow without Shift turns Y by 45°/s, about 0.75° per
            // frame at 60 fps. Up/down drives X, and the sum is normalised so a diagonal moves no
            // faster.
            float degrees = press ? (fine ? .25f : 2f) : (fine ? 8f : 45f) * Time.unscaledDeltaTime;
            EditingWrists[SelectedWristIndex] = WrapAngle(EditingWrists[SelectedWristIndex] + new Vector3(d.y, d.x, d.z).normalized * degrees);
        } else if (selected == 2 && rotationMode) {
            float degrees = press ? (fine ? 1f : 5f) : (fine ? 15f : 90f) * Time.unscaledDeltaTime;
            Vector3 value = EditingBoxEuler + new Vector3(d.y, d.x, d.z).normalized * degrees;
            EditingBoxEuler = new Vector3(Mathf.DeltaAngle(0f, value.x), Mathf.DeltaAngle(0f, value.y), Mathf.DeltaAngle(0f, value.z));
        } else if (selected < 5 || selected > 14) {
            float amount = press ? (fine ? .005f : .025f) : .6f * Time.unscaledDeltaTime * (fine ? .2f : 1f);
            // Offsets map right/left to X, Page keys to Y (height) and up/down arrows to Z
            // (forward), each clamped to ±10 m.
            Vector3 current = EditingOffsets[selected] + new Vector3(d.x, d.z, d.y).normalized * amount;
            EditingOffsets[selected] = new Vector3(Mathf.Clamp(current.x,-10f,10f),Mathf.Clamp(current.y,-10f,10f),Mathf.Clamp(current.z,-10f,10f));
        } else {
            float amount = press ? (fine ? .5f : 3f) : (fine ? 12f : 60f) * Time.unscaledDeltaTime;
            // Finger index, e.g. selection 12 gives h = 1 (right) and f = 2. The values are
            // clamped to curl ±110°, spread ±45° and twist ±70°.
            int h=(selected-5)/5,f=(selected-5)%5;
            Vector3 c=localProfile.Fingers[h,f,selectedJoint]+d.normalized*amount;
            localProfile.Fingers[h,f,selectedJoint]=new Vector3(Mathf.Clamp(c.x,-110f,110f),Mathf.Clamp(c.y,-45f,45f),Mathf.Clamp(c.z,-70f,70f));
        }
        // Logs the edited value at most about every 0.7 s while keys are held.
        if (Time.unscaledTime > nextInfo) { nextInfo=Time.unscaledTime+.7f; Log("F6 3P " + SelectionName() + " = " + CurrentValue()); }
    }

    /// <summary>
    /// Label for the current selection in the editor and the log.
    /// </summary>
    private static string SelectionName() {
        if (selected == 0) return "왼손"; if (selected == 1) return "오른손"; if (selected == 2) return rotationMode ? "상자 각도" : "상자 위치";
        if (selected == 3) return "왼팔꿈치"; if (selected == 4) return "오른팔꿈치";
        if (selected == 15) return "왼손목 각도"; if (selected == 16) return "오른손목 각도";
        // Fingers are shown numbered 1–5 per hand, from (selected - 5) % 5 + 1, e.g. 12 shows
        // finger 3.
        return (selected < 10 ? "왼손 " : "오른손 ") + "손가락 " + ((selected - 5) % 5 + 1) + " / " + (selectedJoint == 0 ? "첫 관절" : "두 번째 관절");
    }
    /// <summary>
    /// Current value text for the log: degrees for angles and fingers, metres for offsets.
    /// </summary>
    private static string CurrentValue() {
        if (SelectedWrist) return "손목 각도=" + Encode(EditingWrists[SelectedWristIndex]) + " °";
        if (selected == 2 && rotationMode) return "각도=" + Encode(EditingBoxEuler) + " °";
        if (selected < 5) return "위치=" + Encode(EditingOffsets[selected]) + " m";
        return "curl/spread/twist=" + Encode(localProfile.Fingers[(selected-5)/5,(selected-5)%5,selectedJoint]) + " deg";
    }

    /// <summary>
    /// Adds degrees to one box axis and wraps it, e.g. 120° + 90° becomes -150°. Only the hiding
    /// stance can change.
    /// </summary>
    private static void ChangeRotation(int axis, float degrees) {
        if (editingStance != 2) return;
        Vector3 r = EditingBoxEuler;
        if (axis == 0) r.x = Mathf.DeltaAngle(0f, r.x + degrees);
        if (axis == 1) r.y = Mathf.DeltaAngle(0f, r.y + degrees);
        if (axis == 2) r.z = Mathf.DeltaAngle(0f, r.z + degrees);
        EditingBoxEuler = r;
    }

    /// <summary>
    /// Steps one axis of the selected value. For fingers, the amount is scaled by 120 into degrees,
    /// e.g. 0.025 becomes 3°, then clamped to the finger limits; other selections move by metres
    /// within ±10.
    /// </summary>
    private static void ChangePosition(int axis, float amount) {
        if (selected >= 5 && selected <= 14) {
            int h = (selected-5)/5, f=(selected-5)%5;
            Vector3 c = localProfile.Fingers[h,f,selectedJoint];
            if (axis == 0) c.x = Mathf.Clamp(c.x + amount * 120f, -110f, 110f);
            if (axis == 1) c.y = Mathf.Clamp(c.y + amount * 120f, -45f, 45f);
            if (axis == 2) c.z = Mathf.Clamp(c.z + amount * 120f, -70f, 70f);
            localProfile.Fingers[h,f,selectedJoint]=c; return;
        }
        Vector3 p = EditingOffsets[selected];
        if (axis == 0) p.x = Mathf.Clamp(p.x + amount,-10f,10f);
        if (axis == 1) p.y = Mathf.Clamp(p.y + amount,-10f,10f);
        if (axis == 2) p.z = Mathf.Clamp(p.z + amount,-10f,10f);
        EditingOffsets[selected] = p;
    }

    /// <summary>
    /// IMGUI window of the editor, drawn each GUI pass while it is open. Buttons change stance,
    /// selection and mode, and the number fields write straight into localProfile.
    /// </summary>
    internal static void DrawEditor() {
        if (!editorActive) return;
        Load();
        // The previous font is put back in the finally block, even when a button returns early.
        var previousFont = GJCardboardKoreanGUI.Use();
        try {
        GUI.Box(new Rect(18, 88, 452, 499), "종이박스 정밀 조절 · 3인칭 거울");
        if (GUI.Button(new Rect(32, 114, 185, 29), "1인칭으로 전환")) { GJCardboardNativeArms.SwitchThirdPersonEditor(false); return; }
        string[] stanceNames = { "서서", "Ctrl 앉기", "숨기" };
        for (int s = 0; s < 3; s++)
            if (GUI.Button(new Rect(222 + s * 75, 114, 72, 29), (editingStance == s ? "● " : "") + stanceNames[s])) editingStance = s;
        string[] names = { "왼손", "오른손", "상자", "왼팔꿈치", "오른팔꿈치" };
        for (int i = 0; i < 5; i++)
            if (GUI.Button(new Rect(32 + i * 84, 151, 80, 27), (selected == i ? "● " : "") + names[i])) { selected = i; if (i == 2) rotationMode = true; }
        if (GUI.Button(new Rect(33, 182, 202, 27), (selected==15?"● ":"")+"왼손목 각도")) selected=15;
        if (GUI.Button(new Rect(240, 182, 202, 27), (selected==16?"● ":"")+"오른손목 각도")) selected=16;
        GUI.Label(new Rect(34, 212, 418, 23), "선택: " + SelectionName() + "   |   F7: 손가락·다음 부위");
        if (selected == 2) {
            if (GUI.Button(new Rect(34, 234, 202, 27), rotationMode ? "● 각도 조절" : "각도 조절")) rotationMode = true;
            if (GUI.Button(new Rect(243, 234, 201, 27), !rotationMode ? "● 위치 조절" : "위치 조절")) rotationMode = false;
        } else GUI.Label(new Rect(37, 235, 418, 24), "숫자 입력 또는 방향키로 현재 부위 조절");
        // Value shown in the number fields, from the same selection rules as CurrentValue.
        Vector3 value = SelectedWrist ? EditingWrists[SelectedWristIndex]
            : selected == 2 && rotationMode ? EditingBoxEuler : selected < 5 ? EditingOffsets[selected] : localProfile.Fingers[(selected-5)/5,(selected-5)%5,selectedJoint];
        bool rot = (selected == 2 && rotationMode) || SelectedWrist, finger = selected >= 5 && selected <= 14;
        string[] labels = SelectedWrist ? new[] { "위아래 X", "좌우 Y", "비틀기 Z" } : rot ? new[] { "앞뒤 기울기 X", "좌우 방향 Y", "옆 기울기 Z" }
            : finger ? new[] { "굽힘 X", "벌림 Y", "비틀림 Z" } : new[] { "좌우 X", "높이 Y", "앞뒤 Z" };
        // Key names this field set by selection, mode, joint and stance, so text typed for one
        // target is not reused for another.
        string key = "3P_" + selected + "_" + rotationMode + "_" + selectedJoint + "_" + editingStance;
        // Standing and crouching box angles get an explanatory label instead of editable fields.
        if (editingStance != 2 && selected == 2 && rotationMode) GUI.Label(new Rect(42, 286, 405, 65), "서기와 앉기는 같은 들기 각도를 사용합니다.\n상자에 숨을 때의 각도는 따로 조절할 수 있습니다.");
        else GJCardboardNumberFields.Draw(true, key, 35, 267, value, labels, rot, finger, v => {
            if (SelectedWrist) EditingWrists[SelectedWristIndex] = WrapAngle(v);
            else if (rot) EditingBoxEuler = WrapAngle(v);
            else if (finger) localProfile.Fingers[(selected-5)/5,(selected-5)%5,selectedJoint] = v;
            else EditingOffsets[selected] = v;
        });
        // Shown only in box angle mode, and ChangeRotation ignores it outside the hiding stance.
        if (selected == 2 && rotationMode && GUI.Button(new Rect(35, 439, 113, 27), "X 90° 회전")) ChangeRotation(0, 90f);
        // Reset follows the same rules as Backspace in CalibrationTick.
        if (GUI.Button(new Rect(153, 439, 92, 27), "초기화")) {
            if (selected == 2 && rotationMode && editingStance != 2) { }
            else if (selected == 2 && rotationMode) EditingBoxEuler = Vector3.zero;
            else if (selected < 5) EditingOffsets[selected] = Vector3.zero;
            else if (SelectedWrist) EditingWrists[SelectedWristIndex] = Vector3.zero;
            else localProfile.Fingers[(selected-5)/5,(selected-5)%5,selectedJoint] = Vector3.zero;
        }
        // Same save path as F8: commit the fields first, then write the file and send the profile.
        if (GUI.Button(new Rect(250, 439, 92, 27), "저장 (F8)") && GJCardboardNumberFields.CommitBeforeSave(true)) Save();
        if (GUI.Button(new Rect(347, 439, 97, 27), "닫기")) GJCardboardNativeArms.CloseCalibration();
        GUI.Label(new Rect(33, 483, 421, 24), "위치 단위 m: 0.15 = 15cm, 150 = 150m (입력 불가)");
        GUI.Label(new Rect(33, 510, 421, 26), "서기·앉기 각도 공통 · 숨기 자세 별도 · F8 저장");
        if (GUI.Button(new Rect(33, 537, 202, 27), "바닥 박스 편집")) GJCardboardNativeArms.SwitchGroundEditor(true);
        } finally { GJCardboardKoreanGUI.Restore(previousFont); }
    }
    /// <summary>
    /// Three floats in x, y, z order, read back by ReadVector.
    /// </summary>
    private static void WriteVector(ref FastBufferWriter w,Vector3 v){ float x=v.x,y=v.y,z=v.z; w.WriteValueSafe(ref x);w.WriteValueSafe(ref y);w.WriteValueSafe(ref z); }
    /// <summary>
    /// Every value read from the network is first clamped to ±180 before any narrower limit is
    /// applied.
    /// </summary>
    private static Vector3 ReadVector(ref FastBufferReader r){ float x,y,z; r.ReadValueSafe(out x);r.ReadValueSafe(out y);r.ReadValueSafe(out z); return new Vector3(Mathf.Clamp(x,-180f,180f),Mathf.Clamp(y,-180f,180f),Mathf.Clamp(z,-180f,180f)); }
    /// <summary>
    /// Wire layout: Offset×5, BoxEuler, HiddenOffset×5, HiddenBoxEuler, Fingers×20, Wrist×2,
    /// HiddenWrist×2, CrouchOffset×5, and BoxEuler again. That is 42 vectors, 504 bytes, or 512
    /// with the Reply's client id, well within the 1024-byte writers used for sending.
    /// </summary>
    private static void WriteProfile(ref FastBufferWriter w,Profile p){ for(int i=0;i<Digits;i++)WriteVector(ref w,p.Offset[i]); WriteVector(ref w,p.BoxEuler);
      for(int i=0;i<Digits;i++)WriteVector(ref w,p.HiddenOffset[i]); WriteVector(ref w,p.HiddenBoxEuler);
      for(int h=0;h<2;h++)for(int f=0;f<5;f++)for(int j=0;j<2;j++)WriteVector(ref w,p.Fingers[h,f,j]);
      for(int h=0;h<2;h++)WriteVector(ref w,p.Wrist[h]); for(int h=0;h<2;h++)WriteVector(ref w,p.HiddenWrist[h]);
      for(int i=0;i<Digits;i++)WriteVector(ref w,p.CrouchOffset[i]);WriteVector(ref w,p.BoxEuler); }
    /// <summary>
    /// Reads fields in the same order as WriteProfile and applies the editor's limits: offsets ±10
    /// m, angles ±180°, fingers ±110/±45/±70, wrists wrapped.
    /// </summary>
    private static Profile ReadProfile(ref FastBufferReader r){ var p=new Profile();
      for(int i=0;i<Digits;i++){ Vector3 v=ReadVector(ref r); p.Offset[i]=new Vector3(Mathf.Clamp(v.x,-10f,10f),Mathf.Clamp(v.y,-10f,10f),Mathf.Clamp(v.z,-10f,10f)); }
      Vector3 b=ReadVector(ref r); p.BoxEuler=new Vector3(Mathf.Clamp(b.x,-180f,180f),Mathf.Clamp(b.y,-180f,180f),Mathf.Clamp(b.z,-180f,180f));
      for(int i=0;i<Digits;i++){ Vector3 v=ReadVector(ref r); p.HiddenOffset[i]=new Vector3(Mathf.Clamp(v.x,-10f,10f),Mathf.Clamp(v.y,-10f,10f),Mathf.Clamp(v.z,-10f,10f)); }
      b=ReadVector(ref r); p.HiddenBoxEuler=new Vector3(Mathf.Clamp(b.x,-180f,180f),Mathf.Clamp(b.y,-180f,180f),Mathf.Clamp(b.z,-180f,180f));
      for(int h=0;h<2;h++)for(int f=0;f<5;f++)for(int j=0;j<2;j++){ Vector3 v=ReadVector(ref r); p.Fingers[h,f,j]=new Vector3(Mathf.Clamp(v.x,-110f,110f),Mathf.Clamp(v.y,-45f,45f),Mathf.Clamp(v.z,-70f,70f)); }
      for(int h=0;h<2;h++) p.Wrist[h]=WrapAngle(ReadVector(ref r));
      for(int h=0;h<2;h++) p.HiddenWrist[h]=WrapAngle(ReadVector(ref r));
      for(int i=0;i<Digits;i++) p.CrouchOffset[i]=ReadVector(ref r);
      // The trailing BoxEuler is read and discarded so the reader consumes the full layout.
      ReadVector(ref r); return p;
    }
    /// <summary>
    /// Stores localProfile under the local client id. The server relays it straight to the clients;
    /// a client sends it to the server (client id 0) as a Request.
    /// </summary>
    private static void SendLocalProfile(){ var nm=NetworkManager.Singleton; var lp=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(nm==null||!nm.IsListening||nm.CustomMessagingManager==null||lp==null)return; Profiles[lp.actualClientId]=localProfile;
      if(nm.IsServer)Broadcast(lp.actualClientId,localProfile); else { var w=new FastBufferWriter(1024,Allocator.Temp);try{WriteProfile(ref w,localProfile);nm.CustomMessagingManager.SendNamedMessage(Request,0UL,w,NetworkDelivery.ReliableSequenced);}finally{w.Dispose();} } }
    /// <summary>
    /// Sends one profile, prefixed with its owner's id, to every connected client except the
    /// server's own.
    /// </summary>
    private static void Broadcast(ulong id,Profile p){ var nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||nm.CustomMessagingManager==null)return; foreach(var c in nm.ConnectedClientsIds){ if(c==nm.LocalClientId)continue; var w=new FastBufferWriter(1024,Allocator.Temp);try{w.WriteValueSafe(ref id);WriteProfile(ref w,p);nm.CustomMessagingManager.SendNamedMessage(Reply,c,w,NetworkDelivery.ReliableSequenced);}finally{w.Dispose();} } }
    /// <summary>
    /// Server side: stores the sender's profile, makes that avatar recapture its carry lock, and
    /// relays it. A short or malformed buffer throws inside the read and is logged instead of
    /// stored.
    /// </summary>
    private static void OnProfileRequest(ulong sender,FastBufferReader r){ var nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer)return; try{var p=ReadProfile(ref r);Profiles[sender]=p;DropCarryLock(sender);Broadcast(sender,p);}catch(Exception e){Log("Rejected invalid third-person profile: "+e.Message);} }
    /// <summary>
    /// Client side: accepts only messages from the server and stores the profile under the id
    /// written in front of it.
    /// </summary>
    private static void OnProfileReply(ulong sender,FastBufferReader r){ var nm=NetworkManager.Singleton; if(nm==null||nm.IsServer||sender!=NetworkManager.ServerClientId)return; try{ulong id;r.ReadValueSafe(out id);Profiles[id]=ReadProfile(ref r);DropCarryLock(id);}catch(Exception e){Log("Rejected invalid third-person update: "+e.Message);} }
    /// <summary>
    /// A stored profile changes the pose, so that player's carry lock is taken again from it.
    /// </summary>
    private static void DropCarryLock(ulong id){ Avatar a; if(Avatars.TryGetValue(id,out a))a.CarryLockReady=false; }
    /// <summary>
    /// Called each Tick. With no listening network all remote profiles are dropped, so a new
    /// session starts from defaults.
    /// </summary>
    private static void SyncNetwork(){ var nm=NetworkManager.Singleton; if(nm==null||!nm.IsListening||nm.CustomMessagingManager==null){bound=null;isServerBound=false;Profiles.Clear();nextBroadcast=0;return;}
      // Handlers are registered again whenever the NetworkManager instance changes. A failure
      // clears isServerBound, so registration is retried on the next tick.
      if(bound!=nm||!isServerBound){bound=nm;isServerBound=true;nextBroadcast=0;try{nm.CustomMessagingManager.RegisterNamedMessageHandler(Request,OnProfileRequest);nm.CustomMessagingManager.RegisterNamedMessageHandler(Reply,OnProfileReply);}catch(Exception e){Log("Network setup failed: "+e.Message);isServerBound=false;}}
      if(!isServerBound)return; var lp=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
      // Every 7 s the local profile is resent, and the server relays every stored profile, so
      // players who joined late still receive them.
      if(lp!=null && Time.unscaledTime>=nextBroadcast){nextBroadcast=Time.unscaledTime+7f;SendLocalProfile();if(nm.IsServer)foreach(var kv in Profiles.ToArray())Broadcast(kv.Key,kv.Value);} }

    /// <summary>
    /// The local player always gets the file-backed localProfile. An unknown remote id gets a
    /// default Profile, which is stored so later frames reuse it.
    /// </summary>
    private static Profile GetProfile(ulong id){ var lp=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(lp!=null && lp.actualClientId==id){Load();return localProfile;} Profile p;return Profiles.TryGetValue(id,out p)?p:Profiles[id]=new Profile(); }
    /// <summary>
    /// Lower-cases and keeps only letters and digits, so "arm.L_upper" and "Arm_L.Upper" both
    /// become "armlupper".
    /// </summary>
    private static string Norm(string s){ return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }
    /// <summary>
    /// First bone of the skin whose normalised name matches, or null if the skin or its bone list
    /// is missing.
    /// </summary>
    private static Transform FindBone(SkinnedMeshRenderer skin,string name){ string n=Norm(name); if(skin==null||skin.bones==null)return null; foreach(var b in skin.bones) if(b!=null && Norm(b.name)==n)return b; return null; }
    /// <summary>
    /// Bone lengths are measured only when all three bones were found.
    /// </summary>
    private static Bones FindArm(SkinnedMeshRenderer skin,bool left){ string side=left?"L":"R"; Transform up=FindBone(skin,"arm."+side+"_upper"),lo=FindBone(skin,"arm."+side+"_lower"),ha=FindBone(skin,"hand."+side); var b=new Bones{Upper=up,Lower=lo,Hand=ha}; if(b.Valid){b.UpperLength=Vector3.Distance(up.position,lo.position);b.LowerLength=Vector3.Distance(lo.position,ha.position);} return b; }
    /// <summary>
    /// Prefers the player's main model when it has both upper arms and both hands; otherwise takes
    /// the child skin with those bones and the most vertices, leaving out the first-person arms
    /// model.
    /// </summary>
    private static SkinnedMeshRenderer FindThirdSkin(PlayerControllerB p){
      if(p==null)return null;
      if(p.thisPlayerModel!=null&&FindBone(p.thisPlayerModel,"arm.L_upper")!=null&&FindBone(p.thisPlayerModel,"arm.R_upper")!=null&&FindBone(p.thisPlayerModel,"hand.L")!=null&&FindBone(p.thisPlayerModel,"hand.R")!=null)return p.thisPlayerModel;
      SkinnedMeshRenderer best=null;int vertices=0;
      foreach(var r in p.GetComponentsInChildren<SkinnedMeshRenderer>(true)){
        if(r==null||r.sharedMesh==null||r==p.thisPlayerModelArms)continue;
        if(FindBone(r,"arm.L_upper")==null||FindBone(r,"arm.R_upper")==null||FindBone(r,"hand.L")==null||FindBone(r,"hand.R")==null)continue;
        if(r.sharedMesh.vertexCount>vertices){vertices=r.sharedMesh.vertexCount;best=r;}
      }
      return best;
    }
    /// <summary>
    /// Runs once per avatar after a skin is found; until then it retries every tick and logs the
    /// missing rig once.
    /// </summary>
    private static void BindAvatar(Avatar a){
      if(a.Skin!=null)return;a.Skin=FindThirdSkin(a.Player);
      if(a.Skin==null){ if(!a.MissingRigLogged){a.MissingRigLogged=true;Log("WARNING: 3P suit arm SkinnedMeshRenderer not found for "+a.Id);} return; }
      // Kept so DestroyAvatar and the hide rule can restore or respect the suit's own
      // forceRenderingOff state.
      a.OriginalBodyForceOff=a.Skin.forceRenderingOff;
      a.Left=FindArm(a.Skin,true); a.Right=FindArm(a.Skin,false);
      // Finger bones are looked up as finger1.L … finger5.R for joint 0 and the same names with
      // ".001" for joint 1; missing ones stay null and are skipped when posing.
      for(int h=0;h<2;h++)for(int f=0;f<5;f++){string side=h==0?"L":"R";a.Finger[h,f,0]=FindBone(a.Skin,"finger"+(f+1)+"."+side);a.Finger[h,f,1]=FindBone(a.Skin,"finger"+(f+1)+"."+side+".001");}
      BuildHeadOnly(a);
      Log("3P REAL SUIT="+a.Skin.name+" verts="+a.Skin.sharedMesh.vertexCount+" leftChain="+(a.Left!=null&&a.Left.Valid)+" rightChain="+(a.Right!=null&&a.Right.Valid)+" localMirror="+(a.Player==GameNetworkManager.Instance.localPlayerController));
    }

    /// <summary>
    /// Builds a disabled copy of the suit that keeps only head triangles. It runs once per avatar,
    /// because HeadAttempted is set before any work. If the build fails, any object or mesh already
    /// created is destroyed.
    /// </summary>
    private static void BuildHeadOnly(Avatar a){
      if(a==null||a.Skin==null||a.HeadAttempted)return; a.HeadAttempted=true;
      GameObject o=null;Mesh m=null;
      try{ var bones=a.Skin.bones; if(bones==null||bones.Length==0||a.Skin.sharedMesh==null)return;
        int head=-1; string[] headNames={"head","headbone","head001","spine004","headpoint"};
        // Candidate names are tried in order, and the first one that matches any bone wins, so
        // "head" takes priority over "spine004".
        for(int c=0;c<headNames.Length&&head<0;c++)for(int j=0;j<bones.Length;j++)if(bones[j]!=null&&Norm(bones[j].name)==headNames[c]){head=j;break;}
        if(head<0){Log("3P head-only: head/spine.004 bone absent; keeping body safely hidden");return;}
        Log("3P helmet bone resolved: "+bones[head].name);
        a.HeadBone=bones[head];
        Mesh source=a.Skin.sharedMesh; var weights=source.boneWeights;
        if(weights==null||weights.Length!=source.vertexCount)return;
        bool[] isHead=new bool[bones.Length];
        // Marks the head bone and every bone below it in the hierarchy as head bones.
        for(int b=0;b<bones.Length;b++)isHead[b]=bones[b]!=null&&(bones[b]==a.HeadBone||bones[b].IsChildOf(a.HeadBone));
        bool[] keep=new bool[weights.Length];Vector3[] vertices=source.vertices;Vector3 lo=new Vector3(float.PositiveInfinity,float.PositiveInfinity,float.PositiveInfinity),hi=new Vector3(float.NegativeInfinity,float.NegativeInfinity,float.NegativeInfinity);
        for(int v=0;v<weights.Length;v++){
          var w=weights[v];float headInfluence=0f;
          if(w.boneIndex0<bones.Length&&isHead[w.boneIndex0])headInfluence+=w.weight0;
          if(w.boneIndex1<bones.Length&&isHead[w.boneIndex1])headInfluence+=w.weight1;
          if(w.boneIndex2<bones.Length&&isHead[w.boneIndex2])headInfluence+=w.weight2;
          // A vertex is kept when at least 0.16 of its skin weight is on head bones, e.g. 0.1 head
          // and 0.9 neck is dropped, while 0.2 head is kept. lo and hi collect the kept vertices'
          // bounds.
          if(w.boneIndex3<bones.Length&&isHead[w.boneIndex3])headInfluence+=w.weight3;keep[v]=headInfluence>=.16f; if(keep[v]){lo=Vector3.Min(lo,vertices[v]);hi=Vector3.Max(hi,vertices[v]);} }
        // lo stays infinite only when no vertex passed the threshold.
        if(float.IsInfinity(lo.y))return;
        Log("3P original helmet candidate vertices: "+Array.FindAll(keep,x=>x).Length);
        m=UnityEngine.Object.Instantiate(source); m.name="GJ_BOX_OriginalSuit_HeadTrianglesOnly";int kept=0;
        // A triangle survives only if all three of its vertices were kept, so there are no
        // half-attached faces at the neck.
        for(int s=0;s<m.subMeshCount;s++){var tri=source.GetTriangles(s);var triangles=new List<int>(tri.Length/10);for(int i=0;i+2<tri.Length;i+=3){int x1=tri[i],y1=tri[i+1],z1=tri[i+2];if(keep[x1]&&keep[y1]&&keep[z1]){triangles.Add(x1);triangles.Add(y1);triangles.Add(z1);kept++;}}m.SetTriangles(triangles,s,false);}    
        // At least one triangle is needed before a renderer is made.
        if(kept<3){UnityEngine.Object.Destroy(m);Log("3P head-only: model contains no identifiable helmet triangles");return;}
        // Copies the suit's parent, local transform and layer so the copy lines up with the
        // original skin.
        o=new GameObject("GJ_BOX_HeadOnly_OriginalSuit");o.transform.SetParent(a.Skin.transform.parent,false);o.transform.localPosition=a.Skin.transform.localPosition;o.transform.localRotation=a.Skin.transform.localRotation;o.transform.localScale=a.Skin.transform.localScale;o.layer=a.Skin.gameObject.layer;
        // Shares the suit's bones and materials, so it deforms with the body; shadows are off and
        // it starts disabled.
        var r=o.AddComponent<SkinnedMeshRenderer>();r.sharedMesh=m;r.sharedMaterials=a.Skin.sharedMaterials;r.bones=bones;r.rootBone=a.Skin.rootBone;r.localBounds=source.bounds;r.updateWhenOffscreen=true;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;r.enabled=false;
        a.HeadOnly=r;a.HeadOnlyMesh=m;Log("3P helmet cutout: "+kept+" original head triangles, body excluded");
      }catch(Exception e){if(o!=null)UnityEngine.Object.Destroy(o);if(m!=null)UnityEngine.Object.Destroy(m);a.HeadOnly=null;a.HeadOnlyMesh=null;Log("3P head-only renderer unavailable: "+e.Message);}
    }
    private static void CreateBox(Avatar a){
      a.Root=new GameObject("GJ_3P_RealCompanySupplyBox_"+a.Id); a.MeshTransform=new GameObject("Real3PBox_Mesh").transform; a.MeshTransform.SetParent(a.Root.transform,false); a.MeshTransform.localScale=GJCardboard.ThirdPersonBoxScale;
      a.MeshTransform.gameObject.AddComponent<MeshFilter>().sharedMesh=GJCardboard.ThirdPersonMesh; a.BoxRenderer=a.MeshTransform.gameObject.AddComponent<MeshRenderer>(); a.BoxRenderer.sharedMaterials=GJCardboard.ThirdPersonMaterials;
      // The box takes the player model's layer, so cameras cull it the same way they cull that
      // player's body.
      if(a.Player!=null&&a.Player.thisPlayerModel!=null){ a.Root.layer=a.Player.thisPlayerModel.gameObject.layer; a.MeshTransform.gameObject.layer=a.Root.layer; if(a.RealVisorRenderer!=null)a.RealVisorRenderer.gameObject.layer=a.Root.layer; }
    }


    /// <summary>
    /// Builds the visor mesh from the suit's current mesh, parented inside the box. A new source
    /// mesh discards the old visor and allows one new attempt.
    /// </summary>
    private static void EnsureRealVisor(Avatar a){
      if(a==null||a.MeshTransform==null||a.Skin==null)return;
      var source=a.Skin.sharedMesh;
      if(source!=a.VisorSourceMesh){
        if(a.RealVisorRenderer!=null)UnityEngine.Object.Destroy(a.RealVisorRenderer.gameObject);
        if(a.RealVisorMesh!=null)UnityEngine.Object.Destroy(a.RealVisorMesh);
        a.RealVisorRenderer=null;a.RealVisorMesh=null;a.VisorSourceMesh=source;a.VisorAttempted=false;a.CurrentVisorMaterials.Clear();
      }
      // VisorAttempted stops the build from being retried every frame after it fails.
      if(a.VisorAttempted||source==null)return;a.VisorAttempted=true;GameObject visorObject=null;
      try{
        string reason;a.RealVisorMesh=GJCardboardVisor.Build(source,GJCardboard.ThirdPersonBoxScale,out reason);
        if(a.RealVisorMesh==null){Log("3P visor 0.5.83 unavailable: "+reason);return;}
        visorObject=new GameObject("GJ_Original_LethalCompany_Visor_InsideHandle");
        visorObject.transform.SetParent(a.MeshTransform,false);visorObject.layer=a.MeshTransform.gameObject.layer;
        visorObject.AddComponent<MeshFilter>().sharedMesh=a.RealVisorMesh;
        a.RealVisorRenderer=visorObject.AddComponent<MeshRenderer>();
        a.RealVisorRenderer.shadowCastingMode=ShadowCastingMode.Off;a.RealVisorRenderer.receiveShadows=false;a.RealVisorRenderer.enabled=false;
        Log("3P visor 0.5.83: "+reason+"; rim recessed behind inner wall");
      }catch(Exception e){
        if(visorObject!=null)UnityEngine.Object.Destroy(visorObject);
        if(a.RealVisorMesh!=null)UnityEngine.Object.Destroy(a.RealVisorMesh);
        a.RealVisorRenderer=null;a.RealVisorMesh=null;Log("3P visor 0.5.83 extraction failed: "+e.Message);
      }
    }
    /// <summary>
    /// Shows the visor only once the box is nearly on (WearProgress at least 0.96) and the player
    /// is hidden; otherwise it is disabled.
    /// </summary>
    private static void UpdateRealVisor(Avatar a){
      if(a==null)return;
      // These conditions decide visibility alone; HandleRender may still force it off for the
      // owner's own camera.
      bool show=a.WearProgress>=.96f&&a.Hidden&&a.Skin!=null;
      if(!show){ if(a.RealVisorRenderer!=null)a.RealVisorRenderer.enabled=false;return; }
      EnsureRealVisor(a);if(a.RealVisorRenderer==null)return;
      a.Skin.GetSharedMaterials(a.VisorMaterials);
      // The material array is reassigned only when the suit's materials changed in count or
      // identity.
      bool changed=a.VisorMaterials.Count!=a.CurrentVisorMaterials.Count;
      for(int i=0;!changed&&i<a.VisorMaterials.Count;i++)changed=a.VisorMaterials[i]!=a.CurrentVisorMaterials[i];
      if(changed){a.RealVisorRenderer.sharedMaterials=a.VisorMaterials.ToArray();a.CurrentVisorMaterials.Clear();a.CurrentVisorMaterials.AddRange(a.VisorMaterials);}
      // The property block is copied every call, so per-renderer overrides on the suit appear on
      // the visor too.
      a.Skin.GetPropertyBlock(a.VisorProperties);a.RealVisorRenderer.SetPropertyBlock(a.VisorProperties);
      a.RealVisorRenderer.gameObject.layer=a.MeshTransform.gameObject.layer;a.RealVisorRenderer.enabled=true;
    }
    /// <summary>
    /// True only for the controller of this machine's player.
    /// </summary>
    private static bool IsOwnedLocal(PlayerControllerB p){ return GameNetworkManager.Instance!=null && p==GameNetworkManager.Instance.localPlayerController; }
    /// <summary>
    /// A new controller under a known id replaces the old avatar, and its objects and pose are
    /// cleaned up first.
    /// </summary>
    private static Avatar GetAvatar(PlayerControllerB p){ ulong id=p.actualClientId; Avatar a; if(!Avatars.TryGetValue(id,out a)||a.Player!=p){ if(a!=null)DestroyAvatar(a); a=new Avatar{Player=p,Id=id}; Avatars[id]=a; } return a; }
    /// <summary>
    /// Only the first rotation of a bone in a pose pass is kept, so restoring undoes the whole
    /// pass.
    /// </summary>
    private static void RememberRotation(Avatar a,Transform bone){ if(bone!=null&&!a.BeforePose.ContainsKey(bone))a.BeforePose[bone]=bone.localRotation; }
    /// <summary>
    /// Puts back the rotation from before the pose, but only for bones still within 0.05° of what
    /// was set. A bone the animator has moved since keeps the animator's value.
    /// </summary>
    private static void RestorePose(Avatar a){ if(a==null)return; foreach(var kv in a.BeforePose){ Quaternion after; if(kv.Key!=null&&a.AfterPose.TryGetValue(kv.Key,out after)&&Quaternion.Angle(kv.Key.localRotation,after)<.05f)kv.Key.localRotation=kv.Value; } a.BeforePose.Clear();a.AfterPose.Clear();a.LastPoseFrame=-1; }
    /// <summary>
    /// Undoes everything the avatar changed: pose, suit and source renderer visibility, and the
    /// created visor, helmet and box objects.
    /// </summary>
    private static void DestroyAvatar(Avatar a){ if(a==null)return; RestorePose(a); if(a.Skin!=null)a.Skin.forceRenderingOff=a.OriginalBodyForceOff;
      if(a.HeadOnly!=null)UnityEngine.Object.Destroy(a.HeadOnly.gameObject);
      if(a.HeadOnlyMesh!=null)UnityEngine.Object.Destroy(a.HeadOnlyMesh);
      if(a.SourceRenderer!=null)a.SourceRenderer.forceRenderingOff=false;
      if(a.RealVisorRenderer!=null)UnityEngine.Object.Destroy(a.RealVisorRenderer.gameObject);
      if(a.RealVisorMesh!=null)UnityEngine.Object.Destroy(a.RealVisorMesh);
      if(a.Root!=null)UnityEngine.Object.Destroy(a.Root); }
    /// <summary>
    /// Full teardown when the session or round is gone, including render callbacks and guides.
    /// </summary>
    private static void ClearAll(){InspectedCameras.Clear();foreach(var a in Avatars.Values)DestroyAvatar(a);Avatars.Clear();ClearGuides();RemoveCallbacks();}
    /// <summary>
    /// Hooks both the scriptable render pipeline events and the built-in camera events; the
    /// built-in pair only acts when no pipeline asset is active.
    /// </summary>
    internal static void EnsureCallbacks(){
      if(callbacksRegistered)return;
      RenderPipelineManager.beginCameraRendering+=OnBeginRender;
      RenderPipelineManager.endCameraRendering+=OnEndRender;
      Camera.onPreCull+=OnCameraPreCull;
      Camera.onPostRender+=OnCameraPostRender;
      callbacksRegistered=true;
    }
    private static void RemoveCallbacks(){
      if(!callbacksRegistered)return;
      RenderPipelineManager.beginCameraRendering-=OnBeginRender;
      RenderPipelineManager.endCameraRendering-=OnEndRender;
      Camera.onPreCull-=OnCameraPreCull;
      Camera.onPostRender-=OnCameraPostRender;
      RenderStack.Clear();
      callbacksRegistered=false;
    }
    private static void OnBeginRender(ScriptableRenderContext context,Camera cam){BeginCamera(cam);}
    private static void OnEndRender(ScriptableRenderContext context,Camera cam){EndCamera(cam);}
    /// <summary>
    /// Built-in pipeline only, so a camera is never handled twice.
    /// </summary>
    private static void OnCameraPreCull(Camera cam){if(GraphicsSettings.currentRenderPipeline==null)BeginCamera(cam);}
    private static void OnCameraPostRender(Camera cam){if(GraphicsSettings.currentRenderPipeline==null)EndCamera(cam);}
    /// <summary>
    /// The stack is emptied on the first camera of each frame, so an unmatched begin from an
    /// earlier frame cannot linger.
    /// </summary>
    private static void BeginCamera(Camera cam){
      if(renderStackFrame!=Time.frameCount){RenderStack.Clear();renderStackFrame=Time.frameCount;}
      RenderStack.Push(cam);HandleRender(cam);
    }
    /// <summary>
    /// Pops only when the finishing camera is on top, then reapplies visibility for the enclosing
    /// camera, or for no camera when the stack is empty.
    /// </summary>
    private static void EndCamera(Camera cam){
      if(RenderStack.Count==0||RenderStack.Peek()!=cam)return;
      RenderStack.Pop();HandleRender(RenderStack.Count>0?RenderStack.Peek():null);
    }
    /// <summary>
    /// Sets per-camera visibility for all active avatars. The owner's own gameplay camera, or no
    /// camera, counts as the owner's view.
    /// </summary>
    private static void HandleRender(Camera camera){GJCardboardNativeArms.SetRenderCamera(camera);
      // own is true only for the local player's avatar in the owner's view.
      foreach(var a in Avatars.Values){ if(!a.Active||a.Player==null)continue; bool own=IsOwnedLocal(a.Player)&&(camera==null||a.Player.gameplayCamera==camera);
        if(a.BoxRenderer!=null)a.BoxRenderer.forceRenderingOff=own; if(a.SourceRenderer!=null)a.SourceRenderer.forceRenderingOff=!own;
        // From 0.66 wear progress the suit body is hidden in every camera.
        bool skinnedHidden=a.WearProgress>=.66f;
        if(a.Skin!=null)a.Skin.forceRenderingOff=skinnedHidden||a.OriginalBodyForceOff;
        // Helmet-only mesh is intentionally kept disabled.
        if(a.HeadOnly!=null){a.HeadOnly.enabled=false;a.HeadOnly.forceRenderingOff=true;}
        if(a.RealVisorRenderer!=null)a.RealVisorRenderer.forceRenderingOff=own;
        // Whether this camera draws the visible suit body: it must be enabled and its layer in the
        // culling mask.
        bool renderedOnframe=camera!=null&&!skinnedHidden&&a.Skin!=null&&a.Skin.enabled&&(camera.cullingMask&(1<<a.Skin.gameObject.layer))!=0;
        // Notes the frame when some other camera saw the suit; for the local player each camera,
        // layer and mask combination is logged once.
        if(!own&&renderedOnframe){ if(IsOwnedLocal(a.Player)){ string key=camera.name+"|"+a.Skin.gameObject.layer+"|"+camera.cullingMask; if(InspectedCameras.Add(key))Log("3P VISIBLE CAMERA: "+camera.name+" bodyRenderer="+a.Skin.name+" layer="+a.Skin.gameObject.layer+" mask="+camera.cullingMask+" enabled="+a.Skin.enabled+" shadows="+a.Skin.shadowCastingMode+" boxVisible="+(a.BoxRenderer!=null&&(camera.cullingMask&(1<<a.BoxRenderer.gameObject.layer))!=0)); } a.LastVisibleCameraFrame=Time.frameCount; } } }
    /// <summary>
    /// Non-finite vectors become zero and others are capped to limit metres, e.g. (0, 0.6, 0) with
    /// limit 0.4 becomes (0, 0.4, 0).
    /// </summary>
    private static Vector3 SafePoseOffset(Vector3 v,float limit){ if(float.IsNaN(v.x)||float.IsNaN(v.y)||float.IsNaN(v.z)||float.IsInfinity(v.x)||float.IsInfinity(v.y)||float.IsInfinity(v.z))return Vector3.zero; return Vector3.ClampMagnitude(v,limit); }
    /// <summary>
    /// Box angles from profiles are wrapped into -180..180 before use.
    /// </summary>
    private static Vector3 AppliedBoxEuler(Vector3 value) { return WrapAngle(value); }
    /// <summary>
    /// Hand target: the rim point plus the user offset, measured from the shoulder and cut to 97%
    /// of arm reach so the IK never fully straightens.
    /// </summary>
    private static Vector3 SafeGrip(Avatar avatar,Bones chain,Vector3 rim,Vector3 userOffset,int side){
      if(avatar.Player==null||chain==null||!chain.Valid)return rim;
      Transform body=avatar.Player.transform;Vector3 shoulder=chain.Upper.position;
      float armLength=Vector3.Distance(chain.Upper.position,chain.Lower.position),forearmLength=Vector3.Distance(chain.Lower.position,chain.Hand.position);
      // Bone lengths below 3.5 cm or above 1.2 m mean a broken rig, so the hand target stays at
      // the shoulder.
      if(armLength<.035f||forearmLength<.035f||armLength>1.2f||forearmLength>1.2f)return shoulder;
      // Add a relative offset only.  Huge terminal bone coordinates must never become target coordinates.
      Vector3 toHand=rim+body.TransformDirection(SafePoseOffset(userOffset,.42f))-shoulder;
      // A target within 2 cm of the shoulder is replaced by a point 0.2 m forward and 0.16 m to
      // that side.
      if(toHand.sqrMagnitude<.0004f)toHand=body.forward*.2f+body.right*(side*.16f);
      // Reach example: upper arm 0.30 m and forearm 0.28 m give 0.58 × 0.97 = 0.5626 m at most.
      return shoulder+Vector3.ClampMagnitude(toHand,(armLength+forearmLength)*.97f);
    }
    /// <summary>
    /// Places the box root between its carry pose and its hidden pose by wear progress. It then
    /// computes the hand targets and elbow offsets that ApplyBodyPose uses later in the same tick.
    /// </summary>
    private static void PlaceBox(Avatar a, Profile p) {
      if (a.Player == null || a.Root == null) return;
      // Smoothstep of the wear progress, e.g. 0.25 becomes 0.15625 and 0.5 stays 0.5.
      float progress = a.WearProgress, eased = progress * progress * (3f - 2f * progress);
      Quaternion groundRotation = Quaternion.Euler(0, a.Player.transform.eulerAngles.y, 0);
      float stance = GJCardboardGrip.CrouchBlend(a.Player);
      // Blends a standing slot toward its crouching slot by the crouch blend, where 0 is standing
      // and 1 is crouched.
      Vector3 Interpolate(int index) { return Vector3.Lerp(p.Offset[index], p.CrouchOffset[index], stance); }
      Quaternion standingCarry = GJCardboardGrip.CarryRotation(a.Player);
      // The box offset is turned by the player's yaw only and capped to 0.4 m.
      Vector3 carryGround = GJCardboardGrip.ThirdPersonCarry(a.Player) + groundRotation * SafePoseOffset(Interpolate(2), .4f);
      Quaternion carryRotation = standingCarry * Quaternion.Euler(AppliedBoxEuler(p.BoxEuler));
      Vector3 hideGround=a.Player.transform.position+Vector3.up*0.06f+groundRotation*SafePoseOffset(p.HiddenOffset[2],.4f);
      // When a helmet cut and head bone exist, the hidden box is placed relative to the head
      // instead of the feet.
      if(a.HeadOnly!=null&&a.HeadBone!=null){
        Vector3 helmet=Vector3.Scale(new Vector3(.8f,.96f,0f),GJCardboard.ThirdPersonBoxScale);
        Quaternion standingHelmet=standingCarry*Quaternion.Euler(AppliedBoxEuler(p.HiddenBoxEuler));
        hideGround=a.HeadBone.position+groundRotation*new Vector3(0f,.025f,.16f)-standingHelmet*helmet+groundRotation*SafePoseOffset(p.HiddenOffset[2],.4f);
      }
      Quaternion hideRotation=standingCarry*Quaternion.Euler(AppliedBoxEuler(p.HiddenBoxEuler));
      // Position is lerped and rotation slerped with the same eased value, so both reach the
      // hidden pose together.
      a.Root.transform.position=Vector3.Lerp(carryGround,hideGround,eased); a.Root.transform.rotation=Quaternion.Slerp(carryRotation,hideRotation,eased);
      a.Root.transform.localScale =Vector3.one; a.MeshTransform.localPosition=Vector3.zero; a.MeshTransform.localRotation=Quaternion.identity; a.MeshTransform.localScale=GJCardboard.ThirdPersonBoxScale;
      // Grip points are taken after the box transform is set, so they follow this frame's box.
      Vector3 carriedLeft = GJCardboardGrip.LeftHand(a.MeshTransform), carriedRight = GJCardboardGrip.RightHand(a.MeshTransform);
      Vector3 hiddenLeft = a.Player.transform.TransformPoint(new Vector3(-.18f, .96f, .04f)), hiddenRight = a.Player.transform.TransformPoint(new Vector3(.18f, .96f, .04f));
      // Tuck drives the hands and elbows from carry to hidden, while eased drives the box.
      float tuck = GJCardboardGrip.Tuck(progress);
      Vector3 safeLeftUser=Vector3.Lerp(Interpolate(0),p.HiddenOffset[0],tuck),safeRightUser=Vector3.Lerp(Interpolate(1),p.HiddenOffset[1],tuck);
      a.GripLeft = SafeGrip(a,a.Left, Vector3.Lerp(carriedLeft, hiddenLeft, tuck),safeLeftUser, -1);
      a.GripRight = SafeGrip(a,a.Right, Vector3.Lerp(carriedRight, hiddenRight, tuck),safeRightUser, 1);
      // Elbow offsets are capped to 0.25 m.
      a.ElbowOffsetLeft = SafePoseOffset(Vector3.Lerp(Interpolate(3),p.HiddenOffset[3], tuck),.25f);
      a.ElbowOffsetRight = SafePoseOffset(Vector3.Lerp(Interpolate(4),p.HiddenOffset[4], tuck),.25f);
    }

    /// <summary>
    /// Two-bone IK: rotates the upper arm toward a computed elbow, then the forearm toward the hand
    /// target. The elbow's side is chosen by a body-relative pole hint.
    /// </summary>
    private static void SolveArm(Avatar a, Bones b, Vector3 handTarget, Vector3 elbowOffset, int side) {
      if (b == null || !b.Valid) return;
      Transform up = b.Upper, lo = b.Lower, ha = b.Hand;
      Vector3 shoulder = up.position, toHand = handTarget - shoulder;
      float distance = toHand.magnitude, l1 = Vector3.Distance(up.position, lo.position), l2 = Vector3.Distance(lo.position, ha.position);
      if (distance < .02f || l1 < .025f || l2 < .025f) return;
      Vector3 along = toHand / distance;
      // Law of cosines. x is the elbow's distance along the shoulder-to-hand line and y is its
      // distance off that line. With l1 = l2 = 0.3 and distance 0.4, x = (0.09 + 0.16 - 0.09) /
      // 0.8 = 0.2 and y = sqrt(0.09 - 0.04) ≈ 0.224. The distance is clamped 12 mm short of fully
      // straight and fully folded.
      float clamped = Mathf.Clamp(distance, Mathf.Abs(l1 - l2) + .012f, l1 + l2 - .012f), x = Mathf.Clamp((l1 * l1 + clamped * clamped - l2 * l2) / (2f * clamped), -l1, l1);
      float y = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - x * x));
      Transform body=a.Player.transform;float tuck=GJCardboardGrip.Tuck(a.WearProgress);
      // Carry-pose elbow hint: out to the side and down, shifted by the user's elbow offset along
      // the body axes; side is -1 for left and 1 for right.
      Vector3 carriedElbow=body.right*side*.78f-body.up*.52f-body.forward*.1f+body.right*elbowOffset.x+body.up*elbowOffset.y+body.forward*elbowOffset.z;
      Vector3 hiddenElbow=body.right*(side*.25f)-body.up*.65f+body.forward*.15f;
      // The hint is flattened onto the plane perpendicular to the arm line, so it only picks a
      // direction around that line.
      Vector3 pole=Vector3.ProjectOnPlane(Vector3.Lerp(carriedElbow,hiddenElbow,tuck),along);
      if(pole.sqrMagnitude<.001f)pole=Vector3.ProjectOnPlane(body.forward,along);
      // With no usable pole the arm keeps its pose. The computed elbow is also stored for the
      // guide spheres.
      if(pole.sqrMagnitude<.001f)return;pole.Normalize();Vector3 elbow=shoulder+along*x+pole*y;if(side<0)a.ElbowLeft=elbow;else a.ElbowRight=elbow;
      RememberRotation(a,up);RememberRotation(a,lo);
      // The upper arm is turned by the smallest rotation that aims its current direction at the
      // elbow.
      Vector3 upCurrent=lo.position-up.position;if(upCurrent.sqrMagnitude<.0001f)return;up.rotation=Quaternion.FromToRotation(upCurrent,elbow-up.position)*up.rotation;
      // The forearm then aims at the clamped hand point on the shoulder line, not at the raw
      // target.
      Vector3 loCurrent=ha.position-lo.position;if(loCurrent.sqrMagnitude>.0001f)lo.rotation=Quaternion.FromToRotation(loCurrent,shoulder+along*clamped-lo.position)*lo.rotation;
    }

    /// <summary>
    /// Bends each found finger joint around axes built from the finger direction and the hand's
    /// right vector: curl about their cross product, spread about the hand's right, twist about the
    /// finger. The result is applied on top of the rotation already there.
    /// </summary>
    private static void PoseFingers(Avatar a,Profile p){ for(int h=0;h<2;h++)for(int f=0;f<5;f++)for(int j=0;j<2;j++){ var t=a.Finger[h,f,j]; if(t==null)continue; var child=j==0?a.Finger[h,f,1]:null; var hand=h==0?a.Left?.Hand:a.Right?.Hand; Vector3 axis=child!=null?child.position-t.position:hand!=null?hand.forward:t.forward; if(axis.sqrMagnitude<.0001f)axis=t.forward; axis.Normalize(); Vector3 side=hand!=null?hand.right:Vector3.right, curl=Vector3.Cross(axis,side); if(curl.sqrMagnitude<.0001f)curl=hand!=null?hand.up:Vector3.up; RememberRotation(a,t); Vector3 v=p.Fingers[h,f,j]; t.rotation=Quaternion.AngleAxis(v.x,curl)*Quaternion.AngleAxis(v.y,side)*Quaternion.AngleAxis(v.z,axis)*t.rotation; } }
    /// <summary>
    /// Poses one avatar for the frame: arm IK, wrist angles, fingers, then the optional carry lock.
    /// </summary>
    private static void ApplyBodyPose(Avatar a,Profile p){
      if(a.Skin==null||a.Left==null||a.Right==null||!a.Left.Valid||!a.Right.Valid)return;
      // Restoring before solving keeps the wrist and finger rotations, which multiply onto the
      // current pose, from adding up over frames.
      if(a.LastPoseFrame==Time.frameCount)return; RestorePose(a); a.LastPoseFrame=Time.frameCount;
      SolveArm(a,a.Left,a.GripLeft,a.ElbowOffsetLeft,-1); SolveArm(a,a.Right,a.GripRight,a.ElbowOffsetRight,1);
      float wear=Mathf.Clamp01(a.WearProgress);
      for(int h=0;h<2;h++)
      {
        var hand=h==0?a.Left.Hand:a.Right.Hand;
        if(hand==null)continue;
        RememberRotation(a,hand);
        // Wrist angle blends from the carry value to the hidden value by wear, e.g. 0.5 wear gives
        // the midpoint.
        Vector3 wrist=WrapAngle(Vector3.Lerp(p.Wrist[h],p.HiddenWrist[h],wear));
        hand.localRotation=hand.localRotation*Quaternion.Euler(wrist);
      }
      PoseFingers(a,p);
      // The lock only applies while the box is fully down, at 2.5% wear or less.
      bool carrying=a.WearProgress<=.025f,crouch=a.Player.isCrouching;
      Transform[] carryBones={a.Left.Upper,a.Left.Lower,a.Left.Hand,a.Right.Upper,a.Right.Lower,a.Right.Hand};
      float stance=GJCardboardGrip.CrouchBlend(a.Player);
      bool settled=crouch?stance>=.995f:stance<=.005f;
      // Any unsettled frame, raised box, crouch change or open editor drops the lock and restarts the count.
      if(!carrying||!settled||editorActive||(a.CarryLockReady&&a.CarryCrouch!=crouch)){a.CarryLockReady=false;a.CarryWarmup=0;}
      // After five settled carrying frames in a row, the six arm bone rotations are captured. From
      // then on they replace the solver's result until a reset condition clears the lock.
      if(carrying&&settled){
        if(a.CarryLockReady){for(int i=0;i<carryBones.Length;i++)if(carryBones[i]!=null)carryBones[i].localRotation=a.CarryLock[i];}
        else if(++a.CarryWarmup>=5){for(int i=0;i<carryBones.Length;i++)a.CarryLock[i]=carryBones[i]!=null?carryBones[i].localRotation:Quaternion.identity;a.CarryCrouch=crouch;a.CarryLockReady=true;}
      }
      // Records the final rotations so RestorePose can tell bones this code still owns.
      foreach(var kv in a.BeforePose)if(kv.Key!=null)a.AfterPose[kv.Key]=kv.Key.localRotation;
      if(!a.PoseLogged&&IsOwnedLocal(a.Player)){a.PoseLogged=true;Log("3P REAL BODY POSE APPLIED: renderer="+a.Skin.name+" layer="+a.Skin.gameObject.layer+" leftArm="+a.Left.Upper.name+" rightArm="+a.Right.Upper.name+" leftGrip="+a.GripLeft.ToString("F2")+" rightGrip="+a.GripRight.ToString("F2")+" leftElbow="+a.ElbowLeft.ToString("F2")+" rightElbow="+a.ElbowRight.ToString("F2"));}
    }

    /// <summary>
    /// While the editor is open, shows marker spheres at the local avatar's grips, box root and
    /// solved elbows; otherwise they are removed.
    /// </summary>
    private static void UpdateGuides(){ Avatar a=null; var p=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(p!=null)Avatars.TryGetValue(p.actualClientId,out a); if(!editorActive||a==null||!a.Active||a.Root==null){ClearGuides();return;} Vector3[] pos={a.GripLeft,a.GripRight,a.Root.transform.position,a.ElbowLeft,a.ElbowRight};
      // Spheres are created once and reused; their colliders are destroyed so they cannot block
      // the player.
      for(int i=0;i<5;i++){ if(Guides[i]==null){var s=GameObject.CreatePrimitive(PrimitiveType.Sphere);s.name="GJ_3P_F6_GUIDE_"+i;var col=s.GetComponent<Collider>();if(col!=null)UnityEngine.Object.Destroy(col);
          // Tries an HDRP unlit shader first, then built-in fallbacks, and sets whichever colour
          // property exists.
          var r=s.GetComponent<Renderer>();var sh=Shader.Find("HDRP/Unlit")??Shader.Find("Unlit/Color")??Shader.Find("Standard");if(sh!=null){GuideMaterials[i]=new Material(sh);if(GuideMaterials[i].HasProperty("_BaseColor"))GuideMaterials[i].SetColor("_BaseColor",GuideColors[i]);if(GuideMaterials[i].HasProperty("_Color"))GuideMaterials[i].SetColor("_Color",GuideColors[i]);r.sharedMaterial=GuideMaterials[i];}Guides[i]=s;}
        // The box marker is drawn slightly larger than the hand and elbow markers.
        Guides[i].transform.position=pos[i];Guides[i].transform.localScale=Vector3.one*(i==2?.085f:.065f); } }
    private static void ClearGuides(){for(int i=0;i<Guides.Length;i++){if(Guides[i]!=null)UnityEngine.Object.Destroy(Guides[i]);Guides[i]=null;if(GuideMaterials[i]!=null)UnityEngine.Object.Destroy(GuideMaterials[i]);GuideMaterials[i]=null;}}

    /// <summary>
    /// Per-frame entry point. Without a listening network or a round, every avatar is torn down.
    /// </summary>
    internal static void Tick(){ Load();SyncNetwork();var nm=NetworkManager.Singleton;if(nm==null||!nm.IsListening){ClearAll();return;} var sor=StartOfRound.Instance;if(sor==null||sor.allPlayerScripts==null){ClearAll();return;}
      // Dead and uncontrolled players are skipped.
      var active=new HashSet<ulong>(); foreach(var p in sor.allPlayerScripts){ if(p==null||!p.isPlayerControlled||p.isPlayerDead)continue; ulong id=p.actualClientId; bool dedicatedSelected=GJCardboard.IsThirdPersonDedicatedSelected(p); var held=p.currentlyHeldObjectServer;
        // A player is mirrored when the dedicated third-person mode is selected, or when they hold
        // an unpocketed cardboard box in their own hands.
        bool carried=!dedicatedSelected&&GJCardboard.IsCardboard(held)&&held.isHeld&&!held.isPocketed&&held.playerHeldBy==p;
        // Order matters: wear state, then the box, profile and bound skin, then PlaceBox, which
        // computes the grips ApplyBodyPose reads.
        if(!dedicatedSelected&&!carried)continue; active.Add(id); var a=GetAvatar(p); a.Active=true;a.Hidden=GJCardboard.IsThirdPersonHidden(p);a.WearProgress=GJCardboard.GetThirdPersonWearProgress(id); if(a.Root==null)CreateBox(a); var profile=GetProfile(id); BindAvatar(a);PlaceBox(a,profile);
        if(a.Skin!=null)a.Skin.forceRenderingOff=a.WearProgress>=.66f||a.OriginalBodyForceOff;
        if(a.HeadOnly!=null)a.HeadOnly.enabled=false;
        // An exception while posing is logged once per avatar and does not stop the other players.
        try{ if(a.WearProgress>=.66f)RestorePose(a);else ApplyBodyPose(a,profile); }catch(Exception e){ if(!a.MissingRigLogged){a.MissingRigLogged=true;Log("3P late-update arm-pose ERROR: "+e);} }
        UpdateRealVisor(a);
        // Source renderer for the owner's view: the dedicated box renderer, or the held item's
        // visual child. When it changes, the old one is made visible again under the shown
        // condition.
        var src=dedicatedSelected?GJCardboard.GetThirdPersonSourceBoxRenderer(id):held!=null?held.transform.Find("Cardboard_Visual")?.GetComponent<Renderer>():null; if(a.SourceRenderer!=src){ if(a.SourceRenderer!=null && (!dedicatedSelected||!GJCardboard.IsCardboard(held)))a.SourceRenderer.forceRenderingOff=false; a.SourceRenderer=src; } }
      // Players no longer mirrored lose their avatar, pose and created objects.
      foreach(var kv in Avatars.ToArray()) if(!active.Contains(kv.Key)){ DestroyAvatar(kv.Value);Avatars.Remove(kv.Key); }
      // Callbacks stay registered while any avatar exists. With no camera rendering, the no-camera
      // visibility is applied right away.
      if(Avatars.Count>0){EnsureCallbacks();if(RenderStack.Count==0)HandleRender(null);}else if(!GJCardboardNativeArms.HasViewPose)RemoveCallbacks(); if(editorActive)UpdateGuides();else ClearGuides(); }
}
}
