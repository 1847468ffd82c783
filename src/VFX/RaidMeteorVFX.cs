/*
 * Turns numbered raid meteor event codes from a boss controller into effects and sounds, keeping
 * one State per controller. Event picks a handler by type code 10 to 19: it builds the curse and
 * shield circles with fill timers, opens the summon cloud, and shows or hides heal circles itself.
 * Falls, impacts, shockwaves and shield blocks go to RaidMeteorFlightVFX, which reads and writes
 * the same State. Before most handlers spawn a new object, they kill the previous one held in
 * State. Order matters: Fall reads SummonCenter from a prior summon event, and shield blocks read
 * ShieldCenter and Barrier from a prior shield event.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // 메테오 운석 저주 전용 VFX.
    // 1) 저주 — 색이 차오르는 보라색 원과 기둥
    // 2) 보호 — 색이 차오르는 파란 원, 메테오를 막으면 방패 이펙트와 일렁이는 막
    // 3) 소환 구름 뒤 메테오 두 개가 낙하하고, 저주 메테오는 충돌 이팩트, 보호 메테오는 보호막에 막힌다
    // 4) 충돌 지점에서 화염 쇼크웨이브가 퍼지며 사라진다
    // 5) 빛의 치유 — 땅에 마법진으로 치유 시점을 알린다
    internal static class RaidMeteorVFX
    {
        /// <summary>
        /// This is the fill duration for both circle timers. It is not the radius; the f passed to
        /// the circle events is the radius.
        /// </summary>
        internal const float DefaultCountdown = 8f; // 원이 차오르는 기본 시간
        internal const float SummonHeight = 30f; // 소환 구름 높이
        /// <summary>
        /// RaidMeteorFlightVFX adds this to the ground point to get the shield meteor's contact
        /// point and the centre of the block effect.
        /// </summary>
        internal const float ShieldSkyHeight = 14f; // 보호 원의 하늘 높이 — 메테오가 여기서 막힌다
        private const float GentleFade = 1f;

        private static readonly Dictionary<BossPhaseController, State> States = new Dictionary<BossPhaseController, State>();
        internal static State StateOf(BossPhaseController owner) => RaidVfxUtil.StateFor(States, owner);

        /// <summary>
        /// The meaning of f depends on the type: circle radius for 10, 11 and 17; fall seconds for
        /// 13; shockwave speed for 15; an immediate flag for 19. The id is the meteor slot (0
        /// curse, 1 shield) or the heal round. A null owner or an unknown type returns null.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            State st = StateOf(owner);
            switch (type)
            {
                // A non-positive f falls back to a default radius, so f = 0 gives a curse circle
                // of radius 3.
                case 10: return ShowCurse(owner, st, pos, f > 0f ? f : 3f);
                case 11: return ShowShield(owner, st, pos, f > 0f ? f : 4.5f);
                case 12:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_meteor_summon", ground);
                    return OpenSummon(st, ground);
                }
                case 13:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_meteor_fall", ground);
                    return RaidMeteorFlightVFX.Fall(owner, st, id, ground, f);
                }
                case 14:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    // Only ids 0 and 1 play a sound here, matching Impact, which returns null for
                    // any other id.
                    if (id == 0) RaidAudio.Play("raid_meteor_impact", ground);
                    else if (id == 1) RaidAudio.PlayOnce("raid_shield_block", ground, 1.5f);
                    return RaidMeteorFlightVFX.Impact(owner, st, id, ground);
                }
                case 15:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_meteor_shockwave", ground);
                    return RaidMeteorFlightVFX.Shockwave(owner, st, ground, f);
                }
                case 16:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    // This can follow an id 1 impact. Block checks ShieldBlocked, so the shield's
                    // block reaction shows only once per shield, while the shake still runs.
                    RaidAudio.PlayOnce("raid_shield_block", ground, 1.5f);
                    RaidMeteorFlightVFX.ShieldBlock(owner, st, ground);
                    return null;
                }
                case 17:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_light_heal", ground);
                    return ShowHeal(st, id, ground, f > 0f ? f : 3f);
                }
                case 18:
                {
                    HideHeal(owner, st, id);
                    return null;
                }
                case 19:
                {
                    RaidGimmickVFX.StopCountdown();
                    // The float acts as a flag: f = 1 clears at once, and f = 0 fades over
                    // GentleFade.
                    Clear(owner, st, f >= 0.5f);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// r scales the disc and the pillar's x and z, while the pillar keeps its own height.
        /// </summary>
        private static GameObject ShowCurse(BossPhaseController owner, State st, Vector3 pos, float r)
        {
            RaidVfxUtil.Kill(st.Curse);
            Vector3 ground = RaidVfxUtil.Ground(pos);

            GameObject go = RaidVfxUtil.SpawnOrFallback("Raid_CurseSkyCircle", ground, Quaternion.identity, r, new Color(0.75f, 0.2f, 0.95f, 1f), -1f);
            st.Curse = go;
            if (go == null) return null;

            RaidVfxUtil.ScaleDisc(go, r, "Disc");
            Transform pillar = go.transform.Find("Pillar");
            if (pillar != null) pillar.localScale = new Vector3(r, pillar.localScale.y, r);
            Renderer[] disc = RaidVfxUtil.Renderers(go, "Disc");
            // A new timer replaces any old one. Fall later calls EndAt on it so the fill finishes
            // as the meteor lands, and Impact ends it at the moment of impact.
            st.CurseFill = new RaidVfxUtil.FillTimer(owner, DefaultCountdown);
            owner.StartCoroutine(FillRoutine(go, disc, st.CurseFill));
            return go;
        }

        // 보호 원: 색이 차오르는 파란 원과 메테오를 막는 막
        private static GameObject ShowShield(BossPhaseController owner, State st, Vector3 pos, float r)
        {
            RaidVfxUtil.Kill(st.Shield);
            // Clearing the flag lets the new shield play its block reaction again. ShieldCenter is
            // stored because Impact and ShieldBlock place the sky contact above it.
            st.ShieldBlocked = false;
            st.ShieldCenter = RaidVfxUtil.Ground(pos);

            GameObject go = RaidVfxUtil.SpawnOrFallback("Raid_ShieldSkyCircle", st.ShieldCenter, Quaternion.identity, r, new Color(0.4f, 0.75f, 1f, 1f), -1f);
            st.Shield = go;
            if (go == null) return null;

            RaidVfxUtil.ScaleDisc(go, r, "Disc");
            // Barrier는 처음엔 숨겨 둔다(_RippleTime<0). 메테오가 막으면 물결이 켜진다.
            st.Barrier = RaidVfxUtil.Renderers(go, "Barrier");
            // A negative ripple time keeps the barrier hidden; RippleRoutine sets it back to -1
            // when the ripple ends.
            RaidVfxUtil.SetFloat(st.Barrier, "_RippleTime", -1f);
            Renderer[] disc = RaidVfxUtil.Renderers(go, "Disc");
            st.ShieldFill = new RaidVfxUtil.FillTimer(owner, DefaultCountdown);
            owner.StartCoroutine(FillRoutine(go, disc, st.ShieldFill));
            return go;
        }

        // 원판 재질의 _Fill에 타이머 값을 매 프레임 흘려보낸다.
        private static IEnumerator FillRoutine(GameObject go, Renderer[] disc, RaidVfxUtil.FillTimer timer)
        {
            // The loop stops only when the circle object is destroyed, not when the timer runs
            // out.
            while (go != null)
            {
                RaidVfxUtil.SetFloat(disc, "_Fill", timer.Value);
                yield return null;
            }
        }

        // 소환 — 지면 위 SummonHeight 높이에 소환 이펙트를 띄우고 흔든다.
        private static GameObject OpenSummon(State st, Vector3 midGround)
        {
            RaidVfxUtil.Kill(st.Summon);
            // Fall shifts the meteor's start point by 0.6 of this point's horizontal offset, so a
            // summon 10 m east of the target moves the start 6 m east.
            st.SummonCenter = midGround + Vector3.up * SummonHeight;
            // This is set before the spawn, so the start pull still applies if the prefab is
            // missing. Impact clears Summon but not this flag; only Clear resets it.
            st.HasSummon = true;

            GameObject go = RaidVfxUtil.Spawn("Yagluth_Meteor_Summon", st.SummonCenter, Quaternion.identity, -1f);
            st.Summon = go;
            if (go == null) return null;
            RaidVfxUtil.PlayChild(go, "Flash");
            RaidVfxUtil.PlayChild(go, "Shock");
            RaidVfxUtil.Shake(st.SummonCenter, 0.6f, 60f);
            return go;
        }

        // — 치유 마법진: 회차마다 땅에 마법진을 하나씩 띄운다
        private static GameObject ShowHeal(State st, int round, Vector3 ground, float r)
        {
            // Heals are keyed by round, so repeating a round replaces its circle.
            if (st.Heals.TryGetValue(round, out GameObject old)) RaidVfxUtil.Kill(old);

            GameObject go = RaidVfxUtil.Spawn("Raid_LightHeal", ground, Quaternion.identity, -1f);
            if (go == null)
            {
                // The old circle is already killed, so the stale key is dropped to keep HideHeal
                // from fading a dead object.
                st.Heals.Remove(round);
                return null;
            }
            RaidVfxUtil.ScaleDisc(go, r, "Disc");
            // A heal disc shows full at once instead of filling over time.
            RaidVfxUtil.SetFloat(RaidVfxUtil.Renderers(go, "Disc"), "_Fill", 1f);
            st.Heals[round] = go;
            return go;
        }

        private static void HideHeal(BossPhaseController owner, State st, int round)
        {
            // HideHeal does nothing for a round that has no circle.
            if (!st.Heals.TryGetValue(round, out GameObject go)) return;
            st.Heals.Remove(round);
            RaidVfxUtil.FadeAndDestroy(owner, go, GentleFade);
        }

        internal static void Clear(BossPhaseController owner, State st, bool immediate)
        {
            float t = immediate ? 0f : GentleFade;
            RaidVfxUtil.FadeAndDestroy(owner, st.Curse, t);
            RaidVfxUtil.FadeAndDestroy(owner, st.Shield, t);
            RaidVfxUtil.FadeAndDestroy(owner, st.Summon, t);
            // The fill timers stay in State, but their FillRoutine loops end once the circles are
            // destroyed.
            st.Curse = st.Shield = st.Summon = null;
            st.HasSummon = false;
            st.Barrier = null;
            for (int i = 0; i < st.Meteors.Length; i++)
            {
                // 충돌 전 메테오가 남아 있으면 치운다(먼저 꼬리를 분리해 이미 뿌려진 잔상이 제 수명으로 사라지게)
                RaidMeteorFlightVFX.DetachTrail(st.Trails[i]);
                RaidVfxUtil.FadeAndDestroy(owner, st.Meteors[i], t);
                st.Meteors[i] = st.Trails[i] = null;
            }
            RaidVfxUtil.FadeAll(owner, st.Heals, t);
            // 화염 쇼크웨이브는 즉시 비움에서만 치운다(평소에는 제 수명으로 지나간다)
            if (immediate)
            {
                // Without the immediate flag, ShockRoutine finishes the wave and destroys it.
                RaidVfxUtil.Kill(st.Shockwave);
                st.Shockwave = null;
            }
        }

        internal sealed class State
        {
            internal GameObject Curse;
            internal GameObject Shield;
            internal GameObject Summon;
            internal GameObject Shockwave;
            internal RaidVfxUtil.FillTimer CurseFill;
            internal RaidVfxUtil.FillTimer ShieldFill;
            /// <summary>
            /// Index 0 is the curse meteor and index 1 the shield meteor; Fall and Impact reject
            /// any other id.
            /// </summary>
            internal readonly GameObject[] Meteors = new GameObject[2];
            internal readonly GameObject[] Trails = new GameObject[2];
            internal Renderer[] Barrier; // 보호 원의 막 — 방패에 닿은 메테오의 물결 연출
            internal Vector3 ShieldCenter;
            internal Vector3 SummonCenter;
            internal bool HasSummon;
            /// <summary>
            /// Block sets this on its first run, which limits the block effect and ripple to one
            /// per shield.
            /// </summary>
            internal bool ShieldBlocked;
            internal readonly Dictionary<int, GameObject> Heals = new Dictionary<int, GameObject>();
        }
    }
}
