/*
 * Drives a scooter for the local rider by taking over that player's movement. Each frame the
 * controller reads WASD, eases velocity and heading toward targets, moves the CharacterController,
 * and keeps an attached camera within 90 degrees of the heading. When the plugin's rider or
 * mounted scooter no longer match, or the player dies, it hands movement back and removes itself.
 * A static guard class installs Harmony prefixes that suppress sprint, crouch, footsteps, ladder
 * use and the rider's jump sound. A handle component opens its interact trigger only while the
 * scooter is free and passes the interaction to the plugin's mount routine.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VelriTra
{
    /// <summary>
    /// The high execution order runs this LateUpdate after scripts with lower order, so its writes
    /// to the player's rotation and camera come after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class ScooterDriveController : MonoBehaviour
    {
        /// <summary>
        /// _hadDisabledMoveInput holds the flag from before mounting so Restore can put it back;
        /// _restored makes Restore run once; _yaw is the heading in degrees, _velocity the signed
        /// forward speed, _steer the eased visual steer angle within ±25.
        /// </summary>
        private PlayerControllerB _player; private bool _hadDisabledMoveInput, _restored; private float _yaw, _velocity, _steer;
        // Input is ignored until the mounting animation has had time to play,
        // then the scooter and camera begin to move.
        private float _readyToDriveAt;
        private const float MountAnimationSeconds = 0.82f;
        /// <summary>
        /// The camera's world yaw may differ from the scooter heading by at most this many degrees
        /// either way.
        /// </summary>
        private const float MaxCameraRelativeYaw = 90f;
        /// <summary>
        /// The camera rotation at the end of the last LateUpdate, used to tell whether other code
        /// turned the camera before this frame's mouse fallback.
        /// </summary>
        private Quaternion _previousCameraRotation;
        private bool _hasPreviousCameraRotation;
        public float SteerAngle => _steer;
        /// <summary>
        /// The original disableMoveInput is saved before it is overwritten. Heading comes from the
        /// flattened forward: Atan2(x, z) on forward (1,0,0) gives 90 degrees. If forward is nearly
        /// vertical, the Euler y angle is used instead.
        /// </summary>
        private void Awake() { _player = GetComponent<PlayerControllerB>(); if (_player == null) { enabled = false; return; } _hadDisabledMoveInput = _player.disableMoveInput; Vector3 f = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up); _yaw = f.sqrMagnitude > .001f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : _player.transform.eulerAngles.y; _readyToDriveAt = Time.time + MountAnimationSeconds; _player.disableMoveInput = true; _player.moveInputVector = Vector2.zero; ScooterPlugin.DebugLog("[GJ SCOOTER DRIVE] Vehicle steering active (W/S throttle, A/D yaw; no sprint/crouch/ladder)."); }
        /// <summary>
        /// The Input System keyboard is used when present, otherwise legacy input; any exception
        /// counts as not pressed.
        /// </summary>
        private static bool Pressed(Key k, KeyCode legacy) { try { return Keyboard.current != null ? Keyboard.current[k].isPressed : Input.GetKey(legacy); } catch { return false; } }
        private void LateUpdate()
        {
            if (_player == null || ScooterPlugin.LocalRider != _player || ScooterPlugin.MountedScooter == null || _player.isPlayerDead) { Restore(); Destroy(this); return; }
            // Reapplied every frame so the player's own walking, sprint and crouch stay off for
            // the whole ride.
            _player.disableMoveInput = true; _player.moveInputVector = Vector2.zero; _player.isSprinting = false; if (_player.isCrouching) _player.Crouch(false);
            // On a ladder the method returns before the camera snapshot at the end, so the next
            // frame's ownership check compares against an older rotation.
            if (_player.isClimbingLadder) { _velocity = 0f; return; }
            if (ScooterPoseEditor.IsEditing) { _velocity = 0f; _steer = 0f; return; }
            bool w = Pressed(Key.W, KeyCode.W), s = Pressed(Key.S, KeyCode.S), a = Pressed(Key.A, KeyCode.A), d = Pressed(Key.D, KeyCode.D);
            // Opposite keys cancel: W and S together give 0. axisT is +1 for D (right) and -1 for
            // A.
            float axisF = (w ? 1f : 0f) - (s ? 1f : 0f), axisT = (d ? 1f : 0f) - (a ? 1f : 0f);
            // Input is zeroed during the mount delay and in chat, terminal or special animations,
            // but velocity still eases toward zero below.
            if (Time.time < _readyToDriveAt || _player.isTypingChat || _player.inTerminalMenu || _player.inSpecialInteractAnimation) { axisF = 0f; axisT = 0f; }
            // Speed is clamped to 5..40 and reverse is 48 percent of it: Speed 20 gives a target
            // of 20 forward or -9.6 in reverse.
            float spd = Mathf.Clamp(ScooterPlugin.Speed.Value, 5f, 40f), target = axisF > 0 ? spd : (axisF < 0 ? -spd * .48f : 0f);
            // Coasting slows at 16 units/s², while driving, including a change of direction, moves
            // at 9: from 0 to 20 takes about 2.2 s, and from 20 to a stop about 1.25 s.
            float accel = Mathf.Abs(target) < .01f ? 16f : 9f; _velocity = Mathf.MoveTowards(_velocity, target, accel * Time.deltaTime);
            // Turning grows with speed and is full at 65 percent of top speed, with a floor of 2:
            // at Speed 20 it is full at 13, and at 6.5 it is half.
            float steerAmount = Mathf.Clamp01(Mathf.Abs(_velocity) / Mathf.Max(2f, spd * .65f));
            // Yaw turns at up to 105 degrees per second and flips sign in reverse, so D backs the
            // nose right like a car. The visual steer eases toward ±25 at 150 degrees per second
            // whatever the speed.
            _yaw += axisT * Mathf.Sign(_velocity) * 105f * steerAmount * Time.deltaTime; _steer = Mathf.MoveTowards(_steer, axisT * 25f, 150f * Time.deltaTime);
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            if (_player.thisController != null && _player.thisController.enabled) _player.thisController.Move(rot * Vector3.forward * (_velocity * Time.deltaTime));
            Transform cam = _player.gameplayCamera == null ? null : _player.gameplayCamera.transform;
            // The camera forward is taken before the body turns, because turning the parent
            // carries a child camera with it.
            bool attachedCamera = cam != null && cam.IsChildOf(_player.transform);
            Vector3 preservedCameraForward = cam == null ? Vector3.forward : cam.forward;
            _player.transform.rotation = rot;
            if (attachedCamera && preservedCameraForward.sqrMagnitude > .001f)
            {
                Vector3 preservedDir = preservedCameraForward.normalized;
                // Asin of -y gives Unity pitch, positive when looking down. The ±0.985 clamp keeps
                // pitch near ±80 degrees and away from the poles, where facing is undefined.
                float preservedPitch = Mathf.Asin(Mathf.Clamp(-preservedDir.y, -.985f, .985f)) * Mathf.Rad2Deg;
                float preservedFacing = Mathf.Atan2(preservedDir.x, preservedDir.z) * Mathf.Rad2Deg;
                float preservedRelative = Mathf.Clamp(Mathf.DeltaAngle(_yaw, preservedFacing), -MaxCameraRelativeYaw, MaxCameraRelativeYaw);
                // Puts back the camera's old world direction after the body turn, with its yaw
                // clamped to the allowed offset from the heading.
                cam.rotation = Quaternion.Euler(preservedPitch, _yaw + preservedRelative, 0f);
            }
            if (attachedCamera && !ScooterPoseEditor.IsEditing && Cursor.lockState == CursorLockMode.Locked && Mouse.current != null)
            {
                Vector2 mouseDelta = Mouse.current.delta.ReadValue();
                // If the camera turned more than 0.055 degrees since last frame's snapshot, other
                // code has already applied look input this frame. The fallback is then skipped so
                // the mouse is not applied twice.
                bool gameplayCameraOwnedThisFrame = _hasPreviousCameraRotation && Quaternion.Angle(_previousCameraRotation, Quaternion.LookRotation(preservedCameraForward, Vector3.up)) > .055f;
                if (mouseDelta.sqrMagnitude > .1f && !gameplayCameraOwnedThisFrame)
                {
                    Vector3 currentCameraForward = cam.forward;
                    float pitch = Mathf.Asin(Mathf.Clamp(-currentCameraForward.y, -.985f, .985f)) * Mathf.Rad2Deg;
                    float cameraFacing = Mathf.Atan2(currentCameraForward.x, currentCameraForward.z) * Mathf.Rad2Deg;
                    // Applied only when the game did not already rotate the
                    // camera since the last frame.
                    cameraFacing += mouseDelta.x * _cameraFallbackSensitivity;
                    // Moving the mouse up lowers pitch, which looks up. Pitch is held within ±80
                    // degrees.
                    pitch = Mathf.Clamp(pitch - mouseDelta.y * _cameraFallbackSensitivity, -80f, 80f);
                    float relative = Mathf.Clamp(Mathf.DeltaAngle(_yaw, cameraFacing), -MaxCameraRelativeYaw, MaxCameraRelativeYaw);
                    cam.rotation = Quaternion.Euler(pitch, _yaw + relative, 0f);
                }
            }
            // The snapshot is taken after every adjustment so the next frame compares only against
            // changes made by other code.
            if (cam != null) { _previousCameraRotation = cam.rotation; _hasPreviousCameraRotation = true; }
        }
        /// <summary>
        /// Returns the camera only while it sits under the player's hierarchy; otherwise Restore
        /// leaves the rotation alone.
        /// </summary>
        private Transform GetAttachedGameplayCamera()
        {
            if (_player == null || _player.gameplayCamera == null) return null;
            Transform cam = _player.gameplayCamera.transform;
            return cam != null && cam.IsChildOf(_player.transform) ? cam : null;
        }
        public void Restore()
        {
            // Because of the flag, the explicit call in LateUpdate and the later call from
            // OnDestroy do the work only once.
            if (_restored) return; _restored = true; if (_player == null) return;
            Transform cam = GetAttachedGameplayCamera();
            if (cam != null && !_player.isPlayerDead)
            {
                Vector3 fwd = cam.forward;
                Vector3 flat = Vector3.ProjectOnPlane(fwd, Vector3.up);
                if (flat.sqrMagnitude > .001f)
                {
                    // The body faces the camera's horizontal direction, and turning it also turns
                    // the child camera, so fwd was captured first.
                    _player.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                    // Keep the camera looking where it was when dismounting.
                    cam.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                }
            }
            // Gives back the move-input flag saved in Awake and clears any leftover input and
            // sprint.
            _player.disableMoveInput = _hadDisabledMoveInput; _player.moveInputVector = Vector2.zero; _player.isSprinting = false;
        }
        private void OnDestroy() => Restore();

        // Degrees of camera rotation per unit of mouse delta in the fallback path.
        private float _cameraFallbackSensitivity = .09f;
    }

    /// <summary>Block player/item paths only while this instance is mounted/carried.</summary>
    internal static class ScooterRideGuards
    {
        /// <summary>
        /// Static members are left out, so only instance methods and accessors are found.
        /// </summary>
        private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        private static readonly System.Reflection.FieldInfo MovementAudioField = HarmonyLib.AccessTools.Field(typeof(PlayerControllerB), "movementAudio");
        // Used when no field named movementAudio is found.
        private static readonly System.Reflection.PropertyInfo MovementAudioProperty = HarmonyLib.AccessTools.Property(typeof(PlayerControllerB), "movementAudio");

        /// <summary>
        /// Only the local rider counts, and only while a scooter is mounted.
        /// </summary>
        private static bool IsMounted(PlayerControllerB p) => p != null && p == ScooterPlugin.LocalRider && ScooterPlugin.MountedScooter != null;
        /// <summary>
        /// Remote riders are matched by scooter RiderId against the player's client id, so other
        /// players' scooters count too.
        /// </summary>
        private static bool IsAnyRider(PlayerControllerB p)
        {
            if (p == null) return false;
            if (IsMounted(p)) return true;
            foreach (ScooterItem s in ScooterPlugin.AllScooters) if (s != null && s.RiderId == p.actualClientId) return true;
            return false;
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original, so sprint and crouch callbacks
        /// are dropped only for the mounted local player.
        /// </summary>
        private static bool BlockAction(PlayerControllerB __instance) => !IsMounted(__instance);
        /// <summary>
        /// Footsteps are dropped for any rider, local or remote.
        /// </summary>
        private static bool BlockFootstep(PlayerControllerB __instance) => !IsAnyRider(__instance);
        /// <summary>
        /// Tries the field first, then the property; a missing member or any exception gives null.
        /// </summary>
        private static AudioSource GetMovementAudio(PlayerControllerB player)
        {
            if (player == null) return null;
            try
            {
                if (MovementAudioField != null) return MovementAudioField.GetValue(player) as AudioSource;
                if (MovementAudioProperty != null) return MovementAudioProperty.GetValue(player, null) as AudioSource;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// __0 is the clip argument. Any clip other than the jump sound returns true at once, so
        /// only jump plays pay for the loop over all players.
        /// </summary>
        private static bool BlockMountedJumpSound(AudioSource __instance, AudioClip __0)
        {
            if (__instance == null || __0 == null) return true;
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.playerJumpSFX == null || !ReferenceEquals(__0, s.playerJumpSFX)) return true;
            if (s.allPlayerScripts == null) return true;
            foreach (PlayerControllerB p in s.allPlayerScripts)
            {
                if (p == null || !IsAnyRider(p)) continue;
                if (ReferenceEquals(GetMovementAudio(p), __instance)) return false;
            }
            return true;
        }

        /// <summary>Hooks AudioSource.PlayOneShot(clip) and PlayOneShot(clip, volume).
        /// Only the jump clip played on a rider's movement AudioSource is
        /// suppressed; all other sounds pass through.</summary>
        private static int PatchMountedJumpSound(HarmonyLib.Harmony h)
        {
            int patched = 0;
            System.Reflection.MethodInfo prefix = typeof(ScooterRideGuards).GetMethod(nameof(BlockMountedJumpSound), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (prefix == null) return 0;

            foreach (System.Reflection.MethodInfo method in typeof(AudioSource).GetMethods(All))
            {
                if (method.Name != "PlayOneShot") continue;
                System.Reflection.ParameterInfo[] p = method.GetParameters();
                // Only the (AudioClip) and (AudioClip, float) overloads pass; each one patched
                // adds to the returned count.
                if (p.Length != 1 && p.Length != 2) continue;
                if (p[0].ParameterType != typeof(AudioClip)) continue;
                if (p.Length == 2 && p[1].ParameterType != typeof(float)) continue;

                try
                {
                    h.Patch(method, prefix: new HarmonyLib.HarmonyMethod(prefix));
                    patched++;
                }
                catch (System.Exception e)
                {
                    ScooterPlugin.Log.LogWarning("[GJ SCOOTER GUARD] jump sound hook unavailable: " + e.Message);
                }
            }
            return patched;
        }

        // InteractTrigger.Interact is the path the game uses for ladders.
        // Ladder triggers are blocked while the local player is mounted or
        // while ladders are held back until E is released.
        private static bool BlockLadder(InteractTrigger __instance) => !(__instance != null && __instance.isLadder && (ScooterPlugin.LocalRider != null || ScooterPlugin.BlockLadderUntilEReleased));

        /// <summary>
        /// The first method with the name is patched and overloads are ignored. A missing method or
        /// prefix, or a thrown patch error, returns false.
        /// </summary>
        private static bool PatchIfAvailable(HarmonyLib.Harmony h, System.Type target, string method, string prefix)
        {
            System.Reflection.MethodInfo m = null;
            System.Reflection.MethodInfo[] methods = target.GetMethods(All);
            for (int i = 0; i < methods.Length; i++) if (methods[i].Name == method){ m=methods[i]; break; }
            if (m == null) return false;
            System.Reflection.MethodInfo p = typeof(ScooterRideGuards).GetMethod(prefix, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (p == null) return false;
            try { h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(p)); return true; }
            catch (System.Exception e) { ScooterPlugin.Log.LogWarning("[GJ SCOOTER GUARD] " + method + " patch failed: " + e.Message); return false; }
        }
        /// <summary>
        /// The count covers up to four action, three footstep and one ladder patch; jump-sound
        /// hooks are counted apart.
        /// </summary>
        public static void Install(HarmonyLib.Harmony h)
        {
            int n = 0;
            string[] actions = new[] { "Sprint_performed", "Sprint_canceled", "Crouch_performed", "Crouch_canceled" };
            for (int i=0;i<actions.Length;i++) if (PatchIfAvailable(h, typeof(PlayerControllerB), actions[i], "BlockAction")) n++;
            string[] steps = new[] { "PlayFootstepSound", "PlayFootstepLocal", "PlayFootstepServer" };
            for (int i=0;i<steps.Length;i++) if (PatchIfAvailable(h, typeof(PlayerControllerB), steps[i], "BlockFootstep")) n++;
            int jumpSoundHooks = PatchMountedJumpSound(h);
            if (PatchIfAvailable(h, typeof(InteractTrigger), "Interact", "BlockLadder")) n++;
            ScooterPlugin.DebugLog("[GJ SCOOTER GUARD] Mounted-only sprint/crouch/ladder/footstep protections=" + n + "; jump-sound one-shot hooks=" + jumpSoundHooks);
        }
    }
    /// <summary>Press E on a free scooter's handle trigger to mount it.</summary>
    public sealed class ScooterHandleInteract : MonoBehaviour
    {
        private InteractTrigger _trigger; private ScooterItem _scooter;
        /// <summary>
        /// If the trigger or the parent scooter is missing, no listener is added and Update does
        /// nothing.
        /// </summary>
        private void Start() { _trigger = GetComponent<InteractTrigger>(); _scooter = GetComponentInParent<ScooterItem>(); if (_trigger == null || _scooter == null) return; if (_trigger.onInteract == null) _trigger.onInteract = new InteractEvent(); _trigger.onInteract.AddListener(OnInteract); }
        private void OnDestroy() { if (_trigger != null && _trigger.onInteract != null) _trigger.onInteract.RemoveListener(OnInteract); }
        private void Update()
        {
            if (_trigger == null || _scooter == null) return;
            PlayerControllerB p = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // Recomputed every frame. A RiderId of ulong.MaxValue is treated as unridden, and the
            // scooter must be spawned, not held, and the local player free to ride and alive.
            _trigger.interactable = _scooter.IsSpawned && _scooter.RiderId == ulong.MaxValue && !_scooter.isHeld && ScooterPlugin.LocalRider == null && ScooterPlugin.CanRideHere(p) && p != null && p.isPlayerControlled && !p.isPlayerDead;
        }
        private void OnInteract(PlayerControllerB player) => ScooterPlugin.TryMountFromHandle(player, _scooter);
    }
}
