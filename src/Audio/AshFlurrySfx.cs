/*
 * Plays the four flurry cues at a position, picking an embedded ash_flurry_* clip, a synthesized
 * fallback or silence from a per-client config string that is read on every call. Each public
 * method supplies its own volume, hearing range and optional fallback delegate to Play. Bind must
 * run to create Selected; before that, every cue acts as "on".
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>P3 광폭 연타 소리: 기 모으기 / 격자 경고 / 할퀴기 / 물기.
    /// EN: "on" (default) uses the chosen ash_flurry_* sounds, "legacy" is the old
    ///     synthesized sound, "none" is silent.  KO: on(기본)=고른 연타 소리,
    ///     legacy=예전 합성음, none=무음.</summary>
    internal static class AshFlurrySfx
    {
        internal const string On = "on";
        internal const string Legacy = "legacy";
        internal const string None = "none";

        /// <summary>
        /// Volume for the cast, claw and bite cues.
        /// </summary>
        private const float Volume = 0.8f;
        /// <summary>
        /// The strike warning is quieter than the other cues, at 0.55 against 0.8.
        /// </summary>
        private const float WarnVolume = 0.55f;

        /// <summary>
        /// Null until Bind runs; Play then falls back to "on".
        /// </summary>
        internal static ConfigEntry<string> Selected;

        internal static void Bind(ConfigFile config, string section)
        {
            Selected = config.Bind(section, "ashFlurrySound", On,
                new ConfigDescription(
                    "EN: Sounds of the Ashlands Fader frenzied flurry (cast, strike " +
                    "warning, claw swipe, bite): on (default: the chosen sounds), legacy " +
                    "(the old synthesized sounds), none (silent). Applies from the next " +
                    "sound. Per-client setting, not synced. / KO: 애쉬랜드 페이더 " +
                    "광폭 연타 소리(시전, 타격 경고, 발톱 할퀴기, 물기): on(기본: 고른 " +
                    "소리), legacy(예전 합성음), none(무음). 다음 소리부터 적용됩니다. " +
                    "각 클라이언트 설정이며 서버에서 동기화하지 않습니다.",
                    new AcceptableValueList<string>(On, Legacy, None)));
        }

        /// <summary>
        /// The cast fallback is a synthesized charge given a fixed 0.5 duration.
        /// </summary>
        internal static void PlayCast(Vector3 pos) => Play("ash_flurry_cast", pos, Volume, 60f,
            () => ProceduralAudio.PlayGroundChargeSfx(pos, 0.5f, 1f));

        /// <summary>
        /// No fallback here, so the warning stays silent under "legacy" or when the embedded clip
        /// does not play.
        /// </summary>
        internal static void PlayWarn(Vector3 pos) =>
            Play("ash_flurry_warn", pos, WarnVolume, 40f, null);

        internal static void PlayClaw(Vector3 pos) => Play("ash_flurry_claw", pos, Volume, 50f,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        internal static void PlayBite(Vector3 pos) => Play("ash_flurry_bite", pos, Volume, 60f,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        private static void Play(string clip, Vector3 pos, float volume, float maxDistance,
            System.Action legacy)
        {
            string mode = Selected != null ? Selected.Value : On;
            if (mode == None) return;
            // A false return from PlayEmbedded in "on" mode drops through to the fallback
            // delegate, if any.
            if (mode != Legacy && SealAudio.PlayEmbedded(clip, pos, volume, maxDistance, 0f)) return;
            if (legacy == null) return;
            legacy();
        }
    }
}
