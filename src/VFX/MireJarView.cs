/*
 * Drives a jar that floats above a mire area. The bundle path reuses an existing FloatJar child
 * and only pulses its scale. The procedural path builds a glass body, neck and liquid, then Update
 * grows the jar over the warning time, fades it after its life ends, bobs it and cycles the
 * liquid. The shared LocalFilling flag, together with the local player standing inside the radius,
 * drives both the pulse and the faster refill.
 */
using UnityEngine;
using Rift.Util;

namespace Rift.VFX
{
    // jar over the mire: scales up over the warn, bobs and refills 0→1 (0.5·(1−cos));
    // filling while standing in the zone speeds the refill up
    internal sealed class MireJarView : MonoBehaviour
    {
        /// <summary>
        /// Read by every instance each frame, but it only changes jars whose zone contains the
        /// local player.
        /// </summary>
        internal static bool LocalFilling;
        private const float Height = 1.6f;
        private const float Bob = 0.10f;
        private const float Period = 2.5f;
        private const float FadeOut = 0.6f;

        private Transform _jar;
        private Transform _liquid;
        private Vector3 _center;
        private float _radius;
        private float _warn;
        private float _life;
        private float _t;
        private float _phase;
        private float _boost;
        private bool _bundle;

        /// <summary>
        /// Adds nothing if the mire has no child named FloatJar; the child's current scale becomes
        /// the base for the fill pulse.
        /// </summary>
        internal static void AttachBundle(GameObject mire, Vector3 center, float radius)
        {
            var jar = mire.transform.Find("FloatJar");
            if (jar == null) return;
            var view = mire.AddComponent<MireJarView>();
            view._bundle = true;
            view._jar = jar;
            view._baseScale = jar.localScale;
            view._center = center;
            view._radius = radius;
        }

        /// <summary>
        /// The holder starts at zero scale, so nothing shows until Update grows it; life is warn
        /// plus active, and the fade starts after it.
        /// </summary>
        internal static void AttachProcedural(GameObject mire, Vector3 center, float radius, float warn, float active)
        {
            var holder = new GameObject("FloatJar");
            holder.transform.SetParent(mire.transform, false);
            holder.transform.position = center + Vector3.up * Height;
            SwampJarPrefabVFX.Prim(mire, holder.transform, PrimitiveType.Sphere, "Body",
                SwampJarPrefabVFX.Glass, Vector3.zero, Vector3.one * 0.6f, out _);
            SwampJarPrefabVFX.Prim(mire, holder.transform, PrimitiveType.Cylinder, "Neck",
                SwampJarPrefabVFX.Glass, new Vector3(0f, 0.32f, 0f), new Vector3(0.2f, 0.06f, 0.2f), out _);
            var liquid = SwampJarPrefabVFX.Prim(mire, holder.transform, PrimitiveType.Sphere, "Liquid",
                SwampJarPrefabVFX.LiquidPurple, new Vector3(0f, -0.24f, 0f), new Vector3(0.52f, 0.01f, 0.52f), out _);
            var view = mire.AddComponent<MireJarView>();
            view._jar = holder.transform;
            view._liquid = liquid.transform;
            view._center = center;
            view._radius = radius;
            view._warn = warn;
            view._life = warn + active;
            holder.transform.localScale = Vector3.zero;
        }

        private Vector3 _baseScale = Vector3.one;

        private void Update()
        {
            if (_jar == null) return;
            _t += Time.deltaTime;
            var p = Player.m_localPlayer;
            bool inZone = false;
            if (p != null)
            {
                var d = p.transform.position - _center;
                d.y = 0f;
                // Distance is horizontal only, so a player above or below still counts; comparing
                // squared lengths avoids a square root.
                inZone = d.sqrMagnitude <= _radius * _radius;
            }
            // eases in and out of the fill beat instead of snapping between 1.0 and 1.08
            _boost = Mathf.MoveTowards(_boost, LocalFilling && inZone ? 1f : 0f, Time.deltaTime * 3f);
            if (_bundle)
            {
                _jar.localScale = _baseScale * (1f + 0.08f * _boost);
                return; // bundle owns position, bob and the inner fill animation, procedural ones would fight it
            }
            // Example: with warn 2 s, at t = 1 the clamp gives 0.5 and SmoothStep gives 0.5; with
            // warn 0 the jar is full size at once.
            float grow = _warn > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / _warn)) : 1f;
            // Example: with life 5 s, at t = 5.3 fade is 0.5; from 5.6 s the scale stays zero and
            // the object is left in place.
            float fade = _t > _life ? 1f - Mathf.Clamp01((_t - _life) / FadeOut) : 1f;
            _jar.localScale = Vector3.one * (grow * fade * (1f + 0.08f * _boost));
            _jar.position = _center + Vector3.up * (Height + Bob * Mathf.Sin(_t * 2f));
            // the filling zone refills the pot visibly faster; the extra phase carries straight
            // into the pour cycle, so releasing does not drain and restart the water
            _phase += Time.deltaTime * Mathf.Lerp(1f, 2.2f, _boost);
            // f goes 0→1→0 once per cycle: every 2.5 s at rest, about every 1.14 s (2.5 / 2.2) at
            // full boost.
            float f = 0.5f - 0.5f * Mathf.Cos(_phase * Mathf.PI * 2f / Period);
            // At f = 0 the height is floored at 0.01 so the sphere never flattens to nothing; at f
            // = 1 it is 0.5 and raised from −0.24 to 0.
            _liquid.localScale = new Vector3(0.52f, Mathf.Max(0.01f, 0.5f * f), 0.52f);
            _liquid.localPosition = new Vector3(0f, -0.24f + 0.24f * f, 0f);
        }
    }
}
