/*
 * Holds the shared state for ash summit skills and runs the third-phase rotation. An AshSummit is
 * built in one of two ways. TryCreate needs a raised ring arena with a center ledge piece still
 * present and takes its height and radii from the ascent config. Ground anchors a flat disc at a
 * given floor point. Skills then read Top, Center and the radii, and filter players through the
 * summit. AshP3Rotation is polled by its owner: Due starts the first delay on its first read, and
 * RunNext builds a fresh summit, runs the next of five steps and sets when the following one is
 * due.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Session;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills {
    /// <summary>아슈를로 3페이즈 — 정상 구역의 공통 상태와 이벤트 코드.</summary>
    internal sealed class AshSummit {
        /// <summary>
        /// These codes, EvCycleHeal and AshP4Talk.EvShrinkTaunt (186) are all distinct values, so a
        /// new code must avoid all of them.
        /// </summary>
        internal const int EvHeatWarn=91,EvHeatStart=92,EvCoolZone=93,EvHeatEnd=94,EvBanner=95,
            EvSpiralStart=101,EvSpiralEnd=102,EvFractureWarn=105,EvFractureErupt=106,EvFractureEnd=107,EvPathHint=103,EvTideStart=104,EvTideWave=108,EvTideEnd=109,EvBurnBlue=180,EvBurnSpiral=181,EvPatchWarn=187,EvPatchErupt=188,EvPatchClear=189;
        internal const int EvCycleHeal=182;
        internal const int BannerHeat=0,BannerSpiral=1,BannerFracture=2,BannerRoar=3,BannerTide=4;
        /// <summary>
        /// Order matches the Banner* constants above, since Banner sends those constants as the
        /// index.
        /// </summary>
        internal static readonly string[] BannerKeys={"rift_ash_heat_warn","rift_ash_spiral_warn","rift_ash_fracture_warn","rift_ash_roar_warn","rift_ash_tide_warn"};
        internal readonly BossPhaseController Owner; internal readonly Character Boss; internal readonly ZNetView NView;
        internal readonly Vector3 Center; internal readonly float Top, Radius, InnerRadius, IslandRadius;
        internal readonly ArenaLifecycleComponent Arena; private readonly float _arenaCheckRadius;
        private AshSummit(BossPhaseController owner, Character boss, ZNetView nview, Vector3 center, float top,
            float radius, float innerRadius, float islandRadius, ArenaLifecycleComponent arena, float arenaCheckRadius) {
            Owner = owner; Boss = boss; NView = nview; Center = center; Top = top; Radius = radius;
            InnerRadius = innerRadius; IslandRadius = islandRadius; Arena = arena; _arenaCheckRadius = arenaCheckRadius;
        }
        /// <summary>링 정상 — 아레나가 올라가 있고 중앙 턱 조각이 남아 있을 때만. 아니면 null.</summary>
        internal static AshSummit TryCreate(BossPhaseController owner, Character boss, float arenaCheckRadius) {
            if (owner == null || boss == null) return null;
            MistAscentState a = owner.Ascent; ZNetView nview = boss.GetComponent<ZNetView>();
            // Any ascent state other than ArenaRaised yields null, so the rotation retries later.
            if (a == null || nview == null || a.State != MistAscentState.ArenaRaised) return null;
            AscentCfg cfg = new AscentCfg(owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner)));
            // Requires a ring layout and at least one center ledge piece not yet removed; once all
            // are removed, no summit is built.
            if (!cfg.IsRing || !a.Pieces.Exists(p=>!p.Removed && p.Kind==(int)AscentPieceKind.CenterLedge)) return null;
            // Top is the ascent base Y plus the ledge top. Radius is the ledge's outer edge for
            // the current floor radius, and IslandRadius is the config's boss radius.
            return new AshSummit(owner, boss, nview, a.Center, a.Y0+cfg.LedgeTop, cfg.LedgeOuter(a.FloorR),
                cfg.LedgeInner, cfg.BossR, MountainSkillCommon.FindArena(boss.transform.position), arenaCheckRadius);
        }
        /// <summary>바닥 정상 앵커 — 바닥 중심(높이 포함), 원형 판정/배치에 같은 반경 사용.</summary>
        internal static AshSummit Ground(BossPhaseController owner, Character boss, float arenaCheckRadius,
            Vector3 floorCenter, float radius) {
            ZNetView nview = (boss != null) ? boss.GetComponent<ZNetView>() : null;
            if (owner == null || nview == null) return null;
            // InnerRadius is 0 and IslandRadius equals Radius, so floor skills see one solid disc
            // at the given height.
            return new AshSummit(owner, boss, nview, floorCenter, floorCenter.y, radius, 0f, radius,
                MountainSkillCommon.FindArena(boss.transform.position), arenaCheckRadius);
        }
        internal AshPoint Flat => new AshPoint(Center.x, Center.z);
        internal Vector3 Point(float x, float z) => new Vector3(x, Top, z);
        internal Vector3 TopCenter => new Vector3(Center.x, Top, Center.z);
        /// <summary>해당 위치가 정상 판정 안인가 — 반경(Radius) + 상면 기준 yRange.</summary>
        internal bool OnSummit(Vector3 pos, float yRange) =>
            SwampSkillCommon.Horizontal(pos, Center) <= Radius + 0.5f && Mathf.Abs(pos.y - Top) <= yRange;
        /// <summary>관전자를 뺀 참가자 중 중심에서 수평거리 horizontalR, 상면에서 yRange 안인 플레이어.</summary>
        internal List<Player> PlayersWithin(float yRange, float horizontalR) {
            List<Player> live = MistSkillCommon.ArenaPlayers(Boss, Arena, _arenaCheckRadius);
            // Drops spectators, players farther than horizontalR from Center horizontally and
            // players more than yRange from Top; both bounds are inclusive.
            live.RemoveAll(delegate(Player p) {
                return SpectateController.IsSpectator(p) ||
                    SwampSkillCommon.Horizontal(p.transform.position, Center) > horizontalR ||
                    Mathf.Abs(p.transform.position.y - Top) > yRange;
            });
            return live;
        }
        /// <summary>아레나 참가자 중 관전자를 뺀 플레이어.</summary>
        internal List<Player> Participants() {
            List<Player> live = MistSkillCommon.ArenaPlayers(Boss, Arena, _arenaCheckRadius);
            live.RemoveAll(p=>SpectateController.IsSpectator(p));
            return live;
        }
        /// <summary>
        /// Unlike PlayersWithin, the horizontal bound here is fixed at Radius plus 0.5 through
        /// OnSummit.
        /// </summary>
        internal List<Player> Players(float yRange) {
            List<Player> live = MistSkillCommon.ArenaPlayers(Boss, Arena, _arenaCheckRadius);
            live.RemoveAll(delegate(Player p) { return SpectateController.IsSpectator(p) || !OnSummit(p.transform.position, yRange); });
            return live;
        }
        /// <summary>배너 이벤트 — index 는 BannerKeys 의 항목.</summary>
        internal void Banner(int index) => AshSkillCommon.Evt(NView, index, EvBanner, Boss.transform.position, 0f);
    }
    /// <summary>원형 구역 — 중심(X,Z)과 반경 R.</summary>
    internal struct AshZone { internal float X, Z, R; internal AshZone(float x, float z, float r){X=x;Z=z;R=r;} }

    /// <summary>3페이즈 로테이션 — 열파→불파도→지옥 나선→전투(소환)→갈라짐+회복 순으로 돌고, 타입 사이에 휴식(기본 3초).
    /// 첫 타입은 첫 대기 뒤 시작하고, 전투 구간 직후에는 휴식 없이 다음 타입으로 이어진다.</summary>
    internal sealed class AshP3Rotation {
        readonly BossPhaseController _owner; readonly Character _boss; readonly float _arenaCheckRadius;
        readonly float _rest, _firstDelay, _fight, _summonInterval; readonly int _healTicks; readonly double _stopAtHp;
        /// <summary>
        /// _restUntil below zero means Due has not been read yet. _step counts the steps started
        /// and picks the step modulo 5.
        /// </summary>
        float _restUntil = -1f; int _step;
        internal AshP3Rotation(BossPhaseController owner, Character boss, Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp) {
            _owner=owner;_boss=boss;_arenaCheckRadius=arenaCheckRadius;_stopAtHp=stopAtHp;
            _rest = Mathf.Max(0f,(float)RiftJson.GetNum(p,"restSeconds",3));
            _firstDelay = Mathf.Max(0f,(float)RiftJson.GetNum(p,"rotationFirstDelaySeconds",4));
            // fightSeconds and ringWaveInterval are floored at 1 s, while restSeconds and the
            // first delay are floored at 0.
            _fight = Mathf.Max(1f,(float)RiftJson.GetNum(p,"fightSeconds",40));
            _summonInterval = Mathf.Max(1f,(float)RiftJson.GetNum(p,"ringWaveInterval",20));
            _healTicks = Mathf.Max(0,RiftJson.GetInt(p,"cycleHealTicks",10));
            // Only logs; the rotation still runs each skill with whatever PhaseParams returns.
            if (owner.PhaseParams("fader_heat_wave").Count==0 || owner.PhaseParams("fader_fire_tide").Count==0 ||
                owner.PhaseParams("fader_inferno_spiral").Count==0 || owner.PhaseParams("fader_fracture").Count==0)
                Plugin.Log.LogWarning("[Rift] ash_cycle_3: fader_heat_wave/fader_fire_tide/fader_inferno_spiral/fader_fracture 항목 중 없는 것이 있어 기본값으로 실행합니다");
        }
        /// <summary>다음 타입을 시작할 때가 되었는가 — 처음 조회 시 첫 대기를 건다.</summary>
        internal bool Due { get { if (_restUntil<0f) _restUntil=Time.time+_firstDelay; return Time.time>=_restUntil; } }
        internal IEnumerator RunNext() {
            if (!MistSkillCommon.CanRun(_boss,_stopAtHp)) yield break;
            yield return MistSkillCommon.WaitRaid(_owner,_boss,_stopAtHp);
            AshSummit s = AshSummit.TryCreate(_owner,_boss,_arenaCheckRadius);
            // With no summit or no participants, the next attempt is put off by 2 s and _step is
            // not advanced, so the same step is tried again.
            if (s == null || s.Participants().Count==0) { _restUntil = Time.time + 2f; yield break; }
            // Steps go 0 heat wave, 1 fire tide, 2 inferno spiral, 3 fight, 4 fracture plus heal.
            // The sixth started run has _step 5 and plays the heat wave again.
            int step = _step++ % 5;
            bool fight = step == 3;
            yield return InvulnBonusWindow.Track(_boss, Step(step, s));
            // After the fight step the rest is zero, so the next step is due at once.
            _restUntil = Time.time + (fight ? 0f : _rest);
        }
        IEnumerator Step(int step, AshSummit s) {
            switch (step) {
                case 0: yield return AshHeatWaveSkill.RunOnce(s,_owner.PhaseParams("fader_heat_wave"),_stopAtHp); break;
                case 1: yield return AshFireTideSkill.RunOnce(s,_owner.PhaseParams("fader_fire_tide"),_stopAtHp); break;
                case 2: yield return AshInfernoSpiralSkill.RunOnce(s,_owner.PhaseParams("fader_inferno_spiral"),_stopAtHp); break;
                case 4:
                    yield return AshFractureSkill.RunOnce(s,_owner.PhaseParams("fader_fracture"),_stopAtHp);
                    yield return HealCircle(s); break;
                default: yield return Fight(); break;
            }
        }
        IEnumerator HealCircle(AshSummit s) {
            if (_healTicks==0 || !MistSkillCommon.CanRun(_boss,_stopAtHp)) yield break;
            // The event value is ticks minus one with a 0.5 floor, so 10 ticks sends 9. The wait
            // that follows uses _healTicks itself.
            AshSkillCommon.Evt(s.NView,0,AshSummit.EvCycleHeal,s.TopCenter,Mathf.Max(0.5f,_healTicks-1));
            yield return MistSkillCommon.Wait(_boss,_healTicks,_stopAtHp);
        }
        IEnumerator Fight() {
            // next starts at start, so the first summon fires on the first pass. With 40 s of
            // fight and a 20 s interval, summons come at about 0 and 20 s.
            float start = Time.time, next = start; WaitForSeconds wait = new WaitForSeconds(0.25f);
            while (Time.time - start < _fight) {
                if (!MistSkillCommon.CanRun(_boss,_stopAtHp)) yield break;
                if (Time.time < next) { yield return wait; continue; }
                // next advances from its own previous value rather than from the current time, so
                // a slow WaitRaid does not push back later summons.
                next += _summonInterval;
                yield return MistSkillCommon.WaitRaid(_owner,_boss,_stopAtHp); if (!MistSkillCommon.CanRun(_boss,_stopAtHp)) yield break;
                AshValkyrieSummonSkill.Burst(_owner,_boss);
            }
        }
    }
}
