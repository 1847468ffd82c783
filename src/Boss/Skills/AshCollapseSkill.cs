/*
 * Runs the collapse step as a coroutine. It warns the arena, clears every ascent piece and saves
 * the shared MistAscentState as collapsed. It then teleports the boss to the arena center and
 * deals fall damage to each player who reaches the floor, or to everyone left once the landing
 * timeout passes. Progress is kept in the boss ZDO: the collapsed state, the hit-player list under
 * HitKey and the spring record under SpringKey. A run that starts on an already collapsed state
 * skips the warning and does not repeat hits or springs already recorded.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 단계 2 스킬: 붕괴. 남은 석판을 거두고 보스가 아레나 바닥으로 내려온다. 바닥에 닿은
    // 인원은 체력의 `collapseFallDamagePercent`(기본 30%)만큼 낙하 피해를 받고,
    // 그 앞에 경고와 깃털 표시가 붙는다.
    internal static class AshCollapseSkill
    {
        internal const string Id = "ash_collapse";
        internal const string HitKey = "Rift_AshCollapseHit";
        internal const string SpringKey = "Rift_AshCollapseSprings";
        internal const int EvWarn = 111;
        internal const int EvLand = 112;
        internal const int EvSpring = 113;
        internal const int EvEnd = 114;

        private const int StMist = 0;
        private const int StCollapsed = 4;
        private const int KindSummit = 3;
        private const float PlateauTop = 14.4f;
        private const int EvMistDown = 88;
        private const int EvFeatherTarget = 37;
        private const int EvMistDescend = 92;
        private const int EvStoneFall = 36;
        private const int EvFallHeight = 130;
        private const int EvStagger = 71;

        /// <summary>
        /// Shared yield objects. Poll paces the warning and recovery loops at 0.25 s to match their
        /// t += 0.25f steps, and Fast paces the landing check and the pause after hiding.
        /// </summary>
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.25f);
        private static readonly WaitForSeconds Fast = new WaitForSeconds(0.1f);

        internal static IEnumerator Run(BossPhaseController owner, Character boss, float arenaCheckRadius, double stopAtHp)
        {
            MistAscentState st = owner.Ascent;
            // StMist means the ascent has not begun, so there is nothing to collapse. The run also
            // ends at once when CanRun rejects the boss for stopAtHp.
            if (st.State == StMist || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null) yield break;

            Cfg cfg = new Cfg(owner.PhaseParams(Id));
            Dictionary<string, object> ascentParams = owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner));
            AscentCfg stoneCfg = new AscentCfg(ascentParams);

            bool completed = false;
            Coroutine stagger = null;
            // The default warning point is the plateau top, PlateauTop (14.4) above the saved base
            // height Y0. A remaining summit piece replaces this height below.
            Vector3 top = new Vector3(st.Center.x, st.Y0 + PlateauTop, st.Center.z);
            // 경고 화살표·깃털 지점은 실제 가장 높은 석판 위여야 한다.
            // 석판이 없으면 꼭대기 평면으로 떨어진다.
            AscentPiece summit = null;
            // Among summit pieces not yet removed, the one with the largest Radius wins. With
            // summits of radius 3 and 5, the 5 is chosen and top.y becomes Y0 plus that piece's
            // Top.
            foreach (AscentPiece piece in st.Pieces)
                if (!piece.Removed && piece.Kind == KindSummit && (summit == null || piece.Radius > summit.Radius))
                    summit = piece;
            if (summit != null) top.y = st.Y0 + summit.Top;
            Vector3 ground = new Vector3(st.Center.x, st.Y0, st.Center.z); // 내리꽂기 착지점 = 아레나 중심
            try
            {
                // This block is skipped when the state is already StCollapsed, meaning an earlier
                // run got past the save below. The run then resumes straight at the teleport and
                // the landing check.
                if (st.State != StCollapsed)
                {
                    // 이번 진입의 기록을 먼저 지운다 — 남아 있으면 곧바로 "떨어짐"으로 세어지기 때문이다.
                    SetHits(nview, "");
                    SetString(nview, SpringKey, "");
                    Hold(owner, boss, st);
                    AshSkillCommon.Taunt(boss, "rift_taunt_ash_collapse");
                    // 남은 석판을 거둔다.
                    AshDeckStone.Remove(st, stoneCfg);
                    AshSkillCommon.Evt(nview, 0, EvMistDown, top, 0f);
                    AshSkillCommon.Evt(nview, 0, EvWarn, top, cfg.Warn);
                    bool featherSent = false;
                    // The warning countdown runs in 0.25 s steps. With the defaults Warn 5 and
                    // FeatherLead 1.5, the feather marker goes out at t = 3.5 and lasts 1.5 + 3 +
                    // 6 + 1 = 11.5 s, so it outlives the fall and the landing timeout.
                    for (float t = 0f; t < cfg.Warn; t += 0.25f)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        Hold(owner, boss, st);
                        if (!featherSent && t >= cfg.Warn - cfg.FeatherLead)
                        {
                            featherSent = true;
                            MistSkillCommon.Evt(nview, 0, EvFeatherTarget, top, cfg.FeatherLead + cfg.FallSeconds + cfg.LandTimeout + 1f);
                        }
                        yield return Poll;
                    }
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    // This fallback still sends the feather marker if the loop ended without t
                    // reaching Warn - FeatherLead. Its duration leaves out the lead time.
                    if (!featherSent)
                        MistSkillCommon.Evt(nview, 0, EvFeatherTarget, top, cfg.FallSeconds + cfg.LandTimeout + 1f);

                    // Commits the collapse. Pieces are flagged removed before the list is cleared,
                    // and the deck, leash and poison are turned off. The state is then saved to
                    // the ZDO so a later run takes the resume path.
                    foreach (AscentPiece piece in st.Pieces) piece.Removed = true;
                    st.Pieces.Clear();
                    st.DeckBuilt = false;
                    st.LeashRadius = 0f;
                    st.PoisonOff();
                    st.State = StCollapsed;
                    st.Save(nview);
                    // 떨어지는 동안 돌기둥·구름을 숨긴다.
                    MistSkillCommon.Evt(nview, -100, EvMistDescend, st.Center, 40f);
                    MistSkillCommon.Evt(nview, Random.Range(1, int.MaxValue), EvStoneFall, top, cfg.FallSeconds);
                    // The fall height is sent in tenths of a unit in the id slot, so a summit 14.4
                    // above Y0 gives 144.
                    AshSkillCommon.Evt(nview, Mathf.RoundToInt((top.y - st.Y0) * 10f), EvFallHeight, top, cfg.FallSeconds);
                    Hold(owner, boss, st);

                    // This pause lets the hide event reach clients before the boss is moved.
                    yield return Fast; // 숨김이 클라이언트에 반영된 다음에 옮긴다
                }

                // 아레나 중심의 바닥으로 옮긴다.
                MistBossGuard.TeleportTo(boss, new Vector3(ground.x, ground.y + 0.3f, ground.z));
                // Players already listed under HitKey, including those recorded by an earlier
                // host, are skipped and never hit twice.
                HashSet<long> done = AshCollapseMath.Parse(GetHits(nview));
                float landStart = Time.time;
                // Landing check. Each target not yet hit takes fall damage once its height is
                // within GroundTolerance of Y0, or regardless of height after LandTimeout. The
                // list is written back after every hit. An empty target list leaves allDone true,
                // so the loop exits on its first pass.
                while (true)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    Hold(owner, boss, st);
                    bool timeout = Time.time - landStart >= cfg.LandTimeout;
                    bool allDone = true;
                    foreach (Player player in Targets(boss, arena, arenaCheckRadius))
                    {
                        long id = player.GetPlayerID();
                        if (done.Contains(id)) continue;
                        if (!timeout && !AshCollapseMath.IsGrounded(player.transform.position.y, st.Y0, cfg.GroundTolerance)) { allDone = false; continue; }
                        ApplyFall(boss, nview, player, cfg.FallPercent);
                        done.Add(id);
                        SetHits(nview, AshCollapseMath.Serialize(done));
                    }
                    if (timeout || allDone) break;
                    yield return Fast;
                }
                AshSkillCommon.Evt(nview, 0, EvLand, ground, 0f);
                // The stagger runs as its own coroutine on the owner so the recovery wait can
                // proceed alongside it. The finally block stops it if the run ends early.
                if (cfg.Stagger > 0f)
                {
                    stagger = owner.StartCoroutine(PlainsSkillCommon.StaggerBoss(boss, cfg.Stagger));
                    AshSkillCommon.Evt(nview, 0, EvStagger, ground, cfg.Stagger);
                }

                // 잔불 샘 — 이전 호스트가 이미 만들었으면 만들지 않는다.
                if (AshCollapseMath.SpringsPlaced(GetString(nview, SpringKey)))
                    Plugin.Log.LogInfo("[Rift] 붕괴 잔불 샘: 이전 호스트가 이미 만들어 다시 만들지 않음");
                else
                {
                    // A non-empty record under SpringKey skips this branch, so springs are placed
                    // at most once. Placement uses a System.Random seeded from Unity's Random
                    // around the landing point, with the distance range, count and gap taken from
                    // Cfg. The record stores the springs with the current time in ms before their
                    // events go out.
                    List<AshPoint> springs = AshCollapseMath.PlaceSprings(new System.Random(Random.Range(1, int.MaxValue)),
                        new AshPoint(ground.x, ground.z), cfg.SpringMin, cfg.SpringMax, cfg.SpringCount, cfg.SpringGap);
                    SetString(nview, SpringKey, AshCollapseMath.SerializeSprings(springs, PlainsSkillCommon.NowMs()));
                    for (int i = 0; i < springs.Count; i++)
                        AshSkillCommon.Evt(nview, i, EvSpring, new Vector3(springs[i].X, ground.y, springs[i].Z), cfg.SpringSeconds);
                }
                // Recovery checks only that the boss is alive, not CanRun, so it runs to the end
                // even below stopAtHp.
                for (float t = 0f; t < cfg.Recover; t += 0.25f)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    Hold(owner, boss, st);
                    yield return Poll;
                }
                completed = true;
            }
            finally
            {
                // Runs on every exit, including yield break and a stopped coroutine. It stops the
                // stagger, then releases and unpins the guard.
                if (stagger != null && owner != null) owner.StopCoroutine(stagger);
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                // Shutdown is skipped only when the run did not complete, the state is not yet
                // collapsed, and IsHandover reports true. The hit and spring records are cleared
                // only after a full run, so an interrupted run keeps them for the next attempt.
                if ((completed || st.State == StCollapsed) || !MistAscentState.IsHandover(boss, stopAtHp))
                {
                    st.Shutdown(nview, boss, completed);
                    if (completed)
                    {
                        SetHits(nview, "");
                        SetString(nview, SpringKey, "");
                    }
                }
                AshSkillCommon.Evt(nview, 0, EvEnd, ground, 0f);
            }
        }

        // 낙하 피해 1회 적용 — CalcFallDamage가 돌려준 절대 수치를
        // 최대 체력 대비 비율로 바꿔 HitFlat로 친다.
        private static void ApplyFall(Character boss, ZNetView nview, Player player, double percent)
        {
            float max = player.GetMaxHealth();
            float health = player.GetHealth();
            // CalcFallDamage receives the configured fraction together with current and max
            // health. A zero result skips the hit but is still logged.
            float damage = AshCollapseMath.CalcFallDamage(max, health, (float)percent);
            if (damage > 0f) BoneCycleCommon.HitFlat(boss, nview, player, AshCollapseMath.ToPercent(damage, max));
            Plugin.Log.LogInfo(string.Format("[Rift] 붕괴 낙사: player={0}, 피해 {1:0.#} (체력 {2:0.#}/{3:0.#})",
                player.GetPlayerID(), damage, health, max));
        }

        private static string GetHits(ZNetView nview) { return GetString(nview, HitKey); }
        private static void SetHits(ZNetView nview, string value) { SetString(nview, HitKey, value); }
        private static string GetString(ZNetView nview, string key)
        {
            // Returns an empty string when the view is invalid or has no ZDO, and callers treat
            // that as no record.
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null ? zdo.GetString(key, "") : "";
        }
        private static void SetString(ZNetView nview, string key, string value)
        {
            // Only the owner writes, and only when the value differs. On other peers the call does
            // nothing.
            ZDO zdo = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
            if (zdo != null && zdo.GetString(key, "") != value) zdo.Set(key, value);
        }

        // 아레나 인원에서 관전자를 뺀다 — 관전자가 판정을 방해해서는 안 된다.
        private static List<Player> Targets(Character boss, ArenaLifecycleComponent arena, float arenaCheckRadius)
        {
            List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            players.RemoveAll(player => SpectateController.IsSpectator(player));
            return players;
        }

        private static void Hold(BossPhaseController owner, Character boss, MistAscentState st)
        {
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
        }

        internal sealed class Cfg
        {
            internal readonly float Warn;
            internal readonly float FeatherLead;
            internal readonly float FallSeconds;
            internal readonly float LandTimeout;
            internal readonly float Stagger;
            internal readonly float Recover;
            internal readonly float SpringRadius;
            internal readonly float SpringSeconds;
            internal readonly float SpringMin;
            internal readonly float SpringMax;
            internal readonly float SpringGap;
            internal readonly float GroundTolerance;
            internal readonly double FallPercent;
            internal readonly int SpringCount;

            /// <summary>
            /// Each value falls back to its default when missing. Warn is at least 1 s, and
            /// FeatherLead stays between 0.25 and Warn, so a lead of 8 with Warn 5 becomes 5 and
            /// the feather goes out at t = 0. FallSeconds is at least 0.5, FallPercent stays within
            /// 0..1, LandTimeout is at least 1 and SpringCount is never negative. The spring
            /// distances, gap and ground tolerance are taken as given.
            /// </summary>
            internal Cfg(Dictionary<string, object> p)
            {
                Warn = Mathf.Max(1f, (float)RiftJson.GetNum(p, "collapseWarnSeconds", 5));
                FeatherLead = Mathf.Clamp((float)RiftJson.GetNum(p, "collapseFeatherLeadSeconds", 1.5), 0.25f, Warn);
                FallSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "collapseFallSeconds", 3));
                FallPercent = Mathf.Clamp01((float)RiftJson.GetNum(p, "collapseFallDamagePercent", 0.3));
                LandTimeout = Mathf.Max(1f, (float)RiftJson.GetNum(p, "collapseLandTimeoutSeconds", 6));
                Stagger = Mathf.Max(0f, (float)RiftJson.GetNum(p, "collapseStaggerSeconds", 8));
                Recover = Mathf.Max(0f, (float)RiftJson.GetNum(p, "collapseRecoverSeconds", 10));
                SpringCount = Mathf.Max(0, RiftJson.GetInt(p, "springCount", 3));
                SpringRadius = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "springRadius", 3));
                SpringSeconds = Mathf.Max(1f, (float)RiftJson.GetNum(p, "springSeconds", 10));
                SpringMin = (float)RiftJson.GetNum(p, "springMinDistance", 10);
                SpringMax = (float)RiftJson.GetNum(p, "springMaxDistance", 16);
                SpringGap = (float)RiftJson.GetNum(p, "springMinGap", 6);
                GroundTolerance = (float)RiftJson.GetNum(p, "collapseGroundTolerance", 1);
            }
        }
    }
}
