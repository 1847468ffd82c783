using BepInEx.Configuration;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.Audio
{
    /// <summary>Sound for hitting a shielded Ashlands Fader.
    /// EN: The hit sound played while the boss shield is up is chosen from a config
    ///     value: c+b (default), c, b, none, legacy or a. The clips for the choice come
    ///     from AshP4Math and are played through SealAudio; the second layer starts
    ///     0.1 s after the first.  KO: 보호막 상태 보스를 때릴 때의 소리를 구성값으로
    ///     고른다. 클립 목록은 AshP4Math에서 받고 SealAudio로 재생하며, 두 번째 층은
    ///     0.1초 늦게 겹친다.</summary>
    internal static class AshShieldSfx
    {
        internal static ConfigEntry<string> Selected;

        /// <summary>Earliest time of the next hit sound.
        /// EN: Hits within 0.15 s of the last sound stay silent.  KO: 마지막 소리 뒤
        /// 0.15초 안의 타격은 소리를 내지 않는다.</summary>
        private static float _nextPlay;

        internal static void Bind(ConfigFile config, string section)
        {
            // Accepted values come from AshP4Math.ShieldSfxOptions, so the default "c+b" must stay
            // in that list.
            Selected = config.Bind(section, "ashShieldHitSound", "c+b",
                new ConfigDescription(
                    "EN: Sound played when you hit the Ashlands Fader while its shield " +
                    "is up: c+b (default: short high resonance, then soft-starting " +
                    "flame layered 0.1 s later), c (short high resonance only), b " +
                    "(soft-starting flame only), none (silent), legacy (the old " +
                    "ping), a (not included, silent). Applies from the next hit. Per-" +
                    "client setting, not synced. / KO: 애쉬랜드 페이더 보호막이 걸린 " +
                    "보스를 때릴 때 나는 소리: c+b(기본: 짧고 높은 울림 뒤 0.1초 늦게 " +
                    "부드러운 불꽃을 겹침), c(짧고 높은 울림만), b(부드러운 불꽃만), " +
                    "none(무음), legacy(예전 띵 소리), a(들어 있지 않아 무음). 다음 " +
                    "타격부터 적용됩니다. 각 클라이언트 설정이며 서버에서 동기화하지 " +
                    "않습니다.",
                    new AcceptableValueList<string>(AshP4Math.ShieldSfxOptions)));
        }

        /// <summary>Plays the layered hit sound at the given point.
        /// EN: Returns whether any layer played.
        /// KO: 지정 지점에서 겹침 재생하고, 하나라도 재생됐는지 돌려준다.</summary>
        internal static bool PlayHit(Vector3 pos)
        {
            // The cooldown is checked before the clip list is read.
            if (Time.time < _nextPlay) return false;
            string[] clips = AshP4Math.ShieldSfxClips(Selected != null ? Selected.Value : null);
            // A choice with no clips returns without starting the cooldown.
            if (clips.Length == 0) return false;
            // The cooldown starts even if every layer then fails to play. Example: hits at 1.00 s
            // and 1.10 s play one sound, and a hit at 1.16 s plays again.
            _nextPlay = Time.time + 0.15f;
            bool any = false;
            // Layer i starts i × 0.1 s late (0 s, then 0.1 s). The first layer plays at 0.8
            // volume, later layers at 0.65, all up to 60 m.
            for (int i = 0; i < clips.Length; i++)
                any |= SealAudio.PlayEmbedded(clips[i], pos, i == 0 ? 0.8f : 0.65f, 60f,
                    i * 0.1f);
            return any;
        }
    }
}
