// Stand-in of the engine's audio: AudioClip keeps its samples in a float[] (interleaved frames),
// AudioSource, AudioListener and AudioLowPassFilter keep their settings as fields. Nothing is heard.
using System;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Any parameter name is kept here: SetFloat always stores the value and returns true, and
    /// GetFloat succeeds only for names set before. Unity's mixer works only on exposed parameters
    /// and returns false for a name it doesn't know.
    /// </summary>
    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> m_Params = new System.Collections.Generic.Dictionary<string, float>();
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) { return m_Params.TryGetValue(name, out value); }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];
        private int m_Samples, m_Channels = 1, m_Frequency = 44100;

        /// <summary>Length in frames (samples per channel).</summary>
        public int samples { get { return m_Samples; } }
        public int channels { get { return m_Channels; } }
        public int frequency { get { return m_Frequency; } }
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }
        /// <summary>
        /// The load state is always Loaded, the load type is always DecompressOnLoad and
        /// LoadAudioData always returns true here, whatever the clip. Unity reports each clip's
        /// real state instead.
        /// </summary>
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
        public AudioClipLoadType loadType { get { return AudioClipLoadType.DecompressOnLoad; } }
        public bool LoadAudioData() { return true; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            // The stream argument is ignored here, and the clip is always a full sample buffer.
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        /// <summary>Reads data.Length values from frame offsetSamples on, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_SpatialBlend;
        private bool m_Playing;
        private float m_StartedAt, m_TimeAtStart, m_Volume = 1f;
        /// <summary>Clamped to 0..1, as the engine does.</summary>
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public AudioClip clip { get; set; }
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }

        /// <summary>Playback position in seconds: real time since Play times pitch.</summary>
        public float time
        {
            get
            {
                if (!m_Playing) return m_TimeAtStart;
                float t = m_TimeAtStart + (Time.unscaledTime - m_StartedAt) * Math.Abs(pitch);
                float len = clip != null ? clip.length : 0f;
                return loop && len > 0f ? t % len : Math.Min(t, len);
            }
            set { m_TimeAtStart = Math.Max(0f, value); m_StartedAt = Time.unscaledTime; }
        }

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                if (loop) return true;
                return m_TimeAtStart + (Time.unscaledTime - m_StartedAt) * Math.Abs(pitch) < clip.length;
            }
        }

        public void Play()
        {
            if (!enabled || gameObject == null || !gameObject.activeInHierarchy) return;
            m_Playing = true; m_StartedAt = Time.unscaledTime; m_TimeAtStart = 0f;
        }
        public void Stop() { m_Playing = false; m_TimeAtStart = 0f; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
