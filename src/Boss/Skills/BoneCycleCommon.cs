/*
 * Shared run state and helpers for a boss cycle of rotating ropes, beams and coloured sectors.
 * BoneCycleCtx carries the boss, its controller, arena and config, plus flags read by sub-steps.
 * Its Wait stops early once the boss can no longer run or Abort is set. Hold and Release use a
 * token counter so only the newest freeze loop stays active. BoneCycleCommon broadcasts event RPCs
 * and applies damage as a share of max health divided by the boss's attack multiplier.
 * BoneCycleMath models rotation as timed constant-speed segments, integrates them to angles and
 * tests sector and segment geometry.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 骨形魔杖的共享运行态和小工具
    internal sealed class BoneCycleCtx
    {
        internal BossPhaseController Owner;
        internal Character Boss;
        internal ZNetView NView;
        internal ArenaLifecycleComponent Arena;
        internal Dictionary<string, object> P;
        internal double StopAt;
        internal float CheckRadius;
        internal Vector3 Center, S;
        internal float FloorY;
        /// <summary>
        /// Reads a config number from P with a fallback, narrowed to float.
        /// </summary>
        internal float Num(string key, double fallback) => (float)RiftJson.GetNum(P, key, fallback);
        internal List<Player> LivePlayers()
        {
            var list = MistSkillCommon.ArenaPlayers(Boss, Arena, CheckRadius);
            // Builds a fresh list each call, keeping only arena players on the boss's level.
            if (Boss != null) list.RemoveAll(p => !SwampSkillCommon.SameLevel(Boss.transform.position, p.transform.position));
            return list;
        }
        internal bool Enraged, Abort, GimmickDone;
        internal bool CanRun => MistSkillCommon.CanRun(Boss, StopAt);
        /// <summary>
        /// Setting Abort makes every running Wait exit on its next frame.
        /// </summary>
        internal bool Alive => CanRun && !Abort;

        internal int Round, WatchGen;
        internal string AnimTrigger = "";
        internal float Radius = 30f;
        internal List<Player> Players = new List<Player>();

        /// <summary>
        /// Time advances by Time.deltaTime after each yielded frame; zero or negative seconds
        /// returns without yielding. An early exit looks like normal completion, so callers must
        /// recheck Alive.
        /// </summary>
        internal IEnumerator Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                if (!Alive) yield break;
                yield return null;
            }
        }

        // 暂停/恢复：Hold 按住(冻结 Boss)，Release 放开(恢复 AI)
        internal void Hold(float pausedUntil)
        {
            if (Owner == null) return;
            // The new token makes any earlier HoldRoutine fail its token check on its next pass
            // and stop.
            int mine = ++_hold;
            Owner.SkillsPausedUntil = pausedUntil;
            Owner.StartCoroutine(HoldRoutine(mine));
        }
        private IEnumerator HoldRoutine(int token)
        {
            var wait = new WaitForSeconds(0.25f);
            BaseAI ai = Boss != null ? Boss.GetComponent<BaseAI>() : null;
            Rigidbody body = Boss != null ? Boss.GetComponent<Rigidbody>() : null;
            // Re-applies the freeze every 0.25 s until a later Hold or Release changes the token,
            // or the boss dies or is gone; ai and body are fetched only once.
            while (token == _hold && Boss != null && !Boss.IsDead())
            {
                PoisonJarStun.Freeze(Boss, ai, body);
                yield return wait;
            }
        }
        internal void Release()
        {
            // Bumping the token ends any running HoldRoutine before the pause is cleared and the
            // AI is re-enabled for a living boss.
            _hold++;
            if (Owner != null) Owner.SkillsPausedUntil = 0f;
            BaseAI ai = Boss != null ? Boss.GetComponent<BaseAI>() : null;
            if (ai != null && Boss != null && !Boss.IsDead()) ai.enabled = true;
        }
        private int _hold;
    }

    internal static class BoneCycleCommon
    {
        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, Vector3 data)
        {
            // Broadcast to every client; silently skipped when the view is missing or invalid.
            if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, "Rift_BoneEvt", new object[] { id, type, pos, data });
        }
        internal static void PlayerEvt(ZNetView nview, long playerId, int code, float value)
        {
            if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, "Rift_BonePlayer", new object[] { playerId, code, value });
        }
        internal static void Taunt(Character boss, string key)
        {
            ZNetView nv = boss != null ? boss.GetComponent<ZNetView>() : null;
            // The text appears 5 units above the boss and only when called on the owner's machine.
            if (nv != null && nv.IsOwner()) DamageText.instance?.ShowText(DamageText.TextType.Bonus, boss.transform.position + Vector3.up * 5f, RiftSwampPhase3Texts.Get(key), false);
        }
        private static float AtkMult(ZNetView nview)
        {
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            // Defaults to 1 when the view or its ZDO is missing or the key is unset.
            return zdo != null ? zdo.GetFloat("Rift_AtkMult", 1f) : 1f;
        }
        internal static void HitFlat(Character boss, ZNetView nview, Player player, double percent)
        {
            if (player == null || player.IsDead() || boss == null) return;
            // For example, 200 max health, 0.2 and a multiplier of 2 give 20 damage; the
            // multiplier is floored at 0.01. The hit can be neither dodged nor blocked.
            float dmg = player.GetMaxHealth() * (float)percent / Mathf.Max(0.01f, AtkMult(nview));
            var hit = new HitData(dmg) { m_dodgeable = false, m_blockable = false, m_point = player.transform.position }; hit.SetAttacker(boss);
            player.Damage(hit);
            // Also broadcasts a hit effect slightly above the player.
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", new object[] { player.transform.position + Vector3.up * 0.3f });
        }
        // 本机玩家受伤
        internal static void LocalHit(Character boss, ZNetView nview, double percent)
        {
            // Same damage formula as HitFlat, but only for the local player and with no effect
            // broadcast.
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || boss == null) return;
            float dmg = local.GetMaxHealth() * (float)percent / Mathf.Max(0.01f, AtkMult(nview));
            var hit = new HitData(dmg) { m_dodgeable = false, m_blockable = false, m_point = local.transform.position }; hit.SetAttacker(boss);
            local.Damage(hit);
        }
    }

    // 速度曲线 + 颜色扇区 的纯数学
    internal static class BoneCycleMath
    {
        /// <summary>
        /// Dur is in seconds and DegPerSec is signed, so a negative speed rotates the other way.
        /// </summary>
        internal struct Seg { internal float Dur, DegPerSec; internal Seg(float dur, float degPerSec) { Dur = dur; DegPerSec = degPerSec; } }

        // 射线条数(1~4)
        internal static int RopeBarCount(Dictionary<string, object> p) => Mathf.Clamp(RiftJson.GetInt(p, "ropeBarCount", 2), 1, 4);
        internal static float RopeBarAngleDeg(Dictionary<string, object> p) => (float)RiftJson.GetNum(p, "ropeBarAngleDeg", 90.0);

        internal static List<Seg> RopeSegs(Dictionary<string, object> p, bool enraged)
        {
            // For example, enraged with default scales k is 1.25, so the first rope speed becomes
            // 45 deg/s.
            float k = (enraged ? (float)RiftJson.GetNum(p, "enrageRopeSpeedScale", 1.25) : 1f) * (float)RiftJson.GetNum(p, "speedScale", 1.0);
            var segs = new List<Seg>
            {
                new Seg((float)RiftJson.GetNum(p, "ropeTime1", 7.0), (float)RiftJson.GetNum(p, "ropeSpeed1", 36.0) * k),
                new Seg((float)RiftJson.GetNum(p, "ropeTime2", 7.0), (float)RiftJson.GetNum(p, "ropeSpeed2", 56.0) * k),
                new Seg((float)RiftJson.GetNum(p, "ropeReverseStop", 0.8), 0f),
                new Seg((float)RiftJson.GetNum(p, "ropeTime3", 6.0), (float)RiftJson.GetNum(p, "ropeSpeed3", -76.0) * k)
            };
            // The enrage segment is appended without k.
            if (enraged) segs.Add(new Seg((float)RiftJson.GetNum(p, "enrageRopeTime4", 4.0), (float)RiftJson.GetNum(p, "enrageRopeSpeed4", 96.0)));
            return segs;
        }
        internal static List<Seg> BeamSegs(Dictionary<string, object> p, bool enraged)
        {
            // Beams use only the enrage scale; speedScale does not apply to them.
            float k = enraged ? (float)RiftJson.GetNum(p, "enrageBeamSpeedScale", 1.2) : 1f;
            return new List<Seg>
            {
                new Seg((float)RiftJson.GetNum(p, "beamTime1", 7.0), (float)RiftJson.GetNum(p, "beamSpeed1", 16.0) * k),
                new Seg((float)RiftJson.GetNum(p, "beamReverseStop", 1.0), 0f),
                new Seg((float)RiftJson.GetNum(p, "beamTime2", 8.0), (float)RiftJson.GetNum(p, "beamSpeed2", -20.5) * k)
            };
        }

        internal static int Sectors(Dictionary<string, object> p, bool enraged)
        {
            // At least 2, and odd counts are rounded up, so 7 becomes 8 and 9 becomes 10.
            int n = Mathf.Max(2, RiftJson.GetInt(p, enraged ? "enrageSectorCount" : "sectorCount", enraged ? 10 : 8));
            return (n & 1) == 0 ? n : n + 1; // 偶数
        }
        /// <summary>
        /// Integrates the segments to the angle after u seconds. With default non-enraged ropes, u
        /// = 10 gives 36·7 + 56·3 = 420 degrees; past the last segment the total stays fixed.
        /// </summary>
        internal static float ProfileDeg(float u, IList<Seg> segs)
        {
            float sum = 0f;
            if (u <= 0f) return 0f;
            foreach (Seg s in segs)
            {
                float d = Mathf.Min(u, s.Dur);
                sum += s.DegPerSec * d;
                u -= d;
                if (u <= 0f) break;
            }
            return sum;
        }
        internal static float OmegaDeg(float u, IList<Seg> segs)
        {
            // A time exactly on a boundary takes the next segment's speed; beyond the end the
            // speed is 0.
            if (u < 0f) return 0f;
            foreach (Seg s in segs)
            {
                if (u < s.Dur) return s.DegPerSec;
                u -= s.Dur;
            }
            return 0f;
        }
        /// <summary>
        /// Default non-enraged ropes total 7 + 7 + 0.8 + 6 = 20.8 s.
        /// </summary>
        internal static float TotalSeconds(IList<Seg> segs) { float t = 0f; foreach (Seg s in segs) t += s.Dur; return t; }

        /// <summary>
        /// Maps any angle into [-π/2, π/2), so angles π apart wrap to the same value; for example,
        /// 3π/4 becomes -π/4.
        /// </summary>
        internal static float WrapHalfPi(float a) => Mathf.Repeat(a + Mathf.PI * 0.5f, Mathf.PI) - Mathf.PI * 0.5f;
        // 距最近扇区边界的度数；不在红区返回 -1
        internal static float RedDepthDeg(float phi, float a, int sectors)
        {
            if (!RageNovaSkill.IsRed(phi, a, sectors, 0)) return -1f;
            float step = Mathf.PI * 2f / sectors;
            // r is the offset inside the current sector measured from a. With 8 sectors the step
            // is 45°, so phi - a = 100° gives r = 10° and a depth of 10°.
            float r = Mathf.Repeat(phi - a, Mathf.PI * 2f) % step;
            return Mathf.Min(r, step - r) * Mathf.Rad2Deg;
        }
        // 线段 s→p 被点 c 半径 r 截断？
        internal static bool SegmentBlocked(Vector2 s, Vector2 p, Vector2 c, float r)
        {
            Vector2 d = p - s; float den = d.sqrMagnitude;
            // Segments shorter than 0.5 units are treated as unblocked.
            if (den < 0.25f) return false;
            float t = Vector2.Dot(c - s, d) / den;
            // Only the middle 96 % of the segment counts, so a circle beyond either end does not
            // block.
            if (t <= 0.02f || t >= 0.98f) return false;
            // Blocked when the closest point on the segment lies within r of c.
            return (s + d * t - c).magnitude <= r;
        }
    }
}
