using System;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// Trap-module runtime tunables.
    /// </summary>
    internal sealed class TrapTuning
    {
        /// <summary>
        /// Horizontal ramp length for a ramp cut of this <paramref name="depth" />:
        /// ramps rise at exactly <see cref="RampMaxSlopeDeg" /> degrees relative to the room floor.
        /// </summary>
        internal int RampLength(int depth) =>
            (int)System.Math.Ceiling(depth / System.Math.Tan(RampMaxSlopeDeg * System.Math.PI / 180.0));

        // -- Pit (함정 구멍) --
        internal int PitDamagePct = 22;                  // % of max HP per hit
        internal int PitRehitMs = 1000;
        internal int SpikeRiseMs = 150;
        internal int SpikeHoldMs = 1200;

        // -- Cut room geometry --
        internal int RampMaxSlopeDeg = 25;               // every ramp rises at exactly this angle; length follows the depth
        internal int SinkDelayMs = 2000;                 // sinking: visible before it begins dropping
        internal int SinkMs = 600;                       // sinking: single drop time
        internal int SinkDownMs = 3500;                  // sinking: lowered hold
        internal int SinkRiseMs = 1000;                  // sinking: rise time

        // -- One-way platform (비탈진 cut의 중앙 발판) --
        internal int JumpGapMaxM = 3;                    // largest middle gap a full jump can always cross
        internal int JumpGapMinM = 2;                    // smallest forced gap (keeps every platform a real jump)
        internal int PlatformMinM = 3;                   // platform floorboards can never fall below this width

        internal int ColliderPadCm = 25;

        // -- Pendulum (진자) --
        internal int PendDamagePct = 20;                 // % of max HP per hit
        internal int PendRehitMs = 1500;
        internal int PendPushForce = 10;
        internal int MovingWallClearM = 1;

        /// <summary>
        /// With pivot 9 and arm 7 the arm tip hangs 2 m above the pit floor at rest, and
        /// OverheadFootM puts the slab threshold at 9 - 7 + 1 = 3 m.
        /// </summary>
        internal int PendPivotM = 9;                     // pivot height above the pit floor
        internal int PendArmM = 7;                       // arm length from the pivot to the blade
        internal int PendAmpDeg = 36;                    // swing amplitude
        /// <summary>
        /// AngleAt reaches full amplitude a quarter period after each zero crossing: 640 ms at
        /// 2560.
        /// </summary>
        internal int PendPeriodMs = 2560;                // swing period
        /// <summary>
        /// Full gate width; SweepHit, ChainRunWindowMs and Baffles each halve it, so 6 gives 3 m
        /// either side of the pivot (30 dm in Baffles).
        /// </summary>
        internal int PendGateM = 6;
        internal int PendBaffleH = 4;
        /// <summary>
        /// PassWindowMs and ChainRunWindowMs divide by 100 for m/s (500 gives 5 m/s) and return 0
        /// when this is zero or negative.
        /// </summary>
        internal int PendRunCmps = 500;                  // assumed run speed through the pit
        internal int PendWindowMinMs = 700;              // minimum passable window
        internal int PendPitClearM = 6;

        // -- Arrow (화살) --
        internal int ArrowCueMs = 400;
        internal int ArrowSpeedCmps = 1600;
        internal int ArrowHeightCm = 110;
        internal int ArrowDamagePct = 20;
        internal int ArrowRehitMs = 1000;
        internal int ArrowReloadMs = 3000;               // gap before the next arrow after a shot
        internal int ArrowRandomMain = 4;                // random points along the main corridor
        internal int ArrowRandomBranch = 2;              // random points per branch
        internal int ArrowNearMinM = 30;
        internal int ArrowNearMaxM = 150;
        internal int ArrowPickGapM = 40;                 // random-point picking excludes ±gap around existing points
    }

    /// <summary>
    /// Hand-rolled reading and validation of trap definitions. Every reader adds its
    /// problems to the error list and returns null when any were added.
    /// </summary>
    internal static class TrapJson
    {
        // Integral number within ±100000.
        private static bool Int(object v, out int result)
        {
            result = 0;
            // Only a boxed double passes, so a whole value of any other boxed type fails.
            if (!(v is double)) return false;
            double x = (double)v;
            // Whole values only (3.0 passes, 3.5 fails); the ±100000 bound keeps the cast to int
            // in range.
            if (x != Math.Floor(x) || Math.Abs(x) > 100000d) return false;
            result = (int)x;
            return true;
        }

        internal static bool TryRect(Dictionary<string, object> d, out int x0, out int z0, out int x1, out int z1)
        {
            // Outputs are zeroed first, so a failed parse leaves zeros or only the values read
            // before the failure.
            x0 = z0 = x1 = z1 = 0;
            var rect = d.ContainsKey("rect") ? d["rect"] as List<object> : null;
            // The extent must be strictly positive on both axes, so a zero-width rect such as
            // [0,0,0,5] is rejected.
            return rect != null && rect.Count == 4
                && Int(rect[0], out x0) && Int(rect[1], out z0) && Int(rect[2], out x1) && Int(rect[3], out z1)
                && x1 > x0 && z1 > z0;
        }

        internal static FloorCutDef ReadCut(Dictionary<string, object> d, string at, List<string> errors)
        {
            // Errors are counted from here, so entries already in the shared list do not make this
            // entry fail; every problem of this entry is reported before returning.
            int before = errors.Count;
            if (d == null)
            {
                errors.Add(at + " 항목이 객체가 아님");
                return null;
            }
            var cut = new FloorCutDef
            {
                Id = RiftJson.GetStr(d, "id", ""),
                Room = RiftJson.GetStr(d, "room", ""),
                Trap = RiftJson.GetStr(d, "trap", "")
            };
            // The id goes into the location prefix so every message names the entry; an empty id
            // shows as "()".
            at = at + "(" + cut.Id + ")";
            if (cut.Id.Length == 0) errors.Add(at + " id가 비어 있음");
            if (cut.Trap.Length == 0) errors.Add(at + " trap(pit 앵커 id)이 비어 있음");
            if (!TryRect(d, out cut.X0, out cut.Z0, out cut.X1, out cut.Z1))
                errors.Add(at + " rect는 [x0,z0,x1,z1] 정수(x0<x1, z0<z1)여야 함");
            // depth is optional and keeps its default when absent; only a present, non-integral
            // value is an error.
            if (d.ContainsKey("depth") && !Int(d["depth"], out cut.Depth))
                errors.Add(at + " depth는 정수여야 함");
            // ramp is required: a missing or malformed object, an unknown edge or rise, or a
            // missing width all add the same single message.
            var ramp = d.ContainsKey("ramp") ? d["ramp"] as Dictionary<string, object> : null;
            if (ramp == null
                || !TrapDir.TryParse(RiftJson.GetStr(ramp, "edge", ""), out cut.RampEdge)
                || !TrapDir.TryParse(RiftJson.GetStr(ramp, "rise", ""), out cut.RampRise)
                || !ramp.ContainsKey("width")
                || !Int(ramp["width"], out cut.RampWidth))
                errors.Add(at + " ramp는 {edge,rise: N/E/S/W, width: 정수}여야 함");
            if (d.ContainsKey("phase")) errors.Add(at + " cut에는 phase를 둘 수 없음(V31)");
            return errors.Count == before ? cut : null;
        }

        internal static PendulumDef ReadPendulum(Dictionary<string, object> d, string at, List<string> errors)
        {
            int before = errors.Count;
            if (d == null)
            {
                errors.Add(at + " 항목이 객체가 아님");
                return null;
            }
            var pend = new PendulumDef { Id = RiftJson.GetStr(d, "id", "") };
            at = at + "(" + pend.Id + ")";
            if (pend.Id.Length == 0) errors.Add(at + " id가 비어 있음");
            if (d.ContainsKey("pos")) errors.Add(at + " 진자는 posDm(정수 dm)만 씀(V4, pos 불가)");
            var pos = d.ContainsKey("posDm") ? d["posDm"] as List<object> : null;
            if (pos == null || pos.Count != 2 || !Int(pos[0], out pend.XDm) || !Int(pos[1], out pend.ZDm))
                errors.Add(at + " posDm은 [xDm,zDm] 정수(dm = 0.1m)여야 함(템플릿 로컬 피벗)");
            if (d.ContainsKey("anchor")) errors.Add(at + " 진자에 anchor는 쓰지 않음(posDm [x,z]만, 개편 §10)");
            // 0 passes here; TryAngleDeg rejects a period of 0 or less, so such a pendulum's blade
            // never registers a hit.
            if (d.ContainsKey("periodMs") && (!Int(d["periodMs"], out pend.PeriodMs) || pend.PeriodMs < 0))
                errors.Add(at + " periodMs는 정수(0 이상)여야 함");
            // Any sign is allowed; PhaseMsOf folds a negative phase into [0, period).
            if (d.ContainsKey("phaseMs") && !Int(d["phaseMs"], out pend.PhaseMs))
                errors.Add(at + " phaseMs는 정수여야 함");
            if (d.ContainsKey("phase")) errors.Add(at + " 진자에는 phase를 둘 수 없음(phaseMs만)");
            return errors.Count == before ? pend : null;
        }

        internal static PlatformDef ReadPlatform(Dictionary<string, object> d, string at, List<string> errors)
        {
            int before = errors.Count;
            if (d == null)
            {
                errors.Add(at + " 항목이 객체가 아님");
                return null;
            }
            var plat = new PlatformDef
            {
                Id = RiftJson.GetStr(d, "id", ""),
                Room = RiftJson.GetStr(d, "room", ""),
                Cut = RiftJson.GetStr(d, "cut", "")
            };
            at = at + "(" + plat.Id + ")";
            if (plat.Id.Length == 0) errors.Add(at + " id가 비어 있음");
            if (plat.Cut.Length == 0) errors.Add(at + " cut이 비어 있음");
            // Matched case-sensitively; an unknown or missing kind adds an error, so the entry
            // comes back null.
            string kind = RiftJson.GetStr(d, "kind", "");
            if (kind == "fixed") plat.Kind = PlatformKind.Fixed;
            else if (kind == "sinking") plat.Kind = PlatformKind.Sinking;
            else if (kind == "moving") plat.Kind = PlatformKind.Moving;
            else errors.Add(at + " 알 수 없는 kind: '" + kind + "'");
            if (!TryRect(d, out plat.X0, out plat.Z0, out plat.X1, out plat.Z1))
                errors.Add(at + " rect는 [x0,z0,x1,z1] 정수(x0<x1, z0<z1)여야 함");
            if (d.ContainsKey("phase")) errors.Add(at + " 발판에는 phase를 둘 수 없음(V31)");
            // path, speedCmps and pauseMs are required only for moving platforms; phaseMs stays
            // optional.
            if (plat.Kind == PlatformKind.Moving)
            {
                var path = d.ContainsKey("path") ? d["path"] as Dictionary<string, object> : null;
                if (path == null
                    || !TrapDir.TryParse(RiftJson.GetStr(path, "dir", ""), out plat.PathDir)
                    || !path.ContainsKey("travel")
                    || !Int(path["travel"], out plat.Travel))
                    errors.Add(at + " moving의 path는 {dir: N/E/S/W, travel: 정수}여야 함");
                if (!d.ContainsKey("speedCmps") || !Int(d["speedCmps"], out plat.SpeedCmps))
                    errors.Add(at + " moving의 speedCmps는 정수여야 함");
                if (!d.ContainsKey("pauseMs") || !Int(d["pauseMs"], out plat.PauseMs))
                    errors.Add(at + " moving의 pauseMs는 정수여야 함");
                if (d.ContainsKey("phaseMs") && !Int(d["phaseMs"], out plat.PhaseMs))
                    errors.Add(at + " moving의 phaseMs는 정수여야 함");
            }
            return errors.Count == before ? plat : null;
        }
    }
}
