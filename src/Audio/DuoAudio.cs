using System;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>DUO 상태 전환 SFX(RIFT): 교대 짧은 처리 소리와 누락 눈금의 부정 한 음.
    /// EN: Procedural DUO state-change cues: a short two-tone cue for role exchange, a single
    ///     negative tone for a missed tick and a bright three-note cue for a reward.
    ///     KO: DUO 상태 전환의 절차 생성 효과음. 역할 교대는 두 음, 눈금 누락은 한 음의 부정 음,
    ///     보상은 밝은 세 음.</summary>
    internal static class DuoAudio
    {
        /// <summary>
        /// All cues are synthesized mono at 22050 Hz.
        /// </summary>
        private const int SampleRate = 22050;

        /// <summary>
        /// Each cue is built on first use and then reused for the rest of the session.
        /// </summary>
        private static AudioClip _swap;
        private static AudioClip _penalty;
        private static AudioClip _heal;

        /// <summary>짧은 두 음의 처리 소리: 벨소리(523·784Hz).
        /// EN: The short two-tone bell cue (C5, G5).
        /// KO: 짧은 두 음의 벨소리.</summary>
        internal static void PlaySwap()
        {
            if (_swap == null)
            {
                // 0.70 s gives 15435 samples.
                int n = (int)(SampleRate * 0.70f);
                var data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // The second bell starts 0.16 s after the first.
                    float a = Bell(t, 0f, 523.25f, 5f) + Bell(t, 0.16f, 783.99f, 5f);
                    // Tanh soft-limits the summed bells so samples stay below 1 in magnitude.
                    data[i] = (float)Math.Tanh(a * 0.8f);
                }
                _swap = Make("Rift_DuoSwap", data);
            }
            Play(_swap, 0.55f);
        }

        /// <summary>누락 눈금의 부정 음: 95Hz가 60Hz로 내려앉는 한 음에 짧은 높은 두 음을 얹는다.
        /// EN: The missed-tick negative cue: one 95Hz tone gliding to 60Hz with a brief high pair.
        /// KO: 누락 눈금의 부정 음은 95Hz에서 60Hz로 내려앉는 한 음이다.</summary>
        internal static void PlayPenalty()
        {
            if (_penalty == null)
            {
                int n = (int)(SampleRate * 0.80f);
                var data = new float[n];
                float ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // The pitch falls linearly over the first third of a second (t × 3 reaches 1),
                    // then holds at 60 Hz.
                    float f = 95f - 35f * Mathf.Min(1f, t * 3f);
                    // The phase is accumulated instead of computing sin(2πft), so the glide has no
                    // jumps.
                    ph += 2f * Mathf.PI * f / SampleRate;
                    float tone = Mathf.Sin(ph) * Mathf.Exp(-t * 6f) * 1.1f;
                    // 짧은 불협 두 음. A brief dissonant pair.
                    float chaos = (Mathf.Sin(1954.0707f * t)
                                 + Mathf.Sin(2067.168f * t))
                                 * 0.25f * Mathf.Exp(-t * 7f);
                    float mix = (tone + chaos) * 1.2f;
                    data[i] = (float)Math.Tanh(mix);
                }
                _penalty = Make("Rift_DuoPenalty", data);
            }
            Play(_penalty, 0.75f);
        }

        /// <summary>보상 소리: 세 음의 밝은 반주(E5·G#5·B5).
        /// EN: The reward cue: a bright three-note arpeggio.
        /// KO: 보상 음은 밝은 세 음이다.</summary>
        internal static void PlayHeal()
        {
            if (_heal == null)
            {
                int n = (int)(SampleRate * 0.90f);
                var data = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // The three notes start 0.09 s apart.
                    float mix = Bell(t, 0f, 659.25f, 4f)
                              + Bell(t, 0.09f, 830.61f, 4f)
                              + Bell(t, 0.18f, 987.77f, 4f);
                    data[i] = (float)Math.Tanh(mix * 0.7f);
                }
                _heal = Make("Rift_DuoHeal", data);
            }
            Play(_heal, 0.55f);
        }

        // ----- 내부: 합성 -----

        private static float Bell(float t, float start, float freq, float decay)
        {
            float u = t - start;
            // A bell is silent before its start time.
            if (u < 0f) return 0f;
            // A 5 ms linear attack avoids a click before the exponential decay. With decay 5, the
            // level falls to about 1/e after 0.2 s.
            float env = Mathf.Min(1f, u / 0.005f) * Mathf.Exp(-u * decay);
            // Adds a partial at 2.76 times the pitch, at 0.35 of the level.
            return (Mathf.Sin(2f * Mathf.PI * freq * u)
                  + 0.35f * Mathf.Sin(2f * Mathf.PI * freq * 2.76f * u)) * env * 0.5f;
        }

        private static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, stream: false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void Play(AudioClip clip, float volume)
        {
            var go = new GameObject("Rift_DuoSfx");
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volume);
            src.spatialBlend = 0f; // 2D — 본인에게만
            src.Play();
            // Every call creates a new object, so overlapping cues can play together. Each object
            // is destroyed 0.2 s after its clip ends.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
