using System;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.UI;
using Rift.Util;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.VFX
{
    /// 안개 존 연출 — 로컬 플레이어가 아레나 안에 있을 때 바닥 균열·결계·기둥·보스 스팟을 띄우고,
    /// 여왕의 페이즈에 맞춰 빛·안개·커튼 색을 천천히 섞는다.
    internal sealed class MistZoneAmbience : MonoBehaviour
    {
        /// <summary>
        /// Per-phase tables read with the index from UpdateBoss, clamped to 0..4, so each table
        /// needs five entries. Entries 0 and 1 are equal, so the fallback index 1 looks like phase
        /// 0.
        /// </summary>
        private static readonly float[] Glow = { 0.3f, 0.3f, 0.5f, 0.7f, 1f };
        private static readonly float[] WispRate = { 30f, 30f, 40f, 50f, 60f };
        private static readonly Color[] CurtainTint =
        {
            new Color(0.45f, 0.55f, 0.65f, 0.12f), new Color(0.45f, 0.55f, 0.65f, 0.12f),
            new Color(0.50f, 0.42f, 0.75f, 0.14f), new Color(0.62f, 0.34f, 0.75f, 0.16f),
            new Color(0.45f, 0.18f, 0.55f, 0.20f),
        };
        private const float CheckInterval = 0.5f;
        /// <summary>
        /// Glow moves 1/BlendSeconds per second and wisp rate moves 30/BlendSeconds per second, so
        /// a change from 30 to 60 takes two seconds. Tint uses Lerp instead, so it eases in
        /// exponentially.
        /// </summary>
        private const float BlendSeconds = 2f;
        private const int CurtainModules = 24;
        /// <summary>
        /// Pillars sit half a step off the barrier grid, at 30°, 90°, 150° and so on.
        /// </summary>
        private const int PillarCount = 6;
        private const int CrackLines = 12;

        private ArenaLifecycleComponent _arena;
        private GameObject _root;
        private GameObject _decal;
        private GameObject _ambient;
        private ParticleSystem _wisps;
        private Material _curtainMat;
        private readonly List<GameObject> _pillars = new List<GameObject>();
        private readonly List<LineRenderer> _cracks = new List<LineRenderer>();
        private Transform _spotRing;

        private float _nextCheck;
        /// <summary>
        /// Current values start at the phase-0 targets, so the first Blend has nothing to jump.
        /// </summary>
        private float _glow = 0.3f;
        private float _wispRate = 30f;
        private Color _tint = CurtainTint[0];
        private float _glowTarget = 0.3f, _rateTarget = 30f;
        private Color _tintTarget = CurtainTint[0];
        /// <summary>
        /// Lets ReleaseEnv undo only an environment this component forced itself.
        /// </summary>
        private bool _forcedEnv;
        /// <summary>
        /// Never reset, so leaving and re-entering the zone does not replay the intro or the gate.
        /// </summary>
        private bool _introShown, _gateShown;

        /// <summary>
        /// Check returns early when the arena component is missing.
        /// </summary>
        private void Awake() { _arena = GetComponent<ArenaLifecycleComponent>(); }

        private void Update()
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                Check();
            }
            // Runs whenever the scene exists, even while it is hidden.
            if (_root != null) Blend();
        }

        /// <summary>
        /// Releases any forced environment first, then destroys the curtain material and the whole
        /// scenery hierarchy.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseEnv();
            if (_curtainMat != null) Destroy(_curtainMat);
            if (_root != null) Destroy(_root);
        }

        private BossPhaseController FindQueen()
        {
            // Returns the first live controller with the queen name prefix whose horizontal
            // distance from centre is under FloorRadius + 5, so 35 m for a 30 m floor.
            foreach (BossPhaseController b in BossPhaseController.Active)
            {
                if (b == null || b.Boss == null || b.Boss.IsDead()) continue;
                if (!b.name.StartsWith("Rift_SeekerQueen")) continue;
                if (SwampDistance(b.transform.position) < _arena.FloorRadius + 5f) return b;
            }
            return null;
        }

        /// 여왕과 광장 중심 사이는 수평 거리로 잰다.
        private float SwampDistance(Vector3 pos) => SwampSkillCommon.Horizontal(pos, transform.position);

        private void Check()
        {
            if (_arena == null || _arena.IsDestroyed) return;
            bool inZone = Player.m_localPlayer != null && MistVFX.LocalInArena(transform.position);
            if (!inZone)
            {
                if (_root != null) _root.SetActive(false);
                ReleaseEnv();
                return;
            }
            // Scenery is built once and then only toggled, so Build's lists are not refilled.
            if (_root == null) Build();
            else if (!_root.activeSelf) _root.SetActive(true);
            // The gate plays on first entry whether or not a queen is present.
            if (!_gateShown)
            {
                _gateShown = true;
                Gate();
            }
            // A null queen makes UpdateBoss release the environment and leave the targets as they
            // were.
            BossPhaseController queen = FindQueen();
            UpdateBoss(queen);
            HidePillarsOverLedge();
        }

        private void Build()
        {
            float R = _arena.FloorRadius;
            Vector3 c = transform.position;

            _root = new GameObject("Rift_MistZone");

            // 바닥 균열 — 광장 반경만큼 깔린 데칼, 없으면 라인 균열로 폴백
            _decal = MistZonePrefabVFX.Spawn("Rift_RiftCrackDecal",
                new Vector3(c.x, c.y + 0.03f, c.z), new Vector3(R, 1f, R), Quaternion.identity);
            // worldPositionStays keeps the spawn position under the root, which sits at the
            // origin.
            if (_decal != null) _decal.transform.SetParent(_root.transform, true);
            else BuildCrackLines(c, R);

            // 결계 — 광장 가장자리를 24개 모듈로 둘러싼다
            bool barriersOk = false;
            for (int i = 0; i < CurtainModules; i++)
            {
                float a = i * Mathf.PI * 2f / CurtainModules;
                // Modules sit 1 m inside the floor edge, each turned to face the centre.
                Vector3 p = new Vector3(c.x + Mathf.Cos(a) * (R - 1f), c.y, c.z + Mathf.Sin(a) * (R - 1f));
                GameObject bar = MistZonePrefabVFX.Spawn("Rift_MistBarrier", p, Vector3.one,
                    Quaternion.LookRotation(new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a))));
                // Stops at the first missing prefab. The curtain fallback is used only when no
                // module spawned.
                if (bar == null) break;
                bar.transform.SetParent(_root.transform, true);
                barriersOk = true;
            }
            if (!barriersOk) BuildCurtain(c, R); // 폴백 — 절차적 커튼

            _ambient = MistZonePrefabVFX.Spawn("Rift_MistAmbient", new Vector3(c.x, c.y, c.z), new Vector3(R, 1f, R), Quaternion.identity);
            if (_ambient != null) _ambient.transform.SetParent(_root.transform, true);
            else
            {
                // _wisps is set only on this fallback path, so Blend's emission update applies
                // only here.
                _wisps = MistVFX.NewParticles(_root.transform, "Wisps",
                    new Vector3(c.x, c.y + 1.5f, c.z), new Vector3(90f, 0f, 0f),
                    new Color(0.75f, 0.85f, 1f, 0.55f), 0.25f, 0.6f, 6f, 30f, 0.15f, ParticleSystemShapeType.Circle, R * 0.95f, -0.005f, true, 200);
            }

            for (int i = 0; i < PillarCount; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / PillarCount;
                // Pillars stand 3 m inside the edge and are the only objects recorded in _pillars.
                Vector3 p = new Vector3(c.x + Mathf.Cos(a) * (R - 3f), c.y, c.z + Mathf.Sin(a) * (R - 3f));
                GameObject pillar = MistZonePrefabVFX.Spawn("Rift_MistPillar", p, Vector3.one,
                    Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
                if (pillar == null) break;
                pillar.transform.SetParent(_root.transform, true);
                _pillars.Add(pillar);
                GameObject rub = MistZonePrefabVFX.Spawn("Rift_MistRubble", p + new Vector3(Mathf.Cos(a + 0.2f), 0f, Mathf.Sin(a + 0.2f)) * 3f, Vector3.one,
                    Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
                // Rubble hangs under its pillar, so HidePillarsOverLedge hides both together.
                if (rub != null) rub.transform.SetParent(pillar.transform, true);
            }

            GameObject spot = MistZonePrefabVFX.Spawn("Rift_BossSpot", c, Vector3.one * 6f, Quaternion.identity);
            if (spot != null)
            {
                spot.transform.SetParent(_root.transform, true);
                _spotRing = spot.transform;
            }
            else
            {
                LineRenderer ring = MistVFX.NewRing(_root.transform, "SpotRing", 0.25f,
                    new Color(0.7f, 0.5f, 1f, 0.5f), 5f, 0.1f);
                // Either way _spotRing is the transform that UpdateBoss moves onto the boss.
                _spotRing = ring.transform;
            }
        }

        private void BuildCrackLines(Vector3 c, float radius)
        {
            // Seed 7 makes every fallback build give the same crack pattern.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < CrackLines; i++)
            {
                // Base angles are spaced 30° apart, plus up to 0.25 rad of jitter.
                float baseA = i * Mathf.PI * 2f / CrackLines + (float)rng.NextDouble() * 0.25f;
                GameObject go = new GameObject("Crack" + i);
                go.transform.SetParent(_root.transform, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 5;
                lr.startWidth = 0.35f; lr.endWidth = 0.06f;
                lr.sharedMaterial = MistVFX.LineMat();
                for (int j = 0; j < 5; j++)
                {
                    // t runs 1, 0.75, 0.5, 0.25, 0, so each crack runs from 0.92·R at the rim to
                    // the centre and narrows from 0.35 to 0.06.
                    float t = 1f - j / 4f;
                    // Each point wanders up to ±0.09 rad off the base angle.
                    float a = baseA + (float)(rng.NextDouble() - 0.5) * 0.18f;
                    float r = radius * 0.92f * t;
                    lr.SetPosition(j, new Vector3(c.x + Mathf.Cos(a) * r, c.y + 0.08f, c.z + Mathf.Sin(a) * r));
                }
                _cracks.Add(lr);
            }
        }

        /// 폴백 커튼 — 48면 원통(광장 반경 -1m), 위로 갈수록 투명해진다.
        private void BuildCurtain(Vector3 c, float radius)
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            int seg = 48;
            // seg + 1 columns repeat the first angle to close the seam. Vertices alternate: even
            // ones sit on the ground with opaque colour, odd ones at 12 m fully transparent.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                float x = Mathf.Cos(a) * (radius - 1f), z = Mathf.Sin(a) * (radius - 1f);
                verts.Add(new Vector3(x, 0f, z)); cols.Add(Color.white);
                verts.Add(new Vector3(x, 12f, z)); cols.Add(new Color(1f, 1f, 1f, 0f));
            }
            for (int i = 0; i < seg; i++)
            {
                int b0 = i * 2;
                // Two triangles per quad in each winding make the curtain visible from inside and
                // outside.
                tris.AddRange(new[] { b0, b0 + 1, b0 + 3, b0, b0 + 3, b0 + 2, b0, b0 + 3, b0 + 1, b0, b0 + 2, b0 + 3 });
            }
            Mesh mesh = new Mesh { name = "Rift_MistCurtain" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            GameObject go = new GameObject("Curtain");
            go.transform.SetParent(_root.transform, false);
            // Set after parenting because the mesh vertices are relative to the centre.
            go.transform.position = c;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Starts at the phase-0 tint, and Blend overwrites its colour each frame.
            _curtainMat = MistVFX.NewMat(CurtainTint[0], null);
            go.AddComponent<MeshRenderer>().sharedMaterial = _curtainMat;
        }

        private void UpdateBoss(BossPhaseController queen)
        {
            if (queen == null) { ReleaseEnv(); return; }
            if (!_introShown)
            {
                _introShown = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistTexts.Get("rift_zone_intro"));
                Audio.MistAudio.PlayFogRise(queen.transform.position);
            }
            BossBarLayout layout = BossBarLayout.Resolve(queen.name);
            // Without a layout the phase index falls back to 1. Otherwise the phase for the
            // current health is clamped to 0..4.
            int idx = layout != null ? Mathf.Clamp(layout.PhaseAt(queen.Boss.GetHealthPercentage()), 0, 4) : 1;
            _glowTarget = Glow[idx];
            _rateTarget = WispRate[idx];
            _tintTarget = CurtainTint[idx];
            if (_spotRing != null)
                _spotRing.position = new Vector3(queen.Boss.transform.position.x,
                    queen.Boss.transform.position.y + 0.1f, queen.Boss.transform.position.z);
            // Runs on every Check while the queen is found, so the environment is re-forced every
            // half second.
            ApplyEnv(queen);
        }

        private void Blend()
        {
            // At 60 fps k ≈ 0.0083, so glow going from 0.3 to 1 takes about 1.4 s.
            float k = Time.deltaTime / BlendSeconds;
            _glow = Mathf.MoveTowards(_glow, _glowTarget, k);
            _wispRate = Mathf.MoveTowards(_wispRate, _rateTarget, k * 30f);
            _tint = Color.Lerp(_tint, _tintTarget, Mathf.Clamp01(k));
            if (_curtainMat != null) _curtainMat.color = _tint;
            foreach (LineRenderer lr in _cracks)
            {
                if (lr == null) continue;
                // Alpha = 0.15 + 0.55·glow·pulse, with pulse between 0.8 and 1. At glow 1 that
                // gives 0.59 to 0.70, and at glow 0.3 about 0.28 to 0.32. The thin end gets 40% of
                // that.
                Color c = new Color(0.65f, 0.45f, 1f, 0.15f + 0.55f * _glow * (0.8f + 0.2f * Mathf.Sin(Time.time * 1.5f)));
                lr.startColor = c;
                lr.endColor = new Color(c.r, c.g, c.b, c.a * 0.4f);
            }
            if (_wisps != null)
            {
                ParticleSystem.EmissionModule em = _wisps.emission;
                em.rateOverTime = _wispRate;
            }
            if (_decal != null)
            {
                // One block with _Glow is applied to every renderer under the decal, inactive ones
                // included.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mpb.SetFloat("_Glow", _glow);
                foreach (Renderer r in _decal.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(mpb);
            }
        }

        /// 보스 발판 방향의 호 안에 놓인 기둥 소품은 숨긴다.
        private void HidePillarsOverLedge()
        {
            if (_pillars.Count == 0) return;
            // NaN means no ledge is known, and then every pillar is shown.
            float ledgeCentre = float.NaN;
            float half = 0f;
            // Only the first queen-named controller is used, alive or not, and the loop always
            // stops after it.
            foreach (Rift.Boss.BossPhaseController q in Rift.Boss.BossPhaseController.Active)
            {
                if (q == null || !q.name.StartsWith("Rift_SeekerQueen")) continue;
                Rift.Boss.Skills.AscentCfg asc = new Rift.Boss.Skills.AscentCfg(q.PhaseParams("mist_ascent"));
                // Half-width in degrees with an 8° margin, so a 40° ledge arc hides pillars within
                // 28° either side.
                half = asc.LedgeArc * 0.5f + 8f;
                var driver = MistAscentVFX.DriverFor(q);
                if (driver == null) break;
                foreach (var p in driver.Pieces)
                    if (p != null && p.Kind == 4) ledgeCentre = -p.transform.eulerAngles.y;
                break;
            }
            foreach (GameObject pillar in _pillars)
            {
                if (pillar == null) continue;
                bool over = false;
                if (!float.IsNaN(ledgeCentre))
                {
                    Vector3 d = pillar.transform.position - transform.position;
                    // Angle of the pillar around the arena centre compared with the ledge
                    // direction, with wrap-around handled by DeltaAngle.
                    over = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg, ledgeCentre)) <= half;
                }
                // SetActive is called only when visibility actually changes.
                if (pillar.activeSelf == over) pillar.SetActive(!over);
            }
        }

        /// 결계가 열리는 순간 — 플레이어 앞 4m 바닥 높이에 게이트 연출을 띄우고 5초 뒤 지운다.
        private void Gate()
        {
            // Check guarantees the local player exists before calling this.
            Player player = Player.m_localPlayer;
            Audio.MistAudio.PlayFogRise(player.transform.position);
            Vector3 d = player.transform.position + player.transform.forward * 4f;
            // Placed at the arena centre's height, facing back toward the player, and destroyed
            // after 5 s.
            GameObject gate = MistZonePrefabVFX.Spawn("Rift_MistGate", new Vector3(d.x, transform.position.y, d.z),
                Vector3.one, Quaternion.LookRotation(-player.transform.forward));
            if (gate != null) Destroy(gate, 5f);
        }

        /// 환경 강제: 여왕 페이즈 설정 mist_ascent의 ambientEnv 값으로 환경을 고정한다.
        private void ApplyEnv(BossPhaseController queen)
        {
            string env = RiftJson.GetStr(queen.PhaseParams("mist_ascent"), "ambientEnv", "");
            // An empty name or no EnvMan leaves _forcedEnv unchanged, so ReleaseEnv stays a no-op.
            if (string.IsNullOrEmpty(env) || EnvMan.instance == null) return;
            EnvMan.instance.SetForceEnvironment(env);
            _forcedEnv = true;
        }

        private void ReleaseEnv()
        {
            if (!_forcedEnv) return;
            _forcedEnv = false;
            // Hands an empty name back to SetForceEnvironment, and only when this component forced
            // an environment.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
        }
    }
}
