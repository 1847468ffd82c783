/*
 * Builds short mono sounds in code at 22050 Hz (a horn, a rising ground rumble, a ground burst and
 * a countdown beep) and plays each through a throwaway AudioSource. The horn and ground sounds
 * first try prepared clips from AudioFileLoader or VolcanoAudio and are synthesized only if those
 * are unavailable. A synthesized clip is destroyed 0.2 s after its length; the beep is built once
 * and reused.
 */
using UnityEngine;
using System;

namespace Rift.Audio
{
    internal static class ProceduralAudio
    {
        /// <summary>
        /// Sample counts are this rate times seconds; the 4 s horn is 88200 samples.
        /// </summary>
        private const int SampleRate = 22050;

        private static AudioClip _countdownBeep;

        internal static void PlayLayeredWarningSfx(Vector3 pos, float volumeScale = 1f)
        {
            // A prepared shared clip is played but never destroyed here.
            if (AudioFileLoader.WaveBlastClip != null)
            {
                Play(pos, AudioFileLoader.WaveBlastClip, 2f, volumeScale);
                return;
            }
            AudioClip horn = BuildHornBlast(4f, 100f);
            Play(pos, horn, 2f, volumeScale);
            UnityEngine.Object.Destroy(horn, horn.length + 0.2f);
        }

        private static AudioClip BuildHornBlast(float duration, float baseFreq)
        {
            int total = (int)(SampleRate * duration);
            float[] data = new float[total];
            // Release is 20% of the length but at least 0.3 s: a 4 s horn releases over 0.8 s from
            // 3.2 s.
            float releaseTime = Mathf.Max(0.3f, duration * 0.2f);
            float sustainEnd = duration - releaseTime;

            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                float env = DoublePulseEnvelope(t, duration, sustainEnd, releaseTime);

                // Pitch drifts from 102 to 98 Hz over the horn; the second voice sits 0.6% higher,
                // about 0.6 Hz of beating at 100 Hz.
                float freq1 = Mathf.Lerp(baseFreq * 1.02f, baseFreq * 0.98f, t / duration);
                float freq2 = freq1 * 1.006f;

                float s1 = Harmonics(freq1, t);
                float s2 = Harmonics(freq2, t) * 0.5f;
                float sub = Mathf.Sin(2f * Mathf.PI * freq1 * 0.5f * t) * 0.8f;

                // Peak sum is 2.4 + 1.2 + 0.8 = 4.4, and 4.4 × 0.22 ≈ 0.97 stays under full scale.
                data[i] = (s1 + s2 + sub) * env * 0.22f;
            }

            AudioClip clip = AudioClip.Create("Rift_HornBlast", total, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Three pulses: up in 30 ms, decay until 160 ms, back up at 190 ms, decay until 350 ms,
        /// and a final rise at 420 ms held until sustainEnd, then a linear fade to zero.
        /// </summary>
        private static float DoublePulseEnvelope(float t, float duration, float sustainEnd, float releaseTime)
        {
            if (t < 0.03f) return t / 0.03f;
            if (t < 0.12f) return Mathf.Lerp(1f, 0.15f, (t - 0.03f) / 0.09f);
            if (t < 0.16f) return Mathf.Lerp(0.15f, 0.05f, (t - 0.12f) / 0.04f);
            if (t < 0.19f) return Mathf.Lerp(0.05f, 1f, (t - 0.16f) / 0.03f);
            if (t < 0.30f) return Mathf.Lerp(1f, 0.1f, (t - 0.19f) / 0.11f);
            if (t < 0.35f) return Mathf.Lerp(0.1f, 0.05f, (t - 0.30f) / 0.05f);
            if (t < 0.42f) return Mathf.Lerp(0.05f, 1f, (t - 0.35f) / 0.07f);
            if (t < sustainEnd) return 1f;
            return Mathf.Clamp01((duration - t) / releaseTime);
        }

        private static float Harmonics(float freq, float t)
        {
            return Mathf.Sin(2f * Mathf.PI * freq * t)
                + Mathf.Sin(2f * Mathf.PI * freq * 2f * t) * 0.6f
                + Mathf.Sin(2f * Mathf.PI * freq * 3f * t) * 0.4f
                + Mathf.Sin(2f * Mathf.PI * freq * 4f * t) * 0.25f
                + Mathf.Sin(2f * Mathf.PI * freq * 5f * t) * 0.15f;
        }

        internal static void PlayGroundChargeSfx(Vector3 pos, float duration, float volumeScale = 1f)
        {
            // Synthesis runs only when VolcanoAudio reports it did not play.
            if (!VolcanoAudio.TryPlayLandingShared(pos, volumeScale)) PlayGroundChargeSynth(pos, duration, volumeScale);
        }

        internal static void PlayGroundBurstSfx(Vector3 pos, float volumeScale = 1f)
        {
            if (!VolcanoAudio.TryPlayRiseShared(pos, volumeScale)) PlayGroundBurstSynth(pos, volumeScale);
        }

        internal static void PlayGroundChargeSynth(Vector3 pos, float duration, float volumeScale = 1f)
        {
            // At least 0.5 s.
            duration = Mathf.Max(0.5f, duration);
            int total = (int)(SampleRate * duration);
            float[] data = new float[total];
            // Fixed seeds (7 here, 11 in the burst) make the noise identical on every call.
            var rnd = new System.Random(7);
            float phase = 0f, rn = 0f;
            for (int i = 0; i < total; i++)
            {
                // Here t is progress from 0 to 1, not seconds, so the t² sweep starts slowly:
                // halfway it is 45 + 105 × 0.25 ≈ 71 Hz.
                float t = (float)i / total;
                float freq = Mathf.Lerp(45f, 150f, t * t);
                phase += 2f * Mathf.PI * freq / SampleRate;
                // A one-pole low-pass on white noise keeps only slow rumble.
                rn += (((float)rnd.NextDouble() * 2f - 1f) - rn) * 0.05f;
                float wob = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(4f, 14f, t) * i / SampleRate);
                // A 100 ms fade-in multiplied by a swell from 0.15 to 1.
                float env = Mathf.Lerp(0.15f, 1f, t * t) * Mathf.Min(1f, i / (0.1f * SampleRate));
                data[i] = (Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 2f) + 1.5f * rn) * wob * env * 0.3f;
            }
            AudioClip chargeClip = MakeClip("Rift_GroundCharge", data);
            Play(pos, chargeClip, 2f, volumeScale);
            UnityEngine.Object.Destroy(chargeClip, chargeClip.length + 0.2f);
        }

