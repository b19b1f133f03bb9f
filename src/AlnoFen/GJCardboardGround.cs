/*
 * Holds the pose a cardboard box visual takes while lying loose, along with the keyboard and IMGUI
 * editor that tunes it. GJCardboardGroundVisual reapplies the pose each LateUpdate while no player
 * holds the item. ApplyTo, EditTick and DrawEditor each call Load first, so the config file is
 * read once and the static offset, rotation and scale are then shared by the applier and the
 * editor. Edits go through SetEdited, which applies the same limits as Load, and Save writes them
 * back in the format Load reads.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
	/// <summary>
	/// Applies the grounded box pose to the visual while the item is not held.
	/// </summary>
	public sealed class GJCardboardGroundVisual : MonoBehaviour
	{
		/// <summary>
		/// LateUpdate runs after every Update, so this pose replaces any placement made earlier in
		/// the frame; the parent lookup also finds inactive objects.
		/// </summary>
		private void LateUpdate()
		{
			GrabbableObject grabbable = GetComponentInParent<GrabbableObject>(true);
			// Any sign of being held or pocketed leaves the transform untouched.
			if (grabbable == null || grabbable.isHeld || grabbable.isPocketed || grabbable.playerHeldBy != null)
			{
				return;
			}
			GJCardboardGround.ApplyTo(transform);
		}
	}

	internal static class GJCardboardGround
	{
		// Offset, Euler rotation and scale, read once from the BepInEx config folder.
		private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
		private static readonly Vector3 DefaultOffset = new Vector3(0.00f, 0.34f, 0.00f);
		private static readonly Vector3 DefaultRotation = new Vector3(0f, 0f, -18f);
		private static readonly Vector3 DefaultScale = new Vector3(0.91f, 0.91f, 0.91f);
		private static Vector3 offset = DefaultOffset;
		private static Vector3 rotation = DefaultRotation;
		private static Vector3 scale = DefaultScale;
		/// <summary>
		/// Set before the read starts, so a missing or failing file is not retried, and the
		/// defaults or any values already read stay in place.
		/// </summary>
		private static bool loaded;

		private static string ConfigPath
		{
			get { return Path.Combine(Paths.ConfigPath, "gj.items.cardboard.ground.cfg"); }
		}

		/// <summary>
		/// Accepts exactly three comma-separated invariant-culture floats: "0,0.34,0" gives (0,
		/// 0.34, 0), while "1,2" or any NaN or infinite part returns false with v set to zero.
		/// </summary>
		private static bool Decode(string text, out Vector3 v)
		{
			v = Vector3.zero;
			string[] p = text.Split(',');
			float x, y, z;
			if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, CI, out x) || !float.TryParse(p[1], NumberStyles.Float, CI, out y) || !float.TryParse(p[2], NumberStyles.Float, CI, out z) || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
			{
				return false;
			}
			v = new Vector3(x, y, z);
			return true;
		}

		private static void Load()
		{
			if (loaded)
			{
				return;
			}
			loaded = true;
			try
			{
				if (!File.Exists(ConfigPath))
				{
					return;
				}
				foreach (string line in File.ReadAllLines(ConfigPath))
				{
					// Lines without '=' are skipped. Keys are trimmed and matched
					// case-sensitively, unknown keys are ignored, and a repeated key overwrites
					// the earlier one.
					int equal = line.IndexOf('=');
					if (equal < 0)
					{
						continue;
					}
					string key = line.Substring(0, equal).Trim();
					Vector3 v;
					if (!Decode(line.Substring(equal + 1).Trim(), out v))
					{
						continue;
					}
					if (key == "Position")
					{
						// Positions are clamped to ±10 per axis and scales to 0.1..3, the same
						// limits SetEdited keeps.
						offset = new Vector3(Mathf.Clamp(v.x, -10f, 10f), Mathf.Clamp(v.y, -10f, 10f), Mathf.Clamp(v.z, -10f, 10f));
					}
					else if (key == "Rotation")
					{
						// DeltaAngle wraps each angle into -180..180, so 270 is stored as -90.
						rotation = new Vector3(Mathf.DeltaAngle(0f, v.x), Mathf.DeltaAngle(0f, v.y), Mathf.DeltaAngle(0f, v.z));
					}
					else if (key == "Scale")
					{
						scale = new Vector3(Mathf.Clamp(v.x, 0.1f, 3f), Mathf.Clamp(v.y, 0.1f, 3f), Mathf.Clamp(v.z, 0.1f, 3f));
					}
				}
			}
			catch (Exception e)
			{
				// Errors are logged and leave any keys already applied in place.
				Debug.LogWarning("[ELNEVEX Cardboard Ground] Load: " + e.Message);
			}
		}

		internal static void ApplyTo(Transform visual)
		{
			if (visual == null)
			{
				return;
			}
			Load();
			// Overwrites the whole local pose on every call, relative to the visual's parent.
			visual.localPosition = offset;
			visual.localRotation = Quaternion.Euler(rotation);
			visual.localScale = scale;
		}

		/// <summary>
		/// A cardboard box lying loose within the 3.5 m reach of a direct stow.
		/// </summary>
		internal static bool HasNearbyBox(GameNetcodeStuff.PlayerControllerB player)
		{
			// Scans all active GrabbableObjects on each call and stops at the first loose
			// cardboard box; 12.25 is 3.5 squared, so the comparison needs no square root.
			foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
			{
				if (GJCardboard.IsCardboard(item) && !item.isHeld && !item.isPocketed && item.playerHeldBy == null &&
					(item.transform.position - player.transform.position).sqrMagnitude <= 12.25f)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 0 edits the position, 1 the rotation, 2 the scale.
		/// </summary>
		private static int editMode;

		private static Vector3 Edited()
		{
			return editMode == 0 ? offset : (editMode == 1 ? rotation : scale);
		}

		/// <summary>
		/// Keeps the limits Load applies, so edited and loaded values share one range.
		/// </summary>
		private static void SetEdited(Vector3 v)
		{
			if (editMode == 0) offset = new Vector3(Mathf.Clamp(v.x, -10f, 10f), Mathf.Clamp(v.y, -10f, 10f), Mathf.Clamp(v.z, -10f, 10f));
			else if (editMode == 1) rotation = new Vector3(Mathf.DeltaAngle(0f, v.x), Mathf.DeltaAngle(0f, v.y), Mathf.DeltaAngle(0f, v.z));
			else scale = new Vector3(Mathf.Clamp(v.x, 0.1f, 3f), Mathf.Clamp(v.y, 0.1f, 3f), Mathf.Clamp(v.z, 0.1f, 3f));
		}

		/// <summary>
		/// Writes the three keys Load reads, in invariant culture.
		/// </summary>
		private static void Save()
		{
			try
			{
				Directory.CreateDirectory(Paths.ConfigPath);
				// F4 keeps four decimals, so 0.34 is written as 0.3400 and a value reloads rounded
				// to 0.0001.
				File.WriteAllLines(ConfigPath, new[] { "Position=" + Encode(offset), "Rotation=" + Encode(rotation), "Scale=" + Encode(scale) });
				GJDogDollPlugin.Instance?.DogLogger.LogInfo("[ELNEVEX Cardboard Ground] Saved: " + ConfigPath);
			}
			catch (Exception e)
			{
				Debug.LogWarning("[ELNEVEX Cardboard Ground] Save: " + e.Message);
			}
		}

		private static string Encode(Vector3 v)
		{
			return v.x.ToString("F4", CI) + "," + v.y.ToString("F4", CI) + "," + v.z.ToString("F4", CI);
		}

		/// <summary>
		/// The keys of the hand editors: arrows and PageUp/PageDown move the value (a fixed step on
		/// the press, then per second; Shift is fine), Backspace resets it, F7/Shift+F7 picks the
		/// next/previous value, F8 saves and F5 goes back to the hand editor.
		/// </summary>
		internal static void EditTick(Keyboard keyboard)
		{
			Load();
			bool fine = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
			// F5 returns at once, so no other key is handled in that frame.
			if (keyboard.f5Key.wasPressedThisFrame)
			{
				GJCardboardNativeArms.SwitchGroundEditor(false);
				return;
			}
			// Shift+F7 adds 2 modulo 3, which steps back one mode: from 0 it goes to 2.
			if (keyboard.f7Key.wasPressedThisFrame) editMode = (editMode + (fine ? 2 : 1)) % 3;
			// If CommitBeforeSave returns false, that press does not save.
			if (keyboard.f8Key.wasPressedThisFrame && GJCardboardNumberFields.CommitBeforeSave(false)) Save();
			// Resets only the current mode's value to its default.
			if (keyboard.backspaceKey.wasPressedThisFrame) SetEdited(editMode == 0 ? DefaultOffset : (editMode == 1 ? DefaultRotation : DefaultScale));
			// Opposite keys cancel, so holding left and right gives 0 on that axis.
			Vector3 input = new Vector3((keyboard.rightArrowKey.isPressed ? 1f : 0f) - (keyboard.leftArrowKey.isPressed ? 1f : 0f),
				(keyboard.upArrowKey.isPressed ? 1f : 0f) - (keyboard.downArrowKey.isPressed ? 1f : 0f),
				(keyboard.pageUpKey.isPressed ? 1f : 0f) - (keyboard.pageDownKey.isPressed ? 1f : 0f));
			if (input.sqrMagnitude <= 0f)
			{
				return;
			}
			// The frame a key goes down applies one fixed step. While the key is held, later
			// frames move at a per-second rate scaled by unscaledDeltaTime, which keeps working
			// when timeScale is 0.
			bool press = keyboard.rightArrowKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame || keyboard.pageUpKey.wasPressedThisFrame || keyboard.pageDownKey.wasPressedThisFrame;
			// As in the hand editors: rotations turn up/down about X, left/right about Y; positions
			// and scale take PageUp/PageDown as height.
			if (editMode == 1) SetEdited(rotation + new Vector3(input.y, input.x, input.z).normalized * (press ? (fine ? 1f : 5f) : (fine ? 15f : 90f) * Time.unscaledDeltaTime));
			else SetEdited(Edited() + new Vector3(input.x, input.z, input.y).normalized * (press ? (fine ? 0.005f : 0.025f) : 0.6f * Time.unscaledDeltaTime * (fine ? 0.2f : 1f)));
		}

		internal static void DrawEditor()
		{
			Load();
			// The previous font is restored in finally, so an exception during drawing still puts
			// the skin back.
			Font oldFont = GJCardboardKoreanGUI.Use();
			try
			{
				GUI.Box(new Rect(18, 88, 452, 300), "종이박스 정밀 조절 · 바닥");
				string[] modes = { "위치", "각도", "크기" };
				// Clicking a mode button selects that mode; the selected button is marked with a
				// dot.
				for (int mode = 0; mode < 3; mode++) if (GUI.Button(new Rect(32 + mode * 140, 114, 134, 29), (editMode == mode ? "● " : "") + modes[mode])) editMode = mode;
				// The field key includes editMode, so each mode gets its own field set; edits come
				// back through SetEdited and keep its limits.
				GJCardboardNumberFields.Draw(false, "GROUND_" + editMode, 35, 151, Edited(), new[] { "X", "Y", "Z" }, editMode == 1, false, SetEdited);
				// These buttons repeat the F8 save and F5 switch that EditTick handles.
				if (GUI.Button(new Rect(32, 345, 127, 27), "저장 (F8)")) { if (GJCardboardNumberFields.CommitBeforeSave(false)) Save(); }
				if (GUI.Button(new Rect(166, 345, 131, 27), "손 편집 (F5)")) GJCardboardNativeArms.SwitchGroundEditor(false);
				if (GUI.Button(new Rect(305, 345, 139, 27), "닫기 (F6)")) GJCardboardNativeArms.CloseCalibration();
			}
			finally { GJCardboardKoreanGUI.Restore(oldFont); }
		}
	}
}
