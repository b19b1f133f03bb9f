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
		private void LateUpdate()
		{
			GrabbableObject grabbable = GetComponentInParent<GrabbableObject>(true);
			// Held or pocketed boxes are left to the carry code.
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
		/// <summary>
		/// Used when the file is missing or a key fails to decode.
		/// </summary>
		private static readonly Vector3 DefaultOffset = new Vector3(0.00f, 0.34f, 0.00f);
		private static readonly Vector3 DefaultRotation = new Vector3(0f, 0f, -18f);
		private static readonly Vector3 DefaultScale = new Vector3(0.91f, 0.91f, 0.91f);
		private static Vector3 offset = DefaultOffset;
		private static Vector3 rotation = DefaultRotation;
		private static Vector3 scale = DefaultScale;
		private static bool loaded;

		private static string ConfigPath
		{
			get { return Path.Combine(Paths.ConfigPath, "gj.items.cardboard.ground.cfg"); }
		}

		private static bool Decode(string text, out Vector3 v)
		{
			v = Vector3.zero;
			string[] p = text.Split(',');
			float x, y, z;
			// Needs exactly three finite invariant-culture numbers, so decimals use '.'. On
			// failure the caller skips the line and the previous value stays.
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
			// Set before reading, so a missing or failing file is never retried and the defaults
			// hold.
			loaded = true;
			try
			{
				if (!File.Exists(ConfigPath))
				{
					return;
				}
				// Unknown keys are ignored and a later duplicate key overrides an earlier one.
				foreach (string line in File.ReadAllLines(ConfigPath))
				{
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
						offset = new Vector3(Mathf.Clamp(v.x, -10f, 10f), Mathf.Clamp(v.y, -10f, 10f), Mathf.Clamp(v.z, -10f, 10f));
					}
					else if (key == "Rotation")
					{
						// Wraps each angle into -180..180, so 350 becomes -10.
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
				// Values read before the exception are kept.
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
			visual.localPosition = offset;
			visual.localRotation = Quaternion.Euler(rotation);
			visual.localScale = scale;
		}

		internal static bool HasNearbyBox(GameNetcodeStuff.PlayerControllerB player)
		{
			return false;
		}

		internal static void EditTick(Keyboard keyboard)
		{
		}

		internal static void DrawEditor()
		{
		}
	}
}
