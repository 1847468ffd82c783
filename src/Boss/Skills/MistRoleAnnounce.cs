/*
 * Broadcasts a battle-situation notice: Send puts the situation code in the event id and the role
 * number in the value, at the boss position.
 */
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 지면안개의 전투 상황 안내 — 보스 오너가 상황과 역할 번호를 이벤트로 방송한다.
    internal static class MistRoleAnnounce
    {
        internal const int EventType = 61;
        internal const int HealerStartHpEvent = 62;

        internal const int Chosen = 1;
        internal const int BattleStart = 2;
        internal const int BattleClear = 3;
        internal const int BattleFail = 4;
        internal const int HealerWave = 5;

        internal static void Send(Character boss, int situation, int role)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Does nothing unless the boss has a valid view that this peer owns.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            MistSkillCommon.Evt(nview, situation, EventType, boss.transform.position, role);
        }
    }
}
