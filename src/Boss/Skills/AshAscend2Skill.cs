/*
 * Runs the second ascent transition once the state is Upper. It removes the deck stone, taunts and
 * sends warning and sky events. During the warn period it knocks players outward once while
 * holding the boss. It then releases the boss, sets a ready flag on the boss's ZDO, sends the
 * fight event and reports completion through Result; the flag makes any later call complete at
 * once.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshAscend2Skill
    {
        /// <summary>
        /// Event codes; in this file only EvWarn, EvSky, EvFight and EvKnock are sent.
        /// </summary>
        internal const string Id = "ash_ascend_2";
        internal const int EvWarn = 81;
        internal const int EvRise = 82;
        internal const int EvSummitReady = 83;
        internal const int EvSurge = 84;
        internal const int EvCountdown = 85;
        internal const int EvSky = 86;
        internal const int EvFight = 87;
        internal const int EvClear = 88;
        internal const int EvKnock = 89;
        private const float KnockStartSeconds = 1f;
        private const float KnockOuterInset = 3f;
        private const float KnockInnerMargin = 3f;
        /// <summary>
        /// A value of 1 on the boss ZDO means this transition already finished.
        /// </summary>
        private const string ReadyKey = "Rift_AshP3Ready";
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.25f);

        internal static Dictionary<string, object> SummitParams(Dictionary<string, object> ap1, Dictionary<string, object> p2)
        {
            return AshSpireLayout.SummitParams(ap1, p2);
        }

        /// <summary>
        /// True when a live Kind 3 piece has a radius within 0.5 below summitR, e.g. 21.5 or more
        /// for summitR 22.
        /// </summary>
        internal static bool HasSummit(MistAscentState st, float summitR)
        {
            foreach (AscentPiece piece in st.Pieces)
            {
                if (!piece.Removed && piece.Kind == 3 && piece.Radius >= summitR - 0.5f) return true;
            }
            return false;
        }

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> ap1, Dictionary<string, object> p2, float arenaCheckRadius, double stopAtHp, Result result)
        {
            MistAscentState st = owner.Ascent;
            if (st.State != MistAscentState.Upper || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) yield break;
            if (zdo.GetInt(ReadyKey, 0) == 1)
            {
                result.Completed = true;
                yield break;
            }
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // With no arena or no players the run ends without setting Completed.
            if (arena == null || MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius).Count == 0) yield break;
            Cfg s = new Cfg(p2);
            AscentCfg ringCfg = new AscentCfg(ap1);
            try
            {
                AshDeckStone.Remove(st, ringCfg);
                AshSkillCommon.Taunt(boss, "rift_taunt_ash_ascend2");
                AshSkillCommon.Evt(nview, 0, EvWarn, new Vector3(st.Center.x, st.Y0 + ringCfg.LedgeTop, st.Center.z), s.Warn);
                AshSkillCommon.Evt(nview, 0, EvSky, st.Center, 4f);
                // Knock time is min(1, 0.2 × Warn): warn 5 gives 1 s and warn 2 gives 0.4 s. A
                // warn of 0 skips the loop, so no knock is sent.
                float knockAt = Mathf.Min(KnockStartSeconds, s.Warn * 0.2f);
                bool knocked = false;
                // Time advances 0.25 per pass to match Poll, and a boss that stops running ends
                // the run without completion.
                for (float t = 0f; t < s.Warn; t += 0.25f)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    if (!knocked && t >= knockAt)
                    {
                        knocked = true;
                        KnockOutward(boss, nview, st, ringCfg, arena, arenaCheckRadius);
                    }
                    Hold(owner, boss, st);
                    yield return Poll;
                }
                if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                // The flag is written before completion is reported, so a rerun returns at the
                // ready check.
                zdo.Set(ReadyKey, 1);
                AshSkillCommon.Evt(nview, 0, EvFight, boss.transform.position, 0f);
                result.Completed = true;
            }
            finally
            {
                // Runs on every exit so the boss is never left pinned.
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
            }
        }

        private static void KnockOutward(Character boss, ZNetView nview, MistAscentState st, AscentCfg ringCfg, ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            float ledgeOuter = ringCfg.LedgeOuter(st.FloorR);
            float knockRadius = ledgeOuter - KnockOuterInset;
            Vector3 bossPos = boss.transform.position;
            AshPoint center = new AshPoint(st.Center.x, st.Center.z);
            AshPoint bossPoint = new AshPoint(bossPos.x, bossPos.z);
            // Radius goes out in hundredths as an int, e.g. 17.5 becomes 1750.
            AshSkillCommon.Evt(nview, Mathf.RoundToInt(knockRadius * 100f), EvKnock, new Vector3(st.Center.x, st.Y0 + ringCfg.LedgeTop, st.Center.z), 0f);
            foreach (Player player in Targets(boss, arena, arenaCheckRadius))
            {
                if (player == null || player.IsDead()) continue;
                Vector3 pos = player.transform.position;
                AshPoint point = new AshPoint(pos.x, pos.z);
                // KnockSkip weighs distance from center and height above Y0 against the ledge
                // bounds and inner margin.
                if (AshP3Math.KnockSkip(AshPoint.Dist(point, center), pos.y - st.Y0, ringCfg.LedgeTop, ringCfg.LedgeInner, ledgeOuter, KnockInnerMargin))
                {
                    continue;
                }
                AshPoint target;
                float strength;
                AshP3Math.KnockTarget(point, bossPoint, center, knockRadius, out target, out strength);
                // Knocks of strength 0.1 or less are dropped; the target carries only x and z.
                if (strength > 0.1f) WaveKnockback.Send(player, bossPos, new Vector3(target.X, 0f, target.Z), strength);
            }
        }

        private static void Hold(BossPhaseController owner, Character boss, MistAscentState st)
        {
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
        }

        private static List<Player> Targets(Character boss, ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            // Spectators are removed so they are never knocked.
            players.RemoveAll(player => SpectateController.IsSpectator(player));
            return players;
        }

        /// <summary>
        /// Lets the caller read completion, since the coroutine cannot return a value.
        /// </summary>
        internal sealed class Result
        {
            internal bool Completed;
        }

        internal sealed class Cfg
        {
            internal readonly float SummitR;
            internal readonly float SummitTop;
            internal readonly float BandOffset;
            internal readonly float Grace;
            internal readonly float Warn;
            internal readonly float LeashR;
            internal readonly float StoneR;
            internal readonly int StairsMax;
            internal readonly bool FloodRing;
            internal readonly bool KeepOuterStairs;
            internal readonly int ReturnCount;
            internal readonly float ReturnR;
            internal readonly float ReturnPitch;
            internal readonly float ReturnTop;
            internal readonly float BobAmp;
            internal readonly float BobPeriod;
            internal readonly float BobWave;

            /// <summary>
            /// Missing keys take the listed defaults; StairsMax is at least 1, Grace and Warn are
            /// clamped to 0 or more, and ReturnCount to 0 or more.
            /// </summary>
            internal Cfg(Dictionary<string, object> p2)
            {
                SummitR = (float)RiftJson.GetNum(p2, "summitRadius", 22.0);
                SummitTop = (float)RiftJson.GetNum(p2, "summitTop", 14.4);
                BandOffset = (float)RiftJson.GetNum(p2, "spiralRadiusOffset", 2.8);
                StairsMax = Mathf.Max(1, RiftJson.GetInt(p2, "spiralStairsMax", 2));
                Grace = Mathf.Max(0f, (float)RiftJson.GetNum(p2, "climbGraceSeconds", 25.0));
                Warn = Mathf.Max(0f, (float)RiftJson.GetNum(p2, "warnSeconds", 5.0));
                LeashR = (float)RiftJson.GetNum(p2, "bossLeashRadius", 22.0);
                StoneR = (float)RiftJson.GetNum(p2, "stoneRadius", 14.0);
                FloodRing = RiftJson.GetBool(p2, "floodRing", false);
                KeepOuterStairs = RiftJson.GetBool(p2, "keepOuterStairs", false);
                ReturnCount = Mathf.Max(0, RiftJson.GetInt(p2, "returnStoneCount", 0));
                ReturnR = (float)RiftJson.GetNum(p2, "returnStoneRadius", 1.2);
                ReturnPitch = (float)RiftJson.GetNum(p2, "returnStonePitch", 3.0);
                ReturnTop = (float)RiftJson.GetNum(p2, "returnStoneTop", 10.25);
                BobAmp = (float)RiftJson.GetNum(p2, "returnStoneBobAmplitude", 0.3);
                BobPeriod = (float)RiftJson.GetNum(p2, "returnStoneBobPeriod", 6.0);
                BobWave = (float)RiftJson.GetNum(p2, "returnStoneBobWavelength", 10.0);
            }
        }
    }
}
