/*
 * Plays role sound effects from WAV files embedded in the assembly. Each clip is decoded on first
 * use with SealAudio.Decode and cached; a name that fails is remembered, so its warning is logged
 * once. The public Play wrappers pass a name, a volume scale and two flags to Play or Play2D.
 * These check distance, apply a per-name throttle from Specs, fetch the clip and spawn a throwaway
 * GameObject whose AudioSource is destroyed shortly after the clip ends. The crack loop lives in
 * one static slot, and the first-heal sound instantiates a game prefab instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>
    /// 안개대륙 역할 효과음. 내장 리소스(Rift.asset.{name}.wav)를 처음 쓸 때 디코드해 캐시한다.
    /// 월드 3D 재생이 기본이고, 본인 전용 알림만 2D로 재생한다.
    /// </summary>
    internal static class MistRoleAudio
    {
        /// <summary>
        /// Each name is both the middle part of the resource path Rift.asset.{name}.wav and the key
        /// into Specs and LastPlayed.
        /// </summary>
        internal const string RoleRise = "mist_role_rise";
        internal const string RoleOccupy = "mist_role_occupy";
        internal const string RoleLock = "mist_role_lock";
        internal const string VerdictHit = "mist_verdict_hit";
        internal const string Block = "mist_fx_block";
        internal const string ShadowRipple = "mist_fx_shadow_ripple";
        internal const string Pincer = "mist_fx_pincer";
        internal const string HealTick = "mist_fx_heal_tick";
        internal const string LanternPick = "mist_fx_lantern_pick";
        internal const string Window = "mist_fx_window";
        internal const string CrownCrack = "mist_crown_crack";
        internal const string CrownBreak = "mist_crown_break";
        internal const string CrownBurst = "mist_crown_burst";
        internal const string DemoNotice = "mist_demo_notice";

        /// <summary>인게임 프리팹명.</summary>
        private const string FirstHealPrefab = "sfx_Potion_health_large";

        // ── 공간 사운드 기준 ──
        private const float MinDistance = 8f;
        private const float LodDistance = 40f;
        /// <summary>
        /// Seconds before the heal prefab instance spawned by PlayFirstHeal is destroyed.
        /// </summary>
        private const float FirstHealLife = 4f;

        // 타인이 잠근 역할을 들을 때의 재생 강도 스케일.
        private const float OtherLockVolume = 0.5f;

        /// <summary>
        /// The one shared looping crack source: StartCrack replaces it, and both StopCrack
        /// overloads work on it.
        /// </summary>
        private static UnityEngine.AudioSource _crack;

        /// <summary>
        /// Play takes name, position, volume scale, self, exempt: exempt skips only the distance
        /// cull, while self skips the cull and also throttles under the separate name plus "#self"
        /// key.
        /// </summary>
        internal static void PlayRoleRise(Vector3 pos) => Play(RoleRise, pos, 1f, false, true);
        /// <summary>
        /// Occupy always passes self as true, so it is never culled by distance and is throttled
        /// only against earlier occupy sounds.
        /// </summary>
        internal static void PlayOccupy(Vector3 pos) => Play(RoleOccupy, pos, 1f, true, false);
        internal static void PlayRoleLock(Vector3 pos, bool self)
        {
            // The local player's own lock plays as 2D at full scale; someone else's lock plays in
            // 3D at 0.9 × 0.5 = 0.45 before RiftVolume.Scale.
            if (self) Play2D(RoleLock); else Play(RoleLock, pos, OtherLockVolume, false, false);
        }
        internal static void PlayVerdictHit(Vector3 pos) => Play(VerdictHit, pos, 1f, false, true);
        /// <summary>
        /// With self true, your own block and another player's block are timed under different
        /// keys, so both can sound inside the same 0.15 s window.
        /// </summary>
        internal static void PlayBlock(Vector3 pos, bool self) => Play(Block, pos, 1f, self, false);
        internal static void PlayShadowRipple(Vector3 pos, bool self) => Play(ShadowRipple, pos, 1f, self, false);
        internal static void PlayPincer(Vector3 pos) => Play(Pincer, pos, 1f, false, true);
        internal static void PlayHealTick(Vector3 pos, bool self) => Play(HealTick, pos, 1f, self, false);
        internal static void PlayLanternPick(Vector3 pos, bool self) => Play(LanternPick, pos, 1f, self, false);
        internal static void PlayWindow(Vector3 pos) => Play(Window, pos, 1f, false, true);
        internal static void PlayCrownBreak(Vector3 pos) => Play(CrownBreak, pos, 1f, false, true);
        internal static void PlayCrownBurst(Vector3 pos) => Play(CrownBurst, pos, 1f, false, true);
        internal static void PlayDemoNotice() => Play2D(DemoNotice);

        // ── 균열 지속음 ──

        /// <summary>균열 지속음(루프)을 시작한다. follow가 있으면 그 대상을 따라가고, maxSeconds(1~900초) 뒤
        /// 정리된다. 클립이 없으면 null을 반환하고 무음으로 진행한다.</summary>
        internal static UnityEngine.AudioSource StartCrack(Vector3 pos, Transform follow = null, float maxSeconds = 60f)
        {
            // Stopping first keeps at most one crack loop alive; the old one is removed even if
            // the new clip then turns out to be missing.
            StopCrack();
            AudioClip clip = Get(CrownCrack);
            if (clip == null) return null;
            // The crack loop bypasses the throttle and distance cull and keeps looping until
            // StopCrack or the timed Destroy below.
            _crack = NewSource(pos, clip, CrownCrack, 1f, true);
            // worldPositionStays true keeps the source at pos, and from then on it moves with
            // follow.
            if (follow != null) _crack.transform.SetParent(follow, true);
            _crack.Play();
            // The lifetime is clamped, so maxSeconds 0 becomes 1 s and 3600 becomes 900 s.
            UnityEngine.Object.Destroy(_crack.gameObject, Mathf.Clamp(maxSeconds, 1f, 900f));
            return _crack;
        }

        /// <summary>지속음 정지.</summary>
        internal static void StopCrack()
        {
            // Unity's overloaded == treats a destroyed object as null, so a loop already removed
            // by its timed Destroy is skipped.
            if (_crack != null) UnityEngine.Object.Destroy(_crack.gameObject);
            _crack = null;
        }

        /// <summary>전역 지속음 슬롯이 expected 소스일 때만 끈다. 다른 호출자가 시작한 지속음을
        /// 끊지 않기 위한 방어선이다.</summary>
        internal static void StopCrack(UnityEngine.AudioSource expected)
        {
            // Callers hand back the source StartCrack returned; if a later StartCrack replaced it,
            // the references differ and nothing stops, and a null argument never stops anything.
            if (expected != null && _crack == expected) StopCrack();
        }

        /// <summary>첫 치유 효과음: 인게임 프리팹을 생성해 재생한다. 프리팹이 없거나 네트워크 객체를
        /// 포함하면 1회만 경고하고 생략한다.</summary>
        internal static void PlayFirstHeal(Vector3 pos, bool self = false)
        {
            // Unlike Play there is no throttle, only the distance cull for other players' heals.
            if (!self && Far(pos)) return; // 멀면 생략
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(FirstHealPrefab) : null;
            // 네트워크 객체가 붙은 프리팹은 생성하지 않는다.
            if (prefab == null || prefab.GetComponentInChildren<ZNetView>(true) != null)
            {
                // The one warning is spent only once ZNetScene exists, so calls made before the
                // scene is ready stay silent without using it up.
                if (!_firstHealWarned && ZNetScene.instance != null)
                {
                    _firstHealWarned = true;
                    Plugin.Log.LogWarning("[Rift] 첫 치유 효과음 프리팹 사용 불가(" + FirstHealPrefab + ") - 생략");
                }
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            UnityEngine.Object.Destroy(go, FirstHealLife);
        }

        private static bool _firstHealWarned;

        /// <summary>
        /// With no local player this returns false, so sounds are played rather than culled.
        /// </summary>
        private static bool Far(Vector3 pos)
        {
            if (Player.m_localPlayer == null) return false;
            // 수평 거리 40m 기준(높이 차이는 무시).
            Vector3 d = Player.m_localPlayer.transform.position - pos;
            d.y = 0f;
            // 1600 is 40 squared; comparing squared horizontal distance avoids a square root, e.g.
            // 30 m east plus 30 m north gives 1800 and is culled.
            return d.sqrMagnitude > 1600f;
        }

        /// <summary>
        /// Keys are a name or name plus "#self"; values are the Time.time of the last accepted
        /// play.
        /// </summary>
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        /// <summary>SFX별 볼륨, 최대 거리, 최소 재생 간격.</summary>
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            [RoleRise] = new Spec(1.00f, 120f, 3f),
            [RoleOccupy] = new Spec(0.7f, 40f, 0.3f),
            [RoleLock] = new Spec(0.9f, 60f, 0.15f),
            [VerdictHit] = new Spec(1.2f, 150f, 0.5f),
            [Block] = new Spec(0.9f, 60f, 0.15f),
            [ShadowRipple] = new Spec(0.7f, 50f, 0.3f),
            [Pincer] = new Spec(1.1f, 100f, 0.3f),
            [HealTick] = new Spec(0.55f, 40f, 0.25f),
            [LanternPick] = new Spec(0.8f, 50f, 0.2f),
            [Window] = new Spec(1.00f, 120f, 0.5f),
            [CrownCrack] = new Spec(0.8f, 100f, 0f),
            [CrownBreak] = new Spec(1.10f, 150f, 0.5f),
            [CrownBurst] = new Spec(1.2f, 150f, 0.5f),
            [DemoNotice] = new Spec(0.9f, 0f, 1f),
        };

        /// <summary>
        /// Volume is multiplied by the caller's scale before RiftVolume.Scale; a MaxDistance of 0
        /// makes NewSource play the clip as 2D; a MinInterval of 0 turns the throttle off.
        /// </summary>
        private struct Spec
        {
            internal readonly float Volume, MaxDistance, MinInterval;
            internal Spec(float volume, float maxDistance, float minInterval)
            { Volume = volume; MaxDistance = maxDistance; MinInterval = minInterval; }
        }

        /// <summary>
        /// Holds only successfully decoded clips.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names that could not be loaded, so Get returns null for them without retrying or logging
        /// again.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        /// <summary>본인 재생은 별도 키로 throttle한다.</summary>
        private const string SelfSuffix = "#self";

        /// <summary>
        /// The suffix is stripped only to find the Spec, so self and other plays share one interval
        /// but keep separate timestamps. A suppressed call does not update the time: with 0.15 s,
        /// plays at 10.00, 10.10 and 10.20 give play, skip, play. Unknown names have interval 0 and
        /// are never throttled.
        /// </summary>
        private static bool Throttled(string key)
        {
            string direction = key.EndsWith(SelfSuffix) ? key.Substring(0, key.Length - SelfSuffix.Length) : key;
            float min = Specs.TryGetValue(direction, out Spec spec) ? spec.MinInterval : 0f;
            if (min > 0f && LastPlayed.TryGetValue(key, out float last) && Time.time - last < min) return true;
            LastPlayed[key] = Time.time;
            return false;
        }

        private static void Play(string name, Vector3 pos, float volumeScale, bool self, bool exempt)
        {
            // Distance is checked before the throttle, so a culled call does not use up the next
            // allowed slot.
            if (!self && !exempt && Far(pos)) return;
            if (Throttled(self ? name + SelfSuffix : name)) return;
            AudioClip clip = Get(name);
            if (clip == null) return; // 리소스 누락/디코드 실패 → 무음 진행
            AudioSource src = NewSource(pos, clip, name, volumeScale, false);
            src.Play();
            // The extra 0.2 s lets playback finish before the object is removed.
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        /// <summary>본인 2D 재생.</summary>
        private static void Play2D(string name)
        {
            if (Throttled(name + SelfSuffix)) return;
            AudioClip clip = Get(name);
            if (clip == null) return;
            Player p = Player.m_localPlayer;
            // The position barely matters because the source is forced to 2D below; Vector3.zero
            // is used when there is no local player.
            AudioSource src = NewSource(p != null ? p.transform.position : Vector3.zero, clip, name, 1f, false);
            src.spatialBlend = 0f; // 본인 전용 2D
            src.Play();
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        private static AudioSource NewSource(Vector3 pos, AudioClip clip, string name, float volumeScale, bool loop)
        {
            // Names missing from Specs fall back to volume 0.8, 60 m and no interval.
            Spec spec = Specs.TryGetValue(name, out Spec s) ? s : new Spec(0.8f, 60f, 0f);
            GameObject go = new GameObject("Rift_MistRoleSfx");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(spec.Volume * volumeScale);
            src.spatialBlend = spec.MaxDistance > 0f ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDistance;
            // Unity needs maxDistance above the 8 m minDistance, so DemoNotice's 0 becomes 9.
            src.maxDistance = Mathf.Max(9f, spec.MaxDistance); // minDistance < maxDistance 보장
            src.loop = loop;
            return src;
        }

        // 내장 리소스에서 디코드해 캐시한다. 실패한 이름은 한 번만 경고하고 이후 건너뛴다.
        private static AudioClip Get(string name)
        {
            if (Cache.TryGetValue(name, out AudioClip cached)) return cached;
            if (Failed.Contains(name)) return null;
            AudioClip clip = null;
            string msg = null;
            string resource = "Rift.asset." + name + ".wav";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) msg = "[Rift] 역할 효과음 리소스 없음: " + resource + " - 이 소리 생략(이후 경고 생략)";
                    else
                    {
                        // The whole resource is copied into memory because Decode takes a byte
                        // array.
                        MemoryStream ms = new MemoryStream();
                        stream.CopyTo(ms);
                        clip = SealAudio.Decode(name, ms.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                msg = "[Rift] 역할 효과음 로드 실패(" + name + "): " + e.Message + " - 이 소리 생략(이후 경고 생략)";
            }
            // A null clip with no message means the stream was found but Decode returned null.
            if (clip == null)
            {
                // 다른 원인 메시지가 없으면 디코드 실패로 본다.
                if (Failed.Add(name)) Plugin.Log.LogWarning(msg ?? ("[Rift] 역할 효과음 디코드 실패: " + name + " - 이 소리 생략"));
                return null;
            }
            Cache[name] = clip;
            return clip;
        }
    }
}
