/*
 * Runtime editor for the local rider's riding pose. It holds live Euler angles for a fixed list of
 * bones in two sets, third-person body and first-person arms, backed by BepInEx config entries,
 * along with a grip-IK toggle and a deck foot clearance. Initialize must run first, because it
 * binds the entries and fills the live dictionaries that GetAngle, Save and Revert read. Tick
 * handles the function keys each frame. While the editor is open, a ScooterPoseViewLock component
 * calls EnforceViewLate late in the frame to hold the player's yaw, camera and cursor as they were
 * at open. Draw renders an IMGUI window that edits the live values in place, and only Save writes
 * them to the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelriTra
{
    /// <summary>
    /// Live, per-bone pose editor for the riding pose. F6 freezes the local
    /// player, F7 cycles a bone, F9 resets the selected bone and F8 writes
    /// the current values to the config file.
    /// </summary>
    internal static class ScooterPoseEditor
    {
        /// <summary>
        /// This order sets the F7 cycling order and the three-per-row button grid; every name must
        /// also be a key in ScooterPose.DefaultStance, which Initialize, ResetSelected and Revert
        /// index without a check.
        /// </summary>
        private static readonly string[] Bones = new string[] {
            "spine", "spine.001", "spine.002", "spine.003", "spine.004",
            "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L",
            "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R",
            "thigh.L", "shin.L", "foot.L", "thigh.R", "shin.R", "foot.R" };
        /// <summary>
        /// Live values are what GetAngle returns and what the window edits; the Saved entries hold
        /// the config values until Save copies the live values into them. All four dictionaries use
        /// case-insensitive keys.
        /// </summary>
        private static readonly Dictionary<string, Vector3> LiveBody = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Vector3> LiveArms = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigEntry<string>> SavedBody = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ConfigEntry<string>> SavedArms = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display labels used by BoneLabel when the Korean flag is on; any bone missing here shows
        /// its raw name.
        /// </summary>
        private static readonly Dictionary<string, string> KoreanBoneNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"spine", "몸통 1 (허리)"},
            {"spine.001", "몸통 2"},
            {"spine.002", "몸통 3"},
            {"spine.003", "몸통 4"},
            {"spine.004", "몸통 5 (상부)"},
            {"shoulder.L", "왼쪽 어깨"},
            {"arm.L_upper", "왼쪽 위팔"},
            {"arm.L_lower", "왼쪽 팔뚝"},
            {"hand.L", "왼손"},
            {"shoulder.R", "오른쪽 어깨"},
            {"arm.R_upper", "오른쪽 위팔"},
            {"arm.R_lower", "오른쪽 팔뚝"},
            {"hand.R", "오른손"},
            {"thigh.L", "왼쪽 허벅지"},
            {"shin.L", "왼쪽 종아리"},
            {"foot.L", "왼발"},
            {"thigh.R", "오른쪽 허벅지"},
            {"shin.R", "오른쪽 종아리"},
            {"foot.R", "오른발"}
        };
        private static string BoneLabel(string bone, bool korean)
        {
            if (!korean) return bone;
            string label;
            return KoreanBoneNames.TryGetValue(bone, out label) ? label : bone;
        }
        private static ConfigEntry<bool> SavedIK;
        private static ConfigEntry<float> SavedFootClearance;
        private static ConfigFile File;
        /// <summary>
        /// Dirty is set by any edit, cleared by Save, Revert and Initialize, and adds an asterisk
        /// to the window title.
        /// </summary>
        private static bool Open, FirstPerson, Dirty;
        /// <summary>
        /// Index into Bones; it stays in range because F7 wraps with modulo and the grid buttons
        /// assign only existing indices.
        /// </summary>
        private static int Selected;
        private static Vector2 Scroll;
        private static Rect Window = new Rect(30, 68, 472, 496);
        /// <summary>
        /// Cursor state captured when the editor opens and restored by Close.
        /// </summary>
        private static CursorLockMode _previousLock;
        private static bool _previousCursorVisible;
        private static PlayerControllerB _frozenPlayer;
        private static Transform _frozenCamera;
        /// <summary>
        /// Camera pose relative to the player transform at open time, reapplied in each late frame
        /// so the view follows the restored yaw.
        /// </summary>
        private static Vector3 _cameraOffsetFromPlayer;
        private static Quaternion _cameraRotationFromPlayer;
        private static Quaternion _playerYawAtOpen;
        /// <summary>
        /// disableLookInput is looked up as both a field and a property; SetLookDisabled uses the
        /// field when it is a bool and falls back to the property only otherwise.
        /// </summary>
        private static readonly FieldInfo DisableLookField = typeof(PlayerControllerB).GetField("disableLookInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly PropertyInfo DisableLookProperty = typeof(PlayerControllerB).GetProperty("disableLookInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static ScooterPoseViewLock _viewLock;
        /// <summary>
        /// The previous look flag is restored on Close only when _lookOverrideActive shows it was
        /// actually read.
        /// </summary>
        private static bool _previousLookDisabled;
        private static bool _lookOverrideActive;

        // Deck contact clearance, in unscaled scooter-local meters.
        private static float _footClearance = 0.15f;
        private static bool _liveIK = true;

        /// <summary>
        /// Clearance stays within 0 to 0.35 because both load paths clamp to that range and the
        /// slider spans it.
        /// </summary>
        internal static float FootClearance { get { return _footClearance; } }
        internal static bool AutoGripIK { get { return _liveIK; } }
        internal static bool IsEditing { get { return Open; } }

        /// <summary>
        /// Errors from the reflective write are logged rather than rethrown, so a mismatched member
        /// type does not abort the caller's frame.
        /// </summary>
        private static void SetLookDisabled(PlayerControllerB player, bool disabled)
        {
            if (player == null) return;
            try
            {
                if (DisableLookField != null && DisableLookField.FieldType == typeof(bool)) DisableLookField.SetValue(player, disabled);
                else if (DisableLookProperty != null && DisableLookProperty.CanWrite && DisableLookProperty.PropertyType == typeof(bool)) DisableLookProperty.SetValue(player, disabled, null);
            }
            catch (Exception ex) { ScooterPlugin.DebugLog("[ELNEVEX SCOOTER POSE] Look input flag: " + ex.Message); }
        }

        /// <summary>
        /// Runs once when the editor opens. It keeps only the yaw of the player rotation, stores
        /// the camera pose in player space, reads the current look flag before forcing it on, and
        /// adds the view lock component if none exists.
        /// </summary>
        private static void CaptureCamera(PlayerControllerB player)
        {
            _frozenPlayer = player;
            _frozenCamera = player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
            _playerYawAtOpen = player != null ? Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f) : Quaternion.identity;
            if (_frozenCamera != null && player != null)
            {
                // For example, a camera 1.6 m above the player's origin is stored as (0, 1.6, 0)
                // regardless of facing, so TransformPoint later puts it back above the player.
                _cameraOffsetFromPlayer = player.transform.InverseTransformPoint(_frozenCamera.position);
                _cameraRotationFromPlayer = Quaternion.Inverse(player.transform.rotation) * _frozenCamera.rotation;
            }
            _lookOverrideActive = false;
            try
            {
                if (player != null && DisableLookField != null && DisableLookField.FieldType == typeof(bool)) { _previousLookDisabled = (bool)DisableLookField.GetValue(player); _lookOverrideActive = true; }
                else if (player != null && DisableLookProperty != null && DisableLookProperty.CanRead && DisableLookProperty.CanWrite && DisableLookProperty.PropertyType == typeof(bool)) { _previousLookDisabled = (bool)DisableLookProperty.GetValue(player, null); _lookOverrideActive = true; }
            }
            catch { _lookOverrideActive = false; }
            SetLookDisabled(player, true);
            if (player != null && _viewLock == null) _viewLock = player.gameObject.AddComponent<ScooterPoseViewLock>();
        }

        /// <summary>
        /// Does nothing unless the editor is open and the frozen player is still the living local
        /// rider. Otherwise it zeroes movement, resets rotation to the yaw captured at open,
        /// reapplies the camera pose on top of that rotation, and unlocks the cursor. Because it
        /// runs from a late-order LateUpdate, it overrides changes made earlier in the frame.
        /// </summary>
        internal static void EnforceViewLate()
        {
            if (!Open || _frozenPlayer == null || ScooterPlugin.LocalRider != _frozenPlayer || _frozenPlayer.isPlayerDead) return;
            _frozenPlayer.disableMoveInput = true;
            _frozenPlayer.moveInputVector = Vector2.zero;
            _frozenPlayer.isSprinting = false;
            // Restore yaw after other Update loops.
            _frozenPlayer.transform.rotation = _playerYawAtOpen;
            SetLookDisabled(_frozenPlayer, true);
            if (_frozenCamera != null)
            {
                _frozenCamera.position = _frozenPlayer.transform.TransformPoint(_cameraOffsetFromPlayer);
                _frozenCamera.rotation = _frozenPlayer.transform.rotation * _cameraRotationFromPlayer;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Rebinds everything from scratch, so calling it again discards unsaved live edits. Both
        /// pose sections default to the same DefaultStance angles, and an unparsable stored string
        /// falls back to that default.
        /// </summary>
        internal static void Initialize(ConfigFile file)
        {
            File = file; LiveBody.Clear(); LiveArms.Clear(); SavedBody.Clear(); SavedArms.Clear();
            foreach (string bone in Bones)
            {
                Vector3 fallback = ScooterPose.DefaultStance[bone];
                ConfigEntry<string> third = file.Bind("Pose.ThirdPerson", bone, Format(fallback), "Third-person bone Euler X,Y,Z (degrees). F6 editor, F8 saves.");
                ConfigEntry<string> first = file.Bind("Pose.FirstPerson", bone, Format(fallback), "First-person arm bone Euler X,Y,Z (degrees). F6 editor, F8 saves.");
                SavedBody[bone] = third; SavedArms[bone] = first;
                LiveBody[bone] = Parse(third.Value, fallback); LiveArms[bone] = Parse(first.Value, fallback);
            }
            SavedIK = file.Bind("Pose", "AutomaticHandleGripIK", true, "Automatically guide THIRD-PERSON hands to grips while riding. Independent from the always-on first-person grip lock.");
            _liveIK = SavedIK.Value;
            SavedFootClearance = file.Bind("Pose", "DeckFootClearance", 0.15f, "Foot clearance above the scooter deck, in unscaled scooter-local meters. Adjust from F6 if boots intersect the deck; F8 saves.");
            // Uses the same 0 to 0.35 range as the slider; for example, a hand-edited 0.5 becomes
            // 0.35.
            _footClearance = Mathf.Clamp(SavedFootClearance.Value, 0f, 0.35f);
            Dirty = false;
        }

        /// <summary>
        /// Uses invariant culture with at most two decimals, for example (12.5, -5, 0) becomes
        /// "12.5,-5,0"; a decimal comma would break the comma-separated format that Parse splits.
        /// </summary>
        private static string Format(Vector3 v)
        {
            return v.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + v.y.ToString("0.##", CultureInfo.InvariantCulture) + "," + v.z.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Needs exactly three comma-separated invariant floats; anything else, including NaN or
        /// infinity, returns the fallback. Valid values are clamped per axis to ±89, so
        /// "100,0,-120" becomes (89, 0, -89).
        /// </summary>
        private static Vector3 Parse(string raw, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(raw)) return fallback;
            string[] parts = raw.Split(',');
            float x, y, z;
            if (parts.Length != 3
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return fallback;
            return new Vector3(Mathf.Clamp(x, -89f, 89f), Mathf.Clamp(y, -89f, 89f), Mathf.Clamp(z, -89f, 89f));
        }

        /// <summary>
        /// Falls back to DefaultStance and then to zero for bones outside the live dictionaries, so
        /// callers can ask for any bone name.
        /// </summary>
        internal static Vector3 GetAngle(string bone, bool firstPerson)
        {
            Vector3 value;
            if ((firstPerson ? LiveArms : LiveBody).TryGetValue(bone, out value)) return value;
            return ScooterPose.DefaultStance.TryGetValue(bone, out value) ? value : Vector3.zero;
        }

        /// <summary>
        /// Checks the Input System keyboard first and falls back to the legacy Input manager when
        /// no keyboard exists or the call throws; a failure in both reports not pressed.
        /// </summary>
        private static bool Pressed(Key key, KeyCode legacy)
        {
            try { var keyboard = Keyboard.current; if (keyboard != null) return keyboard[key].wasPressedThisFrame; }
            catch { }
            try { return Input.GetKeyDown(legacy); } catch { return false; }
        }

        /// <summary>
        /// Restores the look flag only if its earlier value was read, removes the view lock, and
        /// restores the cursor state saved at open. Calling it while already closed does nothing.
        /// </summary>
        private static void Close()
        {
            if (!Open) return; Open = false;
            if (_lookOverrideActive && _frozenPlayer != null) SetLookDisabled(_frozenPlayer, _previousLookDisabled);
            _lookOverrideActive = false;
            if (_viewLock != null) UnityEngine.Object.Destroy(_viewLock);
            _viewLock = null;
            _frozenCamera = null;
            _frozenPlayer = null;
            Cursor.lockState = _previousLock; Cursor.visible = _previousCursorVisible;
        }

        /// <summary>
        /// Called each frame; once the player stops being the mounted, living local rider, the
        /// editor closes at once. F6 toggles the editor and the other keys act only while it is
        /// open; F9 resets in whichever mode, body or arms, the window shows.
        /// </summary>
        internal static void Tick(PlayerControllerB player)
        {
            if (player == null || player != ScooterPlugin.LocalRider || ScooterPlugin.MountedScooter == null || player.isPlayerDead)
            {
                if (Open) Close(); return;
            }
            if (Pressed(Key.F6, KeyCode.F6))
            {
                // Cursor state is saved before the editor starts overriding it, so Close can put
                // it back.
                if (Open) Close(); else { Open = true; _previousLock = Cursor.lockState; _previousCursorVisible = Cursor.visible; CaptureCamera(player); }
            }
            if (!Open) return;
            if (Pressed(Key.F7, KeyCode.F7)) Selected = (Selected + 1) % Bones.Length;
            if (Pressed(Key.F8, KeyCode.F8)) Save();
            if (Pressed(Key.F9, KeyCode.F9)) ResetSelected();
            // Re-assert every frame because gameplay systems can restore lock state.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        /// <summary>
        /// Resets only the selected bone in the current mode to its DefaultStance angle; nothing is
        /// written to the file until Save.
        /// </summary>
        private static void ResetSelected()
        {
            string bone = Bones[Selected];
            (FirstPerson ? LiveArms : LiveBody)[bone] = ScooterPose.DefaultStance[bone];
            Dirty = true;
        }

        /// <summary>
        /// Copies every live value into its config entry, then saves the file once. On an exception
        /// the error is logged, Dirty stays set, and the finally block still restores the previous
        /// auto-save setting.
        /// </summary>
        private static void Save()
        {
            if (File == null) return;
            bool oldAutoSave = File.SaveOnConfigSet;
            try
            {
                // Write all pose values with a single file save instead of one per entry.
                File.SaveOnConfigSet = false;
                foreach (string bone in Bones)
                {
                    SavedBody[bone].Value = Format(LiveBody[bone]);
                    SavedArms[bone].Value = Format(LiveArms[bone]);
                }
                SavedIK.Value = _liveIK;
                SavedFootClearance.Value = _footClearance;
                File.Save(); Dirty = false;
            }
            catch (Exception ex) { ScooterPlugin.Log.LogError("[ELNEVEX SCOOTER POSE] Save failed: " + ex); }
            finally { File.SaveOnConfigSet = oldAutoSave; }
        }

        /// <summary>
        /// Reloads the live values from the config entries, discarding edits since the last save;
        /// parsing and clamping match Initialize.
        /// </summary>
        private static void Revert()
        {
            foreach (string bone in Bones)
            {
                Vector3 fallback = ScooterPose.DefaultStance[bone];
                LiveBody[bone] = Parse(SavedBody[bone].Value, fallback);
                LiveArms[bone] = Parse(SavedArms[bone].Value, fallback);
            }
            _liveIK = SavedIK.Value;
            _footClearance = Mathf.Clamp(SavedFootClearance.Value, 0f, 0.35f);
            Dirty = false;
        }

        /// <summary>
        /// Depth -90 draws this window above GUI with higher depth values, and the old depth is
        /// restored even if drawing throws.
        /// </summary>
        internal static void Draw()
        {
            if (!Open || Event.current == null) return;
            bool ko = ScooterPlugin.Korean;
            // Keep the dragged window inside the real screen before every GUI pass.
            Window.x = Mathf.Clamp(Window.x, 0f, Mathf.Max(0f, Screen.width - 240f));
            // Together with the x clamp, this keeps at least 240 px of width and 160 px of height
            // on screen; Max keeps the range at zero on smaller screens.
            Window.y = Mathf.Clamp(Window.y, 0f, Mathf.Max(0f, Screen.height - 160f));
            int oldGuiDepth = GUI.depth;
            try
            {
                GUI.depth = -90;
                // The fixed id lets IMGUI track this window across frames, and the returned rect
                // carries any drag made through DragWindow.
                Window = GUI.Window(130517, Window, DrawWindow, (ko ? "GJ스토어 킥보드 | F6 자세 편집" : "VelriTra | F6 Pose Editor") + (Dirty ? " *" : ""));
            }
            finally { GUI.depth = oldGuiDepth; }
        }

        /// <summary>
        /// Every control writes directly to the live state that GetAngle serves, so changes preview
        /// at once and set Dirty until saved or reverted.
        /// </summary>
        private static void DrawWindow(int id)
        {
            bool ko = ScooterPlugin.Korean;
            GUILayout.Label(ko ? "화면/주행 고정 중 · F7 다음 뼈 · F8 저장 · F9 초기화 · F6 닫기" : "VIEW/DRIVE LOCKED · F7 next bone · F8 save · F9 reset · F6 close");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(ko ? "3인칭 전신" : "3rd person", GUILayout.Height(26))) FirstPerson = false;
            if (GUILayout.Button(ko ? "1인칭 팔" : "1st person arms", GUILayout.Height(26))) FirstPerson = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(FirstPerson ? (ko ? "현재: 1인칭 팔 조절" : "Editing: first-person arms") : (ko ? "현재: 3인칭 전신 조절" : "Editing: third-person body"));

            Scroll = GUILayout.BeginScrollView(Scroll, GUILayout.Height(130));
            // Bones are laid out three per row; with 19 bones, the last row holds one button.
            for (int i = 0; i < Bones.Length; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < i + 3 && j < Bones.Length; j++)
                {
                    string bone = Bones[j];
                    bool oldEnabled = GUI.enabled;
                    // The selected bone's button is disabled to mark it, and GUI.enabled is
                    // restored afterwards so later controls stay interactive.
                    if (Selected == j) GUI.enabled = false;
                    if (GUILayout.Button(BoneLabel(bone, ko), GUILayout.MinWidth(120))) Selected = j;
                    GUI.enabled = oldEnabled;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            string selected = Bones[Selected];
            GUILayout.Label(ko ? ("선택: " + BoneLabel(selected, true) + " (" + selected + ")") : ("Bone: " + selected));
            // Edit the same live state that is previewed on screen.
            Dictionary<string, Vector3> editableBones = FirstPerson ? LiveArms : LiveBody;
            Vector3 angle = editableBones[selected];
            float x = Slider("X", angle.x), y = Slider("Y", angle.y), z = Slider("Z", angle.z);
            // A change counts only when an axis moves by more than 0.005 degrees, so an untouched
            // slider does not mark the pose dirty.
            if (Mathf.Abs(angle.x - x) > .005f || Mathf.Abs(angle.y - y) > .005f || Mathf.Abs(angle.z - z) > .005f)
            {
                editableBones[selected] = new Vector3(x, y, z);
                Dirty = true;
            }
            bool newIK = GUILayout.Toggle(_liveIK, ko ? "3인칭 손 자동 손잡이 맞춤 (IK)" : "Automatically guide 3P hands to grips (IK)");
            if (newIK != _liveIK) { _liveIK = newIK; Dirty = true; }
            GUILayout.Label(ko ? "발판 위 발 높이 (F6 중에도 동일하게 유지)" : "Deck foot height (also active during F6)");
            // The range matches the 0 to 0.35 clamp used on load; the label shows centimeters, so
            // 0.15 reads as 15 cm.
            float newClearance = GUILayout.HorizontalSlider(_footClearance, 0f, 0.35f);
            GUILayout.Label((_footClearance * 100f).ToString("0", CultureInfo.InvariantCulture) + " cm");
            if (Mathf.Abs(newClearance - _footClearance) > .001f) { _footClearance = newClearance; Dirty = true; }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(ko ? "선택 뼈 초기화 (F9)" : "Reset selected (F9)")) ResetSelected();
            if (GUILayout.Button(ko ? "저장된 값 복원" : "Revert unsaved")) Revert();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(ko ? "저장 (F8)" : "Save (F8)", GUILayout.Height(32))) Save();
            if (GUILayout.Button(ko ? "닫기 (F6)" : "Close (F6)", GUILayout.Height(32))) Close();
            GUILayout.EndHorizontal();
            // Only the top 22 px strip drags the window, so drags on the sliders below still reach
            // them.
            GUI.DragWindow(new Rect(0, 0, 460, 22));
        }

        /// <summary>
        /// Draws one labeled axis slider from -65 to +65 degrees and returns its value; the label
        /// shows a signed angle with one decimal, such as +12.5°.
        /// </summary>
        private static float Slider(string axis, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(axis + " " + value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "°", GUILayout.Width(100));
            float result = GUILayout.HorizontalSlider(value, -65f, 65f, GUILayout.MinWidth(270));
            GUILayout.EndHorizontal();
            return result;
        }
    }

    /// <summary>
    /// Execution order 30000 runs this LateUpdate after components with a lower order, so the view
    /// lock applies after their updates; CaptureCamera adds this component and Close destroys it.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class ScooterPoseViewLock : MonoBehaviour
    {
        void LateUpdate() { ScooterPoseEditor.EnforceViewLate(); }
    }
}
