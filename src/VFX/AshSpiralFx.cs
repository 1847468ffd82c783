/*
 * Builds and animates a spiral flame effect around a center point. A red ground ring pulses during
 * the warning period, then flame walls spread outward along several evenly spaced spiral arms that
 * turn together. Each arm has a gap (the hole), and may also have a near-view corridor. The
 * constructor first tries the prefab path, which uses one prefab instance per arm driven through a
 * shared MaterialPropertyBlock and per-segment particle systems. If that path is unavailable, it
 * builds procedural meshes cut into 3–8 radial bands. Both paths register an age-based callback
 * with AshView, and Stop makes that callback fade everything over 0.5 s.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>단계 3 나선 화염 기둥 이펙트.
    /// 프리팹(Rift_FxInfernoWall)이 있고 파라미터가 맞으면 암마다 그 인스턴스를 회전시키며 쓰고,
    /// 아니면 절차 메시(화염 벽 + 지면 띠 + 구멍 가리개 + 구멍 가장자리 불기둥)로 대체한다.</summary>
    internal sealed class AshSpiralFx
    {
        /// <summary>
        /// Parent of every object the effect creates. AshView callbacks are attached to it, and
        /// Stop destroys it.
        /// </summary>
        internal readonly GameObject Root;
        /// <summary>
        /// Rotated each frame by the callbacks. The arm instances and fallback meshes are its
        /// children, so the whole spiral turns as one.
        /// </summary>
        private readonly Transform _spin;
        /// <summary>
        /// _reachR is the larger of maxR and reachR, so walls can extend past maxR. Past maxR the
        /// fallback path draws no floor and sinks the wall bottoms.
        /// </summary>
        private readonly float _warn, _seconds, _grow, _maxR, _reachR, _width, _twist, _a0;
        private readonly int _arms;
        // 니어뷰 안전 복도: 암 i마다 반지름 _near[i] 주변 _nearW 폭은 벽을 비우고 가리개를 깐다
        private readonly float[] _near;
        private readonly float _nearW;
        // ── 기존 건축 경로(폴백) ──
        private readonly float[] _segStart;
        private readonly MeshRenderer[] _wall, _floor;
        private readonly float _half;
        /// <summary>
        /// The spiral starts 1.5 units from the center. Step is the longest sub-piece a band is
        /// split into, so walls follow the curve.
        /// </summary>
        private const float RMin = 1.5f;
        private const float Step = 0.5f;
        private const float PillarRadius = 0.3f;
        private const float SafeWidth = 3.5f; // 구멍 가리개의 폭(경로에 수직 방향)
        private const float Drop = 10f;   // 최대 반지름 밖 조각이 지면 아래로 잠기는 깊이
        // ── 기둥 조립체 경로(Rift_FxInfernoWall) — 반지름 50m, 반폭 0.8, 높이 9m ──
        private const float BundleR = 50f;
        private const float BundleHalf = 0.8f;
        private const float BundleHeight = 9f;
        /// <summary>
        /// Twist in radians that the prefab's spiral makes over BundleR. BundleArmsOk accepts a
        /// twist only within 0.01 of it.
        /// </summary>
        private const float BundleTwist = 2.2222223f;
        private const string BundlePrefab = "Rift_FxInfernoWall";
        // 기둥 경로 상태 — 암별 인스턴스
        private Transform[] _armT;
        private Renderer[][] _armR; // Ground·Core·Walls 렌더러
        // 암별 조각(Seg00~Seg15)·구멍 테두리(HoleRimA/B)·끝 불똥(Embers) 파티클
        private ParticleSystem[][] _armSeg, _armRim;
        private ParticleSystem[] _armEmbers;
        private float[] _armHole; // 암별 구멍 반지름
        /// <summary>
        /// -1 means not stopped. Stop sets it once.
        /// </summary>
        private float _stopAge = -1f; // Stop 호출 시각(생성 후 경과 시간)
        /// <summary>
        /// Captured when the field initializers run at construction; Stop measures elapsed time
        /// from it.
        /// </summary>
        private readonly float _born = Time.time;
        /// <summary>
        /// One block reused for every renderer. SetArm reads each renderer's block into it before
        /// overwriting values.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        internal AshSpiralFx(Vector3 center, float maxR, int arms, float twist, float a0,
                             float turn, float grow, float warn, float seconds,
                             int angleCode, float wallHalf, float holeW, float minHoleR,
                             float maxHoleR, float maxStep, float wallHeight, float reachR,
                             float[] near, float nearW)
        {
            _near = near; _nearW = nearW;
            // Example: maxR 40 and reachR 50 give _reachR 50; bands beyond radius 40 get walls but
            // no floor.
            _maxR = maxR; _reachR = Mathf.Max(maxR, reachR);
            _arms = arms; _twist = twist; _a0 = a0; _grow = grow;
            // _height is declared further down. Only TopHeight and Pillar on the fallback path use
            // it.
            _warn = warn; _seconds = seconds; _half = wallHalf; _height = wallHeight;
            Root = new GameObject("Rift_AshSpiral");
            Root.transform.position = center;
            // 바닥 테두리(전조 동안 서서히 붉어진다)
            var ring = AshFx.Ring(Root.transform, "ring", maxR, 0.3f,
                AshFx.WithAlpha(AshFx.Red, 0.6f), 0.02f);
            _spin = new GameObject("spin").transform;
            _spin.SetParent(Root.transform, false);

            // ── 기둥 경로 우선, 쓸 수 없으면 아래 폴백 ──
            if (BundleArmsOk(_reachR, twist, wallHalf, wallHeight)
                && BuildBundleArms(ring, angleCode, turn, holeW, minHoleR, maxHoleR, maxStep)) return;

            // Example: _reachR 50 gives (50 - 1.5) / 8 ≈ 6.06, ceiled to 7 bands with step ≈ 6.93.
            int count = Mathf.Clamp(Mathf.CeilToInt((_reachR - RMin) / 8f), 3, 8);
            float step = (_reachR - RMin) / count;
            _segStart = new float[count]; _wall = new MeshRenderer[count]; _floor = new MeshRenderer[count];
            var w = new List<Vertex>[count]; var f = new List<Vertex>[count];
            // w and f gather quads per band. Each band becomes exactly one wall mesh and one floor
            // mesh.
            for (int i = 0; i < count; i++) { _segStart[i] = RMin + step * i; w[i] = new List<Vertex>(); f[i] = new List<Vertex>(); }

            for (int i = 0; i < arms; i++)
            {
                // 이 암의 구멍(중심 반지름 ± holeW/2)
                float hCenter = Rift.Boss.Skills.AshP3Math.SpiralHoleRadius(angleCode, i, minHoleR, maxHoleR, holeW, maxStep);
                float hIn = hCenter - holeW * 0.5f, hOut = hCenter + holeW * 0.5f;
                // 이 암의 니어뷰 복도 구간(절반 길이 _nearW/2)
                float nIn = _near != null ? _near[i] - _nearW * 0.5f : -1f, nOut = _near != null ? _near[i] + _nearW * 0.5f : -1f;
                for (int s = 0; s < count; s++)
                {
                    float u = _segStart[s], t = u + step;
                    var bnd = new List<float> { u, t };
                    // Adds interior boundaries every 0.5 and stops 0.01 short of t, so no sliver
                    // piece appears at the band end.
                    for (float g = u + Step; g < t - 0.01f; g += Step) bnd.Add(g);
                    // 구멍 가장자리와 니어뷰 복도 가장자리를 메시 조각 경계에 정확히 넣는다
                    if (hIn > u && hIn < t) bnd.Add(hIn); if (hOut > u && hOut < t) bnd.Add(hOut);
                    if (nIn > u && nIn < t) bnd.Add(nIn); if (nOut > u && nOut < t) bnd.Add(nOut);
                    bnd.Sort();
                    for (int b = 0; b + 1 < bnd.Count; b++)
                    {
                        float u0 = bnd[b], u1 = bnd[b + 1];
                        // Drops near-zero pieces created by boundaries that almost coincide.
                        if (u1 - u0 < 0.01f) continue;
                        float mid = (u0 + u1) * 0.5f;
                        // Because the edges are boundaries, testing the midpoint is enough.
                        // Example: hole center 20 and holeW 4 give 18–22, so the piece 18–18.5
                        // (mid 18.25) is skipped.
                        if ((mid > hIn && mid < hOut) || (mid > nIn && mid < nOut)) continue;
                        Wall(w[s], i, u0, u1);
                        // The floor strip is 0.4 wider per side than the wall and is drawn only
                        // within maxR.
                        if (u1 <= _maxR) Floor(f[s], i, u0, u1, _half + 0.4f, new Color(1f, 0.35f, 0.05f, 0.7f), 0.04f);
                    }
                }
                // 구멍 가리개 + 구멍 양 가장자리 불기둥
                float padOf(float h) => (h - RMin) / step;
                int hi = Mathf.Clamp((int)padOf(hCenter), 0, count - 1);
                // Pads and pillars go into the band holding their radius, so they appear when that
                // band is revealed.
                SafePad(f[hi], i, hCenter, holeW);
                Pillar(w[Mathf.Clamp((int)padOf(hIn), 0, count - 1)], i, hIn);
                Pillar(w[Mathf.Clamp((int)padOf(hOut), 0, count - 1)], i, hOut);
                // 니어뷰 복도도 동일 — 가리개 + 양 가장자리 불기둥
                if (_near != null)
                {
                    int ni = Mathf.Clamp((int)padOf(_near[i]), 0, count - 1);
                    SafePad(f[ni], i, _near[i], _nearW);
                    // Both corridor pillars go into the band of the corridor center, not into
                    // their own bands.
                    Pillar(w[ni], i, nIn); Pillar(w[ni], i, nOut);
                }
            }

            // Wall and floor meshes are interleaved per band, and this array is also handed to
            // AshView.Attach.
            var walls = new Mesh[count * 2];
            for (int s = 0; s < count; s++)
            {
                walls[s * 2]     = ToMesh("Rift_AshSpiralWall", w[s]);
                walls[s * 2 + 1] = ToMesh("Rift_AshSpiralFloor", f[s]);
                _wall[s]  = AshFx.Shape(_spin, "wall" + s, walls[s * 2], Vector3.zero, Vector3.one);
                _floor[s] = AshFx.Shape(_spin, "floor" + s, walls[s * 2 + 1], Vector3.zero, Vector3.one);
                // All bands start hidden; the callback enables them as the reach grows.
                _wall[s].enabled = _floor[s].enabled = false;
            }

            // 도달 반지름을 넘은 조각부터 차례로 나타나고, 끝(또는 Stop) 뒤 0.5초 동안 페이드한다
            AshView.Attach(Root, warn + seconds + 0.8f, (age, _) =>
            {
                // Fade stays 1 until frozenAt, then falls linearly to 0 over 0.5 s. Example: warn
                // 1, seconds 4, no Stop gives frozenAt 5, so fade is 0.5 at age 5.25. The reach
                // keeps growing during the fade.
                float frozenAt = _stopAge >= 0f ? Mathf.Min(_stopAge, warn + _seconds) : warn + _seconds, fade = Mathf.Clamp01(1f - (age - frozenAt) / 0.5f);
                if (age < warn) // 전조: 테두리가 맥동하며 붉어진다
                {
                    // Ring alpha swings between 0.15 and 0.75, scaled by the fade.
                    ring.endColor = ring.startColor = AshFx.WithAlpha(AshFx.Red, (0.45f + 0.3f * Mathf.Sin(age * 6f)) * fade);
                }
                else
                {
                    float tt = age - warn, r = Rift.Boss.Skills.AshP3Math.Reach(tt, _grow, _reachR);
                    // turn is in radians per second and is negated like the arm angles, then
                    // converted to degrees.
                    var turnq = Quaternion.Euler(0f, -turn * tt * Mathf.Rad2Deg, 0f);
                    _spin.localRotation = turnq;
                    // Oscillates between 0.8 and 1.0 with a 0.15 s period and affects only the
                    // walls.
                    float flick = 0.9f + 0.1f * Mathf.Sin(tt * Mathf.PI * 2f / 0.15f); // 화염층 펄스
                    for (int s = 0; s < _segStart.Length; s++)
                    {
                        // A band shows once the reach passes its start. Alpha then ramps over the
                        // next 2 units, so r = start + 1 gives alpha 0.5.
                        bool show = r >= _segStart[s];
                        _wall[s].enabled = _floor[s].enabled = show;
                        if (!show) continue;
                        float a = Mathf.Clamp01((r - _segStart[s]) / 2f) * fade;
                        AshFx.Tint(_wall[s], new Color(1f, 1f, 1f, a * flick));
                        AshFx.Tint(_floor[s], new Color(1f, 1f, 1f, a));
                    }
                    ring.endColor = ring.startColor = AshFx.WithAlpha(AshFx.Red, 0.35f * fade);
                }
            }, walls);
        }

        // ═════════════ 기둥 경로(Rift_FxInfernoWall) ═════════════

        // 기둥 조립체 경로는 파라미터가 이 에셋이 만들어진 값과 같고 프리팹이 있을 때만 쓴다
        private bool BundleArmsOk(float reachR, float twist, float wallHalf, float wallHeight)
            => Mathf.Abs(reachR - BundleR) <= 0.25f && Mathf.Abs(twist - BundleTwist) <= 0.01f
                && Mathf.Abs(wallHalf - BundleHalf) <= 0.02f && Mathf.Abs(wallHeight - BundleHeight) <= 0.5f
                && AshBundle.Get(BundlePrefab) != null;

        // 암 로컬 좌표에서 반지름 r의 나선 위 점
        private static Vector3 BundleCenter(float r) { float a = BundleTwist * r / BundleR; return new Vector3(r * Mathf.Cos(a), 0f, r * Mathf.Sin(a)); }

        private bool BuildBundleArms(LineRenderer ring, int angleCode, float turn, float holeW,
                                     float minHoleR, float maxHoleR, float maxStep)
        {
            int n = _arms;
            _armT = new Transform[n]; _armR = new Renderer[n][]; _armSeg = new ParticleSystem[n][];
            _armRim = new ParticleSystem[n][]; _armEmbers = new ParticleSystem[n];
            _armHole = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Spawn may return null. The earlier instances are then destroyed and false sends
                // the constructor to the fallback.
                var inst = AshBundle.Spawn(BundlePrefab, Vector3.one);
                if (inst == null) { for (int k = 0; k < i; k++) Object.Destroy(_armT[k].gameObject); return false; }
                var t = inst.transform;
                t.SetParent(_spin, false);
                t.localPosition = Vector3.zero;
                // Arms are spaced 2π/n apart from _a0. Negating the Y rotation points the local x
                // axis at that angle in the (cos, sin) x–z convention BundleCenter uses.
                t.localRotation = Quaternion.Euler(0f, -(_a0 + Mathf.PI * 2f * i / n) * Mathf.Rad2Deg, 0f);
                _armT[i] = t;
                // Ground·Core·Walls 렌더러
                _armR[i] = new[] { t.Find("Ground"), t.Find("Core"), t.Find("Walls") }
                    .Select(x => x != null ? x.GetComponent<Renderer>() : null).Where(r => r != null).ToArray();
                _armSeg[i] = new ParticleSystem[16];
                // Missing Seg children leave null slots, which the callback skips.
                for (int j = 0; j < 16; j++) _armSeg[i][j] = t.Find("Seg" + j.ToString("00"))?.GetComponent<ParticleSystem>();
                _armRim[i] = new[] { t.Find("HoleRimA"), t.Find("HoleRimB") }.Select(x => x?.GetComponent<ParticleSystem>()).ToArray();
                _armEmbers[i] = t.Find("Embers")?.GetComponent<ParticleSystem>();
                float hCenter = Rift.Boss.Skills.AshP3Math.SpiralHoleRadius(angleCode, i, minHoleR, maxHoleR, holeW, maxStep);
                _armHole[i] = hCenter;
                float hIn = hCenter - holeW * 0.5f, hOut = hCenter + holeW * 0.5f; // 구멍 안쪽/바깥 경계
                // 50 / 16 = 3.125, so segment j covers 3.125·j to 3.125·(j+1).
                float spanF = BundleR / 16f; // 조각 하나의 길이
                if (_armRim[i][0] != null) _armRim[i][0].transform.localPosition = BundleCenter(hIn);
                if (_armRim[i][1] != null) _armRim[i][1].transform.localPosition = BundleCenter(hOut);
                // 구멍이나 니어뷰 복도와 겹치는 조각은 끈다
                for (int j = 0; j < 16; j++)
                    if (_armSeg[i][j] != null && (spanF * (j + 1) > hIn && spanF * j < hOut
                        || (_near != null && spanF * (j + 1) > _near[i] - _nearW * 0.5f && spanF * j < _near[i] + _nearW * 0.5f)))
                        _armSeg[i][j].gameObject.SetActive(false);
                // Starts with fill 0, so nothing is drawn before the reach grows.
                SetArm(i, 0f, hCenter, 1f, 1f, holeW); // 불 상태로 시작
            }

            AshView.Attach(Root, _warn + _seconds + 0.8f, (age, _) =>
            {
                float frozenAt = _stopAge >= 0f ? Mathf.Min(_stopAge, _warn + _seconds) : _warn + _seconds;
                // k serves as both heat and alpha, so the flames cool and vanish together.
                float k = Mathf.Clamp01(1f - (age - frozenAt) / 0.5f); // 기둥 경로 전체 공용 페이드
                if (age < _warn) // 전조: 테두리가 맥동하며 붉어진다
                {
                    ring.endColor = ring.startColor = AshFx.WithAlpha(AshFx.Red, (0.45f + 0.3f * Mathf.Sin(age * 6f)) * k);
                }
                else
                {
                    float tt = age - _warn, r = Rift.Boss.Skills.AshP3Math.Reach(tt, _grow, _reachR);
                    _spin.localRotation = Quaternion.Euler(0f, -turn * tt * Mathf.Rad2Deg, 0f);
                    for (int i = 0; i < n; i++)
                    {
                        // Fill is the reach as a fraction of BundleR. The hole radius is passed in
                        // world units and normalized in SetArm.
                        SetArm(i, Mathf.Clamp01(r / BundleR), _armHole[i], k, k, holeW);
                        float hIn = _armHole[i] - holeW * 0.5f, spanF = BundleR / 16f; // 조각 길이
                        for (int j = 0; j < 16; j++)
                        {
                            var seg = _armSeg[i][j];
                            if (seg == null || !seg.gameObject.activeSelf) continue; // 꺼 둔 조각
                            // A segment ignites once the reach passes its inner edge. Disabled
                            // segments are filtered out just above.
                            PlayPs(seg, r >= spanF * j, k); // 도달한 조각부터 차례로 발화, 끝은 페이드
                        }
                        // Both rims light together when the reach passes the inner hole edge.
                        PlayPs(_armRim[i][0], r >= hIn, k); // 구멍 테두리 두 겹도 도달하면 발화
                        PlayPs(_armRim[i][1], r >= hIn, k);
                        PlayPs(_armEmbers[i], true, k);     // 끝 불똥 — 계속 발화(페이드만)
                    }
                    ring.endColor = ring.startColor = AshFx.WithAlpha(AshFx.Red, 0.35f * k);
                }
            });
            return true;
        }

        // 재생/정지(재개 없음 — 페이드가 시작되면 방출을 멈춘다)
        private static void PlayPs(ParticleSystem ps, bool on, float fade)
        {
            if (ps == null) return;
            // Once fade drops below 1, emission stops and the Play branch is never reached again,
            // so a stopped system does not restart.
            if (fade < 1f) { if (ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            else if (on && !ps.isPlaying) ps.Play();
        }

        // 암 재질 상태(프로퍼티블록 — Fill=진행도, HoleR/HoleW=구멍 반지름/폭, Heat=불 세기,
        // Color.a=알파). Hole2는 니어뷰 복도(없으면 0)
        private void SetArm(int i, float fill, float holeR, float heat, float alpha, float holeW)
        {
            // Each renderer's block is read first, so properties not set here are kept.
            foreach (var r in _armR[i])
            {
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat("_Fill", fill);
                // Values are normalized by BundleR; a hole radius of 20 becomes 0.4.
                _mpb.SetFloat("_HoleR", holeR / BundleR);
                _mpb.SetFloat("_HoleW", holeW / BundleR);
                // Zeros when there is no corridor.
                _mpb.SetFloat("_Hole2R", _near != null ? _near[i] / BundleR : 0f);
                _mpb.SetFloat("_Hole2W", _near != null ? _nearW / BundleR : 0f);
                _mpb.SetFloat("_Heat", heat);
                _mpb.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>진행을 멈추고 페이드를 시작한다(AshView의 frozenAt 기준). 0.55초 뒤 루트를 파괴한다.</summary>
        internal void Stop()
        {
            // Repeat calls are ignored, so the fade start time is never moved.
            if (Root == null || _stopAge >= 0f) return;
            _stopAge = Time.time - _born;
            // 0.55 s leaves the 0.5 s fade time to finish before destruction.
            Object.Destroy(Root, 0.55f);
        }

        // ── 폴백(절차 메시) 경로 ──
        private struct Vertex { internal Vector3 P; internal Color C; }
        /// <summary>
        /// Gradient from a bright base through orange to a dark top with zero alpha.
        /// </summary>
        private static readonly Color Base = new Color(1f, 0.85f, 0.5f, 0.9f),
            Mid = new Color(1f, 0.45f, 0.1f, 0.55f),
            Top = new Color(0.55f, 0.08f, 0.04f, 0f);
        private readonly float _height;

        /// <summary>
        /// Each four consecutive vertices form one quad, split into triangles (q, q+1, q+2) and (q,
        /// q+2, q+3). Band and Flat always add vertices in fours.
        /// </summary>
        private static Mesh ToMesh(string name, List<Vertex> v)
        {
            var verts = new Vector3[v.Count]; var cols = new Color[v.Count];
            for (int i = 0; i < v.Count; i++) { verts[i] = v[i].P; cols[i] = v[i].C; }
            var tris = new int[v.Count / 4 * 6];
            for (int q = 0, t = 0; q < v.Count; q += 4)
            { tris[t++] = q; tris[t++] = q + 1; tris[t++] = q + 2; tris[t++] = q; tris[t++] = q + 2; tris[t++] = q + 3; }
            var m = new Mesh { name = name, vertices = verts, colors = cols, triangles = tris };
            m.RecalculateBounds(); return m;
        }

        // 나선 위 점 — 위치·normal(경로에 수직)·tangent(+r 증가 방향)
        private void Frame(int i, float r, out Vector3 p, out Vector3 normal, out Vector3 tangent)
        {
            // The arm's angle at radius r comes from AshP3Math.
            float a = Rift.Boss.Skills.AshP3Math.SpiralWallAngle(_a0, i, _arms, 0f, _twist, 0f, r, _reachR);
            // The tangent is the derivative of (r cos a, r sin a), taking this constant rate as
            // da/dr.
            float aStep = _twist / _reachR; // dθ/dr
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            p = new Vector3(r * c, 0f, r * s);
            tangent = new Vector3(c - r * s * aStep, 0f, s + r * c * aStep).normalized;
            // The tangent rotated 90° in the x–z plane.
            normal = new Vector3(-tangent.z, 0f, tangent.x);
        }

        // 불규칙한 벽 높이: 0.5m 격자 해시 기반 결정적 높이(매번 같은 모양)
        private float TopHeight(int i, float r)
        {
            // Hashes the 0.5-unit cell and the arm index. The fractional part in [0, 1) gives a
            // height between 0.78 and 1.0 of _height.
            float n = Mathf.Sin(Mathf.Round(r / 0.5f) * 12.9898f + i * 78.233f) * 43758.547f;
            return _height * (0.78f + 0.22f * (n - Mathf.Floor(n)));
        }

        // 벽(양면 화염벽): 아래 밝게 → 위로 붉게 → 끝에서 투명하게.
        // 최대 반지름 밖 구간은 지면 아래에서 시작한다
        private void Wall(List<Vertex> o, int i, float u, float v)
        {
            Frame(i, u, out var p0, out var n0, out _); Frame(i, v, out var p1, out var n1, out _);
            float h0 = TopHeight(i, u), h1 = TopHeight(i, v);
            // Bottoms sit just above ground inside maxR and start Drop units below ground beyond
            // it.
            float g0 = u > _maxR ? -Drop : 0.05f, g1 = v > _maxR ? -Drop : 0.05f;
            // Builds two parallel sheets, offset by -_half and +_half from the path.
            for (int s = -1; s <= 1; s += 2)
            {
                var a = p0 + n0 * (_half * s); var b = p1 + n1 * (_half * s);
                // The lower band runs to 40% of the height and the upper band from there to the
                // top.
                Band(o, a, b, g0, g1, Base, 0.4f * h0, 0.4f * h1, Mid);
                Band(o, a, b, 0.4f * h0, 0.4f * h1, Mid, h0, h1, Top);
            }
        }

        // 세로 사각 띠 하나(아래 색 → 위 색)
        private static void Band(List<Vertex> o, Vector3 a, Vector3 b,
            float ya0, float yb0, Color c0, float ya1, float yb1, Color c1)
        {
            o.Add(new Vertex { P = new Vector3(a.x, ya0, a.z), C = c0 });
            o.Add(new Vertex { P = new Vector3(b.x, yb0, b.z), C = c0 });
            o.Add(new Vertex { P = new Vector3(b.x, yb1, b.z), C = c1 });
            o.Add(new Vertex { P = new Vector3(a.x, ya1, a.z), C = c1 });
        }

        // 지면 띠(화염 땅)
        private void Floor(List<Vertex> o, int i, float u, float v, float half, Color c, float y)
        {
            Frame(i, u, out var p0, out var n0, out _); Frame(i, v, out var p1, out var n1, out _);
            // Corners are ordered around the piece so the quad splits correctly in ToMesh.
            Flat(o, p0 - n0 * half, p1 - n1 * half, p1 + n1 * half, p0 + n0 * half, c, y);
        }

        private static void Flat(List<Vertex> o, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, float y)
        {
            // Flattens all four corners to height y.
            foreach (var q in new[] { a, b, c, d }) o.Add(new Vertex { P = new Vector3(q.x, y, q.z), C = col });
        }

        // 구멍 가리개 색 — 옅은 청색 반투명
        private static readonly Color Guard = new Color(0.6f, 0.85f, 1f, 0.35f);
        // 구멍(또는 복도) 위에 까는 안전 지면판 — 경로 방향 holeW, 수직 방향 SafeWidth
        private void SafePad(List<Vertex> o, int i, float rh, float holeW)
        {
            Frame(i, rh, out var pp, out var pn, out var pt);
            // The pad spans holeW along the path and SafeWidth across it. At 0.06 it sits above
            // the 0.04 floor strips.
            var along = pt * (holeW * 0.5f); var across = pn * (SafeWidth * 0.5f);
            Flat(o, pp - along - across, pp + along - across, pp + along + across, pp - along + across, Guard, 0.06f);
        }

        // 구멍 가장자리 불기둥 — 4면 사각 기둥
        private void Pillar(List<Vertex> o, int i, float r)
        {
            Frame(i, r, out var p, out _, out _);
            var hot = new Color(1f, 1f, 0.85f, 0.95f);
            var half = new Color(1f, 0.55f, 0.15f, 0.2f);
            for (int k = 0; k < 4; k++)
            {
                // Four faces around the point, with corners at 90° steps on a PillarRadius circle.
                float aa = k * Mathf.PI * 0.5f, bb = aa + Mathf.PI * 0.5f;
                var pa = p + new Vector3(Mathf.Cos(aa), 0f, Mathf.Sin(aa)) * PillarRadius;
                var pb = p + new Vector3(Mathf.Cos(bb), 0f, Mathf.Sin(bb)) * PillarRadius;
                // Pillars use the full _height, not the irregular TopHeight.
                Band(o, pa, pb, 0.05f, 0.05f, hot, _height, _height, half);
            }
        }
    }
}
