/*
 * Builds three storm clips from seeded noise and oscillators on first use, caches each in a static
 * field, and plays them as 3D sources that destroy themselves. Noise and LowPass are the shared
 * building blocks. LowPass is a one-pole smoother, and subtracting its output from the input gives
 * the high-passed signal used for wind and clicks. The fixed seeds make each clip come out the
 * same whenever it is built. PlayCharge reuses one 1.5 s clip and changes only its pitch to fit
 * the warning time, and PlayPitched stretches the destroy delay to match.
 */
using UnityEngine;

namespace Rift.Audio
{
    // Storm raid SFX: gather (rain hiss + low whistle + wind gusts), charge (accelerating
    // clicks + rising alarm chirp), strike (crackle + thump + rumble). Procedural —
    // no bundled audio files.
    internal static class StormAudio
    {
        private const int SampleRate = 22050;

        /// <summary>
        /// Each clip stays null until its Play method first runs, and is then reused for every
        /// later call.
        /// </summary>
        private static AudioClip _gather;
        private static AudioClip _charge;
        private static AudioClip _strike;

        // 3s gathering storm: filtered rain noise with a low wobbling whistle, plus wind
        // made from high-passed noise that fades in over the first 1.5s
        internal static void PlayGather(Vector3 pos)
        {
            if (_gather == null)
            {
                var n = (int)(SampleRate * 3f);
                var noise = Noise(n, 61);
                // Coefficient 0.035 keeps only the low part of the noise as the rain body; that
                // part is quiet, hence the gain of 6 below.
                var water = LowPass(noise, 0.035f);
                // wind: high-pass the noise (noise minus its low-passed copy), then smooth it
                var hp = LowPass(noise, 0.2f);
                for (var k = 0; k < n; k++) hp[k] = noise[k] - hp[k];
                var wind = LowPass(hp, 0.35f);
                var d = new float[n];
                float whistle = 0f;
                for (var i = 0; i < n; i++)
                {
                    var t = i / (float)SampleRate;
                    // swell runs from 0 to 1 across the clip, so after its 0.8 s fade-in the level
                    // sinks to 0.75 by the end.
                    var swell = t / (n / (float)SampleRate);
                    var env = Mathf.Min(1f, t / 0.8f) * (1f - 0.25f * swell);
                    // The whistle pitch wobbles between 24 and 52 Hz at 0.6 Hz and is added up as
                    // phase, so the wobble stays smooth.
                    whistle += 2 * Mathf.PI * (38f + 14f * Mathf.Sin(2 * Mathf.PI * 0.6f * t)) / SampleRate;
                    // Rain plus whistle is modulated at 2.2 Hz between 0.1 and 1 of full level.
                    var rain = (water[i] * 6f + Mathf.Sin(whistle) * 0.8f) * env * (0.55f + 0.45f * Mathf.Sin(2 * Mathf.PI * 2.2f * t + 0.5f));
                    // The wind fades in over the first 1.5 s, and 1.6 × 0.6 gives a net gain of
                    // 0.96.
                    var windGust = wind[i] * 1.6f * Mathf.Min(1f, t / 1.5f) * 0.6f;
                    d[i] = (float)System.Math.Tanh((rain + windGust) * 1.1f);
                }
                _gather = Make("Rift_StormGather", d);
            }
            Play(pos, _gather, 2.2f, 80f);
        }

        // 1.5s warning: clicks that come ever faster plus a rising alarm chirp
        internal static void PlayCharge(Vector3 pos, float warnSeconds)
        {
            if (_charge == null)
            {
                var n = (int)(SampleRate * 1.5f);
                var noise = Noise(n, 51);
                var high = LowPass(noise, 0.45f);
                var d = new float[n];
                // env is both the click level floor and the spacing between clicks. Because
                // nextClick starts at 0, the first click fires at sample 0.
                float env = 0.12f, t = 99f;
                float chirp = 0f;
                var rng = new System.Random(52);
                float nextClick = 0f;
                for (var i = 0; i < n; i++)
                {
                    var s = i / (float)SampleRate;
                    var ramp = s / 1.5f;
                    // Each click restarts t, shrinks env by 16% (to no less than 0.018) and
                    // schedules the next click env × 0.7 to 1.3 seconds later. The clicks
                    // therefore speed up: the first gap is about 0.1 s, and later gaps approach 18
                    // ms.
                    if (s >= nextClick) { t = 0f; env = Mathf.Max(0.018f, env * 0.84f); nextClick = s + env * (0.7f + 0.6f * (float)rng.NextDouble()); }
                    t += 1f / SampleRate;
                    var click = (noise[i] - high[i]) * 1.6f + Mathf.Sin(2 * Mathf.PI * 2400f * t) * 0.5f;
                    // Each click decays at 130 per second, about 8 ms to 1/e, and clicks grow from
                    // 35% to 100% of full level across the clip.
                    click *= Mathf.Exp(-t * 130f) * (0.35f + 0.65f * ramp);
                    // The alarm pitch climbs from 260 to 1760 Hz along ramp squared, with a tone
                    // at 1.5 × that pitch mixed in.
                    chirp += 2 * Mathf.PI * (260f + 1500f * ramp * ramp) / SampleRate;
                    var alarm = Mathf.Sin(chirp) * 0.22f * ramp * ramp + Mathf.Sin(chirp * 1.5f) * 0.1f * ramp;
                    d[i] = (float)System.Math.Tanh((click + alarm) * 1.3f);
                }
                _charge = Make("Rift_StormCharge", d);
            }
            // the shorter the warning, the higher and faster the alarm
            PlayPitched(pos, _charge, 1.04f, Mathf.Clamp(1.5f / Mathf.Max(0.4f, warnSeconds), 0.8f, 2.2f), 60f);
        }

