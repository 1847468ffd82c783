/*
 * Plays the forest vine sounds as one-shot 3D sources for the start, surface warning and eruption
 * events. Start and surface first try an embedded WAV through their getters, which decode it once
 * and latch a failure flag, so a missing or broken resource is read and logged only once. When no
 * WAV is available, they build a mono clip at 22050 Hz from seeded noise, one-pole filters and
 * phase-accumulated oscillators, and keep it in a static field for reuse. Eruption is always built
 * this way. Every clip ends in PlayPitched, which spawns a temporary GameObject with an
 * AudioSource and schedules its destruction once playback should be over.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    // REQ-V15-023: 숲 구간(Forest) 전용 환경음 - "퍼포먼스풍"이 아니라 머리카락이 서는 인지 공포용.
    // 한 번의 사건마다 제각각 다른 타입의 사운드.
    // 제작한 WAV 리소스 우선, 없거나 로드 실패 시 합성 사운드로 폴백.
    internal static class ForestAudio
    {
        /// <summary>
        /// Every synthesized buffer uses this rate, so a duration in seconds times 22050 gives its
        /// sample count; for example, 1.5 s gives 33075 samples.
        /// </summary>
        private const int SampleRate = 22050;
        /// <summary>
        /// TAU is 2π as a float; adding TAU * f / SampleRate to a phase each sample advances f
        /// cycles per second.
        /// </summary>
        private const float TAU = 6.2831855f;

        /// <summary>
        /// The synthesized fallbacks are built on first use and reused by every later call.
        /// </summary>
        private static AudioClip _crawl, _creak, _erupt;
        /// <summary>
        /// The decoded start WAV. Once the failed flag is set, GetStartWav returns null without
        /// touching the resource again.
        /// </summary>
        private static AudioClip _startWav;
        private static bool _startWavFailed;
        /// <summary>
        /// Same pair for the surface warning WAV, used by GetSurfaceWav.
        /// </summary>
        private static AudioClip _surfaceWav;
        private static bool _surfaceWavFailed;

        /// 덩굴 출발 - 지면 아래를 긁으며 기어가는 소리와 낮은 울림
        internal static void PlayVineStart(Vector3 pos)
        {
            // The WAV and the synthesized crawl are played with the same volume 1.3, pitch 1 and
            // 70 m range.
            var wav = GetStartWav();
            if (wav != null) { PlayPitched(pos, wav, 1.3f, 1f, 70f); return; }
            if (_crawl == null)
            {
                int n = (int)(SampleRate * 1.3f);
                // bed is a smoothed copy of the same noise, so subtracting it on the next lines
                // leaves only the fast hiss for the scrape. Seed 71 makes the clip identical each
                // time it is built.
                float[] noise = Noise(n, 71), bed = LowPass(noise, 0.3f);
                float[] hiss = new float[n];
                for (int i = 0; i < n; i++) hiss[i] = noise[i] - bed[i];
                // With a = 0.02, only the slowest wobble of the noise survives; it is amplified ×9
                // below into a ground rumble.
                float[] rumble = LowPass(noise, 0.02f);
                float[] d = new float[n];
                // The phase is accumulated per sample so the tone stays continuous while its
                // frequency wobbles between 40 and 56 Hz at 1.3 Hz.
                float phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    // The envelope rises linearly over the first 0.15 s and falls over the last
                    // 0.4 s. For example, t = 0.075 gives 0.5, and t = 1.1 gives min(1, 7.3) × 0.5
                    // = 0.5.
                    float env = Mathf.Min(1f, t / 0.15f) * Mathf.Clamp01((1.3f - t) / 0.4f);
                    float scrape = hiss[i] * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(TAU * 9f * t + Mathf.Sin(t * 5f)))) * 0.9f;
                    phase += TAU * (48f + 8f * Mathf.Sin(TAU * 1.3f * t)) / SampleRate;
                    float body = rumble[i] * 9f + Mathf.Sin(phase) * 0.45f;
                    // tanh keeps the sum inside -1..1 and rounds off peaks instead of clipping
                    // them flat.
                    d[i] = (float)Math.Tanh((scrape + body * 0.7f) * env * 1.2f);
                }
                _crawl = Make("Rift_VineCrawl", d);
            }
            PlayPitched(pos, _crawl, 1.3f, 1f, 70f);
        }

        /// 덩굴 출발 효과음 WAV
        private static AudioClip GetStartWav()
        {
            // Returns the cached clip, or null at once after an earlier failure.
            if (_startWav != null || _startWavFailed) return _startWav;
            try
            {
                // 내장 리소스 우선, 실패 시 합성 사운드로 폴백
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset.forest_vine_start.wav"))
                {
                    if (s == null) { Plugin.Log.LogWarning("[Rift] 덩굴 출발 효과음 리소스 없음: Rift.asset.forest_vine_start.wav - 합성 사운드로 폴백"); }
                    else
                    {
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        // Gain 2 goes through Decode's tanh limiter, so a sample of 0.5 comes out
                        // near tanh(1) ≈ 0.76.
                        _startWav = Decode("forest_vine_start", ms.ToArray(), 2f);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 덩굴 출발 효과음 로드 실패: " + e.Message + " - 합성 사운드로 폴백"); }
            // A null stream and a thrown exception both reach here with a null clip, and either
            // one sets the latch.
            if (_startWav == null) _startWavFailed = true;
            return _startWav;
        }
        /// <summary>
        /// warnSeconds only shapes the pitch of the synthesized creak; the WAV always plays at
        /// pitch 1.
        /// </summary>
        internal static void PlayVineSurface(Vector3 pos, float warnSeconds)
        {
            // 제작한 WAV를 지면에서 재생
            var wav = GetSurfaceWav();
            if (wav != null) { PlayPitched(pos, wav, 1.1f, 1f, 70f); return; }
            if (_creak == null)
            {
                int n = (int)(SampleRate * 1.2f);
                // 저역 잡음이 천천히 부풀어 오르는 동안, 변조되는 저음과 나무 섬유의 떨림.
                float[] noise = Noise(n, 72), bed = LowPass(noise, 0.15f);
                float[] d = new float[n];
                float p1 = 0f, p2 = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate, u = t / 1.2f;
                    // The pitch rises from 110 Hz to 440 Hz along u² over the 1.2 s. On top of it
                    // sits an 18 Hz-deep vibrato whose rate climbs from 6 to 20 Hz.
                    float freq = 110f + 330f * u * u + Mathf.Sin(TAU * (6f + 14f * u) * t) * 18f;
                    p1 += TAU * freq / SampleRate;
                    p2 += TAU * freq * 1.51f / SampleRate;
                    // p1 becomes a sawtooth in -1..1 through Repeat. p2 adds a sine at 1.51 times
                    // the frequency for a rough, inharmonic edge.
                    float wood = (Mathf.Repeat(p1 / TAU, 1f) * 2f - 1f) * 0.5f + Mathf.Sin(p2) * 0.25f;
                    float grain = wood * (0.5f + 0.5f * bed[i] * 3f);
                    // A 0.12 s attack, then a level that grows from 0.55 to 1 across the clip.
                    float env = Mathf.Min(1f, t / 0.12f) * (0.55f + 0.45f * u);
                    d[i] = (float)Math.Tanh((grain * env * 1.3f) + (noise[i] - bed[i]) * 0.08f * u);
                }
                _creak = Make("Rift_VineCreak", d);
            }
            // A shorter warning plays the creak faster. For example, warnSeconds 0.6 gives 1.2 /
            // 0.6 = 2, warnSeconds 3 gives 0.4 and is clamped to 0.8, and anything below 0.4 is
            // first raised to 0.4 (giving 3) and then capped at 2.
            PlayPitched(pos, _creak, 1.1f, Mathf.Clamp(1.2f / Mathf.Max(0.4f, warnSeconds), 0.8f, 2f), 70f);
        }

        /// <summary>
        /// Eruption has no WAV path and is always synthesized. It uses the loudest volume (2) and
        /// the widest range (80 m) in this class.
        /// </summary>
        internal static void PlayVineErupt(Vector3 pos)
        {
            if (_erupt == null)
            {
                int n = (int)(SampleRate * 1.5f);
                // 강한 대륙 충돌음이 아니라 덩굴 초목 수직 돌출 소리.
                float[] noise = Noise(n, 73), bed = LowPass(noise, 0.5f), air = LowPass(noise, 0.03f);
                // Seed 74 fixes seven crack times, each between 0 and 0.22 s.
                var rng = new System.Random(74);
                float[] strikes = new float[7];
                for (int i = 0; i < strikes.Length; i++) strikes[i] = (float)rng.NextDouble() * 0.22f;
                // Sorting makes strikes[0] the earliest crack, which gets double weight below.
                Array.Sort(strikes);
                float[] d = new float[n];
                // peak starts at a tiny nonzero value, so the normalizing division never divides
                // by zero, even on a silent buffer.
                float phase = 0f, peak = 0.0001f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    float crack = 0f;
                    for (int k = 0; k < strikes.Length; k++)
                    {
                        float age = t - strikes[k];
                        // A strike adds nothing before its own time. After it, it decays with
                        // exp(-90·age), falling to about 1/e within 11 ms.
                        if (age >= 0f) crack += (noise[i] - bed[i]) * Mathf.Exp(-age * 90f) * (k == 0 ? 2.4f : 1.2f);
                    }
                    // The thrust tone sweeps down from 115 Hz toward 60 Hz, with most of the drop
                    // in the first 0.1 s.
                    phase += TAU * (60f + 55f * Mathf.Exp(-t * 14f)) / SampleRate;
                    float thrust = Mathf.Sin(phase) * Mathf.Exp(-t * 4.5f) * 1.2f
                        + (air[i] * 4f * Mathf.Exp(-t * 3f));
                    // After 0.18 s, a fading hiss is gated between full and 0.2 depending on
                    // whether sin(60t) exceeds 0.5, giving a sputtering tail.
                    float detached = t > 0.18f ? (noise[i] - bed[i]) * 0.5f * Mathf.Exp(-(t - 0.18f) * 5f) * (Mathf.Sin(t * 60f) > 0.5f ? 1f : 0.2f) : 0f;
                    float v = (float)Math.Tanh((crack + thrust + detached) * 1.15f);
                    d[i] = v; peak = Mathf.Max(peak, Mathf.Abs(v));
                }
                // Scales the buffer so its loudest sample lands at exactly 0.9.
                for (int i = 0; i < n; i++) d[i] = d[i] / peak * 0.9f;
                _erupt = Make("Rift_VineErupt", d);
            }
            PlayPitched(pos, _erupt, 2f, 1f, 80f);
        }

        // 음성 제작물 WAV(디코딩 모듈은 MistAudio와 RadioSignal의 것과 독립적으로 둔다)
        private static AudioClip GetSurfaceWav()
        {
            // Same latch as GetStartWav: one load attempt and at most one warning.
            if (_surfaceWav != null || _surfaceWavFailed) return _surfaceWav;
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset.forest_vine_surface.wav"))
                {
                    if (s == null) { Plugin.Log.LogWarning("[Rift] 덩굴 솟기 경고음 리소스 없음: Rift.asset.forest_vine_surface.wav - 합성 사운드로 폴백"); }
                    else
                    {
                        var ms = new MemoryStream(); s.CopyTo(ms);
                        _surfaceWav = Decode("forest_vine_surface", ms.ToArray(), 2f);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 덩굴 솟기 경고음 로드 실패: " + e.Message + " - 합성 사운드로 폴백"); }
            if (_surfaceWav == null) _surfaceWavFailed = true;
            return _surfaceWav;
        }
        /// <summary>
        /// Parses a RIFF/WAVE byte array into an AudioClip. It throws InvalidDataException on input
        /// it does not accept, and the getters catch this as a load failure.
        /// </summary>
        private static AudioClip Decode(string name, byte[] b, float gain = 1f)
        {
            if (b.Length < 44 || !(b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'))
                throw new InvalidDataException("RIFF 아님");       // 보호
            // These defaults apply when no fmt chunk appears before the data chunk.
            int chan = 1, rate = 16000, bits = 16, dataOfs = -1, dataLen = 0;
            // Offset 12 skips the RIFF id, the size field and the form type; chunks start after
            // that.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                // Reads fields at their standard PCM fmt positions relative to the chunk start:
                // channels at +10, sample rate at +12 and bits per sample at +22.
                if (id == "fmt ") { chan = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dataOfs = p + 8; dataLen = Mathf.Min(len, b.Length - dataOfs); break; }
                // Chunks are padded to even size, so a chunk with len 5 advances p by 8 + 5 + 1 =
                // 14.
                p += 8 + len + (len & 1);
            }
            // Only 16-bit samples with at least one channel are accepted.
            if (dataOfs < 0 || bits != 16 || chan < 1) throw new InvalidDataException("지원하지 않는 WAV(bits=" + bits + ", ch=" + chan + ")");
            // Any partial trailing frame is dropped. For example, 10001 data bytes in stereo give
            // 2500 frames, or 5000 interleaved samples.
            int frames = dataLen / (2 * chan);
            var f = new float[frames * chan];
            for (int n = 0; n < f.Length; n++)
            {
                // Divides by 32768 to map int16 into -1..1.
                float v = BitConverter.ToInt16(b, dataOfs + n * 2) / 32768f;
                // 소프트 리미터 - 이득을 키워도 tanh로 부드럽게 눌러 -1.0~1.0 안에 둔다.
                // 이득 1이면 원본이 그대로 통과되므로, 기존 경고음들의 무결성에 영향이 없다.
                f[n] = gain == 1f ? v : (float)Math.Tanh(v * gain);
            }
            // The clip keeps the file's own rate and channel count, not SampleRate.
            var clip = AudioClip.Create("Rift_" + name, frames, chan, rate, false);
            clip.SetData(f, 0);
            return clip;
        }
        /// <summary>
        /// Builds uniform noise in -1..1. The same seed always yields the same sequence, so each
        /// synthesized clip is reproducible.
        /// </summary>
        private static float[] Noise(int n, int seed)
        {
            var rng = new System.Random(seed); var r = new float[n];
            for (int i = 0; i < n; i++) r[i] = (float)rng.NextDouble() * 2f - 1f;
            return r;
        }
        /// <summary>
        /// One-pole smoother: a = 1 copies the input, and smaller a smooths more. v starts at 0, so
        /// the output ramps in from silence.
        /// </summary>
        private static float[] LowPass(float[] src, float a)
        {
            var o = new float[src.Length]; float v = 0f;
            for (int i = 0; i < src.Length; i++) { v += (src[i] - v) * a; o[i] = v; }
            return o;
        }
        /// <summary>
        /// Wraps a synthesized buffer as a mono clip at SampleRate.
        /// </summary>
        private static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false); clip.SetData(data, 0); return clip;
        }
        private static void PlayPitched(Vector3 pos, AudioClip clip, float volume, float pitch, float maxDistance)
        {
            var go = new GameObject("Rift_VineSfx"); go.transform.position = pos;
            var src = go.AddComponent<AudioSource>(); src.clip = clip; src.volume = RiftVolume.Scale(volume); src.pitch = pitch;
            src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = 10f; src.maxDistance = maxDistance;
            // Lifetime is playback time divided by pitch, plus 0.2 s. For example, a 1.2 s clip at
            // pitch 2 is destroyed after 0.8 s; the 0.1 floor keeps a zero pitch from dividing by
            // zero.
            src.Play(); UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
        }
    }
}
