/*
 * Runs a battery-powered toy item: while switched on it loops a song, drains a charge timer that
 * is mirrored into the item's battery, and makes audible noise on the server. A local player
 * holding it in the active slot presses R to request a toggle or left-clicks to request a throw,
 * and both requests go through GJDogDollPlugin. The server starts a queued throw in FixedUpdate
 * once the item leaves the hand, simulates the arc with sphere casts in LateUpdate, and broadcasts
 * the start and end of the flight. Clients run the same arc without collision checks. Each frame
 * LateUpdate also poses the DogVisual child for its state: held, flying, playing or resting.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlnoFen
{
    /// <summary>
    /// Needs a GrabbableObject on the same object and a child named DogVisual that carries the
    /// MeshRenderer and the song AudioSource. Without that child LateUpdate exits early, so no
    /// posing, ground snapping or flight steps happen.
    /// </summary>
    public sealed class DogDollController : MonoBehaviour
    {
        public GrabbableObject Item { get; private set; } = null!;
        public bool Playing { get; private set; }
        /// <summary>
        /// Remaining play time in seconds, capped at max(10, ChargeSeconds). Only the server drains
        /// it; clients receive it through ApplyRemoteState.
        /// </summary>
        public float SecondsLeft { get; private set; }

        private AudioSource? audioSource;
        /// <summary>
        /// Sits on the root object and plays the pickup and drop sounds. The looping song plays
        /// from the DogVisual source instead.
        /// </summary>
        private AudioSource? oneShotSource;
        private bool previousHeld;
        private bool heldInitialized;
        private Transform? visual;
        private MeshRenderer? mainRenderer;
        private GameObject? firstPersonVisual;
        private MeshRenderer? firstPersonRenderer;
        /// <summary>
        /// The sentinel holder id and the old timestamp make WasRecentlyHeldBy return false until
        /// someone has held the item.
        /// </summary>
        private ulong lastHolderId = ulong.MaxValue;
        private float lastHeldTime = -999f;
        private float noiseCountdown;
        private float netCountdown;
        private float inputDelay;
        /// <summary>
        /// Throw data stored by QueueThrow and read only by the server in FixedUpdate.
        /// </summary>
        private Vector3 queuedThrowDirection;
        private Vector3 queuedThrowOrigin;
        private bool throwPending;
        private float throwRequestedTime;
        private bool flying;
        private Vector3 flightPos;
        private Vector3 flightVel;
        private float flightTime;
        private int lastPoseState = -1;
        private bool groundedSnap;
        private bool hasLoggedMissingAudio;
        /// <summary>
        /// Battery fraction this component wrote most recently. Update compares it with the
        /// battery's current value to detect a charge written by something else.
        /// </summary>
        private float lastWrittenCharge = 1f;
        private const float Gravity = 16f;
        /// <summary>
        /// Time before which SnapToGroundOnce will not cast again, giving at most one ground probe
        /// per 0.25 s.
        /// </summary>
        private float nextGroundCheck;

        /// <summary>
        /// True from the moment a throw is queued until the flight ends, which covers the wait for
        /// release as well as the arc.
        /// </summary>
        internal bool IsCustomFlightActive => flying || throwPending;

        private void Start()
        {
            Item = GetComponent<GrabbableObject>();
            visual = transform.Find("DogVisual");
            audioSource = visual != null ? visual.GetComponent<AudioSource>() : null;
            oneShotSource = GetComponent<AudioSource>();
            if (visual != null) mainRenderer = visual.GetComponent<MeshRenderer>();
            // Charge duration never drops below 10 s. For example, ChargeSeconds 5 gives 10.
            float duration = Mathf.Max(10f, GJDogDollPlugin.ChargeSeconds.Value);
            // An item with no battery gets a new one built with charge 1f, so SecondsLeft starts
            // full and the charge sync always has somewhere to write.
            if (Item != null && Item.insertedBattery == null) Item.insertedBattery = new Battery(false, 1f);
            SecondsLeft = Item != null && Item.insertedBattery != null
                ? Mathf.Clamp01(Item.insertedBattery.charge) * duration
                : duration;
            // Seeding this from the existing charge keeps the first Update from reading that
            // charge as an outside recharge. Example: charge 0.5 and duration 60 give SecondsLeft
            // 30 and 0.5 here.
            lastWrittenCharge = SecondsLeft / duration;
            if (audioSource != null)
            {
                audioSource.clip = GJDogDollPlugin.DogSong;
                // Full 3D positioning with no doppler pitch shift, so the song does not warble
                // while the doll flies.
                audioSource.spatialBlend = 1f;
                audioSource.dopplerLevel = 0f;
            }
            if (Item != null)
            {
                Item.grabbable = true;
                Item.grabbableToEnemies = true;
            }
            var rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                // A kinematic body with no gravity means the physics engine never moves the item.
                // Only the flight and snap code set its position.
                rb.isKinematic = true;
                rb.useGravity = false;
            }
        }

        private void OnDestroy()
        {
            if (firstPersonVisual != null) Destroy(firstPersonVisual);
        }

        /// <summary>
        /// Matches the current holder, or the last holder for 2 s after the last frame they held
        /// it, so a client still matches just after the item has left its hand.
        /// </summary>
        public bool WasRecentlyHeldBy(ulong clientId)
        {
            if (Item != null && Item.playerHeldBy != null && Item.playerHeldBy.actualClientId == clientId) return true;
            return lastHolderId == clientId && Time.time - lastHeldTime < 2f;
        }

        public void QueueThrow(Vector3 direction, Vector3 origin)
        {
            // Directions shorter than 0.1 are ignored, and any pending throw stays as it was.
            if (direction.sqrMagnitude < .01f) return;
            queuedThrowDirection = direction.normalized;
            queuedThrowOrigin = origin;
            throwRequestedTime = Time.time;
            throwPending = true;
            groundedSnap = false;
        }

        public void BeginRemoteFlight(Vector3 origin, Vector3 velocity)
        {
            StartCoroutine(BeginAfterRelease(origin, velocity));
        }

        /// <summary>
        /// Waits for at most 1 s for the item to stop being held. BeginFlight refuses a still-held
        /// item, so if the wait times out the flight is skipped.
        /// </summary>
        private IEnumerator BeginAfterRelease(Vector3 origin, Vector3 velocity)
        {
            float until = Time.time + 1f;
            while (Item != null && Item.isHeld && Time.time < until) yield return null;
            BeginFlight(origin, velocity);
        }

        private void BeginFlight(Vector3 origin, Vector3 velocity)
        {
            // A null or held item does not fly.
            if (Item == null || Item.isHeld) return;
            flying = true;
            flightPos = origin;
            flightVel = velocity;
            flightTime = 0f;
            groundedSnap = false;
            // The item cannot be picked up mid-air. EndRemoteFlight makes it grabbable again.
            Item.grabbable = false;
            var rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            // Marks the item's own fall fields as a finished fall. DriveFlight repeats this after
            // every move so those fields follow the new position.
            SetSettledVanillaState();
            transform.position = origin;
        }

        private void SetSettledVanillaState()
        {
            if (Item == null) return;
            Item.reachedFloorTarget = true;
            Item.hasHitGround = true;
            Item.fallTime = 1f;
            Item.targetFloorPosition = transform.localPosition;
            Item.startFallingPosition = transform.localPosition;
        }

        private void FixedUpdate()
        {
            var network = NetworkManager.Singleton;
            // Only the server turns a queued throw into a flight.
            if (Item == null || network == null || !network.IsServer || !throwPending) return;
            // A throw whose item is never released within 1.5 s is dropped.
            if (Time.time - throwRequestedTime > 1.5f)
            {
                throwPending = false;
                return;
            }
            // While the item is still held, the throw stays pending and is checked again on the
            // next fixed step.
            if (Item.isHeld || Item.playerHeldBy != null) return;
            throwPending = false;
            var direction = queuedThrowDirection.normalized;
            // Clamp downward bias so thrown dolls cannot punch into the floor.
            direction.y = Mathf.Max(-.06f, direction.y);
            // Renormalizing can push y slightly below the clamp. Example: aim (0.8, -0.6, 0)
            // becomes (0.8, -0.06, 0) and then about (0.997, -0.075, 0).
            direction.Normalize();
            // Speed comes from the aim and ThrowSpeed, plus a fixed ThrowLift upward component
            // that does not depend on the aim.
            var velocity = direction * GJDogDollPlugin.ThrowSpeed.Value + Vector3.up * GJDogDollPlugin.ThrowLift.Value;
            var origin = queuedThrowOrigin;
            BeginFlight(origin, velocity);
            // Sends the same origin and velocity so clients run a matching arc.
            GJDogDollPlugin.Instance?.BroadcastFlightStart(this, origin, velocity);
        }

        private static int FlightMask()
        {
            // Full scene mask is more reliable for modded maps with custom collider layers.
            return ~0;
        }

        private void DriveFlight(float dt)
        {
            if (!flying) return;
            // A slow frame advances the arc by at most 0.045 s. flightTime counts this capped
            // time, so the time limits below are measured in simulated time.
            dt = Mathf.Min(dt, .045f);
            flightTime += dt;
            var network = NetworkManager.Singleton;
            bool server = network != null && network.IsServer;
            Vector3 nextVel = flightVel + Vector3.down * (Gravity * dt);
            // Exact constant-gravity step. Example: velocity
            // (10,3,0) and dt 0.04 give a move of (0.4, 0.107, 0).
            Vector3 next = flightPos + flightVel * dt + Vector3.down * (.5f * Gravity * dt * dt);

            // Only the server checks collisions. Clients move freely and stop when an end
            // broadcast calls EndRemoteFlight or when 12 s have passed.
            if (server)
            {
                Vector3 motion = next - flightPos;
                if (motion.sqrMagnitude > .000001f)
                {
                    // Sweeps a sphere of radius 0.11 along this step's movement plus 0.02 extra,
                    // collecting every hit.
                    var hits = Physics.SphereCastAll(flightPos, .11f, motion.normalized, motion.magnitude + .02f, FlightMask(), QueryTriggerInteraction.Ignore);
                    // SphereCastAll returns hits in no set order, so they are sorted nearest first
                    // and the first usable hit wins.
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (var hit in hits)
                    {
                        // Skips the doll's own colliders and any player.
                        if (hit.collider == null || hit.collider.transform == transform || hit.collider.transform.IsChildOf(transform)) continue;
                        if (hit.collider.GetComponentInParent<PlayerControllerB>() != null) continue;

                        // Distance 0.002 or less rejects hits the sphere already overlapped at its
                        // start. The hit point must also lie within max(1.5, step + 0.5) of the
                        // current position.
                        // Never settle from a bogus initial overlap; sweep must be near the throw.
                        bool nearby = hit.distance > .002f && (hit.point - flightPos).sqrMagnitude < Mathf.Pow(Mathf.Max(1.5f, motion.magnitude + .5f), 2f);

                        // A hit lands the doll only if the surface faces upward (normal y above
                        // 0.72), the doll is falling, and more than 0.18 s have passed. An upward
                        // surface that is not nearby is skipped and never handled as a wall.
                        if (hit.normal.y > .72f && nextVel.y < 0f && flightTime > .18f)
                        {
                            // Rests 0.035 above the floor hit at the step's end x and z. LandAt
                            // then refines the height.
                            if (nearby) { LandAt(new Vector3(next.x, hit.point.y + .035f, next.z)); return; }
                            continue;
                        }

                        // A degenerate normal is replaced by the reverse of the motion.
                        Vector3 normal = hit.normal.sqrMagnitude > .25f ? hit.normal.normalized : -motion.normalized;
                        // Stops the centre just short of contact. Example: motion 0.4 and hit
                        // distance 0.3 give 0.185 along the path before the 0.12 push away from
                        // the surface.
                        float allowed = Mathf.Clamp(hit.distance - .115f, 0f, motion.magnitude);
                        Vector3 collisionPosition = flightPos + motion.normalized * allowed + normal * .12f;

                        // The sphere center is not the doll's origin. Push the visible
                        // upper sections off steep world geometry even when there is
                        // enough sweep distance to avoid shoving the whole root into
                        // an invisible ceiling/beam.
                        if (normal.y < -.4f) collisionPosition += Vector3.down * .08f;
                        // Wall hits (normal y between -0.72 and 0.72) also drop the doll by 0.025.
                        if (Mathf.Abs(normal.y) <= .72f) collisionPosition += Vector3.down * .025f;

                        // A bad normal can otherwise teleport the doll into geometry. Treat
                        // it as a local collision impulse, never an arbitrary authority jump.
                        float maximumCorrection = motion.magnitude + .3f;
                        if (Vector3.Distance(flightPos, collisionPosition) > maximumCorrection)
                            collisionPosition = flightPos + normal * .07f;

                        flightPos = collisionPosition;
                        // After a wall or ceiling hit, horizontal speed is removed and the doll
                        // falls at 2.2 or faster. The flight continues, so later steps can land
                        // it.
                        flightVel = new Vector3(0f, Mathf.Min(-2.2f, nextVel.y), 0f);
                        transform.position = flightPos;
                        SetSettledVanillaState();
                        return;
                    }
                }

                // After 3 s, landing also happens if a downward ray finds an upward floor within
                // 1.25 m below the next point while the doll is not rising.
                if (flightTime > 3f && Physics.Raycast(next + Vector3.up * .08f, Vector3.down,
                        out RaycastHit below, 1.25f, FlightMask(), QueryTriggerInteraction.Ignore) &&
                        below.normal.y > .72f && nextVel.y <= 0f)
                {
                    LandAt(new Vector3(next.x, below.point.y + .035f, next.z));
                    return;
                }
            }
            else if (flightTime > 12f)
            {
                // Clients give up after 12 s and settle where the arc currently is, without
                // broadcasting.
                EndRemoteFlight(flightPos);
                return;
            }

            // When nothing was hit, the integrated position and velocity are committed.
            flightPos = next;
            flightVel = nextVel;
            transform.position = flightPos;
            SetSettledVanillaState();
        }

        /// <summary>
        /// Probes from 0.45 above the landing point down 1 m and snaps onto an upward floor within
        /// 0.65 of the given height. Otherwise the given height stays. Then it ends the flight
        /// locally and broadcasts the final position.
        /// </summary>
        private void LandAt(Vector3 landed)
        {
            if (Physics.Raycast(landed + Vector3.up * .45f, Vector3.down, out RaycastHit floor, 1f, FlightMask(), QueryTriggerInteraction.Ignore)
                && floor.normal.y > .72f && floor.distance > .001f && Mathf.Abs(floor.point.y - landed.y) < .65f)
                landed.y = floor.point.y + .035f;
            EndRemoteFlight(landed);
            GJDogDollPlugin.Instance?.BroadcastFlightEnd(this, landed);
        }

        /// <summary>
        /// Shared end of flight for local landings and received end messages. Clearing groundedSnap
        /// and nextGroundCheck lets the next LateUpdate run a fresh ground probe.
        /// </summary>
        public void EndRemoteFlight(Vector3 position)
        {
            flying = false;
            throwPending = false;
            transform.position = position;
            if (Item != null)
            {
                Item.grabbable = true;
                Item.reachedFloorTarget = true;
                SetSettledVanillaState();
            }
            groundedSnap = false;
            nextGroundCheck = 0f;
        }

        /// <summary>
        /// Restores the full duration and writes a full battery. Setting lastWrittenCharge to 1
        /// keeps the charge sync from seeing this as an outside recharge.
        /// </summary>
        public void Recharge()
        {
            SecondsLeft = Mathf.Max(10f, GJDogDollPlugin.ChargeSeconds.Value);
            if (Item != null && Item.insertedBattery != null)
            {
                Item.insertedBattery.charge = 1f;
                Item.insertedBattery.empty = false;
            }
            lastWrittenCharge = 1f;
        }

        public void ServerToggle()
        {
            // An empty doll cannot be switched on but can always be switched off.
            if (SecondsLeft <= 0f && !Playing) return;
            Playing = !Playing;
            // Zeroing the countdown makes the server's first noise come on its next Update after
            // switching on.
            if (Playing) noiseCountdown = 0f;
        }

        public void ApplyRemoteState(bool playing, float seconds)
        {
            // A doll with no seconds left is never marked playing, whatever the sender says.
            Playing = playing && seconds > 0f;
            // Example: 90 seconds with ChargeSeconds 60 gives SecondsLeft 60 and a battery charge
            // of 1.
            SecondsLeft = Mathf.Clamp(seconds, 0f, Mathf.Max(10f, GJDogDollPlugin.ChargeSeconds.Value));
            if (Item != null && Item.insertedBattery != null)
            {
                Item.insertedBattery.charge = Mathf.Clamp01(SecondsLeft / Mathf.Max(10f, GJDogDollPlugin.ChargeSeconds.Value));
                Item.insertedBattery.empty = SecondsLeft <= 0f;
            }
        }

        private bool IsEquippedLocally(PlayerControllerB? local)
        {
            // Requires a living local holder and an unpocketed item. The item must then be the
            // holder's server-held object or sit in the current slot.
            if (Item == null || local == null || local.isPlayerDead || Item.playerHeldBy != local || !Item.isHeld || Item.isPocketed) return false;
            if (local.currentlyHeldObjectServer == Item) return true;
            return local.ItemSlots != null && local.currentItemSlot >= 0 && local.currentItemSlot < local.ItemSlots.Length && local.ItemSlots[local.currentItemSlot] == Item;
        }

        private void Update()
        {
            if (Item == null) return;
            bool held = Item.isHeld && Item.playerHeldBy != null;
            // The first frame only records the held state, so an item that starts held plays no
            // pickup sound.
            if (!heldInitialized)
            {
                heldInitialized = true;
                previousHeld = held;
            }
            else if (held != previousHeld)
            {
                // Pickup and drop sounds are skipped while the item is pocketed.
                if (oneShotSource != null && !Item.isPocketed)
                {
                    var clip = held ? GJDogDollPlugin.PickupSfx : GJDogDollPlugin.DropSfx;
                    if (clip != null) oneShotSource.PlayOneShot(clip, .9f);
                }
                previousHeld = held;
            }
            if (Item.isHeld && Item.playerHeldBy != null)
            {
                lastHolderId = Item.playerHeldBy.actualClientId;
                lastHeldTime = Time.time;
                groundedSnap = false;
            }

            if (audioSource != null)
            {
                // A missing clip is logged once, and only when the doll tries to play.
                if (GJDogDollPlugin.DogSong == null)
                {
                    if (Playing && !hasLoggedMissingAudio)
                    {
                        hasLoggedMissingAudio = true;
                        GJDogDollPlugin.Instance?.DogLogger.LogError("[DOG AUDIO] PCM WAV clip missing");
                    }
                }
                else
                {
                    if (audioSource.clip != GJDogDollPlugin.DogSong) audioSource.clip = GJDogDollPlugin.DogSong;
                    // Volume is 0.9 of the config value, clamped to 0..1.
                    audioSource.volume = Mathf.Clamp01(GJDogDollPlugin.Volume.Value * .9f);
                    if (Playing && !audioSource.isPlaying) audioSource.Play();
                    if (!Playing && audioSource.isPlaying) audioSource.Stop();
                }
            }

            // One 0.22 s cooldown covers both keys, and the else-if allows at most one action per
            // frame.
            inputDelay -= Time.deltaTime;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // IsEquippedLocally returns false for a null player, so local is non-null past this
            // check.
            if (IsEquippedLocally(local) && !local!.isTypingChat && !local.inTerminalMenu)
            {
                bool menuOpen = local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;
                if (!menuOpen)
                {
                    var kb = Keyboard.current;
                    var mouse = Mouse.current;
                    if (kb != null && kb.rKey.wasPressedThisFrame && inputDelay <= 0f)
                    {
                        inputDelay = .22f;
                        GJDogDollPlugin.Instance?.RequestToggle(this);
                    }
                    else if (mouse != null && mouse.leftButton.wasPressedThisFrame && inputDelay <= 0f)
                    {
                        inputDelay = .22f;
                        var camera = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
                        var aim = camera.forward.normalized;
                        // The throw starts 0.78 ahead of the camera and 0.2 below it.
                        var origin = camera.position + camera.forward * .78f - Vector3.up * .2f;
                        // The throw request goes out before the discard, and the server's
                        // FixedUpdate waits until the item is no longer held.
                        GJDogDollPlugin.Instance?.RequestThrow(this, aim, origin);
                        local.DiscardHeldObject(true, null, origin, true);
                    }
                }
            }

            var network = NetworkManager.Singleton;
            // Everything below runs on the server only.
            if (network == null || !network.IsServer) return;
            if (Playing)
            {
                SecondsLeft = Mathf.Max(0f, SecondsLeft - Time.deltaTime);
                noiseCountdown -= Time.deltaTime;
                if (noiseCountdown <= 0f)
                {
                    noiseCountdown = 1.3f;
                    // While playing, noise goes out every 1.3 s from the doll's position with a
                    // range of at least 1.
                    if (RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, Mathf.Max(1f, GJDogDollPlugin.NoiseRange.Value), 1f, 0, false, 0);
                }
                if (SecondsLeft <= 0f)
                {
                    Playing = false;
                    // The doll stops at zero and every client is told immediately.
                    GJDogDollPlugin.Instance?.Broadcast(this);
                }
            }
            netCountdown -= Time.deltaTime;
            // While playing, state syncs every 2 s. The countdown keeps running down while the
            // doll is off, so switching on usually broadcasts at once.
            if (netCountdown <= 0f && Playing)
            {
                netCountdown = 2f;
                GJDogDollPlugin.Instance?.Broadcast(this);
            }

            if (Item.insertedBattery != null)
            {
                float duration = Mathf.Max(10f, GJDogDollPlugin.ChargeSeconds.Value);
                float normalized = Mathf.Clamp01(SecondsLeft / duration);
                float vanillaCharge = Mathf.Clamp01(Item.insertedBattery.charge);
                // Recharge stations write a value clearly above the previous ELNEVEX dock value.
                // Ignore differences caused by float rounding or normal discharge.
                if (vanillaCharge > normalized + .1f && vanillaCharge > lastWrittenCharge + .1f) // external vanilla recharge
                {
                    // Example: duration 60, SecondsLeft 12 and lastWrittenCharge 0.2, then a
                    // charger writes 1.0. That is over 0.3 on both checks, so SecondsLeft becomes
                    // 60 and the change is broadcast.
                    SecondsLeft = vanillaCharge * duration;
                    normalized = vanillaCharge;
                    GJDogDollPlugin.Instance?.Broadcast(this);
                }
                // Writing the fraction back every frame makes the battery drain along with
                // SecondsLeft.
                Item.insertedBattery.charge = normalized;
                Item.insertedBattery.empty = normalized <= .001f;
                lastWrittenCharge = normalized;
            }
        }

        /// <summary>
        /// Builds the first-person copy once, parents it to the item root, and applies the hand
        /// offsets from config on every call so config changes show up live. OnDestroy removes it.
        /// </summary>
        private void EnsureFirstPersonVisual()
        {
            if (firstPersonVisual == null)
            {
                firstPersonVisual = new GameObject("GJ_DogDoll_EquippedView");
                firstPersonVisual.layer = gameObject.layer;
                firstPersonVisual.AddComponent<MeshFilter>().sharedMesh = GJDogDollPlugin.DogMesh;
                firstPersonRenderer = firstPersonVisual.AddComponent<MeshRenderer>();
                firstPersonRenderer.sharedMaterial = GJDogDollPlugin.DogMaterial;
            }
            if (firstPersonVisual.transform.parent != transform)
                firstPersonVisual.transform.SetParent(transform, false);
            firstPersonVisual.transform.localPosition = new Vector3(
                GJDogDollPlugin.HandX.Value,
                -.1f + GJDogDollPlugin.HandY.Value,
                .015f + GJDogDollPlugin.HandZ.Value);
            firstPersonVisual.transform.localRotation = Quaternion.Euler(
                GJDogDollPlugin.HandRX.Value,
                GJDogDollPlugin.HandRY.Value,
                GJDogDollPlugin.HandRZ.Value);
            firstPersonVisual.transform.localScale = Vector3.one * Mathf.Clamp(GJDogDollPlugin.HandScale.Value, .12f, 3f);
        }

        /// <summary>
        /// Returns the lowest y of the eight corners of the mesh's local bounds after scaling and
        /// rotating them. Example: bounds y from -0.2 to 0.3, scale 2 and no rotation give -0.4.
        /// </summary>
        private static float RotatedLowestY(Mesh mesh, Quaternion rotation, float scale)
        {
            Bounds b = mesh.bounds;
            var min = b.min;
            var max = b.max;
            float lowest = float.MaxValue;
            for (int ix = 0; ix <= 1; ix++)
            for (int iy = 0; iy <= 1; iy++)
            for (int iz = 0; iz <= 1; iz++)
            {
                var corner = new Vector3(ix == 0 ? min.x : max.x, iy == 0 ? min.y : max.y, iz == 0 ? min.z : max.z) * scale;
                var rotated = rotation * corner;
                if (rotated.y < lowest) lowest = rotated.y;
            }
            return lowest;
        }

        private void SnapToGroundOnce()
        {
            // Probes only when the item is resting, not held, not flying, not yet snapped, and
            // past the 0.25 s throttle.
            if (Item == null || !Item.reachedFloorTarget || Item.isHeld || flying || groundedSnap || Time.time < nextGroundCheck) return;
            nextGroundCheck = Time.time + .25f;
            // The ray starts 1.45 above the root and reaches 2.85 below it. Hits on steep surfaces
            // or more than 0.8 above the root are skipped.
            var hits = Physics.RaycastAll(transform.position + Vector3.up * 1.45f, Vector3.down, 4.3f, FlightMask(), QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.collider.transform == transform || hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.normal.y < .72f || hit.point.y > transform.position.y + .8f) continue;
                float targetY = hit.point.y + .035f;
                float delta = targetY - transform.position.y;
                // Example: root y 1.0 over a floor at 0.9 gives target 0.935 and delta -0.065, so
                // the doll moves. Moves under 0.022 or over 2.6 are ignored.
                if (Mathf.Abs(delta) > .022f && Mathf.Abs(delta) < 2.6f)
                {
                    transform.position = new Vector3(transform.position.x, targetY, transform.position.z);
                    SetSettledVanillaState();
                }
                // The first usable floor ends the search either way. With no usable hit the probe
                // repeats every 0.25 s.
                groundedSnap = true;
                return;
            }
        }

        private void LateUpdate()
        {
            if (Item == null || visual == null || mainRenderer == null) return;
            // Flight advances here on both server and clients, after Update has handled input and
            // timers for the frame.
            if (flying) DriveFlight(Time.deltaTime);
            bool held = Item.isHeld && Item.playerHeldBy != null;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool localEquipped = held && IsEquippedLocally(local);
            // Treated as pocketed when it is the local player's item but not in the active slot.
            bool pocketed = Item.isPocketed || (held && Item.playerHeldBy == local && !localEquipped);
            if (localEquipped) EnsureFirstPersonVisual();
            if (firstPersonRenderer != null) firstPersonRenderer.enabled = localEquipped;
            // The first-person copy shows only while equipped locally. The main mesh hides then
            // and while pocketed.
            mainRenderer.enabled = !pocketed && !localEquipped;
            int poseState = held ? 1 : flying ? 3 : Playing ? 2 : 0;
            if (poseState != lastPoseState)
            {
                lastPoseState = poseState;
            }

            // Held dolls use the hand offsets in local space and skip floor posing and ground
            // snapping.
            if (held)
            {
                visual.localRotation = Quaternion.Euler(GJDogDollPlugin.HandRX.Value, GJDogDollPlugin.HandRY.Value, GJDogDollPlugin.HandRZ.Value);
                visual.localScale = Vector3.one * Mathf.Clamp(GJDogDollPlugin.HandScale.Value, .12f, 3f);
                visual.localPosition = new Vector3(GJDogDollPlugin.HandX.Value, -.1f + GJDogDollPlugin.HandY.Value, .015f + GJDogDollPlugin.HandZ.Value);
                return;
            }

            bool inFlight = flying;
            bool active = Playing && !inFlight;
            // Flight settings take priority, then active ones (playing and not flying), then floor
            // ones.
            float customX = inFlight ? GJDogDollPlugin.FlightX.Value : active ? GJDogDollPlugin.ActiveX.Value : GJDogDollPlugin.FloorX.Value;
            float customY = inFlight ? GJDogDollPlugin.FlightY.Value : active ? GJDogDollPlugin.ActiveY.Value : GJDogDollPlugin.FloorY.Value;
            float customZ = inFlight ? GJDogDollPlugin.FlightZ.Value : active ? GJDogDollPlugin.ActiveZ.Value : GJDogDollPlugin.FloorZ.Value;
            float customRX = inFlight ? GJDogDollPlugin.FlightRX.Value : active ? GJDogDollPlugin.ActiveRX.Value : GJDogDollPlugin.FloorRX.Value;
            float customRY = inFlight ? GJDogDollPlugin.FlightRY.Value : active ? GJDogDollPlugin.ActiveRY.Value : GJDogDollPlugin.FloorRY.Value;
            float customRZ = inFlight ? GJDogDollPlugin.FlightRZ.Value : active ? GJDogDollPlugin.ActiveRZ.Value : GJDogDollPlugin.FloorRZ.Value;
            float customScaleValue = inFlight ? GJDogDollPlugin.FlightScale.Value : active ? GJDogDollPlugin.ActiveScale.Value : GJDogDollPlugin.FloorScale.Value;
            var stateRotation = Quaternion.Euler(customRX, customRY, customRZ);
            float customScale = Mathf.Clamp(customScaleValue, .12f, 3f);
            // Setting the world rotation makes the pose ignore the item root's rotation.
            visual.rotation = stateRotation;
            visual.localScale = Vector3.one * customScale;
            float restingOffset = RotatedLowestY(GJDogDollPlugin.DogMesh, stateRotation, customScale);
            // Only the positive half of the sine lifts the doll, so it rests half of each cycle.
            // Example: HopsPerSecond 2 gives a 0.5 s cycle with 0.25 s in the air.
            float hop = active ? Mathf.Max(0f, Mathf.Sin(Time.time * Mathf.PI * 2f * Mathf.Max(.2f, GJDogDollPlugin.HopsPerSecond.Value))) * Mathf.Max(0f, GJDogDollPlugin.HopHeight.Value) : 0f;
            // Subtracting the lowest mesh point puts the mesh bottom 0.008 above the root.
            // Example: offset -0.4 and root y 1.0 give 1.408.
            float parentY = inFlight ? transform.position.y : transform.position.y - restingOffset + .008f;
            visual.position = new Vector3(transform.position.x + customX, parentY + customY + hop, transform.position.z + customZ);
            // Only a doll that is not flying tries the ground snap.
            if (!inFlight) SnapToGroundOnce();
        }
    }
}
