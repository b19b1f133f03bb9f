/*
 * Computes where a carried box and its hand contacts sit: box-local rim and view-edge points, a
 * yaw-only carry rotation, a per-player crouch blend advanced once per frame, and the
 * camera-relative view pose. CrouchBlend feeds ThirdPersonCarry. PlaceViewBox blends the view pose
 * into the third-person pose by wear, and scales the box so its view edge lies a measured viewport
 * width from the pivot.
 */
using UnityEngine;

namespace AlnoFen
{
	/// <summary>
	/// Client-only carry geometry: body-tracking pivots and derived solve points. Named points are
	/// intentional; do not replace them with indexed transform arrays.
	/// </summary>
	internal static class GJCardboardGrip
	{
		/// <summary>
		/// Per-player crouch state: Blend is the unsmoothed 0–1 value and Frame is the frame it was
		/// last advanced on; int.MinValue makes the first query snap straight to the target.
		/// </summary>
		private sealed class Stance
		{
			internal float Blend;
			internal int Frame = int.MinValue;
		}

		/// <summary>
		/// Weak keys let a destroyed player's state be dropped along with the player instead of
		/// being kept alive by this table.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameNetcodeStuff.PlayerControllerB, Stance> Stances = new System.Runtime.CompilerServices.ConditionalWeakTable<GameNetcodeStuff.PlayerControllerB, Stance>();

		/// <summary>
		/// Box-local grip points for the two hands, mirrored across z at ±0.525.
		/// </summary>
		internal static readonly Vector3 LeftRimLocal = new Vector3(0f, 0.13f, 0.525f);
		internal static readonly Vector3 RightRimLocal = new Vector3(0f, 0.13f, -0.525f);
		/// <summary>
		/// Only the sign of z differs between the left and right view contacts; x and y are shared.
		/// </summary>
		private static readonly Vector3 ViewEdge = new Vector3(-0.32f, 0.073f, 0.54f);

		internal static Vector3 LeftHand(Transform boxMesh)
		{
			return boxMesh.TransformPoint(LeftRimLocal);
		}

		internal static Vector3 RightHand(Transform boxMesh)
		{
			return boxMesh.TransformPoint(RightRimLocal);
		}

		internal static Quaternion CarryRotation(GameNetcodeStuff.PlayerControllerB player)
		{
			// Yaw only, so the player's pitch and roll never tilt the carry pose.
			return Quaternion.Euler(0f, player.transform.eulerAngles.y - 90f, 0f);
		}

		internal static float CrouchBlend(GameNetcodeStuff.PlayerControllerB player)
		{
			Stance stance = Stances.GetValue(player, key => new Stance());
			// Advances at most once per frame, so repeated calls in one frame all see the same
			// value.
			if (stance.Frame != Time.frameCount)
			{
				// A gap of more than one frame snaps Blend to the target. Otherwise Blend moves
				// 1/0.2 per second, so a full change takes 0.2 s (about 0.083 per frame, or 12
				// frames, at 60 fps).
				float target = player.isCrouching ? 1f : 0f;
				// One shared, frame-rate-independent blend keeps every carry point agreed.
				stance.Blend = stance.Frame != Time.frameCount - 1 ? target : Mathf.MoveTowards(stance.Blend, target, Time.deltaTime / 0.2f);
				stance.Frame = Time.frameCount;
			}
			// Eases the linear value: 0.5 stays 0.5, but 0.25 becomes about 0.156.
			return Mathf.SmoothStep(0f, 1f, stance.Blend);
		}

		internal static Vector3 ThirdPersonCarry(GameNetcodeStuff.PlayerControllerB player)
		{
			float crouch = CrouchBlend(player);
			// Standing puts the point 1.43 up and 0.36 forward, crouched 0.96 and 0.33; a blend of
			// 0.5 gives 1.195 and 0.345.
			return player.transform.position
				+ Vector3.up * Mathf.Lerp(1.43f, 0.96f, crouch)
				+ player.transform.forward * Mathf.Lerp(0.36f, 0.33f, crouch);
		}

