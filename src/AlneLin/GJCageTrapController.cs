/*
 * Runs one placed cage trap through numbered phases: 0 is a carryable item, 1 an armed flat plate
 * that the server scans for enemies, 2 and 3 a closed cage holding a frozen enemy, and 4 a
 * shattered cage that despawns. The server moves between phases in ServerTick and sends each
 * change through GJCageTrap.BroadcastState, while Apply writes a given phase, species, enemy id
 * and pose onto the object. Update runs on every instance and works out all animation from the
 * seconds since startTime, which Apply and each phase change reset. In phases 2 and 3 the enemy's
 * AI is switched off again on every tick and frame, and ReleaseTarget restores the state saved
 * when the enemy was taken.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using AlneLin;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace AlneLin
{
	internal sealed class GJCageTrapController : MonoBehaviour
	{
		internal byte Phase { get; private set; }
		/// <summary>
		/// -1 means no species; avatar creation and prefab lookups run only when this is 0 or more.
		/// </summary>
		internal int Species { get; private set; } = -1;
		/// <summary>
		/// 0 means no enemy, so HoldEnemyStill only looks up a network object when this is nonzero.
		/// </summary>
		internal ulong EnemyId { get; private set; }
		/// <summary>
		/// startTime is the zero point for every animation and timeout; pollAt spaces plate scans
		/// 0.2 s apart, endTime is when a shattered cage despawns, and scanLogAt limits how often
		/// scan diagnostics are logged.
		/// </summary>
		private float startTime, pollAt, endTime, scanLogAt;
		private EnemyAI enemyTarget;
		/// <summary>
		/// Saved when the enemy is taken and written back by ReleaseTarget, so the enemy returns to
		/// its own state instead of being forced on.
		/// </summary>
		private bool originalAIEnabled;
		private NavMeshAgent agent;
		private bool originalAgentStopped;
		private Transform visuals, roof, orb, baseVisual;
		/// <summary>
		/// Maps each hidden enemy renderer to its enabled flag from before it was hidden, so
		/// ShowNative can restore exactly that flag.
		/// </summary>
		private readonly Dictionary<Renderer, bool> hiddenNative = new Dictionary<Renderer, bool>();
		private Transform[] walls = new Transform[4];
		private Transform[] shards = new Transform[8];
		private GameObject avatar;
		private AudioSource impactSpeaker;
		private int impactCount;
		private Vector3 installedPosition;
		private float installedYaw;
		/// <summary>
		/// Below zero means no local install or uninstall is in progress; Update then skips the
		/// work animation.
		/// </summary>
		private float localWorkProgress = -1f;
		private bool localWorkIsInstall;

		/// <summary>
		/// The progress is clamped to 0..1 because Update feeds it straight into SmoothStep and
		/// Lerp between the closed and flat cage poses.
		/// </summary>
		internal void SetLocalWorkProgress(float progress, bool isInstall)
		{
			localWorkProgress = Mathf.Clamp01(progress);
			localWorkIsInstall = isInstall;
		}

		internal void ClearLocalWorkProgress() => localWorkProgress = -1f;

		/// <summary>
		/// Registers with GJCageTrap first and then builds the animated meshes, so Update has
		/// walls, roof, orb and shards from the first frame.
		/// </summary>
		private void Awake()
		{
			GJCageTrap.Join(this);
			baseVisual = transform.Find("Cage_Main_Base");
			impactSpeaker = GetComponent<AudioSource>();
			// Impacts are set up as fully 3D sound with logarithmic falloff between 2.5 and 24
			// units and no Doppler shift.
			if (impactSpeaker)
			{
				impactSpeaker.playOnAwake = false;
				impactSpeaker.spatialBlend = 1f;
				impactSpeaker.rolloffMode = AudioRolloffMode.Logarithmic;
				impactSpeaker.minDistance = 2.5f;
				impactSpeaker.maxDistance = 24f;
				impactSpeaker.dopplerLevel = 0f;
			}
			BuildVisuals();
		}

		/// <summary>
		/// Restores renderers and AI on destruction so an enemy is not left invisible or frozen
		/// when the cage object goes away.
		/// </summary>
		private void OnDestroy()
		{
			GJCageTrap.Leave(this);
			ShowNative();
			ReleaseTarget();
		}

		private void HideNative()
		{
			if (!enemyTarget) return;
			// The ContainsKey check makes repeated calls harmless: once a renderer is hidden,
			// later calls do not overwrite its saved flag with false.
			foreach (Renderer r in enemyTarget.GetComponentsInChildren<Renderer>(true))
				if (r && !hiddenNative.ContainsKey(r))
				{
					hiddenNative[r] = r.enabled;
					r.enabled = false;
				}
		}

		private void ShowNative()
		{
			foreach (KeyValuePair<Renderer, bool> pair in hiddenNative)
				if (pair.Key) pair.Key.enabled = pair.Value;
			hiddenNative.Clear();
		}

		/// <summary>
		/// All moving parts hang under one root, so Update can shift or shake the whole cage with
		/// one transform. The eight shards reuse the four shard meshes through i % 4, so each mesh
		/// appears twice.
		/// </summary>
		private void BuildVisuals()
		{
			visuals = new GameObject("GJ_Cage_Animated_Root").transform;
			visuals.SetParent(transform, false);
			for (int i = 0; i < 4; i++) walls[i] = GJCageTrap.MeshChild(visuals, "Spring_Wall_" + i, GJCageTrap.WallMeshes[i], GJCageTrap.Steel).transform;
			roof = GJCageTrap.MeshChild(visuals, "Spring_Roof", GJCageTrap.RoofMesh, GJCageTrap.Steel).transform;
			orb = GJCageTrap.MeshChild(visuals, "Rounded_Containment_Orb", GJCageTrap.OrbMesh, GJCageTrap.Aqua).transform;
			orb.localPosition = new Vector3(0f, 1.0f, 0f);
			GJCageTrap.AddOrbOutline(orb);
			MeshRenderer orbRenderer = orb.GetComponent<MeshRenderer>();
			if (orbRenderer != null) orbRenderer.enabled = true;
			orb.gameObject.SetActive(false);
			for (int i = 0; i < shards.Length; i++)
			{
				Transform shard = GJCageTrap.MeshChild(visuals, "Escape_Shard_" + i, GJCageTrap.ShardMeshes[i % 4], GJCageTrap.Steel).transform;
				shard.gameObject.SetActive(false);
				shards[i] = shard;
			}
		}

		/// <summary>
		/// Ignores a repeat of the current nonzero phase and species at nearly the same spot: a
		/// squared distance under 0.002 is about 4.5 cm. An enemy id change alone does not get past
		/// this check.
		/// </summary>
		internal void Apply(byte phase, int species, ulong enemyId, Vector3 pos, float yaw)
		{
			if (Phase == phase && Species == species && Phase != 0 && (installedPosition - pos).sqrMagnitude < 0.002f) return;
			// The enemy is released only when leaving the holding phases; going from 2 to 3 keeps
			// the target and only shows its renderers again.
			if ((Phase == 2 || Phase == 3) && phase != 2 && phase != 3) ReleaseTarget();
			else ShowNative();
			Phase = phase;
			Species = species;
			EnemyId = enemyId;
			installedPosition = pos;
			installedYaw = yaw;
			startTime = Time.time;
			impactCount = 0;
			ClearLocalWorkProgress();
			GrabbableObject grab = GetComponent<GrabbableObject>();
			BoxCollider box = GetComponent<BoxCollider>();
			// Phase 0 uses a standing box 1.6 tall, from the floor up to 1.6; every other phase
			// uses a 0.13-high plate 1.35 wide, matching the flattened cage.
			if (box)
			{
				box.center = phase == 0 ? new Vector3(0f, 0.8f, 0f) : new Vector3(0f, 0.08f, 0f);
				box.size = phase == 0 ? new Vector3(1.05f, 1.6f, 1.05f) : new Vector3(1.35f, 0.13f, 1.35f);
			}
			// Only phase 0 can be picked up; a placed cage is also marked as outside the ship and
			// elevator.
			if (grab)
			{
				grab.grabbable = phase == 0;
				if (phase != 0)
				{
					grab.isInShipRoom = false;
					grab.isInElevator = false;
				}
			}
			transform.position = pos;
			transform.rotation = Quaternion.Euler(0f, yaw, 0f);
			// On instances that did not run the scan, this is where the enemy gets resolved from
			// EnemyId and frozen.
			if (phase == 2 || phase == 3) HoldEnemyStill();
			if (avatar) Destroy(avatar);
			avatar = null;
			foreach (Transform shard in shards) if (shard) shard.gameObject.SetActive(false);
		}

		/// <summary>
		/// Resolves the enemy only while it has none, from the spawned network objects by id,
		/// skipping dead ones, and saves its original AI and agent state once. Each later call
		/// stops the agent and disables the AI again, so anything that turns them back on is undone
		/// on the next frame or tick.
		/// </summary>
		private void HoldEnemyStill()
		{
			if (Phase != 2 && Phase != 3) return;
			if (!enemyTarget && EnemyId != 0ul)
			{
				NetworkManager netManager = NetworkManager.Singleton;
				NetworkObject obj;
				if (netManager && netManager.SpawnManager != null &&
				    netManager.SpawnManager.SpawnedObjects.TryGetValue(EnemyId, out obj) && obj)
				{
					EnemyAI enemy = obj.GetComponent<EnemyAI>();
					if (enemy && !enemy.isEnemyDead)
					{
						enemyTarget = enemy;
						originalAIEnabled = enemy.enabled;
						agent = enemy.GetComponent<NavMeshAgent>();
						// Counts as stopped only if the agent was usable on the navmesh; an agent
						// that is missing or off the mesh restores to not stopped.
						originalAgentStopped = agent && agent.enabled && agent.isOnNavMesh && agent.isStopped;
						if (Species >= 0) VanillaCageAppearance.FindLoadedPrefab(Species);
					}
				}
			}
			if (enemyTarget)
			{
				if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
				enemyTarget.enabled = false;
			}
		}

		/// <summary>
		/// Runs the server's phase logic. Phase 1 scans and returns early, so the timeouts below
		/// only apply to phases 2 to 4.
		/// </summary>
		internal void ServerTick()
		{
			if (Phase == 2 || Phase == 3) HoldEnemyStill();
			if (Phase != 0)
			{
				GrabbableObject grab = GetComponent<GrabbableObject>();
				if (grab)
				{
					grab.grabbable = false;
					grab.isInShipRoom = false;
					grab.isInElevator = false;
				}
			}
			if (Phase == 1 && Time.time >= pollAt)
			{
				pollAt = Time.time + 0.2f;
				HashSet<EnemyAI> contacts = new HashSet<EnemyAI>();
				// The box covers 1.58 by 1.44 by 1.58 units, from about 0.07 below the plate to
				// 1.37 above it, and includes trigger colliders in the query.
				Collider[] overlapping = Physics.OverlapBox(transform.position + Vector3.up * 0.65f, new Vector3(0.79f, 0.72f, 0.79f), transform.rotation, ~0, QueryTriggerInteraction.Collide);
				foreach (Collider c in overlapping)
				{
					if (!c || c.isTrigger || !c.enabled) continue;
					Vector3 cs = c.bounds.size;
					// Skips colliders larger than 5 by 7 by 5, so large level geometry that merely
					// overlaps the box cannot link an enemy to the plate.
					if (cs.x > 5f || cs.y > 7f || cs.z > 5f) continue;
					EnemyAI e = c.GetComponentInParent<EnemyAI>();
					if (e) contacts.Add(e);
				}
				int nearby = 0, supported = 0, onPlate = 0;
				string diagnosticExample = null;
				foreach (EnemyAI enemy in GJCageTrap.ActiveEnemies())
				{
					if (enemy.isEnemyDead) continue;
					Vector3 local = transform.InverseTransformPoint(enemy.transform.position);
					// Near means within 3 units sideways and 1.5 below to 4 above in the cage's
					// own space, or touching the box; only near enemies are counted or reported.
					bool near = (Mathf.Abs(local.x) < 3f && Mathf.Abs(local.z) < 3f && local.y > -1.5f && local.y < 4f) || contacts.Contains(enemy);
					if (!near) continue;
					nearby++;
					int species;
					if (!GJCageTrap.TrySpecies(enemy, out species))
					{
						if (diagnosticExample == null) diagnosticExample = enemy.GetType().Name + " (unsupported)";
						continue;
					}
					supported++;
					// Footprint is the 0.88 half-width square from 0.75 below to 2.5 above. An
					// enemy with its root at local (0.5, 0.2, -0.3) is on the plate; at (1.2, 0,
					// 0) it needs collider contact.
					bool footprint = Mathf.Abs(local.x) < 0.88f && Mathf.Abs(local.z) < 0.88f && local.y > -0.75f && local.y < 2.5f;
					if (!footprint && !contacts.Contains(enemy))
					{
						if (diagnosticExample == null) diagnosticExample = enemy.GetType().Name + " (near, not on plate)";
						continue;
					}
					onPlate++;
					int hp;
					// The diagnostic keeps only the first reason an enemy was rejected, so the
					// scan log shows one example per pass.
					if (!GJCageTrap.TryHP(enemy, out hp))
					{
						if (diagnosticExample == null) diagnosticExample = enemy.GetType().Name + " (HP=" + enemy.enemyHP + ")";
						continue;
					}
					NetworkObject enemyNet = enemy.GetComponent<NetworkObject>();
					if (!enemyNet || !enemyNet.IsSpawned)
					{
						if (diagnosticExample == null) diagnosticExample = enemy.GetType().Name + " (no spawned NetworkObject)";
						continue;
					}
					enemyTarget = enemy;
					Species = species;
					EnemyId = enemyNet.NetworkObjectId;
					originalAIEnabled = enemy.enabled;
					agent = enemy.GetComponent<NavMeshAgent>();
					originalAgentStopped = agent && agent.enabled && agent.isOnNavMesh && agent.isStopped;
					if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
					VanillaCageAppearance.FindLoadedPrefab(species);
					enemy.enabled = false;
					// An enemy at exactly 1 HP goes to phase 2, the capture; any other HP accepted
					// by TryHP goes to phase 3, the struggle and escape.
					Phase = hp == 1 ? (byte)2 : (byte)3;
					startTime = Time.time;
					GJCageTrap.BroadcastState(this, Phase, Species, EnemyId);
					GJCageTrap.Owner.CageLogger.LogInfo("[ELNEVEX CAGE TRIGGER] " + enemy.GetType().Name + " HP=" + hp + " => " + (Phase == 2 ? "CAPTURE" : "ESCAPE") + ", root=" + local + ", colliderContact=" + contacts.Contains(enemy));
					// Only the first qualifying enemy is taken; any others stay free.
					break;
				}
				if (Phase == 1 && Time.time >= scanLogAt)
				{
					// Logs a scan summary every 4 s while enemies are near and every 12 s
					// otherwise.
					scanLogAt = Time.time + (nearby > 0 ? 4f : 12f);
					GJCageTrap.Owner.CageLogger.LogInfo("[ELNEVEX CAGE SCAN] nearby=" + nearby + ", supported=" + supported + ", onPlate=" + onPlate + ", example=" + (diagnosticExample ?? "none"));
				}
				return;
			}
			// Phase 2 finishes 8 s after capture, just after its avatar and orb animations settle.
			// Phase 3 breaks once the elapsed time reaches StrongEnemyBreakAt minus
			// CageCloseSeconds, then spends ShardLifeSeconds as flying shards before despawning.
			if (Phase == 2 && Time.time - startTime > 8f) GJCageTrap.FinishCapture(this, enemyTarget, Species);
			else if (Phase == 3 && (Time.time - startTime + GJCageTrap.CageCloseSeconds) >= GJCageTrap.StrongEnemyBreakAt)
			{
				ReleaseTarget();
				Phase = 4;
				startTime = Time.time;
				endTime = Time.time + GJCageTrap.ShardLifeSeconds;
				GJCageTrap.BroadcastState(this, Phase, Species, EnemyId);
				GJCageTrap.Owner.CageLogger.LogInfo("[ELNEVEX CAGE ESCAPE] Five-second struggle completed; enemy released and cage shattered.");
			}
			else if (Phase == 4 && Time.time > endTime)
			{
				// Only a spawned network object can be despawned, so the object is checked before
				// Despawn is called.
				NetworkObject net = GetComponent<NetworkObject>();
				if (net && net.IsSpawned) net.Despawn();
			}
		}

		/// <summary>
		/// Ends any capture the same way as a struggle escape: frees the enemy and switches to
		/// shards, but without the escape log line.
		/// </summary>
		internal void CancelCapture()
		{
			ReleaseTarget();
			Phase = 4;
			startTime = Time.time;
			endTime = Time.time + GJCageTrap.ShardLifeSeconds;
			GJCageTrap.BroadcastState(this, Phase, Species, EnemyId);
		}

		/// <summary>
		/// Restores the saved agent stop flag and AI flag, then drops both references so
		/// HoldEnemyStill can resolve again later.
		/// </summary>
		private void ReleaseTarget()
		{
			ShowNative();
			if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = originalAgentStopped;
			if (enemyTarget) enemyTarget.enabled = originalAIEnabled;
			enemyTarget = null;
			agent = null;
		}

		/// <summary>
		/// Each listed impact time is played once through impactCount, which Apply resets. The
		/// while loop plays every time already passed, so a long frame cannot skip a hit.
		/// </summary>
		private void PlayTimedStruggleImpacts(float t)
		{
			while (Phase == 3 && impactCount < GJCageTrap.StrongImpactTimes.Length && t >= GJCageTrap.StrongImpactTimes[impactCount])
			{
				int idx = impactCount++;
				bool realImpact;
				AudioClip clip = GJCageTrap.GetStrongImpactClip(idx, out realImpact);
				if (clip && impactSpeaker)
				{
					impactSpeaker.PlayOneShot(clip, 0.80f);
					GJCageTrap.Owner?.CageLogger.LogInfo("[ELNEVEX CAGE IMPACT] " + (idx + 1) + "/3: " + (realImpact ? "Ram1" : "fallback first thud") + " (same sound each hit)");
				}
				else GJCageTrap.Owner?.CageLogger.LogWarning("[ELNEVEX CAGE IMPACT] Missing clip/audio source for hit " + (idx + 1));
			}
		}

		/// <summary>
		/// Returns 1 at the hit time and decays fast: about 0.25 after 0.1 s and 0.004 at 0.4 s,
		/// after which it returns 0.
		/// </summary>
		private static float ImpactEnvelope(float t, float when)
		{
			if (t < when || t > when + 0.40f) return 0f;
			return Mathf.Exp(-(t - when) * 14f);
		}

		/// <summary>
		/// Every pose is set again each frame from the phase and t, so no animation carries state
		/// between frames apart from the avatar object and the hidden renderers.
		/// </summary>
		private void Update()
		{
			if (!visuals) return;
			bool idle = Phase == 0;
			if (Phase == 2 || Phase == 3) HoldEnemyStill();
			float t = Mathf.Max(0f, Time.time - startTime);
			PlayTimedStruggleImpacts(t);
			// The idle item is drawn a little smaller and offset from the pivot; other phases use
			// the root at its natural size and position.
			visuals.localScale = idle ? Vector3.one * 0.96f : Vector3.one;
			if (baseVisual) baseVisual.localScale = idle ? Vector3.one * 0.96f : Vector3.one;
			visuals.localPosition = idle ? new Vector3(0f, -0.13f, 0.06f) : Vector3.zero;
			visuals.localRotation = Quaternion.identity;
			// Shards show only in phase 4; Apply also hides them on each phase change.
			for (int i = 0; i < shards.Length; i++) if (shards[i]) shards[i].gameObject.SetActive(Phase == 4);
			// The armed plate shows only the base, with no walls or roof.
			if (Phase == 1)
			{
				for (int i = 0; i < 4; i++) walls[i].gameObject.SetActive(false);
				roof.gameObject.SetActive(false);
			}
			else if (idle)
			{
				// Idle shows the fully built cage with the roof resting at 1.425.
				for (int i = 0; i < 4; i++)
				{
					walls[i].gameObject.SetActive(true);
					walls[i].localScale = Vector3.one;
					walls[i].localPosition = Vector3.zero;
					walls[i].localRotation = Quaternion.identity;
				}
				roof.gameObject.SetActive(true);
				roof.localScale = Vector3.one;
				roof.localPosition = new Vector3(0f, 1.425f, 0f);
				roof.localRotation = Quaternion.identity;
			}
			else if (Phase == 4)
			{
				for (int i = 0; i < 4; i++) walls[i].gameObject.SetActive(false);
				roof.gameObject.SetActive(false);
				if (avatar) Destroy(avatar);
				avatar = null;
				// Each shard flies out along its own angle, (i + 0.18) of an eighth turn, while
				// its radius grows as 0.45 + 2.2e. Its height 1.15 + 1.65e - 2.5e² peaks at about
				// 1.42 when e = 0.33, then falls below the plate.
				for (int i = 0; i < shards.Length; i++)
				{
					Transform shard = shards[i];
					if (!shard) continue;
					shard.gameObject.SetActive(true);
					float e = Mathf.Min(t, GJCageTrap.ShardLifeSeconds);
					float angle = (i + 0.18f) * Mathf.PI * 2.0f / shards.Length;
					shard.localPosition = new Vector3(Mathf.Cos(angle) * (0.45f + e * 2.2f), 1.15f + e * 1.65f - 2.5f * e * e, Mathf.Sin(angle) * (0.45f + e * 2.2f));
					shard.localRotation = Quaternion.Euler(e * (170 + i * 17), e * 240f, e * (145 + i * 11));
				}
			}
			else
			{
				for (int i = 0; i < 4; i++) walls[i].gameObject.SetActive(true);
				roof.gameObject.SetActive(true);
				for (int i = 0; i < 4; i++)
				{
					// Walls rise one after another: wall i starts at 0.08 + 0.085i s and takes
					// 0.49 s, so wall 3 runs from 0.335 to 0.825 s. The roof then opens from 0.65
					// to 1.13 s while rising to 2.4.
					float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - (0.08f + i * 0.085f)) / 0.49f));
					walls[i].localScale = new Vector3(1f, Mathf.Lerp(0.001f, 1.65f, p), 1f);
					walls[i].localPosition = Vector3.zero;
					walls[i].localRotation = Quaternion.identity;
				}
				float h = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.65f) / 0.48f));
				roof.localScale = new Vector3(Mathf.Lerp(0.03f, 1f, h), 1f, Mathf.Lerp(0.03f, 1f, h));
				roof.localPosition = new Vector3(0f, Mathf.Lerp(0.157f, 2.4f, h), 0f);
				roof.localRotation = Quaternion.identity;
				if (Phase == 3)
				{
					if (!avatar && Species >= 0)
					{
						avatar = VanillaCageAppearance.InstantiateLook(Species, visuals, 2f, 1.05f, null);
					}
					// After the cage closes, the spirit shrinks to 0.24 over 0.95 s and the orb
					// grows to 1.85 over 0.72 s. The shake is weighted by active, which reaches
					// full strength by 1.25 s.
					float spiritFade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - GJCageTrap.CageCloseSeconds) / 0.95f));
					float orbFade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - GJCageTrap.CageCloseSeconds) / 0.72f));
					orb.gameObject.SetActive(orbFade > 0.001f);
					orb.localScale = Vector3.one * (1.85f * Mathf.Max(0.05f, orbFade));
					orb.localPosition = new Vector3(0f, 0.95f, 0f);
					if (avatar)
					{
						HideNative();
						// The three impact envelopes push the avatar and tilt the whole cage on
						// each hit, which lines up with the impact sounds from
						// PlayTimedStruggleImpacts.
						float e1 = ImpactEnvelope(t, GJCageTrap.StrongImpactTimes[0]);
						float e2 = ImpactEnvelope(t, GJCageTrap.StrongImpactTimes[1]);
						float e3 = ImpactEnvelope(t, GJCageTrap.StrongImpactTimes[2]);
						float impact = e1 + e2 + e3;
						float squeeze = Mathf.Lerp(1f, 0.24f, spiritFade);
						float active = spiritFade * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - GJCageTrap.CageCloseSeconds) / 1.25f));
						avatar.transform.localScale = Vector3.one * squeeze;
						avatar.transform.localPosition = new Vector3(Mathf.Sin(t * 17.5f) * 0.12f * active + 0.20f * (e2 - e3) * active, Mathf.Lerp(1.15f, 0.95f, spiritFade) + 0.06f * Mathf.Abs(Mathf.Sin(t * 18.2f)) * active, Mathf.Cos(t * 15.9f) * 0.12f * active + 0.20f * e1 * active);
						avatar.transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 19f) * 13f * active, Mathf.Sin(t * 11f) * 17f * active, Mathf.Cos(t * 23f) * 14f * active);
						visuals.localPosition += new Vector3(Mathf.Sin(t * 32f) * 0.015f * active + (e2 - e3) * 0.04f, 0f, Mathf.Cos(t * 34f) * 0.015f * active + e1 * 0.045f);
						visuals.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 27f) * 1.5f * active + impact * 1.5f);
					}
				}
				else if (Phase == 2)
				{
					if (!avatar && Species >= 0)
					{
						avatar = VanillaCageAppearance.InstantiateLook(Species, visuals, 2f, 1.05f, null);
					}
					// In a capture the spirit shrinks from 6.15 s and ends at 7.82 s, and the orb
					// grows from 6.35 s to 7.45 s. Both are done before ServerTick finishes the
					// capture at 8 s.
					float visibleSpirit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 6.15f) / 1.67f));
					float visibleOrb = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 6.15f - 0.2f) / 1.1f));
					orb.gameObject.SetActive(visibleOrb > 0.001f);
					orb.localScale = Vector3.one * (1.5f * Mathf.Max(0.05f, visibleOrb));
					orb.localPosition = new Vector3(0f, 0.95f + Mathf.Sin(Time.time * 1.7f) * 0.015f, 0f);
					if (avatar)
					{
						HideNative();
						avatar.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.23f, visibleSpirit);
						avatar.transform.localPosition = new Vector3(0f, Mathf.Lerp(1.15f, 0.95f, visibleSpirit), 0f);
						avatar.transform.localRotation = Quaternion.Euler(0f, visibleSpirit * 26f, 0f);
					}
				}
			}
			// Runs after the phase poses so it overrides them. Installing squashes the walls to
			// 0.004 and lowers the roof from 1.425 to 0.155, which is the flat plate pose;
			// uninstalling plays the same change backwards from phase 1.
			if (localWorkProgress >= 0f)
			{
				float eased = Mathf.SmoothStep(0f, 1f, localWorkProgress);
				if (localWorkIsInstall && Phase == 0)
				{
					for (int i = 0; i < 4; i++)
					{
						walls[i].gameObject.SetActive(true);
						walls[i].localScale = new Vector3(1f, Mathf.Lerp(1f, 0.004f, eased), 1f);
					}
					roof.gameObject.SetActive(true);
					roof.localScale = Vector3.one;
					roof.localPosition = new Vector3(0f, Mathf.Lerp(1.425f, 0.155f, eased), 0f);
					visuals.localPosition += new Vector3(0f, -0.1f * eased, 0f);
				}
				else if (!localWorkIsInstall && Phase == 1)
				{
					for (int i = 0; i < 4; i++)
					{
						walls[i].gameObject.SetActive(true);
						walls[i].localScale = new Vector3(1f, Mathf.Lerp(0.004f, 1f, eased), 1f);
					}
					roof.gameObject.SetActive(true);
					roof.localScale = Vector3.one;
					roof.localPosition = new Vector3(0f, Mathf.Lerp(0.155f, 1.425f, eased), 0f);
				}
			}
			// Runs last, so the orb is hidden in every phase except 2 and 3, whatever earlier
			// steps set.
			if (Phase != 2 && Phase != 3 && orb) orb.gameObject.SetActive(false);
		}
	}
}
