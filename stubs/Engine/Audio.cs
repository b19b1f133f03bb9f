// Stand-in for the engine: audio (AudioClip with sample data, AudioSource that records its plays, AudioListener, filters).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];
        private int m_Samples, m_Channels = 1, m_Frequency = 44100;
        private bool m_Stream;

        public delegate void PCMReaderCallback(float[] data);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { m_Name = name ?? "", m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Stream = stream, m_Data = new float[(long)lengthSamples * channels] };
        }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            AudioClip clip = Create(name, lengthSamples, channels, frequency, stream);
            pcmreadercallback?.Invoke(clip.m_Data);
            return clip;
        }

        internal override Object CloneAsset()
        {
            AudioClip c = Create(m_Name, m_Samples, m_Channels, m_Frequency, m_Stream);
            Array.Copy(m_Data, c.m_Data, m_Data.Length);
            return c;
        }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("The data array is null");
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("The data array is null");
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }

    /// <summary>Stand-in only: one recorded play of an AudioSource.</summary>
    public sealed class AudioPlay
    {
        public AudioSource source;
        public string sourceName;
        public AudioClip clip;
        public string clipName;
        public float volume;
        public float volumeScale;
        public bool oneShot;
        public float time;
        public int frame;
        public Vector3 position;
        public override string ToString() => (oneShot ? "PlayOneShot " : "Play ") + clipName + " on " + sourceName + " x" + volumeScale + " at t=" + time;
    }

    /// <summary>Stand-in only: every AudioSource play since the last Reset, in order.</summary>
    public static class AudioRecord
    {
        public static readonly List<AudioPlay> Plays = new List<AudioPlay>();
        public static void Clear() => Plays.Clear();
        internal static void Add(AudioSource s, AudioClip clip, float scale, bool oneShot)
        {
            Plays.Add(new AudioPlay
            {
                source = s, sourceName = s.name, clip = clip, clipName = clip != null ? clip.name : null, volume = s.volume, volumeScale = scale,
                oneShot = oneShot, time = Time.time, frame = Time.frameCount, position = s.transform != null ? s.transform.position : Vector3.zero
            });
        }
    }

    public class AudioSource : Behaviour
    {
        internal AudioClip m_Clip;
        internal float m_Volume = 1f, m_Pitch = 1f;
        internal bool m_Loop, m_PlayOnAwake = true;
        internal float m_SpatialBlend, m_Spread, m_DopplerLevel = 1f, m_MinDistance = 1f, m_MaxDistance = 500f;
        internal AudioRolloffMode m_Rolloff = AudioRolloffMode.Logarithmic;
        [NonSerialized] private bool m_Playing, m_Paused;
        [NonSerialized] private float m_StartTime, m_PausedAt;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float spread { get => m_Spread; set => m_Spread = value; }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = value; }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }
        public AudioRolloffMode rolloffMode { get => m_Rolloff; set => m_Rolloff = value; }

        private float Elapsed => (m_Paused ? m_PausedAt : Time.unscaledTime) - m_StartTime;
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused || m_Clip == null || !m_EnabledState) return false;
                if (m_Loop) return true;
                return Elapsed * Mathf.Abs(m_Pitch == 0f ? 1f : m_Pitch) < m_Clip.length;
            }
        }

        public void Play()
        {
            if (!m_EnabledState) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Playing = true; m_Paused = false; m_StartTime = Time.unscaledTime;
            AudioRecord.Add(this, m_Clip, 1f, false);
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!m_EnabledState) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            AudioRecord.Add(this, clip, volumeScale, true);
        }
        public void Stop() { m_Playing = false; m_Paused = false; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = clip; s.spatialBlend = 1f; s.volume = volume;
            s.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        internal override void EngineOnEnable()
        {
            if (m_PlayOnAwake && m_Clip != null && !m_Playing) Play();
        }
        internal override void EngineOnDisable() => Stop();
    }

    /// <summary>
    /// Empty here; Unity's AudioEchoFilter has delay, decayRatio, dryMix and wetMix, which code
    /// cannot set on this stub.
    /// </summary>
    public class AudioEchoFilter : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
}
