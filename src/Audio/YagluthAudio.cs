/*
 * Plays Yagluth fight sounds from WAV clips embedded in the assembly, loading each clip by name on
 * first use and caching both successes and failures. One-shot sounds go through Spawn, which makes
 * a temporary AudioSource object with the clip's Spec and schedules its destruction after
 * playback. LastPlayed records each spawn so Throttled can suppress repeats. Static fields hold
 * per-fight state: the charge sound and its immunity window (read by the Character.Damage
 * postfix), the rage gauge step, and the lava layout and loop. Looping sounds use LoopVoice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.Audio
{
    // 야글루스 전투 사운드. 전투 로직은 건드리지 않고,
    // 기존 경고·연출 순간에 얹는 표현 레이어다(규칙 10).
    internal static class YagluthAudio
    {
        // --- 의미별 공개 키(임베디드 리소스 이름) ---
        internal const string Charge = "yagluth_charge";
        internal const string ImmuneHit = "yagluth_immune_hit";
        internal const string VolcanoRise = "yagluth_volcano_rise";
        /// <summary>
        /// Variant keys are this prefix plus 1, 2 or 3. None of them has an entry in Specs, so
        /// PlayVolcanoHit passes its own Spec.
        /// </summary>
        internal const string VolcanoHitPrefix = "yagluth_volcano_hit_"; // + 1..3
        internal const string GaugeTick = "yagluth_gauge_tick";
        internal const string Warn = "yagluth_warn";
        internal const string VolcanoExplode = "yagluth_volcano_explode";
        internal const string Stun = "yagluth_stun";
        internal const string Wrath = "yagluth_wrath";
        internal const string LavaWarn = "yagluth_lava_warn";
        internal const string LavaLoop = "yagluth_lava_loop";
        internal const string LavaBurn = "yagluth_lava_burn";
        internal const string ShieldAppear = "yagluth_shield_appear";
        internal const string ShieldVanish = "yagluth_shield_vanish";
        internal const string GatherTick = "yagluth_gather_tick";
        internal const string ShieldBurst = "yagluth_shield_burst";
        internal const string MeteorImpact = "yagluth_meteor_impact";
        internal const string MeteorSummon = "yagluth_meteor_summon";
        internal const string MeteorLoop = "yagluth_meteor_loop";
        internal const string MeteorBlock = "yagluth_meteor_block";
        internal const string Summon = "yagluth_summon";
        internal const string CountTick = "yagluth_count_tick";

        private const int VolcanoHitVariants = 3;

        // --- 배치 규칙 ---
        private const float MinDistance = 10f;
        private const float Near = 50f;
        private const float Mid = 80f;
        private const float Far = 120f;
        private const float Huge = 160f;
        private const float VolcanoHitGap = 0.3f;   // 스폰이 몰리는 구간의 충돌 방지 간격
        private const float ImmuneHitGap = 0.25f;
        private const float SummonGap = 0.5f;
        private const float LavaBurnGap = 1f;
        private const float ImmuneBossRange = 20f;
        private const float CountdownRange = 70f;
        private const int CountdownTicks = 3;

        private static AudioSource _charge;
        private static Vector3 _chargePos;
        private static float _immuneUntil;
        private static int _gaugeStep;
        private static bool _warned;
        private static LavaFieldLayout _lavaLayout;
        private static LoopVoice _lavaLoop;

        /// <summary>
        /// Gives each key a volume before RiftVolume scaling and the distance where logarithmic
        /// rolloff ends. Keys missing here fall back to volume 1 and Mid range in Spawn.
        /// </summary>
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            [Charge] = new Spec(1f, Far),
            [ImmuneHit] = new Spec(0.8f, Near),
            [VolcanoRise] = new Spec(1f, Far),
            [GaugeTick] = new Spec(0.55f, Near),
            [Warn] = new Spec(0.7f, Near),
            [VolcanoExplode] = new Spec(1f, Huge),
            [Stun] = new Spec(1f, Far),
            [Wrath] = new Spec(1f, Huge),
            [LavaWarn] = new Spec(0.8f, Far),
            [LavaLoop] = new Spec(0.3f, Far),
            [LavaBurn] = new Spec(0.6f, Near),
            [ShieldAppear] = new Spec(0.9f, Mid),
            [ShieldVanish] = new Spec(0.7f, Mid),
            [GatherTick] = new Spec(0.6f, Near),
            [ShieldBurst] = new Spec(1f, Far),
            [MeteorImpact] = new Spec(1f, Huge),
            [MeteorSummon] = new Spec(1f, Huge),
            [MeteorLoop] = new Spec(0.8f, Huge),
            [MeteorBlock] = new Spec(1f, Huge),
            [Summon] = new Spec(0.7f, Mid),
            [CountTick] = new Spec(0.6f, Near),
        };

        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose load has already failed. They are not retried, and their warning is logged
        /// once.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Holds the time of the last successful Spawn per clip name, plus the VolcanoHitPrefix key
        /// set by PlayVolcanoHit. Throttled reads it.
        /// </summary>
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();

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

        internal static bool PlayCharge(Vector3 pos, float seconds)
        {
            // Any running charge sound is faded out first. That also zeroes the immunity window
            // before the new window is set.
            StopCharge();
            _chargePos = pos;
            // The immunity window outlasts the charge by half a second: a 3 s charge started at
            // time 10 ends at 13.5.
            _immuneUntil = Time.time + seconds + 0.5f;
            // minLife keeps the source alive for the whole charge even when the clip is shorter.
            // Negative durations clamp to zero.
            _charge = Spawn(Charge, pos, 1f, 1f, 0f, Mathf.Max(0f, seconds));
            return _charge != null;
        }

        internal static void StopCharge()
        {
            _immuneUntil = 0f;
            // The sound fades over 0.25 s instead of being cut. FadeOut sits on the source's own
            // object and destroys it when done.
            if (_charge != null) _charge.gameObject.AddComponent<FadeOut>().Begin(_charge, ImmuneHitGap);
            _charge = null;
        }

        // Character.Damage Postfix에서 호출한다.
        internal static bool ChargeImmuneActive(Vector3 target) =>
            Time.time < _immuneUntil && (target - _chargePos).sqrMagnitude <= ImmuneBossRange * ImmuneBossRange;

        internal static void PlayImmuneHit(Vector3 pos)
        {
            PlayOnce(ImmuneHit, pos, ImmuneHitGap);
        }

        internal static bool PlayVolcanoRise(Vector3 pos) => Spawn(VolcanoRise, pos) != null;

        internal static void PlayVolcanoHit(Vector3 pos)
        {
            // Throttling uses the shared prefix key, so all three variants share one 0.3 s gap.
            // The key is stamped here because Spawn stamps only the variant name.
            if (Throttled(VolcanoHitPrefix, VolcanoHitGap)) return;
            LastPlayed[VolcanoHitPrefix] = Time.time;
            // The int overload of Random.Range excludes its upper bound, giving variants 1 to 3.
            string name = VolcanoHitPrefix + UnityEngine.Random.Range(1, VolcanoHitVariants + 1);
            Spawn(name, pos, UnityEngine.Random.Range(0.93f, 1.07f), 1f, 0f, 0f, new Spec(0.8f, Near));
        }

        internal static bool PlayVolcanoExplode(Vector3 pos) => Spawn(VolcanoExplode, pos) != null;

        internal static void PlayBossStun(Vector3 pos) => Spawn(Stun, pos);

        internal static bool PlayWrath(Vector3 pos) => Spawn(Wrath, pos) != null;

        internal static bool PlaySummon(Vector3 pos)
        {
            // While throttled nothing plays, but the result still reports whether the clip can be
            // loaded. The caller therefore gets true for a loadable clip even though no sound was
            // made.
            if (Throttled(Summon, SummonGap)) return Get(Summon) != null;
            return PlayOnce(Summon, pos, SummonGap);
        }

        // --- 레이지 게이지: 직전 값 비교로 중복 제거(규칙 2.3) ---
        internal static void ResetRageGauge()
        {
            _gaugeStep = 0;
            _warned = false;
        }

        // 게이지 단계를 정수로 줄여 직전 값과 비교한다.
        internal static void OnRageGauge(float gauge, float remaining, float warnLast)
        {
            // Example: gauge 0.6 gives step 2. Coming from step 1, this plays the tick at pitch
            // 1.15; step 3 plays at 1.3.
            int step = gauge >= 0.75f ? 3 : gauge >= 0.5f ? 2 : gauge >= 0.25f ? 1 : 0;
            // Only rises are announced. A falling gauge never lowers _gaugeStep, so each step is
            // heard at most once until ResetRageGauge.
            if (step > _gaugeStep)
            {
                _gaugeStep = step;
                // Spatial blend 0 makes the tick two-dimensional, so the zero position has no
                // audible effect.
                Spawn(GaugeTick, Vector3.zero, 1f + 0.15f * (step - 1), 0f);
            }
            // The warning fires once per reset: only while time remains, within the last warnLast
            // seconds, and before the gauge fills.
            if (!_warned && remaining > 0f && remaining <= warnLast && gauge < 1f)
            {
                _warned = true;
                Spawn(Warn, Vector3.zero, 1f, 0f);
            }
        }

        internal static bool PlayLavaWarn(Vector3 center) => Spawn(LavaWarn, center) != null;

        internal static void SetLavaLayout(LavaFieldLayout layout) => _lavaLayout = layout;

        internal static void StartLavaLoop(Transform parent)
        {
            AudioClip clip = Get(LavaLoop);
            // Without a loadable clip or a parent nothing changes, so an existing loop keeps
            // playing.
            if (clip == null || parent == null) return;
            if (_lavaLoop != null) UnityEngine.Object.Destroy(_lavaLoop.gameObject);
            GameObject go = new GameObject("Rift_YagluthLavaLoop");
            go.transform.SetParent(parent, false);
            _lavaLoop = go.AddComponent<LoopVoice>();
            // The loop is non-spatial and ramps up from silence over 1.5 s. Its lava flag makes
            // the volume follow the local player's distance to the layout set by SetLavaLayout.
            _lavaLoop.Init(clip, Specs[LavaLoop], 0f, 1.5f, true);
        }

        internal static void FadeLava(float seconds)
        {
            if (_lavaLoop != null) _lavaLoop.FadeAway(seconds);
            // The reference is dropped at once, so a later StartLavaLoop does not destroy the
            // voice that is fading.
            _lavaLoop = null;
        }

        // --- EnergyGathering ---
        internal static void PlayShieldAppear(Vector3 center) => Spawn(ShieldAppear, center);
        internal static void PlayShieldVanish(Vector3 center) => Spawn(ShieldVanish, center);

        internal static void PlayGatherTick(Vector3 center, int inside, int total)
        {
            // Pitch rises with inside/total. For example, 2 of 4 gives t 0.5 and pitch 1.125, and
            // a total of 0 gives 0.9.
            float t = total > 0 ? Mathf.Clamp01((float)inside / total) : 0f;
            Spawn(GatherTick, center, 0.9f + 0.45f * t);
        }

        // 성공은 뒤틀림(ShieldBurst)과 막은 운석이 같은 프레임에 겹치지 않게 간격을 둔다.
        internal static void PlayJudge(bool success, Vector3 center, bool bundleMeteor)
        {
            float offset = 0.5f;
            if (success)
            {
                Spawn(ShieldBurst, center);
                // The block sound sits 9 m above the centre and waits 0.5 s, unless bundleMeteor
                // is set, in which case it starts together with the burst.
                Spawn(MeteorBlock, center + Vector3.up * 9f, 1f, 1f,
                    bundleMeteor ? 0f : offset);
            }
            else Spawn(MeteorImpact, center, 1f, 1f, offset);
        }

        // --- PhysicsMeteorSkill: 요약 3음(계층 2) ---
        // 보스 위치에서 소환음, 운석에 붙인 루프음, 중심 근처의 로컬 플레이어에게만 3-2-1 카운트다운.
        internal static void PlayMeteorSummon(Vector3 bossPos, Vector3 center, Transform meteor,
            float seconds)
        {
            Spawn(MeteorSummon, bossPos);
            if (meteor == null) return;
            AudioClip loop = Get(MeteorLoop);
            if (loop != null)
            {
                GameObject go = new GameObject("Rift_YagluthMeteorLoop");
                go.transform.SetParent(meteor, false);
                // A spatial loop that starts at 35% volume and reaches full volume over the fall
                // time, at least 0.5 s. It is parented to the meteor so it moves with it.
                go.AddComponent<LoopVoice>().Init(loop, Specs[MeteorLoop], 1f,
                    Mathf.Max(0.5f, seconds), false, 0.35f);
            }
            Player p = Player.m_localPlayer;
            // If there is no local player, or the player is more than 70 m from the centre, the
            // countdown is skipped.
            if (p == null || (p.transform.position - center).sqrMagnitude > CountdownRange * CountdownRange) return;
            for (int step = CountdownTicks; step >= 1; step--)
            {
                // Each tick lands step seconds before impact. With seconds 4 the delays are 1, 2
                // and 3 s at pitches 1.0, 1.12 and 1.24. With seconds 2.5, the tick for step 3
                // would have delay -0.5 and is dropped.
                float delay = seconds - step;
                if (delay < 0.2f) continue; // 너무 이른 틱은 포기
                AudioSource tick = Spawn(CountTick, center, 1f + 0.12f * (CountdownTicks - step), 0f, delay);
                // Reparenting keeps the tick's current world position, but from then on it is
                // carried along with the meteor.
                if (tick != null) tick.transform.SetParent(meteor, true); // 부모 파괴로 따라 사라짐
            }
        }

        /// <summary>
        /// Plays a named clip as a one-shot at pos, for effects that pick their own sound;
        /// returns false when the clip is missing.
        /// </summary>
        internal static bool PlayClip(string name, Vector3 pos, float pitch = 1f, float spatial = 1f, float delay = 0f) =>
            Spawn(name, pos, pitch, spatial, delay) != null;

        /// <summary>
        /// True only if the key has a recorded time that is less than window seconds old.
        /// </summary>
        private static bool Throttled(string key, float window) =>
            LastPlayed.TryGetValue(key, out float last) && Time.time - last < window;

        private static bool PlayOnce(string name, Vector3 pos, float window)
        {
            // A throttled call returns false without touching LastPlayed, so the window is
            // measured from the last sound actually played.
            if (Throttled(name, window)) return false;
            return Spawn(name, pos) != null;
        }

        private static AudioSource Spawn(string name, Vector3 pos, float pitch = 1f, float spatial = 1f,
            float delay = 0f, float minLife = 0f, Spec? spec = null)
        {
            AudioClip clip = Get(name);
            if (clip == null) return null;
            // This is stamped before anything plays, so every successful lookup, PlayClip calls
            // included, restarts this name's throttle window.
            LastPlayed[name] = Time.time;
            Spec s = spec ?? (Specs.TryGetValue(name, out Spec known) ? known : new Spec(1f, Mid));
            GameObject go = new GameObject("Rift_YagluthSfx");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            Setup(src, clip, s, spatial);
            src.pitch = pitch;
            if (delay > 0f) src.PlayDelayed(delay); else src.Play();
            // Lifetime is the delay plus the pitch-adjusted clip length (or minLife if longer),
            // plus 0.3 s. A 2 s clip at pitch 0.5 gives 4 s of playback; any pitch below 0.5 is
            // treated as 0.5.
            UnityEngine.Object.Destroy(go, delay + Mathf.Max(minLife, clip.length / Mathf.Max(0.5f, pitch))
                + VolcanoHitGap);
            return src;
        }

        private static void Setup(AudioSource src, AudioClip clip, Spec s, float spatial)
        {
            src.clip = clip;
            src.playOnAwake = false;
            src.volume = RiftVolume.Scale(s.Volume);
            src.spatialBlend = spatial;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDistance;
            // With logarithmic rolloff, attenuation starts beyond 10 m and stops changing at the
            // Spec's maximum distance.
            src.maxDistance = s.MaxDistance;
        }

        private static AudioClip Get(string name)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;
            // A cached clip is returned at once. A name that failed before returns null without
            // another resource lookup.
            if (Failed.Contains(name)) return null;

            AudioClip result = null;
            string problem = null; // 로드 실패는 이어지는 Warning과 통합(Boss 규약)
            string res = "Rift.asset." + name + ".wav";
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null) problem = "[Rift] 야글루스 효과음 리소스 없음: " + res + " - 폴백(이 소리의 이후 경고 생략)";
                    else
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        result = SealAudio.Decode(name, ms.ToArray());
                    }
                }
            }
            catch (Exception e) { problem = "[Rift] 야글루스 효과음 로드 실패(" + name + "): " + e.Message + " - 폴백(이 소리의 이후 경고 생략)"; }

            if (result == null)
            {
                // Any failure, including a decode that returns null without problem text, marks
                // the name as failed and logs one warning.
                if (Failed.Add(name)) Plugin.Log.LogWarning(problem ?? "[Rift] 야글루스 효과음 디코드 실패: " + name);
            }
            else Cache[name] = result;
            return result;
        }

        private sealed class FadeOut : MonoBehaviour
        {
            private AudioSource _src;
            private float _from, _len, _start;
            /// <summary>
            /// Fades from the source's volume at the time of Begin. The length has a 0.05 s floor,
            /// so a zero duration can't divide by zero.
            /// </summary>
            internal void Begin(AudioSource src, float seconds) { _src = src; _from = src.volume; _len = Mathf.Max(0.05f, seconds); _start = Time.time; }
            private void Update()
            {
                float t = (Time.time - _start) / _len;
                // Destroying its own GameObject also removes the AudioSource on it, which ends the
                // sound.
                if (_src == null || t >= 1f) { Destroy(gameObject); return; }
                _src.volume = _from * (1f - t);
            }
        }

        // --- 루프 보이스: 부모에 달아 부모 파괴로 함께 정리된다 ---
        private sealed class LoopVoice : MonoBehaviour
        {
            private AudioSource _src;
            private float _base, _startMul, _born, _ramp;
            private float _fadeStart = -1f, _fadeLen = 1f;

            /// <summary>
            /// startMul is the volume fraction at birth. The loop ramps linearly to full volume
            /// over rampSeconds.
            /// </summary>
            internal void Init(AudioClip clip, Spec spec, float spatial, float rampSeconds, bool lava,
                float startMul = 0f)
            {
                _src = gameObject.AddComponent<AudioSource>();
                Setup(_src, clip, spec, spatial);
                _src.loop = true;
                _base = _src.volume;
                _startMul = startMul;
                _ramp = Mathf.Max(0.05f, rampSeconds);
                _born = Time.time;
                _lava = lava;
                _src.volume = _base * startMul;
                _src.time = UnityEngine.Random.Range(0f, clip.length * 0.9f); // 호수마다 엇박
                _src.Play();
            }

            internal void FadeAway(float seconds)
            {
                _fadeStart = Time.time;
                _fadeLen = Mathf.Max(0.05f, seconds);
                transform.SetParent(null, true); // 부모 파괴가 잘라 끊지 않게 옮겨 둔다
                // The extra 0.2 s lets the fade reach zero before the object is removed.
                Destroy(gameObject, _fadeLen + 0.2f);
            }

            // --- 용암 호수: 램프 + 발밑 진입 판정 ---
            private bool _lava;
            private float _near = 1f;       // 발밑 진입 강도 (0=멀리, 1=발밑)
            private float _nextCheck, _nextBurn;
            private const float LavaEdgeMargin = 15f;  // 호수 반경 바깥 이 거리까지는 소리가 든다(진입 전 들림)
            private const float LavaSurfaceTolerance = 2f;
            private const float CheckInterval = 0.25f;

            private void Update()
            {
                if (_src == null) return;
                float now = Time.time;
                // fade stays at 1 until FadeAway runs, then falls linearly to 0 over _fadeLen.
                float fade = _fadeStart < 0f ? 1f
                    : Mathf.Clamp01(1f - (now - _fadeStart) / _fadeLen);

                // The proximity check runs every 0.25 s and stops once fading starts, which
                // freezes _near at its last value.
                if (_lava && _fadeStart < 0f && now >= _nextCheck)
                {
                    _nextCheck = now + CheckInterval;
                    CheckLocal(now);
                }

                float ramp = Mathf.Lerp(_startMul, 1f, Mathf.Clamp01((now - _born) / _ramp));
                // Example: base 0.3, one second after birth, with a 1.5 s ramp from 0, gives ramp
                // 0.67 and volume 0.2 while the player is near. A lava voice with _near 0 is
                // silent.
                _src.volume = _base * ramp * fade * (_lava ? _near : 1f);
            }

            private void CheckLocal(float now)
            {
                Player p = Player.m_localPlayer;
                LavaFieldLayout lay = _lavaLayout;
                // Without a living local player or a layout, the lava loop is muted.
                if (p == null || p.IsDead() || lay == null) { _near = 0f; return; }

                Vector3 pp = p.transform.position;
                Vector3 local = pp - lay.Origin;
                // Near means within the lava radius plus 15 m horizontally and less than 15 m
                // above or below the layout origin. There is no partial value.
                _near = new Vector2(local.x, local.z).magnitude <= lay.Radius + LavaEdgeMargin
                    && Mathf.Abs(local.y) < LavaEdgeMargin ? 1f : 0f;

                if (_near <= 0f || now < _nextBurn) return;                   // 가까울 때만, 1초 쿨다운
                if (!p.IsOnGround() || Mathf.Abs(local.y) > LavaSurfaceTolerance) return; // 머리위 통과로 울리지 않게
                if (!lay.IsLava(pp)) return;                            // 빨간 조각 위에 설 때만
                _nextBurn = now + LavaBurnGap;
                // The burn sound is two-dimensional, placed at the player's feet, with a slight
                // random pitch.
                Spawn(LavaBurn, pp, UnityEngine.Random.Range(0.95f, 1.05f), 0f);
            }
        }
    }

    // 면역 피격음 트리거. 돌진 면역 중 보스 근처 대상을 내가 때렸고,
    // 대상 ZDO에 기록된 무적 만료 시각이 아직 미래일 때만 울린다.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_YagluthImmunePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            // Hits on players are ignored. Only non-player characters within 20 m of the charge
            // start, during its window, go further.
            if (hit == null || __instance == null || __instance is Player) return;
            if (!YagluthAudio.ChargeImmuneActive(__instance.transform.position)) return;

            Player local = Player.m_localPlayer;
            if (local == null || hit.GetAttacker() != local) return; // 내 공격만 — 타인 타격 도배 방지

            ZNetView nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return;
            long until = zdo.GetLong("Rift_InvulnUntil", 0L);
            // Rift_InvulnUntil is compared in milliseconds against network time. A value of 125000
            // at a time of 124.5 s passes, while 0 or an expired value plays nothing.
            if (until <= 0L || ZNet.instance.GetTimeSeconds() * 1000d >= until) return;
            // A zero hit point falls back to the target's position.
            YagluthAudio.PlayImmuneHit(hit.m_point != Vector3.zero ? hit.m_point : __instance.transform.position);
        }
    }
}
