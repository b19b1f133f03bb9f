/*
 * Turns a head pivot towards the local player while that player is inside a bay around a room
 * transform and close by. The yaw is limited to ±35° and changes at a capped speed. Configure must
 * run first, because LateUpdate does nothing until the room and pivot are set. Each frame the
 * smoothed yaw is also passed to a sibling pose component, if there is one.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace CyviVik
{
    // Rotates the head pivot towards the living local player inside the
    // hangar bay. Outside the bay it returns to the default pose.
    // The resulting yaw is passed on to the pose component.
    internal sealed class VeltaTecCustomerFacing : MonoBehaviour
    {
        private Transform _room;
        private Transform _headPivot;
        private Cloak20PosePlayer _pose;
        private float _roomWidth;
        private float _roomDepth;
        private const float MaxCustomerDistance = 4f;
        private const float MaxHeadYaw = 35f;
        private const float HeadTurnSpeedDegrees = 85f;

        internal void Configure(Transform room, float roomWidth, float roomDepth)
        {
            _room = room;
            // Room sizes are raised to at least 2, so a bad size cannot shrink the bay to nothing.
            _roomWidth = Mathf.Max(2f, roomWidth);
            _roomDepth = Mathf.Max(2f, roomDepth);
            _headPivot = transform.Find("GJ_CLOAK20_HeadPivot");
            _pose = GetComponent<Cloak20PosePlayer>();
            // Resets the head to face forward when configured.
            if (_headPivot != null) _headPivot.localRotation = Quaternion.identity;
            if (_pose != null) _pose.SetHeadYaw(0f);
        }

        private void LateUpdate()
        {
            if (_room == null || _headPivot == null) return;

            float targetYaw = 0f;
            GameNetworkManager manager = GameNetworkManager.Instance;
            PlayerControllerB player = manager != null ? manager.localPlayerController : null;
            // Only the local player counts, and only while controlled, alive and not in the hangar
            // ship room.
            if (player != null && player.isPlayerControlled && !player.isPlayerDead &&
                !player.isInHangarShipRoom)
            {
                Vector3 local = _room.InverseTransformPoint(player.transform.position);
                // The bay test works in room-local space and adds small margins. With width 4, |x|
                // ≤ 2.1 passes. The front side (negative z) allows an extra 0.5 so someone
                // standing at the counter still counts.
                bool insideBay = Mathf.Abs(local.x) <= _roomWidth * 0.5f + 0.1f &&
                                 local.z >= -_roomDepth * 0.5f - 0.5f &&
                                 local.z <= _roomDepth * 0.5f + 0.1f;
                Vector3 toPlayer = player.transform.position - transform.position;
                toPlayer.y = 0f;
                // The horizontal distance must be over 0.4 (0.16 squared) and at most 4, which
                // avoids unstable angles when the player is almost on top of the pivot.
                if (insideBay && toPlayer.sqrMagnitude > 0.16f && toPlayer.sqrMagnitude <= MaxCustomerDistance * MaxCustomerDistance)
                {
                    // -forward is the merchant's customer-facing direction.
                    targetYaw = Mathf.Clamp(Vector3.SignedAngle(-transform.forward,
                        toPlayer.normalized, Vector3.up), -MaxHeadYaw, MaxHeadYaw);
                }
            }

            Quaternion target = Quaternion.Euler(0f, targetYaw, 0f);
            // Moving at 85°/s, a return from 35° to 0° takes about 0.41 s.
            _headPivot.localRotation = Quaternion.RotateTowards(_headPivot.localRotation,
                target, HeadTurnSpeedDegrees * Time.deltaTime);

            if (_pose != null)
            {
                // DeltaAngle maps Unity's 0–360 euler value to a signed angle, so 330 becomes -30.
                float appliedYaw = Mathf.DeltaAngle(0f, _headPivot.localEulerAngles.y);
                _pose.SetHeadYaw(appliedYaw);
            }
        }
    }
}
