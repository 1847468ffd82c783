/*
 * Turns an ascent that is climbing or in its upper stage into the finished deck. Unify tears down
 * the ascent pieces, poison and fog through network events, writes the deck's size and edges into
 * the shared ascent state, and saves that state to the boss's view. It then waits for the rise
 * animation. If it stops before the rise ends and the boss is not being handed over, the ascent
 * state is shut down.
 */
using System.Collections;
using UnityEngine;
using Rift.Arena;
using Rift.Config;

namespace Rift.Boss.Skills
{
    internal static class MistDeckSkill
    {
        internal static IEnumerator Unify(BossPhaseController owner, Character boss,
            float arenaCheckRadius, double stopAtHp)
        {
            MistAscentState st = owner.Ascent;
            // Runs only from Climbing or Upper, so a second call after the state becomes Deck does
            // nothing.
            if (!((st.State == MistAscentState.Climbing || st.State == MistAscentState.Upper) && MistSkillCommon.CanRun(boss, stopAtHp))) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (nview == null || arena == null) yield break;
            AscentCfg c = new AscentCfg(owner.PhaseParams("mist_ascent"));
            System.Collections.Generic.Dictionary<string, object> d = owner.PhaseParams("mist_deck");
            int rings = Mathf.Max(1, RiftJson.GetInt(d, "deckRings", 3));
            int sectors = Mathf.Max(3, RiftJson.GetInt(d, "deckSectors", 16));
            float rise = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "deckRiseSeconds", 3));
            float outerInset = (float)RiftJson.GetNum(d, "deckOuterInset", 0.5f);
            float ledgeLower = Mathf.Max(0.5f, (float)RiftJson.GetNum(d, "ledgeLowerSeconds", 3));
            // 도중에 끊기면(인계가 아니면) 상승 상태를 정리한다
            bool completed = false;
            try
            {
            MistSkillCommon.Taunt(boss, "rift_taunt_deck");
            MistSkillCommon.Evt(nview, 3, 95, st.Center, 0);
            st.Guard.Release(boss);
            st.Guard.Unpin(owner, boss);
            foreach (int kind in new[] { 2, 0, 1 }) MistSkillCommon.Evt(nview, kind, 96, st.Center, c.PieceSink); // 비계 가라앉기
            MistSkillCommon.Evt(nview, 4, 98, st.Center, ledgeLower); // 승강벽 ledge 내리기
            foreach (AscentPiece pc in st.Pieces) if (pc.Kind != 3) pc.Removed = true;
            // Only kind 3 pieces stay.
            st.Pieces.RemoveAll(pc => pc.Removed); // 종류 3 외의 조각 제거
            st.PoisonOff();
            MistSkillCommon.Evt(nview, -1, 92, st.Center, 0);
            MistAscentSkill.FadeFog(nview, st, c);
            st.DeckRings = rings; st.DeckSectors = sectors; st.DeckTop = c.BossTop;
            // Example: BossR 5, FloorR 20 and inset 0.5 give max(6, 19.5) = 19.5, so the leash is
            // 17.5.
            st.DeckOuter = Mathf.Max(c.BossR + 1f, st.FloorR - outerInset);
            st.DeckBuiltMs = PlainsSkillCommon.NowMs();
            st.DeckBuilt = true; st.State = MistAscentState.Deck; st.LeashRadius = st.DeckOuter - 2f;
            st.Save(nview);
            // Rings and sectors share one value, rings*100+sectors; for example, 3 rings and 16
            // sectors give 316.
            MistSkillCommon.Evt(nview, rings * 100 + sectors, 97, st.Center, rise); // 데크 환형 상승
            MistAscentSkill.EnsureLoops(owner, boss, st, c, arenaCheckRadius);
            yield return MistSkillCommon.Wait(boss, rise, stopAtHp);
            completed = true;
            }
            finally
            {
                // Clean up unless the rise finished or a handover is under way.
                if (!completed && !MistAscentState.IsHandover(boss, stopAtHp))
                    st.Shutdown(nview, boss, false);
            }
        }
    }
}
