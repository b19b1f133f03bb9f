/*
 * Loads the cardboard box and hand calibration from its config file, and runs the in-game
 * calibration editor each frame. EnsureLoaded fills the finger defaults before reading the file,
 * so any key missing from the file keeps its default. Each recognised key overwrites one shared
 * static value, and the editor later moves those same values.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
    internal static partial class GJCardboardNativeArms
    {
        /// <summary>
        /// Reads gj.items.cardboard.nativehands.cfg once, the inverse of SaveCalibration. A missing
        /// file, an unknown key or a bad value keeps the default.
        /// </summary>
        internal static void EnsureLoaded()
        {
            // The flag is set before the file is read, so a read that throws is not retried later
            // in the session.
            if (calibrationLoaded) return;
            calibrationLoaded = true;
            EnsureFingerDefaults();
            if (!File.Exists(ConfigPath)) return;
            try
            {
                foreach (string line in File.ReadAllLines(ConfigPath))
                {
                    // Only the first '=' splits a line, so a value may itself contain '='. Keys
                    // are matched case-sensitively, and a later duplicate line overwrites an
                    // earlier one.
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#", StringComparison.Ordinal) || eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    string[] k = key.Split('.');
                    Vector3 v;
                    // For example, Finger.R.2.Tip splits into four parts and sets fingerAngles[1,
                    // 1, 1]. The finger number is 1-based and must lie between 1 and FingerCount.
                    if (k.Length == 4 && k[0] == "Finger" && (k[1] == "L" || k[1] == "R") && (k[3] == "Root" || k[3] == "Tip")
                        && int.TryParse(k[2], out int f) && f >= 1 && f <= FingerCount && ParseAngles(value, out v))
                        fingerAngles[k[1] == "L" ? 0 : 1, f - 1, k[3] == "Root" ? 0 : 1] = v;
                    else if (key == "BoxRotation" && ParseBoxRotation(value, out v)) readyBoxRotationEuler = v;
                    else if (key == "BoxHiddenRotation" && ParseBoxRotation(value, out v)) hiddenBoxRotationEuler = v;
                    else if (key == "Wrist.L" && ParseBoxRotation(value, out v)) wristAngles[0] = v;
                    else if (key == "Wrist.R" && ParseBoxRotation(value, out v)) wristAngles[1] = v;
                    else if (key == "Left" && ParseVector(value, out v)) leftGripOffset = v;
                    else if (key == "Right" && ParseVector(value, out v)) rightGripOffset = v;
                    else if (key == "Box" && ParseVector(value, out v)) readyBoxOffset = v;
                    else if (key == "BoxCrouched" && ParseVector(value, out v)) crouchedBoxOffset = v;
                    else if (key == "BoxHidden" && ParseVector(value, out v)) hiddenBoxOffset = v;
                    else if (key == "ElbowLeft" && ParseVector(value, out v)) leftElbowOffset = v;
                    else if (key == "ElbowRight" && ParseVector(value, out v)) rightElbowOffset = v;
                }
                // Logged only when the whole file was read without an exception.
                Log("Loaded calibration: " + ConfigPath);
            }
            catch (Exception e) { Log("Could not load calibration: " + e.Message); }
        }

        /// <summary>
        /// Per frame: F6 opens or closes the editor, CalibrationTick reads the other keys and moves
        /// the values, and the cursor, look lock and click lock follow the editor state.
        /// </summary>
        internal static void EditorTick()
        {
            Keyboard kb = Keyboard.current;
            // F6 opens the editor by only setting the flag, but closes it through
            // CloseCalibration. With no keyboard present the toggle is skipped, yet both ticks
            // still run every frame.
            if (kb != null && kb.f6Key.wasPressedThisFrame) { if (calibrationOpen) CloseCalibration(); else calibrationOpen = true; }
            CalibrationTick();
            CalibrationCursorTick();
        }
    }
}
