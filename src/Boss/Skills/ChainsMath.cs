/*
 * Holds stateless formulas for the chains fight: target count, bind time, beam damage, summon
 * counts and caps, wave interleaving, cycle gates and contact timers. It also has a
 * colon/semicolon text encoding for ChainSlot lists. Serialize and Parse must keep the same
 * nine-field order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rift.Boss.Skills
{
    /// <summary>쇠사슬 보스전 순수 계산(테스트 가능, 인원수 비례).</summary>
    internal static class ChainsMath
    {
        /// <summary>
        /// Largest height difference, in either direction, that InContact still accepts.
        /// </summary>
        internal const float ContactVerticalTolerance = 2.5f;

        /// <summary>
        /// With 1 player the result is 1, 2 gives 1, 3 gives 2, 4 gives 3, and 10 is capped at 3.
        /// With two or more players, at least one is always left out.
        /// </summary>
        internal static int TargetCount(int players)
        {
            if (players <= 1) return 1;
            var desired = players <= 3 ? 2 : 3;
            return Math.Min(desired, players - 1);
        }

        /// <summary>
        /// Player counts below 1 add nothing. For example, base 5 with 2 per extra player and 3
        /// players gives 9.
        /// </summary>
        internal static float BindSeconds(int players, float baseSec, float perExtra) => baseSec + perExtra * Math.Max(0, players - 1);

        internal static float BeamPercent(int players, float soloPct, float heavyPct) => players <= 1 ? soloPct : heavyPct;

        /// <summary>
        /// A non-lethal beam is capped so current HP stays at least 1. With maxHp 200 and 30%, the
        /// amount is 60, but at curHp 40 it drops to 39, and at curHp 0.5 it becomes 0.
        /// </summary>
        internal static float BeamAmount(float maxHp, float curHp, float pct, bool lethal)
        {
            var amount = maxHp * pct / 100f;
            return lethal ? amount : Math.Max(0f, Math.Min(amount, curHp - 1f));
        }

        /// <summary>
        /// One player gives 2 brutes, 2 shamans and 0 lox. Three players give 4, 4 and 2.
        /// </summary>
        internal static void SummonCounts(int players, out int brute, out int shaman, out int lox)
        {
            var p = Math.Max(1, players);
            brute = p + 1;
            shaman = p + 1;
            lox = p >= 2 ? p - 1 : 0;
        }

        internal static int MaxAlive(int players, int baseCap, int perExtra) =>
            Math.Max(1, baseCap + perExtra * (Math.Max(1, players) - 1));

        /// <summary>단일군이면 통째로 한 그룹, 섞이면 종류별 라운드로빈(최대한 많이 교대).</summary>
        internal static int[] WaveOrder(int brute, int shaman, int lox)
        {
            // Type indices follow the argument order, and negative counts count as zero. Each pass
            // takes one of every type still remaining, so (2,3,1) yields 0,1,2,0,1,1.
            var r = new[] { Math.Max(0, brute), Math.Max(0, shaman), Math.Max(0, lox) };
            var order = new List<int>();
            bool any = true;
            while (any)
            {
                any = false;
                for (int t = 0; t < 3; t++)
                    if (r[t] > 0) { order.Add(t); r[t]--; any = true; }
            }
            return order.ToArray();
        }

        /// <summary>
        /// Lava runs on cycles 1 through lavaMax. Pre-steps run only on those same cycles from the
        /// second one on.
        /// </summary>
        internal static bool RunLava(int cycle, int lavaMax) => cycle >= 1 && cycle <= lavaMax;
        internal static bool RunPreSteps(int cycle, int lavaMax) => cycle >= 2 && cycle <= lavaMax;

        internal static bool InContact(float horizontal, float vertical, float radius) =>
            horizontal <= radius && Math.Abs(vertical) <= ContactVerticalTolerance;

        /// <summary>
        /// Contact must be unbroken: any tick without touching resets the accumulator to zero.
        /// </summary>
        internal static float ContactAccum(float acc, bool touching, float dt) => touching ? acc + dt : 0f;
        /// <summary>
        /// The small epsilon absorbs float drift from summing dt, so ten 0.1 steps still complete a
        /// need of 1. The need has a floor of 0.01.
        /// </summary>
        internal static bool ContactDone(float acc, float need) => acc + 0.0001f >= Math.Max(0.01f, need);
        internal static float ContactProgress(float acc, float need) =>
            Math.Min(1f, Math.Max(0f, acc / Math.Max(0.01f, need)));

        /// <summary>
        /// Each slot becomes nine colon-separated integers, and slots are joined by semicolons. The
        /// invariant culture keeps the text the same on every locale, and null input gives an empty
        /// string.
        /// </summary>
        internal static string Serialize(IList<ChainSlot> slots)
        {
            var sb = new System.Text.StringBuilder();
            if (slots == null) return "";
            var ci = CultureInfo.InvariantCulture;
            for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                if (sb.Length > 0) sb.Append(';');
                sb.Append(s.Slot.ToString(ci)).Append(':').Append(s.PlayerId.ToString(ci)).Append(':')
                  .Append(s.Ax.ToString(ci)).Append(':').Append(s.Ay.ToString(ci)).Append(':').Append(s.Az.ToString(ci)).Append(':')
                  .Append(s.Tx.ToString(ci)).Append(':').Append(s.Tz.ToString(ci)).Append(':')
                  .Append(s.EndMs.ToString(ci)).Append(':').Append(s.State.ToString(ci));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty input gives an empty list. An entry without exactly nine fields, or with any field
        /// that fails to parse, is dropped while the rest are kept.
        /// </summary>
        internal static List<ChainSlot> Parse(string text)
        {
            var list = new List<ChainSlot>();
            if (string.IsNullOrEmpty(text)) return list;
            var ci = CultureInfo.InvariantCulture;
            foreach (var part in text.Split(';'))
            {
                var f = part.Split(':');
                if (f.Length != 9) continue;
                ChainSlot s = default(ChainSlot);
                if (!int.TryParse(f[0], NumberStyles.Integer, ci, out s.Slot)) continue;
                if (!long.TryParse(f[1], NumberStyles.Integer, ci, out s.PlayerId)) continue;
                if (!int.TryParse(f[2], NumberStyles.Integer, ci, out s.Ax)) continue;
                if (!int.TryParse(f[3], NumberStyles.Integer, ci, out s.Ay)) continue;
                if (!int.TryParse(f[4], NumberStyles.Integer, ci, out s.Az)) continue;
                if (!int.TryParse(f[5], NumberStyles.Integer, ci, out s.Tx)) continue;
                if (!int.TryParse(f[6], NumberStyles.Integer, ci, out s.Tz)) continue;
                if (!long.TryParse(f[7], NumberStyles.Integer, ci, out s.EndMs)) continue;
                if (!int.TryParse(f[8], NumberStyles.Integer, ci, out s.State)) continue;
                list.Add(s);
            }
            return list;
        }
    }
}
