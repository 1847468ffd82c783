/*
 * Plays the roar cues. Three are positional and may fall back to synthesized sounds. The other two
 * are flat 2D cues for the local player's silence starting and ending. The mode comes from a
 * per-client config string that Bind creates and every call reads again, with null treated as
 * "on". The positional cues share one volume and differ only in hearing range and fallback.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>Roar sounds (warning / roar / your silence / silence ends / roar blocked).
    /// EN: "on" (default) uses the chosen sounds, "legacy" is the old synthesized
    ///     sound, "none" is silence.  KO: 포효 소리. on(기본)는 고른 소리,
    ///     legacy는 예전 합성음, none은 무음.</summary>
    internal static class AshRoarSfx
    {
        internal const string On = "on";
        internal const string Legacy = "legacy";
        internal const string None = "none";

        /// <summary>
        /// One volume serves every cue, both positional and 2D.
        /// </summary>
        private const float Volume = 0.8f;

        internal static ConfigEntry<string> Selected;

        internal static void Bind(ConfigFile config, string section)
        {
            Selected = config.Bind(section, "ashRoarSound", On,
                new ConfigDescription(
                    "EN: Sounds of the Ashlands Fader roar (warning, roar, your " +
                    "silence, silence ends, roar blocked): on (default: the chosen " +
                    "sounds), legacy (the old synthesized sounds), none (silent). " +
                    "Applies from the next sound. Per-client setting, not synced. / " +
                    "KO: 애쉬랜드 페이더 포효 소리(경고, 포효, 내 침묵, 침묵 풀림, " +
                    "포효 막음): on(기본: 고른 소리), legacy(예전 합성음), none(무음). " +
                    "다음 소리부터 적용됩니다. 각 클라이언트 설정이며 서버에서 " +
                    "동기화하지 않습니다.",
                    new AcceptableValueList<string>(On, Legacy, None)));
        }

        /// <summary>
        /// seconds goes only to the synthesized fallback.
        /// </summary>
        internal static void PlayWarn(Vector3 pos, float seconds) =>
            Play("ash_roar_warn", pos, 60f, () => ProceduralAudio.PlayGroundChargeSfx(pos, seconds, 1f));

        internal static void PlayBlast(Vector3 pos) => Play("ash_roar_blast", pos, 80f,
            () => ProceduralAudio.PlayLayeredWarningSfx(pos, 1f));

        /// <summary>
        /// The guard cue carries only 30 m and has no fallback, so "legacy" makes it silent.
        /// </summary>
        internal static void PlayGuard(Vector3 pos) =>
            Play("ash_roar_guard", pos, 30f, null);

        /// <summary>
        /// Played flat in 2D, so only the local player hears it, at the same level wherever they
        /// stand.
        /// </summary>
        internal static void PlaySilence() => Play2D("ash_roar_silence");

        internal static void PlayRelease() => Play2D("ash_roar_release");

        /// <summary>
        /// 2D cues play only in "on" mode. "legacy" and "none" are both silent, and a clip that
        /// fails to play has no fallback because the return value is ignored.
        /// </summary>
        private static void Play2D(string clip)
        {
            string mode = Selected != null ? Selected.Value : On;
            if (mode == On) SealAudio.PlayEmbedded2D(clip, Volume);
        }

        private static void Play(string clip, Vector3 pos, float maxDistance, System.Action legacy)
        {
            // Same selection as the other sfx classes: silence, then the embedded clip unless
            // "legacy", then the optional fallback.
            string mode = Selected != null ? Selected.Value : On;
            if (mode == None) return;
            if (mode != Legacy && SealAudio.PlayEmbedded(clip, pos, Volume, maxDistance, 0f)) return;
            if (legacy == null) return;
            legacy();
        }
    }
}
