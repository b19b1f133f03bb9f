/*
 * Plays three positional sound cues along a cage trap's timeline by postfixing the trap
 * controller's Update through reflection. Awake loads three 24 kHz mono 16-bit WAV files from an
 * Assets folder beside the plugin assembly and checks that the controller's Phase property and
 * startTime field were found. It applies the patch only after those checks pass; any failure is
 * logged and leaves the plugin unpatched. The postfix keeps one State per controller instance in a
 * shared static Cache keyed by instance ID, so each cue fires at most once per run. Update evicts
 * entries not seen for 12 seconds, and OnDestroy unpatches and destroys the clips.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlneLinAudio059
{
    [BepInEx.BepInDependency("gj.cagetrap.standalone", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInPlugin("gj.cage.audio059", "ELNEVEX Cage Audio Timeline 059", "0.1.59")]
    public sealed class CageAudioPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The postfix returns early while it is null and uses it for logging.
        /// </summary>
        internal static CageAudioPlugin Instance;
        /// <summary>
        /// Per-trap playback state keyed by GetInstanceID. The postfix writes it, Update prunes it
        /// and OnDestroy clears it.
        /// </summary>
        static readonly Dictionary<int, State> Cache = new Dictionary<int, State>();
        internal static AudioClip Progress, Locked, Shattered;
        /// <summary>
        /// Resolved from this plugin's own assembly. If it is null, the reflected members below
        /// stay null and Awake disables the plugin.
        /// </summary>
        static readonly Type CageType = typeof(CageAudioPlugin).Assembly.GetType("AlneLin.GJCageTrapController");
        static readonly System.Reflection.PropertyInfo PhaseProperty = CageType == null ? null : AccessTools.Property(CageType, "Phase");
        static readonly System.Reflection.FieldInfo StartTimeField = CageType == null ? null : AccessTools.Field(CageType, "startTime");
        /// <summary>
        /// started is the trap's startTime for the current run and lastSeen is the unscaled time of
        /// the latest postfix touch, used for eviction. phase is the last recorded phase code, and
        /// the three flags mark cues already played.
        /// </summary>
        sealed class State { internal float started, lastSeen; internal byte phase; internal bool progress, locked, breakPlayed; }
        HarmonyLib.Harmony harmony;
        /// <summary>
        /// Unscaled time at which the next eviction sweep may run.
        /// </summary>
        float cleanAt;

        void Awake()
        {
            Instance = this;
            try
            {
                // The sound files are expected in an Assets subfolder next to the plugin DLL.
                string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetType().Assembly.Location), "Assets");
                Progress = LoadWav(System.IO.Path.Combine(dir, "CageCaptureProgress_059.wav"));
                Locked = LoadWav(System.IO.Path.Combine(dir, "CageCaptureLocked_059.wav"));
                Shattered = LoadWav(System.IO.Path.Combine(dir, "CageCaptureBreak_059.wav"));
                // LoadWav throws rather than returning null, so this check is a second guard
                // before patching.
                if (Progress == null || Locked == null || Shattered == null)
                    throw new System.IO.FileNotFoundException("One or more CageCapture*_059.wav assets missing");
                if (CageType == null || PhaseProperty == null || StartTimeField == null)
                    throw new MissingMemberException("GJCageTrapController state unavailable");
                // Patching comes last so that a missing clip or member aborts before any Harmony
                // hook exists.
                harmony = new HarmonyLib.Harmony("gj.cage.audio059");
                harmony.PatchAll(typeof(CageTimeline));
                Logger.LogInfo("[ELNEVEX CAGE AUDIO 059] Loaded capture=" + Progress.length.ToString("0.00") +
                    "s, caught=" + Locked.length.ToString("0.00") + "s, break=" +
                    Shattered.length.ToString("0.00") + "s; 0-6s progress, 2/4/6s old thuds, 7s lock, 8s failed break.");
            }
            catch (Exception exception)
            {
                Logger.LogError("[ELNEVEX CAGE AUDIO 059] Disabled: " + exception);
                // harmony is still null when the failure happens before patching, hence the
                // null-conditional call.
                harmony?.UnpatchSelf();
            }
        }

        void Update()
        {
            // Sweeps run at most once every 12 seconds of unscaled time, regardless of pause or
            // time scale.
            if (Time.unscaledTime < cleanAt) return;
            cleanAt = Time.unscaledTime + 12f;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            List<int> old = new List<int>();
            foreach (KeyValuePair<int, State> entry in Cache)
                if (Time.unscaledTime - entry.Value.lastSeen > 12f) old.Add(entry.Key);
            for (int i = 0; i < old.Count; i++) Cache.Remove(old[i]);
        }

        void OnDestroy()
        {
            harmony?.UnpatchSelf();
            Cache.Clear();
            // The static clips are destroyed and nulled so the postfix's null guard stops any
            // further playback.
            UnityEngine.Object[] owned = new UnityEngine.Object[] { Progress, Locked, Shattered };
            for (int i = 0; i < owned.Length; i++) if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]);
            Shattered = Locked = Progress = null;
        }

        /// <summary>
        /// Walks the RIFF chunks, reads the fmt fields and the data bytes, and accepts only
        /// uncompressed PCM with one channel, 16 bits and 24000 Hz; anything else throws.
        /// </summary>
        static AudioClip LoadWav(string path)
        {
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("Missing 059 sound", path);
            using (System.IO.BinaryReader r = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new System.IO.InvalidDataException("Not RIFF: " + path);
                // Skips the RIFF size field; chunk bounds are checked against the real stream
                // length instead.
                r.ReadUInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new System.IO.InvalidDataException("Not WAVE: " + path);
                ushort format = 0, channels = 0, bits = 0; uint rate = 0; byte[] data = null;
                // Each chunk header needs 8 bytes: a 4-byte ID and a 4-byte size.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4)); uint size = r.ReadUInt32();
                    long next = r.BaseStream.Position;
                    // Compared as ulong so that a declared size larger than the remaining bytes is
                    // rejected before any read or seek.
                    if (size > (ulong)r.BaseStream.Length - (ulong)next) throw new System.IO.InvalidDataException("Corrupted WAV chunk " + id);
                    // Reads the format tag, channels and sample rate, skips byte rate and block
                    // align, then reads bits per sample. Any extra fmt bytes are skipped by the
                    // seek below.
                    if (id == "fmt ") { format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadUInt32(); r.ReadUInt32(); r.ReadUInt16(); bits = r.ReadUInt16(); }
                    else if (id == "data") data = r.ReadBytes((int)size);
                    // Seeks to the next chunk from the saved start, adding one pad byte for odd
                    // sizes as RIFF requires, so a 7-byte chunk advances 8 bytes.
                    r.BaseStream.Position = next + size + (size & 1u);
                }
                // An odd data length would leave half a sample, so it is rejected along with every
                // non-matching format.
                if (format != 1 || channels != 1 || bits != 16 || rate != 24000 || data == null || data.Length % 2 != 0)
                    throw new System.IO.InvalidDataException("Expected PCM16 24k mono " + path);
                int count = data.Length / 2;
                float[] samples = new float[count];
                // Little-endian signed samples are scaled by 1/32768, mapping -32768 to -1.0 and
                // 32767 to just under 1.0.
                for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                // Creates a non-streamed one-channel clip at the file's rate, whose length in
                // samples equals count.
                AudioClip clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), count, 1, (int)rate, false);
                if (!clip.SetData(samples, 0)) throw new System.IO.IOException("Could not populate Unity clip " + path);
                return clip;
            }
        }

        /// <summary>
        /// Plays a clip on a temporary fully 3D source with linear rolloff between 2.5 and 25 units
        /// and no Doppler. The object is destroyed 0.4 s after the clip's length.
        /// </summary>
        static void Emit(AudioClip clip, Vector3 position, float gain)
        {
            if (clip == null) return;
            GameObject go = new GameObject("GJ_CageAudio059_OneShot") { transform = { position = position } };
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear; source.minDistance = 2.5f;
            source.maxDistance = 25f; source.dopplerLevel = 0f; source.volume = 1f;
            source.PlayOneShot(clip, gain);
            UnityEngine.Object.Destroy(go, clip.length + 0.4f);
        }

        [HarmonyLib.HarmonyPatch]
        internal static class CageTimeline
        {
            public static List<AudioEchoFilter> GJShopFilters;
            public static float GJShopCut;
            public static bool GJShopActive;
            public static float GJShopNextScan;
            public static bool GJGateOpen;
            public static bool GJGateAim;

            /// <summary>
            /// Harmony calls this to find the patch target: the controller's Update, or null when
            /// the type is missing.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod()
            { return CageType == null ? null : AccessTools.Method(CageType, "Update"); }
            /// <summary>
            /// Runs after each controller Update and reads the phase and startTime. During phase 2
            /// or 3 it plays the progress clip once while the run is under 6.6 s old and the lock
            /// clip once at 7 s or later. It plays the break clip once when the phase moves from 3
            /// to 4.
            /// </summary>
            static void Postfix(MonoBehaviour __instance)
            {
                if (Instance == null || __instance == null || Progress == null || Locked == null || Shattered == null) return;
                try
                {
                    // Convert accepts whatever numeric or enum type the Phase property returns.
                    byte phaseCode = Convert.ToByte(PhaseProperty.GetValue(__instance, null));
                    int id = __instance.GetInstanceID();
                    float started = Convert.ToSingle(StartTimeField.GetValue(__instance));
                    State state;
                    Cache.TryGetValue(id, out state);
                    if (phaseCode == 2 || phaseCode == 3)
                    {
                        // A new run is detected when no state exists, the phase code changed, or
                        // startTime moved by more than 5 ms. The fresh State starts with all cue
                        // flags cleared.
                        if (state == null || state.phase != phaseCode || Mathf.Abs(started - state.started) > 0.005f)
                        { state = new State { phase = phaseCode, started = started }; Cache[id] = state; }
                        state.lastSeen = Time.unscaledTime;
                        // age is measured in scaled Time.time against startTime and clamped to
                        // zero if the start lies ahead.
                        float age = Mathf.Max(0f, Time.time - started);
                        // The 6.6 s window lets the progress cue still start if the postfix first
                        // sees the run slightly late; after that it is skipped for the run.
                        if (!state.progress && age < 6.6f)
                        {
                            state.progress = true;
                            AudioSource existing = __instance.GetComponent<AudioSource>();
                            // The trap's own AudioSource is used when present; otherwise a
                            // temporary positional source is created.
                            if (existing != null) existing.PlayOneShot(Progress, 0.72f);
                            else Emit(Progress, __instance.transform.position, 0.72f);
                            Instance.Logger.LogInfo("[ELNEVEX CAGE AUDIO 059] PROGRESS " + (phaseCode == 2 ? "SUCCESS" : "FAILURE") + " 0-6s id=" + id);
                        }
                        if (!state.locked && age >= 7f)
                        {
                            state.locked = true;
                            Emit(Locked, __instance.transform.position, 0.85f);
                            Instance.Logger.LogInfo("[ELNEVEX CAGE AUDIO 059] LOCKED 7s id=" + id);
                        }
                    }
                    else if (phaseCode == 4)
                    {
                        // The break plays only if the tracked run was last recorded in phase 3, so
                        // a phase-2 run or an unseen run gets no sound. Setting phase to 4 makes
                        // later phase-4 frames fall through.
                        if (state != null && state.phase == 3 && !state.breakPlayed)
                        {
                            state.breakPlayed = true; state.phase = 4; state.lastSeen = Time.unscaledTime;
                            Emit(Shattered, __instance.transform.position, 1f);
                            Instance.Logger.LogInfo("[ELNEVEX CAGE AUDIO 059] BREAK on failed release id=" + id);
                        }
                    }
                    else if (state != null) Cache.Remove(id);
                }
                catch (Exception exception) { Instance.Logger.LogWarning("[ELNEVEX CAGE AUDIO 059] Timeline error: " + exception.Message); }
            }
        }
    }
}
