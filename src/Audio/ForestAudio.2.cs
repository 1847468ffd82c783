/*
 * Plays positional vine sound effects, preferring WAV resources embedded in the assembly and
 * otherwise synthesizing a clip in code at 22050 Hz. The vine start and vine surface calls each
 * try a resource clip first, and that clip is loaded lazily. The eruption is always synthesized.
 * Every clip, loaded or synthesized, is built once and kept in a static field. A failed resource
 * load is remembered, so the lookup and its warning happen only once. Playback goes through
 * PlayPitched, which creates a temporary GameObject with a 3D AudioSource and schedules its
 * destruction for when the clip should have finished.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    internal static class ForestAudio
    {
        /// <summary>
        /// Sample rate of every synthesized clip, so sample counts are seconds times this value;
        /// for example, the 1.5 s eruption gets (int)(1.5 * 22050) = 33075 samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// Synthesized fallback clips and the decoded start WAV. Each is created on first use and
        /// reused afterwards, and null means it has not been built yet.
        /// </summary>
        private static AudioClip _crawl, _creak, _erupt, _startWav;
        /// <summary>
        /// Set once the start WAV is found missing or fails to decode, so later calls skip the
        /// resource lookup and go straight to synthesis.
        /// </summary>
        private static bool _startWavFailed;
        /// <summary>
        /// Same caching pair as the start WAV, used for the surface warning resource.
        /// </summary>
        private static AudioClip _surfaceWav;
        private static bool _surfaceWavFailed;

        internal static void PlayVineStart(Vector3 pos)
        {
            // A decoded resource clip wins; the synthesized clip below is only built when this
            // returns null.
            AudioClip clip = GetStartWav();
            if (clip != null)
            {
                PlayPitched(pos, clip, 1.3f, 1f, 70f);
                return;
            }
            if (_crawl == null)
            {
                int n = (int)(1.3f * SampleRate);
                // The fixed seed makes the noise, and so the fallback clip, identical on every
                // run.
                float[] noise = Noise(n, 71);
                // Subtracting this smoothed copy from the raw noise leaves only its fast-changing
                // part, which is used as crackle.
                float[] body = LowPass(noise, 0.30f);
                float[] crackle = new float[n];
                for (int i = 0; i < n; i++) crackle[i] = noise[i] - body[i];
                // Very slow smoothing (a = 0.02) gives a low wind rumble. Its amplitude is small,
                // which is why it is scaled by 9 below.
                float[] wind = LowPass(noise, 0.02f);
                float[] d = new float[n];
                float drone = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // Linear fade-in over the first 0.15 s, times a fade-out over the last 0.4 s.
                    // At t = 1.0 the tail factor is (1.3 - 1.0) / 0.4 = 0.75, and it reaches 0 at
                    // the clip end.
                    float env = Mathf.Min(1f, t / 0.15f) * Mathf.Clamp01((1.3f - t) / 0.4f);
                    // The crackle is gated by |sin(18πt + ...)|, which peaks 18 times a second.
                    // The slow sin(5t) term shifts those peaks so the bursts are not perfectly
                    // regular.
                    float granular = crackle[i] * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(18f * Mathf.PI * t + Mathf.Sin(t * 5f)))) * 0.9f;
                    // Phase is accumulated sample by sample instead of computed as f * t, so the
                    // 48 ± 8 Hz drone can wobble at 1.3 Hz without jumps in the waveform.
                    drone += 2f * Mathf.PI * (48f + 8f * Mathf.Sin(2.6f * Mathf.PI * t)) / SampleRate;
                    float windBed = wind[i] * 9f + Mathf.Sin(drone) * 0.45f;
                    // tanh soft-clips the mix into (-1, 1) so the sum of layers cannot overshoot.
                    d[i] = (float)Math.Tanh((granular + windBed * 0.7f) * env * 1.2f);
                }
                _crawl = Make("Rift_VineCrawl", d);
            }
            PlayPitched(pos, _crawl, 1.3f, 1f, 70f);
        }

        /// <summary>
        /// 경고 시작 직후 끝나는 것이 아니라 폭발 직전까지 지속되는 낮은 긴장 사운드.
        /// </summary>
        internal static void PlayVineSurface(Vector3 pos, float warnSeconds)
        {
            // The resource clip plays at pitch 1, so warnSeconds only affects the synthesized
            // fallback.
            AudioClip clip = GetSurfaceWav();
            if (clip != null)
            {
                PlayPitched(pos, clip, 1.1f, 1f, 70f);
                return;
            }
            if (_creak == null)
            {
                int n = (int)(1.2f * SampleRate);
                float[] noise = Noise(n, 72);
                float[] grit = LowPass(noise, 0.15f);
                float[] d = new float[n];
                float phase = 0f, beat = 0f;
                for (int i = 0; i < n; i++)
                {
                    // p runs from 0 to 1 across the 1.2 s clip and drives both the rising pitch
                    // and the rising loudness.
                    float t = i / (float)SampleRate, p = t / 1.2f;
                    // The base frequency climbs quadratically from 110 Hz toward 440 Hz; at p =
                    // 0.5 it is 110 + 330 * 0.25 = 192.5 Hz. An 18 Hz-deep vibrato on top speeds
                    // up from 6 to 20 Hz.
                    float f = 110f + 330f * p * p + 18f * Mathf.Sin(2f * Mathf.PI * (6f + 14f * p) * t);
                    phase += 2f * Mathf.PI * f / SampleRate;
                    // A second oscillator at 1.51 times the base frequency is mixed in as a sine
                    // next to the sawtooth.
                    beat += 2f * Mathf.PI * f * 1.51f / SampleRate;
                    // Wraps the accumulated phase to a 0..1 fraction, which the next line maps to
                    // a sawtooth in -1..1.
                    float ph = phase / (2f * Mathf.PI); ph -= Mathf.Floor(ph);
                    float saw = ph * 2f - 1f;
                    float body = saw * 0.5f + Mathf.Sin(beat) * 0.25f;
                    // A 0.12 s fade-in, after which the level grows from 0.55 to 1.0 as p
                    // approaches 1.
                    float env = Mathf.Min(1f, t / 0.12f) * (0.55f + 0.45f * p);
                    // The smoothed grit modulates the tone's amplitude. The high-frequency
                    // residue, noise minus grit, is added more strongly as p grows.
                    d[i] = (float)Math.Tanh((body * (0.5f + 0.5f * grit[i] * 3f) * env * 1.3f) + (noise[i] - grit[i]) * 0.08f * p);
                }
                _creak = Make("Rift_VineCreak", d);
            }
            // 경고 시간이 짧아질수록 약간 높은 박자감으로 점점 급해진다.
            PlayPitched(pos, _creak, 1.1f, Mathf.Clamp(1.2f / Mathf.Max(0.4f, warnSeconds), 0.8f, 2f), 70f);
        }
        /// <summary>
        /// Has no resource path: the eruption is always the synthesized clip, built once and cached
        /// in _erupt.
        /// </summary>
        internal static void PlayVineErupt(Vector3 pos)
        {
            if (_erupt == null)
            {
                int n = (int)(1.5f * SampleRate);
                float[] noise = Noise(n, 73);
                float[] smooth = LowPass(noise, 0.5f);
                float[] rumble = LowPass(noise, 0.03f);
                // A separate seeded generator picks seven crack onset times in 0..0.22 s. Sorting
                // makes cracks[0] the earliest, and that crack is weighted 2.4 instead of 1.2
                // below.
                System.Random r = new System.Random(74);
                float[] cracks = new float[7];
                for (int i = 0; i < cracks.Length; i++) cracks[i] = (float)r.NextDouble() * 0.22f;
                Array.Sort(cracks);
                float[] d = new float[n];
                // peak starts slightly above zero so the normalization below can never divide by
                // zero.
                float phase = 0f, peak = 0.0001f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    float snap = 0f;
                    for (int k = 0; k < cracks.Length; k++)
                    {
                        float lt = t - cracks[k];
                        // From its onset, each crack adds high-passed noise with a fast decay
                        // (time constant 1/90 s, about 11 ms).
                        if (lt >= 0f) snap += (noise[i] - smooth[i]) * Mathf.Exp(-lt * 90f) * (k == 0 ? 2.4f : 1.2f);
                    }
                    // The body pitch starts at 115 Hz at t = 0 and falls toward 60 Hz as exp(-14t)
                    // dies away.
                    phase += 2f * Mathf.PI * (60f + 55f * Mathf.Exp(-t * 14f)) / SampleRate;
                    float body = Mathf.Sin(phase) * Mathf.Exp(-t * 4.5f) * 1.2f + rumble[i] * 4f * Mathf.Exp(-t * 3f);
                    // After 0.18 s a debris layer comes in and decays. It is chopped by whether
                    // sin(60t) exceeds 0.5: full level inside a burst, 0.2 otherwise.
                    float debris = t > 0.18f ? (noise[i] - smooth[i]) * 0.5f * Mathf.Exp(-(t - 0.18f) * 5f) * (Mathf.Sin(t * 60f) > 0.5f ? 1f : 0.2f) : 0f;
                    float v = (float)Math.Tanh((snap + body + debris) * 1.15f);
                    d[i] = v;
                    peak = Mathf.Max(peak, Mathf.Abs(v));
                }
                // Rescales the clip so its loudest sample sits at 0.9.
                for (int i = 0; i < n; i++) d[i] = d[i] / peak * 0.9f;
                _erupt = Make("Rift_VineErupt", d);
            }
            // Louder (volume 2) and audible farther (80 units) than the other vine sounds.
            PlayPitched(pos, _erupt, 2f, 1f, 80f);
        }

        /// <summary>
        /// Returns the cached clip, or null without retrying once an earlier attempt has failed. It
        /// loads the embedded resource into memory and decodes it with gain 2. On a missing
        /// resource or any exception it logs a warning and leaves the caller to synthesize.
        /// </summary>
        private static AudioClip GetSurfaceWav()
        {
            if (_surfaceWav != null || _surfaceWavFailed) return _surfaceWav;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset.forest_vine_surface.wav"))
                {
                    if (s == null) { Plugin.Log.LogWarning("[Rift] 덩굴 솟기 경고음 리소스 없음: Rift.asset.forest_vine_surface.wav - 합성 사운드로 폴백"); }
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        _surfaceWav = Decode("forest_vine_surface", ms.ToArray(), 2f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 덩굴 솟기 경고음 로드 실패: " + e.Message + " - 합성 사운드로 폴백");
            }
            // Marking failure after the try covers both the missing-resource path and the
            // exception path.
            if (_surfaceWav == null) _surfaceWavFailed = true;
            return _surfaceWav;
        }

        /// <summary>
        /// Same load-once, remember-failure logic as GetSurfaceWav, applied to the start resource.
        /// </summary>
        private static AudioClip GetStartWav()
        {
            if (_startWav != null || _startWavFailed) return _startWav;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset.forest_vine_start.wav"))
                {
                    if (s == null) { Plugin.Log.LogWarning("[Rift] 덩굴 출발 효과음 리소스 없음: Rift.asset.forest_vine_start.wav - 합성 사운드로 폴백"); }
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        _startWav = Decode("forest_vine_start", ms.ToArray(), 2f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 덩굴 출발 효과음 로드 실패: " + e.Message + " - 합성 사운드로 폴백");
            }
            if (_startWav == null) _startWavFailed = true;
            return _startWav;
        }
        /// <summary>
        /// Walks RIFF chunks starting at offset 12, just past the RIFF header and form type, so
        /// extra chunks before the data chunk are skipped. Only 16-bit PCM is accepted, and
        /// malformed input throws, which the loaders catch.
        /// </summary>
        private static AudioClip Decode(string name, byte[] b, float gain = 1f)
        {
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new InvalidDataException("RIFF 아님");
            // These defaults apply only if no fmt chunk comes before the data chunk.
            int channels = 1, rate = 16000, bits = 16, dataPos = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4); int len = BitConverter.ToInt32(b, p + 4);
                // Offsets are counted from the chunk start: channel count at +10, sample rate at
                // +12 and bits per sample at +22. These are bytes 2, 4 and 14 of the fmt body.
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dataPos = p + 8; dataLen = Mathf.Min(len, b.Length - dataPos); break; }
                // Chunks are padded to an even length, so an odd len adds one byte; a 9-byte chunk
                // advances p by 8 + 9 + 1 = 18.
                p += 8 + len + (len & 1);
            }
            if (dataPos < 0 || bits != 16 || channels < 1) throw new InvalidDataException($"지원하지 않는 WAV(bits={bits}, ch={channels})");
            // n counts frames. For example, 1000 data bytes in stereo give 1000 / 4 = 250 frames,
            // which hold 500 interleaved samples.
            int n = dataLen / (2 * channels); float[] d = new float[n * channels];
            for (int i = 0; i < d.Length; i++)
            {
                float v = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
                // Gain 1 keeps samples unchanged. Any other gain drives tanh: with gain 2, a
                // sample of 0.5 becomes tanh(1.0) ≈ 0.76, so loud parts saturate below 1.
                d[i] = gain == 1f ? v : (float)Math.Tanh(v * gain);
            }
            // Unlike Make, the clip keeps the file's own channel count and sample rate.
            AudioClip c = AudioClip.Create("Rift_" + name, n, channels, rate, false);
            c.SetData(d, 0);
            return c;
        }

        private static float[] Noise(int n, int seed)
        {
            System.Random r = new System.Random(seed);
            float[] d = new float[n];
            // Uniform values in [-1, 1), the same sequence for the same seed.
            for (int i = 0; i < n; i++) d[i] = (float)r.NextDouble() * 2f - 1f;
            return d;
        }
        /// <summary>
        /// One-pole smoother that starts from 0. Each output moves a fraction a of the way toward
        /// the input, so a small a like 0.02 keeps only slow changes and an a near 1 follows the
        /// input closely.
        /// </summary>
        private static float[] LowPass(float[] src, float a)
        {
            float[] d = new float[src.Length]; float s = 0f;
            for (int i = 0; i < src.Length; i++) { s += (src[i] - s) * a; d[i] = s; }
            return d;
        }
        /// <summary>
        /// Always a mono clip at SampleRate.
        /// </summary>
        private static AudioClip Make(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
        /// <summary>
        /// Each call creates its own positioned GameObject, so overlapping calls play side by side
        /// instead of cutting each other off.
        /// </summary>
        private static void PlayPitched(Vector3 pos, AudioClip clip, float volume, float pitch, float maxDistance)
        {
            GameObject go = new GameObject("Rift_VineSfx");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volume);
            src.pitch = pitch;
            // Fully 3D sound with logarithmic rolloff from 10 units out to maxDistance.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 10f;
            src.maxDistance = maxDistance;
            src.Play();
            // A higher pitch ends playback sooner, so the lifetime is the clip length divided by
            // the pitch (floored at 0.1), plus 0.2 s. For example, a 1.2 s clip at pitch 2 is
            // destroyed after 0.8 s.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }
    }
}
