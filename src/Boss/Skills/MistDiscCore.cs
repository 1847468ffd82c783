using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // One rotating sector disc: after charging and growing, its red sectors
    // swing half a turn out and back, then hold. Players in a red sector
    // take damage ticks and heal the boss; players outside the red sectors
    // damage the boss. Call Flush from the beat's exit path so the boss
    // health owed since the last settlement is applied.
    internal sealed class MistDiscCore
    {
        private const float TwoPi = (float)System.Math.PI * 2f;

        private readonly Character _boss;
        private readonly ZNetView _nview;
        private readonly Rift.Arena.ArenaLifecycleComponent _arena;
        /// <summary>
        /// Last hit time for each player ID, so each red-sector player is hit at most once per
        /// TickInterval.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, float> _lastHit = new System.Collections.Generic.Dictionary<long, float>();
        private readonly float _a0;
        private float _blueSeconds;
        private float _purpleSeconds;
        private float _bossTimer;

        internal readonly int Id;
        internal readonly Vector3 Center;
        internal readonly float FloorY;
        internal readonly int Sectors;                     // even: opposite pairs stay opposite
        internal readonly float ChargeSeconds;             // visible charge before the rotation
        internal readonly float GrowSeconds;
        internal readonly float RotateSeconds;             // per sweep leg
        internal float HoldSeconds;                        // still after the sweep
        internal readonly float LaneLength;
        internal readonly float TickInterval;
        internal readonly float SafeHeight;
        internal readonly double TickPercent;
        internal readonly double BlueDamageBossPercent;    // of boss max HP per player-second outside red
        internal readonly double PurpleHealBossPercent;

        internal float JudgeStart { get { return ChargeSeconds + GrowSeconds; } }
        /// <summary>
        /// Example with the defaults and a 1 s charge: 1 + 0.8 + 2 × 6 + 1 = 20.8 seconds.
        /// </summary>
        internal float Total { get { return JudgeStart + 2f * RotateSeconds + HoldSeconds; } } // out + back + hold

        internal MistDiscCore(Character boss, ZNetView nview, System.Collections.Generic.Dictionary<string, object> p, double defaultCharge, Rift.Arena.ArenaLifecycleComponent arena, float floorY, Vector3 center, int id, float rotateScale = 1f)
        {
            _boss = boss;
            _nview = nview;
            _arena = arena;
            FloorY = floorY;
            Center = center;
            Id = id;
            _a0 = StartAngle(id);
            int sectors = Mathf.Max(2, RiftJson.GetInt(p, "sectorCount", 8));
            // An odd count is rounded up, so 7 sectors becomes 8 and each sector keeps its
            // opposite partner.
            if ((sectors & 1) == 1)
            {
                sectors++;
            }
            Sectors = sectors;
            ChargeSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", defaultCharge));
            GrowSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
            // The cycle speed-up is applied before the 0.5 s floor, so no scale can make a leg
            // shorter than half a second.
            RotateSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rotateSeconds", 6.0) * rotateScale);
            HoldSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "holdSeconds", 1.0));
            LaneLength = Mathf.Max(1f, (float)RiftJson.GetNum(p, "laneLength", 28.0));
            TickInterval = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "tickInterval", 0.5));
            TickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.08);
            SafeHeight = (float)RiftJson.GetNum(p, "safeHeight", 1.2);
            BlueDamageBossPercent = RiftJson.GetNum(p, "blueDamageBossPercentPerSecond", 0.01);
            PurpleHealBossPercent = RiftJson.GetNum(p, "purpleHealBossPercentPerSecond", 0.02);
        }

        // The rotation gets faster with each cycle.
        internal static float CycleRotateScale(int cycleIndex)
        {
            // Example with the 6 s default: legs of 6, about 5.33 and 4.8 seconds for cycles 0, 1
            // and 2 onward.
            return cycleIndex <= 0 ? 1f : cycleIndex == 1 ? 0.88888896f : 0.8f;
        }

        // Per-core start angle (golden-ratio sequence) so successive cores
        // don't line up.
        internal static float StartAngle(int id)
        {
            // Example: id 1 starts at about 0.618 of a full turn, id 2 at about 0.236 of a turn.
            return id * 0.6180339f % 1f * TwoPi;
        }

        // The rotation: 0 while charging, out to +180 degrees, back to the
        // start, then still for the hold.
        private float Progress(float t)
        {
            float dt = t - JudgeStart;
            if (dt <= 0f) return 0f;
            if (dt < RotateSeconds) return dt / RotateSeconds;
            // Progress falls from 1 back to 0 on the return leg, so the disc ends where it
            // started.
            if (dt < 2f * RotateSeconds) return 2f - dt / RotateSeconds;
            return 0f;
        }

        internal void Step(float t, float now, float dt)
        {
            // Nothing is judged during the charge and growth, so no damage or boss health change
            // happens before the sweep.
            if (t < JudgeStart) return;
            float angle = _a0 + Mathf.PI * Progress(t);
            int blue = 0, purple = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                Vector3 p = player.transform.position;
                // Players outside the arena floor, beyond lane length from the centre, or above
                // safe height are not counted as either colour.
                if (_arena != null && SwampSkillCommon.Horizontal(p, _arena.transform.position) > _arena.FloorRadius + 2f) continue;
                if (SwampSkillCommon.Horizontal(p, Center) > LaneLength) continue;
                if (!PlainsSkillCommon.OnFloorSurface(player, FloorY, SafeHeight)) continue;
                float atan2 = Mathf.Atan2(p.z - Center.z, p.x - Center.x);
                if (!RageNovaSkill.IsRed(atan2, angle, Sectors, 0))
                {
                    blue++;
                    continue;
                }
                purple++;
                long key = player.GetPlayerID();
                float last;
                // Every red-sector player is counted toward the heal each frame, even on frames
                // when the damage tick is on cooldown.
                if (_lastHit.TryGetValue(key, out last) && now - last < TickInterval) continue;
                _lastHit[key] = now;
                SwampSkillCommon.Hit(_boss, _nview, player, TickPercent);
            }
            _blueSeconds += blue * dt;
            _purpleSeconds += purple * dt;
            _bossTimer += dt;
            // Boss health is settled about once a second instead of every frame.
            if (_bossTimer >= 1f) ApplyBossHealth();
        }

        internal void Flush()
        {
            // Leftover time under 0.05 s is not settled, and its totals carry over to the next
            // Step.
            if (_bossTimer > 0.05f) ApplyBossHealth();
        }

        private void ApplyBossHealth()
        {
            float blue = _blueSeconds, purple = _purpleSeconds;
            _bossTimer = 0f;
            // Totals are cleared before the ownership check, so a non-owner drops its share
            // instead of applying it later.
            _purpleSeconds = _blueSeconds = 0f;
            if (_boss == null || _boss.IsDead() || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            float max = _boss.GetMaxHealth();
            // Example with the defaults: 2 player-seconds in red and 3 outside give max × (0.04 −
            // 0.03), a heal of 1% of max health.
            float deltaHp = max * ((float)PurpleHealBossPercent * purple - (float)BlueDamageBossPercent * blue);
            if (deltaHp > 0f) _boss.Heal(deltaHp, true);
            else if (deltaHp < 0f) _boss.SetHealth(Mathf.Max(0f, _boss.GetHealth() + deltaHp));
        }
    }
}
