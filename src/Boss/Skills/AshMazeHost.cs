/*
 * Boss-side controller for the maze fight, working on the shared MistAscentState. It keeps each
 * player's quadrant, sends entrance and rescue events through the ZNetView, and judges lift
 * standing against the lift top computed at call time. It also applies timeout damage and adds or
 * removes pieces, saving the state afterwards. Assign must run before PlaceAll and Tick so that
 * quadrants exist, and most methods do nothing when no fan layout is held. Every position is
 * handled as an offset from _st.Center and height above _st.Y0.
 */
using Rift.Config;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 迷宮戰的 Boss 端：分派扇區、發入口、判定電梯登臨，並把走失或卡住的人送回。
    internal sealed class AshMazeHost
    {
        /// <summary>
        /// The entrance event value carries the quadrant, plus 10 when the player was relocated.
        /// </summary>
        internal const int EvEntrance = 161, EvRescue = 164, EvKindNow = 166;
        /// <summary>
        /// Height added above the floor top in entrance positions.
        /// </summary>
        const float PlaceLift = 0.3f;

        /// <summary>
        /// Reason codes sent with rescue events: Rescue and Sweep use Rise, GatherToLift uses
        /// Timeout, Sweep also uses Band, and ClearIslandCenter uses Center.
        /// </summary>
        internal const int ReasonRise = 0, ReasonTimeout = 1, ReasonBand = 2, ReasonCenter = 3;

        readonly ZNetView _nview;
        readonly MistAscentState _st;
        readonly AscentCfg _c;
        readonly AshFanMaze.Layout _fan;
        readonly AshMazeFlowMath.FanFlowCfg _fc;
        internal AshMazeTrapHost Traps;

        // ---------- 座標化布局 ----------
        readonly Dictionary<long, int> _quadrant = new Dictionary<long, int>();
        /// <summary>
        /// _lastFix holds the time of each player's last entrance resend, for CanRelocate. _known
        /// holds every id PendingDead has seen alive.
        /// </summary>
        readonly Dictionary<long, float> _lastFix = new Dictionary<long, float>();
        readonly HashSet<long> _known = new HashSet<long>();

        internal AshMazeHost(ZNetView nview, MistAscentState st, AscentCfg c, AshFanMaze.Layout fan,
                             AshMazeFlowMath.FanFlowCfg fc)
        { _nview = nview; _st = st; _c = c; _fan = fan; _fc = fc; }

        // 依 PlayerID 排序後照分組計畫分派扇區。
        internal void Assign(List<Player> targets, AshFanMaze.GroupPlan plan)
        {
            // Sorting the caller's list makes plan entry i always map to the same player. Players
            // beyond the plan stay unassigned until Tick places them.
            targets.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));
            for (var i = 0; i < targets.Count && i < plan.GroupOfPlayer.Length; i++)
                _quadrant[targets[i].GetPlayerID()] = plan.QuadrantOfGroup[plan.GroupOfPlayer[i]];
        }

        // ---------- 入口 ----------
        internal void PlaceAll(List<Player> targets)
        {
            // Only players with a quadrant are placed. Slots gives each one a distinct seat inside
            // its quadrant so entrance points don't overlap.
            if (_fan == null) return;
            var placed = new List<Player>();
            var quads = new List<int>();
            foreach (var pl in targets)
            {
                if (_quadrant.TryGetValue(pl.GetPlayerID(), out var q) && q >= 0)
                {
                    placed.Add(pl);
                    quads.Add(q);
                }
            }
            AshMazeFlowMath.Slots(quads.ToArray(), out var slot, out var count);
            for (var i = 0; i < placed.Count; i++) SendEntrance(placed[i], quads[i], slot[i], count[i], false);
        }

        // 尚未分派扇區的人依位置判定扇區；在迷宮外的改派人最少的扇區並重發入口。
        // 已分派者卡進實心牆時，間隔至少 RelocateMinGap 秒才重發入口。
        internal void Tick(List<Player> targets, float now)
        {
            // Counts are taken once and bumped on each new assignment, so later players in the
            // same tick see earlier choices.
            if (_fan == null) return;
            var counts = QuadrantCounts();
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                var id = pl.GetPlayerID();
                var p = pl.transform.position;
                var dx = p.x - _st.Center.x;
                var dz = p.z - _st.Center.z;
                var foot = p.y - _st.Y0;
                if (!_quadrant.TryGetValue(id, out var q) || q < 0)
                {
                    // A player inside a maze cell takes that cell's quadrant, and one in the hall
                    // takes the angular quadrant; neither is moved. Anyone else is sent to an
                    // entrance of the least crowded active quadrant.
                    if (AshFanMaze.CellAt(_fan, dx, dz, out var row, out var sector))
                        q = AshFanMaze.QuadrantOf(_fan, row, sector);
                    else if (AshFanMaze.InHall(_fan, _c.MazeWallThickness, dx, dz))
                        q = AshMazeFlowMath.AngleQuadrant(_fan.BaseYaw, dx, dz);
                    else
                    {
                        q = AshMazeFlowMath.LeastCrowdedQuadrant(counts, _fan.ActiveMask);
                        _quadrant[id] = q;
                        // The seat cycles through three positions, so a quadrant already holding 4
                        // uses seat 1. _lastFix is recorded so the relocation gap applies
                        // afterwards.
                        SendEntrance(pl, q, counts[q] % 3, 3, false);
                        counts[q]++;
                        _lastFix[id] = now;
                        continue;
                    }
                    _quadrant[id] = q;
                    counts[q]++;
                }
                else
                {
                    // With no recorded fix, last is -1 and the first relocation is allowed at
                    // once.
                    var last = _lastFix.TryGetValue(id, out var fixedAt) ? fixedAt : -1f;
                    if (AshMazeFlowMath.CanRelocate(now, last)
                        && AshFanMaze.IsInsideSolid(_fan, _c.MazeWallThickness, _c.LedgeTop, dx, dz, foot))
                    {
                        SendEntrance(pl, q, counts[q] % 3, 3, true);
                        _lastFix[id] = now;
                    }
                }
            }
        }

        // 目前各扇區的在場人數（入口計數不變量的依據）。
        int[] QuadrantCounts()
        {
            // Values outside 0..3 are skipped.
            var n = new int[4];
            foreach (var q in _quadrant.Values) if (q >= 0 && q < 4) n[q]++;
            return n;
        }

        void SendEntrance(Player pl, int q, int slot, int count, bool relocated)
        {
            // Offsets from EntrancePoint are turned into world coordinates. The event is addressed
            // by the player's packed id.
            AshFanMaze.EntrancePoint(_fan, q, slot, count, out var x, out var z);
            var pos = new Vector3(_st.Center.x + x, _st.Y0 + _fan.FloorTop + PlaceLift, _st.Center.z + z);
            AshSkillCommon.Evt(_nview, AshDeck.PackId(pl.GetPlayerID()), EvEntrance, pos, q + (relocated ? 10 : 0));
        }

        // ---------- 登臨 ----------
        internal int CountOnLift(List<Player> targets)
        {
            if (_fan == null) return 0;
            // The lift top is computed once per call, so every player is compared against the same
            // height.
            var top = LiftTopNow();
            var n = 0;
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                if (IsOnLift(pl, top)) n++;
            }
            return n;
        }

        float LiftTopNow() => AshMazeFlowMath.LiftTop(_st.LiftOn, _st.LiftStartMs, _st.LiftFrom, _st.LiftTo,
            _st.LiftSeconds, PlainsSkillCommon.NowMs(), _fan.FloorTop);

        bool IsOnLift(Player pl, float top)
        {
            var p = pl.transform.position;
            return AshMazeFlowMath.OnLift(p.x - _st.Center.x, p.z - _st.Center.z, p.y - _st.Y0,
                _fan.LiftRadius, top);
        }

        internal int PendingDead(List<Player> targets)
        {
            // Alive ids are added to _known first, so a player counts as pending only if seen
            // alive in an earlier call and now missing or dead.
            var alive = new HashSet<long>();
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                var id = pl.GetPlayerID();
                alive.Add(id);
                _known.Add(id);
            }
            return AshMazeFlowMath.PendingDead(_known, alive);
        }

        void SendRescue(Player pl, float rx, float rz, float y, int reason)
        {
            // y is an absolute world height, while rx and rz are offsets from the centre.
            var pos = new Vector3(_st.Center.x + rx, y, _st.Center.z + rz);
            AshSkillCommon.Evt(_nview, AshDeck.PackId(pl.GetPlayerID()), EvRescue, pos, reason);
        }

        // 時限到時，不在電梯上的人依設定比例承受最大體力傷害。
        internal int TimeoutHit(Character boss, List<Player> targets)
        {
            if (_fan == null) return 0;
            var top = LiftTopNow();
            // online and lift are filled in step, so the indices returned by TimeoutTargets point
            // into online. The damage is converted to a percent of max health before HitFlat. The
            // returned count includes players whose computed amount was 0.
            var online = new List<Player>(); var lift = new List<bool>();
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                online.Add(pl); lift.Add(IsOnLift(pl, top));
            }
            var damaged = AshMazeFlowMath.TimeoutTargets(lift);
            foreach (var i in damaged)
            {
                var max = online[i].GetMaxHealth();
                var amount = AshMazeFlowMath.TimeoutAmount(max, online[i].GetHealth(),
                    _fc.TimeoutDamagePercent, _fc.TimeoutLethal);
                if (amount > 0f) BoneCycleCommon.HitFlat(boss, _nview, online[i], AshCollapseMath.ToPercent(amount, max));
            }
            return damaged.Count;
        }

        // 呼喚重發：非電梯者平均排在電梯上的圓周，不互相疊到。
        internal int GatherToLift(List<Player> targets)
        {
            if (_fan == null) return 0;
            var top = LiftTopNow();
            // Absolute height 0.3 above the current lift top. Each missing player gets a LiftSpot
            // by index in the missing list.
            var foot = _st.Y0 + top + 0.3f;
            var missing = new List<Player>();
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                if (!IsOnLift(pl, top)) missing.Add(pl);
            }
            for (var i = 0; i < missing.Count; i++)
            {
                AshMazeFlowMath.LiftSpot(i, missing.Count, _fan.LiftRadius, out var dx, out var dz);
                SendRescue(missing[i], dx, dz, foot, ReasonTimeout);
            }
            return missing.Count;
        }

        internal int Rescue(List<Player> targets)
        {
            // Anyone not on high ground is dropped onto the IslandRescueRadius ring at BossTop
            // plus 0.3, keeping their direction from the centre.
            var foot = _st.Y0 + _c.BossTop + 0.3f;
            var n = 0;
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                var p = pl.transform.position;
                if (_st.OnHigh(_c, p)) continue;
                AshMazeFlowMath.RescuePoint(p.x - _st.Center.x, p.z - _st.Center.z,
                    AshMazeFlowMath.IslandRescueRadius, out var rx, out var rz);
                SendRescue(pl, rx, rz, foot, ReasonRise);
                n++;
            }
            return n;
        }

        // 站到島緣帶的人拉回帶內；不在高台上的人送回島上。
        internal int Sweep(List<Player> targets)
        {
            var outer = _c.LedgeOuter(_st.FloorR);
            var foot = _st.Y0 + _c.LedgeTop + 0.3f;
            var n = 0;
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                var p = pl.transform.position;
                var dx = p.x - _st.Center.x; var dz = p.z - _st.Center.z;
                // The band test runs first, so band players are pulled inward rather than sent to
                // the island ring.
                if (AshMazeFlowMath.OnDeckOuterBand(dx, dz, p.y - _st.Y0, _c.LedgeTop, outer))
                {
                    AshMazeFlowMath.RescuePoint(dx, dz, outer - AshMazeFlowMath.BandRescueInset, out var bx, out var bz);
                    SendRescue(pl, bx, bz, foot, ReasonBand);
                    n++;
                }
                else if (!_st.OnHigh(_c, p))
                {
                    AshMazeFlowMath.RescuePoint(dx, dz, AshMazeFlowMath.IslandRescueRadius, out var rx, out var rz);
                    SendRescue(pl, rx, rz, _st.Y0 + _c.BossTop + 0.3f, ReasonRise);
                    n++;
                }
            }
            return n;
        }
        internal int ClearIslandCenter(List<Player> targets)
        {
            // Only players inside IslandCenterRadius and no lower than BossTop minus 1 are moved,
            // pushed outward to the island ring.
            var foot = _st.Y0 + _c.BossTop + 0.3f;
            var n = 0;
            foreach (var pl in targets)
            {
                if (pl == null || pl.IsDead()) continue;
                var p = pl.transform.position;
                var dx = p.x - _st.Center.x; var dz = p.z - _st.Center.z;
                if (!AshMazeFlowMath.InIslandCenter(dx, dz) || p.y - _st.Y0 < _c.BossTop - 1f) continue;

                AshMazeFlowMath.RescuePoint(dx, dz, AshMazeFlowMath.IslandRescueRadius, out var rx, out var rz);
                SendRescue(pl, rx, rz, foot, ReasonCenter);
                n++;
            }
            return n;
        }

        internal int Solidify(out int violations)
        {
            // New pieces are appended and the state is saved before they are broadcast. violations
            // is passed straight out.
            var pieces = AshFanPieces.SolidifyPieces(_c, _st.Center, _st.FloorR, PlainsSkillCommon.NowMs(), out violations);
            _st.Pieces.AddRange(pieces);
            _st.Save(_nview);
            MistAscentSkill.SendPieces(_nview, _st, pieces);
            return pieces.Count;
        }

        // 撤掉迷宮與旗子並清空迷宮狀態。
        internal void SinkMaze()
        {
            // had starts true when fan or maze text exist, and pieces of kind 7 or 9 also set it.
            // With none of these, nothing is saved or sent.
            var had = _st.Fan != null || _st.MazeText != null;
            foreach (var p in _st.Pieces) if (p.Kind == 7 || p.Kind == 9)
            { p.Removed = true; had = true; }
            if (!had) return;
            _st.Pieces.RemoveAll(p => p.Removed);
            _st.MazeText = null; _st.Fan = null; _st.TrapText = null;
            _st.Save(_nview);
            BossPhaseController.SendAshMaze(_nview, 0, _st.Y0, "");
        }

        internal bool RemoveDeckAndLift()
        {
            // Removes pieces of kind 10 and 11 and turns the lift off. The clear event is then
            // sent for kinds 10, 11, 7 and 9.
            bool had = false;
            foreach (var p in _st.Pieces) if (p.Kind == 10 || p.Kind == 11)
            { p.Removed = true; had = true; }
            if (!had) return false;
            _st.Pieces.RemoveAll(p => p.Removed);
            _st.LiftOn = false;
            _st.Save(_nview);
            // 通知各端這幾類物件已清空。
            foreach (var k in new[] { 10, 11, 7, 9 })
                AshSkillCommon.Evt(_nview, k, EvKindNow, _st.Center, 0f);
            return true;
        }
    }
}
