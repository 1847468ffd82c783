/*
 * Builds warning and ground-effect sounds one sample at a time at 22050 Hz as mono AudioClips,
 * then plays each as a 3D source that destroys itself after the clip ends. The warning and ground
 * entry points first try an existing clip: AudioFileLoader.WaveBlastClip, or the VolcanoAudio
 * TryPlay calls. They build a sound only when that clip is missing or the call returns false. The
 * horn, ground-charge and ground-burst clips are rebuilt on every call, while the countdown beep
 * is built once and kept in a static field. Every volume goes through RiftVolume.Scale when the
 * sound plays.
 */
using UnityEngine;

namespace Rift.Audio
{
    internal static class ProceduralAudio
    {
        /// <summary>
        /// Every clip here uses this rate, and sample counts are seconds times this rate: the 4 s
        /// horn is 88200 samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// Stays null until the first PlayCountdownBeep call builds the clip; later calls reuse it.
        /// </summary>
        private static AudioClip _countdownBeep;
        // horn blast warning; the bundled wave-blast clip wins when it is loaded
        internal static void PlayLayeredWarningSfx(Vector3 pos, float volumeScale = 1f)
        {
            if (AudioFileLoader.WaveBlastClip != null)
            {
                Play(pos, AudioFileLoader.WaveBlastClip, 2f, volumeScale);
                return;
            }
            // The built fallback is 4 s at a 100 Hz base, so each fallback call allocates and
            // fills a new 88200-sample clip.
            Play(pos, BuildHornBlast(4f, 100f), 2f, volumeScale);
        }

        // triple-pulse attack into a sustained horn with rich harmonics
        private static AudioClip BuildHornBlast(float duration, float baseFreq)
        {
            int n = (int)(SampleRate * duration);
            var d = new float[n];
            // The release is 20% of the duration but at least 0.3 s. For the 4 s horn that is 0.8
            // s, so the sustain ends at 3.2 s.
            var releaseTime = Mathf.Max(0.3f, duration * 0.2f);
            var sustainEnd = duration - releaseTime;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)SampleRate;
                var env = DoublePulseEnvelope(t, duration, sustainEnd, releaseTime);
                // slow downward glide over the whole blast
                var freq = Mathf.Lerp(baseFreq * 1.02f, baseFreq * 0.98f, t / duration);
                var tri = Harmonics(freq, t);
                // A second voice, detuned by 0.6% and at half level, beats against the first; at
                // 100 Hz the beat is about 0.6 Hz.
                var tri2 = Harmonics(freq * 1.006f, t) * 0.5f;
                var sub = Mathf.Sin(2 * Mathf.PI * freq * 0.5f * t) * 0.8f;
                // The 0.22 gain keeps the sum inside ±1. The harmonic series peaks at 2.4, the
                // detuned copy at 1.2 and the sub at 0.8, so the worst case is 4.4 × 0.22 = 0.968.
                d[i] = (tri + tri2 + sub) * env * 0.22f;
            }