		internal static Vector3 ViewContact(Transform mesh, bool left)
		{
			return mesh.TransformPoint(new Vector3(ViewEdge.x, ViewEdge.y, left ? ViewEdge.z : -ViewEdge.z));
		}

		internal static void PlaceViewBox(GameNetcodeStuff.PlayerControllerB player, Transform pivot, Transform mesh, float wear)
		{
			Camera camera = player.gameplayCamera;
			Transform cameraTransform = camera.transform;
			const float viewDepthRatio = 0.67f;
			float reach = GJCardboardNativeArms.ViewReach(player);
			// With reach 1 and a near plane of 0.3, depth is max(0.67, 0.55) = 0.67; the second
			// term only matters when a short reach would put the box too close to the near plane.
			float depth = Mathf.Max(reach * viewDepthRatio, camera.nearClipPlane + reach * 0.25f);
			Vector3 pivotWorld = camera.ViewportToWorldPoint(new Vector3(0.50f, 0.75f, depth));
			// World distance from the pivot to viewport x 0.18 at the same depth, capped at 0.55
			// of reach.
			float viewportWidth = (camera.ViewportToWorldPoint(new Vector3(0.18f, 0.75f, depth)) - pivotWorld).magnitude;
			viewportWidth = Mathf.Min(viewportWidth, reach * 0.55f);
			Vector3 thirdScale = GJCardboard.ThirdPersonBoxScale;
			// Rescales the third-person scale uniformly so that ViewEdge.z times the scaled z
			// equals viewportWidth.
			Vector3 viewScale = thirdScale * (viewportWidth / (ViewEdge.z * thirdScale.z));
			Quaternion playerRotation = cameraTransform.rotation * Quaternion.Euler(0f, -90f, 0f) * GJCardboardNativeArms.BoxRotationFor(player, false);
			Vector3 clampedOffset = Vector3.ClampMagnitude(GJCardboardNativeArms.BoxOffsetFor(player, false), reach * 0.16f);
			// Subtracts the rotated, scaled ViewEdge x and y, so that edge point, not the box
			// origin, lands on the pivot plus the clamped offset.
			Vector3 playerPosition = pivotWorld + cameraTransform.rotation * clampedOffset - playerRotation * Vector3.Scale(new Vector3(ViewEdge.x, ViewEdge.y, 0), viewScale);
			Quaternion thirdRotation = CarryRotation(player) * GJCardboardNativeArms.BoxRotationFor(player, true);
			Vector3 thirdPosition = cameraTransform.position + player.transform.forward * (0.74f * thirdScale.x) + player.transform.up * 0.01f - thirdRotation * Vector3.Scale(new Vector3(0.8f, 0.96f, 0f), thirdScale) + player.transform.TransformDirection(GJCardboardNativeArms.BoxOffsetFor(player, true));
			// wear 0 gives the view pose and 1 the third-person pose; position, rotation and scale
			// all use this same eased value.
			float smoothWear = Mathf.SmoothStep(0f, 1f, wear);
			pivot.SetPositionAndRotation(
				Vector3.Lerp(playerPosition, thirdPosition, smoothWear),
				Quaternion.Slerp(playerRotation, thirdRotation, smoothWear));
			Vector3 targetScale = Vector3.Lerp(viewScale, thirdScale, smoothWear);
			// Divides by the parent's world scale so the mesh's world size matches targetScale;
			// the 0.0001 floor avoids division by zero.
			if (mesh.parent != null)
			{
				Vector3 parentScale = mesh.parent.lossyScale;
				targetScale = new Vector3(
					targetScale.x / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
					targetScale.y / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
					targetScale.z / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
			}
			mesh.localScale = targetScale;
		}

		internal static float Tuck(float progress)
		{
			// Progress at or below 0.08 gives 0, at or above 0.57 gives 1, and 0.325 gives 0.5.
			return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.57f, progress));
		}
	}
}
