/*
 * Builds the plains boss's ground markers, rings and lines at runtime from a shared shader, two
 * lazily cached materials and cached meshes, then routes numbered boss events to the matching
 * effect. Event gets an event type code from a BossPhaseController host and either returns the
 * spawned GameObject or forwards the call to a per-skill VFX class. The anchor warning shows the
 * full path: it builds a disc, a rim and four pillars. A coroutine on the owner then animates them
 * and destroys the root when the warning time ends.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    /// 平原特有演出的共用脚手架与事件入口。材质与网格都在运行时造。
    internal static class PlainsVFX
    {
        internal static readonly Color Orange = new Color(1f, 0.45f, 0.1f, 1f);
        internal static readonly Color Flame = new Color(1f, 0.55f, 0.1f, 1f);
        internal static readonly Color DeepRed = new Color(0.9f, 0.12f, 0.05f, 1f);
        /// <summary>
        /// The disc mesh and every ring share this resolution, so changing it changes both.
        /// </summary>
        private const int Segments = 40;
        /// <summary>
        /// Passed as the last argument to AddShieldProtection when shield protection is added.
        /// </summary>
        private const float ShieldProtectSafetySeconds = 40f;
        private const float AnchorRadius = 3f;
        private const float AnchorBlinkSeconds = 1.5f;
        private const float AnchorPillarHeight = 2.5f;

        /// <summary>
        /// Lazy caches filled on first use and shared by every effect. Changing a shared material's
        /// color would tint all users, so per-object colors go through renderer colors or property
        /// blocks.
        /// </summary>
        private static Shader _shader;
        private static Material _lineMat;
        private static Material _flameMat;
        private static Mesh _disc;
        private static readonly Dictionary<PrimitiveType, Mesh> Prims = new Dictionary<PrimitiveType, Mesh>();

        // ---------- 脚手架 ----------

        internal static Material NewMat(Color c)
        {
            // The shader is looked up once. Later calls only create a new Material with the given
            // color.
            if (_shader == null) _shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            return new Material(_shader) { color = c };
        }

        internal static Material LineMat() { return _lineMat != null ? _lineMat : (_lineMat = NewMat(Color.white)); }
        internal static Material FlameMat() { return _flameMat != null ? _flameMat : (_flameMat = NewMat(Flame)); }

        /// 单位半径实心圆盘（中心扇 + 40 段）。
        internal static Mesh DiscMesh()
        {
            // Vertex 0 stays at the origin as the fan centre. Rim vertices 1..40 sit on the unit
            // circle in the XZ plane.
            if (_disc != null) return _disc;
            var verts = new Vector3[Segments + 1];
            var tris = new int[Segments * 3];
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                tris[i * 3] = 0;
                // Triangles go centre, next, current. This is clockwise seen from above, which
                // Unity treats as front-facing, so the disc faces +Y. The modulo closes the fan:
                // at i = 39, (40 % 40) + 1 = 1, which joins back to the first rim vertex.
                tris[i * 3 + 1] = (i + 1) % Segments + 1;
                tris[i * 3 + 2] = i + 1;
            }
            _disc = new Mesh { name = "Rift_PlainsDisc", vertices = verts, triangles = tris };
            _disc.RecalculateBounds();
            return _disc;
        }

        /// 临时造一个原版图元取其网格并缓存（造完立刻销毁实体）。
        internal static Mesh PrimMesh(PrimitiveType type)
        {
            Mesh cached;
            // The null check also catches a cached mesh that was destroyed, and builds a new one
            // in that case.
            if (Prims.TryGetValue(type, out cached) && cached != null) return cached;
            var go = GameObject.CreatePrimitive(type);
            cached = go.GetComponent<MeshFilter>().sharedMesh;
            // Only the temporary GameObject is destroyed. Its shared primitive mesh is the value
            // kept in the cache.
            Object.Destroy(go);
            Prims[type] = cached;
            return cached;
        }

        // 기본 60 m — 효과음이 들리는 거리.
        internal static bool NearLocal(Vector3 pos, float range = 60f)
        {
            var p = Player.m_localPlayer;
            // Returns false when no local player exists, so callers skip banners and sounds.
            if (p == null) return false;
            Vector3 d = p.transform.position - pos;
            // Only the horizontal X/Z distance counts, so height differences never put a player
            // out of range.
            return new Vector2(d.x, d.z).magnitude <= range;
        }

        /// 低面单位圆环（绕 +Y 法线）。
        internal static LineRenderer NewRing(Transform parent, string name, float width, Color c)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            // The points are local, so the parent's scale sets the radius. BossAnchorMark scales
            // the rim by AnchorRadius to get a 3 m ring.
            lr.useWorldSpace = false;
            lr.positionCount = Segments;
            lr.startWidth = lr.endWidth = width;
            lr.sharedMaterial = LineMat();
            lr.startColor = lr.endColor = c;
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            }
            return lr;
        }

        /// 平躺的直线：alignment=TransformZ，节点绕 X 转 90° 让线贴地。
        internal static LineRenderer NewFlatLine(Transform parent, float width, int points = 2)
        {
            var go = new GameObject("line");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // Positions are world-space points that the caller sets after creation. No color is
            // set here.
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.startWidth = lr.endWidth = width;
            lr.alignment = LineAlignment.TransformZ;
            lr.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            lr.sharedMaterial = LineMat();
            return lr;
        }

        // ---------- 事件入口 ----------

        internal static GameObject Event(MonoBehaviour host, int id, int type, Vector3 pos, float f)
        {
            // Any host that is not a BossPhaseController is ignored and yields null, as does any
            // unmatched type code.
            if (host == null) return null;
            var owner = host as BossPhaseController;
            if (owner == null) return null;
            switch (type)
            {
                case 0: return MeteorMark(owner, pos, f);
                case 1: return PlainsMeteorVFX.Fall(owner, id, pos);
                case 2: return PlainsHealZoneVFX.Show(owner, pos, f);
                case 3: return PlainsDamageZoneVFX.Show(owner, pos, f);
                case 80: case 81: case 82: case 83: case 84: return PlainsPillarsVFX.Event(owner, id, type, pos, f);
                case 30: return PlainsRotaryVFX.Begin(owner, id, pos, f);
                // The float payload is rounded to an int here, so 2.6 becomes 3.
                case 31: return PlainsRotaryVFX.Fire(owner, id, pos, Mathf.RoundToInt(f));
                case 32: PlainsRotaryVFX.End(id); return null;
                case 70: return PlainsSafeCircleVFX.Show(owner, id, pos, f, 0f);
                case 71: return PlainsEruptionVFX.Erupt(owner, id, pos, f);
                // The id doubles as a numeric argument, scaled by 1/100 here and by 1/10 in cases
                // 73 and 101. For example, id 35 passes 3.5 to CreateExpandingRing.
                case 72: return PlainsSafeCircleVFX.Show(owner, id, pos, f, id / 100f);
                case 73: return ProceduralVFX.CreateExpandingRing(owner, pos, id / 10f, f, new Color(0.45f, 0.75f, 1f, 0.9f), 0.4f, 0.1f, 0f);
                case 41: case 42: PlainsFieldVFX.SetPhase(type); return null;
                case 45: return BossAnchorMark(owner, pos, f);
                case 60: return PlainsSeekerVFX.Spawn(owner, id, pos, f);
                case 61: PlainsSeekerVFX.Move(id, pos); return null;
                case 62: return PlainsSeekerVFX.Lock(owner, id, pos, f);
                case 63: return PlainsSeekerVFX.Explode(owner, id, pos);
                case 64: PlainsSeekerVFX.Vanish(owner, id); return null;
                case 85: case 86: case 87: case 88: case 89: case 90: case 91: case 92: case 93: case 94: case 99: return PlainsRageVFX.Event(owner, id, type, pos, f);
                case 95: case 96: case 97: case 98:
                    // Protection is added only for type 95 when the phase flag is on, with true as
                    // the fallback. When type 95 has the flag off, neither branch runs. Type 98,
                    // or type 97 with id 0, removes protection. All four types still reach
                    // PlainsShieldVFX.Event afterwards.
                    if (type == 95 && Config.RiftJson.GetBool(owner.PhaseParams("shield_share"), "shieldProtectPlayers", true))
                        PlainsSafeCircleVFX.AddShieldProtection(owner, pos, f, ShieldProtectSafetySeconds);
                    else if (type == 98 || (type == 97 && id == 0)) PlainsSafeCircleVFX.RemoveShieldProtection(owner);
                    PlainsShieldVFX.Event(type, id, pos, f);
                    return null;
                case 100: return PlainsGiantMeteorVFX.Show(owner, id, pos, f);
                case 101: return ProceduralVFX.CreateExpandingRing(owner, pos, id / 10f, f, new Color(1f, 0.85f, 0.3f, 0.9f), 0.4f, 0.1f, 0f);
                // 용암 오르기(PlainsLavaFloodSkill)와 멸망의 구속(ChainsOfApocalypseSkill).
                case 111: case 112: case 113: case 114: case 115: case 116: case 117: case 118: return PlainsLavaFloodVFX.Event(owner, id, type, pos, f);
                case 120: case 121: case 122: case 123: case 124: case 125: case 126: case 127: return PlainsChainsVFX.Event(owner, id, type, pos, f);
                default: return null;
            }
        }

        // 锚点预警：中心铺一张圆盘加火环，四根短柱向上顶，闪烁后到点销毁。
        private static GameObject BossAnchorMark(BossPhaseController owner, Vector3 pos, float seconds)
        {
            // Durations are clamped to at least 1 s, so 0 or negative values still show a
            // one-second warning.
            seconds = Mathf.Max(1f, seconds);
            if (NearLocal(pos, 120f)) RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_volcano_anchor"), 5f, false);
            if (NearLocal(pos, 60f)) Audio.ProceduralAudio.PlayGroundChargeSfx(pos, seconds, 1f);

            var root = new GameObject("Rift_BossAnchor");
            // Lifting the root 0.07 m keeps the disc and rim just above the ground plane at pos.
            root.transform.position = pos + Vector3.up * 0.07f;
            var fillGo = new GameObject("fill");
            fillGo.transform.SetParent(root.transform, false);
            fillGo.transform.localScale = new Vector3(AnchorRadius, 1f, AnchorRadius);
            fillGo.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
            var fill = fillGo.AddComponent<MeshRenderer>();
            // The fill shares the white line material. Its color comes per renderer from a
            // MaterialPropertyBlock in BossAnchorRoutine, so other users of LineMat stay white.
            fill.sharedMaterial = LineMat();
            var rim = NewRing(root.transform, "rim", 0.35f, Orange);
            rim.transform.localScale = new Vector3(AnchorRadius, 1f, AnchorRadius);
            var pillars = new LineRenderer[4];
            for (int i = 0; i < pillars.Length; i++)
            {
                // Adding a half step places the pillars at 45°, 135°, 225° and 315°, between the
                // axes. They stand at 3 × 0.85 = 2.55 m from the centre.
                float a = (i * (360f / pillars.Length) + 360f / pillars.Length / 2f) * Mathf.Deg2Rad;
                var go = new GameObject("pillar");
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (AnchorRadius * 0.85f);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 2;
                lr.startWidth = 0.7f;
                lr.endWidth = 0.1f;
                lr.sharedMaterial = LineMat();
                lr.SetPosition(0, Vector3.zero);
                lr.SetPosition(1, Vector3.up * AnchorPillarHeight);
                pillars[i] = lr;
            }
            owner.StartCoroutine(BossAnchorRoutine(root, fill, rim, pillars, seconds));
            // This timer is a fallback that removes the root 4 s after the warning even if the
            // coroutine stops early, for example when the owner is disabled.
            Object.Destroy(root, seconds + 4f);
            return root;
        }

        private static IEnumerator BossAnchorRoutine(GameObject root, MeshRenderer fill, LineRenderer rim, LineRenderer[] pillars, float seconds)
        {
            var block = new MaterialPropertyBlock();
            float start = Time.time;
            // The loop also exits if the root is destroyed elsewhere, so it never touches
            // destroyed renderers.
            while (root != null && Time.time - start < seconds)
            {
                float t = Time.time - start;
                float remain = seconds - t;
                // k swings between 0 and 1. It blends the fill from Orange to DeepRed and moves
                // its alpha between 0.3 and 0.5.
                float k = 0.5f + 0.5f * Mathf.Sin(t * 4f);
                // Only in the last 1.5 s does blink toggle six times a second between full and 0.2
                // alpha. With seconds = 3, the first 1.5 s stay steady and the last 1.5 s flash.
                float blink = remain < AnchorBlinkSeconds ? (Mathf.Repeat(t * 6f, 1f) < 0.5f ? 1f : 0.2f) : 1f;
                Color c = Color.Lerp(Orange, DeepRed, k);
                block.SetColor("_Color", new Color(c.r, c.g, c.b, (0.3f + 0.2f * k) * blink));
                fill.SetPropertyBlock(block);
                rim.startColor = rim.endColor = new Color(1f, 0.55f, 0.15f, 0.9f * blink);
                for (int i = 0; i < pillars.Length; i++)
                {
                    // Each pillar's height moves between 1.75 and 2.5 m, and pillars are offset by
                    // 1.7 rad so they do not rise in step.
                    float h = AnchorPillarHeight * (0.7f + 0.3f * Mathf.Sin(t * 9f + i * 1.7f));
                    pillars[i].SetPosition(1, Vector3.up * h);
                    pillars[i].startColor = new Color(1f, 0.6f, 0.15f, 0.9f * blink);
                    pillars[i].endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
                }
                yield return null;
            }
            // This ends the warning on time. The delayed Destroy from BossAnchorMark then has
            // nothing left to remove.
            if (root != null) Object.Destroy(root);
        }

        // 陨石落点标记：地面爆发圈，半径取自阶段参数。
        private static GameObject MeteorMark(BossPhaseController owner, Vector3 pos, float warn)
        {
            // The mark radius comes from the meteor_fall phase parameters, with 3.5 as the
            // fallback, and the warn time sets the length of the ground burst.
            float r = (float)Config.RiftJson.GetNum(owner.PhaseParams("meteor_fall"), "markRadius", 3.5);
            // The charge sound uses a tighter 30 m range than the anchor's 60 m.
            if (NearLocal(pos, 30f)) Audio.ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
            return ProceduralVFX.CreateGroundBurst(owner, pos, r, Orange, new Color(1f, 0.85f, 0.4f, 1f), warn);
        }
    }
}
