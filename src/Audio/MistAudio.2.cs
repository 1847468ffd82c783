/*
 * Plays positional mist-themed sound effects. Each one first tries an embedded WAV resource named
 * Rift.asset.<name>.wav and synthesizes a fallback clip when that resource is missing or fails to
 * decode. Resource lookups go through GetWav, which caches decoded clips in WavCache and records
 * failed names in WavFailed, so each name is tried only once. Synthesized fallbacks are built on
 * first use from seeded System.Random noise and oscillators, then stored in static fields and
 * reused. PlaySporeBind and PlaySummon have no synthesized sound of their own and fall back to
 * PlaySporeDisperse and PlaySporeSpawn. Every clip plays through Play on a temporary 3D
 * AudioSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    internal static class MistAudio
    {
        private const int SampleRate = 22050;
        /// <summary>
        /// Cached synthesized fallbacks, one per effect; each stays null until that effect first
        /// needs synthesis.
        /// </summary>
        private static AudioClip _lightOn, _fogRise, _fogPeak, _sporeSpawn, _sporeDisperse, _mirageFound, _mirageFake, _broodTick, _broodBreak, _broodHatch;

        internal static void PlayLightOn(Vector3 pos)
        {
            // The volume and distance passed here match the fallback's Play call below, so both
            // paths play at the same level and reach.
            if (PlayWav("mist_light", pos, 1f, 40f)) return;
            if (_lightOn == null)
            {
                int n = (int)(1.4f * SampleRate);
                float[] d = new float[n];
                // Bell partial frequencies in Hz.
                float[] bell = { 659f, 880f, 1318f };
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    float v = 0f;
                    for (int k = 0; k < bell.Length; k++)
                    {
                        // The partials enter 0.12 s apart (at 0, 0.12 and 0.24 s), and each decays
                        // as exp(-3.2 * lt). The top partial is weighted 0.45, the other two 0.6.
                        float lt = t - k * 0.12f;
                        if (lt < 0f) continue;
                        v += Mathf.Sin(2f * Mathf.PI * bell[k] * lt) * Mathf.Exp(-lt * 3.2f) * (k == 2 ? 0.45f : 0.6f);
                    }
                    // A 4 ms fade-in (about 88 samples) avoids a click at the start; the sum is
                    // then halved.
                    d[i] = v * Mathf.Min(1f, i / (0.004f * SampleRate)) * 0.5f;
                }
                _lightOn = Make("Rift_MistLightOn", d);
            }
            Play(pos, _lightOn, 1f, 40f);
        }

        internal static void PlayFogRise(Vector3 pos)
        {
            if (PlayWav("mist_veil", pos, 1f, 60f)) return;
            if (_fogRise == null)
            {
                int n = (int)(3.5f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(61);
                float lp = 0f, phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate, p = i / (float)n;
                    // Accumulating the phase lets the drone glide smoothly from 48 to 72 Hz over
                    // the clip.
                    phase += 2f * Mathf.PI * Mathf.Lerp(48f, 72f, p) / SampleRate;
                    // Random noise smoothed with factor 0.05 gives a dark hiss. All draws come
                    // from one seeded generator, so their order fixes the resulting sound.
                    lp += ((float)r.NextDouble() * 2f - 1f - lp) * 0.05f;
                    // The sound swells as p squared and fades out over the final 0.4 s; at p = 0.5
                    // the swell factor is 0.25.
                    float env = p * p * Mathf.Min(1f, (n - i) / (0.4f * SampleRate));
                    // The noise amplitude breathes at 0.8 Hz, since sin(1.6πt) completes 0.8
                    // cycles per second.
                    d[i] = (Mathf.Sin(phase) * 0.5f + lp * 2.2f * (0.6f + 0.4f * Mathf.Sin(1.6f * Mathf.PI * t))) * env * 0.7f;
                }
                _fogRise = Make("Rift_MistFogRise", d);
            }
            Play(pos, _fogRise, 1f, 60f);
        }

        internal static void PlayFogPeak(Vector3 pos)
        {
            if (PlayWav("mist_burst", pos, 1.2f, 70f)) return;
            if (_fogPeak == null)
            {
                int n = (int)(1.6f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(62);
                float phase = 0f, lastN = 0f, lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // The body sweeps down from 120 to 38 Hz during the first 0.2 s, when t * 5
                    // reaches 1, and then holds.
                    phase += 2f * Mathf.PI * Mathf.Lerp(120f, 38f, Mathf.Min(1f, t * 5f)) / SampleRate;
                    float body = Mathf.Sin(phase) * Mathf.Exp(-t * 4f);
                    float nz = (float)r.NextDouble() * 2f - 1f;
                    // Here lp is a leaky difference of successive noise values. That keeps the
                    // high frequencies instead of smoothing them away.
                    lp = 0.8f * (lp + nz - lastN); lastN = nz;
                    // The (1 - exp(-30t)) factor brings the mist layer in over a few tens of
                    // milliseconds, while exp(-2.2t) fades it out.
                    float mist = lp * 0.5f * Mathf.Exp(-t * 2.2f) * (1f - Mathf.Exp(-t * 30f));
                    // tanh soft-clips the mix, and a 3 ms fade-in avoids a click at the start.
                    d[i] = (float)Math.Tanh((body * 1.4f + mist) * 1.1f) * Mathf.Min(1f, i / (0.003f * SampleRate)) * 0.9f;
                }
                _fogPeak = Make("Rift_MistFogPeak", d);
            }
            Play(pos, _fogPeak, 1.2f, 70f);
        }

        internal static void PlaySporeSpawn(Vector3 pos)
        {
            if (PlayWav("mist_spore", pos, 1f, 40f)) return;
            if (_sporeSpawn == null)
            {
                int n = (int)(1.2f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(63);
                float lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    lp += ((float)r.NextDouble() * 2f - 1f - lp) * 0.06f;
                    // The pop test draws from the same generator as the noise, so changing the
                    // number of draws changes the whole clip.
                    float pop = (r.NextDouble() < 0.0012 ? 0.8f : 0f);
                    // A 0.1 s fade-in, then an exp(-1.6t) decay.
                    float env = Mathf.Min(1f, i / (0.1f * SampleRate)) * Mathf.Exp(-t * 1.6f);
                    // The noise bed carries a 4.5 Hz tremolo from sin(9πt).
                    d[i] = (lp * 3.6f * (0.6f + 0.4f * Mathf.Sin(9f * Mathf.PI * t)) + pop * Mathf.Sin(t * 700f) * Mathf.Exp(-(i % 700) / 110f)) * env * 0.5f;
                }
                _sporeSpawn = Make("Rift_MistSporeSpawn", d);
            }
            Play(pos, _sporeSpawn, 1f, 40f);
        }

        /// <summary>
        /// Falls back to the dissolve sound, which first tries the mist_dissolve resource before
        /// synthesizing.
        /// </summary>
        internal static void PlaySporeBind(Vector3 pos)
        {
            if (PlayWav("mist_bind", pos, 1f, 40f)) return;
            PlaySporeDisperse(pos);
        }

        /// <summary>
        /// Falls back to the spore spawn sound, including its mist_spore resource. That sound plays
        /// with a 40-unit reach instead of 50.
        /// </summary>
        internal static void PlaySummon(Vector3 pos)
        {
            if (PlayWav("mist_summon", pos, 1f, 50f)) return;
            PlaySporeSpawn(pos);
        }
        internal static void PlaySporeDisperse(Vector3 pos)
        {
            if (PlayWav("mist_dissolve", pos, 1f, 40f)) return;
            if (_sporeDisperse == null)
            {
                int n = (int)(0.9f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(64);
                float lp = 0f, lastN = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate, p = i / (float)n;
                    float nz = (float)r.NextDouble() * 2f - 1f;
                    // A leaky difference with factor 0.7 gives high-passed noise, which then
                    // decays as exp(-4t).
                    lp = 0.7f * (lp + nz - lastN); lastN = nz;
                    float noise = lp * 0.6f * Mathf.Exp(-t * 4f);
                    // The tone's frequency parameter is lerped from 900 to 1800 across the clip,
                    // and the tone decays faster than the noise.
                    float tone = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(900f, 1800f, p) * t) * Mathf.Exp(-t * 6f) * 0.4f;
                    d[i] = (noise + tone) * Mathf.Min(1f, i / (0.005f * SampleRate)) * 0.8f;
                }
                _sporeDisperse = Make("Rift_MistSporeDisperse", d);
            }
            Play(pos, _sporeDisperse, 1f, 40f);
        }

        internal static void PlayMirageFound(Vector3 pos)
        {
            if (PlayWav("mist_mirage_found", pos, 1f, 60f)) return;
            if (_mirageFound == null)
            {
                int n = (int)(1.3f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(65);
                float lp = 0f, phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate, p = i / (float)n;
                    lp += ((float)r.NextDouble() * 2f - 1f - lp) * 0.12f;
                    // The glide follows p squared, so the rise from 260 to 1100 Hz is slow at
                    // first and fast near the end. At p = 0.5 the rate is 260 + 840 * 0.25 = 470
                    // Hz.
                    phase += 2f * Mathf.PI * Mathf.Lerp(260f, 1100f, p * p) / SampleRate;
                    float env = Mathf.Min(1f, i / (0.02f * SampleRate)) * Mathf.Exp(-t * 2.4f);
                    // The noise carries a 7 Hz tremolo from sin(14πt), laid under the rising tone.
                    d[i] = (lp * 2.4f * (0.5f + 0.5f * Mathf.Sin(14f * Mathf.PI * t)) + Mathf.Sin(phase) * 0.45f) * env * 0.6f;
                }
                _mirageFound = Make("Rift_MistMirageFound", d);
            }
            Play(pos, _mirageFound, 1f, 60f);
        }

        internal static void PlayMirageFake(Vector3 pos)
        {
            if (PlayWav("mist_mirage_fake", pos, 0.9f, 40f)) return;
            if (_mirageFake == null)
            {
                int n = (int)(0.7f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(66);
                float lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // Smoothing factor 0.2 keeps more high content than the other noise beds. The
                    // 10 ms fade-in and fast exp(-5t) decay keep the sound short.
                    lp += ((float)r.NextDouble() * 2f - 1f - lp) * 0.2f;
                    d[i] = lp * 2.2f * Mathf.Min(1f, i / (0.01f * SampleRate)) * Mathf.Exp(-t * 5f) * 0.6f;
                }
                _mirageFake = Make("Rift_MistMirageFake", d);
            }
            Play(pos, _mirageFake, 0.9f, 40f);
        }

        internal static void PlayBroodTick(Vector3 pos)
        {
            if (PlayWav("mist_brood_tick", pos, 0.8f, 35f)) return;
            if (_broodTick == null)
            {
                // 0.18 s gives 3969 samples. No randomness is used, so the tick is a plain
                // decaying tone.
                int n = (int)(0.18f * SampleRate);
                float[] d = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // The frequency parameter falls from 130 to 70 over the first 0.125 s, and
                    // exp(-22t) makes the sound a short thump.
                    d[i] = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(130f, 70f, Mathf.Min(1f, t * 8f)) * t) * Mathf.Exp(-t * 22f) * Mathf.Min(1f, i / (0.002f * SampleRate)) * 0.9f;
                }
                _broodTick = Make("Rift_MistBroodTick", d);
            }
            Play(pos, _broodTick, 0.8f, 35f);
        }

        internal static void PlayBroodBreak(Vector3 pos)
        {
            // Passes gain 3 to the decoder for this resource, which then soft-limits magnitudes
            // above 0.7.
            if (PlayWav("mist_brood_break", pos, 1f, 50f, 3f)) return;
            if (_broodBreak == null)
            {
                int n = (int)(0.5f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(67);
                float lp = 0f, lastN = 0f, phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    float nz = (float)r.NextDouble() * 2f - 1f;
                    // High-passed crack noise (factor 0.85) over a body that glides from 110 to 50
                    // Hz in 1/6 s. The 1 ms fade-in keeps the attack sharp without a click.
                    lp = 0.85f * (lp + nz - lastN); lastN = nz;
                    phase += 2f * Mathf.PI * Mathf.Lerp(110f, 50f, Mathf.Min(1f, t * 6f)) / SampleRate;
                    d[i] = (lp * 0.8f * Mathf.Exp(-t * 14f) + Mathf.Sin(phase) * 0.7f * Mathf.Exp(-t * 9f)) * Mathf.Min(1f, i / (0.001f * SampleRate)) * 0.8f;
                }
                _broodBreak = Make("Rift_MistBroodBreak", d);
            }
            Play(pos, _broodBreak, 1f, 50f);
        }

        internal static void PlayBroodHatch(Vector3 pos)
        {
            // Passes gain 2 to the decoder for this resource.
            if (PlayWav("mist_brood_hatch", pos, 1.1f, 60f, 2f)) return;
            if (_broodHatch == null)
            {
                int n = (int)(1.2f * SampleRate);
                float[] d = new float[n];
                System.Random r = new System.Random(68);
                float lp = 0f, phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    lp += ((float)r.NextDouble() * 2f - 1f - lp) * 0.08f;
                    // The body glides from 150 to 40 Hz over the first 1/3 s beneath the decaying
                    // noise.
                    phase += 2f * Mathf.PI * Mathf.Lerp(150f, 40f, Mathf.Min(1f, t * 3f)) / SampleRate;
                    float env = Mathf.Min(1f, i / (0.004f * SampleRate));
                    d[i] = (lp * 3.4f * Mathf.Exp(-t * 3.5f) + Mathf.Sin(phase) * 0.8f * Mathf.Exp(-t * 4f)) * env * 0.7f;
                }
                _broodHatch = Make("Rift_MistBroodHatch", d);
            }
            Play(pos, _broodHatch, 1.1f, 60f);
        }

        /// <summary>
        /// Decoded resource clips keyed by name only, so the gain from the first successful load is
        /// the one kept.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> WavCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose resource was missing or failed to decode. These are never retried, so their
        /// synthesized fallback is used from then on.
        /// </summary>
        private static readonly HashSet<string> WavFailed = new HashSet<string>();
        /// <summary>
        /// Returns true when a resource clip was played, which tells the caller to skip its
        /// synthesized fallback.
        /// </summary>
        private static bool PlayWav(string name, Vector3 pos, float volume, float maxDistance, float gain = 1f)
        {
            AudioClip c = GetWav(name, gain);
            if (c == null) return false;
            Play(pos, c, volume, maxDistance);
            return true;
        }
        private static AudioClip GetWav(string name, float gain)
        {
            if (WavCache.TryGetValue(name, out AudioClip hit)) return hit;
            if (WavFailed.Contains(name)) return null;
            AudioClip clip = null;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset." + name + ".wav"))
                {
                    if (s == null) Plugin.Log.LogWarning("[Rift] 안개 효과음 리소스 없음: " + name + " - 합성 사운드로 폴백");
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        clip = Decode(name, ms.ToArray(), gain);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 안개 효과음 로드 실패(" + name + "): " + e.Message + " - 합성 사운드로 폴백");
            }
            // A null clip here covers both the missing-resource path and an exception from the
            // stream copy or from Decode.
            if (clip == null) { WavFailed.Add(name); return null; }
            WavCache[name] = clip;
            return clip;
        }
        /// <summary>
        /// Uses the same chunk walk as ForestAudio's decoder, but applies gain as a linear factor.
        /// Only when gain is above 1 does it compress magnitudes above 0.7 so they stay below 0.95.
        /// </summary>
        private static AudioClip Decode(string name, byte[] b, float gain)
        {
            // 표준 RIFF PCM16 디코더(고정 44바이트 헤더 가정 금지: 실제 WAV는 LIST 등 청크가 끼어들어 어긋난다).
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new InvalidDataException("RIFF 아님");
            int channels = 1, rate = 16000, bits = 16, dataPos = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                // Offsets are counted from the chunk start: channel count at +10, sample rate at
                // +12 and bits per sample at +22.
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dataPos = p + 8; dataLen = Mathf.Min(len, b.Length - dataPos); break; }
                // Odd-length chunks carry one pad byte, which (len & 1) skips.
                p += 8 + len + (len & 1);
            }
            if (dataPos < 0 || bits != 16 || channels < 1) throw new InvalidDataException($"지원하지 않는 WAV(bits={bits}, ch={channels})");
            // Frames per channel; the data array holds n * channels interleaved samples.
            int n = dataLen / (2 * channels);
            float[] d = new float[n * channels];
            for (int i = 0; i < d.Length; i++)
            {
                float v = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f * gain;
                float a = Mathf.Abs(v);
                // A soft knee for boosted samples. With gain 3, a sample of 0.5 becomes 1.5, and
                // 0.7 + 0.25 * tanh((1.5 - 0.7) / 0.25) = 0.7 + 0.25 * tanh(3.2) ≈ 0.95.
                if (gain > 1f && a > 0.7f) v = Mathf.Sign(v) * (0.7f + 0.25f * (float)Math.Tanh((a - 0.7f) / 0.25f));
                d[i] = v;
            }
            AudioClip c = AudioClip.Create("Rift_" + name, n, channels, rate, false);
            c.SetData(d, 0);
            return c;
        }
        private static AudioClip Make(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
        /// <summary>
        /// Works like ForestAudio's PlayPitched but has no pitch control and a minimum distance of
        /// 8. Each call gets its own GameObject, so overlapping sounds do not cut each other off.
        /// </summary>
        private static void Play(Vector3 pos, AudioClip clip, float volume, float maxDistance)
        {
            GameObject go = new GameObject("Rift_MistSfx");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = maxDistance;
            src.Play();
            // The pitch stays at its default of 1, so the object lives for the clip length plus a
            // 0.2 s margin.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
