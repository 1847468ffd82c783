/*
 * Draws the rotating nova warning circle and keeps it in step with the waves. Begin puts the
 * center on the ground and builds a Circle record from the phase's rage_nova values. It shows
 * either a bundle prefab disc or a hand-built fan, starts the charge effect, and stores the record
 * in Active under its seed. CircleRoutine then works out the sector angle each frame from the time
 * since ClockStart. Each Fire call moves ClockStart so that wave n fires now, bumps the colour
 * parity and spawns the wave at the same angle. Active and the frost speed scale are static and
 * shared by all circles.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // 회전 마법진:
    //  - 돌면서 커지는 원형 경고 + 차지 연출.
    //  - 발동 시각에 파란/빨강 부채꼴 구획이 지면에서 회전하고, 파동이 밖으로 밀려나간다.
    internal static class PlainsRotaryVFX
    {
        /// <summary>
        /// Per-seed state read by Begin, Fire and CircleRoutine. Discs is set only when the bundle
        /// prefab has a "Disc" child; otherwise BuildFallback sets Fan, FanEven and FanOdd instead.
        /// </summary>
        private sealed class Circle
        {
            internal GameObject Root;
            internal int Seed;
            internal float ClockStart;
            internal float Charge;
            internal float MaxRadius;
            internal float Omega;
            internal int Sectors;
            internal float Gap;
            internal float Stop;
            internal int WaveCount;
            /// <summary>
            /// Number of waves fired so far. Its low bit swaps which set of alternating sectors is
            /// drawn blue and which red.
            /// </summary>
            internal int Fired;
            internal MeshRenderer[] Discs;
            internal Transform Fan;
            internal MeshRenderer FanEven;
            internal MeshRenderer FanOdd;
        }

        private static readonly Color BlueColor = new Color(0.25f, 0.55f, 1f);
        private static readonly Color RedColor = new Color(1f, 0.2f, 0.1f);

        private const int ArcSegments = 8;
        private const float SurfaceOffset = 0.12f;
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        /// <summary>
        /// Keyed by seed. Begin calls End on the seed first, so there is at most one live circle
        /// per seed.
        /// </summary>
        private static readonly Dictionary<int, Circle> Active = new Dictionary<int, Circle>();
        /// <summary>
        /// Key is sectors*2+parity. For example, 6 sectors with odd parity gives 13, so every
        /// (sectors, parity) pair gets its own key.
        /// </summary>
        private static readonly Dictionary<long, Mesh> FanMeshes = new Dictionary<long, Mesh>();

        /// <summary>
        /// Casts down from 4 m above the center over 12 m, so it can find ground from 4 m above to
        /// 8 m below. A hit counts only within 3 m of center.y. For example, with center y=10, a
        /// hit at 8.5 is used, but a hit at 5 falls through to the arena floor height.
        /// </summary>
        internal static Vector3 SurfacePoint(Vector3 center)
        {
            RaycastHit hit;
            if (Physics.Raycast(center + Vector3.up * 4f, Vector3.down, out hit, 12f, GroundMask,
                QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - center.y) <= 3f)
                return new Vector3(center.x, hit.point.y, center.z);
            float floor;
            // The bool result is ignored; the height used is whatever TryGetFloorY leaves in
            // floor.
            ArenaFloor.TryGetFloorY(center, MountainSkillCommon.FindArena(center), out floor);
            return new Vector3(center.x, floor, center.z);
        }

        // 예고 시작: 지면 돌면서 커지는 경고 원 + 차지 빔 + 팬의 구획 FX.
        internal static GameObject Begin(BossPhaseController owner, int seed, Vector3 center, float chargeSeconds)
        {
            if (owner == null) return null;
            Dictionary<string, object> p = NovaParams(owner);
            // Pruning comes first, then End(seed), so that restarting the same seed replaces the
            // older circle instead of leaving two running.
            PruneStale();
            End(seed);
            float gap, stop;
            RageNovaSkill.Timing(p, out gap, out stop);
            center = SurfacePoint(center);
            // The charge is floored at 0.1 s so that CircleRoutine's t/Charge never divides by
            // zero. Radius is floored at 1 and the wave count at 1.
            Circle c = new Circle
            {
                Seed = seed,
                ClockStart = Time.time,
                Charge = Mathf.Max(0.1f, chargeSeconds),
                MaxRadius = Mathf.Max(1f, (float)RiftJson.GetNum(p, "circleRadius", 9.0)),
                Omega = (float)RiftJson.GetNum(p, "rotateDegPerSec", 37.5) * Mathf.Deg2Rad,
                Sectors = RageNovaSkill.EvenSectors(p),
                Gap = gap,
                Stop = stop,
                WaveCount = Mathf.Max(1, RiftJson.GetInt(p, "waveCount", 3))
            };
            c.Root = new GameObject("Rift_RotaryCircle");
            c.Root.transform.position = center + Vector3.up * SurfaceOffset;
            GameObject bundlePrefab = PlainsBundle.Get("Plains_RotaryCircle");
            Transform disc = null;
            if (bundlePrefab != null)
            {
                GameObject go = Object.Instantiate(bundlePrefab, c.Root.transform);
                go.transform.localPosition = Vector3.zero;
                disc = go.transform.Find("Disc");
                if (disc == null)
                    Object.Destroy(go);
                else
                {
                    // Scales the disc by MaxRadius on x and z, the same scale the fallback fan
                    // puts on its unit-radius meshes.
                    disc.localScale = new Vector3(c.MaxRadius, 1f, c.MaxRadius);
                    c.Discs = disc.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
            }
            // Used both when there is no prefab and when the prefab has no Disc child (that
            // instance was already destroyed above).
            if (disc == null) BuildFallback(c);
            PlainsNovaVFX.Charge(owner, c.Root.transform, center, c.Charge,
                (float)RiftJson.GetNum(p, "chargeOrbHeight", 7.0), null);
            // The record is stored only after it is fully built, so Fire and the coroutine never
            // see a half-made circle.
            Active[seed] = c;
            owner.StartCoroutine(CircleRoutine(c));
            // Time for the last wave to reach its end radius. With the defaults, 34/14 ≈ 2.43 s;
            // the speed is floored at 1 to avoid a huge tail.
            float waveTail = (float)RiftJson.GetNum(p, "waveEndRadius", 34.0) /
                             Mathf.Max(1f, (float)RiftJson.GetNum(p, "waveSpeed", 14.0));
            // Lifetime is the fire time of the last wave (index waveCount-1) plus the wave tail
            // plus a 6 s margin.
            float life = RageNovaSkill.FireTime(c.Charge, c.Gap, Mathf.Max(0, RiftJson.GetInt(p, "waveCount", 3) - 1))
                         + waveTail + 6f;
            // Once the timed destroy runs, CircleRoutine's loop stops, and a later PruneStale
            // removes the dead Active entry.
            Object.Destroy(c.Root, life);
            return c.Root;
        }

        // 발동: n 번째 파동.
        internal static GameObject Fire(BossPhaseController owner, int seed, Vector3 center, int n)
        {
            if (owner == null) return null;
            center = SurfacePoint(center);
            Dictionary<string, object> p = NovaParams(owner);
            int sectors = RageNovaSkill.EvenSectors(p);
            float omega = (float)RiftJson.GetNum(p, "rotateDegPerSec", 37.5) * Mathf.Deg2Rad;
            float charge;
            Circle c;
            // Uses the live circle's charge if there is one, otherwise chargeSeconds, so wave
            // timing matches the warning circle shown.
            if (Active.TryGetValue(seed, out c) && c.Root != null) charge = c.Charge;
            else charge = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", 5.0));
            float gap, stop;
            RageNovaSkill.Timing(p, out gap, out stop);
            int waveCount = Mathf.Max(1, RiftJson.GetInt(p, "waveCount", 3));
            float fireTime = RageNovaSkill.FireTime(charge, gap, n);
            if (c != null && c.Root != null)
            {
                // Re-anchors the clock so CircleRoutine's t equals fireTime at this moment. This
                // snaps the shown rotation to the firing of wave n, whatever drift built up since
                // Begin.
                c.ClockStart = Time.time - fireTime;
                // Flips the colour parity for the sectors after each wave.
                c.Fired = n + 1;
            }
            // Same angle formula as CircleRoutine, so the waves line up with the sectors on
            // screen.
            float angle = RageNovaSkill.StartAngle(seed) -
                          omega * RageNovaSkill.Rot(fireTime, charge, gap, stop, waveCount);
            return PlainsNovaVFX.Waves(owner, center, angle, sectors, n, p);
        }

        // 얼음 항아리 구간의 회전·파동 속도 배율(서버의 frostSpeedScale, Rift_FrostEvt 20).
        // scale 0 이하는 원래 속도로 되돌린다. seconds 가 0 보다 크면 그 뒤 저절로 풀린다.
        private static float _frostScale = 1f;
        /// <summary>
        /// Zero means the frost scale has no end time.
        /// </summary>
        private static float _frostUntil;

        internal static void SetFrostSpeed(float scale, float seconds)
        {
            // A scale of 0 or below resets to normal speed and clears the end time.
            _frostScale = scale > 0f ? scale : 1f;
            _frostUntil = scale > 0f && seconds > 0f ? Time.time + seconds : 0f;
        }

        // rage_nova 값. 얼음 배율이 걸려 있으면 서버(PlainsPhase1Plain.ScaledCopies)처럼 회전·파동
        // 속도에 곱한 복사본을 쓴다.
        private static Dictionary<string, object> NovaParams(BossPhaseController owner)
        {
            Dictionary<string, object> p = owner.PhaseParams("rage_nova");
            // After the end time passes, the scale counts as 1 without resetting the fields.
            float scale = _frostUntil > 0f && Time.time > _frostUntil ? 1f : _frostScale;
            // When unscaled, the phase's own dictionary is returned. When scaled, a copy is
            // changed so the shared values stay untouched. For example, scale 0.5 turns 37.5 °/s
            // into 18.75 °/s and a wave speed of 14 into 7.
            if (scale == 1f) return p;
            p = new Dictionary<string, object>(p);
            p["rotateDegPerSec"] = RiftJson.GetNum(p, "rotateDegPerSec", 37.5) * scale;
            p["waveSpeed"] = RiftJson.GetNum(p, "waveSpeed", 14d) * scale;
            return p;
        }

        /// <summary>
        /// Does nothing for an unknown seed; otherwise removes the record and destroys its root.
        /// </summary>
        internal static void End(int seed)
        {
            Circle c;
            if (!Active.TryGetValue(seed, out c)) return;
            Active.Remove(seed);
            if (c.Root != null) Object.Destroy(c.Root);
        }

        // 이미 파괴된 경고 원 항목을 정리한다.
        private static void PruneStale()
        {
            // Keys are collected first because removing entries inside a foreach over the
            // Dictionary would break the enumerator.
            List<int> drop = null;
            foreach (KeyValuePair<int, Circle> kvp in Active)
                if (kvp.Value.Root == null)
                {
                    if (drop == null) drop = new List<int>();
                    drop.Add(kvp.Key);
                }
            if (drop != null)
                foreach (int key in drop) Active.Remove(key);
        }

        /// <summary>
        /// Runs once per frame until the root is destroyed. It drives the prefab disc through
        /// shader properties, or else rotates and tints the fallback fan.
        /// </summary>
        private static IEnumerator CircleRoutine(Circle c)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            while (c.Root != null)
            {
                float t = Time.time - c.ClockStart;
                float angle = RageNovaSkill.StartAngle(c.Seed) -
                              c.Omega * RageNovaSkill.Rot(t, c.Charge, c.Gap, c.Stop, c.WaveCount);
                // Charge progress from 0 to 1. For example, with a 5 s charge at t=2 the pulse is
                // 0.4, and it stays at 1 after the charge ends.
                float pulse = Mathf.Clamp01(t / c.Charge);
                if (c.Discs != null)
                {
                    // The angle is wrapped into [0, 2π) before it goes to the shader.
                    block.SetFloat("_Angle", Mathf.Repeat(angle, Mathf.PI * 2f));
                    block.SetFloat("_Sectors", c.Sectors);
                    block.SetFloat("_Phase", c.Fired & 1);
                    block.SetFloat("_Pulse", pulse);
                    block.SetFloat("_MaxRadius", c.MaxRadius);
                    foreach (MeshRenderer r in c.Discs)
                        if (r != null) r.SetPropertyBlock(block);
                }
                else if (c.Fan != null)
                {
                    // The negative angle is turned into a Y rotation in degrees. For example, an
                    // angle of π/2 gives -90°.
                    c.Fan.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
                    // Alpha rises from 0.15 to 0.45 over the charge and flickers with a factor
                    // between 0.7 and 1.0.
                    float alpha = Mathf.Lerp(0.15f, 0.45f, pulse) * (0.85f + 0.15f * Mathf.Sin(t * 6f));
                    bool evenBlue = (c.Fired & 1) == 0;
                    SetColor(block, c.FanEven, evenBlue ? BlueColor : RedColor, alpha);
                    SetColor(block, c.FanOdd, evenBlue ? RedColor : BlueColor, alpha);
                }
                yield return null;
            }
        }

        private static void SetColor(MaterialPropertyBlock block, MeshRenderer r, Color c, float alpha)
        {
            if (r == null) return;
            // Cleared because the same block is reused for both fan renderers every frame.
            block.Clear();
            block.SetColor("_Color", new Color(c.r, c.g, c.b, alpha));
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Builds a fan of two meshes holding alternating sectors, plus a boundary line per sector
        /// and a rim ring. All are unit-radius under a parent scaled to MaxRadius.
        /// </summary>
        private static void BuildFallback(Circle c)
        {
            GameObject fan = new GameObject("fan");
            fan.transform.SetParent(c.Root.transform, false);
            fan.transform.localScale = new Vector3(c.MaxRadius, 1f, c.MaxRadius);
            c.Fan = fan.transform;
            c.FanEven = NewFanRenderer(fan.transform, "even", c.Sectors, 0);
            c.FanOdd = NewFanRenderer(fan.transform, "odd", c.Sectors, 1);
            for (int i = 0; i < c.Sectors; i++)
            {
                // Sector boundary angle. For example, 6 sectors give boundaries every 60°, the
                // same layout FanMesh uses for its arcs.
                float a = i * Mathf.PI * 2f / c.Sectors;
                GameObject eg = new GameObject("edge");
                eg.transform.SetParent(fan.transform, false);
                LineRenderer lr = eg.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 2;
                lr.startWidth = lr.endWidth = 0.2f;
                lr.sharedMaterial = PlainsVFX.LineMat();
                lr.startColor = lr.endColor = new Color(1f, 0.95f, 0.8f, 0.9f);
                lr.SetPosition(0, new Vector3(0f, 0.02f, 0f));
                lr.SetPosition(1, new Vector3(Mathf.Cos(a), 0.02f, Mathf.Sin(a)));
            }
            LineRenderer rim = PlainsVFX.NewRing(fan.transform, "rim", 0.3f, new Color(1f, 0.95f, 0.8f, 0.9f));
            rim.transform.localPosition = Vector3.up * 0.02f;
        }

        private static MeshRenderer NewFanRenderer(Transform parent, string name, int sectors, int parity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = FanMesh(sectors, parity);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = PlainsVFX.LineMat();
            return r;
        }

        // parity 0(even) / 1(odd) 구획의 부채꼴 메시(단위 반지름, 중심 원점).
        internal static Mesh FanMesh(int sectors, int parity)
        {
            long key = (long)sectors * 2 + parity;
            Mesh cached;
            // A destroyed cached mesh compares equal to null, so it gets rebuilt.
            if (FanMeshes.TryGetValue(key, out cached) && cached != null) return cached;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            float da = Mathf.PI * 2f / sectors;
            // Takes every other sector, starting at the parity. For example, 6 sectors with parity
            // 1 gives sectors 1, 3 and 5.
            for (int i = parity; i < sectors; i += 2)
            {
                // Each sector adds one center vertex and ArcSegments+1 arc vertices (10 in all),
                // then 8 triangles.
                int baseIndex = v.Count;
                v.Add(Vector3.zero);
                for (int s = 0; s <= ArcSegments; s++)
                {
                    float a = (i + s / (float)ArcSegments) * da;
                    v.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                }
                for (int s = 0; s < ArcSegments; s++)
                {
                    // The order is center, next arc point, current arc point. With x=cos and z=sin
                    // this winds clockwise seen from above, which Unity treats as front-facing, so
                    // the fan faces up.
                    t.Add(baseIndex);
                    t.Add(baseIndex + s + 2);
                    t.Add(baseIndex + s + 1);
                }
            }
            Mesh mesh = new Mesh { name = "Rift_RotaryFan" };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            FanMeshes[key] = mesh;
            return mesh;
        }
    }
}
