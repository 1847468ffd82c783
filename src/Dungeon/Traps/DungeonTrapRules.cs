using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rift.Dungeon.Traps
{
    internal struct TrapTimeline
    {
        internal int WarnMs, ActiveMs, RecoverMs, CooldownMs;

        internal TrapTimeline(int warnMs, int activeMs, int recoverMs, int cooldownMs)
        {
            WarnMs = warnMs; ActiveMs = activeMs; RecoverMs = recoverMs; CooldownMs = cooldownMs;
        }

        /// <summary>
        /// The sum is widened to long so four large int durations cannot overflow.
        /// </summary>
        internal long TotalMs => (long)WarnMs + ActiveMs + RecoverMs + CooldownMs;
    }

    /// <summary>Pure timing and decision rules for dungeon traps and
    /// platforms.</summary>
    internal static class DungeonTrapRules
    {
        internal const float PitEdgeInset = 0.3f;
        internal const float PitFloorSlack = 0.6f;
        internal const float PitExitMargin = 0.3f;
        internal const float PitRetrySeconds = 1.5f;
        internal const float SpikeInset = 0.5f;
        internal const int TrapSetSink = 1;
        internal const int TrapSetEpoch = 2;

        /// <summary>State at nowMs in a one-shot cycle started at startMs;
        /// Idle before the start and after the cooldown.</summary>
        internal static TrapPhase StateAt(long startMs, long nowMs, TrapTimeline t)
        {
            var phase = new TrapPhase { State = TrapState.Idle };
            // The elapsed < 0 check also catches a subtraction that wrapped around.
            long elapsed = nowMs - startMs;
            if (nowMs < startMs || elapsed < 0) return phase;

            // Zero-length stages are skipped. For example, with warn 500, active 1000 and recover
            // 300, elapsed 1700 gives Recovery with ElapsedMs 200.
            long warn = t.WarnMs, active = t.ActiveMs, recover = t.RecoverMs, cool = t.CooldownMs;
            if (elapsed < warn)
            {
                phase.State = TrapState.Warning;
                phase.ElapsedMs = elapsed;
                return phase;
            }
            elapsed -= warn;
            if (elapsed < active)
            {
                phase.State = TrapState.Active;
                phase.ElapsedMs = elapsed;
                return phase;
            }
            elapsed -= active;
            if (elapsed < recover)
            {
                phase.State = TrapState.Recovery;
                phase.ElapsedMs = elapsed;
                return phase;
            }
            elapsed -= recover;
            if (elapsed < cool)
            {
                phase.State = TrapState.Cooldown;
                phase.ElapsedMs = elapsed;
                return phase;
            }
            // After the cooldown the state is Idle again with ElapsedMs 0. The cycle does not
            // repeat.
            return phase;
        }

        // ---- spike pit ----

        /// <summary>Pit cycle: no warning, spikes rise and hold, then retract.</summary>
        internal static TrapTimeline PitTimeline(TrapTuning t) =>
            new TrapTimeline(0, t.SpikeRiseMs + t.SpikeHoldMs, t.SpikeRiseMs, 0);

        /// <summary>True when a grounded body (not on a ramp) is inside the
        /// inset pit rectangle and below the floor by more than the pit depth
        /// minus the slack.</summary>
        internal static bool PitLanded(float x, float y, float z, float x0, float z0, float x1, float z1,
                                       float depth, float floorY, bool isOnGround, bool onRamp)
        {
            if (!isOnGround || onRamp) return false;
            if (x < x0 + PitEdgeInset || x > x1 - PitEdgeInset
                || z < z0 + PitEdgeInset || z > z1 - PitEdgeInset) return false;
            // For example, depth 2 and floorY 0 count as landed only below y -1.4.
            return y < floorY - (depth - PitFloorSlack);
        }

        internal static bool RehitAllowed(long lastHitMs, long nowMs, int rehitMs)
        {
            // No previous hit (negative) or a clock that went backwards always allows a hit.
            if (lastHitMs < 0 || nowMs < lastHitMs) return true;
            return nowMs - lastHitMs >= rehitMs;
        }

        internal static float ClampDamageFraction(float f)
        {
            // NaN and negative values give 0, and the result is capped at 0.30.
            if (float.IsNaN(f) || f < 0f) return 0f;
            return f > MaxDamageFraction ? MaxDamageFraction : f;
        }

        /// <summary>Host-side check that a reported hit lies within the pit
        /// rectangle widened by the margin, from just under the pit bottom up
        /// to the volume top.</summary>
        internal static bool PitHitInVolume(float x, float y, float z, float x0, float z0, float x1, float z1,
                                            float depth, float floorY)
        {
            float margin = HostVolumeMargin;
            float dy = y - floorY;
            // For example, depth 2 and floorY 10 accept y in [7, 12.5] and x, z up to 3 m outside
            // the rectangle.
            return x >= x0 - margin && x <= x1 + margin
                && z >= z0 - margin && z <= z1 + margin
                && dy >= -depth - 1f && dy <= HostVolumeTop;
        }

        internal static bool PitRetryDue(float sinceReportSec, bool damageReceived, bool stillLanded, bool alreadyRetried)
        {
            // Allows at most one retry, and only while the player is still landed with no damage
            // after 1.5 s.
            return !alreadyRetried && !damageReceived && stillLanded && sinceReportSec >= PitRetrySeconds;
        }

        internal static float ClampIntoCut(float v, float min, float max, float inset)
        {
            float lo = min + inset;
            // hi never falls below lo, so a cut narrower than twice the inset pins every value to
            // min + inset.
            float hi = Math.Max(lo, max - inset);
            return v < lo ? lo : v > hi ? hi : v;
        }

        /// <summary>
        /// For example, 25 gives 0.25 and 50 is capped to 0.30.
        /// </summary>
        internal static float DamageFractionFromPct(int pct) => ClampDamageFraction(pct / 100f);

        /// <summary>
        /// The checks run in priority order, so the first failing one names the verdict. A negative
        /// room never matches. The volume is checked only when the host can see the player.
        /// </summary>
        internal static PitHitVerdict PitHitDecision(bool sameFloor, int reportedRoom, int cutRoom,
                                                     bool rehitAllowed, bool hostSeesPlayer, bool inVolume)
        {
            if (!sameFloor) return PitHitVerdict.WrongFloor;
            if (cutRoom < 0 || reportedRoom != cutRoom) return PitHitVerdict.WrongRoom;
            if (!rehitAllowed) return PitHitVerdict.Rehit;
            if (hostSeesPlayer && !inVolume) return PitHitVerdict.OutOfVolume;
            return PitHitVerdict.Ok;
        }

        // ---- pendulum ----

        internal static PendHitVerdict PendHitDecision(bool sameFloor, int reportedRoom, int pendRoom,
                                                       bool rehitAllowed, bool hostSeesPlayer, bool nearInWindow,
                                                       bool hasReport = false, bool reportOk = false)
        {
            if (!sameFloor) return PendHitVerdict.WrongFloor;
            if (pendRoom < 0 || reportedRoom != pendRoom) return PendHitVerdict.WrongRoom;
            if (!rehitAllowed) return PendHitVerdict.Rehit;
            // An explicit report decides the verdict over the host's own proximity check.
            if (hasReport) return reportOk ? PendHitVerdict.Ok : PendHitVerdict.OutOfRange;
            if (hostSeesPlayer && !nearInWindow) return PendHitVerdict.OutOfRange;
            return PendHitVerdict.Ok;
        }

        /// <summary>Between two elapsed times: reports the turn index crossed
        /// (or -1) and returns whether a wind-up sound boundary was crossed.</summary>
        internal static bool PendulumSoundAt(long prevE, long curE, int periodMs, int windLeadMs, out long turn)
        {
            // periodMs must be at least 2 so half is non-zero. Turn boundaries sit a quarter
            // period after each half-period mark.
            long half = periodMs / 2;
            long quarter = periodMs / 4;
            long curTurn = FloorDiv(curE - quarter, half);
            // For example, period 2000, prevE 1400 and curE 1600 give FloorDiv(900, 1000) = 0 and
            // FloorDiv(1100, 1000) = 1, so the turn is 1.
            turn = curTurn > FloorDiv(prevE - quarter, half) ? curTurn : -1;
            return FloorDiv(curE + windLeadMs, half) > FloorDiv(prevE + windLeadMs, half);
        }

        /// <summary>
        /// Turn -1 gives -1 here, so "no turn" is never metal. Metal turns are 2, 5, 8 and so on.
        /// </summary>
        internal static bool IsMetalTurn(long turn) => turn % 3 == 2;

        /// <summary>
        /// Rounds toward negative infinity for b &gt; 0. FloorDiv(-1, 1000) is -1, where -1 / 1000
        /// is 0, so early negative times count as a separate turn.
        /// </summary>
        static long FloorDiv(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);

        internal static float PendulumDamage(float maxHp, float curHp, float fraction)
        {
            if (float.IsNaN(maxHp) || float.IsNaN(curHp) || float.IsInfinity(maxHp) || float.IsInfinity(curHp))
                return 0f;
            // Capped at curHp - 1 so this damage never kills. For example, maxHp 100, curHp 20 and
            // fraction 0.3 give 19. A curHp of 1 or less gives 0.
            float damage = Math.Min(maxHp * ClampDamageFraction(fraction), curHp - 1f);
            return damage > 0f ? damage : 0f;
        }

        // ---- platform sink ----

        internal static long SinkTotalMs(TrapTuning t) =>
            (long)t.SinkDelayMs + t.SinkMs + t.SinkDownMs + t.SinkRiseMs;

        /// <summary>Sink sequence at nowMs: shake for the delay, sink to the
        /// bottom, stay down, then rise back. The collider is off while the
        /// platform is down and rising.</summary>
        internal static SinkPhase SinkAt(long startMs, long nowMs, TrapTuning t)
        {
            // The collider stays on through Shake and Sinking. After the rise the result is Idle
            // with Drop01 0.
            var phase = new SinkPhase { Stage = SinkStage.Idle, ColliderOn = true };
            long elapsed = nowMs - startMs;
            if (nowMs < startMs || elapsed < 0) return phase;

            long delay = t.SinkDelayMs, sinking = t.SinkMs, down = t.SinkDownMs, rise = t.SinkRiseMs;
            if (elapsed < delay)
            {
                phase.Stage = SinkStage.Shake;
                phase.ElapsedMs = elapsed;
                return phase;
            }
            elapsed -= delay;
            if (elapsed < sinking)
            {
                phase.Stage = SinkStage.Sinking;
                phase.ElapsedMs = elapsed;
                // For example, delay 500 and sink 1000 at elapsed 1000 give Sinking with Drop01
                // 0.5.
                phase.Drop01 = (float)((double)elapsed / sinking);
                return phase;
            }
            elapsed -= sinking;
            if (elapsed < down)
            {
                phase.Stage = SinkStage.Down;
                phase.ElapsedMs = elapsed;
                phase.Drop01 = 1f;
                phase.ColliderOn = false;
                return phase;
            }
            elapsed -= down;
            if (elapsed < rise)
            {
                phase.Stage = SinkStage.Rising;
                phase.ElapsedMs = elapsed;
                phase.Drop01 = 1f - (float)((double)elapsed / rise);
                phase.ColliderOn = false;
                return phase;
            }
            return phase;
        }

        // ---- Moving platforms (bare constant-velocity query) ----

        /// <summary>Constant-velocity back-and-forth travel with a pause at each
        /// end. Returns the outward offset along the path, always in
        /// [0, travelM]. A pure function of (epoch, now, phase), so every peer
        /// evaluates it identically; before the epoch it is zero.</summary>
        internal static float MovingOffset(long epochMs, long nowMs, int travelM, int speedCmps, int pauseMs, int phaseMs)
        {
            long elapsed = nowMs - epochMs;
            // travelM is in metres and speedCmps in cm/s.
            if (nowMs < epochMs || elapsed < 0 || travelM <= 0 || speedCmps <= 0) return 0f;

            // The factor 100000 converts metres to centimetres and seconds to milliseconds. For
            // example, 4 m at 200 cm/s takes 2000 ms, and with a 500 ms pause the period is 5000
            // ms.
            long travelMs = (long)travelM * 100000L / speedCmps;
            long pause = Math.Max(0, pauseMs);
            long period = 2 * travelMs + 2 * pause;
            // A travel too short for the speed truncates travelMs to 0, and the platform stays at
            // 0.
            if (travelMs <= 0 || period <= 0) return 0f;

            // Both terms are reduced modulo the period first, so a negative phase works and the
            // sum stays small. For example, phase -1000 with period 5000 becomes 4000.
            long pos = (elapsed % period + ((phaseMs % period) + period) % period) % period;
            if (pos < travelMs) return (float)((double)travelM * pos / travelMs);
            pos -= travelMs;
            if (pos < pause) return travelM;
            pos -= pause;
            if (pos < travelMs) return (float)(travelM * (1d - (double)pos / travelMs));
            return 0f;
        }

        internal const float MaxDamageFraction = 0.30f;
        internal const float HostVolumeMargin = 3f;     // metres
        internal const float HostVolumeTop = 2.5f;      // metres

        /// <summary>Phase filter: "before" applies only until the lever is
        /// pulled, "after" only once it is, anything else always.</summary>
        internal static bool IsActive(string phase, bool leverPulled)
        {
            // null and any other string count as always active.
            if (phase == "before") return !leverPulled;
            if (phase == "after") return leverPulled;
            return true;
        }

        /// <summary>"platformIndex:startMs;..." - entries are emitted sorted by
        /// index, so equal maps encode to equal strings.</summary>
        internal static string EncodeSink(IList<KeyValuePair<int, long>> entries)
        {
            // Sorts a copy so the caller's list keeps its order. The invariant culture keeps
            // digits the same on every locale.
            var sorted = new List<KeyValuePair<int, long>>(entries);
            sorted.Sort((a, b) => a.Key.CompareTo(b.Key));
            var sb = new StringBuilder();
            foreach (var kv in sorted)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture))
                  .Append(':')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Reader for the format above; false on malformed input, with
        /// the result cleared.</summary>
        internal static bool TryDecodeSink(string s, List<KeyValuePair<int, long>> result)
        {
            result.Clear();
            // null or empty decodes to an empty list and counts as success.
            if (string.IsNullOrEmpty(s)) return true;
            foreach (var pair in s.Split(';'))
            {
                // An empty piece, such as one left by a trailing ';', splits into one part and
                // fails the whole string.
                var kv = pair.Split(':');
                int key;
                long start;
                if (kv.Length != 2
                    || !int.TryParse(kv[0], NumberStyles.None, CultureInfo.InvariantCulture, out key)
                    || !long.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out start))
                {
                    result.Clear();
                    return false;
                }
                result.Add(new KeyValuePair<int, long>(key, start));
            }
            return true;
        }

        /// <summary>Verdict for a platform step press: it is accepted only for a
        /// sinking platform on the player's floor, in the player's room, and
        /// idle.</summary>
        internal static PlatStepVerdict PlatStepDecision(bool sameFloor, bool isSinking,
                                                         int reportedRoom, int platRoom, bool idle)
        {
            // The checks run in priority order, and a negative platform room never matches.
            if (!sameFloor) return PlatStepVerdict.WrongFloor;
            if (!isSinking) return PlatStepVerdict.NotSinking;
            if (platRoom < 0 || reportedRoom != platRoom) return PlatStepVerdict.WrongRoom;
            if (!idle) return PlatStepVerdict.Busy;
            return PlatStepVerdict.Ok;
        }
    }
}
