/*
 * Builds raid gimmick slots for a tier from its boss phase thresholds, assigns selected gimmicks
 * to those slots and writes the result as CSV. Thresholds reads the normal-difficulty boss floor.
 * Compute turns each threshold into a boundary slot and, where there is room, a midpoint slot.
 * AutoAssign maps deduplicated gimmick ids onto those slots. ToCsv matches the assignments back to
 * the slots and emits them ordered by HP. Slot ids link the steps, so saved assignments only line
 * up while the tier's thresholds yield the same slot list.
 */
using System;
using System.Collections.Generic;
using Rift.Config;

namespace Rift.Event
{
    // 目標 HP 幾何表: 各閾値に boundary、その閾値と次の閾値(最後は下限 MidFloorHp)の中間に mid。
    internal static class EventSlotPlanner
    {
        internal const double MidFloorHp = 0.10;
        /// <summary>
        /// A mid slot is added only when its threshold is at least this far above the next value;
        /// thresholds 0.5 and 0.48 differ by 0.02, so no mid goes between them.
        /// </summary>
        internal const double MinMidGap = 0.04;
        internal const string BoundaryPrefix = "b";
        internal const string MidPrefix = "m";

        // normal 難易度のボスフロアのフェーズ閾値を、0 と 1 の間の重複なしで HP 降順に返す。
        internal static List<double> Thresholds(string tierId)
        {
            List<double> result = new List<double>();
            TierConfig tier = string.IsNullOrEmpty(tierId) ? null : Plugin.Tiers?.Find(t => t.TierId == tierId);
            // An empty list results when the tier is not found or has no normal difficulty, boss
            // floor or phases; only the first boss floor is read.
            if (tier == null || !tier.Difficulties.TryGetValue("normal", out DifficultyConfig d)) return result;
            FloorConfig f = d.Floors.Find(x => x.IsBossFloor);
            if (f?.Phases == null) return result;
            foreach (PhaseConfig p in f.Phases)
            {
                // Rounding to 4 places happens before the range and duplicate checks, so 0.50001
                // and 0.5 collapse into one threshold.
                double hp = Math.Round(p.HpThreshold, 4);
                if (hp <= 0 || hp >= 1 || result.Contains(hp)) continue;
                result.Add(hp);
            }
            result.Sort((a, b) => b.CompareTo(a));
            return result;
        }

        internal static List<Slot> Compute(string tierId)
        {
            List<Slot> list = new List<Slot>();
            List<double> thresholds = Thresholds(tierId);
            // Slots come out in descending HP order, each boundary followed by its mid; thresholds
            // 0.75, 0.5, 0.12 give b1 0.75, m1 0.625, b2 0.5, m2 0.31, b3 0.12, and no m3 because
            // 0.12 - 0.10 is under MinMidGap.
            for (int i = 0; i < thresholds.Count; i++)
            {
                double hp = thresholds[i];
                list.Add(new Slot { Id = BoundaryPrefix + (i + 1), Boundary = true, Index = i + 1, Hp = hp });
                double next = i + 1 < thresholds.Count ? thresholds[i + 1] : MidFloorHp;
                // A threshold at or below MidFloorHp gives a zero or negative gap, so the lowest
                // threshold then gets no mid.
                if (hp - next < MinMidGap) continue;
                list.Add(new Slot { Id = MidPrefix + (i + 1), Boundary = false, Index = i + 1, Hp = Math.Round((hp + next) / 2d, 4) });
            }
            return list;
        }

        internal class Slot
        {
            public string Id = "";
            public bool Boundary;
            public int Index;
            public double Hp;
        }

        // 筐体数に収まる分を自動で差し込む。boundary 優先、超過分は mid を均等間引き。
        internal class AssignResult
        {
            public List<EventSlot> Assigned = new List<EventSlot>();
            public List<string> Warnings = new List<string>();
        }

        internal static AssignResult AutoAssign(List<string> selectedGimmicks, List<Slot> slots)
        {
            AssignResult result = new AssignResult();
            List<string> uniq = new List<string>();
            if (selectedGimmicks != null)
                foreach (string id in selectedGimmicks)
                    if (System.Array.IndexOf(RaidGimmickConfig.AllIds, id) >= 0 && !uniq.Contains(id)) uniq.Add(id);
            List<Slot> boundaries = new List<Slot>();
            List<Slot> mids = new List<Slot>();
            foreach (Slot s in slots) (s.Boundary ? boundaries : mids).Add(s);
            int n = Math.Min(uniq.Count, boundaries.Count);
            for (int i = 0; i < n; i++) result.Assigned.Add(new EventSlot { SlotId = boundaries[i].Id, GimmickId = uniq[i] });
            int rest = uniq.Count - n;
            int take = Math.Min(rest, mids.Count);
            for (int i = 0; i < take; i++)
            {
                // Spreads the leftover gimmicks evenly over the mids: with 5 mids and 2 gimmicks,
                // i = 0 gives 1.25 truncated to 1 and i = 1 gives 3.75 truncated to 3. Because
                // take never exceeds mids.Count, consecutive values differ by at least one, so
                // indexes stay distinct and below the count.
                int idx = (int)(((i + 0.5) * mids.Count) / take);
                result.Assigned.Add(new EventSlot { SlotId = mids[idx].Id, GimmickId = uniq[n + i] });
            }
            for (int i = n + take; i < uniq.Count; i++) result.Warnings.Add("excess:" + uniq[i]);
            return result;
        }

        // 配置済みスロットを HP 降順に並べて CSV へ。hold は boundary を "1", mid を "0"。
        internal static bool ToCsv(List<EventSlot> assignedSlots, List<Slot> slots, out string gimmickCsv, out string hpCsv, out string holdCsv)
        {
            gimmickCsv = ""; hpCsv = ""; holdCsv = "";
            List<KeyValuePair<Slot, string>> placed = new List<KeyValuePair<Slot, string>>();
            foreach (EventSlot es in assignedSlots)
            {
                Slot s = slots.Find(x => x.Id == es.SlotId);
                // Assignments are dropped when their slot id is not in slots, their gimmick id is
                // unknown, or their slot is already filled; the first assignment for a slot wins.
                if (s == null || placed.Exists(p => p.Key == s) || System.Array.IndexOf(RaidGimmickConfig.AllIds, es.GimmickId) < 0) continue;
                placed.Add(new KeyValuePair<Slot, string>(s, es.GimmickId));
            }
            if (placed.Count == 0) return false;
            placed.Sort((x, y) => y.Key.Hp.CompareTo(x.Key.Hp));
            List<string> ids = new List<string>();
            List<double> hps = new List<double>();
            List<string> holds = new List<string>();
            foreach (KeyValuePair<Slot, string> p in placed) { ids.Add(p.Value); hps.Add(p.Key.Hp); holds.Add(p.Key.Boundary ? "1" : "0"); }
            gimmickCsv = RaidGimmickConfig.ToCsv(ids);
            hpCsv = RaidGimmickConfig.ToCsv(hps);
            holdCsv = string.Join(",", holds);
            return true;
        }

        internal static bool ToCsv(string tierId, List<EventSlot> assignedSlots, out string gimmickCsv, out string hpCsv, out string holdCsv)
        {
            // Recomputes the slots from the current tier config, so saved slot ids are matched
            // against the current thresholds.
            return ToCsv(assignedSlots, Compute(tierId), out gimmickCsv, out hpCsv, out holdCsv);
        }

        // HP は 0.0–1.0 で内部保持し、表示だけ %。
        internal static string HpPercentText(double hp) => (hp * 100d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
