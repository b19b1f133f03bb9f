/*
 * Edits a three-axis calibration vector through Unity IMGUI text fields, keeping one editor state
 * for the first-person view and one for the third-person view. Draw reloads the text when the key,
 * the mode or the incoming value changes. It offers −/+ step buttons that clamp or wrap the
 * result, and sends any edited text that parses through the caller's setter as a live preview. The
 * apply button or Enter commits the text and reformats it. Parse enforces the range for each mode
 * and leaves an error string that Draw shows under the fields. CommitBeforeSave lets a save path
 * flush pending text for one view before it saves.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace AlnoFen
{
    /// <summary>
    /// Numeric entry for BOX calibration. Both views keep their own editor state;
    /// non-numeric or extreme entries are rejected before the setter receives them.
    /// </summary>
    internal static class GJCardboardNumberFields
    {
        /// <summary>
        /// Each view has a single state shared by every key drawn in it, and Draw resets it
        /// whenever the key, rotation or finger mode changes.
        /// </summary>
        private static readonly EditorState FirstPerson = new EditorState();
        private static readonly EditorState ThirdPerson = new EditorState();
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Parse rejects position entries beyond ±10, and the step buttons clamp to the same range,
        /// so 0.15 means 15 cm.
        /// </summary>
        internal const float MaxPositionMeters = 10f;

        /// <summary>
        /// Angles get two decimals and positions four, so 1.2534f becomes "1.2534" and a rotation
        /// of 90f becomes "90.00". The invariant culture keeps a dot separator, so Parse can read
        /// the text back.
        /// </summary>
        private static string Format(float v, bool rotation)
        {
            return rotation ? v.ToString("F2", Invariant) : v.ToString("F4", Invariant);
        }

        /// <summary>
        /// Overwrites all three fields and clears the error, which discards any unapplied typing.
        /// LastValue is the value the live-update check in Draw formats and compares the text
        /// against.
        /// </summary>
        private static void Sync(EditorState s, UnityEngine.Vector3 current)
        {
            s.LastValue = current;
            for (int axis = 0; axis < 3; axis++) s.Text[axis] = Format(current[axis], s.Rotation || s.Finger);
            s.Error = "";
        }

        private static EditorState ForView(bool isThirdPerson)
        {
            return isThirdPerson ? ThirdPerson : FirstPerson;
        }

        /// <summary>
        /// Stops at the first axis that fails, sets Error and returns false with value only partly
        /// filled, so callers must ignore value on false.
        /// </summary>
        private static bool Parse(EditorState s, out UnityEngine.Vector3 value)
        {
            value = UnityEngine.Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                if (!float.TryParse(s.Text[axis].Trim(), NumberStyles.Float, Invariant, out float number) || float.IsNaN(number) || float.IsInfinity(number))
                {
                    s.Error = "숫자만 입력해 주세요. 예: -1.2534"; return false;
                }
                if (s.Finger)
                {
                    // The limits are 110 for the first axis, 45 for the second and 70 for the
                    // third, the same bounds the step buttons clamp to.
                    float fingerLimit = axis == 0 ? 110f : (axis == 1 ? 45f : 70f);
                    if (UnityEngine.Mathf.Abs(number) > fingerLimit) { s.Error = "손가락 " + (axis + 1) + "축 허용 범위: ±" + fingerLimit.ToString("F0", Invariant) + "°"; return false; }
                }
                else if (!s.Rotation && UnityEngine.Mathf.Abs(number) > MaxPositionMeters)
                {
                    s.Error = "위치 ±10m 초과: 0.15 = 15cm (150은 150m)"; return false;
                }
                else if (s.Rotation && UnityEngine.Mathf.Abs(number) > 10000f) { s.Error = "회전각도가 너무 큽니다."; return false; }
                // Rotations are wrapped into (-180, 180], so 370 becomes 10 and 270 becomes -90.
                // Finger and position values pass through unchanged.
                value[axis] = s.Rotation ? UnityEngine.Mathf.DeltaAngle(0f, number) : number;
            }
            s.Error = "";
            return true;
        }

        /// <summary>
        /// Returns false with nothing applied if no setter has been captured yet or a field fails
        /// to parse. On success, Sync writes the normalized value, such as a wrapped angle, back
        /// into the text.
        /// </summary>
        private static bool Apply(EditorState s)
        {
            if (s.Setter == null || !Parse(s, out UnityEngine.Vector3 value)) return false;
            s.Setter(value);
            Sync(s, value);
            return true;
        }

        /// <summary>
        /// Returns true when there is nothing to commit, meaning no setter has been captured for
        /// that view. Returns false when the pending text is invalid, with Error set for the caller
        /// to act on.
        /// </summary>
        internal static bool CommitBeforeSave(bool thirdPerson)
        {
            EditorState s = ForView(thirdPerson);
            return s.Setter == null || Apply(s);
        }

        internal static void Draw(bool thirdPerson, string key, int x, int topY,
            UnityEngine.Vector3 current, string[] axisLabels, bool rotation, bool finger,
            Action<UnityEngine.Vector3> setter)
        {
            EditorState s = ForView(thirdPerson);
            // A new key or mode means a different vector, so the text is reloaded. The step resets
            // to index 2 for third-person position and to index 1 otherwise.
            if (s.Key != key || s.Rotation != rotation || s.Finger != finger)
            {
                s.Key = key; s.Rotation = rotation; s.Finger = finger; s.Setter = setter; s.StepIndex = (thirdPerson && !rotation && !finger) ? 2 : 1; Sync(s, current);
            }
            else
            {
                s.Setter = setter;
                // Text is reloaded only when the value changed outside this editor. After a live
                // update LastValue already matches current, so typed text such as "1.5" is kept
                // and not rewritten to "1.5000".
                if (!UnityEngine.Mathf.Approximately(s.LastValue.x, current.x) ||
                    !UnityEngine.Mathf.Approximately(s.LastValue.y, current.y) ||
                    !UnityEngine.Mathf.Approximately(s.LastValue.z, current.z)) Sync(s, current);
            }

            // Angles step by 0.1, 1 or 5 degrees. Third-person positions step in centimetre
            // ranges, first-person positions in millimetre ranges.
            float[] steps = rotation || finger
                ? new[] { 0.1f, 1f, 5f }
                : (thirdPerson ? new[] { 0.01f, 0.05f, 0.1f } : new[] { 0.001f, 0.01f, 0.1f });
            float step = steps[s.StepIndex];
            for (int axis = 0; axis < 3; axis++)
            {
                // Rows are 33 px apart, and the step-size row below starts at topY + 105.
                int y = topY + axis * 33;
                UnityEngine.GUI.Label(new UnityEngine.Rect(x, y + 3, 113, 25), axisLabels[axis]);
                // The Enter handler below uses these names to tell whether focus is in one of this
                // view's fields.
                UnityEngine.GUI.SetNextControlName("GJCalibrationValue_" + (thirdPerson ? "3P" : "1P") + "_" + axis);
                s.Text[axis] = UnityEngine.GUI.TextField(new UnityEngine.Rect(x + 112, y, 111, 27), s.Text[axis] ?? "", 25);
                int axisIndex = axis;
                if (UnityEngine.GUI.Button(new UnityEngine.Rect(x + 230, y, 46, 27), "−"))
                {
                    // Steps from current, not from the text, so the Sync that follows drops
                    // unapplied typing. For example, position 9.95 + 0.1 clamps to 10, and
                    // rotation 179.5 + 1 wraps to -179.5.
                    UnityEngine.Vector3 next = current; next[axisIndex] -= step;
                    if (!rotation && !finger) next[axisIndex] = UnityEngine.Mathf.Clamp(next[axisIndex], -MaxPositionMeters, MaxPositionMeters);
                    if (rotation) next[axisIndex] = UnityEngine.Mathf.DeltaAngle(0f, next[axisIndex]);
                    if (finger) next[axisIndex] = UnityEngine.Mathf.Clamp(next[axisIndex], axisIndex == 0 ? -110f : (axisIndex == 1 ? -45f : -70f), axisIndex == 0 ? 110f : (axisIndex == 1 ? 45f : 70f));
                    // current is reassigned so later rows in the same frame step from the new
                    // value.
                    setter(next); current = next; Sync(s, current);
                }
                if (UnityEngine.GUI.Button(new UnityEngine.Rect(x + 281, y, 46, 27), "+"))
                {
                    UnityEngine.Vector3 next = current; next[axisIndex] += step;
                    if (!rotation && !finger) next[axisIndex] = UnityEngine.Mathf.Clamp(next[axisIndex], -MaxPositionMeters, MaxPositionMeters);
                    if (rotation) next[axisIndex] = UnityEngine.Mathf.DeltaAngle(0f, next[axisIndex]);
                    if (finger) next[axisIndex] = UnityEngine.Mathf.Clamp(next[axisIndex], axisIndex == 0 ? -110f : (axisIndex == 1 ? -45f : -70f), axisIndex == 0 ? 110f : (axisIndex == 1 ? 45f : 70f));
                    setter(next); current = next; Sync(s, current);
                }
                UnityEngine.GUI.Label(new UnityEngine.Rect(x + 334, y + 4, 25, 24), (rotation || finger) ? "°" : "m");
            }

            // Live update: apply the current text through the setter as soon as
            // every field parses to a valid number.
            if (UnityEngine.Event.current != null && UnityEngine.Event.current.type != UnityEngine.EventType.Layout)
            {
                // Layout events are skipped. A field counts as changed only if its text differs
                // from LastValue formatted the way Sync would write it.
                bool textChanged = false;
                for (int axis = 0; axis < 3; axis++)
                    if (s.Text[axis] != Format(s.LastValue[axis], s.Rotation || s.Finger)) textChanged = true;
                // On a parse failure only Error is set. LastValue and the typed text stay as they
                // are, so the check repeats on the next event.
                if (textChanged && Parse(s, out UnityEngine.Vector3 liveValue))
                {
                    s.Setter?.Invoke(liveValue);
                    s.LastValue = liveValue;
                }
            }
            int bottom = topY + 105;
            UnityEngine.GUI.Label(new UnityEngine.Rect(x, bottom + 3, 69, 24), "조절 단위");
            for (int i = 0; i < steps.Length; i++)
            { if (UnityEngine.GUI.Button(new UnityEngine.Rect(x + 73 + i * 58, bottom, 55, 27), (s.StepIndex == i ? "● " : "") + steps[i].ToString("0.###", Invariant))) s.StepIndex = i; }
            // Unlike the live update, Apply also rewrites the fields in normalized form.
            if (UnityEngine.GUI.Button(new UnityEngine.Rect(x + 257, bottom, 110, 27), "숫자 적용")) Apply(s);
            UnityEngine.Event e = UnityEngine.Event.current;
            // Enter applies only when focus is in one of this view's fields. Focus is then cleared
            // and the event consumed so no other control handles the same key.
            if (e != null && e.type == UnityEngine.EventType.KeyDown && (e.keyCode == UnityEngine.KeyCode.Return || e.keyCode == UnityEngine.KeyCode.KeypadEnter)
                && UnityEngine.GUI.GetNameOfFocusedControl().StartsWith("GJCalibrationValue_" + (thirdPerson ? "3P" : "1P"))) { Apply(s); UnityEngine.GUI.FocusControl(""); e.Use(); }
            UnityEngine.Color old = UnityEngine.GUI.contentColor;
            // The help line turns red while an error is pending, and the previous content color is
            // restored afterwards.
            if (s.Error.Length > 0) UnityEngine.GUI.contentColor = new UnityEngine.Color(1f, .35f, .3f);
            string help = s.Error.Length == 0 ? "즉시 미리보기 · F8 저장 · 팔 도달 거리 내에서 적용" : "적용 안 됨: " + s.Error;
            UnityEngine.GUI.Label(new UnityEngine.Rect(x, bottom + 31, 415, 26), help);
            UnityEngine.GUI.contentColor = old;
        }

        /// <summary>
        /// Per-view editor state: the key and mode currently being edited, the latest setter, the
        /// three raw text fields and the last value applied or loaded.
        /// </summary>
        private sealed class EditorState
        {
            internal string Key;
            internal UnityEngine.Vector3 LastValue;
            internal Action<UnityEngine.Vector3> Setter;
            internal bool Rotation;
            internal bool Finger;
            internal readonly string[] Text = new string[3];
            /// <summary>
            /// Starts at the middle step size until Draw sets it.
            /// </summary>
            internal int StepIndex = 1;
            internal string Error = "";
        }
    }
}
