/*
 * Turns boss sweep events into visuals and animates a rising or falling poison or lava surface.
 * Event dispatches on the packet type: a start builds a SweepView, stores it in the static Sweeps
 * map under the event id, and later rotate, rise and end events look it up by that id. Events 70
 * to 72 go to the ring visuals. Each SweepView times itself from ClockStart: during the charge it
 * swells an orb, and then it reveals a disc, driven through shader properties on the prefab or by
 * rotating the fallback fan meshes. MistPoisonView is separate: each frame it moves its level
 * toward a target and shows or hides the surface around a threshold.
 */
using System;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    internal static class MistPhase3VFX
    {
        internal const float MaxLife = 60f;
        /// <summary>
        /// Blue tints the safe fan, the rim and every other charge particle system; Poison and
        /// PoisonHaze tint the poison layers and the charge haze.
        /// </summary>
        internal static readonly Color Blue = new Color(0.45f, 0.72f, 1f, 1f);
        internal static readonly Color Poison = new Color(0.78f, 0.28f, 0.72f, 1f);
        internal static readonly Color PoisonHaze = new Color(0.62f, 0.30f, 0.85f, 1f);

        /// <summary>
        /// Live sweep views keyed by event id. Entries are removed on End, but an entry whose
        /// object was destroyed some other way (such as MaxLife) stays until Prune runs at the next
        /// start.
        /// </summary>
        static readonly Dictionary<int, SweepView> Sweeps = new Dictionary<int, SweepView>();
        static Material _orbMat;

        /// <summary>
        /// The meaning of f depends on type: charge seconds for a start, half-turn seconds for
        /// rotate, grow seconds for rise, and for end a value below 0.5 selects the fading exit.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                case MistPacket.MistSweepStart: return BeginSweep(owner, id, pos, f);
                case MistPacket.MistSweepRotate:
                    // Replaces the half-turn duration mid-sweep. Values of 0.1 or less are
                    // ignored, matching the floor in BeginSweep; Angle reads Rotate every frame,
                    // so the disc angle can jump.
                    if (Sweeps.TryGetValue(id, out SweepView r) && r != null && f > 0.1f) r.Rotate = f;
                    return null;
                case MistPacket.MistSweepRise:
                    // The comparison with null uses Unity's overloaded equality, so a view that
                    // has already been destroyed is skipped.
                    if (Sweeps.TryGetValue(id, out SweepView rs) && rs != null)
                    {
                        rs.Rise(f);
                        MistAudio.PlayFogPeak(rs.transform.position);
                        GameCamera.instance?.AddShake(rs.transform.position, 40f, 0.6f);
                    }
                    return null;
                case MistPacket.MistSweepEnd:
                    // The entry is removed first so later events for this id find nothing; e is
                    // null when the view was already destroyed.
                    if (Sweeps.TryGetValue(id, out SweepView e))
                    {
                        Sweeps.Remove(id);
                        // f below 0.5 passes normal = true, which fades the view out; any other f
                        // destroys it at once.
                        if (e != null) e.End(f < 0.5f);
                    }
                    return null;
            }
            // 링 이벤트(70~72)만 기존 야영지 연출로, 그 외는 무시.
            if (type < 70 || type > 72) return null;
            return MistPhase3RingVFX.Event(owner, id, type, pos, f);
        }

        // 보스 사망·재시작으로 씬을 떠난 뷰는 정리.
        static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws. The list is allocated only when a dead entry exists.
            foreach (KeyValuePair<int, T> kv in dict) if (kv.Value == null) (dead ?? (dead = new List<int>())).Add(kv.Key);
            if (dead != null) foreach (int k in dead) dict.Remove(k);
        }

        // 안전 부채꼴 시작각 — 세대마다 황금비로 흔들어 같은 자리 반복을 막는다.
        static float StartAngle(int id) => id * 0.61803398875f % 1f * Mathf.PI * 2f;

        /// <summary>
        /// Example: if mist_sweep has chargeSeconds 3, mist_sweep_rings has 2.5 and charge is 2.5,
        /// the rings set is returned. A missing key reads as -1, so it never matches a positive
        /// charge.
        /// </summary>
        static Dictionary<string, object> SweepParams(BossPhaseController owner, float charge)
        {
            Dictionary<string, object> fog = owner.PhaseParams("mist_sweep");
            Dictionary<string, object> hp = owner.PhaseParams("mist_sweep_rings");
            // 서버가 준 chargeSeconds 와 가장 가까운 파라미터 묶음을 찾는다.
            if (Mathf.Abs((float)RiftJson.GetNum(fog, "chargeSeconds", -1) - charge) < 0.05f) return fog;
            if (Mathf.Abs((float)RiftJson.GetNum(hp, "chargeSeconds", -1) - charge) < 0.05f) return hp;
            // When neither set matches, the non-empty mist_sweep set is used; otherwise the rings
            // set is used, even if it is empty.
            return fog.Count > 0 ? fog : hp;
        }

        /// <summary>
        /// The safe fan is built with parity 0 and the poison layers with parity 1. All fans share
        /// the line material, and each gets its own colour through a property block.
        /// </summary>
        static MeshRenderer NewFan(Transform parent, string name, int sectors, int parity, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = PlainsRotaryVFX.FanMesh(sectors, parity);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = MistVFX.LineMat();
            return r;
        }

        // 레이어별 고유 색 — MPB.Clear 는 머티리얼 프로퍼티도 지워 함께 설정해야 한다.
        static void SetAlpha(MaterialPropertyBlock block, MeshRenderer r, Color c, float alpha)
        {
            // A missing layer is skipped, and the alpha is clamped to the range 0 to 1.
            if (r == null) return;
            block.Clear();
            block.SetColor("_Color", new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha)));
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// One unit-length line per sector boundary, i·2π/sectors apart (45° for 8). The lines are
        /// in local space, so the parent Spin scales them to Lane and turns them.
        /// </summary>
        static void NewSpokes(Transform parent, int sectors, Color c)
        {
            for (int i = 0; i < sectors; i++)
            {
                float a = i * Mathf.PI * 2f / sectors;
                var go = new GameObject("Spoke");
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 2;
                lr.startWidth = lr.endWidth = 0.16f;
                lr.sharedMaterial = MistVFX.LineMat();
                lr.startColor = lr.endColor = c;
                lr.SetPosition(0, new Vector3(0f, 0.2f, 0f));
                lr.SetPosition(1, new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)));
            }
        }

        static GameObject BeginSweep(BossPhaseController owner, int id, Vector3 pos, float charge)
        {
            // Dead entries are pruned and any live view with the same id is replaced, so at most
            // one sweep exists per id.
            Prune(Sweeps);
            if (Sweeps.TryGetValue(id, out SweepView old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            Dictionary<string, object> p = SweepParams(owner, charge);
            // The count is raised to at least 2 and its low bit is cleared, which rounds it down
            // to an even number: 7 becomes 6, 8 stays 8, and 0 becomes 2.
            int sectors = Mathf.Max(2, RiftJson.GetInt(p, "sectorCount", 8)) & ~1;
            if (sectors < 2) sectors = 2;

            var go = new GameObject("Rift_MistSweep");
            go.transform.position = pos;
            var v = go.AddComponent<SweepView>();
            // Charge, Grow and Rotate are floored at 0.1 s and Lane at 3. The defaults apply when
            // a key is absent.
            v.Charge = Mathf.Max(0.1f, charge);
            v.Grow = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
            v.Rotate = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "rotateSeconds", 6));
            v.Lane = Mathf.Max(3f, (float)RiftJson.GetNum(p, "laneLength", 28));
            v.Sectors = sectors;
            v.A0 = StartAngle(id);
            // All timing in LateUpdate is measured from ClockStart; Rise moves it back to skip the
            // charge.
            v.ClockStart = Time.time;

            // 시전 fx — 프리팹이 없으면 폴백 구체.
            v.ChargeFx = NewChargeFx(go.transform, out v.ChargeOrb);

            // The prefab path needs a child named Disc. Its XZ scale becomes Lane, and its
            // renderers receive the shader properties each frame.
            GameObject prefab = MistBundle.Get("Mist_DiscFloor");
            Transform disc = null;
            if (prefab != null)
            {
                var floor = UnityEngine.Object.Instantiate(prefab, go.transform);
                floor.name = "DiscFloor";
                floor.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                disc = floor.transform.Find("Disc");
                // Without a Disc child, the instance is discarded and the fallback disc is built
                // instead.
                if (disc == null) { UnityEngine.Object.Destroy(floor); floor = null; }
                else
                {
                    disc.localScale = new Vector3(v.Lane, 1f, v.Lane);
                    v.DiscRoot = floor;
                    v.DiscRenderers = disc.GetComponentsInChildren<MeshRenderer>(true);
                    floor.SetActive(false); // 시전이 끝날 때까지 숨김
                }
            }
            if (v.DiscRoot == null) BuildFallbackDisc(go.transform, v, sectors);

            MistAudio.PlayFogRise(pos);
            Sweeps[id] = v;
            UnityEngine.Object.Destroy(go, MaxLife);
            return go;
        }

        /// <summary>
        /// Builds the hierarchy FallbackDisc → Spin (scaled to Lane) → safe fan, spokes and a
        /// Poison group with three stacked layers. The rim sits outside Spin, so it does not
        /// rotate. IsFallback selects the per-frame branch that animates these parts.
        /// </summary>
        static void BuildFallbackDisc(Transform root, SweepView v, int sectors)
        {
            var g = new GameObject("FallbackDisc");
            g.transform.SetParent(root, false);
            var spin = new GameObject("Spin").transform; // 회전각을 매번 재계산하지 않게 그룹으로 회전
            spin.SetParent(g.transform, false);
            spin.localScale = new Vector3(v.Lane, 1f, v.Lane);
            v.Spin = spin;
            v.SafeFan = NewFan(spin, "Safe", sectors, 0, 0.14f);
            NewSpokes(spin, sectors, new Color(0.85f, 0.9f, 1f, 0.55f));
            var poison = new GameObject("Poison").transform;
            poison.SetParent(spin, false);
            // The Poison group starts near zero scale and grows with the grow value; LateUpdate
            // keeps the same 0.001 floor.
            poison.localScale = new Vector3(0.001f, 1f, 0.001f);
            v.PoisonGroup = poison;
            v.PoisonLayers = new MeshRenderer[]
            {
                NewFan(poison, "P0", sectors, 1, 0.2f),
                NewFan(poison, "P1", sectors, 1, 0.9f),
                NewFan(poison, "P2", sectors, 1, 1.6f),
            };
            // 테두리만 파랗게.
            v.Rim = MistVFX.NewRing(g.transform, "Rim", 0.3f, new Color(Blue.r, Blue.g, Blue.b, 0.6f), v.Lane, 0.16f);
            v.DiscRoot = g;
            v.IsFallback = true;
            // The disc stays hidden until ShowDisc runs at the end of the charge.
            g.SetActive(false);
        }

        // 시전은 공통 기본 fx — 새 에셋 없이 Plains_NovaCharge 프리팹을 쓰고 독 보라/파랑으로 틴트한다.
        // 프리팹이나 그 Orb 가 없으면 단순 구체 폴백(fallbackOrb 로 돌려줌).
        internal static GameObject NewChargeFx(Transform parent, out Transform fallbackOrb)
        {
            // fallbackOrb stays null on the prefab path. SweepView uses a non-null ChargeOrb to
            // choose how the charge effect is shown and removed.
            fallbackOrb = null;
            GameObject prefab = PlainsBundle.Get("Plains_NovaCharge");
            if (prefab != null)
            {
                var inst = UnityEngine.Object.Instantiate(prefab, parent);
                // The prefab must contain a child named Orb; otherwise the instance is destroyed
                // and the sphere is built instead.
                Transform orb = inst.transform.Find("Orb");
                if (orb != null)
                {
                    inst.name = "MistCharge";
                    inst.transform.localPosition = Vector3.zero;
                    orb.localPosition = new Vector3(0f, 2.5f, 0f);
                    TintCharge(inst);
                    // Play(true) also starts child systems, including inactive ones that were
                    // found.
                    foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Play(true);
                    return inst;
                }
                UnityEngine.Object.Destroy(inst);
            }
            var root = new GameObject("MistChargeOrb");
            root.transform.SetParent(parent, false);
            var orbGo = new GameObject("Orb");
            orbGo.transform.SetParent(root.transform, false);
            orbGo.transform.localPosition = new Vector3(0f, 3f, 0f);
            orbGo.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
            orbGo.AddComponent<MeshRenderer>().sharedMaterial = OrbMat();
            fallbackOrb = orbGo.transform;
            return root;
        }

        // 파티클은 startColor 를 보라/파랑 교대로, MeshRenderer 는 MPB 로 보라 틴트 — 알파는 원본 값을 보존한다.
        static void TintCharge(GameObject inst)
        {
            // The counter alternates colours in hierarchy order: the first system gets PoisonHaze,
            // the second Blue, and so on.
            int n = 0;
            foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                Color c = ((n++ & 1) == 0) ? PoisonHaze : Blue;
                // The prefab's start alpha is kept, so only the hue changes.
                c.a = m.startColor.color.a;
                m.startColor = c;
            }
            var block = new MaterialPropertyBlock();
            foreach (MeshRenderer r in inst.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;
                // _Color is preferred, then _TintColor.
                string prop = m.HasProperty("_Color") ? "_Color" : (m.HasProperty("_TintColor") ? "_TintColor" : null);
                if (prop == null) continue; // 색 프로퍼티가 없는 메쉬는 건드리지 않음
                Color old = m.GetColor(prop);
                block.Clear();
                // A property block recolours each renderer without changing the shared material.
                block.SetColor(prop, new Color(PoisonHaze.r, PoisonHaze.g, PoisonHaze.b, old.a));
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// The material is created on first use and then shared by all fallback orbs.
        /// </summary>
        static Material OrbMat() => _orbMat != null ? _orbMat : (_orbMat = MistVFX.NewMat(new Color(0.85f, 0.4f, 0.9f, 0.8f), MistTextures.SoftDot()));

        // 한 번의 휩쓸기 — 시전 동안 구체가 차오르고, 이후 원판이 펼쳐지며 왕복 회전한다.
        sealed class SweepView : MonoBehaviour
        {
            /// <summary>
            /// End destroys the object after 0.75 s, so this 0.7 s fade finishes just before
            /// removal.
            /// </summary>
            const float FadeOut = 0.7f;

            /// <summary>
            /// Times are in seconds, measured against ClockStart, and A0 is in radians.
            /// </summary>
            internal float Charge, Grow, Rotate, Lane, A0, ClockStart;
            internal int Sectors;
            internal bool IsFallback;
            internal GameObject ChargeFx, DiscRoot;
            internal Transform ChargeOrb, Spin, PoisonGroup;
            internal MeshRenderer SafeFan;
            internal MeshRenderer[] PoisonLayers, DiscRenderers;
            internal LineRenderer Rim;

            readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            /// <summary>
            /// A value of -1 means the view is not ending; End stores the time, and the fade counts
            /// from it.
            /// </summary>
            float _endStart = -1f;
            bool _shown;

            // 시전 시간을 건너뛰어 곧바로 원판을 펼친다.
            internal void Rise(float grow)
            {
                // A grow value of 0.05 or less keeps the current Grow.
                if (grow > 0.05f) Grow = grow;
                // Example: with Charge 3 and a call at time 10, ClockStart becomes 7, so t = 3 and
                // the next LateUpdate shows the disc with grow starting at 0.
                ClockStart = Time.time - Charge;
            }

            internal void End(bool normal)
            {
                // Repeated End calls are ignored once the fade has begun.
                if (_endStart >= 0f) return;
                if (!normal)
                {
                    Destroy(gameObject);
                }
                else
                {
                    _endStart = Time.time;
                    Destroy(gameObject, 0.75f);
                }
            }

            // 펼쳐진 뒤 Rotate 초 동안 반 바퀴 돌고, 다음 Rotate 초 동안 되돌아온다.
            float Angle(float t)
            {
                // Example: with Charge 3, Grow 0.8 and Rotate 6, t = 6.8 gives s = 3, k = 0.5 and
                // A0 + π/2; t = 9.8 gives A0 + π; t = 12.8 gives k = 0.5; from s = 12 onward, k
                // stays 0.
                float s = t - (Charge + Grow);
                float k = 0f;
                if (s > 0f) k = s < Rotate ? s / Rotate : s < 2f * Rotate ? 2f - s / Rotate : 0f;
                return A0 + Mathf.PI * k;
            }

            void ShowDisc()
            {
                _shown = true;
                if (DiscRoot != null) DiscRoot.SetActive(true);
                if (ChargeFx != null)
                {
                    foreach (ParticleSystem ps in ChargeFx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // The fallback orb group is hidden at once. The prefab effect stops emitting,
                    // hides its meshes and is destroyed 1.5 s later, so particles already emitted
                    // can finish.
                    if (ChargeOrb != null) ChargeFx.SetActive(false);
                    else
                    {
                        foreach (MeshRenderer r in ChargeFx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                        Destroy(ChargeFx, 1.5f);
                    }
                }
            }

            void LateUpdate()
            {
                float t = Time.time - ClockStart;
                // The fade stays 1 until End, then falls linearly to 0 over FadeOut.
                float fade = _endStart >= 0f ? 1f - Mathf.Clamp01((Time.time - _endStart) / FadeOut) : 1f;
                if (!_shown && t >= Charge) ShowDisc();
                // Charge is at least 0.1, so the division is always defined.
                float charge01 = Mathf.Clamp01(t / Charge);
                float pulse = 0.88f + 0.12f * Mathf.Sin(t * 5f);
                if (!_shown)
                {
                    if (ChargeOrb != null)
                        ChargeOrb.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.2f, charge01) * (0.9f + 0.1f * Mathf.Sin(t * 14f));
                    return;
                }

                // The grow value eases from 0 to 1 over Grow seconds after the charge ends.
                float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Charge) / Grow));
                float angle = Angle(t);
                // On the prefab path the shader does all the work, and the fade only enters
                // through the alpha of _Color.
                if (!IsFallback)
                {
                    _block.Clear();
                    _block.SetFloat("_Angle", angle);
                    _block.SetFloat("_Sectors", Sectors);
                    _block.SetFloat("_Grow", grow);
                    _block.SetFloat("_Pulse", 0.5f + 0.5f * Mathf.Sin(t * 3f));
                    _block.SetFloat("_MaxRadius", Lane);
                    _block.SetColor("_Color", new Color(1f, 1f, 1f, fade));
                    foreach (MeshRenderer r in DiscRenderers) if (r != null) r.SetPropertyBlock(_block);
                    return;
                }

                // Negating the angle about Y maps local +X to (cos a, 0, sin a), the same
                // convention NewSpokes uses.
                Spin.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
                // Safe fan alpha scales with the grow value, while the poison layers grow through
                // their group scale instead.
                SetAlpha(_block, SafeFan, Blue, 0.3f * pulse * fade * grow);
                PoisonGroup.localScale = new Vector3(Mathf.Max(0.001f, grow), 1f, Mathf.Max(0.001f, grow));
                float[] alphas = { 0.34f, 0.2f, 0.12f };
                for (int i = 0; i < PoisonLayers.Length; i++)
                    SetAlpha(_block, PoisonLayers[i], i == 1 ? PoisonHaze : Poison, alphas[i] * pulse * fade);
                if (Rim != null) Rim.startColor = Rim.endColor = new Color(Blue.r, Blue.g, Blue.b, 0.5f * fade);
            }
        }
    }

    // 수위가 오르내리는 독판 수면 — 수면·안개·파티클을 수위에 맞춰 숨김/표시한다. lava 면 용암 수면.
    internal sealed class MistPoisonView : MonoBehaviour
    {
        /// <summary>
        /// The surface, fog and particles are hidden at or below this level unless a lava surface
        /// is showing.
        /// </summary>
        const float HiddenBelow = 0.06f;
        const float LavaVisualLift = 0.25f; // 용암 표시 높이 바이어스
        static Material _surfaceMat;  // 독판 수면 폴백용
        static Material _lavaMat;     // 용암 수면

        /// <summary>
        /// _y0, _x and _z fix the world anchor; the level is added to _y0.
        /// </summary>
        float _y0, _level, _target, _speed, _x, _z;
        bool _off, _lava;
        GameObject _surface, _fog; // 수위와 함께 숨김/표시
        ParticleSystem _particles;

        /// <summary>
        /// The level and target start equal, so nothing moves until Set. Apply writes a world
        /// position, so the parent does not offset the surface.
        /// </summary>
        internal static MistPoisonView Create(Transform parent, Vector3 center, float radius, float startLevel, bool lava = false)
        {
            var go = new GameObject("Rift_MistPoison");
            go.transform.SetParent(parent, false);
            MistPoisonView v = go.AddComponent<MistPoisonView>();
            v._y0 = center.y;
            v._x = center.x;
            v._z = center.z;
            v._level = v._target = startLevel;
            v._lava = lava;
            v.Build(radius);
            v.Apply();
            return v;
        }

        internal float Level => _level;

        /// <summary>
        /// Jumps the level without changing the target; Update keeps moving toward the old target.
        /// </summary>
        internal void Snap(float level)
        {
            _level = level;
            Apply();
        }

        internal void Set(float target, float speed)
        {
            _speed = Mathf.Max(0.01f, speed);
            // A negative target drains and removes the view. Example: Set(-1, 0.2) raises the
            // speed to 0.5, so from level 1 it reaches -0.6 in 3.2 s and is then destroyed.
            if (target < 0f)
            {
                _off = true;
                _target = -0.6f;
                _speed = Mathf.Max(_speed, 0.5f);
            }
            else
            {
                _off = false;
                _target = target;
            }
        }

        void Build(float radius)
        {
            if (_lava)
            {
                // 용암: 주황 수면 + 불티.
                if (_lavaMat == null) _lavaMat = MistVFX.NewMat(new Color(1f, 0.38f, 0.06f, 0.88f));
                _surface = MistVFX.NewDisc(transform, "Surface", _lavaMat, radius, 0f);
                _surface.transform.localPosition = Vector3.zero;
                _particles = MistVFX.NewParticles(transform, "LavaEmbers", Vector3.zero, new Vector3(-90f, 0f, 0f),
                    new Color(1f, 0.55f, 0.15f, 0.6f), 0.5f, 1.2f, 2.4f, 18f, 1.2f,
                    ParticleSystemShapeType.Circle, radius * 0.9f, -0.05f, true, 130);
                return;
            }

            // 독판 자산이 있으면 그것을, 없으면 단순 디스크·연기 폴백.
            _surface = MistZonePrefabVFX.PoisonSurface(Vector3.zero, radius);
            if (_surface != null)
            {
                _surface.transform.SetParent(transform, false);
                _fog = MistZonePrefabVFX.PoisonFog(Vector3.zero, radius); // 자산 안개 핵
                if (_fog != null) _fog.transform.SetParent(transform, false);
                return;
            }

            if (_surfaceMat == null) _surfaceMat = MistVFX.NewMat(new Color(0.62f, 0.25f, 0.82f, 0.32f));
            _surface = MistVFX.NewDisc(transform, "Surface", _surfaceMat, radius, 0f);
            _surface.transform.localPosition = Vector3.zero;
            _particles = MistVFX.NewParticles(transform, "PoisonSmoke", Vector3.zero, new Vector3(-90f, 0f, 0f),
                new Color(0.75f, 0.4f, 0.95f, 0.35f), 1.6f, 2.8f, 4f, 24f, 0.25f,
                ParticleSystemShapeType.Circle, radius * 0.9f, -0.01f, true, 150);
        }

        void Update()
        {
            // The level moves toward the target at _speed units per second.
            _level = Mathf.MoveTowards(_level, _target, _speed * Time.deltaTime);
            Apply();
            // The object is removed once a drain reaches its target.
            if (_off && _level <= _target + 0.001f) Destroy(gameObject);
        }

        // 용암 수위 로그 — 1 이상 변할 때마다.
        static float _lastLogLevel = float.NaN;

        void Apply()
        {
            bool showSurface = _lava && !_off;
            // Example: level 0.3 gives no lift, 0.45 gives 0.125, and 0.6 or more gives the full
            // 0.25.
            float visualLift = showSurface ? LavaVisualLift * Mathf.Clamp01((_level - 0.3f) / 0.3f) : 0f;
            // A visible lava surface never sits lower than 0.15 above the anchor.
            transform.position = new Vector3(_x, _y0 + (showSurface ? Mathf.Max(_level, 0.15f) : _level) + visualLift, _z);
            bool show = showSurface || _level > HiddenBelow;
            if (_lava && (float.IsNaN(_lastLogLevel) || Mathf.Abs(_level - _lastLogLevel) >= 1f))
            {
                _lastLogLevel = _level;
                Plugin.Log.LogInfo($"[Rift] 용암 수면: 월드y={transform.position.y:0.##}, 수위={_level:0.##}, 표시={show}, 용암={_lava}");
            }
            // Objects are toggled only when their state differs.
            if (_surface != null && _surface.activeSelf != show) _surface.SetActive(show);
            if (_fog != null && _fog.activeSelf != show) _fog.SetActive(show);
            if (_particles != null)
            {
                if (show && !_particles.isPlaying) _particles.Play();
                else if (!show && _particles.isPlaying) _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }
}
