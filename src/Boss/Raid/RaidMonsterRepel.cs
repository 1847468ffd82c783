using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Raid
{
    /// <summary>추가된 레이드 몬스터가 안전지대(ExclusionMargin) 안에 들어오면 밖으로 밀어낸다.
    /// EN: If an additional raid monster is inside a safe zone (plus ExclusionMargin), it is
    ///     moved just outside it. A monster targeting a player inside a safe zone switches to
    ///     the nearest player outside, so monsters do not hit across the safe-zone boundary.
    ///     Each client only handles the monsters whose ZDO it owns.</summary>
    internal sealed class RaidMonsterRepel : MonoBehaviour
    {
        /// <summary>
        /// Tick runs every 0.2 s, and the first run comes 0.2 s after Start.
        /// </summary>
        private const float TickSeconds = 0.2f;
        /// <summary>
        /// Extra distance past the margin, so a pushed monster lands clearly outside the zone
        /// rather than on its edge.
        /// </summary>
        private const float PushOutside = 0.5f;

        private BossPhaseController _owner;
        private float _margin = 1.5f;

        private void Start()
        {
            _owner = GetComponent<BossPhaseController>();
            // The margin is read once here, so a config change only affects components started
            // afterwards.
            _margin = (float)RaidGimmickConfig.Load().ExtraMonsters.ExclusionMargin;
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        private void OnDestroy()
        {
            CancelInvoke(nameof(Tick));
            // Zones are kept per boss, so they are dropped when this boss goes away.
            if (_owner != null) RaidZones.ClearFor(_owner);
        }

        private void Tick()
        {
            // Nothing to do while this boss has no zone.
            if (_owner == null || !RaidZones.Any(_owner)) return;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(transform.position);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (c.IsBoss()) continue;
                var zn = c.GetComponent<ZNetView>();
                // Only the client owning the ZDO moves or retargets a monster, so clients never
                // push the same monster against each other.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                if (c.GetComponent<BossPhaseController>() != null) continue; // another raid's own boss
                var ai = c.GetComponent<MonsterAI>();
                if (ai == null || !ai.enabled) continue;

                Vector3 pos = c.transform.position;
                // 이 아레나 바깥의 몬스터는 건드리지 않는다. Monsters outside this arena are left alone.
                if (arena != null && OutsideArena(pos, arena)) continue;

                if (RaidZones.TryGetPush(_owner, pos, _margin, out Vector3 center, out float radius))
                    PushOut(c, pos, center, radius, arena);
                RetargetIfNeeded(ai, c, arena);
            }
        }

        /// <summary>
        /// The check is horizontal only, with 2 m of slack past the floor edge so monsters at the
        /// rim still count as inside.
        /// </summary>
        private static bool OutsideArena(Vector3 pos, ArenaLifecycleComponent arena)
        {
            Vector3 center = arena.transform.position;
            Vector2 flat = new Vector2(pos.x - center.x, pos.z - center.z);
            return flat.magnitude > arena.FloorRadius + 2f;
        }

        private void PushOut(Character c, Vector3 pos, Vector3 center, float radius,
            ArenaLifecycleComponent arena)
        {
            // Outward direction from zone center; if exactly at center, pick an arbitrary one.
            Vector2 dir = new Vector2(pos.x - center.x, pos.z - center.z);
            if (dir.sqrMagnitude < 0.0001f) dir = Random.insideUnitCircle;
            dir = dir.normalized;
            // Example: zone radius 4 and margin 1.5 give a spot 4 + 1.5 + 0.5 = 6 m from the zone
            // center.
            float target = radius + _margin + PushOutside;
            Vector3 dest = new Vector3(center.x + dir.x * target, pos.y, center.z + dir.y * target);
            // The spot is clamped to 1 m inside the floor edge, so a push never moves a monster
            // off the arena.
            if (arena != null)
                dest = MountainSkillCommon.ClampInside(dest, arena.transform.position,
                    arena.FloorRadius - 1f);
            c.transform.position = dest;
            // The rigidbody is moved and stopped as well; otherwise physics would continue from
            // the old position and velocity.
            if (c.m_body != null)
            {
                c.m_body.position = dest;
                c.m_body.velocity = Vector3.zero;
            }
        }

        private void RetargetIfNeeded(MonsterAI ai, Character c, ArenaLifecycleComponent arena)
        {
            var cur = ai.GetTargetCreature() as Player;
            // Only a player target standing inside a zone triggers a retarget. Non-player targets
            // are kept.
            if (cur == null || !RaidZones.Inside(_owner, cur.transform.position, _margin)) return;
            // The search radius is twice the floor radius, or 100 m when no arena was found.
            float maxRange = (arena != null ? arena.FloorRadius : 50f) * 2f;
            Player best = null;
            float bestDist = maxRange;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || RaidZones.Inside(_owner, p.transform.position, _margin)) continue;
                float d = Vector3.Distance(p.transform.position, c.transform.position);
                // Strict comparison, so a player exactly at maxRange is never chosen.
                if (d >= bestDist) continue;
                bestDist = d;
                best = p;
            }
            // With no candidate, best is null and the monster drops its target.
            ai.m_targetCreature = best;
            ai.m_targetStatic = null;
            if (best != null) ai.m_lastKnownTargetPos = best.transform.position;
        }
    }
}
