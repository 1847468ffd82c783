using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Rift.Session
{
    /// <summary>
    /// 재접속 시 아레나에서 잃지 않은 버프(남은 수명)를 복원한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_RestoreBuffsPatch
    {
        /// <summary>
        /// StatusEffect.m_time에는 setter가 없다. AccessTools.Field로 캐시(리플렉션 최소화).
        /// </summary>
        private static readonly FieldInfo TimeField = AccessTools.Field(typeof(StatusEffect), "m_time");

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // 수명이 없는(ttl <= 0) 독 상태이상은 끝나지 않으므로 제거한다.
            SEMan seMan = __instance.GetSEMan();
            // GetSEMan may return null, so the poison lookup is null-conditional and the removal
            // runs only when a poison instance was found.
            StatusEffect poison = seMan?.GetStatusEffect(SEMan.s_statusEffectPoison);
            if (poison != null && poison.m_ttl <= 0f)
            {
                seMan.RemoveStatusEffect(poison, true);
            }

            // Take consumes the saved entries for this player; a null result means nothing was
            // kept, and the loop is skipped when ObjectDB is not ready.
            List<KeyValuePair<int, float>> buffs = Player_OnDeath_KeepBuffsPatch.Take(__instance.GetPlayerID());
            if (buffs == null || ObjectDB.instance == null)
            {
                return;
            }

            SEMan sem = __instance.GetSEMan();
            foreach (KeyValuePair<int, float> entry in buffs)
            {
                // Each entry maps a status effect hash to the seconds already elapsed before
                // death.
                StatusEffect template = ObjectDB.instance.GetStatusEffect(entry.Key);

                // 고정 수명이 없는 상태이상은 건너뛴다.
                if (template == null || !Player_OnDeath_KeepBuffsPatch.HasFixedTtl(template))
                {
                    continue;
                }

                // 새 인스턴스를 만들어 수명을 줄인다. (StatusEffect는 ScriptableObject라
                // 템플릿 m_ttl을 직접 고치면 ObjectDB에 저장된 원본까지 오염된다.)
                StatusEffect instance = sem.AddStatusEffect(template, resetTime: false);
                if (instance != null)
                {
                    // Setting m_time to ttl minus the saved value leaves exactly the remaining
                    // lifetime, e.g. ttl 600 with 600 saved as elapsed gives 0 remaining.
                    TimeField.SetValue(instance, template.m_ttl - entry.Value);
                }
            }
        }
    }
}
