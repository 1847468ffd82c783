/*
 * Builds and animates the trap pieces of an active maze phase, reading trap timing from the shared
 * trap state only to draw it. Sync destroys any previous view, then creates a root under the room
 * driver and calls Init. Init spawns one Vis per trap, either a bundle prefab or a line-outline
 * fallback, and sizes the FX masks. Each frame, Update checks that the state still holds the same
 * trap set, works out a stop fade and refreshes visibility and FX budget every half second. It
 * then calls Drive for each shown trap, which turns the trap's state into stage 0, 1 or 2 and
 * updates fill, glow, spikes, rotors and particles.
 */
using System;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using static Rift.Boss.Skills.AshMazeTraps;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 방 연출이 소유한 **장식**. 로컬에서 미로를 세워둔 에이전트가 서버 목록으로 그리고 구동한다.
    /// 여기서 읽는 시각/시간은 전부 **표시**일 뿐, 판정은 서버가 계산한다.
    /// 보스가 방을 떠나 Sync가 정리하면 미로도 사라진다.
    /// </summary>
    internal sealed class AshMazeTrapView : MonoBehaviour
    {
        /// <summary>
        /// Holds the one view Sync keeps. OnDestroy clears it only when this instance is the one
        /// being destroyed.
        /// </summary>
        static AshMazeTrapView _current;
        /// <summary>
        /// Static, so the missing-bundle warning is logged once across all views and traps.
        /// </summary>
        static bool _fallbackLogged;

        BossPhaseController _owner;
        AshMazeTrapState _state;
        /// <summary>
        /// The trap set captured in Init. Update compares it by reference with _state.Set and
        /// destroys the view once the state holds a different set.
        /// </summary>
        TrapSet _set;
        Rift.Boss.Skills.AshMazeTraps.Cfg _cfg;
        AshFanMaze.Layout _fan;
        AshFanTraps.Cfg _fanCfg;
        Vector3 _center;

        /// <summary>
        /// Index i of _vis, _dist, _loop, _loopOk and _shotOk always refers to the same trap,
        /// because all are filled in _vis order.
        /// </summary>
        readonly List<Vis> _vis = new List<Vis>();
        readonly List<float> _dist = new List<float>();
        readonly List<int> _loop = new List<int>();
        // 예산 갱신마다 재사용하는 마스크.
        bool[] _loopOk;
        bool[] _shotOk;
        float _nextBudget;
        /// <summary>
        /// -1 means a stop has not been seen yet. The first Update that sees Stopped records
        /// Time.time here, and the fade counts from it.
        /// </summary>
        float _stopAt = -1f;

        const float PlaceLift = 0.03f;
        const float OutlineY = 0.14f;

        /// <summary>
        /// Seconds between RefreshBudget runs. Drive runs every frame, but visibility and FX rights
        /// change only at this rate.
        /// </summary>
        const float BudgetRefresh = 0.5f;

        /// <summary>
        /// Fill tints for stage 0 (cooling), 1 (warning) and 2 (firing). The Line colours below are
        /// the same stages for the outline fallback.
        /// </summary>
        static readonly Color CoolTint = new Color(0.6f, 0.5f, 0.45f, 0.35f);
        static readonly Color WarnTint = Color.white;
        static readonly Color OnTint = new Color(1f, 0.35f, 0.3f, 1f);
        static readonly Color CoolLine = new Color(0.55f, 0.22f, 0.07f, 0.55f);
        static readonly Color WarnLine = new Color(1f, 0.6f, 0.15f, 0.95f);
        static readonly Color OnLine = new Color(1f, 0.12f, 0.05f, 1f);

        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int SeedId = Shader.PropertyToID("_Seed");
        /// <summary>
        /// One block is shared by every renderer. Apply and SetSeed first read the renderer's
        /// current block, so values set earlier, such as the seed, stay in place.
        /// </summary>
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        // ---------------------------------------------------------------- 부트스트랩

        /// <summary>에이전트가 받은 목록으로 방을 맞추고, 페이즈가 끝나면 서버 목록(Active)을 따른다.</summary>
        internal static void Sync(BossPhaseController owner)
        {
            // Destroy only takes effect at the end of the frame, so _current is nulled here at
            // once. The old view's OnDestroy then sees that _current is not itself and leaves the
            // new view alone.
            if (_current != null) Destroy(_current.gameObject);
            _current = null;

            var st = owner != null ? owner.MazeTraps : null;
            if (st == null || !st.Active) return; // 미로 없음·페이즈가 끝남 = 목록 비우기다

            var driver = MistAscentVFX.DriverFor(owner);
            if (driver == null || driver.Fan == null)
            {
                Plugin.Log.LogWarning("[Rift] 미로 함정 목록을 받았지만 미로 정보가 없어 함정 표시를 생략");
                return;
            }

            // Loads the bundle before Init spawns the prefabs.
            TrapBundle.Preload(); // 번들 선로딩

            var root = new GameObject("Rift_MazeTraps");
            // 드라이버 아래에 둬 방과 함께 정리되게 한다.
            root.transform.SetParent(driver.transform, false);
            var view = root.AddComponent<AshMazeTrapView>();
            // Init runs right after AddComponent, before the first Update, so Update finds _state
            // already set.
            view.Init(owner, st, driver);
            _current = view;
        }

        void Init(BossPhaseController owner, AshMazeTrapState st, AscentDriver d)
        {
            _owner = owner;
            _state = st;
            _set = st.Set;
            _center = d.Center;
            var cfg = owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner));
            _fan = d.Fan;
            _fanCfg = new AshFanTraps.Cfg(cfg, true);
            // This base config supplies the pose math and the FxRadius and FxLoopBudget used by
            // the budget.
            _cfg = _fanCfg.Base;
            foreach (var t in _set.Traps) _vis.Add(Build(t, d.Center));
            // The masks are sized after every Vis is built, so SelectFx can write one slot per
            // trap.
            _loopOk = new bool[_vis.Count];
            _shotOk = new bool[_vis.Count];
            RefreshBudget();
        }

        Vis Build(Trap t, Vector3 center)
        {
            // Returns an offset from the room centre and a yaw of atan2(dx, dz) in degrees. A
            // direction along +z gives yaw 0, and one along +x gives 90.
            AshMazeTrapViewMath.WorldPose(_fan, _cfg, t, out float ox, out float oz, out float yaw);
            var v = new Vis { T = t };
            v.Root = TrapBundle.Spawn(t.Kind);
            // A null spawn means no prefab was available. The trap then gets an empty object that
            // BuildOutline fills with lines.
            if (v.Root == null)
            {
                v.Outline = true;
                v.Root = new GameObject("Rift_TrapOutline_" + t.Kind);
                if (!_fallbackLogged)
                {
                    _fallbackLogged = true;
                    Plugin.Log.LogWarning("[Rift] 함정 번들(rifttraps)/프리팹이 없어 코드 윤곽으로 함정을 표시");
                }
            }
            v.Root.transform.SetParent(transform, false);
            // The height is the room floor top plus PlaceLift, so each piece sits just above the
            // floor.
            v.Root.transform.position = new Vector3(center.x + ox, center.y + _fan.FloorTop + PlaceLift, center.z + oz);
            v.Root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (v.Outline) BuildOutline(v);
            else BindPrefab(v);
            return v;
        }

        void BindPrefab(Vis v)
        {
            // Keeps the first transform found for each name. The search includes the root and
            // inactive children.
            var byName = new Dictionary<string, Transform>();
            foreach (var tr in v.Root.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(tr.name)) byName[tr.name] = tr;
            // Missing names give null, so the ?. chains leave fields null. Apply and the checks in
            // Drive skip null parts.
            Transform N(string n) => byName.TryGetValue(n, out var tr) ? tr : null;

            v.Warn = N("Warn")?.GetComponent<Renderer>();
            v.WarnFill = N("WarnFill")?.GetComponent<Renderer>();
            foreach (var kv in byName)
                if (kv.Key.StartsWith("Swirl"))
                {
                    var r = kv.Value.GetComponent<Renderer>();
                    if (r != null) v.Swirls.Add(r);
                }

            // Parts are picked by kind. 'D' and 'P' glow through the Rotor renderer, 'F' through
            // Mount and 'L' through Base.
            if (v.T.Kind == 'D') v.Glow = N("Glow")?.GetComponent<Renderer>();
            if (v.T.Kind == 'D' || v.T.Kind == 'P')
            {
                v.Rotor = N("Rotor");
                v.GlowSolid = v.Rotor != null ? v.Rotor.GetComponent<Renderer>() : null;
            }
            if (v.T.Kind == 'F') v.GlowSolid = N("Mount")?.GetComponent<Renderer>();
            if (v.T.Kind == 'S') v.Spikes = N("Spikes");
            if (v.T.Kind == 'L')
            {
                v.GlowSolid = N("Base")?.GetComponent<Renderer>();
                var em = N("Emitter");
                if (em != null) em.gameObject.SetActive(false); // 발광구는 있어도 쓰지 않는다
                for (int i = 0; i < 3; i++)
                {
                    var r = N("Bolt" + i)?.GetComponent<Renderer>();
                    if (r != null) v.Bolts.Add(r);
                }
            }

            // These are looping effects by child name. The shots list below holds effects played
            // once per firing edge. Kinds not listed get none.
            string[] fx;
            switch (v.T.Kind)
            {
                case 'F': fx = new[] { "Flame", "Core", "Embers", "Smoke" }; break;
                case 'D': fx = new[] { "Sparks" }; break;
                case 'L': fx = new[] { "Arcs", "Glow" }; break;
                case 'P': fx = new[] { "Sparks", "Dust" }; break;
                default: fx = new string[0]; break;
            }
            string[] shots;
            switch (v.T.Kind)
            {
                case 'S': shots = new[] { "Dust", "Chips", "Glint" }; break;
                case 'F': shots = new[] { "Ignite" }; break;
                case 'L': shots = new[] { "Sparks", "Flash" }; break;
                default: shots = new string[0]; break;
            }
            // AddPs skips names that are absent or have no ParticleSystem, so prefabs may omit any
            // of these.
            foreach (var name in fx) AddPs(N(name), v.Loops);
            foreach (var name in shots) AddPs(N(name), v.Shots);
            // 시작은 전부 막음 — Drive가 상태를 본 다음에만 루프/일회분이 돈다.
            foreach (var ps in v.Root.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        static void AddPs(Transform tr, List<ParticleSystem> into)
        {
            var ps = tr != null ? tr.GetComponent<ParticleSystem>() : null;
            if (ps != null) into.Add(ps);
        }

        /// <summary>
        /// 번들이 없을 때만 쓰는 임시 표시 — 모양을 다각형 윤곽으로 보여준다.
        /// </summary>
        static void BuildOutline(Vis v)
        {
            var lx = new List<float>(); var lz = new List<float>();
            AshMazeTrapViewMath.Outline(v.T.Kind, lx, lz);
            // 예고 채움판이 자라는 원점은 윤곽의 무게중심이다.
            float cx = 0f, cz = 0f;
            // The centroid is the mean of the vertices. For the flame rectangle, z 0.30 and 6.30
            // twice each gives cz 3.3 and cx 0. Outline always returns 28 or 4 points, so the
            // count is never zero.
            for (int i = 0; i < lx.Count; i++) { cx += lx[i]; cz += lz[i]; }
            cx /= lx.Count; cz /= lz.Count;
            v.Line = NewLoop(v.Root.transform, "Outline", lx, lz, 0f, 0f, OutlineY);
            // The fill loop's points are shifted by minus the centroid, so DriveOutline's scaling
            // grows them around the centroid. The next line moves the loop back to the centroid,
            // overriding NewLoop's default position.
            v.FillLine = NewLoop(v.Root.transform, "OutlineFill", lx, lz, cx, cz, 0.10f);
            v.FillLine.transform.localPosition = new Vector3(cx, 0.15f, cz);
        }

        /// <summary>
        /// Builds a closed line in local space with shadows off, sharing the common line material.
        /// Points are offset by (cx, cz).
        /// </summary>
        static LineRenderer NewLoop(Transform parent, string name, List<float> lx, List<float> lz, float cx, float cz, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, OutlineY, 0f);
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.useWorldSpace = false;
            lr.positionCount = lx.Count;
            lr.startWidth = lr.endWidth = width;
            lr.sharedMaterial = PlainsVFX.LineMat();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            for (int i = 0; i < lx.Count; i++) lr.SetPosition(i, new Vector3(lx[i] - cx, 0f, lz[i] - cz));
            return lr;
        }

        void Update()
        {
            // 파괴된 객체 참조는 == null이 true다 — Init 전(_state 아직 null)과 보스가 사라진 뒤를 한 번에 걷어낸다.
            if (_owner == null || _state == null || _state.Set != _set) { Destroy(gameObject); return; }
            // Fade scales every alpha. Without an immediate stop, StopFade is 1 minus the time
            // since the stop over 1 second, so 0.25 s gives 0.75. An immediate stop gives 0, and
            // the view is destroyed that same frame.
            float fade = 1f;
            if (_state.Stopped)
            {
                if (_stopAt < 0f) _stopAt = Time.time;
                fade = AshMazeTrapViewMath.StopFade(_state.StopImmediate, Time.time - _stopAt);
                if (fade <= 0f) { Destroy(gameObject); return; }
            }
            if (Time.time >= _nextBudget) RefreshBudget();
            // Trap timing uses this millisecond clock, passed to StateOf. Fades, rotors and budget
            // timing use Unity's Time.
            long now = Rift.Boss.Skills.PlainsSkillCommon.NowMs();
            // Hidden roots are not driven, so their Stage keeps its last value until they are
            // shown again.
            for (int i = 0; i < _vis.Count; i++) if (_vis[i].Root.activeSelf) Drive(_vis[i], i, now, fade);
        }

        /// <summary>표시 여부·거리·FX 사용권을 주기적으로 다시 정한다.</summary>
        void RefreshBudget()
        {
            _nextBudget = Time.time + BudgetRefresh;
            var p = Player.m_localPlayer;
            // The camera is the anchor only when there is no local player. With neither, every
            // trap is shown and every distance is 0, which passes any non-negative radius.
            var cam = p == null ? Camera.main : null;
            bool hasAnchor = p != null || cam != null;
            var anchor = p != null ? p.transform.position
                       : cam != null ? cam.transform.position
                       : Vector3.zero;
            _dist.Clear(); _loop.Clear();
            foreach (var v in _vis)
            {
                // ShouldRender gets the anchor as an offset from the room centre, the same frame
                // the pose offsets use.
                v.Root.SetActive(!hasAnchor || AshFanTraps.ShouldRender(_fan, _fanCfg, v.T, anchor.x - _center.x, anchor.z - _center.z));
                _dist.Add(hasAnchor ? Vector3.Distance(anchor, v.Root.transform.position) : 0f);
                // Outline fallbacks have no particles, so they cost nothing from the loop budget.
                _loop.Add(v.Outline ? 0 : AshMazeTrapViewMath.LoopParticles(v.T.Kind));
            }
            // SelectFx goes through traps by distance. Within FxRadius, zero-cost traps always
            // pass, but the first loop that overflows the budget denies every farther loop. With
            // budget 62 and traps F(40), D(24), L(21): F uses 40, D would reach 64, so D and L are
            // denied even though 40 + 21 fits.
            AshMazeTrapViewMath.SelectFx(_dist, _loop, _cfg.FxRadius, _cfg.FxLoopBudget, _loopOk, _shotOk);
            for (int i = 0; i < _vis.Count; i++)
            {   // 윤곽 폴백은 상태(예고/발화)를 선 색으로 그린다 — 번들 FX가 없어도 조용하지 않다
                _vis[i].LoopOk = _loopOk[i] && !_vis[i].Outline;
                _vis[i].ShotOk = _shotOk[i] && !_vis[i].Outline;
            }
        }

        void Drive(Vis v, int index, long now, float fade)
        {
            var s = _state.StateOf(v.T, now, out float progress);
            int stage = s == OpState.Warn ? 1 : s == OpState.On ? 2 : 0;
            // Shots fire only on a change into stage 2 from a stage already driven. Stage starts
            // at -1, so a trap already firing when the view appears does not burst.
            bool shoot = v.Stage >= 0 && v.Stage != 2 && stage == 2; // 발화 일회분의 에지

            float fill = AshMazeTrapViewMath.WarnFill(s, progress);
            char kind = v.T.Kind;

            if (v.Outline)
            {
                DriveOutline(v, stage, fill, fade);
                v.Stage = stage;
                return;
            }

            // ---- 예고 채움판('_Fill' 0..1)
            if (stage != v.Stage || Mathf.Abs(fill - v.LastFill) > 0.004f || fade < 1f)
            {
                Color col = stage == 2 ? OnTint : stage == 1 ? WarnTint : CoolTint;
                col.a *= fade;
                // Warn is always fully filled, and WarnFill shows the progress. A glow of -1 tells
                // Apply to leave the glow unchanged.
                Apply(v.Warn, 1f, col, -1f);
                Apply(v.WarnFill, fill, col, -1f);
                if (v.Glow != null) Apply(v.Glow, -1f, new Color(1f, 1f, 1f, (stage == 2 ? 1f : 0.3f) * fade), -1f);
                v.LastFill = fill;
            }

            // ---- 몸체 단계 전환 — 전환 때 한 번
            if (stage != v.Stage)
            {
                // Body glow is 1 while firing, 0.55 while warning and 0.2 while cooling. Spinning
                // pillars are always at 1.
                float partial = stage == 2 ? 1f : stage == 1 ? 0.55f : 0.2f;
                if (kind == 'P') partial = 1f;
                if (v.GlowSolid != null) Apply(v.GlowSolid, -1f, Color.clear, partial);
                var sw = stage == 2 || kind == 'P';
                foreach (var r in v.Swirls) Apply(r, sw ? 1f : 0f, Color.clear, -1f);
                if (kind == 'L')
                {
                    // 아크 모양은 시간이 아니라 사이클 번호에 고정한다
                    foreach (var b in v.Bolts)
                    {
                        // The seed is (cycle × 7.31) mod 97, so cycle 3 gives 21.93. Within one
                        // cycle the arc shape stays the same, and it is set only when the stage
                        // changes.
                        SetSeed(b, (float)(((double)AshMazeTraps.CycleOf(_set, v.T, now) * 7.31) % 97.0));
                        Apply(b, stage == 2 ? 1f : 0f, Color.clear, -1f);
                    }
                }
            }
            // ---- 가시 높이
            if (kind == 'S' && v.Spikes != null)
            {
                // OnCs[0] divided by 100 is passed as the firing duration in seconds. Spikes rise
                // from -0.95 over 0.08 s and drop back over the last 0.2 s.
                float y = AshMazeTrapViewMath.SpikeY(s, progress, _set.OnCs[0] / 100f);
                var lp = v.Spikes.localPosition;
                // The transform is written only when the height moves more than 0.001.
                if (Mathf.Abs(lp.y - y) > 0.001f) { lp.y = y; v.Spikes.localPosition = lp; }
            }
            // ---- 회전 장식
            if (v.Rotor != null && (kind == 'P' || stage == 2) && fade > 0f)
            {
                // The angle builds up from deltaTime. Pillars spin about up at all times, and
                // doors spin about forward only while firing.
                v.RotorAngle += (kind == 'P' ? AshMazeTrapViewMath.PillarRotorDegPerSec : AshMazeTrapViewMath.DoorRotorDegPerSec) * Time.deltaTime;
                v.Rotor.localRotation = Quaternion.AngleAxis(v.RotorAngle, kind == 'P' ? Vector3.up : Vector3.forward);
            }
            // ---- FX — 상시 루프는 예산이 허락할 때만, 단발은 발화 에지에서 한 번
            bool loopsWanted = v.LoopOk && fade >= 1f && (kind == 'P' || (kind == 'L' ? stage >= 1 : stage == 2));
            foreach (var ps in v.Loops)
            {
                if (loopsWanted) { if (!ps.isPlaying) ps.Play(true); }
                else if (ps.isPlaying) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (shoot && v.ShotOk && fade >= 1f)
                foreach (var ps in v.Shots) ps.Play(true);
            v.Stage = stage;
        }

        /// <summary>윤곽 폴백: 선 색으로 단계를, 채움 루프의 크기로 예고 진행을 보여준다.</summary>
        void DriveOutline(Vis v, int stage, float fill, float fade)
        {
            var lineCol = stage == 2 ? OnLine : stage == 1 ? WarnLine : CoolLine;
            lineCol.a *= fade;
            v.Line.startColor = v.Line.endColor = lineCol;
            // Scale is kept at least 0.001 so it never reaches zero. The loop is hidden below fill
            // 0.01 and at zero fade.
            float f = Mathf.Max(0.001f, fill);
            v.FillLine.enabled = fill > 0.01f && fade > 0f;
            v.FillLine.transform.localScale = new Vector3(f, 1f, f);
            // The fill loop uses the warning colour unless the trap is firing.
            Color c = stage == 2 ? OnLine : WarnLine;
            c.a *= fade;
            v.FillLine.startColor = v.FillLine.endColor = c;
        }

        void OnDestroy() { if (_current == this) _current = null; }

        // ------------------------ 보조

        static void Apply(Renderer r, float fill, Color color, float glow)
        {
            // Negative fill or glow and Color.clear mean leave that property unchanged. Callers
            // use this to update one property without resetting the others.
            if (r == null) return;
            r.GetPropertyBlock(Block);
            if (fill >= 0f) Block.SetFloat(FillId, fill);
            if (color != Color.clear) Block.SetColor(ColorId, color);
            if (glow >= 0f) Block.SetFloat(GlowId, glow);
            r.SetPropertyBlock(Block);
        }

        static void SetSeed(Renderer r, float seed)
        {
            if (r == null) return;
            r.GetPropertyBlock(Block);
            Block.SetFloat(SeedId, seed);
            r.SetPropertyBlock(Block);
        }


        // ------------------------ 내부 타입

        sealed class Vis
        {
            internal Trap T;
            internal GameObject Root;
            internal bool Outline;
            internal Renderer Warn, WarnFill, Glow, GlowSolid;
            internal Transform Rotor, Spikes;
            internal readonly List<Renderer> Swirls = new List<Renderer>();
            internal readonly List<Renderer> Bolts = new List<Renderer>();
            internal readonly List<ParticleSystem> Loops = new List<ParticleSystem>();
            internal readonly List<ParticleSystem> Shots = new List<ParticleSystem>();
            internal LineRenderer Line, FillLine;
            /// <summary>
            /// -1 means not yet driven. The first Drive then counts as a stage change.
            /// </summary>
            internal int Stage = -1;
            /// <summary>
            /// -1 ensures the first Drive writes the fill, since no real fill equals it.
            /// </summary>
            internal float LastFill = -1f;
            internal bool LoopOk, ShotOk;
            internal float Fade = 1f, RotorAngle;
        }
    }
}
