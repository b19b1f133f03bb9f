/*
 * Applies per-shovel upgrade state from Store to the game through Harmony patches and per-frame
 * ticks, acting only on shovels whose state is marked Upgraded and looking that state up by
 * network object id. Install patches enemy hits (bonus damage and swing counting), the shovel's
 * reel-up coroutine and activation (swing speed), and two optional cage-trap hooks (enemy
 * filtering and a louder break sound). Tick runs the weight, inventory-fix, swing-speed,
 * cage-sound and ShovelFx steps each frame, and DrawGauges must run inside OnGUI because it uses
 * immediate-mode GUI calls. MarkSwing and TickSwingSpeed share the swing dictionaries, and
 * TickWeight and TickInventoryFix share _appliedWeight.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace VeltaTec
{
    // Shovel upgrade effects: (1) damage bonus per hit, (2) faster swings,
    // (3) cage-trap filtering, (4) inventory-slot state fix, (5) HUD gauges.
    internal static class Upgrades
    {
        /// <summary>
        /// Fractional bonus damage left over per enemy, keyed by Unity instance id, carried into
        /// that enemy's next hit.
        /// </summary>
        private static readonly Dictionary<int, float> _bonus = new Dictionary<int, float>();
        /// <summary>
        /// Time.time of the last counted hit per shovel network id, used by CountHit to debounce.
        /// </summary>
        private static readonly Dictionary<ulong, float> _lastCount = new Dictionary<ulong, float>();

        /// <summary>
        /// Reflection handles for the cage controller type, resolved lazily in
        /// ActiveEnemiesPostfix; _ctrls is the cached controller list and _ctrlScanAt the unscaled
        /// time of the next rescan.
        /// </summary>
        private static Type _ctrlT;
        private static FieldInfo _ctrlTarget;
        private static MethodInfo _ctrlPhase;
        private static UnityEngine.Object[] _ctrls;
        private static float _ctrlScanAt;

        /// <summary>
        /// End of the inventory-fix window in unscaled time; starting at -1 keeps TickInventoryFix
        /// idle until ScheduleInventoryFix runs.
        /// </summary>
        private static float _fixUntil = -1f;
        private static float _fixNextWeight;

        /// <summary>
        /// Base seconds a marked swing stays sped up before dividing by SpeedMult; at SpeedMult 1.5
        /// the window is about 0.73 s.
        /// </summary>
        private const float SwingWindow = 1.1f;
        /// <summary>
        /// _swingUntil holds each shovel's speed-up deadline; _spedBy records whose animator was
        /// changed so it can be reset even after the shovel changes hands; _swingTmp is a reused
        /// key snapshot because the loop removes entries.
        /// </summary>
        private static readonly Dictionary<Shovel, float> _swingUntil = new Dictionary<Shovel, float>();
        private static readonly Dictionary<Shovel, PlayerControllerB> _spedBy = new Dictionary<Shovel, PlayerControllerB>();
        private static List<Shovel> _swingTmp = new List<Shovel>();

        /// <summary>
        /// Cage audio hooks: _loudBreak is the boosted clip and _loudBreakSrc the clip it was built
        /// from, so it is rebuilt only when that source changes; _nextCageSfx throttles
        /// TickCageSounds.
        /// </summary>
        private static MethodInfo _cageEmit;
        private static FieldInfo _cageShattered;
        private static AudioClip _loudBreak;
        private static AudioClip _loudBreakSrc;
        private static float _nextCageSfx;

        /// <summary>
        /// Carry-weight delta TickWeight has currently added to _weightPlayer; zero or negative,
        /// reset when the local player changes.
        /// </summary>
        private static float _appliedWeight;
        private static PlayerControllerB _weightPlayer;

        /// <summary>
        /// Gauge label style, built on first draw because GUI.skin is only usable inside OnGUI;
        /// _corners is a reused buffer for GetWorldCorners.
        /// </summary>
        private static GUIStyle _gaugeStyle;
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Each patch runs through Try so a throwing lookup or patch is logged and the remaining
        /// patches still install.
        /// </summary>
        public static void Install(Harmony h)
        {
            Try(() =>
            {
                // A prefix runs before the hit is applied, so the force it raises through ref is
                // the force the original method uses.
                h.Patch(AccessTools.Method(typeof(EnemyAI), "HitEnemyOnLocalClient"),
                    prefix: new HarmonyMethod(typeof(Upgrades), "HitEnemyPrefix"));
            }, "HitEnemyOnLocalClient");
            Try(() =>
            {
                // The cage trap type is optional; when it or its ActiveEnemies method cannot be
                // found, only a warning is logged.
                Type cageType = AccessTools.TypeByName("AlneLin.GJCageTrap");
                MethodInfo active = cageType != null ? AccessTools.Method(cageType, "ActiveEnemies") : null;
                if (active != null)
                {
                    h.Patch(active, postfix: new HarmonyMethod(typeof(Upgrades), "ActiveEnemiesPostfix"));
                    return;
                }
                MerchantPlugin.Log.LogWarning("ELNEVEX merchant: cage ActiveEnemies not found");
            }, "cage ActiveEnemies");
            Try(() =>
            {
                // reelUpShovel is an iterator, so its WaitForSeconds waits execute inside the
                // enumerator's MoveNext, which is the method the transpiler rewrites.
                MethodInfo moveNext = AccessTools.EnumeratorMoveNext(
                    AccessTools.Method(typeof(Shovel), "reelUpShovel"));
                h.Patch(moveNext, transpiler: new HarmonyMethod(typeof(Upgrades), "ReelUpTranspiler"));
            }, "reelUpShovel");
            Try(() =>
            {
                Type audioType = AccessTools.TypeByName("AlneLinAudio059.CageAudioPlugin");
                // Both handles stay in static fields because CageEmitPrefix reads Shattered
                // through _cageShattered each time it runs.
                _cageEmit = audioType != null ? AccessTools.Method(audioType, "Emit") : null;
                _cageShattered = audioType != null ? AccessTools.Field(audioType, "Shattered") : null;
                if (_cageEmit == null)
                {
                    MerchantPlugin.Log.LogWarning("ELNEVEX merchant: cage audio Emit not found");
                    return;
                }
                h.Patch(_cageEmit, prefix: new HarmonyMethod(typeof(Upgrades), "CageEmitPrefix"));
            }, "cage audio Emit");
            Try(() =>
            {
                // A button press marks a swing for the activating client; the reel-up sound RPC
                // prefix gives a second point at which MarkSwing runs.
                h.Patch(AccessTools.Method(typeof(Shovel), "ItemActivate"),
                    prefix: new HarmonyMethod(typeof(Upgrades), "ShovelActivatePrefix"));
            }, "Shovel.ItemActivate");
            Try(() =>
            {
                h.Patch(AccessTools.Method(typeof(Shovel), "ReelUpSFXClientRpc"),
                    prefix: new HarmonyMethod(typeof(Upgrades), "ShovelReelUpRpcPrefix"));
            }, "Shovel.ReelUpSFXClientRpc");
        }

        /// <summary>
        /// Logs any exception with the given label instead of rethrowing, so Install keeps going.
        /// </summary>
        private static void Try(Action action, string what)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                MerchantPlugin.Log.LogError("ELNEVEX merchant: patch " + what + " failed: " + e);
            }
        }

        /// <summary>
        /// Returns state only for an upgraded shovel the player holds right now; null in every
        /// other case, so callers treat the hit as unmodified.
        /// </summary>
        private static ShovelState StateOfHeld(PlayerControllerB p)
        {
            if (p == null) return null;
            Shovel s = p.currentlyHeldObjectServer as Shovel;
            if (s == null || s.NetworkObject == null) return null;
            ShovelState st = Store.StateOf(s.NetworkObjectId);
            if (st == null || !st.Upgraded) return null;
            return st;
        }

        // ---------------------------------------------------------------- 1
        // Bonus-damage system
        // ---------------------------------------------------------------- 1

        // ---- Prefix for EnemyAI.HitEnemyOnLocalClient: count the hit once per
        // swing and add the whole points of the fractional bonus accrued on
        // this enemy to the hit's force
        private static void HitEnemyPrefix(EnemyAI __instance, ref int force,
            PlayerControllerB playerWhoHit)
        {
            try
            {
                // Only hits by the local player with positive force are considered.
                if (__instance == null || playerWhoHit == null
                    || playerWhoHit != Store.LocalPlayer || force <= 0) return;
                // Hits on dead enemies are neither counted as swings nor boosted.
                if (__instance.isEnemyDead) return;
                ShovelState st = StateOfHeld(playerWhoHit);
                if (st == null) return;
                // Counting comes before the DamageBonus check so swings still count on shovels
                // with no damage bonus.
                CountHit(playerWhoHit);
                if (st.DamageBonus <= 0f) return;
                // The remainder is kept per enemy, so a fraction built up on one enemy never adds
                // to a hit on another.
                int id = __instance.GetInstanceID();
                float acc;
                _bonus.TryGetValue(id, out acc);
                // With DamageBonus 0.4 and force 1: hits one and two leave acc at 0.4 then 0.8
                // with no change; hit three gives acc 1.2, whole 1, force 2, and 0.2 carries over.
                // The 0.0001 stops a float sum such as 0.9999999 from flooring to 0.
                acc += st.DamageBonus * force;
                int whole = Mathf.FloorToInt(acc + 0.0001f);
                acc -= whole;
                _bonus[id] = acc;
                force += whole;
            }
            catch (Exception e) { MerchantPlugin.LogOnce("hitenemy", e); }
        }

        // ---- every real hit on our shovel counts once, however many enemies it
        // damages
        private static void CountHit(PlayerControllerB p)
        {
            // Debounces per shovel on a 0.35 s window of Time.time: hits at 10.00 and 10.10 report
            // one swing to Store.LocalSwing, a hit at 10.40 reports another.
            var s = p.currentlyHeldObjectServer as Shovel;
            if (s == null || s.NetworkObject == null) return;
            ulong netId = s.NetworkObjectId;
            float last;
            if (_lastCount.TryGetValue(netId, out last) && Time.time - last < 0.35f) return;
            _lastCount[netId] = Time.time;
            Store.LocalSwing(netId);
        }

        // ================================================================ 3
        // Cage-trap filtering
        // ================================================================ 3

        // ---- enemies already held by a cage controller in phase 2 or later
        // drop out of the trap's active-enemy list
        private static void ActiveEnemiesPostfix(ref IEnumerable<EnemyAI> __result)
        {
            try
            {
                // A null result is left as it is.
                if (__result == null) return;
                if (_ctrlT == null)
                {
                    // If the controller type is not loaded, _ctrlT stays null and the lookup is
                    // retried on the next call.
                    _ctrlT = AccessTools.TypeByName("AlneLin.GJCageTrapController");
                    if (_ctrlT == null) return;
                    _ctrlTarget = AccessTools.Field(_ctrlT, "enemyTarget");
                    _ctrlPhase = AccessTools.PropertyGetter(_ctrlT, "Phase");
                }
                if (_ctrlTarget == null || _ctrlPhase == null) return;
                // FindObjectsOfType is costly, so the controller list is refreshed at most every
                // 0.25 s of unscaled time; between scans it can hold destroyed controllers, which
                // the null check below skips.
                if (Time.unscaledTime >= _ctrlScanAt)
                {
                    _ctrlScanAt = Time.unscaledTime + 0.25f;
                    _ctrls = UnityEngine.Object.FindObjectsOfType(_ctrlT);
                }
                if (_ctrls == null || _ctrls.Length == 0) return;
                var caged = new HashSet<EnemyAI>();
                foreach (UnityEngine.Object ctrl in _ctrls)
                {
                    if (ctrl == null) continue;
                    EnemyAI target = _ctrlTarget.GetValue(ctrl) as EnemyAI;
                    // Phase is read through its getter and converted to int, so the comparison
                    // works whether the property returns an int or an enum.
                    if (target != null && Convert.ToInt32(_ctrlPhase.Invoke(ctrl, null)) >= 2)
                        caged.Add(target);
                }
                if (caged.Count == 0) return;
                // The result is materialised into a new list, which also drops null entries; when
                // nothing is caged the original sequence is returned untouched.
                var kept = new List<EnemyAI>();
                foreach (EnemyAI enemy in __result)
                {
                    if (enemy != null && !caged.Contains(enemy))
                        kept.Add(enemy);
                }
                __result = kept;
            }
            catch (Exception e) { MerchantPlugin.LogOnce("cagefilter", e); }
        }

        // ================================================================ 4
        // Inventory-slot state fix
        // ================================================================ 4

        public static void ScheduleInventoryFix()
        {
            // Opens a 1.5 s window in which TickInventoryFix runs, with its first weight recompute
            // 0.5 s in.
            _fixUntil = Time.unscaledTime + 1.5f;
            _fixNextWeight = Time.unscaledTime + 0.5f;
        }

        private static void TickInventoryFix()
        {
            // Outside the window this returns at once.
            if (Time.unscaledTime > _fixUntil) return;
            PlayerControllerB player = Store.LocalPlayer;
            HUDManager hud = HUDManager.Instance;
            if (player == null || player.ItemSlots == null) return;
            if (hud != null && hud.itemSlotIcons != null)
            {
                // Hides icons still showing for empty slots, indexing only up to the shorter of
                // the slot and icon arrays.
                for (int i = 0; i < player.ItemSlots.Length && i < hud.itemSlotIcons.Length; i++)
                {
                    if (player.ItemSlots[i] == null && hud.itemSlotIcons[i] != null
                        && hud.itemSlotIcons[i].enabled)
                        hud.itemSlotIcons[i].enabled = false;
                }
            }
            if (Time.unscaledTime >= _fixNextWeight)
            {
                _fixNextWeight = Time.unscaledTime + 0.5f;
                // Rebuilds carryWeight from a base of 1 plus each item's weight above 1, then adds
                // TickWeight's delta so the shovel reduction survives; items of 1.1 and 1.3 with
                // _appliedWeight -0.1 give 1.3. It repeats every 0.5 s while the window lasts.
                float weight = 1f;
                foreach (GrabbableObject item in player.ItemSlots)
                {
                    if (item != null && item.itemProperties != null)
                        weight += Mathf.Max(0f, item.itemProperties.weight - 1f);
                }
                weight += _appliedWeight;
                // Never drops below 1, the empty-hands base.
                player.carryWeight = Mathf.Max(1f, weight);
            }
        }

        // ================================================================ 2
        // Swing-speed
        // ================================================================ 2

        // ---- swing speed: Harmony transpiler over reelUpShovel's MoveNext that
        // passes every WaitForSeconds duration through ScaleWait
        private static IEnumerable<CodeInstruction> ReelUpTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // thisField is the enumerator's field holding the Shovel that started the coroutine;
            // without it nothing is rewritten and hooks stays 0.
            ConstructorInfo waitCtor = AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
            FieldInfo thisField = AccessTools.Field(original.DeclaringType, "<>4__this");
            MethodInfo scale = AccessTools.Method(typeof(Upgrades), "ScaleWait");
            int hooks = 0;
            foreach (CodeInstruction ci in instructions)
            {
                // At each newobj WaitForSeconds(float) the duration is already on the stack; the
                // inserted code pushes the shovel (ldarg.0 is the enumerator, then ldfld) and
                // calls ScaleWait, leaving the scaled duration for the constructor.
                if (thisField != null && ci.opcode == OpCodes.Newobj && Equals(ci.operand, waitCtor))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, thisField);
                    yield return new CodeInstruction(OpCodes.Call, scale);
                    hooks++;
                }
                yield return ci;
            }
            // Logged once enumeration finishes, giving the number of waits rewritten.
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: swing speed hooks = " + hooks);
        }

        /// <summary>
        /// Called from the rewritten IL with the original duration: a 0.3 s wait with SpeedMult 1.5
        /// becomes 0.2 s. Any failure or non-upgraded shovel returns the duration unchanged.
        /// </summary>
        public static float ScaleWait(float seconds, Shovel shovel)
        {
            try
            {
                if (shovel == null || shovel.NetworkObject == null) return seconds;
                ShovelState st = Store.StateOf(shovel.NetworkObjectId);
                if (st == null || !st.Upgraded) return seconds;
                return seconds / st.SpeedMult;
            }
            catch
            {
                return seconds;
            }
        }

        private static void ShovelActivatePrefix(Shovel __instance, bool used, bool buttonDown)
        {
            // buttonDown limits marking to the press of the use button.
            if (buttonDown) MarkSwing(__instance);
        }

        private static void ShovelReelUpRpcPrefix(Shovel __instance)
        {
            MarkSwing(__instance);
        }

        /// <summary>
        /// Shovels with SpeedMult at or below 1.001 are never marked, so unmodified shovels stay
        /// out of _swingUntil; marking again overwrites the deadline and extends it.
        /// </summary>
        private static void MarkSwing(Shovel s)
        {
            try
            {
                if (s == null || s.NetworkObject == null) return;
                ShovelState st = Store.StateOf(s.NetworkObjectId);
                if (st == null || !st.Upgraded || st.SpeedMult <= 1.001f) return;
                _swingUntil[s] = Time.time + SwingWindow / st.SpeedMult;
            }
            catch { }
        }

        // ---- speed up the holder's animator and the shovel's audio while a
        // marked swing lasts, and put both back when it ends
        private static void TickSwingSpeed()
        {
            // Nothing to do, and no snapshot made, while no swing is marked.
            if (_swingUntil.Count == 0) return;
            _swingTmp.Clear();
            _swingTmp.AddRange(_swingUntil.Keys);
            foreach (Shovel s in _swingTmp)
            {
                // Keys may be destroyed shovels; they compare equal to null under Unity's rules
                // but still look up in the dictionary.
                float until = _swingUntil[s];
                PlayerControllerB holder = s != null ? s.playerHeldBy : null;
                ShovelState st = s != null && s.NetworkObject != null
                    ? Store.StateOf(s.NetworkObjectId) : null;
                // && binds tighter than ||, so the swing stays active before its deadline, or past
                // it for as long as the local player is still reeling up this shovel.
                bool active = s != null && holder != null && st != null && st.Upgraded
                    && (Time.time < until || s.reelingUp && holder == Store.LocalPlayer);
                PlayerControllerB previous;
                _spedBy.TryGetValue(s, out previous);
                // If the shovel changed hands, the old holder's animator is reset before the new
                // holder is sped up.
                if (previous != null && previous != holder)
                    RestoreSwing(s, previous);
                if (!active)
                {
                    // An ended swing resets whatever was sped up and drops the deadline.
                    RestoreSwing(s, holder);
                    _swingUntil.Remove(s);
                }
                else
                {
                    // The speed goes on the holder's whole body animator and the shovel audio's
                    // pitch, so both match SpeedMult.
                    float speed = st.SpeedMult;
                    if (holder.playerBodyAnimator != null)
                        holder.playerBodyAnimator.speed = speed;
                    if (s.shovelAudio != null)
                        s.shovelAudio.pitch = speed;
                    _spedBy[s] = holder;
                }
            }
        }

        /// <summary>
        /// Resets the player recorded in _spedBy, not the one passed in, plus the shovel's audio
        /// pitch. A destroyed shovel compares equal to null, so that case instead sweeps every
        /// entry whose key is destroyed and resets its player's animator.
        /// </summary>
        private static void RestoreSwing(Shovel s, PlayerControllerB p)
        {
            PlayerControllerB sped;
            if (s != null && _spedBy.TryGetValue(s, out sped))
            {
                if (sped != null && sped.playerBodyAnimator != null)
                    sped.playerBodyAnimator.speed = 1f;
                if (s.shovelAudio != null)
                    s.shovelAudio.pitch = 1f;
            }
            if (s != null)
            {
                _spedBy.Remove(s);
                return;
            }
            // Keys are gathered first because the dictionary cannot be changed while it is
            // enumerated.
            var gone = new List<Shovel>();
            foreach (KeyValuePair<Shovel, PlayerControllerB> entry in _spedBy)
            {
                if (entry.Key != null) continue;
                if (entry.Value != null && entry.Value.playerBodyAnimator != null)
                    entry.Value.playerBodyAnimator.speed = 1f;
                gone.Add(entry.Key);
            }
            foreach (Shovel key in gone)
                _spedBy.Remove(key);
        }

        // ---- cage break sound: replay the shattered clip louder, soft-clipped
        private static bool CageEmitPrefix(AudioClip __0, Vector3 __1)
        {
            try
            {
                // __0 and __1 are Emit's first two arguments, the clip and the play position; any
                // clip other than Shattered falls through to the original.
                AudioClip shattered = _cageShattered != null
                    ? _cageShattered.GetValue(null) as AudioClip : null;
                if (__0 == null || shattered == null || __0 != shattered) return true;
                // The boosted clip is built once and reused until the Shattered clip itself
                // changes.
                if (_loudBreakSrc != shattered || _loudBreak == null)
                {
                    _loudBreakSrc = shattered;
                    float[] data = new float[shattered.samples * shattered.channels];
                    // If the sample data cannot be read, the original clip is played instead.
                    _loudBreak = shattered.GetData(data, 0) ? shattered : null;
                    if (_loudBreak != null)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            // Gain of 2.4 into a soft clip v/(1+0.35|v|), times 1.35, then
                            // clamped: sample 0.1 becomes about 0.30, while 0.5 becomes about 1.14
                            // and clamps to 1.
                            float v = data[i] * 2.4f;
                            data[i] = v / (1f + Mathf.Abs(v) * 0.35f) * 1.35f;
                            data[i] = Mathf.Clamp(data[i], -1f, 1f);
                        }
                        // Same length, channel count and rate as the source, not streamed, so
                        // SetData fills it whole.
                        _loudBreak = AudioClip.Create("GJ_CageBreak_Loud", shattered.samples,
                            shattered.channels, shattered.frequency, false);
                        _loudBreak.SetData(data, 0);
                    }
                    else
                    {
                        _loudBreak = shattered;
                    }
                }
                // A throwaway 3D source at the event position: full volume within 7 m, fading
                // linearly to silence at 45 m, without doppler.
                var go = new GameObject("GJ_CageBreak_Loud");
                go.transform.position = __1;
                AudioSource src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 7f;
                src.maxDistance = 45f;
                src.dopplerLevel = 0f;
                src.volume = 1f;
                src.PlayOneShot(_loudBreak, 1f);
                // Destroyed after the clip's length plus a 0.4 s margin so the sound is not cut
                // off.
                UnityEngine.Object.Destroy(go, _loudBreak.length + 0.4f);
                // Returning false skips the original Emit, so the break is heard once, from the
                // loud copy.
                return false;
            }
            catch (Exception e)
            {
                MerchantPlugin.LogOnce("cagebreak", e);
                // On error the original Emit runs as usual.
                return true;
            }
        }

        // ---- cage items take the engine scrap's grab/drop sounds
        private static void TickCageSounds()
        {
            // Runs every 3 s of unscaled time, so cage items registered later are also caught.
            if (Time.unscaledTime < _nextCageSfx) return;
            _nextCageSfx = Time.unscaledTime + 3f;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null) return;
            // An exact, case-insensitive name match is preferred; failing that, the first scrap
            // item whose name contains engine is used.
            Item engine = null;
            foreach (Item it in round.allItemsList.itemsList)
            {
                if (it != null && string.Equals(it.itemName, "V-type engine", StringComparison.OrdinalIgnoreCase))
                {
                    engine = it;
                    break;
                }
            }
            if (engine == null)
            {
                foreach (Item it in round.allItemsList.itemsList)
                {
                    if (it != null && it.itemName != null
                        && it.itemName.IndexOf("engine", StringComparison.OrdinalIgnoreCase) >= 0 && it.isScrap)
                    {
                        engine = it;
                        break;
                    }
                }
            }
            // && binds tighter than ||: this returns when there is no engine item or it has
            // neither a grab nor a drop sound.
            if (engine == null || engine.grabSFX == null && engine.dropSFX == null) return;
            int changed = 0;
            foreach (Item it in round.allItemsList.itemsList)
            {
                if (it == null || it == engine || !IsCageItem(it)) continue;
                // Only items whose sounds differ are changed and counted, so the log line appears
                // only when something was updated.
                if (it.grabSFX != engine.grabSFX || it.dropSFX != engine.dropSFX)
                {
                    it.grabSFX = engine.grabSFX;
                    it.dropSFX = engine.dropSFX;
                    changed++;
                }
            }
            if (changed > 0)
                MerchantPlugin.Log.LogInfo("ELNEVEX merchant: cage items now use " + engine.itemName
                    + " grab/drop sounds (" + changed + ")");
        }

        /// <summary>
        /// Matches by asset name or spawn prefab name prefix, case-sensitive.
        /// </summary>
        private static bool IsCageItem(Item it)
        {
            string name = it.name ?? "";
            string prefab = it.spawnPrefab != null ? it.spawnPrefab.name : "";
            return name.StartsWith("GJ_CageTrap", StringComparison.Ordinal)
                || name.StartsWith("GJ_CageCaptured", StringComparison.Ordinal)
                || prefab.StartsWith("GJ_CageTrap", StringComparison.Ordinal)
                || prefab.StartsWith("GJ_CageCaptured", StringComparison.Ordinal);
        }

        public static void Tick()
        {
            // TickWeight runs before TickInventoryFix so the fix adds the _appliedWeight of this
            // frame.
            TickWeight();
            TickInventoryFix();
            // The swing and cage-sound steps each catch their own exceptions, logged once per key,
            // so later steps still run.
            try { TickSwingSpeed(); }
            catch (Exception e) { MerchantPlugin.LogOnce("swingspd", e); }
            try { TickCageSounds(); }
            catch (Exception e) { MerchantPlugin.LogOnce("cagesfx", e); }
            ShovelFx.Sync();
        }

        // ---- upgraded shovels in the local inventory weigh less
        private static void TickWeight()
        {
            PlayerControllerB player = Store.LocalPlayer;
            // A delta belonged to the previous player's carryWeight, so a new player starts from
            // zero.
            if (player != _weightPlayer)
            {
                _weightPlayer = player;
                _appliedWeight = 0f;
            }
            if (player == null || player.ItemSlots == null) return;
            float delta = 0f;
            foreach (GrabbableObject item in player.ItemSlots)
            {
                if (!(item is Shovel) || item.NetworkObject == null || item.itemProperties == null) continue;
                ShovelState st = Store.StateOf(item.NetworkObjectId);
                if (st != null && st.Upgraded && st.Wt > 0)
                {
                    // Only weight above the base 1 is reduced, scaled by 1 - WeightKg/6.5: a 1.08
                    // shovel with WeightKg 3.25 lowers the total by 0.04.
                    float extra = Mathf.Max(0f, item.itemProperties.weight - 1f);
                    delta -= extra * (1f - st.WeightKg / 6.5f);
                }
            }
            // Only the change since the last application is added, so repeated ticks do not stack;
            // dropping that shovel later brings delta back to 0 and adds 0.04 back.
            if (Mathf.Abs(delta - _appliedWeight) > 0.0001f)
            {
                player.carryWeight = Mathf.Max(1f, player.carryWeight + (delta - _appliedWeight));
                _appliedWeight = delta;
            }
        }

        // ================================================================ 5
        // HUD gauges
        // ================================================================ 5

        public static void DrawGauges()
        {
            // Draws nothing while the player is dead or TradeUI is open.
            PlayerControllerB player = Store.LocalPlayer;
            HUDManager hud = HUDManager.Instance;
            if (player == null || hud == null || hud.itemSlotIconFrames == null
                || player.ItemSlots == null || player.isPlayerDead) return;
            if (TradeUI.IsOpen) return;
            for (int i = 0; i < player.ItemSlots.Length && i < hud.itemSlotIconFrames.Length; i++)
            {
                GrabbableObject item = player.ItemSlots[i];
                if (!(item is Shovel) || item.NetworkObject == null) continue;
                ShovelState st = Store.StateOf(item.NetworkObjectId);
                if (st == null || !st.Upgraded) continue;
                Image frame = hud.itemSlotIconFrames[i];
                Rect slot;
                if (frame == null || !frame.gameObject.activeInHierarchy
                    || !ScreenRect(frame.rectTransform, out slot)) continue;
                // Swings 30 of MaxSwings 40 leaves 0.25, drawn amber (above 0.2, not above 0.5)
                // and labelled 10/40.
                float left = 1f - Mathf.Clamp01((float)st.Swings / st.MaxSwings);
                // The bar sits 4 px below the slot, inset 8% at each side, and is 9% of the slot's
                // height but at least 5 px.
                var bar = new Rect(slot.x + slot.width * 0.08f, slot.yMax + 4f,
                    slot.width * 0.84f, Mathf.Max(5f, slot.height * 0.09f));
                Fill(bar, new Color(0f, 0f, 0f, 0.65f));
                Color col = left > 0.5f ? new Color(0.35f, 0.95f, 0.45f, 0.95f)
                    : left > 0.2f ? new Color(1f, 0.78f, 0.25f, 0.95f)
                    : new Color(1f, 0.3f, 0.2f, 0.95f);
                // The coloured fill sits 1 px inside the dark backing, with its width scaled by
                // the remaining fraction.
                Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * left, bar.height - 2f), col);
                if (_gaugeStyle == null)
                {
                    _gaugeStyle = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 11,
                        alignment = TextAnchor.UpperCenter
                    };
                    _gaugeStyle.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
                }
                GUI.Label(new Rect(bar.x, bar.yMax, bar.width, 16f),
                    (st.MaxSwings - st.Swings) + "/" + st.MaxSwings, _gaugeStyle);
            }
        }

        /// <summary>
        /// Finds the GUI-space rectangle covering a UI element, from its four world corners
        /// projected to the screen.
        /// </summary>
        private static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = default(Rect);
            if (rt == null) return false;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas == null) return false;
            canvas = canvas.rootCanvas;
            // Overlay canvases project with a null camera, as RectTransformUtility expects.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            rt.GetWorldCorners(_corners);
            float scaleX = 1f;
            float scaleY = 1f;
            // When the camera renders to a texture, points come out in texture pixels and are
            // scaled to the screen; a 960x540 texture on a 1920x1080 screen gives a scale of 2.
            if (cam != null && cam.targetTexture != null)
            {
                scaleX = (float)Screen.width / cam.targetTexture.width;
                scaleY = (float)Screen.height / cam.targetTexture.height;
            }
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 pt = RectTransformUtility.WorldToScreenPoint(cam, _corners[i]);
                pt.x *= scaleX;
                pt.y *= scaleY;
                minX = Mathf.Min(minX, pt.x);
                maxX = Mathf.Max(maxX, pt.x);
                minY = Mathf.Min(minY, pt.y);
                maxY = Mathf.Max(maxY, pt.y);
            }
            // Rectangles under 2 px on either side are rejected as collapsed.
            if (maxX - minX < 2f || maxY - minY < 2f) return false;
            // Screen points count y from the bottom and GUI rects from the top, hence
            // Screen.height - maxY.
            r = new Rect(minX, Screen.height - maxY, maxX - minX, maxY - minY);
            return true;
        }

        private static void Fill(Rect r, Color c)
        {
            // GUI.color tints the white texture and is put back afterwards so later GUI calls are
            // not tinted.
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