        /// <summary>
        /// A volumeScale below 1 lowers only this call; the cached clip stays the same.
        /// </summary>
        internal static void PlayStrike(Vector3 pos, float volumeScale = 1f)
        {
            if (_strike == null)
            {
                // A 2.8 s clip: nine grain start times within the first 0.16 s make the crackle,
                // and the thump and rumble begin at 0.12 s.
                var n = (int)(SampleRate * 2.8f);
                var noise = Noise(n, 42);
                var high = LowPass(noise, 0.5f);
                var d = new float[n];
                var rumbleSrc = LowPass(noise, 0.04f);
                var rng = new System.Random(43);
                var grains = new float[9];
                for (var i = 0; i < grains.Length; i++) grains[i] = (float)rng.NextDouble() * 0.16f;
                System.Array.Sort(grains);
                var raw = new float[n];
                float sub = 0f, body = 0.0001f;
                for (var i = 0; i < n; i++)
                {
                    var t = i / (float)SampleRate;
                    var crack = 0f;
                    for (var g = 0; g < grains.Length; g++)
                    {
                        var dt = t - grains[g];
                        // Each grain is a sine burst that starts at its grain time and decays at
                        // 120 per second. Grain times under 0.16 s keep grain × 7777 below 1245,
                        // so the modulo never wraps and the pitches run from 1800 Hz to about 3045
                        // Hz.
                        if (dt >= 0) crack += Mathf.Sin(2 * Mathf.PI * (1800f + grains[g] * 7777f % 2200f) * dt) * Mathf.Exp(-dt * 120f) * 0.45f;
                    }
                    var f = Mathf.Max(0f, t - 0.12f);
                    // High-passed noise that fades in over 0.1 s and then decays at 30 per second.
                    var onset = (noise[i] - high[i]) * 2.2f * Mathf.Exp(-Mathf.Max(0f, t - 0.1f) * 30f) * (t > 0.1f ? 1f : t / 0.1f);
                    // The thump pitch falls from 122 Hz toward 52 Hz, counted from 0.12 s.
                    sub += 2 * Mathf.PI * (52f + 70f * Mathf.Exp(-f * 9f)) / SampleRate;
                    var thump = t < 0.12f ? 0f : Mathf.Sin(sub) * Mathf.Exp(-f * 1.9f) * 1.1f;
                    var rum = t < 0.12f ? 0f : rumbleSrc[i] * 5.5f * (0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 3.1f * t)) * Mathf.Exp(-f * 1.3f);
                    var s2 = (float)System.Math.Tanh((crack + onset + thump + rum) * 1.15f);
                    raw[i] = s2;
                    // body tracks the peak magnitude for the scaling below; its start value of
                    // 0.0001 keeps the divisor from being zero.
                    body = Mathf.Max(body, Mathf.Abs(s2));
                }
                // Scales the clip so that its loudest sample is exactly ±0.9.
                for (var i = 0; i < n; i++) d[i] = (raw[i] / body) * 0.9f;
                _strike = Make("Rift_StormStrike", d);
            }
            PlayPitched(pos, _strike, 2.4f, 1f, 90f, volumeScale);
        }

        /// <summary>
        /// Uniform noise in [-1, 1), the same for a given seed.
        /// </summary>
        private static float[] Noise(int n, int seed)
        {
            var rng = new System.Random(seed);
            var d = new float[n];
            for (var i = 0; i < n; i++) d[i] = (float)rng.NextDouble() * 2f - 1f;
            return d;
        }

        /// <summary>
        /// A one-pole smoother, y += (x - y) × a, starting from 0: an a near 1 passes almost
        /// everything, while a small a keeps only the low frequencies.
        /// </summary>
        private static float[] LowPass(float[] src, float a)
        {
            var d = new float[src.Length];
            float y = 0f;
            for (var i = 0; i < src.Length; i++)
            {
                y += (src[i] - y) * a;
                d[i] = y;
            }
            return d;
        }

        private static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void Play(Vector3 pos, AudioClip clip, float volume, float maxDistance)
        {
            PlayPitched(pos, clip, volume, 1f, maxDistance);
        }

        /// <summary>
        /// Uses the same volume rule as ProceduralAudio.Play. Pitch changes the playback speed, so
        /// the lifetime is the clip length divided by pitch, with pitch floored at 0.1. Example:
        /// warnSeconds 1 gives pitch 1.5, so the 1.5 s charge clip lasts 1 s. warnSeconds 0.5 gives
        /// 3, which is clamped to 2.2 and lasts about 0.68 s.
        /// </summary>
        private static void PlayPitched(Vector3 pos, AudioClip clip, float volume, float pitch, float maxDistance = 60f, float volumeScale = 1f)
        {
            var go = new GameObject("Rift_StormSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volumeScale < 1f ? Mathf.Min(1f, volume) * Mathf.Max(0f, volumeScale) : volume);
            src.pitch = pitch;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 10f;
            src.maxDistance = maxDistance;
            src.Play();
            Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }
    }
}
