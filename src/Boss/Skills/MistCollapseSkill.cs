/*
 * Runs the mist boss's deck collapse as a coroutine. It gives a warning window while the boss is
 * held, then marks the ascent state Collapsed and clears the deck, minions, leftover eggs and
 * poison. It lays the next phase's egg field, then moves the boss to the ground centre for a fall,
 * stun and recovery window. The wait loops call Hold every 0.25 s, and the finally block always
 * releases and unpins the guard. If the state is already Collapsed on entry, the warning and
 * teardown are skipped and only the landing part runs.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistCollapseSkill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            float arenaCheckRadius, double stopAtHp)
        {
            var st = owner.Ascent;
            // Idle means no ascent has started, so there is no deck to bring down.
            if (st.State == AscentState.Idle || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            var nview = boss.GetComponent<ZNetView>();
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            // A null arena is tolerated and only its later uses are guarded, but every event and
            // save needs nview.
            if (nview == null) yield break;

            var p = owner.PhaseParams("mist_collapse");
            // Each timing is clamped from below, so a zero or negative config value cannot make
            // the warning, fall or feather lengths too short; recover and stun may be zero.
            float warn = Mathf.Max(1f, (float)RiftJson.GetNum(p, "collapseWarnSeconds", 5));
            float fall = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "collapseFallSeconds", 3));
            float recover = Mathf.Max(0f, (float)RiftJson.GetNum(p, "collapseRecoverSeconds", 5));
            float stunSeconds = Mathf.Max(0f, (float)RiftJson.GetNum(p, "collapseStunSeconds", 5));
            float feather = Mathf.Max(1f, (float)RiftJson.GetNum(p, "collapseFeatherSeconds", 8));
            double fallDamage = RiftJson.GetNum(p, "collapseFallDamagePercent", 0);
            var cfg = new AscentCfg(owner.PhaseParams("mist_ascent"));

            // Cycle 3 끝나고 자동으로 이어질 수 있으니 살아있으면 기다린다
            for (int i = 0; i < 6 && st.Cycle3Running; i++) yield return new WaitForSeconds(0.5f);

            const int E_CRUMBLE = 35, E_STUN = 36, E_DECAY = 37;
            bool completed = false;
            // The deck height uses the built deck top, falling back to the configured boss top
            // when no deck exists.
            var deckCenter = new Vector3(st.Center.x, st.Y0 + (st.DeckBuilt ? st.DeckTop : cfg.BossTop), st.Center.z);
            var groundCenter = new Vector3(st.Center.x, st.Y0, st.Center.z);
            try
            {
                if (st.State != AscentState.Collapsed)
                {
                    Hold(owner, boss, st);
                    MistSkillCommon.Taunt(boss, "rift_taunt_collapse");
                    // 미리 boom — 덱이 구멍을 쾅쾅 뚫어
                    MistSkillCommon.Evt(nview, 0, E_CRUMBLE, deckCenter, warn);
                    // Runs for warn minus 0.5 s in 0.25 s steps. With warn 5 that is 18 steps, or
                    // 4.5 s, and the 0.5 s decay hold below brings the total to the warned 5 s.
                    // Failing CanRun here exits before any teardown, leaving the finally block to
                    // decide on shutdown.
                    for (float t = 0; t < warn - 0.5f; t += 0.25f)
                    {
                        if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                        Hold(owner, boss, st);
                        yield return new WaitForSeconds(0.25f);
                    }
                    // 송진 깃털 불타 사라짐 (이후 낙하 연출이라 로컬/원격 즉시 제거는 무해)
                    MistSkillCommon.Evt(nview, 0, E_DECAY, deckCenter, feather);
                    for (float t = 0; t < 0.5f; t += 0.25f)
                    {
                        Hold(owner, boss, st);
                        yield return new WaitForSeconds(0.25f);
                    }

                    // 붕괴: 알술사 해제 → 덱 오브젝트/기둥(알 포함) 제거 → 쿨다운
                    st.State = AscentState.Collapsed;
                    st.DeckBuilt = false;
                    st.LeashRadius = 0f;
                    st.PoisonOff();
                    // The Collapsed, deck and leash changes are saved before the deck objects are
                    // removed.
                    st.Save(nview);
                    if (arena != null) MistCycle3Skill.ClearAllMinions(boss, arena);
                    MistDeckStone.Remove(st);
                    BroodSacSkill.ClearLeftoverEggs(boss);
                    // 이어지는 알술사 필드 — 4페 응고 덫의 캐스팅 대기 시간에 미리 깔아둔다.
                    // 설치 중에 출발선도 같이 내려가서 보스는 지면이 아니라 바로 이 필드 중앙으로 간다.
                    var eggP = owner.PhaseParams("mist_cycle_4");
                    if (MistEggFieldSkill.Enabled(eggP))
                        MistEggFieldSkill.PlaceField(owner, boss, arena, eggP, st.Center, st.Y0, arenaCheckRadius);
                    MistSkillCommon.Evt(nview, Random.Range(1, int.MaxValue), E_STUN, deckCenter, fall);
                    if (fallDamage > 0) Plugin.Log.LogWarning("[Rift] collapseFallDamagePercent는 아직 지원하지 않음(낙하 피해 없음)");
                    Hold(owner, boss, st);
                    yield return new WaitForSeconds(0.3f);
                }

                // 지면 중앙으로 '순간이동'해 둔다 — 낙하를 기다리지 않음.
                // CreateDeck과 같은 방식(MistBossGuard.TeleportTo) + 지면에 정착하도록 한 틱 양보.
                MistBossGuard.TeleportTo(boss, new Vector3(groundCenter.x, groundCenter.y + 0.3f, groundCenter.z));
                // The 0.3 s already waited plus this wait make up the fall time sent with the stun
                // event; with fall 3 the boss waits 2.7 s more.
                yield return new WaitForSeconds(Mathf.Max(0f, fall - 0.3f));
                // 착지의 '짝' 연출: 비명 GIF + 균열+올리발(착지 파열) + 머리 위 기절 별(화이트 레이어)
                MistSkillCommon.Evt(nview, 0, 38, groundCenter, stunSeconds);
                MistSkillCommon.TauntLong(boss, "rift_taunt_eggfield_hatch");
                // This loop checks only for death, not the HP stop line, so recovery runs to its
                // end even below stopAtHp.
                for (float t = 0; t < recover; t += 0.25f)
                {
                    if (boss == null || boss.IsDead()) yield break;
                    Hold(owner, boss, st);
                    yield return new WaitForSeconds(0.25f);
                }
                completed = true;
            }
            finally
            {
                st.Guard.Release(boss);
                st.Guard.Unpin(owner, boss);
                // Shutdown is skipped only when the run ends before the collapse while a handover
                // is due, leaving the ascent for the next phase.
                if (completed || st.State == AscentState.Collapsed || !MistAscentState.IsHandover(boss, stopAtHp))
                    st.Shutdown(nview, boss, completed);
            }
        }

        /// <summary>
        /// Refreshes the guard and re-pins the boss; the loops call it every 0.25 s.
        /// </summary>
        private static void Hold(BossPhaseController owner, Character boss, MistAscentState st)
        {
            st.Guard.Refresh(boss);
            st.Guard.Pin(owner, boss);
        }
    }
}
