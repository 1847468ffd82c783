using BepInEx.Configuration;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.Audio
{
    /// <summary>Sounds of Ashen Eclipse (P4L16): cast, brand mark/lock/burst, channel hum,
    /// the 3/2/1 count, blast and result.
    /// EN: "on" (default) for the chosen sounds, "legacy" for the old sounds, "none" for
    /// silence. KO: 잿빛 일식 소리. on(기본)는 고른 소리, legacy는 예전 소리, none은 무음.</summary>
    internal static class AshEclipseSfx
    {
        internal const string On = "on";
        internal const string Legacy = "legacy";
        internal const string None = "none";

        internal static ConfigEntry<string> Selected;

        /// <summary>
        /// Calls within 0.25 s of the last one in the same slot are merged into one sound.
        /// </summary>
        private const float OverlapCooldown = 0.25f; // 겹친 연사를 묶는다

        /// <summary>
        /// Slot 0 is for brands near the local player and slot 1 for all others. The -999 start
        /// puts the last play far in the past.
        /// </summary>
        private static readonly float[] MarkAt = { -999f, -999f };
        private static readonly float[] BurstAt = { -999f, -999f };
        /// <summary>
        /// Counts as "mine" within 3 m of the local player, compared squared (9).
        /// </summary>
        private const float MineRange = 3f;

        internal static void Bind(ConfigFile config, string section)
        {
            Selected = config.Bind(section, "ashEclipseSound", On,
                new ConfigDescription(
                    "EN: Sounds of the Ashlands Fader Ashen Eclipse (cast, brand " +
                    "mark/lock/burst, channel hum, 3-2-1 count, blast, result): on " +
                    "(default: the chosen sounds), legacy (the old sounds), none " +
                    "(silent). Applies from the next sound. Per-client setting, not " +
                    "synced. / KO: 애쉬랜드 페이더 잿빛 일식 소리(시전, 낙인 " +
                    "표시/고정/폭발, 채널 웅웅거림, 3-2-1 카운트, 대폭발, " +
                    "결과): on(기본: 고른 소리), legacy(예전 소리), none(무음). " +
                    "다음 소리부터 적용됩니다. 각 클라이언트 설정이며 서버에서 " +
                    "동기화하지 않습니다.",
                    new AcceptableValueList<string>(On, Legacy, None)));
        }

        private static string Mode => Selected != null ? Selected.Value : On;

        internal static void PlayCast(Vector3 pos) => Play("ash_eclipse_cast", pos, 1f, 100f,
            () => ProceduralAudio.PlayLayeredWarningSfx(pos, 1f));

        /// <summary>
        /// Only mark and burst go through the cooldown. Lock, cast and the other sounds play on
        /// every call.
        /// </summary>
        internal static void PlayMark(Vector3 pos)
        {
            if (Ready(MarkAt, pos)) Play("ash_eclipse_mark", pos, 0.8f, 50f, null);
        }

        internal static void PlayLock(Vector3 pos) =>
            Play("ash_eclipse_lock", pos, 0.8f, 50f, null);

        internal static void PlayBurst(Vector3 pos)
        {
            if (Ready(BurstAt, pos))
                Play("ash_eclipse_burst", pos, 0.9f, 50f,
                    () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));
        }

        internal static void PlayCount(Vector3 pos) => Play("raid_count_tick", pos, 1f, 90f,
            () => ProceduralAudio.PlayLayeredWarningSfx(pos, 1f));

        internal static void PlayBlast(Vector3 pos) => Play("ash_eclipse_blast", pos, 1f, 110f,
            () => ProceduralAudio.PlayGroundBurstSfx(pos, 1f));

        /// <summary>
        /// The result uses the shared seal clips with no legacy version, so it is silent in
        /// "legacy" mode.
        /// </summary>
        internal static void PlayResult(Vector3 pos, bool success) =>
            Play(success ? "seal_success" : "seal_fail", pos, 1.1f, 110f, null);

        // 낙인 소리는 내 위치 근처의 것과 다른 곳의 것을 따로 묶어, 겹친 호출은 건너뛴다.
        // Brand sounds near the local player and elsewhere keep separate cooldowns, so
        // overlapping calls within the cooldown are skipped.
        private static bool Ready(float[] lastAt, Vector3 pos)
        {
            var local = Player.m_localPlayer;
            // Without a local player, every brand counts as elsewhere.
            bool mine = local != null && (local.transform.position - pos).sqrMagnitude <= MineRange * MineRange;
            return AshP4Math.EclipseSfxReady(ref lastAt[mine ? 0 : 1], Time.time, OverlapCooldown);
        }

        /// <summary>The looping channel hum attached to the given parent.
        /// EN: Only plays when the choice is "on". KO: 선택이 on일 때만 재생한다.</summary>
        internal static void StartAmbient(Transform parent)
        {
            // The mode is checked only at start, so changing the setting later does not stop a hum
            // already playing. No handle is returned, and the hum ends when its parent is
            // destroyed.
            if (Mode != On) return;
            AudioClip clip = SealAudio.Clip("ash_eclipse_amb");
            if (clip == null) return;
            var go = new GameObject("Rift_AshEclipseAmb");
            go.transform.SetParent(parent, false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = RiftVolume.Scale(0.7f);
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            // With logarithmic rolloff, the hum is at full volume within 12 m and stops fading
            // beyond 90 m.
            source.minDistance = 12f;
            source.maxDistance = 90f;
            source.Play();
        }

        private static void Play(string clip, Vector3 pos, float volume, float maxDistance,
            System.Action legacy)
        {
            // A value other than "none" or "legacy" acts as "on". A clip that fails to play falls
            // back to the legacy sound, if one exists.
            string mode = Mode;
            if (mode == None) return;
            if (mode != Legacy && SealAudio.PlayEmbedded(clip, pos, volume, maxDistance, 0f)) return;
            if (legacy == null) return;
            legacy();
        }
    }
}
