/*
 * Holds the pincer tunables and the pure math behind the skill. ChooseTarget picks a target, and
 * InFan tests each player against the boss-to-target direction. Resolve turns the per-player
 * PincerVictim flags into percentages, and SoloCap trims a lone player's share. EncodeId and the
 * two decoders share one bit layout, so a cast number and a fan yaw travel in a single int.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rift.Boss.Skills {
    /// <summary>
    /// Each field is read once at construction by key, with a default passed alongside. The
    /// percentages are fractions such as 0.45.
    /// </summary>
    internal sealed class PincerCfg {
        internal readonly float CastSeconds;
        internal readonly float HalfAngle;
        internal readonly float Range;
        internal readonly float StaggerSeconds;
        internal readonly float FacingDot;
        internal readonly double BlockedPercent;
        internal readonly double HitPercent;
        internal readonly double MissHealPercent;
        internal readonly double MissSplashPercent;
        internal readonly double SoloCapPercent;
        internal readonly long BlockGraceMs;

        internal PincerCfg() : this(null) { }

        internal PincerCfg(Dictionary<string, object> p) {
            CastSeconds = (float)Rift.Config.RiftJson.GetNum(p, "pincerCastSeconds", 4.0);
            HalfAngle = (float)Rift.Config.RiftJson.GetNum(p, "pincerHalfAngle", 45.0);
            Range = (float)Rift.Config.RiftJson.GetNum(p, "pincerRange", 10.0);
            StaggerSeconds = (float)Rift.Config.RiftJson.GetNum(p, "pincerStaggerSeconds", 3.0);
            FacingDot = (float)Rift.Config.RiftJson.GetNum(p, "blockFacingDot", 0.5);
            BlockedPercent = Rift.Config.RiftJson.GetNum(p, "pincerBlockedPercent", 0.15);
            HitPercent = Rift.Config.RiftJson.GetNum(p, "pincerHitPercent", 0.45);
            MissHealPercent = Rift.Config.RiftJson.GetNum(p, "pincerMissHealPercent", 0.02);
            MissSplashPercent = Rift.Config.RiftJson.GetNum(p, "pincerMissSplashPercent", 0.10);
            SoloCapPercent = Rift.Config.RiftJson.GetNum(p, "soloPincerCapPercent", 0.40);
            BlockGraceMs = (long)Rift.Config.RiftJson.GetNum(p, "blockGraceMs", 300.0);
        }
    }

    internal struct PincerCand {
        internal long Id;
        internal int Role;
        internal double X;
        internal double Z;
        internal PincerCand(long id, int role, double x, double z) { Id = id; Role = role; X = x; Z = z; }
    }

    /// <summary>
    /// These are the per-player inputs to Resolve, all computed by the caller.
    /// </summary>
    internal struct PincerVictim {
        internal long Id;
        internal bool InFan;
        internal bool IsTarget;
        internal bool BlockOk;
        internal PincerVictim(long id, bool inFan, bool isTarget, bool blockOk) {
            Id = id;
            InFan = inFan;
            IsTarget = isTarget;
            BlockOk = blockOk;
        }
    }

    /// <summary>
    /// Percent lines up index by index with the victims list. Rage is set only when the fan caught
    /// nobody.
    /// </summary>
    internal sealed class PincerResult {
        internal double[] Percent;
        internal bool BlockSuccess;
        internal bool Rage;
    }

    // Pincer geometry and rules. The fan direction runs from the boss to the target.
    internal static class MistPincerMath {
        /// <summary>
        /// The low 12 bits hold the yaw step (4096 per turn, about 0.088 degrees each). The cast
        /// number sits above, masked to 19 bits, so packed ids use 31 bits and stay non-negative.
        /// </summary>
        internal const int AngleBits = 12;
        internal const int AngleSteps = 1 << AngleBits;
        internal const int NumberMask = (1 << 19) - 1;

        internal static bool IsTankRole(int role) { return role == 1 || role == 7; }

        /// <summary>
        /// Atan2(dx, dz) measures yaw from +Z toward +X, so (0,1) gives 0 and (1,0) gives 90.
        /// Negative results are shifted into [0, 360).
        /// </summary>
        internal static double YawDeg(double dx, double dz) {
            double yaw = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            return yaw < 0.0 ? yaw + 360.0 : yaw;
        }

        // Packs the cast number and a quantized yaw into a single event id.
        internal static int EncodeId(int number, double yawDeg) {
            // Normalising comes first because % keeps the sign of a negative input.
            double yaw = yawDeg % 360.0;
            if (yaw < 0.0) yaw += 360.0;
            // A value just under 360 can round up to 4096, and the final % folds it back to step
            // 0. 90 degrees gives step 1024.
            int step = (int)Math.Round(yaw * AngleSteps / 360.0) % AngleSteps;
            // Number 5 at 90 degrees packs to 5*4096+1024 = 21504.
            return (number & NumberMask) << AngleBits | step;
        }

        internal static int DecodeNumber(int id) { return id >> AngleBits; }

        /// <summary>
        /// This returns only the quantized yaw, which can be off from the sent yaw by up to half a
        /// step.
        /// </summary>
        internal static double DecodeYawDeg(int id) { return (id & (AngleSteps - 1)) * 360.0 / AngleSteps; }

        // Tanks take priority; ties on distance go to the lower id.
        internal static bool SelectTarget(IList<PincerCand> cands, double bossX, double bossZ, out long id) {
            id = 0;
            if (cands == null || cands.Count == 0) return false;
            // When any tank is present, non-tanks are skipped even if closer.
            bool hasTank = false;
            for (int i = 0; i < cands.Count; i++)
                if (IsTankRole(cands[i].Role)) { hasTank = true; break; }
            bool best = false;
            double bestD = 0;
            for (int i = 0; i < cands.Count; i++) {
                PincerCand c = cands[i];
                if (hasTank && !IsTankRole(c.Role)) continue;
                double d = (c.X - bossX) * (c.X - bossX) + (c.Z - bossZ) * (c.Z - bossZ);
                // The first eligible candidate is taken. Later ones replace it only when strictly
                // closer, or equally close with a smaller id, so list order does not matter.
                if (!best || d < bestD || (d == bestD && c.Id < id)) {
                    best = true;
                    bestD = d;
                    id = c.Id;
                }
            }
            return best;
        }

        // Keep the current target when they are still present; otherwise fall
        // back to the nearest rule used by first acquisition and last-moment snap.
        internal static bool ChooseTarget(long currentId, bool hasCurrent, IList<PincerCand> cands, double bossX, double bossZ, out long id) {
            if (hasCurrent && cands != null) {
                for (int i = 0; i < cands.Count; i++)
                    if (cands[i].Id == currentId) { id = currentId; return true; }
            }
            return SelectTarget(cands, bossX, bossZ, out id);
        }

        // A player exactly at the boss is inside the fan.
        internal static bool InFan(double bossX, double bossZ, double dirX, double dirZ,
                                 double px, double pz, double halfAngleDeg, double range) {
            double dx = px - bossX, dz = pz - bossZ;
            double len = Math.Sqrt(dx * dx + dz * dz);
            if (len > range + 1e-9) return false;
            if (len < 1e-9) return true;
            double dl = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // A zero-length direction defines no cone, so anyone not at the boss is outside.
            if (dl < 1e-9) return false;
            double cos = (dx * dirX + dz * dirZ) / (len * dl);
            // The clamp keeps Acos away from rounding just past ±1, which would give NaN and fail
            // the test.
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            return Math.Acos(cos) * 180.0 / Math.PI <= halfAngleDeg + 1e-9;
        }

        internal static PincerResult Resolve(IList<PincerVictim> v, PincerCfg c) {
            PincerResult r = new PincerResult { Percent = new double[v.Count] };
            bool any = false;
            for (int i = 0; i < v.Count; i++)
                if (v[i].InFan) { any = true; break; }
            // A miss gives every listed player the splash percent. Rage is set only if the list is
            // non-empty.
            if (!any) {
                r.Rage = v.Count > 0;
                for (int i = 0; i < v.Count; i++) r.Percent[i] = c.MissSplashPercent;
                return r;
            }
            for (int i = 0; i < v.Count; i++) {
                if (!v[i].InFan) continue;
                // Only the target can block. Others in the fan take the full hit, and anyone
                // outside keeps 0.
                if (v[i].IsTarget && v[i].BlockOk) {
                    r.Percent[i] = c.BlockedPercent;
                    r.BlockSuccess = true;
                } else {
                    r.Percent[i] = c.HitPercent;
                }
            }
            return r;
        }

        /// <summary>
        /// For example, 0.45 with cap 0.40 at 30% health gives 0.25, and at 4% health gives 0.
        /// </summary>
        internal static double SoloCap(double pct, double healthRatio, double soloCap) {
            return Math.Max(0.0, Math.Min(Math.Min(pct, soloCap), healthRatio - 0.05));
        }
    }
}
