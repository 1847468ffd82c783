using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 현재 활성 보스에 대한 플레이어별 누적 피해 기록기.
    /// 보스 소유자 인스턴스에서만 기록한다.
    /// </summary>
    internal static class MistDamageLog
    {
        /// <summary>
        /// Static and keyed by player ID, so it holds damage for one active boss at a time.
        /// </summary>
        private static readonly Dictionary<long, float> Map = new Dictionary<long, float>();
        private static string _bossKey;

        internal static string KeyOf(ZNetView nview)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null ? zdo.m_uid.ToString() : null;
        }

        /// <summary>
        /// 기록 조건: 기록기 활성, 플레이어 공격자, 보스 소유자 인스턴스, 현재 활성 보스와 일치.
        /// </summary>
        internal static void Record(Character target, HitData hit)
        {
            if (!Active || target == null || hit is null) return;
            // 플레이어 공격자만 기록한다
            if (!(hit.GetAttacker() is Player pl) || pl == null) return;
            ZNetView nview = target.GetComponent<ZNetView>();
            // Records only on the instance owning the target.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            RecordCore(KeyOf(nview), pl.GetPlayerID(), hit.GetTotalDamage());
        }

        internal static bool Active => _bossKey != null;

        /// <summary>
        /// 기록을 비우고 보스 키 기준으로 새로 연다. 빈 키면 비활성이 된다.
        /// </summary>
        internal static void Begin(string bossKey)
        {
            Map.Clear();
            // An empty or null key leaves the log inactive, and Record ignores every hit.
            _bossKey = string.IsNullOrEmpty(bossKey) ? null : bossKey;
        }

        internal static void End()
        {
            Map.Clear();
            _bossKey = null;
        }

        /// <summary>플레이어의 누적 피해. 기록이 없으면 0.</summary>
        internal static float Total(long playerId) => Map.TryGetValue(playerId, out float v) ? v : 0f;
        /// <summary>
        /// Returns the live map, not a copy; Begin and End clear it.
        /// </summary>
        internal static IReadOnlyDictionary<long, float> All => Map;

        /// <summary>
        /// 합계(현재 Map)에 가중치를 곱해 보정 합계를 만든다. weightOf 가 null 이면 항등(보정 없음).
        /// 가중치가 NaN/음수인 항목은 제외한다.
        /// </summary>
        internal static float Weighted(System.Func<long, float> weightOf)
            => Weighted(Map, weightOf);

        /// <summary>
        /// Example: {A:100, B:50} with weights 1.5 and -1 gives 150, because B's negative weight is
        /// skipped.
        /// </summary>
        internal static float Weighted(IReadOnlyDictionary<long, float> map,
            System.Func<long, float> weightOf)
        {
            float sum = 0f;
            foreach (var kv in map)
            {
                float w = weightOf != null ? weightOf(kv.Key) : 1f;
                if (float.IsNaN(w) || w < 0f) continue;
                sum += kv.Value * w;
            }
            return sum;
        }

        internal static bool Accumulate(Dictionary<long, float> map, long playerId, float amount)
        {
            // NaN, infinite, zero and negative amounts are rejected, so a total never goes down.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return false;
            float cur;
            // A missing entry leaves cur at 0.
            map.TryGetValue(playerId, out cur);
            map[playerId] = cur + amount;
            return true;
        }

        /// <summary>
        /// Two null keys never match.
        /// </summary>
        internal static bool MatchesBoss(string activeKey, string targetKey)
            => activeKey != null && targetKey != null && activeKey == targetKey;

        /// <summary>활성 보스키와 대상 보스키가 일치하면 기록하고 true.</summary>
        internal static bool RecordCore(string targetKey, long attackerId, float amount)
        {
            if (!MatchesBoss(_bossKey, targetKey)) return false;
            return Accumulate(Map, attackerId, amount);
        }
    }
}
