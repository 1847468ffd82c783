/*
 * Plays the mist-section event sounds as one-shot 3D sources. Each public method first asks
 * PlayWav for an embedded WAV named after the event; GetWav decodes it once and caches either the
 * clip or the failure under that name. Without a WAV, most methods synthesize a clip from seeded
 * noise and oscillators on first call, keep it in a static field and play it. Spore bind and
 * summon instead reuse the disperse and spawn sounds. The three collapse methods have no fallback
 * and stay silent. Play spawns a temporary GameObject with a fully 3D AudioSource and destroys it
 * shortly after the clip ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    // 안개(Mist) 구간 전용 사운드 - 한 번의 사건마다 제각각 다른 타입.
    // REQ-MIST-001..005. 포효 계열(덩굴 eruption) 소리 금지: 가라앉고, 떨리고, 종이 한 장 찢어지는 톤.
    // 메커닉 가시성 큐이므로 몬스터 환청(setDip)과 겹쳐도 이쪽이 '안개 사건'임을 놓치면 안 된다 → 톤을 떨어뜨려 구분.
    internal static class MistAudio
    {
        /// <summary>
        /// Synthesized clips use this rate; decoded WAVs keep their own.
        /// </summary>
        private const int SampleRate = 22050;
        private const float TAU = 6.2831855f;
        // 제작한 WAV 에셋 우선, 미등록/로드 실패 시 합성음으로 폴백
        private static readonly Dictionary<string, AudioClip> WavCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// A name in WavFailed is never loaded again. Both collections are keyed by name alone, so
        /// the gain used on a name's first load is baked into the cached clip.
        /// </summary>
        private static readonly HashSet<string> WavFailed = new HashSet<string>();

        /// <summary>
        /// The synthesized fallbacks are built lazily and reused by later calls.
        /// </summary>
        private static AudioClip _lightOn, _fogRise, _fogPeak;
        private static AudioClip _sporeSpawn, _sporeDisperse;
        private static AudioClip _mirageFound, _mirageFake;
        private static AudioClip _broodTick, _broodBreak, _broodHatch, _broodSpawn;
        /// <summary>
        /// Other sounds use Play's default minimum distance of 8.
        /// </summary>
        private const float CollapseMinDistance = 30f;  // 3D 감쇠 시작 거리. 충격파는 멀리서도 들려야 한다.
        /// 등불 활성화 - 작고 투명한 방울들(고음역, 늘어지지 않음. 대지 타격음 금지)
        internal static void PlayLightOn(Vector3 pos)
        {
            // The WAV and the synthesized clip use the same volume and range.
            if (PlayWav("mist_light", pos, 1f, 40f)) return;
            if (_lightOn == null)
            {
                int n = (int)(SampleRate * 1.4f);
                var d = new float[n];
                // 유리 방울 - 순수 사인, 공진음이 짧게 늘어지며 소리가 찰랑.
                float[] notes = { 659f, 880f, 1318f };
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate, v = 0f;
                    for (int k = 0; k < notes.Length; k++)
                    {
                        float dt = t - k * 0.12f; if (dt < 0f) continue;
                        v += Mathf.Sin(TAU * notes[k] * dt) * Mathf.Exp(-dt * 3.2f) * (k == 2 ? 0.45f : 0.6f);
                    }
                    // The first 4 ms (about 88 samples) ramp in linearly so the clip does not
                    // start with a click.
                    d[i] = v * Mathf.Min(1f, i / (SampleRate * 0.004f)) * 0.5f;
                }
                _lightOn = Make("Rift_MistLightOn", d);
            }
            Play(pos, _lightOn, 1f, 40f);
        }

        /// 안개 일어남 - 보이지 않던 피부가 숨을 내쉬는 소리. 차오른 뒤 끝에서 흩어짐
        internal static void PlayFogRise(Vector3 pos)
        {
            if (PlayWav("mist_veil", pos, 1f, 60f)) return;
            if (_fogRise == null)
            {
                int n = (int)(SampleRate * 3.5f);
                var d = new float[n];
                var rng = new System.Random(61);
                float lp = 0f, phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate, u = (float)i / n;
                    phase += TAU * Mathf.Lerp(48f, 72f, u) / SampleRate;   // 서서히 높아지는 안개 울림
                    // One-pole smoothing (0.05) of fresh random values gives a soft, breathy
                    // noise.
                    lp += ((float)rng.NextDouble() * 2f - 1f - lp) * 0.05f;
                    // The u² swell is 0.25 halfway through. 8820 samples are 0.4 s at 22050 Hz, so
                    // the fade-out covers the last 0.4 s.
                    float env = u * u * Mathf.Min(1f, (n - i) / 8820f);    // 차오르고 마지막 0.4초에 흩어짐
                    d[i] = (Mathf.Sin(phase) * 0.5f + lp * 2.2f * (0.6f + 0.4f * Mathf.Sin(TAU * 0.8f * t))) * env * 0.7f;
                }
                _fogRise = Make("Rift_MistFogRise", d);
            }
            Play(pos, _fogRise, 1f, 60f);
        }

        /// 안개 피크 - 저역 충격 위에 빗방울 같은 잔향이 떨어짐(가라앉음)
        internal static void PlayFogPeak(Vector3 pos)
        {
            if (PlayWav("mist_burst", pos, 1.2f, 70f)) return;
            if (_fogPeak == null)
            {
                int n = (int)(SampleRate * 1.6f);
                var d = new float[n];
                var rng = new System.Random(62);
                float phase = 0f, y1 = 0f, y0 = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    // t·5 reaches 1 at 0.2 s, so the thump falls from 120 Hz to 38 Hz in the first
                    // 0.2 s and then holds.
                    phase += TAU * Mathf.Lerp(120f, 38f, Mathf.Min(1f, t * 5f)) / SampleRate;  // 급락
                    float thump = Mathf.Sin(phase) * Mathf.Exp(-t * 4f);
                    float n0 = (float)rng.NextDouble() * 2f - 1f;                               // 빗방울(가라앉은 톤)
                    // y0 = 0.8·(y0 + n0 − y1) is a one-pole high-pass on white noise, leaving only
                    // a thin hiss.
                    y0 = 0.8f * (y0 + n0 - y1); y1 = n0;
                    // The drip fades in through 1 − exp(-30t) and out through exp(-2.2t), so it
                    // trails just behind the thump.
                    float drip = y0 * 0.5f * Mathf.Exp(-t * 2.2f) * (1f - Mathf.Exp(-t * 30f));
                    d[i] = (float)Math.Tanh((thump * 1.4f + drip) * 1.1f) * Mathf.Min(1f, i / (SampleRate * 0.003f)) * 0.9f;
                }
                _fogPeak = Make("Rift_MistFogPeak", d);
            }
            Play(pos, _fogPeak, 1.2f, 70f);
        }

        /// 포자 생성 - 진동(트레몰로)이 핵심
        internal static void PlaySporeSpawn(Vector3 pos)
        {
            if (PlayWav("mist_spore", pos, 1f, 40f)) return;
            if (_sporeSpawn == null)
            {
                int n = (int)(SampleRate * 1.2f);
                var d = new float[n];
                var rng = new System.Random(63);
                float lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    lp += ((float)rng.NextDouble() * 2f - 1f - lp) * 0.06f;          // 부드러운 잡음
                    // 드문 미세 틱 - 신경을 건드리는 간헐적 바스락
                    float tick = rng.NextDouble() < 0.0012 ? 0.8f : 0f;
                    // 2205 samples give a 0.1 s attack, followed by an exp(-1.6t) decay.
                    float env = Mathf.Min(1f, i / 2205f) * Mathf.Exp(-t * 1.6f);
                    // The tremolo swings the noise level between 0.2 and 1.0 of its amplitude.
                    d[i] = (lp * 3.6f * (0.6f + 0.4f * Mathf.Sin(TAU * 4.5f * t))     // 4.5Hz 호흡 트레몰로
                        + tick * Mathf.Sin(t * 700f) * Mathf.Exp(-(i % 700) / 110f)) * env * 0.5f;
                }
                _sporeSpawn = Make("Rift_MistSporeSpawn", d);
            }
            Play(pos, _sporeSpawn, 1f, 40f);
        }

        /// 포자 도달(버려진 것들과 맺음) - WAV가 없으면 포자 증발음으로 대체
        internal static void PlaySporeBind(Vector3 pos)
        {
            if (PlayWav("mist_bind", pos, 1f, 40f)) return;
            // The disperse fallback tries its own mist_dissolve WAV before synthesizing.
            PlaySporeDisperse(pos);
        }

        /// 소환 - WAV가 없으면 포자 생성음으로 대체
        internal static void PlaySummon(Vector3 pos)
        {
            if (PlayWav("mist_summon", pos, 1f, 50f)) return;
            // The summon fallback tries the mist_spore WAV first. Only the WAV path uses the 50 m
            // range; the fallback plays at 40 m.
            PlaySporeSpawn(pos);
        }

        /// 포자 증발 - 위로 스러지는 것
        internal static void PlaySporeDisperse(Vector3 pos)
        {
            if (PlayWav("mist_dissolve", pos, 1f, 40f)) return;
            if (_sporeDisperse == null)
            {
                int n = (int)(SampleRate * 0.9f);
                var d = new float[n];
                var rng = new System.Random(64);
                float y1 = 0f, y0 = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate, u = (float)i / n;
                    // 숨소리 + 짧은 상행 유리 톤
                    float n0 = (float)rng.NextDouble() * 2f - 1f;
                    // Same high-pass as the fog peak, with a 0.7 coefficient.
                    y0 = 0.7f * (y0 + n0 - y1); y1 = n0;
                    float breath = y0 * 0.6f * Mathf.Exp(-t * 4f);
                    // The tone glides from 900 Hz to 1800 Hz as u goes from 0 to 1, while fading
                    // with exp(-6t).
                    float tone = Mathf.Sin(TAU * Mathf.Lerp(900f, 1800f, u) * t) * Mathf.Exp(-t * 6f) * 0.4f;
                    d[i] = (breath + tone) * Mathf.Min(1f, i / (SampleRate * 0.005f)) * 0.8f;
                }
                _sporeDisperse = Make("Rift_MistSporeDisperse", d);
            }
            Play(pos, _sporeDisperse, 1f, 40f);
        }

        /// 신기루 발견 - 떨리는 잡음 위의 상행 톤
        internal static void PlayMirageFound(Vector3 pos)
        {
            if (PlayWav("mist_mirage_found", pos, 1f, 60f)) return;
            if (_mirageFound == null)
            {
                int n = (int)(SampleRate * 1.3f);
                var d = new float[n];
                var rng = new System.Random(65);
                float lp = 0f, ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate, u = (float)i / n;
                    lp += ((float)rng.NextDouble() * 2f - 1f - lp) * 0.12f;
                    // The phase-accumulated glide follows u², rising slowly from 260 Hz and then
                    // faster up to 1100 Hz.
                    ph += TAU * Mathf.Lerp(260f, 1100f, u * u) / SampleRate;          // 상행 글라이드
                    // 441 samples give a 20 ms attack.
                    float env = Mathf.Min(1f, i / 441f) * Mathf.Exp(-t * 2.4f);
                    // The tremolo on the noise swings between 0 and 1.
                    d[i] = (lp * 2.4f * (0.5f + 0.5f * Mathf.Sin(TAU * 7f * t))       // 7Hz 떨림
                        + Mathf.Sin(ph) * 0.45f) * env * 0.6f;
                }
                _mirageFound = Make("Rift_MistMirageFound", d);
            }
            Play(pos, _mirageFound, 1f, 60f);
        }

        /// 가짜 신기루 - 낮은 웅얼거림이 짧게 끊김(가라앉음)
        internal static void PlayMirageFake(Vector3 pos)
        {
            if (PlayWav("mist_mirage_fake", pos, 0.9f, 40f)) return;
            if (_mirageFake == null)
            {
                int n = (int)(SampleRate * 0.7f);
                var d = new float[n];
                var rng = new System.Random(66);
                float lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    lp += ((float)rng.NextDouble() * 2f - 1f - lp) * 0.2f;
                    // A 10 ms attack, then exp(-5t), which leaves about 3% by the end of the 0.7 s
                    // clip.
                    float env = Mathf.Min(1f, i / (SampleRate * 0.01f)) * Mathf.Exp(-t * 5.0f);
                    d[i] = lp * 2.2f * env * 0.6f;
                }
                _mirageFake = Make("Rift_MistMirageFake", d);
            }
            Play(pos, _mirageFake, 0.9f, 40f);
        }

        /// 포자 증식 - 짧은 상행 박동과 금속성 틱
        internal static void PlayBroodSpawn(Vector3 pos)
        {
            if (PlayWav("mist_brood_spawn", pos, 0.9f, 50f)) return;
            if (_broodSpawn == null)
            {
                int n = (int)(SampleRate * 0.45f);
                var d = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    // The thump rises from 90 Hz to 260 Hz over the first 1/7 s and decays with
                    // exp(-9t).
                    float thump = Mathf.Sin(TAU * Mathf.Lerp(90f, 260f, Mathf.Min(1f, t * 7f)) * t) * Mathf.Exp(-t * 9f);
                    float tick = Mathf.Sin(TAU * 55f * t) * Mathf.Exp(-t * 6f) * 0.7f;   // 맥동성 틱
                    d[i] = (thump + tick) * Mathf.Min(1f, i / (SampleRate * 0.004f)) * 0.7f;
                }
                _broodSpawn = Make("Rift_MistBroodSpawn", d);
            }
            Play(pos, _broodSpawn, 0.9f, 50f);
        }

        /// 붕괴 전조 - WAV 전용
        internal static void PlayCollapseWarn(Vector3 pos) => PlayWav("mist_collapse_warn", pos, 0.7f, 80f, 1f, CollapseMinDistance);

        /// 붕괴 낙하 - WAV 전용
        internal static void PlayCollapseFall(Vector3 pos) => PlayWav("yagluth_meteor_impact", pos, 1f, 90f, 1f, CollapseMinDistance);

        /// 붕괴 착탄 - WAV 전용
        internal static void PlayCollapseLand(Vector3 pos) => PlayWav("raid_meteor_impact", pos, 1f, 90f, 1f, CollapseMinDistance);

        /// 포자가 자라는 맥박 - 들키지 않게 최대한 낮고 작은 박동
        internal static void PlayBroodTick(Vector3 pos)
        {
            if (PlayWav("mist_brood_tick", pos, 0.8f, 35f)) return;
            if (_broodTick == null)
            {
                var n = (int)(SampleRate * 0.18f);
                var d = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    // The pitch drops from 130 Hz to 70 Hz over the first 0.125 s. exp(-22t)
                    // leaves about 2% at the clip's 0.18 s end.
                    d[i] = Mathf.Sin(TAU * Mathf.Lerp(130f, 70f, Mathf.Min(1f, t * 8f)) * t)
                        * Mathf.Exp(-t * 22f) * Mathf.Min(1f, i / (SampleRate * 0.002f)) * 0.9f;
                }
                _broodTick = Make("Rift_MistBroodTick", d);
            }
            Play(pos, _broodTick, 0.8f, 35f);
        }

        /// 리듬이 깨짐 - 짧고 찢어지는 파열
        internal static void PlayBroodBreak(Vector3 pos)
        {
            // Gain 3 runs this WAV through Decode's soft limiter.
            if (PlayWav("mist_brood_break", pos, 1f, 50f, 3f)) return;
            if (_broodBreak == null)
            {
                var n = (int)(SampleRate * 0.5f);
                var d = new float[n];
                var rng = new System.Random(67);
                float y1 = 0f, y0 = 0f, ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    float n0 = (float)rng.NextDouble() * 2f - 1f;
                    // Same high-pass as the fog peak, with a 0.85 coefficient.
                    y0 = 0.85f * (y0 + n0 - y1); y1 = n0;
                    ph += TAU * Mathf.Lerp(110f, 50f, Mathf.Min(1f, t * 6f)) / SampleRate;
                    float crack = y0 * 0.8f * Mathf.Exp(-t * 14f);                 // 찢어지는 파열
                    float thud = Mathf.Sin(ph) * 0.7f * Mathf.Exp(-t * 9f);        // 가라앉는 원통 울림
                    // A 1 ms fade-in, about 22 samples.
                    d[i] = (crack + thud) * Mathf.Min(1f, i / (SampleRate * 0.001f)) * 0.8f;
                }
                _broodBreak = Make("Rift_MistBroodBreak", d);
            }
            Play(pos, _broodBreak, 1f, 50f);
        }

        /// 부화 완료 - 갈라지며 마른 껍질이 찢어짐(하행 울림)
        internal static void PlayBroodHatch(Vector3 pos)
        {
            // Gain 2 for the hatch WAV, limited the same way.
            if (PlayWav("mist_brood_hatch", pos, 1.1f, 60f, 2f)) return;
            if (_broodHatch == null)
            {
                var n = (int)(SampleRate * 1.2f);
                var d = new float[n];
                var rng = new System.Random(68);
                float lp = 0f, ph = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / SampleRate;
                    lp += ((float)rng.NextDouble() * 2f - 1f - lp) * 0.08f;
                    // The drone falls from 150 Hz to 40 Hz over the first third of a second, then
                    // holds.
                    ph += TAU * Mathf.Lerp(150f, 40f, Mathf.Min(1f, t * 3f)) / SampleRate;  // 하행 울림
                    float env = Mathf.Min(1f, i / (SampleRate * 0.004f));
                    d[i] = (lp * 3.4f * Mathf.Exp(-t * 3.5f)                              // 갈라지는 바스락-쪼개짐
                        + Mathf.Sin(ph) * 0.8f * Mathf.Exp(-t * 4f)) * env * 0.7f;
                }
                _broodHatch = Make("Rift_MistBroodHatch", d);
            }
            Play(pos, _broodHatch, 1.1f, 60f);
        }// WAV 에셋 재생. 리소스 없음/로드 실패 시 false → 합성 폴백
        /// <summary>
        /// Returns whether a WAV was played, so callers can fall back. The minimum distance
        /// defaults to 8 unless a caller passes one.
        /// </summary>
        private static bool PlayWav(string name, Vector3 pos, float volume, float maxDistance, float gain = 1f, float minDistance = 8f)
        {
            var c = GetWav(name, gain);
            if (c == null) return false;
            Play(pos, c, volume, maxDistance, minDistance);
            return true;
        }

        private static AudioClip GetWav(string name, float gain)
        {
            // Cached successes are checked before failures, and only names in neither set reach
            // the resource.
            if (WavCache.TryGetValue(name, out var cached)) return cached;
            if (WavFailed.Contains(name)) return null;
            AudioClip clip = null;
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset." + name + ".wav"))
                {
                    if (s == null) { Plugin.Log.LogWarning($"[Rift] 안개 효과음 리소스 없음: {name} - 합성 사운드로 폴백"); }
                    else
                    {
                        var ms = new MemoryStream(); s.CopyTo(ms);
                        clip = Decode(name, ms.ToArray(), gain);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Rift] 안개 효과음 로드 실패({name}): {e.Message} - 합성 사운드로 폴백"); }
            // Records the outcome, so each name is loaded and logged at most once.
            if (clip == null) WavFailed.Add(name); else WavCache[name] = clip;
            return clip;
        }

        // WAV 디코딩은 RadioSignal.Decode와 별개의 독립 모듈로 둔다
        private static AudioClip Decode(string name, byte[] b, float gain)
        {
            if (b.Length < 44 || !(b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'))
                throw new InvalidDataException("RIFF 아님");       // 보호
            int chan = 1, rate = 16000, bits = 16, dataOfs = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { chan = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { dataOfs = p + 8; dataLen = Mathf.Min(len, b.Length - dataOfs); break; }
                p += 8 + len + (len & 1);
            }
            if (dataOfs < 0 || bits != 16 || chan < 1) throw new InvalidDataException("지원하지 않는 WAV(bits=" + bits + ", ch=" + chan + ")");
            int frames = dataLen / (2 * chan);
            var f = new float[frames * chan];
            for (int n = 0; n < f.Length; n++)
            {
                // gain scales every sample before limiting, so with gain 1 the samples pass
                // unchanged.
                float v = BitConverter.ToInt16(b, dataOfs + n * 2) / 32768f * gain;
                float av = Mathf.Abs(v);                               // 부드러운 리미터(클리핑 크래클 방지)
                // Only when gain is above 1, magnitudes over 0.7 are squeezed into 0.7..0.95. For
                // example, with gain 3 a sample of 0.5 becomes 1.5, and (1.5 − 0.7) / 0.25 = 3.2,
                // so tanh ≈ 0.997 and the output is about 0.949.
                if (gain > 1f && av > 0.7f) v = Mathf.Sign(v) * (0.7f + 0.25f * (float)Math.Tanh((av - 0.7f) / 0.25f));
                f[n] = v;
            }
            // The clip keeps the file's own channel count and rate.
            var clip = AudioClip.Create("Rift_" + name, frames, chan, rate, false);
            clip.SetData(f, 0);
            return clip;
        }

        private static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Shared by the WAV and synthesized paths. No pitch is set, so clips play at normal speed.
        /// </summary>
        private static void Play(Vector3 pos, AudioClip clip, float volume, float maxDistance, float minDistance = 8f)
        {
            var go = new GameObject("Rift_MistSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volume);
            src.spatialBlend = 1f;                    // 3D - 멀리 떨어지면 들리지 않음
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minDistance; src.maxDistance = maxDistance;
            src.Play();
            // Without a pitch change, the object lives for the clip's length plus 0.2 s.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
