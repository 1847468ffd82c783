/*
 * Builds and animates the visuals for the poison-jar encounter: a jar head, thrown jars, impact
 * and explosion effects, bomb marks with chain links, a giant jar and pressure plates. Each
 * builder asks SwampBundle for a named prefab and, when that returns null, assembles a stand-alone
 * equivalent from primitives, looped line rings and particle systems. A Bundle or _bundle flag
 * records which path ran, so the later setters know whether to drive shader properties on the
 * prefab or transforms and colours on the primitives. Mat and ChildMat route material instances
 * through SwampMaterialTrack on a chosen root object. Short-lived objects end through delayed
 * Destroy calls or a coroutine run on the BossPhaseController passed in, while GiantJarView and
 * PlateView animate themselves each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Poison Jar visuals for the setpiece jar objects.
    /// Each builder prefers its bundled prefab (Rift_Jar*) and falls back to a primitive
    /// layout when the bundle is absent, so the encounter stands alone without the asset pack.
    /// Every material instance is tracked on its root object.
    /// </summary>
    internal static class SwampJarPrefabVFX
    {
        /// <summary>
        /// Property IDs are looked up once here so the per-frame setters pass ints instead of
        /// strings.
        /// </summary>
        internal static readonly int Color_ = Shader.PropertyToID("_Color");
        internal static readonly int Intensity_ = Shader.PropertyToID("_Intensity");
        internal static readonly int Fill_ = Shader.PropertyToID("_Fill");
        internal static readonly int GlowColor_ = Shader.PropertyToID("_GlowColor");
        /// <summary>
        /// Shared palette. Other code builds variants by copying the rgb of one of these and giving
        /// it a new alpha.
        /// </summary>
        internal static readonly Color Bronze = new Color(0.35f, 0.30f, 0.15f, 1f);
        internal static readonly Color Green = new Color(0.45f, 0.9f, 0.4f, 1f);
        internal static readonly Color Purple = new Color(0.62f, 0.3f, 0.95f, 1f);
        internal static readonly Color Yellow = new Color(1f, 0.88f, 0.35f, 1f);
        internal static readonly Color Glass = new Color(0.72f, 0.55f, 0.95f, 0.35f);
        internal static readonly Color LiquidPurple = new Color(0.45f, 0.15f, 0.8f, 0.85f);

        /// <summary>
        /// Loaded lazily by Text on its first call and then shared by every label.
        /// </summary>
        private static Font _font;

        /// <summary>
        /// Adds a SwampMaterialTrack to the root on the first call for that root, then appends to
        /// its Materials. The material is returned so Mat can wrap the creation in one expression.
        /// </summary>
        internal static Material Track(GameObject root, Material m)
        {
            var track = root.GetComponent<SwampMaterialTrack>();
            if (track == null) track = root.AddComponent<SwampMaterialTrack>();
            track.Materials.Add(m);
            return m;
        }

        /// <summary>
        /// The root passed here owns the tracking, and it can differ from the object the material
        /// ends up on. For example, HeadJar tracks on host while parenting the parts under model.
        /// </summary>
        internal static Material Mat(GameObject root, Color c) => Track(root, MistVFX.NewMat(c));

        /// <summary>
        /// Null materials and shaders without the property are skipped. The same call can therefore
        /// target bundle shaders and fallback materials without checking which one is in use.
        /// </summary>
        internal static void SetCol(Material m, Color c)
        {
            if (m != null && m.HasProperty(Color_)) m.SetColor(Color_, c);
        }

        /// <summary>
        /// Same guard as SetCol. A missing child material (null from ChildMat) or a shader without
        /// the given ID makes this a no-op.
        /// </summary>
        internal static void SetFloat(Material m, int id, float v)
        {
            if (m != null && m.HasProperty(id)) m.SetFloat(id, v);
        }

        /// <summary>Material of a named child renderer; instance is tracked.</summary>
        internal static Material ChildMat(GameObject root, string child)
        {
            // Transform.Find with a plain name looks only at direct children. A missing child or
            // one without a Renderer yields null, and the setters above then ignore it.
            var t = root.transform.Find(child);
            var r = t != null ? t.GetComponent<Renderer>() : null;
            return r != null ? SwampMaterialTrack.Instance(root, r) : null;
        }

        internal static void SetChildActive(GameObject root, string child, bool on)
        {
            // A missing child is silently ignored, so prefabs that lack the named part still work.
            var t = root.transform.Find(child);
            if (t != null) t.gameObject.SetActive(on);
        }

        /// <summary>
        /// Creates a decorative primitive. Its material is tracked on trackRoot, while the object
        /// itself is parented to parent.
        /// </summary>
        internal static GameObject Prim(GameObject trackRoot, Transform parent, PrimitiveType type,
            string name, Color c, Vector3 localPos, Vector3 localScale, out Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // The default collider is removed so the decoration never blocks or triggers anything.
            // Object.Destroy takes effect later in the frame, not immediately.
            if (col != null) UnityEngine.Object.Destroy(col);
            // The false argument keeps local values, so localPos and localScale are measured from
            // the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            mat = Mat(trackRoot, c);
            // Assigning sharedMaterial uses the tracked instance directly. Reading
            // renderer.material would create a further, untracked copy.
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Draws a closed 32-point circle in the parent's local XZ plane at height y. loop joins
        /// the last point back to the first, and useWorldSpace false makes the ring follow the
        /// parent.
        /// </summary>
        internal static LineRenderer Ring(Transform parent, string name, float radius, float width, Color c, float y)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.useWorldSpace = false;
            lr.positionCount = 32;
            lr.startWidth = lr.endWidth = width;
            lr.sharedMaterial = MistVFX.LineMat();
            lr.startColor = lr.endColor = c;
            for (int i = 0; i < 32; i++)
            {
                // The angle steps by 2π/32. For example, i = 8 gives π/2, so the point is (0, 0,
                // radius).
                float ang = i / 32f * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(ang) * radius, 0f, Mathf.Sin(ang) * radius));
            }
            return lr;
        }

        /// <summary>
        /// The font is drawn at size 100, and the scale argument shrinks it on the transform. With
        /// the LowerCenter anchor, localPos marks the bottom middle of the text, so the text rises
        /// above that point.
        /// </summary>
        internal static TextMesh Text(Transform parent, string name, float scale, Vector3 localPos)
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * scale;
            var tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            tm.fontSize = 100;
            tm.anchor = TextAnchor.LowerCenter;
            tm.alignment = TextAlignment.Center;
            // The font's own material carries the glyph atlas, so without it the TextMesh would
            // not show readable glyphs.
            go.GetComponent<MeshRenderer>().sharedMaterial = _font.material;
            return tm;
        }

        /// <summary>
        /// Copies the main camera's rotation so the text stays parallel to the screen. With no main
        /// camera the rotation is left unchanged.
        /// </summary>
        internal static void Billboard(Transform t)
        {
            var cam = Camera.main;
            if (cam != null) t.rotation = cam.transform.rotation;
        }

        /// <summary>
        /// One-shot particle burst. Rate over time is zeroed so only the count particles emitted
        /// below appear. The last argument is raised to at least 8, so a count of 5 passes 8.
        /// Nothing here destroys the system; Impact and Explode remove it with their timed root.
        /// </summary>
        internal static void Burst(Transform parent, Vector3 localPos, Color color, int count,
            float speed, float life, float size)
        {
            var ps = MistVFX.NewParticles(parent, "burst", localPos, Vector3.zero, color,
                size * 0.5f, size, life, 0f, speed, ParticleSystemShapeType.Sphere, 0.3f, 0.2f,
                true, Mathf.Max(8, count));
            var em = ps.emission;
            em.rateOverTime = 0f;
            ps.Emit(count);
        }

        // ---------------------------------------------------------------------
        // Bundle-or-fallback helpers
        // ---------------------------------------------------------------------

        /// <summary>Jar head parts. _Fill drives the rising liquid.</summary>
        internal sealed class HeadParts
        {
            /// <summary>
            /// Which fields get filled depends on the path. Body, Liquid and Ring come from child
            /// renderers in the bundle path, and the Ring material stays null in the fallback.
            /// LiquidT and RingLine are fallback only, FullGlow and CountAnchor exist in both, and
            /// FillSplash, FullBurst and FullBeam are bundle only.
            /// </summary>
            internal GameObject Root;
            internal Material Body, Liquid, Ring;
            internal Transform LiquidT;
            internal LineRenderer RingLine;
            internal GameObject FullGlow;
            internal GameObject FillSplash;
            // 꽉 참 연출(번들 전용, 없으면 null — 호출부가 절차적 폭발로 대신한다).
            internal GameObject FullBurst;
            internal GameObject FullBeam;
            // 붓기 횟수 숫자를 둘 자리(구 번들에는 없다).
            internal Transform CountAnchor;
            /// <summary>
            /// SetHeadFill branches on this: the shader _Fill when true, the liquid transform when
            /// false.
            /// </summary>
            internal bool Bundle;
        }

        /// <summary>
        /// Builds the jar head under host. Both paths name the model Rift_JarHeadModel, and each
        /// effect child starts hidden.
        /// </summary>
        internal static HeadParts HeadJar(GameObject host)
        {
            var p = new HeadParts();
            var prefab = SwampBundle.Get("Rift_JarHead");
            if (prefab != null)
            {
                var go = UnityEngine.Object.Instantiate(prefab, host.transform);
                go.transform.localPosition = Vector3.zero;
                go.name = "Rift_JarHeadModel";
                p.Root = go;
                p.Bundle = true;
                p.Body = ChildMat(go, "Body");
                p.Liquid = ChildMat(go, "Liquid");
                p.Ring = ChildMat(go, "Ring");
                // Optional effect children are stored if present and switched off at once, so
                // callers reveal them only on the matching event.
                p.FullGlow = go.transform.Find("FullGlow") != null ? go.transform.Find("FullGlow").gameObject : null;
                if (p.FullGlow != null) p.FullGlow.SetActive(false);
                p.FillSplash = go.transform.Find("FillSplash") != null ? go.transform.Find("FillSplash").gameObject : null;
                if (p.FillSplash != null) p.FillSplash.SetActive(false);
                p.FullBurst = go.transform.Find("FullBurst") != null ? go.transform.Find("FullBurst").gameObject : null;
                if (p.FullBurst != null) p.FullBurst.SetActive(false);
                p.FullBeam = go.transform.Find("FullBeam") != null ? go.transform.Find("FullBeam").gameObject : null;
                if (p.FullBeam != null) p.FullBeam.SetActive(false);
                p.CountAnchor = go.transform.Find("CountAnchor");
                // The Pour child is hidden but not stored in HeadParts.
                SetChildActive(go, "Pour", false);
                return p;
            }
            var model = new GameObject("Rift_JarHeadModel");
            model.transform.SetParent(host.transform, false);
            p.Root = model;
            // Fallback parts track their materials on host, not on model.
            Prim(host, model.transform, PrimitiveType.Sphere, "Body", Glass, new Vector3(0f, 0.25f, 0f), Vector3.one * 0.38f, out p.Body);
            Prim(host, model.transform, PrimitiveType.Cylinder, "Neck", Glass, new Vector3(0f, 0.47f, 0f), new Vector3(0.14f, 0.05f, 0.14f), out _);
            // The liquid starts as a flat disc 0.01 high, which is the same height SetHeadFill
            // gives at zero fill. Its position is set by the first SetHeadFill call.
            var liq = Prim(host, model.transform, PrimitiveType.Sphere, "Liquid", LiquidPurple, new Vector3(0f, 0.25f, 0f), new Vector3(0.33f, 0.01f, 0.33f), out p.Liquid);
            p.LiquidT = liq.transform;
            p.RingLine = Ring(model.transform, "Ring", 0.45f, 0.04f, new Color(Yellow.r, Yellow.g, Yellow.b, 0.7f), 0.05f);
            // The return value is discarded, so the glow is fetched back by name on the next line.
            Prim(host, model.transform, PrimitiveType.Sphere, "FullGlow", new Color(Purple.r, Purple.g, Purple.b, 0.3f), new Vector3(0f, 0.25f, 0f), Vector3.one * 0.6f, out _);
            p.FullGlow = model.transform.Find("FullGlow").gameObject;
            p.FullGlow.SetActive(false);
            // 붓기 횟수 자리 — HeadJarView 가 매 프레임 옮기므로 빈 자리면 된다.
            p.CountAnchor = new GameObject("CountAnchor").transform;
            p.CountAnchor.SetParent(model.transform, false);
            return p;
        }

        /// <summary>_Fill 0..1: liquid rises from empty to full.</summary>
        internal static void SetHeadFill(HeadParts p, float v)
        {
            // Out-of-range input is clamped, so 1.4 acts as full and -0.2 as empty.
            v = Mathf.Clamp01(v);
            if (p.Bundle)
            {
                // In the bundle path the shader does the rising. Only the _Fill value is written
                // to the liquid and ring materials.
                SetFloat(p.Liquid, Fill_, v);
                SetFloat(p.Ring, Fill_, v);
                return;
            }
            if (p.LiquidT != null)
            {
                // The disc thickens and its centre rises with v. v = 0 gives height 0.01 at y
                // 0.08, v = 0.5 gives 0.165 at y 0.165, and v = 1 gives a 0.33 sphere at y 0.25,
                // which is the body centre.
                p.LiquidT.localScale = new Vector3(0.33f, Mathf.Max(0.01f, 0.33f * v), 0.33f);
                p.LiquidT.localPosition = new Vector3(0f, 0.08f + 0.17f * v, 0f);
            }
        }

        /// <summary>Thrown jar lobbed from <paramref name="from"/> to the boss over <paramref name="flight"/> seconds, spinning.</summary>
        internal static GameObject Projectile(BossPhaseController owner, Vector3 from, float flight, float scale)
        {
            // The root is placed at from, and the coroutine moves it and destroys it when the
            // flight ends. The prefab is scaled by 0.8 × scale. The fallback sphere uses 2.4 × 0.8
            // × scale, so scale 1 gives 1.92, and it trails purple fading to transparent green.
            var go = new GameObject("Rift_JarProjectile");
            go.transform.position = from;
            var prefab = SwampBundle.Get("Rift_JarProjectile");
            if (prefab != null)
            {
                var body = UnityEngine.Object.Instantiate(prefab, go.transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localScale = Vector3.one * scale * 0.8f;
            }
            else
            {
                Prim(go, go.transform, PrimitiveType.Sphere, "Body", Bronze, Vector3.zero, Vector3.one * 2.4f * scale * 0.8f, out _);
                var tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.6f;
                tr.startWidth = 1.2f * scale;
                tr.endWidth = 0f;
                tr.sharedMaterial = MistVFX.LineMat();
                tr.startColor = new Color(Purple.r, Purple.g, Purple.b, 0.8f);
                tr.endColor = new Color(Green.r, Green.g, Green.b, 0f);
            }
            // Flight is floored at 0.2 s so the routine never divides by zero.
            owner.StartCoroutine(ProjectileRoutine(owner, go, from, Mathf.Max(0.2f, flight)));
            return go;
        }

        private static IEnumerator ProjectileRoutine(BossPhaseController owner, GameObject go, Vector3 from, float flight)
        {
            float t = 0f;
            // The loop stops once the flight time has passed, or once the projectile or its owner
            // has been destroyed (Unity null).
            while (t < flight && go != null && owner != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / flight);
                var boss = owner.Boss;
                // The target is recomputed every frame, so the jar follows a moving boss, aiming
                // 60% of the way up its height. With no boss the target is from, so the jar rises
                // and falls back in place.
                var target = boss != null ? boss.transform.position + Vector3.up * boss.GetHeight() * 0.6f : from;
                var p = Vector3.Lerp(from, target, k);
                // The arc height follows sin(kπ): zero at both ends and 6 units at k = 0.5.
                p.y += Mathf.Sin(k * Mathf.PI) * 6f; // lob arc
                go.transform.position = p;
                // The spin is 90° per second about X and 60° per second about Y, scaled by frame
                // time.
                go.transform.Rotate(90f * Time.deltaTime, 60f * Time.deltaTime, 0f);
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        /// <summary>Jar impact burst: expanding rings + bursts, at <paramref name="pos"/>.</summary>
        internal static GameObject Impact(BossPhaseController owner, Vector3 pos)
        {
            // Both paths end with a 4 s timed destroy of root, which takes every child with it.
            // The prefab is spawned in world space with no parent.
            var prefab = SwampBundle.Get("Rift_JarImpact");
            GameObject root;
            if (prefab != null)
            {
                root = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            }
            else
            {
                root = new GameObject("Rift_JarImpact");
                root.transform.position = pos;
                // The rings are reparented so they die with root. Parent keeps their world
                // position and accepts a null ring.
                Parent(root, ProceduralVFX.CreateExpandingRing(owner, pos, 0.5f, 7f,
                    new Color(Purple.r, Purple.g, Purple.b, 0.9f), 0.7f, 0f, 0f));
                Parent(root, ProceduralVFX.CreateExpandingRing(owner, pos, 0.3f, 4.5f,
                    new Color(Green.r, Green.g, Green.b, 0.9f), 0.5f, 0f, 0f));
                Burst(root.transform, Vector3.zero, Purple, 40, 6f, 1.2f, 0.6f);
                Burst(root.transform, Vector3.zero, Green, 30, 4f, 1.2f, 0.5f);
            }
            UnityEngine.Object.Destroy(root, 4f);
            return root;
        }

        /// <summary>Jar burst: green explosion centred on <paramref name="pos"/>.</summary>
        internal static GameObject Explode(BossPhaseController owner, Vector3 pos)
        {
            // The prefab is enlarged 1.5× and the whole effect is removed after 3 s. The fallback
            // is a small green ring plus green and brown bursts 0.5 units up.
            var prefab = SwampBundle.Get("Rift_JarExplode");
            GameObject root;
            if (prefab != null)
            {
                root = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                root.transform.localScale = Vector3.one * 1.5f;
            }
            else
            {
                root = new GameObject("Rift_JarExplode");
                root.transform.position = pos;
                Parent(root, ProceduralVFX.CreateExpandingRing(owner, pos, 0.3f, 1.5f,
                    new Color(Green.r, Green.g, Green.b, 0.9f), 0.5f, 0.1f, 0f));
                Burst(root.transform, Vector3.up * 0.5f, Green, 30, 3.5f, 1f, 0.5f);
                Burst(root.transform, Vector3.up * 0.5f, new Color(0.5f, 0.35f, 0.2f, 1f), 12, 3f, 1f, 0.3f);
            }
            UnityEngine.Object.Destroy(root, 3f);
            return root;
        }

        /// <summary>
        /// Reparents while keeping world position. A null child is ignored.
        /// </summary>
        private static void Parent(GameObject root, GameObject child)
        {
            if (child != null) child.transform.SetParent(root.transform, true);
        }

        // ---------------------------------------------------------------------
        // Bomb mark (Jar Bomb) and chain-link visuals
        // ---------------------------------------------------------------------

        internal sealed class MarkParts
        {
            /// <summary>
            /// RingLine is set only in the fallback path. Bundle selects the PulseMark branch.
            /// </summary>
            internal GameObject Root;
            internal Material Bomb;
            internal LineRenderer RingLine;
            internal bool Bundle;
        }

        /// <summary>
        /// Places a bomb mark at localPos under parent. In the bundle path the material is tracked
        /// on the mark itself through ChildMat, and its Transfer child starts hidden. In the
        /// fallback path it is tracked on trackRoot.
        /// </summary>
        internal static MarkParts BombMark(GameObject trackRoot, Transform parent, Vector3 localPos)
        {
            var p = new MarkParts();
            var prefab = SwampBundle.Get("Rift_JarBombMark");
            if (prefab != null)
            {
                p.Root = UnityEngine.Object.Instantiate(prefab, parent);
                p.Root.transform.localPosition = localPos;
                p.Bundle = true;
                p.Bomb = ChildMat(p.Root, "Bomb");
                SetChildActive(p.Root, "Transfer", false);
                return p;
            }
            var root = new GameObject("Rift_JarBombMark");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;
            p.Root = root;
            Prim(trackRoot, root.transform, PrimitiveType.Sphere, "Bomb", new Color(0.08f, 0.06f, 0.1f, 0.95f), Vector3.zero, Vector3.one * 0.45f, out p.Bomb);
            p.RingLine = Ring(root.transform, "Ring", 0.5f, 0.04f, new Color(Yellow.r, Yellow.g, Yellow.b, 0.9f), 0f);
            return p;
        }

        /// <summary>
        /// beat swings 0..1 at an angular speed blended from 4 to 16 rad/s by urgency, which Lerp
        /// clamps to 0..1. The bundle intensity runs from 1 to 2.2. The fallback colour moves from
        /// near-black toward red by beat × urgency, so urgency 0 stays dark and urgency 0.5 reaches
        /// at most halfway.
        /// </summary>
        internal static void PulseMark(MarkParts m, float t, float urgency)
        {
            float beat = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(4f, 16f, urgency));
            if (m.Bundle) SetFloat(m.Bomb, Intensity_, 1f + 1.2f * beat);
            else SetCol(m.Bomb, Color.Lerp(new Color(0.08f, 0.06f, 0.1f, 0.95f), new Color(0.7f, 0.1f, 0.15f, 0.95f), beat * urgency));
        }

        /// <summary>Brief transfer-link flash between chained bombs; destroyed after 0.4 s.</summary>
        internal static GameObject Link(Vector3 from, Vector3 to)
        {
            // The bundle link sits at from, faces to, and has its z scale set to the distance, so
            // endpoints 3 units apart give z scale 3.
            var prefab = SwampBundle.Get("Rift_JarBombLink");
            GameObject go;
            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.identity);
                var d = to - from;
                // Rotation is skipped for near-coincident points, because LookRotation needs a
                // non-zero direction.
                if (d.sqrMagnitude > 0.0001f) go.transform.rotation = Quaternion.LookRotation(d);
                go.transform.localScale = new Vector3(1f, 1f, d.magnitude);
            }
            else
            {
                go = new GameObject("Rift_JarBombLink");
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 6;
                lr.startWidth = lr.endWidth = 0.12f;
                lr.sharedMaterial = MistVFX.LineMat();
                lr.startColor = lr.endColor = new Color(Green.r, Green.g, Green.b, 0.95f);
                // Six points at t = i/5 keep the ends exactly on from and to. Only the four inner
                // points are jittered, by up to 0.25 units each.
                for (int i = 0; i < 6; i++)
                {
                    var pos = Vector3.Lerp(from, to, i / 5f);
                    if (i > 0 && i < 5) pos += UnityEngine.Random.insideUnitSphere * 0.25f; // zigzag arc
                    lr.SetPosition(i, pos);
                }
            }
            // Both paths vanish after 0.4 s, so callers need not clean up.
            UnityEngine.Object.Destroy(go, 0.4f);
            return go;
        }

        // ---------------------------------------------------------------------
        // Giant Jar and plate/rune
        // ---------------------------------------------------------------------

        /// <summary>Giant jar with fill progress and a "count/required" label on top.</summary>
        internal sealed class GiantJarView : MonoBehaviour
        {
            /// <summary>
            /// World position where jars are poured in. It is computed once during building and not
            /// updated if the jar moves.
            /// </summary>
            internal Vector3 Mouth;
            /// <summary>
            /// Zero turns off the keepout pushes in Update.
            /// </summary>
            internal float KeepoutRadius;

            /// <summary>
            /// Next Time.time at which a keepout push is allowed.
            /// </summary>
            private float _nextKeep;
            /// <summary>
            /// Fill ratio 0..1 from the latest SetProgress call.
            /// </summary>
            private float _fill;
            private bool _bundle, _charged, _launched;
            private Material _body, _chargeLiquid, _gauge;
            private GameObject _aura;
            private ParticleSystem _ooze;
            private TextMesh _count, _plates;
            private Material _glowMat;
            private float _t;
            /// <summary>
            /// Size factor relative to a radius of 1.2, which corresponds to scale 1.
            /// </summary>
            private float _scale = 1f;

            internal static GiantJarView Create(Vector3 pos, float radius)
            {
                var go = new GameObject("Rift_GiantJar");
                go.transform.position = pos;
                var view = go.AddComponent<GiantJarView>();
                // Floored at 0.1, so a tiny radius never collapses the jar. Radius 2.4 gives scale
                // 2.
                view._scale = Mathf.Max(0.1f, radius / 1.2f);
                var prefab = SwampBundle.Get("Rift_GiantJar");
                if (prefab != null) view.BuildBundle(go, prefab);
                else view.BuildProcedural(go, radius);
                // The labels stack above the jar at heights scaled by _scale. Both start empty
                // until SetProgress or SetPlateText writes to them.
                view._count = Text(go.transform, "count", 0.12f, new Vector3(0f, 3.4f * view._scale, 0f));
                view._plates = Text(go.transform, "plates", 0.09f, new Vector3(0f, 4.1f * view._scale, 0f));
                view._count.text = "";
                view._plates.text = "";
                return view;
            }

            /// <summary>
            /// The prefab model is scaled uniformly by _scale. Its Aura starts off until SetCharged
            /// turns it on.
            /// </summary>
            private void BuildBundle(GameObject go, GameObject prefab)
            {
                var body = UnityEngine.Object.Instantiate(prefab, go.transform);
                body.transform.localPosition = Vector3.zero;
                body.transform.localScale = Vector3.one * _scale;
                _bundle = true;
                _body = ChildMat(body, "Body");
                _chargeLiquid = ChildMat(body, "ChargeLiquid");
                _gauge = ChildMat(body, "Gauge");
                var ooze = body.transform.Find("Ooze");
                _ooze = ooze != null ? ooze.GetComponent<ParticleSystem>() : null;
                _aura = body.transform.Find("PurpleAura") != null ? body.transform.Find("PurpleAura").gameObject : null;
                if (_aura != null) _aura.SetActive(false);
                var mouth = body.transform.Find("Mouth");
                // The Mouth child's world position is used if present. Otherwise the point is 2.6
                // × _scale above the root, the same point the fallback path uses.
                Mouth = mouth != null ? mouth.position : go.transform.position + Vector3.up * 2.6f * _scale;
            }

            private void BuildProcedural(GameObject go, float radius)
            {
                // Geometry here grows with the raw radius, while Mouth and the collider use
                // _scale. The two agree only at radius 1.2.
                var r = radius;
                Mouth = go.transform.position + Vector3.up * 2.6f * _scale;
                Prim(go, go.transform, PrimitiveType.Sphere, "Body", Bronze,
                    new Vector3(0f, r * 1.1f, 0f), Vector3.one * r * 2f, out _body);
                Prim(go, go.transform, PrimitiveType.Cylinder, "Neck", new Color(0.3f, 0.26f, 0.13f, 1f),
                    new Vector3(0f, r * 2.35f, 0f), new Vector3(r * 0.75f, r * 0.35f, r * 0.75f), out _);
                // Three dark bands wrap the body. i = 0 and i = 2 get radius 0.82r at heights
                // 0.55r and 1.65r, and the middle one gets 1.02r at 1.1r.
                for (int i = 0; i < 3; i++)
                    Ring(go.transform, "chain" + i, r * (1.02f - 0.2f * Mathf.Abs(i - 1)), 0.07f,
                        new Color(0.15f, 0.13f, 0.1f, 1f), r * (0.55f + 0.55f * i));
                _ooze = MistVFX.NewParticles(go.transform, "ooze", new Vector3(0f, r * 2.6f, 0f),
                    new Vector3(-90f, 0f, 0f), new Color(Green.r, Green.g, Green.b, 0.7f), 0.15f, 0.4f,
                    1.6f, 14f, 1.2f, ParticleSystemShapeType.Cone, r * 0.3f, 0.1f, false, 80);
                // The aura sphere is 2.6r across, larger than the 2r body, so it encloses it. Its
                // material becomes _glowMat, which Update pulses.
                Prim(go, go.transform, PrimitiveType.Sphere, "Aura", new Color(Purple.r, Purple.g, Purple.b, 0.22f),
                    new Vector3(0f, r * 1.1f, 0f), Vector3.one * r * 2.6f, out _glowMat);
                _aura = go.transform.Find("Aura").gameObject;
                _aura.SetActive(false);
                // Only the fallback path adds a collider. The bundle prefab brings whatever it
                // contains.
                var col = go.AddComponent<CapsuleCollider>();
                col.radius = 1.1f * _scale;
                col.height = 2.6f * _scale;
                col.center = new Vector3(0f, 1.3f * _scale, 0f);
            }

            internal void SetProgress(int filled, int required)
            {
                // A required count of zero or less gives fill 0 while the label still prints both
                // numbers. For example, 3 of 4 gives 0.75 and an ooze colour 75% of the way from
                // green to purple.
                _fill = required > 0 ? Mathf.Clamp01((float)filled / required) : 0f;
                if (_count != null) _count.text = filled + "/" + required;
                var ooze = Color.Lerp(Green, Purple, _fill);
                if (_bundle)
                {
                    SetFloat(_gauge, Fill_, _fill);
                    SetFloat(_chargeLiquid, Fill_, _fill);
                    SetCol(_chargeLiquid, new Color(ooze.r, ooze.g, ooze.b, 1f));
                }
                else if (!_charged)
                    ApplyColor(ooze);
            }

            /// <summary>
            /// Tints the fallback body from bronze toward muted purple by half the fill, so even a
            /// full jar reaches only the midpoint. The ooze particle colour is set in both paths,
            /// at alpha 0.7.
            /// </summary>
            private void ApplyColor(Color ooze)
            {
                if (_body != null && !_bundle)
                    SetCol(_body, Color.Lerp(Bronze, new Color(0.45f, 0.3f, 0.5f, 1f), _fill * 0.5f));
                if (_ooze != null)
                {
                    var main = _ooze.main;
                    main.startColor = new Color(ooze.r, ooze.g, ooze.b, 0.7f);
                }
            }

            /// <summary>Charged state: purple aura and pulsing glow.</summary>
            internal void SetCharged(bool on)
            {
                // Turning the charge off restores the fill-based colour and, for the bundle,
                // resets intensity to 0.5 and the glow to green, since Update stops pulsing once
                // uncharged. The plate label is also cleared.
                _charged = on;
                if (_aura != null) _aura.SetActive(on);
                if (on)
                    ApplyColor(Purple);
                else
                    ApplyColor(Color.Lerp(Green, Purple, _fill));
                if (_bundle && _body != null && _body.HasProperty(GlowColor_))
                    _body.SetColor(GlowColor_, on ? Purple : Green);
                if (_bundle && !on) SetFloat(_body, Intensity_, 0.5f);
                if (!on && _plates != null) _plates.text = "";
            }

            /// <summary>Green ooze burst from the jar.</summary>
            internal void Spill()
            {
                if (_ooze != null)
                {
                    // Every path with an ooze system emits 40 default particles. The bundle path
                    // adds 60 hand-made ones below.
                    _ooze.Emit(40);
                    if (_bundle)
                    {
                        // applyShapeToPosition spawns the particles within the emitter's shape.
                        // Each one gets an upward speed of 3.5–6 plus a random spread of up to
                        // 1.5, all scaled by _scale.
                        var ep = new ParticleSystem.EmitParams { applyShapeToPosition = true };
                        for (int i = 0; i < 60; i++)
                        {
                            ep.velocity = (UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * UnityEngine.Random.Range(3.5f, 6f)) * _scale;
                            ep.startLifetime = UnityEngine.Random.Range(0.9f, 1.4f);
                            ep.startSize = UnityEngine.Random.Range(0.18f, 0.35f) * _scale;
                            _ooze.Emit(ep, 1);
                        }
                    }
                }
                else
                {
                    // Used when the bundle prefab has no Ooze child, so a spill is still visible.
                    Burst(transform, Vector3.up * 2.4f * _scale, Green, 40, 3f, 1.2f, 0.4f);
                }
            }

            internal void SetPlateText(string s) { if (_plates != null) _plates.text = s; }

            /// <summary>
            /// Hides every renderer except particle renderers, so ooze already emitted keeps
            /// drawing until the object is destroyed 0.5 s later. Setting _launched also stops the
            /// keepout pushes and the pulsing in Update.
            /// </summary>
            internal void Launch()
            {
                _launched = true;
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (!(r is ParticleSystemRenderer)) r.enabled = false;
                foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
                UnityEngine.Object.Destroy(gameObject, 0.5f);
            }

            private void Update()
            {
                _t += Time.deltaTime;
                // The keepout push is throttled to at most four times per second and stops once
                // the jar is launched.
                if (!_launched && KeepoutRadius > 0f && Time.time >= _nextKeep)
                {
                    _nextKeep = Time.time + 0.25f;
                    PoisonJarKeepout.Push(transform.position, KeepoutRadius);
                }
                if (_count != null) Billboard(_count.transform);
                if (_plates != null) Billboard(_plates.transform);
                if (_launched || !_charged) return;
                // Pulses at 3 rad/s, a cycle of about 2.1 s. The bundle intensity runs 1.2–1.8,
                // and the fallback aura alpha runs 0.15–0.3.
                float beat = 0.5f + 0.5f * Mathf.Sin(_t * 3f);
                if (_bundle) SetFloat(_body, Intensity_, 1.2f + 0.6f * beat);
                else if (_glowMat != null) SetCol(_glowMat, new Color(Purple.r, Purple.g, Purple.b, 0.15f + 0.15f * beat));
            }
        }

        /// <summary>Ground pressure plate with a rune ring and a label.</summary>
        internal sealed class PlateView : MonoBehaviour
        {
            /// <summary>
            /// _ring is set only in the fallback path, while _pressedFx and _all are set only in
            /// the bundle path.
            /// </summary>
            private Transform _cap;
            private Material _rune, _capMat;
            private LineRenderer _ring;
            private bool _bundle, _pressed;
            /// <summary>
            /// _fadeStart is -1 until FadeOut records a start time.
            /// </summary>
            private float _t, _fadeStart = -1f;
            private GameObject _all;
            private GameObject _pressedFx;
            private TextMesh _label;

            internal static PlateView Create(Transform parent, Vector3 pos, float radius)
            {
                var go = new GameObject("Rift_JarPlate");
                go.transform.SetParent(parent, false);
                // The plate is lifted 0.05 above pos. The world position is set after parenting,
                // so it holds whatever the parent's transform is.
                go.transform.position = pos + Vector3.up * 0.05f;
                var view = go.AddComponent<PlateView>();
                var prefab = SwampBundle.Get("Rift_JarPlate");
                if (prefab != null)
                {
                    var body = UnityEngine.Object.Instantiate(prefab, go.transform);
                    body.transform.localPosition = Vector3.zero;
                    // The prefab is scaled by radius / 0.6, so radius 0.6 keeps it at its native
                    // size and 1.2 doubles it.
                    body.transform.localScale = Vector3.one * (radius / 0.6f);
                    view._bundle = true;
                    view._cap = body.transform.Find("Cap");
                    view._rune = ChildMat(body, "Rune");
                    view._pressedFx = body.transform.Find("PressedFx") != null ? body.transform.Find("PressedFx").gameObject : null;
                    view._all = body.transform.Find("AllReady") != null ? body.transform.Find("AllReady").gameObject : null;
                    if (view._pressedFx != null) view._pressedFx.SetActive(false);
                    if (view._all != null) view._all.SetActive(false);
                }
                else
                {
                    Prim(go, go.transform, PrimitiveType.Cylinder, "Base", new Color(0.18f, 0.16f, 0.2f, 1f),
                        Vector3.zero, new Vector3(radius * 2f, 0.04f, radius * 2f), out _);
                    var cap = Prim(go, go.transform, PrimitiveType.Cylinder, "Cap", new Color(0.3f, 0.26f, 0.34f, 1f),
                        new Vector3(0f, 0.06f, 0f), new Vector3(radius * 1.7f, 0.03f, radius * 1.7f), out view._capMat);
                    view._cap = cap.transform;
                    view._ring = Ring(go.transform, "Rune", radius * 0.85f, 0.07f,
                        new Color(Purple.r, Purple.g, Purple.b, 0.5f), 0.11f);
                }
                // Both paths get the same gold, camera-facing label, which starts empty.
                view._label = Text(go.transform, "label", 0.09f, new Vector3(0f, 0.9f, 0f));
                view._label.color = new Color(1f, 0.84f, 0.2f, 1f);
                view._label.text = "";
                return view;
            }

            internal void SetPressed(bool on)
            {
                _pressed = on;
                // The cap heights follow different rules. The bundle cap rests at 0 and sinks to
                // -0.06, while the fallback cap rests at 0.06 and drops to 0, flush with the base.
                if (_cap != null) _cap.localPosition = new Vector3(0f, _bundle ? (on ? -0.06f : 0f) : (on ? 0f : 0.06f), 0f);
                if (_pressedFx != null) _pressedFx.SetActive(on);
                if (_bundle) SetFloat(_rune, Intensity_, on ? 2f : 1f);
                else if (_ring != null) _ring.startColor = _ring.endColor = on
                    ? new Color(1f, 0.85f, 1f, 1f)
                    : new Color(Purple.r, Purple.g, Purple.b, 0.5f);
            }

            /// <summary>
            /// The bundle plate restarts its AllReady child. The fallback plate turns its ring
            /// yellow, but while the plate is unpressed and not fading, the idle pulse in Update
            /// sets the ring back to purple on the next frame.
            /// </summary>
            internal void AllReady()
            {
                if (_all != null)
                {
                    _all.SetActive(false);
                    _all.SetActive(true); // restart the flash
                }
                else if (_ring != null)
                    _ring.startColor = _ring.endColor = new Color(Yellow.r, Yellow.g, Yellow.b, 1f);
            }

            internal void SetLabel(string s) { if (_label != null) _label.text = s; }

            /// <summary>
            /// Only the first call sets the start time, so repeated calls do not restart the
            /// shrink.
            /// </summary>
            internal void FadeOut()
            {
                if (_fadeStart < 0f) _fadeStart = Time.time;
            }

            private void Update()
            {
                _t += Time.deltaTime;
                if (_label != null) Billboard(_label.transform);
                // An idle fallback ring breathes between alpha 0.1 and 0.6 at 2.2 rad/s. The pulse
                // stops once the plate is pressed or starts fading.
                if (!_pressed && !_bundle && _ring != null && _fadeStart < 0f)
                {
                    float a = 0.35f + 0.25f * Mathf.Sin(_t * 2.2f);
                    _ring.startColor = _ring.endColor = new Color(Purple.r, Purple.g, Purple.b, a);
                }
                if (_fadeStart >= 0f)
                {
                    // The shrink runs over 0.5 s. After 0.25 s k is 0.5, so the plate is at half
                    // size, and at k = 1 the object is destroyed.
                    float k = Mathf.Clamp01((Time.time - _fadeStart) / 0.5f);
                    transform.localScale = Vector3.one * (1f - k);
                    if (k >= 1f) UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
    }
}
