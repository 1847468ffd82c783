/*
 * Runs a per-boss timed demo window, a rotating sector disc that trades player position for boss
 * health, and random egg placement. MistDemoGate stores the window in the boss ZDO as
 * "phase:startMs", or "phase:-1" once ended. While the window runs it sets a value under
 * "Rift_HpFloor" and keeps one polling coroutine per boss that ends the window when time runs out.
 * MistDemoMath holds the parsing, timing and start/resume decision rules the gate uses.
 * MistDiscCore counts player-seconds in blue and purple sectors and turns them into boss damage or
 * heal, and it reads MistDemoGate.KeepPurpleHeal and the floor key to decide whether purple heal
 * applies. MistEggFieldMath samples spaced spots inside a circle and picks an egg count by player
 * number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistDemoGate
    {
        internal const string ZdoKey = "Rift_MistDemo";

        /// <summary>
        /// A single static shared by every boss: each Begin overwrites it, and every MistDiscCore
        /// reads it when applying boss health.
        /// </summary>
        internal static bool KeepPurpleHeal = true;
        /// <summary>
        /// Holds the controller that started the expiry coroutine, so that controller can also stop
        /// it.
        /// </summary>
        private sealed class Watch { internal BossPhaseController Owner; internal Coroutine Routine; }

        /// <summary>
        /// Keyed by the boss's Unity instance ID, so each boss has at most one expiry coroutine.
        /// </summary>
        private static readonly Dictionary<int, Watch> Watches = new Dictionary<int, Watch>();

        /// <summary>
        /// Yields 0 when there is no ZNet instance; Expired then sees a negative elapsed time and
        /// does not fire.
        /// </summary>
        private static long NowMs() => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;

        /// <summary>
        /// Returns the ZDO only on the peer that owns the boss, so only that peer writes the demo
        /// state.
        /// </summary>
        private static ZDO OwnedZdo(Character boss)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Decide picks None, Start or Resume from the stored string and the phase. Start records
        /// the floor and start time and announces event 127 with the duration. Resume keeps the
        /// stored start time, so the deadline does not reset, and ends at once if it has already
        /// passed. Both paths then replace any old watcher with a fresh expiry coroutine.
        /// </summary>
        internal static void Begin(BossPhaseController owner, Character boss, Dictionary<string, object> p, int phase)
        {
            ZDO zdo = OwnedZdo(boss);
            if (zdo == null || owner == null)
            {
                return;
            }
            MistDemoMath.Decision dec = MistDemoMath.Decide(RiftJson.GetBool(p, "demoCycleEnabled", true), zdo.GetString(ZdoKey, ""), phase);
            if (dec == MistDemoMath.Decision.None)
            {
                return;
            }
            // Clamped to at least one second; with the default of 480 the window lasts eight
            // minutes.
            double maxSeconds = Math.Max(1.0, RiftJson.GetNum(p, "demoMaxSeconds", 480));
            float margin = (float)RiftJson.GetNum(p, "demoFloorMargin", 0.001);
            KeepPurpleHeal = RiftJson.GetBool(p, "demoKeepPurpleHeal", true);
            long now = NowMs();
            ZNetView nview = boss.GetComponent<ZNetView>();
            long startMs = now;
            if (dec == MistDemoMath.Decision.Resume)
            {
                // Decide already confirmed that this string parses for this phase and is not
                // ended, so startMs here holds a real start time.
                MistDemoMath.TryParse(zdo.GetString(ZdoKey, ""), out int _, out startMs, out bool _);
                if (MistDemoMath.Expired(startMs, now, maxSeconds))
                {
                    End(boss, 1f);
                    return;
                }
                // Release clears the floor but keeps the start time, so a resumed window puts the
                // floor back at the current health ratio.
                if (zdo.GetFloat("Rift_HpFloor", 0f) <= 0f)
                {
                    zdo.Set("Rift_HpFloor", MistDemoMath.FloorFor(boss.GetHealthPercentage(), margin));
                }
            }
            else
            {
                zdo.Set("Rift_HpFloor", MistDemoMath.FloorFor(boss.GetHealthPercentage(), margin));
                zdo.Set(ZdoKey, MistDemoMath.Serialize(phase, now));
                MistSkillCommon.Taunt(boss, "rift_taunt_demo_start");
                MistSkillCommon.Evt(nview, phase, 127, boss.transform.position, (float)maxSeconds);
            }
            // Stopped before the new coroutine is stored, so a second Begin does not leave an
            // orphaned watcher running.
            StopWatch(boss);
            Watches[boss.GetInstanceID()] = new Watch { Owner = owner, Routine = owner.StartCoroutine(Expire(boss, startMs, maxSeconds)) };
        }

        /// <summary>
        /// Writes the ended marker so that Decide returns None for this phase from then on. A
        /// negative reason skips the taunt but still sends event 128 with that reason; Begin and
        /// Expire both pass 1 on timeout.
        /// </summary>
        internal static void End(Character boss, float reason)
        {
            ZDO zdo = OwnedZdo(boss);
            if (zdo == null)
            {
                StopWatch(boss);
                return;
            }
            // An unparsable or already ended value only stops the watcher, so repeated End calls
            // send no duplicate event.
            if (!MistDemoMath.TryParse(zdo.GetString(ZdoKey, ""), out int phase, out long _, out bool ended) || ended)
            {
                StopWatch(boss);
                return;
            }
            StopWatch(boss);
            zdo.Set("Rift_HpFloor", 0f);
            zdo.Set(ZdoKey, MistDemoMath.SerializeEnded(phase));
            if (reason >= 0f)
            {
                MistSkillCommon.Taunt(boss, "rift_taunt_demo_end");
            }
            MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), phase, 128, boss.transform.position, reason);
        }

        /// <summary>
        /// Unlike End, this keeps the "phase:startMs" value, so a later Begin for the same phase
        /// resumes the same deadline. Event 128 carries -1 as its reason.
        /// </summary>
        internal static void Release(Character boss)
        {
            StopWatch(boss);
            ZDO zdo = OwnedZdo(boss);
            if (zdo == null)
            {
                return;
            }
            if (!MistDemoMath.TryParse(zdo.GetString(ZdoKey, ""), out int phase, out long _, out bool ended) || ended)
            {
                return;
            }
            zdo.Set("Rift_HpFloor", 0f);
            MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), phase, 128, boss.transform.position, -1f);
        }

        /// <summary>
        /// Removes the map entry before stopping the coroutine. The owner check avoids calling
        /// StopCoroutine on a destroyed controller.
        /// </summary>
        private static void StopWatch(Character boss)
        {
            if (boss == null || !Watches.TryGetValue(boss.GetInstanceID(), out Watch watch))
            {
                return;
            }
            Watches.Remove(boss.GetInstanceID());
            if (watch.Owner != null && watch.Routine != null)
            {
                watch.Owner.StopCoroutine(watch.Routine);
            }
        }

        /// <summary>
        /// Polls every half second. The loop exits quietly when the boss dies, is destroyed or
        /// changes owner, and in those cases it leaves the stored state untouched.
        /// </summary>
        private static IEnumerator Expire(Character boss, long startMs, double maxSeconds)
        {
            WaitForSeconds poll = new WaitForSeconds(0.5f);
            while (boss != null && !boss.IsDead() && OwnedZdo(boss) != null)
            {
                if (MistDemoMath.Expired(startMs, NowMs(), maxSeconds))
                {
                    End(boss, 1f);
                    yield break;
                }
                yield return poll;
            }
        }
    }

    internal static class MistDemoMath
    {
        internal enum Decision { None, Start, Resume }
        /// <summary>
        /// Example: a ratio of 0.63 with a margin of 0.001 gives 0.629, and a ratio of 1.2 is
        /// clamped to 1 and gives 0.999. A NaN or non-positive ratio returns 0, which the rest of
        /// this code treats as no floor.
        /// </summary>
        internal static float FloorFor(float startRatio, float margin)
        {
            if (float.IsNaN(startRatio) || startRatio <= 0.0f)
            {
                return 0.0f;
            }
            if (startRatio > 1.0f)
            {
                startRatio = 1.0f;
            }
            if (float.IsNaN(margin) || margin < 0.0f)
            {
                margin = 0.0f;
            }
            return Math.Max(0.0f, startRatio - margin);
        }

        internal static string Serialize(int phase, long startMs)
        {
            return phase.ToString(CultureInfo.InvariantCulture) + ":" + startMs.ToString(CultureInfo.InvariantCulture);
        }

        internal static string SerializeEnded(int phase)
        {
            // -1 is the only negative start value that TryParse accepts, and it reads it as the
            // ended marker.
            return Serialize(phase, -1);
        }

        /// <summary>
        /// Accepts exactly "phase:value" with a phase from 1 to 4. NumberStyles.None rejects signs
        /// and spaces in the phase. "3:125000" gives phase 3 and a start of 125000. "2:-1" gives
        /// phase 2 with ended set. "2:-5" and "5:100" fail.
        /// </summary>
        internal static bool TryParse(string s, out int phase, out long startMs, out bool ended)
        {
            phase = 0;
            startMs = -1L;
            ended = false;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            string[] parts = s.Split(':');
            if (parts.Length != 2)
            {
                return false;
            }
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int parsedPhase) || parsedPhase < 1 || parsedPhase > 4)
            {
                return false;
            }
            if (!long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
            {
                return false;
            }
            if (value == -1L)
            {
                phase = parsedPhase;
                ended = true;
                return true;
            }
            if (value < 0L)
            {
                return false;
            }
            phase = parsedPhase;
            startMs = value;
            return true;
        }

        /// <summary>
        /// A negative start never expires, while a NaN or non-positive limit counts as expired at
        /// once. Example: a start of 10000 with now at 490000 and a limit of 480 gives an elapsed
        /// 480000 ms, which is at least 480000, so the window has expired.
        /// </summary>
        internal static bool Expired(long startMs, long nowMs, double maxSeconds)
        {
            if (startMs < 0)
            {
                return false;
            }
            if (double.IsNaN(maxSeconds) || maxSeconds <= 0.0)
            {
                return true;
            }
            return nowMs - startMs >= maxSeconds * 1000.0;
        }

        /// <summary>
        /// Example: a start of 10000, now at 100000 and a limit of 480 gives 480 - 90 = 390
        /// seconds. The result never goes below 0.
        /// </summary>
        internal static double RemainingSeconds(long startMs, long nowMs, double maxSeconds)
        {
            if (startMs < 0)
            {
                return 0.0;
            }
            return Math.Max(0.0, maxSeconds - (nowMs - startMs) / 1000.0);
        }

        /// <summary>
        /// A missing, unparsable or other-phase value starts a new window, so each new phase gets
        /// its own window even after an earlier one ended. The same phase resumes only while it is
        /// not ended.
        /// </summary>
        internal static Decision Decide(bool enabled, string stored, int phase)
        {
            if (!enabled)
            {
                return Decision.None;
            }
            if (!TryParse(stored, out int storedPhase, out long _, out bool ended) || storedPhase != phase)
            {
                return Decision.Start;
            }
            return ended ? Decision.None : Decision.Resume;
        }
    }

    internal sealed class MistDiscCore
    {
        private const float TwoPi = (float)(Math.PI * 2.0);

        private readonly Character _boss;
        private readonly ZNetView _nview;
        private readonly ArenaLifecycleComponent _arena;
        private readonly MistLanternState _lanterns;
        /// <summary>
        /// These hold player-seconds summed over the frames since the last boss health update. For
        /// example, two players in blue for 0.5 s adds 1.0.
        /// </summary>
        private float _blueSeconds;
        private float _purpleSeconds;
        private float _bossTimer;
        private readonly float _startAngle;
        /// <summary>
        /// The time of each player's last purple tick, keyed by player ID, used to throttle damage
        /// to one tick per TickInterval.
        /// </summary>
        private readonly Dictionary<long, float> _lastHit = new Dictionary<long, float>();
        internal readonly int Id;
        internal readonly Vector3 Center;
        internal readonly float FloorY;
        internal readonly int Sectors;
        internal readonly float ChargeSeconds;
        internal readonly float GrowSeconds;
        internal readonly float RotateSeconds;
        internal readonly float LaneLength;
        internal readonly float TickInterval;
        internal readonly float SafeHeight;
        internal readonly double TickPercent;
        internal readonly double BlueDamageBossPercent;
        internal readonly double PurpleHealBossPercent;
        internal readonly double LanternPurpleMult;
        internal float HoldSeconds;
        internal bool AirSafe;
        internal bool Static;

        /// <summary>
        /// Timeline: charge, then grow, then the judged phase. The judged phase sweeps forward for
        /// RotateSeconds, sweeps back for RotateSeconds, then holds.
        /// </summary>
        internal float JudgeStart => ChargeSeconds + GrowSeconds;
        internal float Total => JudgeStart + 2.0f * RotateSeconds + HoldSeconds;
        internal MistDiscCore(Character boss, ZNetView nview, Dictionary<string, object> p, double defaultCharge, ArenaLifecycleComponent arena, float floorY, Vector3 center, int id, float rotateScale = 1f, MistLanternState lanterns = null)
        {
            _boss = boss;
            _lanterns = lanterns;
            _nview = nview;
            _arena = arena;
            FloorY = floorY;
            Center = center;
            Id = id;
            _startAngle = StartAngle(id);
            // The count is forced even and at least 2. For example, 7 becomes 8 and 1 becomes 2.
            int s = Mathf.Max(2, RiftJson.GetInt(p, "sectorCount", 8));
            if ((s & 1) == 1)
            {
                s += 1;
            }
            Sectors = s;
            ChargeSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", defaultCharge));
            GrowSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
            // The scale is applied before the 0.5 s minimum, so a fast cycle can never drop below
            // half a second per sweep.
            RotateSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rotateSeconds", 6.0) * rotateScale);
            HoldSeconds = Mathf.Max(0.0f, (float)RiftJson.GetNum(p, "holdSeconds", 1.0));
            LaneLength = Mathf.Max(1.0f, (float)RiftJson.GetNum(p, "laneLength", 28.0));
            TickInterval = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "tickInterval", 0.5));
            TickPercent = RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.08);
            SafeHeight = (float)RiftJson.GetNum(p, "safeHeight", 1.2);
            BlueDamageBossPercent = RiftJson.GetNum(p, "blueDamageBossPercentPerSecond", 0.01);
            LanternPurpleMult = Math.Max(0.0, RiftJson.GetNum(p, "lanternPurpleDamageMult", 1.0));
            PurpleHealBossPercent = RiftJson.GetNum(p, "purpleHealBossPercentPerSecond", 0.02);
        }

        /// <summary>
        /// Cycle 0 keeps the full sweep time, cycle 1 uses about 0.889 of it, and cycle 2 and later
        /// use 0.8.
        /// </summary>
        internal static float CycleRotateScale(int cycleIndex) => cycleIndex <= 0 ? 1f : (cycleIndex == 1 ? 0.88888896f : 0.8f);

        /// <summary>
        /// Takes the fractional part of id times 0.6180339 as a fraction of a full turn. For
        /// example, id 2 gives 0.2360678 × 2π, about 1.48 rad, so discs with different ids start at
        /// different angles.
        /// </summary>
        internal static float StartAngle(int id) => id * 0.6180339f % 1.0f * TwoPi;
        /// <summary>
        /// Rises from 0 to 1 over the first sweep and falls back to 0 over the second, and it stays
        /// at 0 during the hold or when Static is set. With RotateSeconds at 6 and 9 s into
        /// judging, it returns 2 - 1.5 = 0.5.
        /// </summary>
        private float Progress(float t)
        {
            float rel = t - JudgeStart;
            if (Static || rel <= 0.0f)
            {
                return 0.0f;
            }
            if (rel < RotateSeconds)
            {
                return rel / RotateSeconds;
            }
            if (rel < 2.0f * RotateSeconds)
            {
                return 2.0f - rel / RotateSeconds;
            }
            return 0.0f;
        }

        internal void Step(float t, float now, float dt)
        {
            if (t < JudgeStart)
            {
                return;
            }
            // The pattern turns half a revolution (π) at the peak of the sweep and then returns to
            // its start angle.
            float angle = _startAngle + (float)Math.PI * Progress(t);
            int blue = 0;
            int purple = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                Vector3 pos = player.transform.position;
                // The arena bound has 2 units of slack beyond FloorRadius. Separately, only
                // players within LaneLength of this disc's centre are judged.
                if (_arena != null && SwampSkillCommon.Horizontal(pos, _arena.transform.position) > _arena.FloorRadius + 2.0f)
                {
                    continue;
                }
                if (SwampSkillCommon.Horizontal(pos, Center) > LaneLength)
                {
                    continue;
                }
                if (!PlainsSkillCommon.OnFloorSurface(player, FloorY, SafeHeight))
                {
                    continue;
                }
                // With AirSafe set, anyone at least SafeHeight above FloorY is left out of both
                // counts.
                if (AirSafe && pos.y - FloorY >= SafeHeight)
                {
                    continue;
                }
                float theta = Mathf.Atan2(pos.z - Center.z, pos.x - Center.x);
                if (!RageNovaSkill.IsRed(theta, angle, Sectors, 0))
                {
                    blue++;
                }
                else
                {
                    // Purple is counted before the throttle check, so boss healing uses every
                    // frame a player stands in purple even when no damage tick fires.
                    purple++;
                    long key = player.GetPlayerID();
                    if (_lastHit.TryGetValue(key, out float last) && now - last < TickInterval)
                    {
                        continue;
                    }
                    _lastHit[key] = now;
                    SwampSkillCommon.Hit(_boss, _nview, player, TickPercent * ProtectionMult(pos));
                }
            }
            // The counts are scaled by frame time, so boss health changes depend on time spent in
            // each sector, not on frame rate.
            _blueSeconds += blue * dt;
            _purpleSeconds += purple * dt;
            _bossTimer += dt;
            if (_bossTimer >= 1.0f)
            {
                ApplyBossHealth();
            }
        }

        /// <summary>
        /// The lantern aura only lowers purple tick damage. A multiplier of 1 or more is ignored,
        /// so the aura never raises it.
        /// </summary>
        private double ProtectionMult(Vector3 pos) => _lanterns != null && _lanterns.Running && LanternPurpleMult < 1.0 && _lanterns.InAura(pos.x, pos.y, pos.z)
                ? LanternPurpleMult
                : 1.0;

        /// <summary>
        /// Applies any leftover time above 0.05 s, so the last partial second of a disc still
        /// counts.
        /// </summary>
        internal void Flush()
        {
            if (_bossTimer > 0.05f)
            {
                ApplyBossHealth();
            }
        }

        private void ApplyBossHealth()
        {
            float blue = _blueSeconds;
            float purple = _purpleSeconds;
            // The counters are reset before the ownership check, so a non-owner drops its totals
            // rather than piling them up.
            _bossTimer = _blueSeconds = _purpleSeconds = 0.0f;
            if (_boss == null || _boss.IsDead() || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            float max = _boss.GetMaxHealth();
            // While a floor is set and KeepPurpleHeal is off, purple time gives no heal, but blue
            // damage still applies.
            if (!MistDemoGate.KeepPurpleHeal && _nview.GetZDO().GetFloat("Rift_HpFloor", 0f) > 0f)
            {
                purple = 0f;
            }
            // Example: max health 10000, 1.5 purple seconds at 0.02 and 2 blue seconds at 0.01
            // give 10000 × (0.03 - 0.02) = 100, which heals 100.
            float delta = max * ((float)PurpleHealBossPercent * purple - (float)BlueDamageBossPercent * blue);
            if (delta > 0f)
            {
                _boss.Heal(delta, true);
            }
            else if (delta < 0f)
            {
                // Damage sets health directly, clamped at 0, instead of going through a hit.
                _boss.SetHealth(Mathf.Max(0f, _boss.GetHealth() + delta));
            }
        }
    }

    internal struct EggSpot
    {
        internal double X;
        internal double Z;
        internal EggSpot(double x, double z)
        {
            X = x;
            Z = z;
        }
    }
    internal static class MistEggFieldMath
    {
        internal const int TriesPerEgg = 200;
        /// <summary>
        /// Each egg draws its own required spacing between sepMin and sepMax and gets up to 200
        /// random tries. A try is rejected if it falls inside centerClear, within avoidRadius of an
        /// avoid spot, or closer than that spacing to an earlier pick. If one egg cannot be placed,
        /// sampling stops and returns the eggs placed so far.
        /// </summary>
        internal static List<EggSpot> Sample(double cx, double cz, double limit, int max, double sepMin, double sepMax, double centerClear, IList<EggSpot> avoid, double avoidRadius, Func<double> rnd)
        {
            var picks = new List<EggSpot>();
            if (max <= 0 || limit <= 0.0)
            {
                return picks;
            }
            sepMin = Math.Max(0.0, sepMin);
            sepMax = Math.Max(sepMin, sepMax);
            for (int i = 0; i < max; i++)
            {
                double required = sepMin + rnd() * (sepMax - sepMin);
                bool ok = false;
                for (int t = 0; t < TriesPerEgg && !ok; t++)
                {
                    // For a uniform rnd in [0,1), taking the square root of the draw spreads
                    // points evenly over the disc's area instead of bunching them at the centre.
                    double r = limit * Math.Sqrt(rnd());
                    double a = rnd() * Math.PI * 2.0;
                    var p = new EggSpot(cx + Math.Cos(a) * r, cz + Math.Sin(a) * r);
                    if (Dist(p, cx, cz) < centerClear)
                    {
                        continue;
                    }
                    if (TooClose(p, avoid, avoidRadius))
                    {
                        continue;
                    }
                    if (TooClose(p, picks, required))
                    {
                        continue;
                    }
                    picks.Add(p);
                    ok = true;
                }
                if (!ok)
                {
                    break;
                }
            }
            return picks;
        }

        /// <summary>
        /// One player or fewer uses c1, two use c2, three use c3 and four or more use c4. A
        /// negative count becomes 0.
        /// </summary>
        internal static int TargetCount(int players, int c1, int c2, int c3, int c4) => Math.Max(0, players <= 1 ? c1 : (players == 2 ? c2 : (players == 3 ? c3 : c4)));

        /// <summary>
        /// With a uniform roll in [0,1), a seekerRatio of 0.25 marks about a quarter of the eggs as
        /// seekers.
        /// </summary>
        internal static bool IsSeeker(double roll, double seekerRatio) => roll < seekerRatio;

        private static double Dist(EggSpot p, double x, double z)
        {
            double dx = p.X - x;
            double dz = p.Z - z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// A null list never blocks a spot, which lets callers pass no avoid spots.
        /// </summary>
        private static bool TooClose(EggSpot p, IList<EggSpot> others, double dist)
        {
            if (others == null)
            {
                return false;
            }
            for (int i = 0; i < others.Count; i++)
            {
                if (Dist(p, others[i].X, others[i].Z) < dist)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
