/*
 * Holds everything one run of the poison jar ritual needs: the boss, its network view, the skill's
 * parameter dictionary, the shared ritual state, the arena, and the stop and health-floor
 * settings. It also reads parameters by type with a fallback, and lists the arena players who
 * stand on the boss's level.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;

namespace Rift.Boss.Skills
{
    // 독 항아리 의식 한 번의 실행 문맥.
    internal sealed class JarCtx
    {
        internal BossPhaseController Owner;
        internal Character Boss;
        internal ZNetView NView;
        internal Dictionary<string, object> P;
        internal PoisonJarState S;
        internal ArenaLifecycleComponent Arena;
        internal double StopAt;
        internal float CheckRadius;
        internal bool BombEnabled = true;
        /// <summary>
        /// A negative value means unset, and Cycle then uses hpFloorWhileShielded instead.
        /// </summary>
        internal float HpFloor = -1f;

        internal float Num(string key, double fallback) => (float)RiftJson.GetNum(P, key, fallback);

        internal int Int(string key, int fallback) => RiftJson.GetInt(P, key, fallback);

        internal bool CanRun => MistSkillCommon.CanRun(Boss, StopAt);

        // 아레나 안에서 보스와 같은 층에 있는 유저만.
        internal List<Player> Players()
        {
            List<Player> players = MistSkillCommon.ArenaPlayers(Boss, Arena, CheckRadius);
            // With no boss there is no level to compare against, so the arena list is returned
            // unfiltered.
            if (Boss == null) return players;
            players.RemoveAll(p => !SwampSkillCommon.SameLevel(Boss.transform.position, p.transform.position));
            return players;
        }

        /// <summary>
        /// Linear search by player id; returns null when the id is not in the list.
        /// </summary>
        internal static Player Find(List<Player> players, long id)
        {
            foreach (Player p in players)
                if (p.GetPlayerID() == id) return p;
            return null;
        }
    }
}
