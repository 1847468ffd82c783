// Stand-in for the engine's audio (AudioClip keeps its samples, AudioSource keeps settings and play state in simulated time; no sound output).
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] m_data;
        int m_samples, m_channels, m_frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        public float length => (float)m_samples / m_frequency;
        public int samples => m_samples;
        public int channels => m_channels;
        public int frequency => m_frequency;

        // offsetSamples counts sample frames; data is interleaved by channel and wraps round the clip, as the engine's.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * m_channels;
            for (int i = 0; i < data.Length; i++) m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * m_channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(start + i) % m_data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_playing, m_paused;
        float m_startTime, m_pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed => ((m_paused ? m_pausedAt : Time.time) - m_startTime) * Math.Abs(pitch);

        // Plays for the clip's length in simulated time (for ever when looping).
        public bool isPlaying => m_playing && !m_paused && clip != null && Time.time >= m_startTime && (loop || Elapsed < clip.length);
        public float time
        {
            get { if (!m_playing || clip == null || Time.time < m_startTime) return 0f; float e = Elapsed; return loop ? e % clip.length : Math.Min(e, clip.length); }
            set => m_startTime = Time.time - value / Math.Max(0.0001f, Math.Abs(pitch));
        }

        public void Play() { m_playing = true; m_paused = false; m_startTime = Time.time; }
        public void PlayDelayed(float delay) { m_playing = true; m_paused = false; m_startTime = Time.time + delay; }
        public void Stop() { m_playing = false; m_paused = false; }
        public void Pause() { if (m_playing && !m_paused) { m_paused = true; m_pausedAt = Time.time; } }
        public void UnPause() { if (m_paused) { m_paused = false; m_startTime += Time.time - m_pausedAt; } }
        /// <summary>
        /// Does nothing in this stub, so the clip is neither played nor reflected in any state,
        /// unlike Unity, which plays it once at the source's volume scaled by volumeScale without
        /// changing clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
