/*
 * Holds the shared context for a fight on the ledge ring of the ascent tower: the phase owner, the
 * boss and its ZNetView, the ascent state and config, and the arena. TryCreate builds an instance
 * only when the ascent is in its upper state with a ring layout. Callers then read derived
 * geometry (center, deck and island heights, ring radii), list the arena players who are not
 * spectating, and query bridge pieces. RestoreAllBridges runs only on the net view owner: it first
 * clears the broken flag on removed bridges, then rebuilds any that are missing entirely,
 * broadcasting and saving the new pieces.
 */
using System;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills {
    // Ascent 나선 타워 위 발판(다리)에서 싸우는 패턴의 공용 상태. 다리 조각 조회/복구, 이벤트·배너 번호를 모은다.
    internal sealed class AshDeck {
        /// <summary>
        /// Event codes passed to AshSkillCommon.Evt; inside this class only EvBanner is sent, by
        /// Banner.
        /// </summary>
        internal const int EvBridgeWarn = 51;
        internal const int EvBridgeBroken = 52;
        internal const int EvBridgeRestored = 53;
        internal const int EvBreathWarn = 54;
        internal const int EvBreathFire = 55;
        internal const int EvPillarSpawn = 56;
        internal const int EvPillarHit = 57;
        internal const int EvPillarClear = 58;
        internal const int EvCoreSpawn = 61;
        internal const int EvCorePickup = 62;
        internal const int EvCoreDrop = 63;
        internal const int EvCoreDelivered = 64;
        internal const int EvCoreGone = 65;
        internal const int EvSpringSpawn = 66;
        internal const int EvStatueSpawn = 67;
        internal const int EvCarryClear = 69;
        internal const int EvLavaReturn = 70;
        internal const int EvStun = 71;
        internal const int EvBanner = 75;
        internal const int EvClearAll = 78;

        /// <summary>
        /// Banner indices; each one indexes BannerKeys below, so 0 through 6 line up with its seven
        /// entries in order.
        /// </summary>
        internal const int BannerBridge = 0;
        internal const int BannerBreath = 1;
        internal const int BannerCore = 2;
        internal const int BannerCoreSuccess = 3;
        internal const int BannerCoreFail = 4;
        internal const int BannerCoreDrop = 5;
        internal const int BannerLavaReturn = 6;
        /// <summary>
        /// Kept in the same order as the Banner constants; inserting or reordering entries shifts
        /// which key each index reaches.
        /// </summary>
        internal static readonly string[] BannerKeys = {
            "rift_ash_bridge_warn", "rift_ash_breath_warn", "rift_ash_core_warn", "rift_ash_core_success",
            "rift_ash_core_fail", "rift_ash_core_drop", "rift_ash_lava_return"
        };

        internal readonly BossPhaseController Owner;
        internal readonly Character Boss;
        internal readonly ZNetView NView;
        internal readonly MistAscentState St;
        internal readonly AscentCfg Cfg;
        internal readonly Rift.Arena.ArenaLifecycleComponent Arena;
        internal readonly float ArenaCheckRadius;

        /// <summary>
        /// Private, so instances come only from TryCreate after its checks pass.
        /// </summary>
        AshDeck(BossPhaseController owner, Character boss, ZNetView nview, MistAscentState st, AscentCfg cfg, Rift.Arena.ArenaLifecycleComponent arena, float arenaCheckRadius) {
            Owner = owner;
            Boss = boss;
            NView = nview;
            St = st;
            Cfg = cfg;
            Arena = arena;
            ArenaCheckRadius = arenaCheckRadius;
        }

        // 만들 수 없으면 null — Ascent 상태가 2이고 링 구성일 때만 만든다.
        internal static AshDeck TryCreate(BossPhaseController owner, Character boss, Dictionary<string, object> ascentParams, float arenaCheckRadius) {
            if (owner == null || boss == null) return null;
            MistAscentState st = owner.Ascent;
            ZNetView nv = boss.GetComponent<ZNetView>();
            // Needs a ZNetView on the boss and the ascent state in Upper; any other state yields
            // null.
            if (st == null || nv == null || st.State != MistAscentState.Upper) return null;
            AscentCfg cfg = new AscentCfg(ascentParams);
            // Config is parsed from the raw ascentParams on every call, and layouts that are not
            // rings are rejected.
            if (!cfg.IsRing) return null;
            Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            return new AshDeck(owner, boss, nv, st, cfg, arena, arenaCheckRadius);
        }

        internal Vector3 Center { get { return St.Center; } }            // 타워 중심 = Ascent 중심
        internal float DeckY { get { return St.Y0 + Cfg.LedgeTop; } }    // 발판 윗면
        internal float IslandY { get { return St.Y0 + Cfg.BossTop; } }   // 보스 섬 윗면
        internal float RingInner { get { return Cfg.LedgeInner; } }
        /// <summary>
        /// The outer edge depends on the current floor radius, so it is recomputed on every read.
        /// </summary>
        internal float RingOuter { get { return Cfg.LedgeOuter(St.FloorR); } }
        /// <summary>
        /// Center as an AshPoint in the XZ plane, the 2D type the math helpers take.
        /// </summary>
        internal AshPoint Flat { get { return new AshPoint(St.Center.x, St.Center.z); } }
        internal Vector3 DeckPoint(AshPoint p) { return new Vector3(p.X, DeckY, p.Z); }

        internal List<Player> Players() {
            List<Player> all = MistSkillCommon.ArenaPlayers(Boss, Arena, ArenaCheckRadius);
            // Spectators are removed from the arena query result, so pattern logic sees only
            // players who are taking part.
            all.RemoveAll(p => SpectateController.IsSpectator(p));
            return all;
        }

        // St.Pieces 가운데 다리 조각만.
        internal List<AscentPiece> BridgePieces() {
            List<AscentPiece> outp = new List<AscentPiece>();
            // Kind 6 marks a bridge piece; removed bridges are included here, unlike in
            // IntactRects.
            foreach (AscentPiece p in St.Pieces) if (p.Kind == 6) outp.Add(p);
            return outp;
        }

        // BridgeRects는 받은 다리를 모두 넣고, IntactRects는 부서지지 않은 다리만 넣는다.
        internal List<AshBridgeRect> BridgeRects(List<AscentPiece> bridges) {
            List<AshBridgeRect> rects = new List<AshBridgeRect>(bridges.Count);
            // The piece Radius becomes the rectangle's half length, every bridge shares the
            // configured width, and the yaw stays in degrees.
            foreach (AscentPiece p in bridges) rects.Add(new AshBridgeRect(p.X, p.Z, p.Yaw, p.Radius, Cfg.BridgeWidth));
            return rects;
        }

        internal List<AshBridgeRect> IntactRects() {
            List<AshBridgeRect> rects = new List<AshBridgeRect>();
            foreach (AscentPiece p in St.Pieces) if (p.Kind == 6 && !p.Removed) rects.Add(new AshBridgeRect(p.X, p.Z, p.Yaw, p.Radius, Cfg.BridgeWidth));
            return rects;
        }

        internal int RestoreAllBridges() {
            // Only the owner of a valid net view may change bridge state; any other caller gets 0
            // and nothing changes.
            if (NView == null || !NView.IsValid() || !NView.IsOwner()) return 0;
            int restored = 0;
            // slot is a bridge's position among the Kind 6 pieces in St.Pieces order, and that
            // position is what SetBridgeBroken receives.
            int slot = 0;
            foreach (AscentPiece p in St.Pieces) {
                if (p.Kind != 6) continue;
                if (p.Removed && St.SetBridgeBroken(NView, slot, false, 1.5f)) restored++;
                // Advances for intact bridges too, so slot numbers stay tied to list position
                // rather than counting broken bridges only.
                slot++;
            }
            // Bridges un-broken above and bridges rebuilt from scratch are returned as one count.
            return restored + RecreateMissingBridges();
        }

        // 빠진 다리만 같은 간격 각도에 다시 만든다. 이미 있는 각도는 건드리지 않는다.
        internal int RecreateMissingBridges() {
            List<AscentPiece> bridges = BridgePieces();
            int expected = Cfg.BridgeCount;
            // Returns 0 when no bridge is left to copy from, when the count already reaches
            // BridgeCount, or when BridgeCount is not positive.
            if (bridges.Count == 0 || bridges.Count >= expected || expected <= 0) return 0;
            AscentPiece first = bridges[0];
            // Every rebuilt bridge sits at the first bridge's distance from the center and copies
            // its Radius, Top and Variant.
            float radius = new Vector2(first.X - St.Center.x, first.Z - St.Center.z).magnitude;
            HashSet<int> existing = new HashSet<int>();
            // Yaws are compared as whole degrees modulo 360.
            foreach (AscentPiece p in bridges) existing.Add(Mathf.RoundToInt(p.Yaw) % 360);
            List<AscentPiece> added = new List<AscentPiece>();
            for (int i = 0; i < expected; i++) {
                // Slots are evenly spaced from the first bridge's yaw: with first yaw 30 and
                // BridgeCount 4 they are 30, 120, 210 and 300, and if 30 and 210 exist only 120
                // and 300 are built.
                int yaw = (Mathf.RoundToInt(first.Yaw) + Mathf.RoundToInt(i * 360f / expected)) % 360;
                if (existing.Contains(yaw)) continue;
                float rad = yaw * Mathf.Deg2Rad;
                added.Add(new AscentPiece {
                    Kind = 6,
                    X = St.Center.x + radius * Mathf.Cos(rad), Z = St.Center.z + radius * Mathf.Sin(rad),
                    Radius = first.Radius, Top = first.Top, Yaw = yaw, Variant = first.Variant, SpawnMs = PlainsSkillCommon.NowMs()
                });
                // Marks the slot as taken, so two slots that round to the same degree cannot both
                // produce a piece.
                existing.Add(yaw);
            }
            if (added.Count == 0) return 0;
            // New pieces are appended locally, only the added pieces go through SendPieces, then
            // the full state is saved.
            St.Pieces.AddRange(added);
            MistAscentSkill.SendPieces(NView, St, added);
            St.Save(NView);
            return added.Count;
        }

        /// <summary>
        /// Sends the banner index as an EvBanner event positioned at the boss, with 0 as the last
        /// value.
        /// </summary>
        internal void Banner(int index) { AshSkillCommon.Evt(NView, index, EvBanner, Boss.transform.position, 0f); }
        /// <summary>
        /// Casts the 64-bit player id to int, so ids outside int range do not keep their full
        /// value.
        /// </summary>
        internal static int PackId(long playerId) { return (int)playerId; }
    }

    /// <summary>
    /// Bridge footprint in the XZ plane: center, yaw in degrees, half length along the bridge and
    /// width, filled from a piece by BridgeRects and IntactRects.
    /// </summary>
    internal struct AshBridgeRect {
        internal float X;
        internal float Z;
        internal float YawDeg;
        internal float HalfLength;
        internal float Width;

        internal AshBridgeRect(float x, float z, float yawDeg, float halfLength, float width) {
            X = x;
            Z = z;
            YawDeg = yawDeg;
            HalfLength = halfLength;
            Width = width;
        }
    }

}
