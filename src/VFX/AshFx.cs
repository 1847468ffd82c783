/*
 * Puts short-lived ember and fire visuals on the floor and animates them. AshView is a timer
 * component: each frame it passes age and lifetime to a callback, removes its GameObject once the
 * lifetime ends, and then destroys the meshes it was given. AshFx holds the shared colours and
 * builds the parts: shadowless mesh children with the line material, discs, rings and flat fan
 * meshes, plus tinting through one shared property block. AshBeaconView builds a beacon on the
 * floor surface, using an AshBrazier bundle when one can be made and primitive shapes otherwise.
 * Callers feed it a charge ratio and a lit flag, and Refresh redraws from those values every
 * frame.
 */
using System;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    internal sealed class AshView : MonoBehaviour
    {
        private float _start;
        private float _life;
        private Action<float, float> _onUpdate;
        private Mesh[] _ownedMeshes;

        internal static AshView Attach(GameObject go, float life, Action<float, float> onUpdate, params Mesh[] ownedMeshes)
        {
            AshView v = go.AddComponent<AshView>();
            v._start = Time.time;
            // A zero or negative life is raised to 0.05 s, so the view always survives briefly and
            // Update never divides by or compares against a non-positive lifetime.
            v._life = Mathf.Max(0.05f, life);
            v._onUpdate = onUpdate;
            v._ownedMeshes = ownedMeshes;
            return v;
        }

        private void Update()
        {
            float age = Time.time - _start;
            if (age >= _life)
            {
                Destroy(gameObject);
                return;
            }
            // The callback only ever sees an age in [0, life), because the frame where age reaches
            // life destroys the object before invoking.
            _onUpdate?.Invoke(age, _life);
        }

        /// <summary>
        /// The view owns the meshes passed to Attach and destroys them with the object, so callers
        /// must not keep using them afterwards.
        /// </summary>
        private void OnDestroy()
        {
            if (_ownedMeshes == null) return;
            foreach (Mesh m in _ownedMeshes)
                if (m != null) Destroy(m);
        }
    }

    internal static class AshFx
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// One static block serves every renderer. Tint first reads the renderer's current block so
        /// its other properties are kept, then overwrites only _Color.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        internal static readonly Color Ember = new Color(1f, 0.42f, 0.08f, 1f);
        internal static readonly Color Flame = new Color(1f, 0.62f, 0.15f, 1f);
        internal static readonly Color Red = new Color(0.95f, 0.15f, 0.05f, 1f);
        internal static readonly Color Cold = new Color(0.26f, 0.23f, 0.22f, 1f);
        internal static readonly Color Green = new Color(0.45f, 1f, 0.55f, 1f);

        internal static void Tint(Renderer r, Color c)
        {
            if (r == null) return;
            r.GetPropertyBlock(Block);
            Block.SetColor(ColorId, c);
            r.SetPropertyBlock(Block);
        }

        internal static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        internal static MeshRenderer Shape(Transform parent, string name, Mesh mesh, Vector3 localPos, Vector3 localScale)
        {
            GameObject go = new GameObject(name);
            // worldPositionStays is false, so localPos and localScale are taken relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = PlainsVFX.LineMat();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        internal static MeshRenderer Disc(Transform parent, string name, float radius, float height)
            => Shape(parent, name, PlainsVFX.DiscMesh(), new Vector3(0f, height, 0f), new Vector3(radius, 1f, radius));

        internal static LineRenderer Ring(Transform parent, string name, float radius, float width, Color c, float height = 0.05f)
        {
            LineRenderer lr = PlainsVFX.NewRing(parent, name, width, c);
            lr.transform.localPosition = new Vector3(0f, height, 0f);
            lr.transform.localScale = new Vector3(radius, 1f, radius);
            return lr;
        }

        /// <summary>
        /// Builds a flat sector in the XZ plane with angles in radians. It has one centre vertex
        /// plus segments+1 rim vertices evenly spaced from a0 to a1. Example: segments 4 gives 6
        /// vertices and 12 triangle indices. Each triangle is (0, i+2, i+1), which winds clockwise
        /// seen from above when a1 &gt; a0, so the fan faces up.
        /// </summary>
        internal static Mesh FanMesh(float radius, float a0, float a1, int segments)
        {
            Vector3[] v = new Vector3[segments + 2];
            int[] t = new int[segments * 3];
            v[0] = Vector3.zero;
            for (int i = 0; i <= segments; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)segments);
                v[i + 1] = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            }
            for (int i = 0; i < segments; i++)
            {
                t[i * 3] = 0;
                t[i * 3 + 1] = i + 2;
                t[i * 3 + 2] = i + 1;
            }
            Mesh m = new Mesh { name = "Rift_AshFan", vertices = v, triangles = t };
            m.RecalculateBounds();
            return m;
        }
    }

    internal sealed class AshBeaconView : MonoBehaviour
    {
        private MeshRenderer _pillar;
        private MeshRenderer _flame;
        private MeshRenderer _fill;
        private LineRenderer _ring;
        private float _radius;
        private bool _lit;
        private float _ratio = -1f; // -1=대기, 0~1=충전
        private AshBrazier _brazier;   // P3 지역 화로 묶음 — 있으면 아래 도형 대신 이 묶음이 그린다

        internal static AshBeaconView Create(Vector3 pos, float occupyRadius)
        {
            GameObject go = new GameObject("Rift_AshBeacon");
            // The root is snapped to the floor surface under the requested position.
            go.transform.position = FloorFx.Surface(pos);
            AshBeaconView b = go.AddComponent<AshBeaconView>();
            // The occupy radius has a floor of 0.5 so the ring and fill never collapse.
            b._radius = Mathf.Max(0.5f, occupyRadius);
            Transform t = go.transform;
            // P3 지역 화로 — 묶음이 있으면 그 묶음이 그린다. 못 만들면 아래 도형으로 간다.
            b._brazier = AshBrazier.Spawn(t, b._radius);
            // When the brazier bundle exists, the primitive fields stay null. Refresh must check
            // _brazier before touching them.
            if (b._brazier != null)
            {
                b.Refresh(0f);
                // The beacon removes itself after 150 s whatever its state, on both paths.
                UnityEngine.Object.Destroy(go, 150f);
                return b;
            }
            b._pillar = AshFx.Shape(t, "pillar", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
                new Vector3(0f, 1.2f, 0f), new Vector3(0.8f, 1.2f, 0.8f));
            b._flame = AshFx.Shape(t, "flame", PlainsVFX.PrimMesh(PrimitiveType.Sphere),
                new Vector3(0f, 2.8f, 0f), new Vector3(1.1f, 1.6f, 1.1f));
            b._flame.enabled = false;
            b._fill = AshFx.Disc(t, "fill", b._radius, 0.15f);
            b._ring = AshFx.Ring(t, "ring", b._radius, 0.18f, AshFx.WithAlpha(AshFx.Flame, 0.9f), 0.17f);
            b.Refresh(0f);
            UnityEngine.Object.Destroy(go, 150f);
            return b;
        }

        /// <summary>
        /// The ratio is stored as given. Refresh ignores it once the beacon is lit and clamps it
        /// only when drawing the fill.
        /// </summary>
        internal void SetOccupied(float ratio) { _ratio = ratio; }

        internal void SetLit()
        {
            // Ignite runs only on the first unlit-to-lit change, so repeated SetLit calls do not
            // re-ignite the brazier.
            if (!_lit && _brazier != null) _brazier.Ignite();
            _lit = true;
            _ratio = -1f;
        }

        private void Update() => Refresh(Time.time);

        private void Refresh(float time)
        {
            if (_brazier != null)
            {
                // A lit beacon passes -1 so the brazier never shows charge progress after
                // lighting.
                _brazier.Apply(_lit ? -1f : _ratio, _lit, 1f, time);
                return;
            }
            // The charging look needs a non-negative ratio and an unlit beacon. Lit shows a faint
            // flame ring at alpha 0.35, charging a green ring, idle an ember ring, both at 0.9.
            bool cap = _ratio >= 0f && !_lit;
            Color ringColor = _lit ? AshFx.Flame : (cap ? AshFx.Green : AshFx.Ember);
            _ring.startColor = _ring.endColor = AshFx.WithAlpha(ringColor, _lit ? 0.35f : 0.9f);
            _fill.enabled = cap;
            if (cap)
            {
                // The fill grows with the ratio. Example: radius 4 and ratio 0.5 give a fill scale
                // of 2. Ratios above 1 are clamped, so the fill never passes the ring.
                float f = Mathf.Clamp01(_ratio);
                _fill.transform.localScale = new Vector3(_radius * f, 1f, _radius * f);
                AshFx.Tint(_fill, AshFx.WithAlpha(AshFx.Green, 0.35f));
            }
            AshFx.Tint(_pillar, _lit ? AshFx.Ember : AshFx.Cold);
            _flame.enabled = _lit;
            if (_lit)
            {
                // The two sines at 11 and 23 rad/s keep k within 0.72 to 1.28, scaling the flame
                // around its base size.
                float k = 1f + 0.18f * Mathf.Sin(time * 11f) + 0.10f * Mathf.Sin(time * 23f); // Ash Kingdom 화로 흔들림
                _flame.transform.localScale = new Vector3(1.1f * k, 1.6f * k, 1.1f * k);
                AshFx.Tint(_flame, AshFx.WithAlpha(AshFx.Flame, 0.85f));
            }
        }
    }
}
