/*
 * Turns a grabbable item into a rideable scooter that parks, follows the ship, and shows a
 * separate moving copy of its mesh while a player rides it. ScooterItem keeps a ship-local anchor,
 * re-applied every LateUpdate by ScooterTracker through TickShipFollow so a parked scooter moves
 * with the ship. TickRide looks up the rider by RiderId, builds or tears down the riding copy, and
 * feeds grip anchors to the rider's ScooterPose. ScooterRidingView moves that copy under the rider
 * each frame, estimates speed from position changes, and spins the wheels and turns the handlebar
 * from it. The parking code writes base-item fields by reflection, and a field it cannot find is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace VelriTra
{
    public sealed class ScooterItem : GrabbableObject
    {
        /// <summary>
        /// Colour the scooter should show; 255 means none chosen yet, and only 0 and 1 are accepted
        /// by SetVariant.
        /// </summary>
        byte _colorVariant = 255;
        /// <summary>
        /// Colour last pushed to the meshes; starting at 255 makes the first ApplyVariant call with
        /// 0 or 1 always run.
        /// </summary>
        byte _appliedVariant = 255;
        /// <summary>
        /// Client id of the current rider; ulong.MaxValue means nobody is riding and is what
        /// TickRide and ScooterRidingView test for.
        /// </summary>
        public ulong RiderId = ulong.MaxValue;
        bool _shipAnchored;
        /// <summary>
        /// Once true, TickShipFollow stops probing whether a freshly spawned scooter landed inside
        /// the ship.
        /// </summary>
        bool _shipAnchorSettled;
        Vector3 _shipLocalPosition;
        Quaternion _shipLocalRotation;
        /// <summary>
        /// Unscaled-time deadline for that probe, set to eight seconds after network spawn.
        /// </summary>
        float _shipSpawnProbeUntil;
        ScooterHandleInteract[] _interactParts;

        /// <summary>
        /// Instantiated copy of ScooterMesh shown while riding; the stationary renderers are hidden
        /// while it exists.
        /// </summary>
        GameObject _rideProxy;
        ScooterRidingView _rideView;
        MeshRenderer[] _stationaryRenderers;
        AudioSource _stationaryAudio;
        AudioSource _movingAudio;
        BoxCollider _bodyCollider;
        Rigidbody _physicsBody;

        public byte Variant => _colorVariant;
        public ScooterHandleInteract[] InteractionParts
        {
            get
            {
                // Lazily cached, and inactive children are included, so disabled handle parts are
                // still returned.
                if (_interactParts == null) _interactParts = GetComponentsInChildren<ScooterHandleInteract>(true);
                return _interactParts;
            }
        }

        public void SetShipAnchorFromWorld()
        {
            var ship = ScooterPlugin.ShipFrame();
            if (ship == null) return;
            // Stores the scooter's pose relative to the ship so TickShipFollow can rebuild the
            // world pose after the ship moves; without a ship frame nothing changes.
            _shipLocalPosition = ship.InverseTransformPoint(transform.position);
            _shipLocalRotation = Quaternion.Inverse(ship.rotation) * transform.rotation;
            _shipAnchored = true; _shipAnchorSettled = true;
        }

        public Vector3 ParkedShipLocalPosition { get { return _shipLocalPosition; } }
        public float ParkedShipLocalYaw { get { return _shipLocalRotation.eulerAngles.y; } }

        /// <summary>
        /// Parks at a ship-local position; with no yaw given, the previously stored local rotation
        /// is kept.
        /// </summary>
        public void SetParkedInShipLocal(Vector3 localPosition, float? localYaw = null)
        {
            _shipLocalPosition = localPosition;
            if (localYaw.HasValue)
                _shipLocalRotation = Quaternion.Euler(0f, localYaw.Value, 0f);
            // The anchor is marked before the ship lookup, so it is already set even when no ship
            // frame exists yet.
            _shipAnchored = true; _shipAnchorSettled = true;
            var ship = ScooterPlugin.ShipFrame();
            if (ship == null) return;
            var world = ship.TransformPoint(localPosition);
            if (localYaw.HasValue)
                transform.rotation = ship.rotation * _shipLocalRotation;
            SetParked(world, true, null);
            // SetParked re-derives the local position from the world transform; this restores the
            // exact value the caller passed.
            _shipLocalPosition = localPosition;
            _shipAnchored = true;
        }

        internal void TickShipFollow()
        {
            if (!IsSpawned) return;
            // Late anchoring: a scooter that spawns unanchored but is found inside the ship within
            // the probe window is anchored once and reported to the plugin.
            if (!_shipAnchorSettled && Time.unscaledTime <= _shipSpawnProbeUntil &&
                ScooterPlugin.IsInsideShipPublic(transform.position))
            {
                SetShipAnchorFromWorld();
                if (_shipAnchored) ScooterPlugin.NotifyLateShipAnchor(this);
            }
            if (!_shipAnchored) return;
            var ship = ScooterPlugin.ShipFrame();
            if (ship == null) return;
            var world = ship.TransformPoint(_shipLocalPosition);
            // Snaps to the anchored pose on every call, which overrides any other movement while
            // anchored.
            transform.SetPositionAndRotation(world, ship.rotation * _shipLocalRotation);
            var body = GetComponent<Rigidbody>();
            // A kinematic body keeps its own position, so it is moved too to keep the transform
            // and body in agreement.
            if (body != null && body.isKinematic) body.position = world;
        }

        void SetOptionalItemField(string name, object value)
        {
            try
            {
                // Walks from the runtime type up through every base class; DeclaredOnly with
                // NonPublic is what lets private fields of base types be found.
                for (Type type = GetType(); type != null; type = type.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public |
                                               BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    var field = type.GetField(name, flags);
                    // The field is written only when the boxed value fits its type, e.g. a bool
                    // for isInShipRoom; a missing or mismatched field is left alone without a
                    // warning.
                    if (field != null && field.FieldType.IsAssignableFrom(value.GetType()))
                    {
                        field.SetValue(this, value);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ScooterPlugin.Log.LogWarning("[ELNEVEX SCOOTER DEPLOY] Item field " + name + ": " + ex.Message);
            }
        }

        public void SetParked(Vector3 worldPosition, bool inShip, float? worldYaw = null)
        {
            if (!IsSpawned) return;
            // Only the server, and only when parking outside the ship, detaches the network object
            // from its parent; the method is looked up by reflection and skipped if absent.
            if (IsServer && !inShip)
            {
                try
                {
                    var detach = typeof(NetworkObject).GetMethod("TryRemoveParent", new[] { typeof(bool) });
                    if (detach != null && NetworkObject != null && NetworkObject.transform.parent != null)
                    {
                        var result = detach.Invoke(NetworkObject, new object[] { true });
                        ScooterPlugin.DebugLog("[ELNEVEX SCOOTER DEPLOY] Network parent removal=" +
                                               (result == null ? null : result.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    ScooterPlugin.Log.LogWarning("[ELNEVEX SCOOTER DEPLOY] Network deparent failed: " + ex.Message);
                }
            }
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // Velocities are cleared only on a dynamic body, before it is made kinematic
                // below.
                if (!body.isKinematic)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.position = worldPosition;
            }
            transform.position = worldPosition;
            if (worldYaw.HasValue) transform.rotation = Quaternion.Euler(0f, worldYaw.Value, 0f);
            if (body != null)
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
            // Pushes base-item state so the game treats the scooter as resting where it was put,
            // inside or outside the ship room.
            SetOptionalItemField("isInShipRoom", inShip);
            if (inShip)
            {
                SetShipAnchorFromWorld();
            }
            else { _shipAnchored = false; _shipAnchorSettled = true; }
            SetOptionalItemField("isInElevator", inShip);
            // Floor targets are given in the parent's space when there is a parent, otherwise the
            // world position is used as is.
            Vector3 floorLocal = transform.parent == null
                ? worldPosition : transform.parent.InverseTransformPoint(worldPosition);
            SetOptionalItemField("targetFloorPosition", floorLocal);
            SetOptionalItemField("startFallingPosition", floorLocal);
            // Zero fall time with hasHitGround and reachedFloorTarget set marks the fall as
            // finished.
            SetOptionalItemField("fallTime", 0f);
            SetOptionalItemField("hasHitGround", true);
            SetOptionalItemField("reachedFloorTarget", true);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Cleared on spawn and again every TickRide, so the scooter is never picked up or
            // carried by enemies.
            grabbable = false;
            grabbableToEnemies = false;
            _shipSpawnProbeUntil = Time.unscaledTime + 8f;
            ScooterPlugin.OnScooterSpawn(this);
        }

        public override void OnNetworkDespawn()
        {
            // Removes the riding copy before deregistering so no visual outlives the network
            // object.
            StopRideVisual();
            ScooterPlugin.OnScooterDespawn(NetworkObjectId);
            RiderId = ulong.MaxValue;
            base.OnNetworkDespawn();
        }

        public void SetVariant(byte choice)
        {
            if (choice > 1) return;
            _colorVariant = choice;
            ApplyVariant(choice);
        }

        void ApplyVariant(byte choice)
        {
            // Skips work when the colour is already applied; a missing ScooterMesh leaves
            // _appliedVariant unchanged so a later call retries.
            if (choice > 1 || choice == _appliedVariant) return;
            var mesh = transform.Find("ScooterMesh");
            if (mesh == null) return;
            ScooterMeshLoader.ApplyVariant(mesh, choice);
            if (_rideProxy != null) ScooterMeshLoader.ApplyVariant(_rideProxy.transform, choice);
            var scan = GetComponentInChildren<ScanNodeProperties>(true);
            // The scan subtext is localised, choosing Korean or English text for blue or pink and
            // the 100 credit price.
            if (scan != null)
                scan.subText = ScooterPlugin.Localized(
                    (choice == 0 ? "파란색" : "핑크색") + " · 100크레딧",
                    (choice == 0 ? "Blue" : "Pink") + " · 100 credits");
            _appliedVariant = choice;
        }

        void UpdateRidePhysics(bool riding)
        {
            if (_bodyCollider == null) _bodyCollider = GetComponent<BoxCollider>();
            if (_physicsBody == null) _physicsBody = GetComponent<Rigidbody>();
            // Makes the box collider a trigger and the body kinematic without gravity whether
            // riding or not, so the scooter never pushes players or falls.
            if (_bodyCollider != null && !_bodyCollider.isTrigger)
                _bodyCollider.isTrigger = true;
            if (_physicsBody != null)
            {
                if (!_physicsBody.isKinematic)
                {
                    _physicsBody.velocity = Vector3.zero;
                    _physicsBody.angularVelocity = Vector3.zero;
                    _physicsBody.isKinematic = true;
                }
                _physicsBody.useGravity = false;
            }
        }

        void EnsureRideVisual(PlayerControllerB rider)
        {
            // Renderer list and riding copy are each built once and reused until StopRideVisual
            // destroys the copy.
            if (_stationaryRenderers == null)
            {
                var mesh = transform.Find("ScooterMesh");
                if (mesh == null) return;
                _stationaryRenderers = mesh.GetComponentsInChildren<MeshRenderer>(true);
            }
            if (_rideProxy == null)
            {
                var mesh = transform.Find("ScooterMesh");
                if (mesh == null) return;
                _rideProxy = Instantiate(mesh.gameObject);
                _rideProxy.name = "GJ_Scooter_Riding_Visual_Only";
                _rideView = _rideProxy.AddComponent<ScooterRidingView>();
                _rideView.Item = this;
                // Wheel and handlebar lookups may return null; ScooterRidingView checks each
                // before using it.
                _rideView.Front = _rideProxy.transform.Find("Steering/FrontWheel");
                _rideView.Rear = _rideProxy.transform.Find("RearWheel");
                _rideView.Steering = _rideProxy.transform.Find("Steering");
                // Grips sit symmetrically 0.225 either side of centre.
                _rideView.LeftGrip = CreateGripAnchor(_rideProxy.transform, _rideView.Steering,
                                                      "LeftScooterGrip", -0.225f);
                _rideView.RightGrip = CreateGripAnchor(_rideProxy.transform, _rideView.Steering,
                                                       "RightScooterGrip", 0.225f);
                ScooterMeshLoader.ApplyVariant(_rideProxy.transform, Variant);
                _stationaryAudio = GetComponent<AudioSource>();
                // The stationary source is silenced and its clip moved onto a looping 3D source on
                // the riding copy, so the sound travels with the rider.
                if (_stationaryAudio != null)
                {
                    _stationaryAudio.Stop();
                    _stationaryAudio.volume = 0f;
                    _movingAudio = _rideProxy.AddComponent<AudioSource>();
                    _movingAudio.clip = _stationaryAudio.clip;
                    _movingAudio.playOnAwake = false;
                    _movingAudio.loop = true;
                    _movingAudio.spatialBlend = 1f;
                    _movingAudio.minDistance = 2f;
                    _movingAudio.maxDistance = 25f;
                    _movingAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                    _movingAudio.volume = 0f;
                }
                ScooterPlugin.DebugLog("[ELNEVEX SCOOTER RIDE] Moving visual created id=" + NetworkObjectId +
                    " rider=" + RiderId + " color=" + (Variant == 1 ? "Pink" : "Blue"));
            }
            if (_rideView != null) _rideView.Rider = rider;
            // The item's own mesh is hidden each tick while riding so only the moving copy is
            // visible.
            foreach (MeshRenderer renderer in _stationaryRenderers)
                if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// Places the anchor at a fixed point in the copy's local space but parents it to the
        /// handlebar, so it turns with the steering.
        /// </summary>
        static Transform CreateGripAnchor(Transform root, Transform steering, string name, float x)
        {
            var anchor = new GameObject(name);
            Transform rotationSource = steering != null ? steering : root;
            anchor.transform.SetParent(rotationSource, false);
            anchor.transform.position = root.TransformPoint(new Vector3(x, 1.075f, 0.589f));
            anchor.transform.rotation = rotationSource.rotation;
            return anchor.transform;
        }

        public ScooterRidingView RideView { get { return _rideView; } }

        void StopRideVisual()
        {
            // Restores the parked state: the copy and moving audio go away, stationary renderers
            // return, and the stationary sound stays muted.
            if (_movingAudio != null) _movingAudio.Stop();
            if (_rideProxy != null) Destroy(_rideProxy);
            _rideProxy = null; _rideView = null; _movingAudio = null;
            if (_stationaryRenderers != null)
                foreach (MeshRenderer renderer in _stationaryRenderers)
                    if (renderer != null) renderer.enabled = true;
            if (_stationaryAudio != null) { _stationaryAudio.Stop(); _stationaryAudio.volume = 0f; }
        }

        void UpdateRideAudio(bool moving)
        {
            var source = _movingAudio;
            if (source == null || source.clip == null) return;
            float targetVolume = moving ? 0.82f : 0f;
            // Volume fades at 3.3 per second, so going from 0 to 0.82 takes about a quarter
            // second.
            source.volume = Mathf.MoveTowards(source.volume, targetVolume, Time.deltaTime * 3.3f);
            if (moving)
            {
                // Pitch follows speed: 0.35 or less gives 0.93, 11.96 or more gives 1.08, and
                // about 6.16 gives roughly 1.005.
                source.pitch = Mathf.Lerp(0.93f, 1.08f, Mathf.InverseLerp(0.35f, 11.96f, _rideView == null ? 0f : _rideView.CurrentSpeed));
                if (!source.isPlaying) source.Play();
            }
            else if (source.isPlaying && source.volume <= 0.002f)
                source.Stop();
        }

        public void TickRide()
        {
            if (!IsSpawned) return;
            // Any hide flags on the object are cleared each tick.
            if (gameObject.hideFlags != HideFlags.None) gameObject.hideFlags = HideFlags.None;
            bool riding = RiderId != ulong.MaxValue;
            grabbable = false;
            grabbableToEnemies = false;
            UpdateRidePhysics(riding);
            // A held scooter or no rider tears the riding visual down.
            if (!riding || isHeld) { StopRideVisual(); return; }
            PlayerControllerB rider = null;
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                foreach (var candidate in StartOfRound.Instance.allPlayerScripts)
                    if (candidate != null && candidate.actualClientId == RiderId) { rider = candidate; break; }
            if (rider == null || rider.isPlayerDead) { StopRideVisual(); return; }
            EnsureRideVisual(rider);
            // Engine sound counts as moving only above 0.7 speed.
            UpdateRideAudio(_rideView != null && _rideView.CurrentSpeed > 0.7f);
            var pose = rider.GetComponent<ScooterPose>();
            // The pose component is added to the rider on first ride and reused afterwards.
            if (pose == null) pose = rider.gameObject.AddComponent<ScooterPose>();
            pose.Riding = true;
            pose.CurrentScooter = this;
            pose.LeftGrip = _rideView == null ? null : _rideView.LeftGrip;
            pose.RightGrip = _rideView == null ? null : _rideView.RightGrip;
        }
    }

    /// <summary>
    /// The order of 1600 makes this LateUpdate run after scripts with lower order, so it reads the
    /// rider's position after they have moved it.
    /// </summary>
    [DefaultExecutionOrder(1600)]
    public sealed class ScooterRidingView : MonoBehaviour
    {
        public ScooterItem Item;
        public PlayerControllerB Rider;
        public Transform Front;
        public Transform Rear;
        public Transform Steering;
        public Transform LeftGrip;
        public Transform RightGrip;
        public float CurrentSpeed { get; private set; }
        float _steerVisual;
        float _previousFacingYaw;
        bool _hasFacingYaw;
        float _lastTime;
        Vector3 _lastPos;
        Quaternion _facing;

        void LateUpdate()
        {
            // Destroys its own copy once the ride ends; ScooterItem then sees _rideProxy as null
            // and would build a new one on the next ride.
            if (Item == null || Rider == null || Item.RiderId == ulong.MaxValue)
            { Destroy(gameObject); return; }
            Vector3 target = Rider.transform.position;
            Vector3 forward = Vector3.ProjectOnPlane(Rider.transform.forward, Vector3.up);
            // Looking straight up or down leaves almost no horizontal forward, so the copy keeps
            // its previous heading.
            if (forward.sqrMagnitude < 0.001f) forward = transform.forward;
            _facing = Quaternion.LookRotation(forward.normalized, Vector3.up);
            transform.SetPositionAndRotation(
                target - forward.normalized * 0.16f + Vector3.down * 0.13f, _facing);
            float dt = Mathf.Max(0.001f, Time.time - _lastTime);
            // Speed is distance over elapsed time, zero on the first frame and capped at 30.
            float speed = _lastTime <= 0f ? 0f : Mathf.Clamp(Vector3.Distance(target, _lastPos) / dt, 0f, 30f);
            // Exponential smoothing; at 60 fps about 15% of the gap to the new speed is closed per
            // frame.
            CurrentSpeed = Mathf.Lerp(CurrentSpeed, speed, 1f - Mathf.Exp(-10f * Time.deltaTime));
            // Wheel spin in degrees is distance over wheel radius; at speed 5, 0.02 s frame and
            // Scale 1 that is 0.1 / 0.134 rad, about 43 degrees.
            float angle = CurrentSpeed * Time.deltaTime / (0.134f * ScooterPlugin.Scale) * Mathf.Rad2Deg;
            if (Front != null) Front.Rotate(Vector3.right, angle, Space.Self);
            if (Rear != null) Rear.Rotate(Vector3.right, angle, Space.Self);
            float facingYaw = _facing.eulerAngles.y;
            float yawRate = _hasFacingYaw
                ? Mathf.DeltaAngle(_previousFacingYaw, facingYaw) / Mathf.Max(dt, 0.016f)
                : 0f;
            _previousFacingYaw = facingYaw;
            _hasFacingYaw = true;
            // Estimated steering from heading change: 115 degrees per second or more gives the
            // full 25 degrees, 57.5 gives 12.5.
            float steerTarget = Mathf.Clamp(yawRate / 115f, -1f, 1f) * 25f;
            // For the local rider, the drive controller's actual steer angle replaces the
            // estimate.
            if (Rider == ScooterPlugin.LocalRider)
            {
                var controller = Rider.GetComponent<ScooterDriveController>();
                if (controller != null) steerTarget = controller.SteerAngle;
            }
            // The handlebar turns toward the target at no more than 180 degrees per second.
            _steerVisual = Mathf.MoveTowards(_steerVisual, steerTarget, 180f * Time.deltaTime);
            if (Steering != null)
            {
                // The rest pose is captured once so the steer angle is applied relative to it
                // rather than accumulating.
                if (!_hasNeutralSteer)
                {
                    _neutralSteer = Steering.localRotation;
                    _hasNeutralSteer = true;
                }
                Steering.localRotation = _neutralSteer * Quaternion.Euler(0f, _steerVisual, 0f);
            }
            _lastPos = target; _lastTime = Time.time;
        }
        Quaternion _neutralSteer = Quaternion.identity;
        bool _hasNeutralSteer;
    }

    /// <summary>
    /// Order 1800 runs ship following after the riding view's LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(1800)]
    public sealed class ScooterTracker : MonoBehaviour
    {
        ScooterItem _item;
        void OnEnable()
        {
            _item = GetComponent<ScooterItem>();
            // Keeps the plugin's shared scooter set in step with this component's enabled state.
            if (_item != null) ScooterPlugin.AllScooters.Add(_item);
        }

        void LateUpdate()
        {
            if (_item != null) _item.TickShipFollow();
        }

        void OnDisable()
        {
            if (_item != null) ScooterPlugin.AllScooters.Remove(_item);
        }
    }
}
