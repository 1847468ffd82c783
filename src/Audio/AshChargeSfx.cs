/*
 * Plays the four charge-slash cues at a world position, choosing on each call between an embedded
 * clip, a synthesized fallback or silence from a per-client config string. Bind creates Selected;
 * until it runs, every cue behaves as "on". Each public method hands Play a clip name and an
 * optional fallback delegate. Play reads the mode again on every call, so a changed setting
 * applies from the next sound.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>Sounds of the charge slash (line / lock / dash / wall crash).
    /// EN: "on" (default) uses the chosen ash_charge_* sounds, "legacy" is the
    ///     old synthesized sound, "none" is silent.  KO: 돌진 베기 소리. on(기본)는
    ///     고른 ash_charge_* 사운드, legacy는 예전 합성음, none은 무음.</summary>
    internal static class AshChargeSfx
    {
        /// <summary>
        /// These three strings are also the only values the config entry accepts.
        /// </summary>
        internal const string On = "on";
        internal const string Legacy = "legacy";
        internal const string None = "none";

        /// <summary>
        /// All four cues share this volume and hearing range.
        /// </summary>
        private const float Volume = 0.8f;
        private const float MaxDistance = 60f;

        /// <summary>
        /// Stays null until Bind runs, and Play treats null as "on".
        /// </summary>
        internal static ConfigEntry<string> Selected;

        internal static void Bind(ConfigFile config, string section)
        {
            Selected = config.Bind(section, "ashChargeSound", On,
                new ConfigDescription(
                    "EN: Sounds of the Ashlands Fader charge slash (warning line, " +
                    "lock, dash, wall crash): on (default: the chosen sounds), legacy " +
                    "(the old synthesized sounds), none (silent). Applies from the next " +
                    "sound. Per-client setting, not synced. / KO: 애쉬랜드 페이더 " +
                    "돌진 베기 소리(경고선, 고정, 돌진, 벽 충돌): on(기본: 고른 " +
                    "소리), legacy(예전 합성음), none(무음). 다음 소리부터 적용됩니다. " +
                    "각 클라이언트 설정이며 서버에서 동기화하지 않습니다.",
                    new AcceptableValueList<string>(On, Legacy, None)));
        }

        internal static void PlayTarget(Vector3 pos) =>
            Play("ash_charge_target", pos, null);

        /// <summary>
        /// seconds reaches only the synthesized fallback; the embedded clip plays as it is.
        /// </summary>
        internal static void PlayLock(Vector3 pos, float seconds) => Play("ash_charge_lock", pos,
            () => ProceduralAudio.PlayGroundChargeSfx(pos, seconds, 1f));

        internal static void PlayDash(Vector3 pos) => Play("ash_charge_dash", pos,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        internal static void PlayWall(Vector3 pos) => Play("ash_charge_wall", pos,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        private static void Play(string clip, Vector3 pos, System.Action legacy)
        {
            string mode = Selected != null ? Selected.Value : On;
            if (mode == None) return;
            // In "on" mode a false return from PlayEmbedded falls through to the fallback, so the
            // cue turns into the old sound instead of silence. "legacy" skips the embedded clip
            // entirely.
            if (mode != Legacy && SealAudio.PlayEmbedded(clip, pos, Volume, MaxDistance, 0f)) return;
            // PlayTarget passes no fallback, so it is silent in "legacy" mode and whenever the
            // embedded clip does not play.
            if (legacy == null) return;
            legacy();
        }
    }
}
