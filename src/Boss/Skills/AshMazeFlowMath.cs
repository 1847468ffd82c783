/*
 * Pure decision logic for the circular maze fight, using only Mathf. It covers seat assignment
 * within quadrants, least-crowded quadrant choice, rescue points on a circle, the stage read from
 * live pieces, lift standing tests, timeout damage, and config read with defaults. AshMazeHost
 * feeds player offsets relative to the arena centre into these helpers. AllHold and DepartWatch
 * keep timestamps between calls, so they must be updated every tick with a non-decreasing now.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 圓形迷宮鎖流程的決策純邏輯。不碰 Unity 物件，讓計時與潛水期的邊界可以獨立驗證。
    internal static class AshMazeFlowMath
    {
        /// <summary>
        /// Minimum seconds between two entrance resends for one player; CanRelocate checks against
        /// it.
        /// </summary>
        internal const float RelocateMinGap = 2f;
        /// <summary>
        /// Radius of the ring that Rescue, Sweep and ClearIslandCenter drop players onto, keeping
        /// their direction from the centre.
        /// </summary>
        internal const float IslandRescueRadius = 6f;
        internal const float IslandCenterRadius = 3.5f;
        /// <summary>
        /// Width of the strip just inside ringOuter that OnDeckOuterBand counts as the outer band.
        /// </summary>
        internal const float BandMargin = 0.5f;
        /// <summary>
        /// A band rescue lands at ringOuter minus this, so for ringOuter 20 the radius is 18.
        /// </summary>
        internal const float BandRescueInset = 2f;
        // 電梯站立判定的寬容量：不但要求在半徑內，還要求腳底貼著台面。
        // 容許量刻意很小：只吸收封包時差，台面以下潛水不算站上；最上方仍有 1.5 公尺可入。
        internal const float LiftEdge = 0.25f;
        /// <summary>
        /// With a lift top of 2, foot heights from 1.65 to 3.5 count as standing on it.
        /// </summary>
        internal const float LiftFootBelow = 0.35f;
        internal const float LiftFootAbove = 1.5f;
        internal const float TimeoutSettleSeconds = 1.0f;

        // 各扇區依出現順序給槽位，count 為該扇區的總人數。
        internal static void Slots(int[] quadrants, out int[] slot, out int[] count)
        {
            // The first pass counts members per quadrant and the second hands out increasing seats
            // in order of appearance. For [2,0,2,-1] this gives slot [0,0,1,0] and count
            // [2,1,2,0]; out-of-range entries keep 0 and 0.
            slot = new int[quadrants.Length];
            count = new int[quadrants.Length];
            var n = new int[4];
            foreach (var q in quadrants) if (q >= 0 && q < 4) n[q]++;
            var next = new int[4];
            for (var i = 0; i < quadrants.Length; i++)
            {
                var q = quadrants[i];
                if (q < 0 || q >= 4) continue;
                slot[i] = next[q]++;
                count[i] = n[q];
            }
        }

        // 平手取編號小的，輸出穩定不抖動。mask 排除不含玩家的實體扇區：1人2扇、2人3扇時
        // 那些扇區永遠沒人，沒這個限制就會把玩家迷途重置丟進沒有入口的扇區。
        internal static int LeastCrowdedQuadrant(int[] counts, int mask)
        {
            // Only quadrants whose bit is set in mask are scanned. For counts [1,0,0,2] and mask
            // 0b1010 the result is 1. A mask with no bits in 0..3 falls back to 0.
            var best = -1;
            for (var q = 0; q < 4; q++)
            {
                if ((mask & (1 << q)) == 0) continue;
                if (best < 0 || counts[q] < counts[best]) best = q;
            }
            return best < 0 ? 0 : best;
        }

        /// <summary>
        /// Scales the horizontal offset to the given radius while keeping its direction. For dx 3,
        /// dz 4 and radius 6 the result is (3.6, 4.8). Within 0.01 of the centre there is no usable
        /// direction, so +x is used.
        /// </summary>
        internal static void RescuePoint(float dx, float dz, float radius, out float rx, out float rz)
        {
            var dist = Mathf.Sqrt(dx * dx + dz * dz);
            var ux = dist > 0.01f ? dx / dist : 1f;
            var uz = dist > 0.01f ? dz / dist : 0f;
            rx = ux * radius;
            rz = uz * radius;
        }

        /// <summary>
        /// last below zero means no earlier fix. With last 5, a now of 6.9 returns false and a now
        /// of 7 returns true.
        /// </summary>
        internal static bool CanRelocate(float now, float last) => last < 0f || now - last >= RelocateMinGap;

        // 圓形迷宮戰依場上物件推導的階段。
        internal enum FanStage { Fresh, Maze, Lifting, Solidifying, Expanded }

        /// <summary>
        /// Any non-removed piece means the fan exists. Kind 10 together with kind 4 wins first as
        /// Solidifying. Kind 10 or 11 alone picks Lifting or Maze from liftOn. Live pieces of other
        /// kinds only give Expanded.
        /// </summary>
        internal static FanStage FanStageOf(IList<AscentPiece> pieces, bool liftOn)
        {
            var anyFan = false; var deck = false; var lift = false; var floor = false;
            if (pieces != null)
                foreach (var p in pieces)
                {
                    if (p.Removed) continue;
                    anyFan = true;
                    if (p.Kind == 10) deck = true;
                    else if (p.Kind == 11) lift = true;
                    else if (p.Kind == 4) floor = true;
                }
            if (!anyFan) return FanStage.Fresh;
            if (deck && floor) return FanStage.Solidifying;
            if (deck || lift) return liftOn ? FanStage.Lifting : FanStage.Maze;
            return FanStage.Expanded;
        }

        // 玩家輸入必須先做合法性降階，再決定 Boss 端申請或續用哪一種迷宮。
        // null 布局表示本階段沒有圓形迷宮；呼叫端以 Fallback 決定外送原因。
        internal static AshFanMaze.GroupPlan PlanForFan(AshFanMaze.Cfg cfg, int players, float floorR,
                                                        int seed, int baseYaw, out AshFanMaze.Layout maze)
        {
            // maze is cleared first so every early return leaves it null. Generation runs only
            // when the plan has no Fallback, and a null result is turned into a Fallback reason.
            maze = null;
            var plan = AshFanMaze.GroupPlan.Make(cfg, players, floorR, seed);
            if (plan.Fallback != null) return plan;
            maze = AshFanMazeGen.Generate(cfg, seed, floorR, baseYaw, plan.ActiveMask);
            if (maze == null) plan.Fallback = "generation failed";
            return plan;
        }

        /// <summary>
        /// Splits time since the start into the remaining hold and time spent in the maze. With
        /// hold 5 and elapsed 7 the result is 0 and 2; with elapsed 3 it is 2 and 0. Negative
        /// elapsed counts as 0.
        /// </summary>
        internal static void FanResume(float elapsed, float hold, out float holdLeft, out float mazeElapsed)
        {
            elapsed = Mathf.Max(0f, elapsed);
            holdLeft = Mathf.Max(0f, hold - elapsed);
            mazeElapsed = Mathf.Max(0f, elapsed - hold);
        }

        internal static float LiftTop(bool on, long startMs, float from, float to, float seconds,
                                       long nowMs, float rest) => AshLiftMath.Top(on, startMs, from, to, seconds, nowMs, rest);

        /// <summary>
        /// The horizontal test uses the radius minus LiftEdge, so a lift of radius 4 accepts
        /// distances up to 3.75.
        /// </summary>
        internal static bool OnLift(float dx, float dz, float foot, float liftRadius, float top)
            => Mathf.Sqrt(dx * dx + dz * dz) <= liftRadius - LiftEdge
               && foot >= top - LiftFootBelow && foot <= top + LiftFootAbove;

        /// <summary>
        /// Counts how many notice thresholds are crossed: the configured one, plus a 10-second one
        /// only when at is above 10. With at 20, remaining 8 gives 2 and remaining 15 gives 1.
        /// </summary>
        internal static int TimeLeftNotices(float remaining, float at)
        {
            var n = 0;
            if (remaining <= at) n++;
            if (remaining <= 10f && at > 10f) n++;
            return n;
        }

        // 時限到時不在電梯上的玩家索引。
        internal static List<int> TimeoutTargets(IList<bool> onLift)
        {
            // The returned indices point into onLift, so the caller must keep its player list
            // aligned with it.
            var r = new List<int>();
            for (var i = 0; i < onLift.Count; i++) if (!onLift[i]) r.Add(i);
            return r;
        }

        /// <summary>
        /// Lethal mode deals percent of max regardless of current health. Otherwise health is left
        /// at 1 or more: max 100, percent 0.7 and current 50 give min(70, 49) = 49. A current of 1
        /// or less gives 0.
        /// </summary>
        internal static float TimeoutAmount(float max, float current, float percent, bool lethal)
        {
            if (max <= 0f || percent <= 0f) return 0f;
            if (lethal) return percent * max;
            return current <= 1f ? 0f : Mathf.Max(0f, Mathf.Min(percent * max, current - 1f));
        }

        /// <summary>
        /// Counts ids in known that are not in alive; AshMazeHost adds every alive id to known
        /// before calling.
        /// </summary>
        internal static int PendingDead(ICollection<long> known, ICollection<long> alive)
        {
            var n = 0;
            foreach (var id in known) if (!alive.Contains(id)) n++;
            return n;
        }

        /// <summary>
        /// A maxWait of 0 makes this true immediately.
        /// </summary>
        internal static bool RespawnWaitDone(int pending, float waited, float maxWait)
            => pending <= 0 || waited >= maxWait;

        /// <summary>
        /// A single player stands at the centre. Otherwise players are spread evenly on a ring that
        /// grows 0.8 per person, capped at 0.6 of the lift radius. For count 4 and radius 5 the
        /// ring is 3, and slot 1 sits at 90 degrees, at (0, 3).
        /// </summary>
        internal static void LiftSpot(int slot, int count, float liftRadius, out float dx, out float dz)
        {
            dx = dz = 0f;
            if (count <= 1) return;
            var ring = Mathf.Min(0.8f * count, 0.6f * liftRadius);
            var a = 2f * Mathf.PI * (slot % count) / count;
            dx = ring * Mathf.Cos(a);
            dz = ring * Mathf.Sin(a);
        }

        /// <summary>
        /// slot is the rank of myId among distinct other ids, ignoring duplicates and myId itself.
        /// For myId 7 and others [3,9,3,7] the result is slot 1, count 3.
        /// </summary>
        internal static void SlotOf(long myId, IList<long> others, out int slot, out int count)
        {
            var ids = new HashSet<long>();
            slot = 0;
            foreach (var id in others)
            {
                if (id == myId || !ids.Add(id)) continue;
                if (id < myId) slot++;
            }
            count = ids.Count + 1;
        }

        /// <summary>
        /// The yaw is in degrees, measured from +x toward +z.
        /// </summary>
        internal static void BossWaitPoint(int baseYaw, float radius, out float dx, out float dz)
        {
            var a = baseYaw * Mathf.Deg2Rad;
            dx = radius * Mathf.Cos(a);
            dz = radius * Mathf.Sin(a);
        }

        /// <summary>
        /// Takes the offset angle minus baseYaw, wraps it to 0..360 and cuts it into 90-degree
        /// bands. With baseYaw 30, a point at 100 degrees gives quadrant 0, and a point at 10
        /// degrees wraps to 340 and gives quadrant 3.
        /// </summary>
        internal static int AngleQuadrant(int baseYaw, float dx, float dz)
            => Mathf.Clamp((int)(Mathf.Repeat(Mathf.Atan2(dz, dx) * Mathf.Rad2Deg - baseYaw, 360f) / 90f), 0, 3);

        // 島中心是不可走保留區；位於其中的人不屬於任何走道，必須由救援帶回外圈。
        internal static bool InIslandCenter(float dx, float dz)
            => Mathf.Sqrt(dx * dx + dz * dz) < IslandCenterRadius;

        /// <summary>
        /// Horizontal distance must lie beyond ringOuter minus BandMargin, and the foot may be at
        /// most LiftFootBelow under deckTop.
        /// </summary>
        internal static bool OnDeckOuterBand(float dx, float dz, float foot, float deckTop, float ringOuter)
            => Mathf.Sqrt(dx * dx + dz * dz) > ringOuter - BandMargin
               && foot >= deckTop - LiftFootBelow;

        // 全員站上電梯持續 hold 秒才成立；有人離開就重新計時。
        internal sealed class AllHold
        {
            /// <summary>
            /// -1 means the group is not all on the lift. With hold 3 and everyone on from t=10,
            /// the result turns true at t=13.
            /// </summary>
            float _since = -1f;
            internal bool Update(int onLift, int total, float now, float hold)
            {
                if (total <= 0 || onLift < total) { _since = -1f; return false; }
                if (_since < 0f) _since = now;
                return now - _since >= hold;
            }
        }

        internal enum Depart { Wait, Early, Timeout }

        /// <summary>
        /// Once AllHold reports the hold, _heldAt marks that moment. Early is returned once pending
        /// deaths clear or respawnWait has passed since then. In the same call Early takes
        /// precedence over Timeout, and losing the hold resets _heldAt.
        /// </summary>
        internal sealed class DepartWatch
        {
            readonly AllHold _all = new AllHold();
            float _heldAt = -1f;
            internal Depart Update(int onLift, int total, int pending,
                                   float now, float remaining, float hold, float respawnWait)
            {
                if (_all.Update(onLift, total, now, hold))
                {
                    if (_heldAt < 0f) _heldAt = now;
                    if (RespawnWaitDone(pending, now - _heldAt, respawnWait)) return Depart.Early;
                }
                else _heldAt = -1f;
                return remaining <= 0f ? Depart.Timeout : Depart.Wait;
            }
        }

        /// <summary>
        /// Values come from the parameter dictionary with defaults. Only LiftSeconds (at least
        /// 0.5), DeadlineSeconds (at least 1) and RespawnWaitSeconds (at least 0) are clamped.
        /// </summary>
        internal sealed class FanFlowCfg
        {
            internal readonly float LiftSeconds, BossWaitRadius, LavaHoldHeight, LavaAfterRiseSpeed, TimeLeftAt, ExpandWarnSeconds,
                TimeoutDamagePercent, RescueFeatherSeconds, DeadlineSeconds, RespawnWaitSeconds;
            internal readonly bool TimeoutLethal;
            internal FanFlowCfg(Dictionary<string, object> p)
            {
                LiftSeconds = Mathf.Max(0.5f, (float)Rift.Config.RiftJson.GetNum(p, "mazeLiftSeconds", 6));
                BossWaitRadius = (float)Rift.Config.RiftJson.GetNum(p, "mazeBossWaitRadius", 22);
                LavaHoldHeight = (float)Rift.Config.RiftJson.GetNum(p, "mazeLavaHoldHeight", 0.15);
                LavaAfterRiseSpeed = (float)Rift.Config.RiftJson.GetNum(p, "mazeLavaAfterRiseSpeed", 0.25);
                TimeLeftAt = (float)Rift.Config.RiftJson.GetNum(p, "mazeTimeLeftAt", 20);
                ExpandWarnSeconds = (float)Rift.Config.RiftJson.GetNum(p, "expandWarnSeconds", 2);
                TimeoutDamagePercent = (float)Rift.Config.RiftJson.GetNum(p, "mazeTimeoutDamagePercent", 0.70);
                RescueFeatherSeconds = (float)Rift.Config.RiftJson.GetNum(p, "mazeRescueFeatherSeconds", 4);
                DeadlineSeconds = Mathf.Max(1f, (float)Rift.Config.RiftJson.GetNum(p, "mazeDeadlineSeconds", 40));
                TimeoutLethal = Rift.Config.RiftJson.GetBool(p, "mazeTimeoutLethal", true);
                RespawnWaitSeconds = Mathf.Max(0f, (float)Rift.Config.RiftJson.GetNum(p, "mazeRespawnWaitSeconds", 8));
            }
        }
    }
}