        internal static void PlayGroundBurstSynth(Vector3 pos, float volumeScale = 1f)
        {
            // 2.2 s is 48510 samples.
            int total = (int)(SampleRate * 2.2f);
            float[] data = new float[total];
            var rnd = new System.Random(11);
            float phase = 0f, lp = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)SampleRate;
                // Pitch falls from 120 Hz toward 30 Hz.
                float freq = (30f + 90f * Mathf.Exp(-t * 6f));
                phase += 2f * Mathf.PI * freq / SampleRate;
                float pulse = Mathf.Sin(phase) * Mathf.Exp(-t * 2.2f);
                float noiseRaw = (float)rnd.NextDouble() * 2f - 1f;
                // bang is a sharp noise click gone in tens of ms; roar is low-passed noise fading
                // over about a second.
                float bang = noiseRaw * Mathf.Exp(-t * 25f);
                lp += (noiseRaw - lp) * 0.06f;
                float roar = lp * 2.5f * Mathf.Exp(-t * 2f);
                // A 2 ms (44-sample) fade-in avoids a click at the start.
                float env = Mathf.Min(1f, i / (0.002f * SampleRate));
                data[i] = (pulse * 1.4f + bang * 1.0f + roar) * env;
            }
            // Echoes at 3969 and 7938 samples are read from a copy, so they do not feed back into
            // themselves.
            int d1 = (int)(SampleRate * 0.18f), d2 = (int)(SampleRate * 0.36f);
            float[] src = (float[])data.Clone();
            for (int i = 0; i < total; i++)
            {
                float s = src[i];
                if (i >= d1) s += src[i - d1] * 0.35f;
                if (i >= d2) s += src[i - d2] * 0.18f;
                // tanh soft-clips, keeping output within ±0.9.
                data[i] = (float)Math.Tanh(s * 1.3f) * 0.9f;
            }
            AudioClip burstClip = MakeClip("Rift_GroundBurst", data);
            Play(pos, burstClip, 3f, volumeScale);
            UnityEngine.Object.Destroy(burstClip, burstClip.length + 0.2f);
        }

        internal static void PlayCountdownBeep()
        {
            // Only the GameObject is destroyed after each play, so the cached clip persists.
            if (_countdownBeep == null)
            {
                int total = (int)(SampleRate * 0.18f);
                float[] data = new float[total];
                float phase = 0f;
                for (int i = 0; i < total; i++)
                {
                    float t = (float)i / total;
                    phase += 2f * Mathf.PI * Mathf.Lerp(880f, 1100f, t) / SampleRate;
                    // 10 ms attack, then a linear fade over the whole 0.18 s.
                    float env = Mathf.Min(1f, i / (0.01f * SampleRate)) * (1f - t);
                    data[i] = (Mathf.Sin(phase) + 0.3f * Mathf.Sin(phase * 2f)) * env * 0.5f;
                }
                _countdownBeep = MakeClip("Rift_CountdownBeep", data);

            }
            GameObject go = new GameObject("Rift_CountdownBeepSfx");
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = _countdownBeep;
            src.volume = RiftVolume.Scale(1f);
            src.spatialBlend = 0f;
            src.Play();
            UnityEngine.Object.Destroy(go, _countdownBeep.length + 0.2f);
        }

        private static AudioClip MakeClip(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void Play(Vector3 pos, AudioClip clip, float volume = 2f, float volumeScale = 1f)
        {
            GameObject go = new GameObject("Rift_ProceduralSfx");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // Below scale 1, the base is capped at 1 and multiplied by the scale; otherwise it is
            // used as is: default 2 with scale 0.5 gives 0.5, while scale 1 or 1.5 gives 2.
            src.volume = RiftVolume.Scale(volumeScale < 1f ? Mathf.Min(1f, volume) * Mathf.Max(0f, volumeScale) : volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = 60f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