            var clip = AudioClip.Create("Rift_HornBlast", n, 1, SampleRate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// A piecewise envelope over absolute time, with three fast attacks that start at 0 s, 0.16
        /// s and 0.35 s. Between the attacks the level decays to low floors of 0.05 to 0.15, never
        /// to zero. It then holds at full level until sustainEnd and falls linearly to zero at
        /// duration. The branches are tested in rising time order, so each segment applies only
        /// after the previous boundary has passed.
        /// </summary>
        private static float DoublePulseEnvelope(float t, float duration, float sustainEnd, float releaseTime)
        {
            if (t < 0.03f) // attack1
                return t / 0.03f;
            if (t < 0.12f) // decay1
                return Mathf.Lerp(1f, 0.15f, (t - 0.03f) / (0.12f - 0.03f));
            if (t < 0.16f) // silence gap
                return Mathf.Lerp(0.15f, 0.05f, (t - 0.12f) / 0.04f);
            if (t < 0.19f) // attack2
                return Mathf.Lerp(0.05f, 1f, (t - 0.16f) / (0.19f - 0.16f));
            if (t < 0.30f) // decay2
                return Mathf.Lerp(1f, 0.1f, (t - 0.19f) / (0.30f - 0.19f));
            if (t < 0.35f) // silence gap
                return Mathf.Lerp(0.1f, 0.05f, (t - 0.30f) / (0.35f - 0.30f));
            if (t < 0.42f) // attack3
                return Mathf.Lerp(0.05f, 1f, (t - 0.35f) / (0.42f - 0.35f));
            if (t < sustainEnd) // sustain
                return 1f;
            // Clamp01 keeps the release within 0..1. For example, with a 0.8 s release at t = 3.6
            // s of a 4 s blast the level is 0.5.
            return Mathf.Clamp01((duration - t) / releaseTime); // release
        }

        /// <summary>
        /// Sums the first five harmonics with falling weights of 1, 0.6, 0.4, 0.25 and 0.15, so the
        /// peak magnitude is at most 2.4.
        /// </summary>
        private static float Harmonics(float freq, float t)
        {
            var s = Mathf.Sin(2 * Mathf.PI * freq * t);
            s += Mathf.Sin(2 * Mathf.PI * freq * 2f * t) * 0.6f;
            s += Mathf.Sin(2 * Mathf.PI * freq * 3f * t) * 0.4f;
            s += Mathf.Sin(2 * Mathf.PI * freq * 4f * t) * 0.25f;
            s += Mathf.Sin(2 * Mathf.PI * freq * 5f * t) * 0.15f;
            return s;
        }

        internal static void PlayGroundChargeSfx(Vector3 pos, float duration, float volumeScale = 1f)
        {
            // VolcanoAudio's shared landing clip takes priority, and the duration matters only
            // when the built sound runs.
            if (!VolcanoAudio.TryPlayLandingShared(pos, volumeScale)) PlayGroundChargeSynth(pos, duration, volumeScale);
        }

        internal static void PlayGroundBurstSfx(Vector3 pos, float volumeScale = 1f)
        {
            if (!VolcanoAudio.TryPlayRiseShared(pos, volumeScale)) PlayGroundBurstSynth(pos, volumeScale);
        }

        internal static void PlayGroundChargeSynth(Vector3 pos, float duration, float volumeScale = 1f)
        {
            // 대지의 맥동: 땅이 들썩이는 깊은 박동 + 옅은 파편 마찰음
            duration = Mathf.Max(0.5f, duration);
            // The duration was floored to 0.5 s just above, so the clip has at least 11025
            // samples.
            var count = (int)(SampleRate * duration);
            var d = new float[count];
            // The fixed seed makes the noise part the same on every call.
            var rng = new System.Random(7);
            var phase = 0f;
            var low = 0f;
            for (var i = 0; i < count; i++)
            {
                var x = i / (float)count;
                // The pitch rises from 45 to 150 Hz along x squared, so it stays low for most of
                // the clip: halfway through it is only about 71 Hz.
                var f = Mathf.Lerp(45f, 150f, x * x);
                // Phase is added up sample by sample rather than computed from f × t, so the sweep
                // has no jumps.
                phase += 2 * Mathf.PI * f / SampleRate;
                // A one-pole low-pass of white noise with coefficient 0.05 gives the rumbling
                // grit.
                low += ((float)rng.NextDouble() * 2 - 1 - low) * 0.05f;
                // A tremolo between 0.5 and 1.0 whose rate rises from 4 to 14 Hz across the clip.
                var pulse = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * Mathf.Lerp(4f, 14f, x) * i / SampleRate);
                // The level grows from 0.15 to 1 along x squared and is multiplied by a 0.1 s
                // fade-in, so playback does not start with a step.
                var env = Mathf.Lerp(0.15f, 1f, x * x) * Mathf.Min(1f, i / (SampleRate * 0.1f));
                d[i] = (Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 2) + 1.5f * low) * pulse * env * 0.3f;
            }
            Play(pos, MakeClip("Rift_GroundCharge", d), 2f, volumeScale);
        }

        internal static void PlayGroundBurstSynth(Vector3 pos, float volumeScale = 1f)
        {
            // 격발: 짧은 저역 펀치 + 클릭 + 갈리는 잡음, ~2.2s
            var duration = 2.2f;
            var n = (int)(SampleRate * duration);
            var d = new float[n];
            var rng = new System.Random(11);
            var phase = 0f;
            var prev = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)SampleRate;
                // The pitch falls exponentially from 120 Hz toward 30 Hz; by t = 0.5 s it is about
                // 34 Hz.
                var f = 30f + 90f * Mathf.Exp(-t * 6f);
                phase += 2 * Mathf.PI * f / SampleRate;
                var sweep = Mathf.Sin(phase) * Mathf.Exp(-t * 2.2f);
                var noise = (float)rng.NextDouble() * 2 - 1;
                // Raw noise decaying at 25 per second forms a click that has faded below 1% by 0.2
                // s.
                var click = noise * Mathf.Exp(-t * 25f);
                prev += (noise - prev) * 0.06f;
                var grind = prev * 2.5f * Mathf.Exp(-t * 2f);
                // A 2 ms fade-in of about 44 samples removes the step at sample 0.
                var fade = Mathf.Min(1f, i / (SampleRate * 0.002f));
                d[i] = (sweep * 1.4f + click * 1.0f + grind) * fade;
            }
            // two slapback echoes (0.18s, 0.36s) + soft tanh
            var delay = (int)(SampleRate * 0.18f);
            // In samples, the echo offsets are 3969 and 7938.
            var tail = (int)(SampleRate * 0.36f);
            // Echoes are read from this unchanged copy, so they come only from the dry signal and
            // never feed back into each other.
            var dry = (float[])d.Clone();
            for (var i = 0; i < n; i++)
            {
                var sig = dry[i];
                if (i >= delay) sig += dry[i - delay] * 0.35f;
                if (i >= tail) sig += dry[i - tail] * 0.18f;
                // Tanh soft-clips the onset plus its echoes, keeping the output within ±0.9.
                d[i] = (float)System.Math.Tanh(sig * 1.3f) * 0.9f;
            }
            // Volume 3 is above 1, but Play and RiftVolume.Scale cap it at 1 before the master
            // ratio is applied.
            Play(pos, MakeClip("Rift_GroundBurst", d), 3f, volumeScale);
        }

        internal static void PlayCountdownBeep()
        {
            if (_countdownBeep == null)
            {
                // A 0.18 s beep of 3969 samples that sweeps from 880 to 1100 Hz, with the octave
                // mixed in at 0.3.
                var n = (int)(SampleRate * 0.18f);
                var d = new float[n];
                var phase = 0f;
                for (var i = 0; i < n; i++)
                {
                    var x = i / (float)n;
                    phase += 2 * Mathf.PI * Mathf.Lerp(880f, 1100f, x) / SampleRate;
                    // A 10 ms fade-in multiplied by a linear fade-out across the whole beep, so
                    // the beep ends at zero.
                    var env = Mathf.Min(1f, i / (SampleRate * 0.01f)) * (1f - x);
                    d[i] = (Mathf.Sin(phase) + 0.3f * Mathf.Sin(phase * 2)) * env * 0.5f;
                }
                _countdownBeep = MakeClip("Rift_CountdownBeep", d);
            }
            var go = new GameObject("Rift_CountdownBeepSfx");
            var src = go.AddComponent<AudioSource>();
            src.clip = _countdownBeep;
            src.volume = RiftVolume.Scale(1f);
            // With spatialBlend 0 the beep is heard at the same level anywhere, so the
            // GameObject's position does not matter.
            src.spatialBlend = 0f;
            src.Play();
            Object.Destroy(go, _countdownBeep.length + 0.2f);
        }

        private static AudioClip MakeClip(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Creates a 3D source at pos with logarithmic rolloff from 8 to 60 m. When volumeScale is
        /// below 1, the base volume is first capped at 1 and then scaled, and a negative scale
        /// becomes 0. Otherwise the raw volume is passed on, and Scale caps it at 1. Example:
        /// volume 2 with scale 0.5 gives 0.5 × the master ratio, while scale 1 gives 1 × the ratio.
        /// </summary>
        private static void Play(Vector3 pos, AudioClip clip, float volume = 2f, float volumeScale = 1f)
        {
            var go = new GameObject("Rift_ProceduralSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volumeScale < 1f ? Mathf.Min(1f, volume) * Mathf.Max(0f, volumeScale) : volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = 60f;
            src.Play();
            // The 0.2 s margin past the clip length lets playback finish before the object is
            // destroyed.
            Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
