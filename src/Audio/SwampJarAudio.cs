/*
 * Plays the swamp jar, pressure plate and shield effects by string id, preferring WAV files
 * embedded in the assembly. Get loads and decodes the resource for an id through SealAudio.Decode
 * and caches the clip, or records the id as failed so the lookup and its warning happen once. Play
 * throttles repeats per id through LastPlayed, then either plays a one-shot 3D source configured
 * from Specs or hands the id to Fallback, which reuses other audio classes or a cached synthesized
 * clip. Looping sounds follow a transform via StartLoop and are ended by StopLoop, which detaches
 * them and fades them out over 0.3 s.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>늪 항아리·발판·방패 효과음 라이브러리.
    /// 임베드된 <c>Rift.asset.&lt;name&gt;.wav</c>를 디코드해 캐시하고,
    /// 리소스가 없거나 디코드에 실패하면 <see cref="MistAudio"/>/<see cref="RaidAudio"/>/<see cref="SealAudio"/>의
    /// 가장 비슷한 기존 소리나 합성음으로 폴백한다.</summary>
    internal static class SwampJarAudio
    {
        /// <summary>
        /// Each id string is used as a key in Specs, LastPlayed and the caches, and also as the
        /// middle part of the embedded resource name.
        /// </summary>
        internal const string Place = "swamp_jar_place";
        internal const string FillLoop = "swamp_jar_fill_loop";
        internal const string Full = "swamp_jar_full";
        internal const string Pour = "swamp_jar_pour";
        internal const string GiantCharged = "swamp_giant_charged";
        internal const string PlatePress = "swamp_plate_press";
        internal const string PlateRelease = "swamp_plate_release";
        internal const string PlatesAll = "swamp_plates_all";
        internal const string Launch = "swamp_jar_launch";
        internal const string Impact = "swamp_jar_impact";
        internal const string ShieldUp = "swamp_shield_up";
        internal const string ShieldHum = "swamp_shield_hum";
        internal const string ShieldBreak = "swamp_shield_break";
        internal const string StunStart = "swamp_stun_start";
        internal const string StunEnd = "swamp_stun_end";
        internal const string Explode = "swamp_jar_explode";
        internal const string BombTransfer = "swamp_bomb_transfer";

        // id별 볼륨과 최대 청취 거리.
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            [Place]          = new Spec( 0.9f,  50f),
            [FillLoop]       = new Spec( 0.5f,  30f),
            [Full]           = new Spec( 1f,    50f),
            [Pour]           = new Spec( 1f,    60f),
            [GiantCharged]   = new Spec( 1f,   120f),
            [PlatePress]     = new Spec( 0.9f,  40f),
            [PlateRelease]   = new Spec( 0.6f,  30f),
            [PlatesAll]      = new Spec( 1f,    80f),
            [Launch]         = new Spec( 1f,   120f),
            [Impact]         = new Spec( 1.2f, 120f),
            [ShieldUp]       = new Spec( 1f,    80f),
            [ShieldHum]      = new Spec( 0.35f, 40f),
            [ShieldBreak]    = new Spec( 1.2f, 120f),
            [StunStart]      = new Spec( 1.1f, 100f),
            [StunEnd]        = new Spec( 1f,   100f),
            [Explode]        = new Spec( 1.2f, 100f),
            [BombTransfer]   = new Spec( 1f,    50f),
        };
        /// <summary>
        /// All sources here share this minimum distance, so they play at full level within 10
        /// units.
        /// </summary>
        private const float MinDistance = 10f;

        /// <summary>
        /// This is an immutable pair of base volume and logarithmic-rolloff max distance for one
        /// id.
        /// </summary>
        private struct Spec
        {
            internal readonly float Volume;
            internal readonly float MaxDistance;

            internal Spec(float volume, float maxDistance)
            {
                Volume = volume;
                MaxDistance = maxDistance;
            }
        }

        /// <summary>1회 재생. <paramref name="window"/>초 안에 같은 소리가 이미 났으면 건너뛴다.</summary>
        internal static void Play(string name, Vector3 pos, float window = 0f)
        {
            // A positive window skips the call when the same id played less than window seconds
            // ago. With a last play at 10.0 s and a window of 0.3, a call at 10.2 s returns and
            // one at 10.35 s plays; a window of 0 never skips.
            if (window > 0f && LastPlayed.TryGetValue(name, out var t)
                && Time.time - t < window) return;
            // The time is stored on every call that gets past the check, including unthrottled
            // calls and ones that fall back, so each window is measured from the last accepted
            // call.
            LastPlayed[name] = Time.time;

            var clip = Get(name);
            if (clip == null) { Fallback(name, pos); return; }
            // The Specs indexer throws KeyNotFoundException for an id that has a resource but no
            // entry, so every id with a resource needs a Specs entry.
            var spec = Specs[name];
            var src = NewSource(pos, null, clip, spec, loop: false);
            src.Play();
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        /// <summary><paramref name="follow"/>의 자식으로 붙어 따라다니는 루프 소리를 시작한다.
        /// 리소스가 없으면 <see cref="FillLoop"/>·<see cref="ShieldHum"/>만 합성음으로 대체하고, 그 밖에는 <c>null</c>을 돌려준다.</summary>
        internal static AudioSource StartLoop(string name, Transform follow)
        {
            // A null target returns null before any GameObject is created.
            if (follow == null) return null;
            // Only FillLoop and ShieldHum can be synthesized, so any other id without a resource
            // ends up with a null clip.
            var clip = Get(name) ?? SynthLoop(name);
            if (clip == null) return null;
            // Ids missing from Specs get a volume of 0.5 and 40 units instead of throwing.
            var spec = Specs.TryGetValue(name, out var s) ? s : new Spec(0.5f, 40f);
            var src = NewSource(follow.position, follow, clip, spec, loop: true);
            src.Play();
            // The caller keeps the returned source and passes it to StopLoop, since nothing here
            // stops a loop on its own. Destroying the follow target also destroys the child
            // source.
            return src;
        }

        /// <summary>루프 소리를 끊을 때: 부모에서 떼어낸 뒤 볼륨을 부드럽게 줄이고 파괴한다.</summary>
        internal static void StopLoop(AudioSource src)
        {
            if (src == null) return;
            // Reusing an existing LoopFade means repeated StopLoop calls on the same source do not
            // stack fades.
            var fader = src.gameObject.GetComponent<LoopFade>() ?? src.gameObject.AddComponent<LoopFade>();
            fader.Begin(src);
        }

        private sealed class LoopFade : MonoBehaviour
        {
            /// <summary>
            /// This field is set only by Begin; until then Update returns immediately, so the
            /// component does nothing on its own.
            /// </summary>
            private AudioSource _src;
            private float _start, _t;

            internal void Begin(AudioSource src)
            {
                if (_src != null) return; // 이미 진행 중
                _src = src;
                // The fade starts from whatever volume the source has at this moment.
                _start = src.volume;
                // 부모에서 떼어내 부모가 파괴되어도 페이드가 이어지게 한다.
                transform.SetParent(null, true);
            }

            private void Update()
            {
                if (_src == null) return;
                _t += Time.deltaTime;
                // The fade is linear over 0.3 s: at _t = 0.15 the volume is half of _start, and
                // past 0.3 the lerp clamps at 0.
                _src.volume = Mathf.Lerp(_start, 0f, _t / 0.3f);
                // Destroying the GameObject removes the AudioSource with it, which ends the loop.
                if (_t >= 0.3f) Destroy(gameObject);
            }
        }

        private static AudioSource NewSource(Vector3 pos, Transform follow, AudioClip clip, Spec spec, bool loop)
        {
            var go = new GameObject("Rift_SwampJarSfx");
            go.transform.position = pos;
            // pos is the target's position, so keeping world position while parenting puts the
            // source on the target, and it then moves with the target.
            if (follow != null) go.transform.SetParent(follow, true); // 루프: 대상을 따라간다
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(spec.Volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDistance;
            src.maxDistance = spec.MaxDistance;
            // Looping is set per source here; one-shot sources are destroyed by their callers once
            // the clip length has passed.
            src.loop = loop;
            return src;
        }

        /// <summary>
        /// This and the next few methods forward directly to other audio classes without using
        /// Specs or resources.
        /// </summary>
        internal static void PlayTick(Vector3 pos)
        {
            MistAudio.PlayBroodTick(pos);
        }

        // 이름별 마지막 재생 시각.
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();

        /// <summary>
        /// This method uses its own "shield_hit" key in LastPlayed, outside Specs, with a default
        /// throttle of 0.15 s.
        /// </summary>
        internal static void PlayShieldHit(Vector3 pos, float window = 0.15f)
        {
            if (LastPlayed.TryGetValue("shield_hit", out var t) && Time.time - t < window) return;

            // The time is recorded before the play attempt, so a hit that fails to play still
            // starts the throttle window.
            LastPlayed["shield_hit"] = Time.time;

            // SealAudio 타격음, 재생하지 못하면 ProceduralAudio 비프음으로 폴백.
            if (!SealAudio.PlayHit(pos)) ProceduralAudio.PlayCountdownBeep();
        }

        internal static void PlayRaidFail(Vector3 pos)
        {
            RaidAudio.Play("raid_fail", pos);
        }

        internal static void PlaySummon(Vector3 pos)
        {
            MistAudio.PlaySummon(pos);
        }

        internal static void PlayDefuse(Vector3 pos)
        {
            // Pour is throttled at 0.3 s, but the spore sound plays on every call. If the Pour
            // resource is missing, its fallback plays the mire burst alongside the spores.
            Play(Pour, pos, 0.3f);
            MistAudio.PlaySporeDisperse(pos);
        }

        // 리소스가 없거나 깨진 소리를 비슷한 기존 소리로 대체한다.
        private static void Fallback(string name, Vector3 pos)
        {
            // Impact and Explode share the same fallback. FillLoop and ShieldHum have no case
            // here, so a one-shot Play of those ids without a resource is silent.
            switch (name)
            {
                case Place:        MistAudio.PlaySporeSpawn(pos); break;
                case Full:         MistAudio.PlayLightOn(pos); break;
                case Pour:         SwampAudio.PlayMireActivate(pos); break;
                case GiantCharged: MistAudio.PlayFogRise(pos); break;
                case PlatesAll:    MistAudio.PlayMirageFound(pos); break;
                case Launch:       ProceduralAudio.PlayGroundBurstSfx(pos, 1f); break;
                case Impact:       MistAudio.PlayFogPeak(pos); break;
                case ShieldUp:     SealAudio.PlayAppear(pos); break;
                case ShieldBreak:  RaidAudio.Play("raid_crystal_shatter", pos); break;
                case StunStart:    MistAudio.PlayBroodHatch(pos); break;
                case StunEnd:      RaidAudio.Play("raid_shout", pos); break;
                case Explode:      MistAudio.PlayFogPeak(pos); break;
                case BombTransfer: MistAudio.PlaySporeBind(pos); break;
                // PlatePress is the only id that falls back to synthesis; PlaySynth still reads
                // its volume and distance from Specs.
                case PlatePress:   PlaySynth(name, pos, PressSamples); break;       // 합성음
                case PlateRelease:
                default:           break;                                            // PlateRelease: 소리 없음
            }
        }

        /// <summary>
        /// This cache of generated clips is keyed by id and shared by PlaySynth and SynthLoop;
        /// their ids (PlatePress, FillLoop, ShieldHum) do not overlap.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Synth = new Dictionary<string, AudioClip>();
        /// <summary>
        /// This rate matches SwampAudio's, so sample counts below are seconds times 22050.
        /// </summary>
        private const int SynthRate = 22050;

        private static void PlaySynth(string name, Vector3 pos, Func<float[]> make)
        {
            if (!Synth.TryGetValue(name, out var clip))
            {
                // The factory runs only on the first request for an id; later calls reuse the
                // cached clip.
                var data = make();
                clip = AudioClip.Create("Rift_" + name, data.Length, 1, SynthRate, false);
                clip.SetData(data, 0);
                Synth[name] = clip; // 한 번 만든 클립은 캐시.
            }
            var spec = Specs[name];
            var src = NewSource(pos, null, clip, spec, loop: false);
            src.Play();
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        // PlatePress: 짧게 내려가는 저음.
        private static float[] PressSamples()
        {
            // A length of 0.15 s gives 3307 samples.
            int n = (int)(SynthRate * 0.15f);
            var data = new float[n];
            float ph = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SynthRate;
                // Pitch glides from 120 Hz to 70 Hz across the whole 0.15 s.
                ph += 2f * Mathf.PI * Mathf.Lerp(120f, 70f, t / 0.15f) / SynthRate;
                // exp(-22t) leaves about 4% of the level by the end, and a 0.002 s attack keeps
                // the start from clicking.
                data[i] = Mathf.Sin(ph) * Mathf.Exp(-t * 22f) * Mathf.Min(1f, i / (SynthRate * 0.002f)) * 0.9f;
            }
            return data;
        }

        private static AudioClip SynthLoop(string name)
        {
            if (name != FillLoop && name != ShieldHum) return null;
            if (Synth.TryGetValue(name, out var cached)) return cached;
            // The two loops differ in length (2 s versus 3 s), seed (91 versus 92) and mix, but
            // both use the same 0.04 low-passed noise.
            bool fill = name == FillLoop;
            float dur = fill ? 2f : 3f;
            int n = (int)(SynthRate * dur);
            var d = new float[n];
            var rnd = new System.Random(fill ? 91 : 92);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SynthRate;
                lp += ((float)rnd.NextDouble() * 2f - 1f - lp) * 0.04f;
                // The fill loop is low noise pulsing at 3 Hz, while the hum is a 55 Hz sine over
                // lighter noise.
                d[i] = fill
                    ? (lp * 3.5f * (0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 3f * t)) * 0.4f) // 맥동하는 저역 노이즈
                    : ((Mathf.Sin(2f * Mathf.PI * 55f * t) * 0.6f + lp * 1.2f) * 0.25f); // 55Hz 험
            }
            // 앞부분을 끝부분과 크로스페이드해 루프 이음새를 줄인다.
            const int f = 441;
            // Over 441 samples (20 ms) the head is blended from the tail: sample 0 equals the
            // sample 441 before the end, and by sample 440 the original is almost restored. This
            // needs n of at least 441, which both lengths exceed.
            for (int i = 0; i < f; i++)
            {
                float w = i / (float)f;
                d[i] = d[i] * w + d[n - f + i] * (1f - w);
            }
            var clip = AudioClip.Create("Rift_" + name, n, 1, SynthRate, false);
            clip.SetData(d, 0);
            // The clip is cached before returning, so later StartLoop calls for this id skip
            // synthesis.
            Synth[name] = clip;
            return clip;
        }

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();

        private static AudioClip Get(string name)
        {
            // Successful decodes are returned from Cache, and ids in Failed return null at once
            // without touching the resource again.
            if (Cache.TryGetValue(name, out var c)) return c;
            if (Failed.Contains(name)) return null;
            AudioClip clip = null;
            string problem = null;
            var res = "Rift.asset." + name + ".wav";
            try
            {
                // Resource names are "Rift.asset." plus the id plus ".wav"; a missing resource
                // yields a null stream rather than an exception.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null) { problem = $"[Rift] 독 항아리 효과음 리소스 없음: {res} - 기존 소리/합성으로 폴백(이 소리의 이후 경고 생략)"; }
                    else
                    {
                        // Copying into memory hands Decode the whole file as one byte array.
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        clip = SealAudio.Decode(name, ms.ToArray());
                    }
                }
            }
            catch (Exception ex) { problem = $"[Rift] 독 항아리 효과음 로드 실패({name}): {ex.Message} - 기존 소리/합성으로 폴백(이 소리의 이후 경고 생략)"; }
            // problem stays null when the stream existed but Decode returned null, and in that
            // case the generic decode-failure message is logged.
            if (clip == null)
            {
                // HashSet.Add returns true only the first time, so each id produces at most one
                // warning.
                if (Failed.Add(name)) Plugin.Log.LogWarning(problem ?? $"[Rift] 독 항아리 효과음 디코드 실패: {name} - 기존 소리/합성으로 폴백");
            }
            else Cache[name] = clip;
            // A null result makes Play call Fallback and makes StartLoop try SynthLoop.
            return clip;
        }
    }
}
