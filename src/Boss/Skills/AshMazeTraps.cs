using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// T1: the maze traps' shared rules. A trap runs warn, on, cool over and over from the set's
    /// StartMs, shifted by its own phase; it hurts only while on (a pillar always, once started).
    /// The timings travel in the set, so every peer reads the same state from the same string.
    /// AshFanTraps places them on the fan maze and wraps the string as "T2".
    /// </summary>
    internal static class AshMazeTraps
    {
        internal const string Version = "T1";

        // S ground spikes, F flame jet, D spinning door, L lightning, P spinning pillar.
        internal const char KindS = 'S', KindF = 'F', KindD = 'D', KindL = 'L', KindP = 'P';
        /// <summary>Kind order of the timing arrays in a TrapSet.</summary>
        internal const string Kinds = "SFDLP";

        internal enum OpState { Cool, Warn, On }

        /// <summary>What a trap does to a body in its shape right now.</summary>
        internal enum Hit { None, Damage }

        internal struct Trap
        {
            internal char Kind;
            internal int Row;
            internal int Sector;
            /// <summary>F only: 0/1 fire along the ring, 2/3 outward/inward. Every other kind 0.</summary>
            internal int Dir;
            /// <summary>Start of the trap's first warn after StartMs, centiseconds.</summary>
            internal int PhaseCs;

            internal Trap(char kind, int row, int sector, int dir, int phaseCs)
            {
                Kind = kind;
                Row = row;
                Sector = sector;
                Dir = dir;
                PhaseCs = phaseCs;
            }
        }

        internal sealed class TrapSet
        {
            internal readonly List<Trap> Traps = new List<Trap>();
            internal long StartMs;
            // Centiseconds per kind, in Kinds order.
            internal int[] WarnCs = new int[Kinds.Length];
            internal int[] OnCs = new int[Kinds.Length];
            internal int[] CoolCs = new int[Kinds.Length];
        }

        internal static TrapSet MakeSet(Cfg cfg, List<Trap> traps, long startMs)
        {
            var set = new TrapSet { StartMs = startMs };
            if (traps != null) set.Traps.AddRange(traps);
            for (int i = 0; i < Kinds.Length; i++)
            {
                char k = Kinds[i];
                set.WarnCs[i] = Mathf.Max(0, Mathf.RoundToInt(cfg.Warn(k) * 100f));
                set.OnCs[i] = Mathf.Max(0, Mathf.RoundToInt(cfg.On(k) * 100f));
                set.CoolCs[i] = Mathf.Max(0, Mathf.RoundToInt(cfg.Cool(k) * 100f));
            }
            return set;
        }

        private static int PeriodCs(TrapSet set, int k) => set.WarnCs[k] + set.OnCs[k] + set.CoolCs[k];

        /// <summary>
        /// Warn, on or cool at ms, with the progress through that stretch (0..1). Before StartMs, for
        /// an unknown kind or a zero period every trap is cool; a started pillar is always on.
        /// </summary>
        internal static OpState OpAt(TrapSet set, Trap t, long ms, out float progress)
        {
            progress = 0f;
            int k = Kinds.IndexOf(t.Kind);
            if (set == null || k < 0 || ms < set.StartMs) return OpState.Cool;
            if (t.Kind == KindP) return OpState.On;
            int period = PeriodCs(set, k);
            if (period <= 0) return OpState.Cool;
            double x = (ms - set.StartMs) / 10.0 - t.PhaseCs;
            double pos = x - Math.Floor(x / period) * period;
            int w = set.WarnCs[k], o = set.OnCs[k];
            if (pos < w) { progress = (float)(pos / w); return OpState.Warn; }
            if (pos < w + o) { progress = (float)((pos - w) / o); return OpState.On; }
            int c = set.CoolCs[k];
            progress = c > 0 ? (float)((pos - w - o) / c) : 1f;
            return OpState.Cool;
        }

        internal static Hit StateAt(TrapSet set, Trap t, long ms, out float progress)
            => OpAt(set, t, ms, out progress) == OpState.On ? Hit.Damage : Hit.None;

        /// <summary>Number of the trap's cycle at ms (a cycle starts with its warn); negative before the first.</summary>
        internal static long CycleOf(TrapSet set, Trap t, long ms)
        {
            int k = set != null ? Kinds.IndexOf(t.Kind) : -1;
            int period = k >= 0 ? PeriodCs(set, k) : 0;
            if (period <= 0) return 0;
            return (long)Math.Floor(((ms - set.StartMs) / 10.0 - t.PhaseCs) / period);
        }

        /// <summary>One key per trap and cycle: a trap hurts a player once per cycle.</summary>
        internal static long DamageKey(int trapIndex, long cycle) => ((long)trapIndex << 40) ^ (cycle & 0xFFFFFFFFFFL);

        /// <summary>True when cooldownSeconds have passed since lastMs (long.MinValue = never hit).</summary>
        internal static bool GapOk(long lastMs, long nowMs, float cooldownSeconds)
            => lastMs == long.MinValue || nowMs - lastMs >= (long)(cooldownSeconds * 1000f);

        /// <summary>The share of max health a hit may still take under the maze cap, given what was taken.</summary>
        internal static float ApplyCap(Cfg cfg, float taken, float amount)
            => Mathf.Max(0f, Mathf.Min(amount, cfg.DamageCap - taken));

        /// <summary>
        /// Why a kind cannot stand on the answer path as a timed gate, or null: it must warn, fire
        /// and then leave a cool window to pass in.
        /// </summary>
        internal static string GateError(Cfg cfg, char kind)
        {
            if (kind == KindP) return "P never pauses";
            if (Kinds.IndexOf(kind) < 0) return "unknown kind";
            if (cfg.On(kind) <= 0f) return "on time not positive";
            if (cfg.Warn(kind) < MinGateWarn) return string.Format(CultureInfo.InvariantCulture, "warning {0:0.00}s < {1}s", cfg.Warn(kind), MinGateWarn);
            if (cfg.Cool(kind) < MinGateCool) return string.Format(CultureInfo.InvariantCulture, "cool window {0:0.00}s < {1}s", cfg.Cool(kind), MinGateCool);
            return null;
        }

        private const float MinGateWarn = 0.3f;
        private const float MinGateCool = 1.0f;

        /// <summary>"T1|startMs|warn cs x5|on cs x5|cool cs x5|kind:row:sector:dir:phase;..."</summary>
        internal static string Encode(TrapSet s)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(Version);
            sb.Append('|').Append(s.StartMs.ToString(inv));
            foreach (int[] a in new[] { s.WarnCs, s.OnCs, s.CoolCs })
            {
                sb.Append('|');
                for (int i = 0; i < a.Length; i++) sb.Append(i > 0 ? "," : "").Append(a[i].ToString(inv));
            }
            sb.Append('|');
            for (int i = 0; i < s.Traps.Count; i++)
            {
                Trap t = s.Traps[i];
                if (i > 0) sb.Append(';');
                sb.Append(t.Kind).Append(':').Append(t.Row.ToString(inv)).Append(':').Append(t.Sector.ToString(inv))
                  .Append(':').Append(t.Dir.ToString(inv)).Append(':').Append(t.PhaseCs.ToString(inv));
            }
            return sb.ToString();
        }

        /// <summary>Null on any malformed field.</summary>
        internal static TrapSet Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] f = text.Split('|');
            if (f.Length != 6 || f[0] != Version) return null;
            var inv = CultureInfo.InvariantCulture;
            var s = new TrapSet();
            if (!long.TryParse(f[1], NumberStyles.Integer, inv, out s.StartMs)) return null;
            if (!ParseCs(f[2], s.WarnCs) || !ParseCs(f[3], s.OnCs) || !ParseCs(f[4], s.CoolCs)) return null;
            if (f[5].Length == 0) return s;
            foreach (string e in f[5].Split(';'))
            {
                string[] v = e.Split(':');
                if (v.Length != 5 || v[0].Length != 1 || Kinds.IndexOf(v[0][0]) < 0) return null;
                int row, sector, dir, phase;
                if (!int.TryParse(v[1], NumberStyles.Integer, inv, out row)
                    || !int.TryParse(v[2], NumberStyles.Integer, inv, out sector) || sector < 0
                    || !int.TryParse(v[3], NumberStyles.Integer, inv, out dir) || dir < 0 || dir > 3
                    || !int.TryParse(v[4], NumberStyles.Integer, inv, out phase) || phase < 0) return null;
                s.Traps.Add(new Trap(v[0][0], row, sector, dir, phase));
            }
            return s;
        }

        private static bool ParseCs(string text, int[] into)
        {
            string[] v = text.Split(',');
            if (v.Length != into.Length) return false;
            for (int i = 0; i < v.Length; i++)
                if (!int.TryParse(v[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out into[i]) || into[i] < 0) return false;
            return true;
        }

        /// <summary>
        /// Trap settings from the phase parameters ("mazeTrap..."). A per-kind value is the general
        /// key with the kind letter appended, e.g. mazeTrapOnSecondsS for the spikes.
        /// </summary>
        internal sealed class Cfg
        {
            internal readonly bool Enabled;
            internal readonly string KindList;
            internal readonly float WallThickness;
            internal readonly int PeriodCs;
            internal readonly float DesignSpeed;
            internal readonly float PathDelayMax;
            internal readonly int EndClearCells;
            internal readonly float EndClearMeters;
            internal readonly int PathMax;
            internal readonly int MaxPerQuadrant;
            internal readonly int BranchMax;
            internal readonly int MinPathGap;
            internal readonly float DamageCap;
            internal readonly float HitCooldown;
            internal readonly float PillarCooldown;
            internal readonly float StartDelay;
            internal readonly float FxRadius;
            internal readonly int FxLoopBudget;
            private readonly float[] _warn = new float[Kinds.Length];
            private readonly float[] _on = new float[Kinds.Length];
            private readonly float[] _cool = new float[Kinds.Length];
            private readonly float[] _damage = new float[Kinds.Length];

            internal Cfg(Dictionary<string, object> p)
            {
                Enabled = RiftJson.GetBool(p, "mazeTrapsEnabled", true);
                KindList = RiftJson.GetStr(p, "mazeTrapKinds", Kinds) ?? "";
                WallThickness = (float)RiftJson.GetNum(p, "mazeWallThickness", 0.6);
                // At least one phase step (50 cs).
                PeriodCs = Mathf.Max(50, Mathf.RoundToInt((float)RiftJson.GetNum(p, "mazeTrapPeriodSeconds", 4.0) * 100f));
                DesignSpeed = (float)RiftJson.GetNum(p, "mazeDesignSpeed", 5.0);
                PathDelayMax = (float)RiftJson.GetNum(p, "mazeTrapPathDelayMax", 8.0);
                EndClearCells = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapEndClearCells", 2));
                EndClearMeters = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapEndClearMeters", 6.0));
                PathMax = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapPathMax", 4));
                MaxPerQuadrant = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapMaxPerQuadrant", 6));
                BranchMax = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapBranchMax", 2));
                MinPathGap = Mathf.Max(1, RiftJson.GetInt(p, "mazeTrapMinPathGap", 2));
                DamageCap = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapDamageCapPercent", 0.6));
                HitCooldown = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapHitCooldownSeconds", 1.0));
                PillarCooldown = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapPillarCooldownSeconds", 2.0));
                StartDelay = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapStartDelaySeconds", 2.0));
                FxRadius = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapFxRadius", 25.0));
                FxLoopBudget = Mathf.Max(0, RiftJson.GetInt(p, "mazeTrapFxLoopBudget", 200));
                float period = PeriodCs / 100f;
                for (int i = 0; i < Kinds.Length; i++)
                {
                    string k = Kinds[i].ToString();
                    // The pillar never warns or rests: it spins the whole period.
                    bool pillar = Kinds[i] == KindP;
                    _warn[i] = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapWarnSeconds" + k, pillar ? 0.0 : RiftJson.GetNum(p, "mazeTrapWarnSeconds", 0.8)));
                    _on[i] = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapOnSeconds" + k, pillar ? period : RiftJson.GetNum(p, "mazeTrapOnSeconds", 1.2)));
                    // By default the cool window fills the rest of the period, so every kind shares it.
                    _cool[i] = (float)RiftJson.GetNum(p, "mazeTrapCoolSeconds" + k, Mathf.Max(0f, period - _warn[i] - _on[i]));
                    _damage[i] = Mathf.Max(0f, (float)RiftJson.GetNum(p, "mazeTrapDamagePercent" + k, RiftJson.GetNum(p, "mazeTrapDamagePercent", pillar ? 0.10 : 0.15)));
                }
            }

            /// <summary>Client side: bad or missing parameters give the defaults instead of an error.</summary>
            internal static Cfg FromJson(Dictionary<string, object> p)
            {
                try { return new Cfg(p); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Rift] 미로 함정 설정 읽기 실패 - 기본값 사용: " + e.Message);
                    return new Cfg(null);
                }
            }

            internal bool Has(char kind) => Kinds.IndexOf(kind) >= 0 && KindList.IndexOf(kind) >= 0;
            internal float Warn(char kind) => Get(_warn, kind);
            internal float On(char kind) => Get(_on, kind);
            internal float Cool(char kind) => Get(_cool, kind);
            internal float Damage(char kind) => Get(_damage, kind);

            /// <summary>Length of the kind's cycle in seconds, counted in whole centiseconds.</summary>
            internal float PeriodOf(char kind)
                => (Mathf.RoundToInt(Warn(kind) * 100f) + Mathf.RoundToInt(On(kind) * 100f) + Mathf.Max(0, Mathf.RoundToInt(Cool(kind) * 100f))) / 100f;

            private static float Get(float[] a, char kind)
            {
                int i = Kinds.IndexOf(kind);
                return i >= 0 ? a[i] : 0f;
            }
        }
    }
}
