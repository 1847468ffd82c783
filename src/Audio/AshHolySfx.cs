using BepInEx.Configuration;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.Audio
{
    /// <summary>Holy zone sounds: the zone appears, the gauge loop, leave/return,
    /// round success, all rounds done, fail.
    /// EN: "on" (default) uses the chosen ash_holy_* sounds, "legacy" is the old sounds,
    ///     "none" is silence.  KO: 성소 소리(생성·게이지 루프·이탈/재개·라운드
    ///     성공·전부 완료·실패). on=고른 소리, legacy=예전 소리, none=무음.</summary>
    internal static class AshHolySfx
    {
        internal const string On = "on";
        internal const string Legacy = "legacy";
        internal const string None = "none";

        internal static ConfigEntry<string> Selected;

        /// <summary>
        /// Null before Bind, and read as "on".
        /// </summary>
        private static string Mode => Selected != null ? Selected.Value : On;

        internal static void Bind(ConfigFile config, string section)
        {
            Selected = config.Bind(section, "ashHolySound", On,
                new ConfigDescription(
                    "EN: Sounds of the Ashlands Fader holy zone (zone appears, gauge " +
                    "loop, leave/return, round success, all rounds done, fail): on " +
                    "(default: the chosen sounds), legacy (the old sounds), none " +
                    "(silent). Applies from the next sound. Per-client setting, not " +
                    "synced. / KO: 애쉬랜드 페이더 정화 지역 소리(지역 생성, 게이지 루프, " +
                    "벗어남/재개, 라운드 성공, 전부 완료, 실패): on(기본: 고른 소리), " +
                    "legacy(예전 소리), none(무음). 다음 소리부터 적용됩니다. " +
                    "각 클라이언트 설정이며 서버에서 동기화하지 않습니다.",
                    new AcceptableValueList<string>(On, Legacy, None)));
        }

        /// <summary>
        /// Create, break, resume and fail have no legacy sound, so they are silent in "legacy" mode
        /// and when the clip cannot play.
        /// </summary>
        internal static void PlayCreate(Vector3 pos) =>
            Play("ash_holy_create", pos, 0.9f, 80f, null);

        internal static void PlayBreak(Vector3 pos) =>
            Play("ash_holy_break", pos, 0.9f, 60f, null);

        internal static void PlayResume(Vector3 pos) =>
            Play("ash_holy_resume", pos, 1f, 60f, null);

        internal static void PlayFail(Vector3 pos) =>
            Play("ash_holy_fail", pos, 1f, 90f, null);

        /// <summary>
        /// done picks the all-rounds clip, otherwise the single-round clip. Both share the same
        /// legacy burst.
        /// </summary>
        internal static void PlayRestore(Vector3 pos, bool done) => Play(
            done ? "ash_holy_done" : "ash_holy_ok", pos, 1f, 110f,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        /// <summary>The gauge loop attached to the given parent.
        /// EN: Only plays when the choice is "on"; otherwise returns null. KO: 선택이 on일 때만 재생하고, 아니면 null.</summary>
        internal static AudioSource StartLoop(Transform parent)
        {
            // The caller owns the returned source and must handle null (mode not "on", or clip
            // missing). Because the mode is read only here, a running loop keeps playing after the
            // setting changes.
            if (Mode != On) return null;
            AudioClip clip = SealAudio.Clip("ash_holy_hold");
            if (clip == null) return null;
            var go = new GameObject("Rift_AshHolyLoop");
            go.transform.SetParent(parent, false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = RiftVolume.Scale(0.55f);
            // A pitch of 0.85 also slows the loop playback by the same factor.
            source.pitch = 0.85f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // Full volume within 6 m, and no further fading beyond 50 m.
            source.minDistance = 6f;
            source.maxDistance = 50f;
            source.Play();
            return source;
        }

        private static void Play(string clip, Vector3 pos, float volume, float maxDistance,
            System.Action legacy)
        {
            // A value other than "none" or "legacy" acts as "on". In "on", a clip that fails to
            // play falls back to the legacy sound.
            string mode = Mode;
            if (mode == None) return;
            if (mode != Legacy && SealAudio.PlayEmbedded(clip, pos, volume, maxDistance, 0f)) return;
            if (legacy == null) return;
            legacy();
        }
    }
}
