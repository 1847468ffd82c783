/*
 * Holds the runtime state of the boss's ascent arena: a phase number, the placed pieces with tops
 * measured from Y0, and the timed poison, lift and deck data. Height queries (TopAt, Supports,
 * OnHigh, SurfaceWorldY) walk Pieces. PieceHit tests whether a point lies over a piece, using a
 * shape chosen by the piece kind, and PieceTop gives the piece height at the current time, adding
 * lift travel or stone bobbing. RandomHighPoint picks area-weighted spots on high pieces. Save
 * writes the state to the ZDO when this peer owns the view, TryRestore rebuilds an idle instance
 * from those keys, and Shutdown releases the guard, wipes the ZDO and resets the fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
namespace Rift.Boss.Skills {
    internal sealed class MistAscentState {
        /// <summary>
        /// Active treats Climbing through Deck as one contiguous range, so None and Collapsing both
        /// count as inactive; the numeric order matters.
        /// </summary>
        internal const int None = 0, Climbing = 1, Upper = 2, Deck = 3, Collapsing = 4;
        /// <summary>
        /// Other names for the same states: the ash files read StOff and ArenaRaised (the arena is up
        /// on the upper ledge), the ascent skill reads the S_ names.
        /// </summary>
        internal const int StOff = None, ArenaRaised = Upper;
        internal const int S_IDLE = None, S_ASCEND = Climbing, S_CHASE = Upper, S_DET = Deck;
        /// <summary>
        /// Save, ClearZdo and TryRestore share these keys. Each optional feature is stored as a
        /// delimited string, and a string that does not parse leaves that feature off on restore.
        /// </summary>
        internal const string KeyState = "Rift_AscentState";
        internal const string KeyLayout = "Rift_AscentLayout";
        internal const string KeyPoison = "Rift_AscentPoison";
        internal const string KeyDeck = "Rift_AscentDeck";
        internal const string KeyY0 = "Rift_AscentY0";
        internal const string KeyMaze = "Rift_AscentMaze";
        internal const string KeyTraps = "Rift_AscentMazeTraps";
        internal const string KeyLift = "Rift_AscentLift";

        internal int State = None;
        internal readonly List<AscentPiece> Pieces = new List<AscentPiece>();
        /// <summary>
        /// Y0 is the world height that piece tops, DeckTop and poison levels are offsets from;
        /// after TryRestore, Center sits at height Y0.
        /// </summary>
        internal float Y0;
        internal Vector3 Center;
        internal float FloorR;

        internal bool FogOn;
        /// <summary>
        /// TryRestore nulls MazeText when decoding fails, so Fan is null exactly when no usable
        /// maze is loaded; TrapText is only restored alongside a Fan.
        /// </summary>
        internal string MazeText;
        internal AshFanMaze.Layout Fan;
        internal string TrapText;

        internal bool Active { get { return State >= Climbing && State <= Deck; } }
        /// <summary>
        /// Clears the phase, the pieces and the on/off flags, but leaves Y0, Center, FloorR, the
        /// stored poison and lift timings, DeckTop, DeckOuter, StoneRingTop, the running flags and
        /// Guard as they are. The cleared booleans decide whether those values are read.
        /// </summary>
        internal void Clear() { State = None; Pieces.Clear(); PoisonOn = false; DeckBuilt = false; FogOn = false; MazeText = null; Fan = null; LiftOn = false; TrapText = null; LeashRadius = 0f; Stones = null; }

        /// <summary>
        /// Returns -1 when poison is off. Otherwise the level moves linearly from PoisonFrom toward
        /// PoisonTo at PoisonSpeed per second and stops at the target. Example: from 0 to 3 at 0.5
        /// gives 2 after 4 s and 3 after 10 s. A clock earlier than the start counts as 0 s.
        /// </summary>
        internal float PoisonLevel(long nowMs) {
            if (!PoisonOn) return -1f;
            float t = Mathf.Max(0f, (nowMs - PoisonStartMs) / 1000f);
            return PoisonTo >= PoisonFrom ? Mathf.Min(PoisonTo, PoisonFrom + PoisonSpeed * t) : Mathf.Max(PoisonTo, PoisonFrom - PoisonSpeed * t);
        }
        /// <summary>
        /// Restarts the ramp from the current level, so retargeting mid-ramp does not jump; from
        /// off, it starts at 0. The speed floor of 0.001 keeps the ramp moving.
        /// </summary>
        internal void SetPoison(long nowMs, float target, float speed) {
            float cur = PoisonOn ? PoisonLevel(nowMs) : 0f;
            PoisonOn = true; PoisonStartMs = nowMs; PoisonFrom = cur; PoisonTo = target;
            PoisonSpeed = Mathf.Max(0.001f, speed);
        }
        internal void PoisonOff() { PoisonOn = false; }

        internal void SetLift(long nowMs, float from, float to, float seconds) {
            LiftOn = true; LiftStartMs = nowMs; LiftFrom = from; LiftTo = to; LiftSeconds = Mathf.Max(0.1f, seconds);
        }

        /// <summary>
        /// Lift pieces take their height from the lift timing; all other pieces add StoneBob, which
        /// is 0 for anything that is not a stone.
        /// </summary>
        internal float PieceTop(AscentPiece p, long nowMs) {
            if (p.Kind == MistAscentLayout.KindLift) return AshLiftMath.Top(LiftOn, LiftStartMs, LiftFrom, LiftTo, LiftSeconds, nowMs, p.Top);
            return p.Top + StoneBob(Stones, StoneRingTop, Center, p.Kind, p.X, p.Z, p.Top, nowMs);
        }

        /// <summary>
        /// A piece is a stone only if it is floor-kind, a stone config with ReturnCount above 0 is
        /// set, and AshStepPathMath accepts its top against ringTop.
        /// </summary>
        internal static bool IsStone(AshAscend2Skill.Cfg s, float ringTop, int kind, float top) {
            return s != null && s.ReturnCount > 0 && kind == MistAscentLayout.KindFloor && AshStepPathMath.IsStone(top, ringTop);
        }
        /// <summary>
        /// The bob depends on the piece's horizontal distance from the arena centre, so rings of
        /// stones move as a wave.
        /// </summary>
        internal static float StoneBob(AshAscend2Skill.Cfg s, float ringTop, Vector3 center, int kind, float x, float z, float top, long nowMs) {
            if (!IsStone(s, ringTop, kind, top)) return 0f;
            float dx = x - center.x, dz = z - center.z;
            return AshStepPathMath.Bob(s.BobAmp, s.BobPeriod, s.BobWave, Mathf.Sqrt(dx * dx + dz * dz), nowMs);
        }

        /// <summary>
        /// A plain disc test widened by the margin; removed pieces never cover.
        /// </summary>
        private static bool Covers(AscentPiece p, float x, float z, float margin) {
            float dx = x - p.X, dz = z - p.Z;
            return !p.Removed && Mathf.Sqrt(dx * dx + dz * dz) <= p.Radius + margin;
        }
        /// <summary>
        /// A ledge is an annular sector around the arena Center, not around the piece position. The
        /// radius must lie between LedgeInner and p.Radius, each widened by SurfaceMargin, and the
        /// angle must be within half of LedgeArc of p.Yaw. Yaw is in degrees from +x toward +z.
        /// Example: Yaw 90 and arc 60 accept a point at 70° (delta 20) and reject one at 125°.
        /// </summary>
        private bool CoversLedge(AscentPiece p, AscentCfg c, float x, float z) {
            float dx = x - Center.x, dz = z - Center.z;
            float rd = Mathf.Sqrt(dx * dx + dz * dz);
            if (rd < c.LedgeInner - SurfaceMargin || rd > p.Radius + SurfaceMargin) return false;
            float pa = Mathf.Atan2(dz, dx) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(pa, p.Yaw)) <= c.LedgeArc * 0.5f;
        }
        /// <summary>
        /// Picks the coverage shape by kind. Chests and portals are never standable. A maze fan
        /// needs a decoded Fan, because an inner radius of -1 yields false. A maze cap uses the
        /// deck inner radius from Fan. Any other kind falls back to a disc.
        /// </summary>
        private bool PieceHit(AscentPiece p, AscentCfg c, float x, float z) {
            if (p.Kind == MistAscentLayout.KindLedge) return CoversLedge(p, c, x, z);
            if (p.Kind == MistAscentLayout.KindBridge) return AscentBridge.Covers(p, c.BridgeWidth, x, z, SurfaceMargin);
            if (p.Kind == MistAscentLayout.KindChest || p.Kind == MistAscentLayout.KindPortal) return false;
            if (p.Kind == MistAscentLayout.KindMazeFan) {
                float inner = Fan != null ? AshFanPieces.FloorInner(Fan) : -1f;
                return inner >= 0f && AshFanPieces.InAnnulus(x - p.X, z - p.Z, inner, p.Radius, SurfaceMargin);
            }
            if (p.Kind == MistAscentLayout.KindMazeCap) return Fan != null && AshLiftMath.DeckHit(x - p.X, z - p.Z, Fan.DeckInner(c.MazeWallThickness), p.Radius, SurfaceMargin);
            if (p.Kind == MistAscentLayout.KindLift) return !p.Removed && AshLiftMath.LiftHit(x - p.X, z - p.Z, p.Radius, SurfaceMargin);
            return Covers(p, x, z, SurfaceMargin);
        }

        /// <summary>
        /// Returns the highest current top among covering, non-removed pieces, raised to DeckTop
        /// inside the deck radius. The value is relative to Y0 and is negative infinity when
        /// nothing covers the point. Unlike Supports, it ignores flooding and submerged stones.
        /// </summary>
        internal float TopAt(AscentCfg c, float x, float z) {
            float best = float.NegativeInfinity;
            long now = PlainsSkillCommon.NowMs();
            foreach (AscentPiece p in Pieces) {
                if (p.Removed) continue;
                bool hit = PieceHit(p, c, x, z);
                float t = PieceTop(p, now);
                if (hit && t > best) best = t;
            }
            if (DeckBuilt) {
                float dx = x - Center.x, dz = z - Center.z;
                if (Mathf.Sqrt(dx * dx + dz * dz) <= DeckOuter + SurfaceMargin) best = Mathf.Max(best, DeckTop);
            }
            return best;
        }

        /// <summary>
        /// True when the feet are no more than SurfaceDepth below a covering surface. There is no
        /// upper bound, so a body high above a piece still counts. Example: for top 2, feet at 1.7
        /// pass (1.7 ≥ 1.65) and feet at 1.6 fail.
        /// </summary>
        internal bool Supports(AscentCfg c, Vector3 pos) {
            float feet = pos.y - Y0;
            long now = PlainsSkillCommon.NowMs();
            bool floodedRing = AshP3Math.RingFlooded(c.IsRing, PoisonOn, PoisonTo, c.LedgeTop);
            foreach (AscentPiece p in Pieces) {
                if (p.Removed || p.Kind == MistAscentLayout.KindChest || p.Kind == MistAscentLayout.KindPortal) continue;
                if (p.Kind == MistAscentLayout.KindLedge && floodedRing) continue;
                // A stone stops supporting once its bobbing top drops below the poison level plus
                // 0.05.
                if (PoisonOn && IsStone(Stones, StoneRingTop, p.Kind, p.Top) && PieceTop(p, now) < PoisonLevel(now) + StoneSubmergeMargin) continue;
                if (!PieceHit(p, c, pos.x, pos.z)) continue;
                if (feet < PieceTop(p, now) - SurfaceDepth) continue;
                return true;
            }
            if (DeckBuilt) {
                float dx = pos.x - Center.x, dz = pos.z - Center.z;
                if (Mathf.Sqrt(dx * dx + dz * dz) <= DeckOuter + SurfaceMargin && feet >= DeckTop - SurfaceDepth) return true;
            }
            return false;
        }

        /// <summary>
        /// Like Supports, but it only counts surfaces at or above BossTop (with 0.01 tolerance) and
        /// skips floors, maze fans, chests, portals and kind 2. With the "boss" arrival zone, only
        /// stairs and lifts qualify. A built deck counts whatever its height.
        /// </summary>
        internal bool OnHigh(AscentCfg c, Vector3 pos) {
            float feet = pos.y - Y0;
            bool bossZone = c.ArrivalZone == "boss";
            long now = PlainsSkillCommon.NowMs();
            foreach (AscentPiece p in Pieces) {
                if (p.Removed || p.Kind == MistAscentLayout.KindFloor || p.Kind == 2 || p.Kind == MistAscentLayout.KindChest
                    || p.Kind == MistAscentLayout.KindPortal || p.Kind == MistAscentLayout.KindMazeFan) continue;
                if (bossZone && p.Kind != MistAscentLayout.KindStairs && p.Kind != MistAscentLayout.KindLift) continue;
                if (!PieceHit(p, c, pos.x, pos.z)) continue;
                float t = PieceTop(p, now);
                if (feet < t - SurfaceDepth) continue;
                if (t < c.BossTop - 0.01f) continue;
                return true;
            }
            if (DeckBuilt) {
                float dx = pos.x - Center.x, dz = pos.z - Center.z;
                if (Mathf.Sqrt(dx * dx + dz * dz) <= DeckOuter + SurfaceMargin && feet >= DeckTop - SurfaceDepth) return true;
            }
            return false;
        }

        internal float SurfaceWorldY(AscentCfg c, float x, float z) {
            float rel = TopAt(c, x, z);
            // NaN rather than infinity marks "no surface", so callers have to test with
            // float.IsNaN.
            return float.IsNegativeInfinity(rel) ? float.NaN : Y0 + rel;
        }

        /// <summary>
        /// The candidates are the same kinds OnHigh accepts, at or above BossTop; maze caps also
        /// need a decoded Fan because their area uses it. A built deck or an empty candidate list
        /// returns the centre at deck or BossTop height.
        /// </summary>
        internal Vector3 RandomHighPoint(AscentCfg c, float minSep, IList<Vector3> avoid = null) {
            List<AscentPiece> cands = new List<AscentPiece>();
            long now = PlainsSkillCommon.NowMs();
            foreach (AscentPiece p in Pieces) {
                if (p.Removed || p.Kind == MistAscentLayout.KindFloor || p.Kind == 2 || p.Kind == MistAscentLayout.KindChest || p.Kind == MistAscentLayout.KindPortal || p.Kind == MistAscentLayout.KindMazeFan) continue;
                if (PieceTop(p, now) < c.BossTop - 0.01f) continue;
                if (p.Kind == MistAscentLayout.KindMazeCap && Fan == null) continue;
                cands.Add(p);
            }
            if (DeckBuilt || cands.Count == 0) return new Vector3(Center.x, Y0 + (DeckBuilt ? DeckTop : c.BossTop), Center.z);

            // Area weights: a ledge is the sector of the annulus, pi*(R²-inner²)*arc/360; a bridge
            // is 2*R*width; a cap is its annulus; the rest are discs. Example: a ledge with R 10,
            // inner 6 and arc 90 weighs pi*64/4 ≈ 50.3.
            float total = 0f;
            float[] areas = new float[cands.Count];
            for (int i = 0; i < cands.Count; i++) { AscentPiece p = cands[i];
                areas[i] = p.Kind == MistAscentLayout.KindLedge ? Mathf.PI * (p.Radius * p.Radius - c.LedgeInner * c.LedgeInner) * (c.LedgeArc / 360f) : p.Kind == MistAscentLayout.KindBridge ? 2f * p.Radius * c.BridgeWidth : p.Kind == MistAscentLayout.KindMazeCap ? Mathf.PI * (p.Radius * p.Radius - Fan.DeckInner(c.MazeWallThickness) * Fan.DeckInner(c.MazeWallThickness)) : Mathf.PI * p.Radius * p.Radius;
                total += areas[i]; }
            // Two rounds of 40 tries each, the second with half the separation. If all 80 tries
            // fail, the centre at BossTop is returned.
            for (int attempt = 0; attempt < 2; attempt++) {
                float sep = attempt == 0 ? minSep : minSep * 0.5f;
                for (int t2 = 0; t2 < 40; t2++) {
                    float pick = UnityEngine.Random.value * total; int idx = 0;
                    // Roulette pick: areas are subtracted until pick drops to 0 or below. The last
                    // candidate is taken if nothing earlier matched. Example: with areas 10 and
                    // 30, pick 25 leaves 15 after the first and lands on index 1.
                    for (; idx < cands.Count - 1; idx++) { pick -= areas[idx]; if (pick <= 0f) break; }
                    AscentPiece p = cands[idx];
                    Vector3 cand = SamplePoint(p, c);
                    bool farEnough = true;
                    // Separation is measured in the XZ plane only; height is ignored.
                    if (avoid != null) foreach (Vector3 a in avoid) if (new Vector2(a.x - cand.x, a.z - cand.z).magnitude < sep) { farEnough = false; break; }
                    if (farEnough) return cand;
                }
            }
            return new Vector3(Center.x, Y0 + c.BossTop, Center.z);
        }

        /// <summary>
        /// Uses the square root of a uniform r² so points spread evenly by area. Ledges sample
        /// around Center. Caps and discs keep about 1 unit from their edges, and bridges narrow the
        /// width by 1. Only the default branch uses PieceTop; the others use the static p.Top.
        /// </summary>
        private Vector3 SamplePoint(AscentPiece p, AscentCfg c) {
            if (p.Kind == MistAscentLayout.KindLedge) {
                float rmin = c.LedgeInner, rmax = p.Radius;
                float r = Mathf.Sqrt(UnityEngine.Random.Range(rmin * rmin, rmax * rmax));
                float a = (p.Yaw + UnityEngine.Random.Range(-c.LedgeArc * 0.5f, c.LedgeArc * 0.5f)) * Mathf.Deg2Rad;
                return new Vector3(Center.x + r * Mathf.Cos(a), Y0 + p.Top, Center.z + r * Mathf.Sin(a));
            }
            if (p.Kind == MistAscentLayout.KindMazeCap) {
                float dInner = Fan.DeckInner(c.MazeWallThickness) + 1f; float dOuter = Mathf.Max(dInner + 0.1f, p.Radius - 1f);
                float r = Mathf.Sqrt(UnityEngine.Random.Range(dInner * dInner, dOuter * dOuter));
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                return new Vector3(p.X + r * Mathf.Cos(a), Y0 + p.Top, p.Z + r * Mathf.Sin(a));
            }
            if (p.Kind == MistAscentLayout.KindBridge) {
                float px, pz; AscentBridge.Sample(p, Mathf.Max(0.1f, c.BridgeWidth - 1f), out px, out pz);
                return new Vector3(px, Y0 + p.Top, pz);
            }
            float rr = Mathf.Sqrt(UnityEngine.Random.value) * Mathf.Max(0.1f, p.Radius - 1f);
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            return new Vector3(p.X + rr * Mathf.Cos(ang), Y0 + PieceTop(p, PlainsSkillCommon.NowMs()), p.Z + rr * Mathf.Sin(ang));
        }

        /// <summary>
        /// index counts bridge pieces in list order, including already removed ones. Returns false
        /// if the index is out of range or the bridge is already in the requested state. On a
        /// change it sends an event, and on restore it restamps SpawnMs, then saves.
        /// </summary>
        internal bool SetBridgeBroken(ZNetView nview, int index, bool broken, float sinkSeconds = 1.5f) {
            int k = 0;
            foreach (AscentPiece p in Pieces) {
                if (p.Kind != MistAscentLayout.KindBridge) continue;
                if (k++ != index) continue;
                if (p.Removed == broken) return false;
                p.Removed = broken;
                if (broken) MistSkillCommon.Evt(nview, 1000 + Mathf.RoundToInt(p.Yaw), 96, Center, sinkSeconds);
                else { p.SpawnMs = PlainsSkillCommon.NowMs(); MistSkillCommon.Evt(nview, MistAscentLayout.EncodeId(p), 90, new Vector3(p.X, Y0, p.Z), MistAscentLayout.EncodeF(p)); }
                Save(nview);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes only from a valid, owned view. Poison values are stored as rounded hundredths, so
        /// 1.234 restores as 1.23; the start time is stored raw.
        /// </summary>
        internal void Save(ZNetView nview) {
            ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo == null || !nview.IsOwner()) return;
            zdo.Set(KeyState, State);
            zdo.Set(KeyY0, Y0);
            zdo.Set(KeyLayout, State == None ? "" : MistAscentLayout.Serialize(Pieces));
            zdo.Set(KeyPoison, PoisonOn ? string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", PoisonStartMs, Mathf.RoundToInt(PoisonFrom * 100), Mathf.RoundToInt(PoisonTo * 100), Mathf.RoundToInt(PoisonSpeed * 100)) : "");
            zdo.Set(KeyDeck, DeckBuilt ? string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", DeckBuiltMs, DeckRings, DeckSectors) : "");
            zdo.Set(KeyMaze, State != None && MazeText != null ? MazeText : "");
            zdo.Set(KeyTraps, State != None && TrapText != null ? TrapText : "");
            zdo.Set(KeyLift, State != None && LiftOn ? AshLiftMath.Encode(LiftStartMs, LiftFrom, LiftTo, LiftSeconds) : "");
        }
        /// <summary>
        /// Resets every key except KeyY0, which TryRestore then reads only if a state is present.
        /// </summary>
        internal static void ClearZdo(ZNetView nview) {
            ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo == null || !nview.IsOwner()) return;
            zdo.Set(KeyState, 0); zdo.Set(KeyLayout, ""); zdo.Set(KeyPoison, ""); zdo.Set(KeyDeck, ""); zdo.Set(KeyMaze, ""); zdo.Set(KeyTraps, ""); zdo.Set(KeyLift, "");
        }
        /// <summary>
        /// Restores only into an idle instance, and only when the stored state is above 0.
        /// Ownership is not required here, unlike Save. Stones, StoneRingTop, DeckTop, DeckOuter,
        /// LeashRadius and FogOn are not stored and stay as they are.
        /// </summary>
        internal bool TryRestore(ZNetView nview, Vector3 center, float floorR) {
            ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo == null || State != None) return false;
            int st = zdo.GetInt(KeyState, None); if (st <= 0) return false;
            string layout = zdo.GetString(KeyLayout, "");
            List<AscentPiece> pieces = MistAscentLayout.Deserialize(layout);
            // An empty layout before the Deck state counts as unusable data; the ZDO is wiped
            // (owner only) and nothing is restored.
            if (pieces.Count == 0 && st < Deck) { ClearZdo(nview); return false; }
            Y0 = zdo.GetFloat(KeyY0, center.y); Center = new Vector3(center.x, Y0, center.z); FloorR = floorR;
            Pieces.Clear(); Pieces.AddRange(pieces); State = st;
            MazeText = zdo.GetString(KeyMaze, ""); Fan = AshFanMaze.Decode(MazeText); if (Fan == null) MazeText = null;
            long liftStart; float liftFrom, liftTo, liftSec;
            if (AshLiftMath.TryParse(zdo.GetString(KeyLift, ""), out liftStart, out liftFrom, out liftTo, out liftSec)) { LiftOn = true; LiftStartMs = liftStart; LiftFrom = liftFrom; LiftTo = liftTo; LiftSeconds = Mathf.Max(0.1f, liftSec); }
            TrapText = Fan != null ? zdo.GetString(KeyTraps, "") : ""; if (string.IsNullOrEmpty(TrapText)) TrapText = null;

            // The poison entry needs exactly four integer fields; any other shape leaves the
            // poison fields untouched. Values divide back from hundredths.
            string[] ps = zdo.GetString(KeyPoison, "").Split(':');
            long pStart; int pFrom, pTo, pSpd;
            if (ps.Length == 4 && long.TryParse(ps[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out pStart) && int.TryParse(ps[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pFrom) && int.TryParse(ps[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pTo) && int.TryParse(ps[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out pSpd)) {
                PoisonOn = true; PoisonStartMs = pStart; PoisonFrom = pFrom / 100f; PoisonTo = pTo / 100f; PoisonSpeed = Mathf.Max(0.001f, pSpd / 100f);
            }
            string[] ds = zdo.GetString(KeyDeck, "").Split(':');
            long dMs; int dRings, dSectors;
            if (ds.Length == 3 && long.TryParse(ds[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dMs) && int.TryParse(ds[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out dRings) && int.TryParse(ds[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out dSectors)) {
                DeckBuilt = true; DeckBuiltMs = dMs; DeckRings = dRings; DeckSectors = dSectors;
            }
            return true;
        }

        internal readonly MistBossGuard Guard = new MistBossGuard();

        internal float LeashRadius;
        internal bool PoisonOn;
        internal long PoisonStartMs;
        internal float PoisonFrom, PoisonTo, PoisonSpeed;
        internal bool LiftOn;
        internal long LiftStartMs;
        internal float LiftFrom, LiftTo, LiftSeconds;
        /// <summary>
        /// Guard.Leash sets LeashRunning for its whole lifetime. Clear does not reset these flags.
        /// </summary>
        internal bool PoisonLoopRunning, LeashRunning, Cycle3Running;
        internal AshAscend2Skill.Cfg Stones;
        internal float StoneRingTop;
        internal bool DeckBuilt;
        internal int DeckRings, DeckSectors;
        internal long DeckBuiltMs;
        internal float DeckTop, DeckOuter;

        /// <summary>
        /// wasLogic is read before Clear so the end event only fires for a run that was active. The
        /// guard is released first so the saved invulnerability is restored. ZDO writes happen only
        /// on the owner, and quiet sends 0 instead of 1.
        /// </summary>
        internal void Shutdown(ZNetView nview, Character boss, bool quiet) {
            bool wasLogic = State != None;
            Guard.Release(boss);
            LeashRadius = 0f;
            if (nview != null && nview.IsValid() && nview.IsOwner()) {
                if (wasLogic) MistSkillCommon.Evt(nview, 0, 99, Center, quiet ? 0f : 1f);
                ClearZdo(nview);
            }
            Clear();
        }

        /// <summary>
        /// SurfaceMargin widens horizontal coverage, and SurfaceDepth lets feet sit slightly below
        /// a top and still count as standing on it.
        /// </summary>
        private const float SurfaceMargin = 0.25f, SurfaceDepth = 0.35f, StoneSubmergeMargin = 0.05f;

        /// <summary>
        /// True only for a live boss at or below stopAtHp health fraction whose view is valid and
        /// owned by this peer.
        /// </summary>
        internal static bool IsHandover(Character boss, double stopAtHp) {
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() > stopAtHp) return false;
            ZNetView nv = boss.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner();
        }
    }
}
