/*
 * Decides, for each attack check, whether a player is sheltered by a blocking player. Holders are
 * players who blocked within the grace window and face the boss, limited to tank roles when any
 * tank is present. Protects rebuilds the holder list at most every 0.04 s, then accepts a holder
 * themself or anyone inside the cone each holder casts away from the boss. Shelters adds a
 * per-player event on success, while Begin and End only show and clear a marker on the tank
 * nearest the boss. The geometry lives in MistShieldShadowMath as pure functions.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 방패 그림자. 막 블록했고 보스를 바라보는 사람(탱커가 있으면 탱커만)이 방패를 든다.
    /// 방패를 든 사람 자신과, 그 사람 뒤쪽(보스에서 멀어지는 방향)의 부채꼴 안에 선 사람은 적중을 막는다.
    /// </summary>
    internal sealed class MistShieldShadow
    {
        private readonly BossPhaseController _owner;
        private readonly Character _boss;
        private readonly ZNetView _nview;
        private readonly ArenaLifecycleComponent _arena;
        private readonly float _arenaRadius;
        /// <summary>
        /// Cone half-angle in degrees and reach in world units, defaulting to 25 and 6.
        /// </summary>
        private readonly float _halfAngle;
        private readonly float _length;
        /// <summary>
        /// The facing threshold and block grace are read through PincerCfg from the mist_pincer
        /// phase parameters.
        /// </summary>
        private readonly float _facingDot;
        private readonly long _graceMs;

        private bool _started;
        private readonly List<Holder> _holders = new List<Holder>();
        /// <summary>
        /// Starting at -1 forces a snapshot on the first Protects call.
        /// </summary>
        private float _snapTime = -1f;

        private struct Holder
        {
            internal long Id;
            internal Vector3 Pos;
        }

        internal MistShieldShadow(BossPhaseController owner, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, float arenaRadius, Dictionary<string, object> ringsParams)
        {
            _owner = owner;
            _boss = boss;
            _nview = nview;
            _arena = arena;
            _arenaRadius = arenaRadius;
            _halfAngle = (float)RiftJson.GetNum(ringsParams, "shadowHalfAngle", 25);
            _length = (float)RiftJson.GetNum(ringsParams, "shadowLength", 6);
            PincerCfg pincer = new PincerCfg(owner.PhaseParams("mist_pincer", 0.4));
            _facingDot = pincer.FacingDot;
            _graceMs = pincer.BlockGraceMs;
        }

        /// <summary>
        /// Players missing from the role table count as role 0, which IsTankRole treats as not a
        /// tank.
        /// </summary>
        private int RoleOf(Player p) => _owner.Roles.Roles.TryGetValue(p.GetPlayerID(), out int r) ? r : 0;

        internal void Begin()
        {
            // 보스에 가장 가까운 탱커(거리가 같으면 id가 작은 쪽)에게 방패 표시를 켠다.
            Player nearest = null;
            float best = float.MaxValue;
            foreach (Player p in MistRolesSkill.Targets(_boss, _arena, _arenaRadius))
            {
                if (!MistShieldShadowMath.IsTankRole(RoleOf(p))) continue;
                float d = SwampSkillCommon.Horizontal(p.transform.position,
                    _boss.transform.position);
                if (d < best || (d == best && nearest != null
                    && p.GetPlayerID() < nearest.GetPlayerID()))
                {
                    nearest = p;
                    best = d;
                }
            }
            // With no tank, no marker is shown and _started stays false, so End sends nothing.
            if (nearest == null) return;
            _started = true;
            MistSkillCommon.Evt(_nview,
                MistRoleLogic.PlayerHash(nearest.GetPlayerID()),
                130, nearest.transform.position, 1f);
        }

        internal void End()
        {
            // 방패 표시를 끈다.
            if (!_started) return;
            _started = false;
            // The clearing event uses id 0 and the boss position, or the origin if the boss is
            // gone, not the tank's id.
            MistSkillCommon.Evt(_nview, 0, 130,
                _boss != null ? _boss.transform.position : Vector3.zero, 0f);
        }

        internal bool Shelters(Player player)
        {
            // Same test as Protects, plus an event at the sheltered player's position.
            if (!Protects(player)) return false;
            MistSkillCommon.Evt(_nview, MistRoleLogic.PlayerHash(player.GetPlayerID()),
                131, player.transform.position, 0f);
            return true;
        }

        internal bool Protects(Player player)
        {
            if (player == null || _boss == null) return false;
            // Many Protects calls within 0.04 s share one snapshot, so holder positions may be up
            // to that old.
            if (Time.time - _snapTime > 0.04f) Snapshot();
            Vector3 b = _boss.transform.position;
            Vector3 t = player.transform.position;
            long id = player.GetPlayerID();
            foreach (Holder h in _holders)
            {
                // A holder is protected wherever they stand, before any cone test.
                if (h.Id == id) return true;
                if (MistShieldShadowMath.InShadow(h.Pos.x, h.Pos.z, b.x, b.z, t.x, t.z,
                    _halfAngle, _length))
                    return true;
            }
            return false;
        }

        private void Snapshot()
        {
            // 짧은 간격으로 방패를 든 사람을 다시 모은다.
            _snapTime = Time.time;
            _holders.Clear();
            List<Player> players = MistRolesSkill.Targets(_boss, _arena, _arenaRadius);
            // anyTank is checked over all targets, not only blockers, so a present but idle tank
            // still bars non-tanks from holding.
            bool anyTank = false;
            foreach (Player p in players)
                if (MistShieldShadowMath.IsTankRole(RoleOf(p))) { anyTank = true; break; }
            Vector3 b = _boss.transform.position;
            foreach (Player p in players)
            {
                if (!MistShieldShadowMath.Eligible(RoleOf(p), anyTank)) continue;
                Vector3 pos = p.transform.position;
                Vector3 f = p.transform.forward;
                bool facing = MistBlockMath.Facing(f.x, f.z, pos.x, pos.z, b.x, b.z, _facingDot);
                if (!MistShieldShadowMath.Active(MistBlockWatch.Recent(p, _graceMs), facing))
                    continue;
                _holders.Add(new Holder { Id = p.GetPlayerID(), Pos = pos });
            }
        }
    }

    internal static class MistShieldShadowMath
    {
        /// <summary>탱커 역할(1, 7)인가.</summary>
        internal static bool IsTankRole(int role) => role == 1 || role == 7;

        /// <summary>탱커가 있으면 탱커만, 없으면 누구나 방패를 들 수 있다.</summary>
        internal static bool Eligible(int role, bool anyTank) => anyTank ? IsTankRole(role) : true;

        /// <summary>블록 최근(유예) AND 보스를 바라봄.</summary>
        internal static bool Active(bool blockRecent, bool facingBoss) => blockRecent & facingBoss;

        /// <summary>
        /// 그림자: 방패 든 사람(tx, tz)에서 보스 반대 방향으로 뻗는 부채꼴(반각 halfAngleDeg, 길이 length) 안의 점인가.
        /// </summary>
        internal static bool InShadow(double tx, double tz, double bossX, double bossZ,
            double px, double pz, double halfAngleDeg, double length)
        {
            // e points from the boss to the holder. For boss (0,0), holder (0,5) and point (1,8):
            // d = (1,3), dist ≈ 3.16 ≤ 6, cos = 15 / (3.16 × 5) ≈ 0.949, angle ≈ 18.4° ≤ 25, so
            // the point is shadowed.
            double ex = tx - bossX, ez = tz - bossZ;
            double lenE = System.Math.Sqrt(ex * ex + ez * ez);
            // A holder standing on the boss gives no direction, so nobody is in that holder's
            // shadow.
            if (lenE < 1e-9) return false;
            double dx = px - tx, dz = pz - tz;
            double dist = System.Math.Sqrt(dx * dx + dz * dz);
            if (dist > length + 1e-9) return false;
            if (dist < 1e-9) return true; // 방패 든 사람이 서 있는 곳
            double cos = (dx * ex + dz * ez) / (dist * lenE);
            // Clamped because rounding can push the ratio just past ±1, where Acos returns NaN.
            cos = System.Math.Max(-1.0, System.Math.Min(1.0, cos));
            double angle = System.Math.Acos(cos) * 180.0 / System.Math.PI;
            return angle <= halfAngleDeg + 1e-9;
        }
    }
}
