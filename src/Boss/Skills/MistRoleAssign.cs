/*
 * Assigns players to roles and zones from plain data. Slots are first limited by per-role caps.
 * Players, sorted by entry time and then id, claim the slot they picked; contested or unusable
 * picks overflow to role 2. Players who picked nothing go to the nearest remaining slots. AllReady
 * uses the same occupancy pass to check that every pick is valid and fully held.
 */
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    // 위치 기반 역할 배분의 순수 핵심 — Unity 타입을 쓰지 않는다.
    internal struct RolePlayer
    {
        internal long Id;
        // 선택한 슬롯 번호, 미선택 = -1
        internal int Slot;
        // 자기 역할 판 홀드 누적 초
        internal float HoldSeconds;
        // 배정 정렬 키: 입장 순서 → id
        internal long EnterMs;
        /// <summary>
        /// Compared against slot X and Z as squared planar distance when placing unselected
        /// players.
        /// </summary>
        internal double X;
        internal double Z;

        internal RolePlayer(long id, int slot, float holdSeconds, long enterMs, double x, double z)
        {
            Id = id;
            Slot = slot;
            HoldSeconds = holdSeconds;
            EnterMs = enterMs;
            X = x;
            Z = z;
        }
    }

    internal sealed class RoleAssignResult
    {
        internal readonly Dictionary<long, int> Roles = new Dictionary<long, int>();
        internal readonly Dictionary<long, int> Zones = new Dictionary<long, int>();
    }

    internal static class MistRoleAssign
    {
        // 사용 가능 슬롯 — 역할별 캐파(RoleCfg.Cap)를 넘는 슬롯은 쓰지 않는다
        private static bool[] UsableSlots(RoleSlot[] slots, RoleCfg cfg)
        {
            // Caps are applied in slot order: with a cap of 2 for a role that has three slots, the
            // first two are usable and the third is not.
            var usable = new bool[slots.Length];
            var used = new Dictionary<int, int>();
            for (var i = 0; i < slots.Length; i++)
            {
                used.TryGetValue(slots[i].Role, out var n);
                if (n >= cfg.Cap(slots[i].Role)) continue;
                usable[i] = true;
                used[slots[i].Role] = n + 1;
            }
            return usable;
        }

        // 입장 순서 → id, 결정론적
        private static int CompareEnter(RolePlayer a, RolePlayer b)
        {
            // An earlier EnterMs wins, and equal times fall back to the smaller id, so the result
            // does not depend on input order.
            var dm = a.EnterMs.CompareTo(b.EnterMs);
            return dm != 0 ? dm : a.Id.CompareTo(b.Id);
        }

        // 슬롯 점유 계획 — 선택 슬롯의 주인, 오버플로(사용 불가·이미 찬 슬롯), 미선택 플레이어
        private sealed class Occ
        {
            internal RolePlayer[] Owners;
            internal bool[] HasOwner;
            internal readonly List<RolePlayer> Overflow = new List<RolePlayer>();
            internal readonly List<RolePlayer> Unselected = new List<RolePlayer>();
        }

        private static Occ Occupancy(IList<RolePlayer> players, RoleSlot[] slots, bool[] usable)
        {
            var occ = new Occ { Owners = new RolePlayer[slots.Length], HasOwner = new bool[slots.Length] };
            // Sorting a copy leaves the caller's list untouched; the earliest entrant keeps a
            // contested slot and later ones overflow.
            var sorted = new List<RolePlayer>(players);
            sorted.Sort(CompareEnter);
            foreach (var p in sorted)
            {
                if (p.Slot < 0) { occ.Unselected.Add(p); continue; }
                if (p.Slot >= slots.Length || !usable[p.Slot] || occ.HasOwner[p.Slot])
                {
                    // 사용 불가 슬롯을 가리킨 경우도 오버플로로 처리한다
                    occ.Overflow.Add(p);
                    continue;
                }
                occ.HasOwner[p.Slot] = true;
                occ.Owners[p.Slot] = p;
            }
            return occ;
        }

        // 모든 플레이어가 유효한 슬롯을 선택했고 각 주인이 홀드 시간을 채웠으면 true
        internal static bool AllReady(IList<RolePlayer> players, RoleSlot[] slots, RoleCfg cfg)
        {
            // A null or empty player list is never ready.
            if (players == null || players.Count == 0) return false;
            var occ = Occupancy(players, slots, UsableSlots(slots, cfg));
            if (occ.Overflow.Count > 0 || occ.Unselected.Count > 0) return false;
            for (var i = 0; i < slots.Length; i++)
                if (occ.HasOwner[i] && occ.Owners[i].HoldSeconds < cfg.HoldSeconds) return false;
            return true;
        }

        internal static RoleAssignResult Assign(IList<RolePlayer> players, RoleSlot[] slots, RoleCfg cfg)
        {
            var result = new RoleAssignResult();
            if (players == null || players.Count == 0) return result;
            // A lone player with SoloSkip gets role 7 and zone -1 without any slot being
            // considered.
            if (players.Count == 1 && cfg.SoloSkip)
            {
                result.Roles[players[0].Id] = 7;
                result.Zones[players[0].Id] = -1;
                return result;
            }

            var usable = UsableSlots(slots, cfg);
            var occ = Occupancy(players, slots, usable);
            // This is the occupancy list itself, and it shrinks as players are placed below.
            var unselected = occ.Unselected;

            var taken = new bool[slots.Length];
            for (var i = 0; i < slots.Length; i++)
                if (occ.HasOwner[i])
                {
                    result.Roles[occ.Owners[i].Id] = slots[i].Role;
                    result.Zones[occ.Owners[i].Id] = i;
                    taken[i] = true;
                }
            // 오버플로 → 역할 2의 빈 사용 가능 슬롯 하나를 차지, 없으면 슬롯 없이 역할 2
            foreach (var o in occ.Overflow)
            {
                // Overflow players, in entry order, each take the first free usable role-2 slot;
                // once those run out, they get role 2 with zone -1.
                var freeSlot = -1;
                for (var i = 0; i < slots.Length; i++)
                    if (usable[i] && !taken[i] && slots[i].Role == 2) { freeSlot = i; break; }
                if (freeSlot >= 0) taken[freeSlot] = true;
                result.Roles[o.Id] = 2;
                result.Zones[o.Id] = freeSlot;
            }

            // 미선택 → 남은 사용 가능 슬롯에 역할 순서대로 가장 가까운 플레이어를 배정
            foreach (var pref in new[] { 1, 4, 2 })
            {
                for (var i = 0; i < slots.Length; i++)
                {
                    if (!usable[i] || taken[i]) continue;
                    if (slots[i].Role != pref) continue;
                    // This break ends only the current role's slot scan; later roles then find the
                    // list empty as well.
                    if (unselected.Count == 0) break;
                    // Picks the nearest player by squared distance, with ties going to the smaller
                    // id: two players both at distance² 9 with ids 5 and 3 give id 3.
                    var best = 0;
                    var bestD = Dist2(unselected[0], slots[i]);
                    for (var k = 1; k < unselected.Count; k++)
                    {
                        var dk = Dist2(unselected[k], slots[i]);
                        if (dk < bestD || (dk == bestD && unselected[k].Id < unselected[best].Id))
                        {
                            best = k;
                            bestD = dk;
                        }
                    }
                    var pick = unselected[best];
                    unselected.RemoveAt(best);
                    taken[i] = true;
                    result.Roles[pick.Id] = slots[i].Role;
                    result.Zones[pick.Id] = i;
                }
            }

            // 남은 미선택 → 슬롯 없이 역할 2
            foreach (var u in unselected)
            {
                // Players left after all preferred slots are filled get role 2 with no zone.
                result.Roles[u.Id] = 2;
                result.Zones[u.Id] = -1;
            }
            return result;
        }

        private static double Dist2(RolePlayer p, RoleSlot s)
        {
            var dx = p.X - s.X;
            var dz = p.Z - s.Z;
            return dx * dx + dz * dz;
        }
    }
}
