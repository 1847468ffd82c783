/*
 * Logs diagnostics for hits that reach the local player while a boss is within 65 units. A Harmony
 * prefix on Character.RPC_Damage records the arriving damage, attacker, hit type and current
 * health, and a finalizer on the same method logs the health change and active status effects. The
 * two calls share static fields, with _pendingId linking a result line to its arrival, so Result
 * only logs after an Arrive that passed every filter. Hits without an attacker under 10 damage are
 * dropped, as are repeats of the same attacker and hit type within one second.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 보스 근처 로컬 플레이어 피격 진단.
    // RPC_Damage 진입 시 도착 피해를, 종료 시 체력 변화와 상태효과를 기록한다.
    internal static class AshPlayerHitProbe
    {
        private const float Range = 65f;
        private static int _seq;
        /// <summary>
        /// Sequence number of the arrival awaiting its result; 0 means none is pending, and Result
        /// clears it so each arrival is reported once.
        /// </summary>
        private static int _pendingId;
        private static float _hpBefore;
        private static float _arrived;
        private static string _attacker;
        private static string _type;
        /// <summary>
        /// Last logging time per "attacker|hitType" key, used for the one-second throttle; entries
        /// are never removed.
        /// </summary>
        private static readonly Dictionary<string, float> Last = new();

        private static bool Relevant(Character c)
        {
            var local = Player.m_localPlayer;
            if (local == null || !ReferenceEquals(c, local)) return false;
            var boss = BossSpawnProbe.Boss();
            return boss != null && Vector3.Distance(boss.transform.position, local.transform.position) <= Range;
        }

        internal static void Arrive(Character c, HitData hit)
        {
            // Cleared first so an early return or exception leaves no stale pending hit for Result
            // to report.
            _pendingId = 0;
            try
            {
                if (hit == null || !Relevant(c)) return;
                var att = hit.GetAttacker();
                var attName = att != null ? att.name : "(없음)";
                var arrived = hit.GetTotalDamage();
                if (att == null && arrived < 10f) return; // 공격자 없는 소액 피해 노이즈 제외
                var key = attName + "|" + hit.m_hitType;
                var now = Time.time;
                // Only logged hits update the timestamp, e.g. hits from one attacker at 10.2s and
                // 10.9s give one log, and a third at 11.3s is logged again.
                if (Last.TryGetValue(key, out var last) && now - last < 1f) return;
                Last[key] = now;
                _pendingId = ++_seq;
                _attacker = attName;
                _type = hit.m_hitType.ToString();
                _arrived = arrived;
                _hpBefore = c.GetHealth();
                var d = hit.m_damage;
                Plugin.Log.LogInfo($"[Rift] 유저 피격 진단(도착) #{_pendingId} [Postfix 미도달 가능]: 공격자={attName} hitType={_type} 도착합계={arrived:0.#} " +
                    $"(일반 {d.m_damage:0.#}/blunt {d.m_blunt:0.#}/slash {d.m_slash:0.#}/pierce {d.m_pierce:0.#}/fire {d.m_fire:0.#}/frost {d.m_frost:0.#}/" +
                    $"lightning {d.m_lightning:0.#}/poison {d.m_poison:0.#}/spirit {d.m_spirit:0.#}/chop {d.m_chop:0.#}/pickaxe {d.m_pickaxe:0.#}/nonPlayer {d.m_nonPlayer:0.#}) " +
                    $"SEhash={hit.m_statusEffectHash} 체력={_hpBefore:0.#}");
            }
            catch (System.Exception e)
            {
                _pendingId = 0;
                Plugin.Log.LogWarning($"[Rift] 유저 피격 진단 예외: {e.Message}");
            }
        }

        internal static void Result(Character c)
        {
            var id = _pendingId;
            if (id == 0) return;
            _pendingId = 0;
            try
            {
                if (c == null) return;
                var after = c.GetHealth();
                var sb = new StringBuilder();
                var ses = c.GetSEMan()?.GetStatusEffects();
                if (ses != null)
                    for (var i = 0; i < ses.Count; i++)
                    {
                        if (ses[i] == null) continue;
                        if (sb.Length > 0) sb.Append(',');
                        sb.Append(ses[i].name);
                    }
                // Marks the hit as nullified when health fell by less than 0.5 although at least
                // 10 damage arrived, e.g. 100 -> 99.8 after 25 arriving.
                var invalidated = _hpBefore - after < 0.5f && _arrived >= 10f;
                Plugin.Log.LogInfo($"[Rift] 유저 피격 진단(결과) #{id}: {(invalidated ? "[무효화됨] " : "")}공격자={_attacker} hitType={_type} 도착합계={_arrived:0.#} " +
                    $"체력 {_hpBefore:0.#}->{after:0.#} 부활무적={ArenaRespawnInvulnerability.Active(c)} SE={(sb.Length > 0 ? sb.ToString() : "-")}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] 유저 피격 진단 예외: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class AshPlayerHitProbePatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Character __instance, HitData hit) => AshPlayerHitProbe.Arrive(__instance, hit);

        /// <summary>
        /// A finalizer runs even if the original method throws or a prefix skips it, so each
        /// recorded arrival still gets its result line.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Character __instance) => AshPlayerHitProbe.Result(__instance);
    }
}
