/*
 * Builds the heat-zone visuals for the phase. AshP3Fx attaches particle prefabs from the bundle
 * only near the local player and keeps them stopped until Play is called. AshHeatFx builds a disc,
 * a ring and an optional heat-wave effect, and its AshView.Attach callback animates a warning
 * look; Activate switches it to the active look and starts the motes.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.VFX
{
    internal static class AshP3Fx
    {
        internal const float FxRange = 40f;

        internal static readonly Color Cool = new Color(0.3f, 0.8f, 1f, 1f);

        /// <summary>
        /// Returns null when worldPos is outside FxRange of the local player or the prefab fails to
        /// spawn. The particles are stopped and cleared so nothing emits until Play.
        /// </summary>
        internal static GameObject AttachBundle(Transform parent, string prefab, float scale, Vector3 worldPos)
        {
            if (!PlainsVFX.NearLocal(worldPos, FxRange)) return null;
            var g = AshBundle.Spawn(prefab, Vector3.one * scale);
            if (g == null) return null;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = Vector3.zero;
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return g;
        }

        internal static void Play(Transform t)
        {
            if (t == null) return;
            foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        }
    }

    internal sealed class AshHeatFx
    {
        internal readonly GameObject Root;
        private readonly Transform _motes;
        private bool _active;

        internal AshHeatFx(Vector3 center, float radius, float warn, float life)
        {
            Root = new GameObject("Rift_AshHeat");
            Root.transform.position = center;
            var disc = AshFx.Disc(Root.transform, "disc", radius, 0f);
            var ring = AshFx.Ring(Root.transform, "ring", radius, 0.3f, AshFx.WithAlpha(AshFx.Red, 0.9f), 0.02f);
            // The heat-wave prefab is scaled by radius/22, and its Motes child is kept for
            // Activate.
            var vfx = AshP3Fx.AttachBundle(Root.transform, "Rift_FxHeatWave", radius / 22f, center);
            _motes = vfx != null ? vfx.transform.Find("Motes") : null;
            AshView.Attach(Root, life, (age, total) =>
            {
                // While warning, the disc alpha ramps from 0.06 to 0.2 over warn and pulses at
                // rate 6. Once active, it holds at 0.17 ± 0.06 at rate 3, and the ring becomes
                // nearly opaque.
                float b = Mathf.Sin(age * (_active ? 3f : 6f));
                float da = _active ? 0.17f + 0.06f * b
                    : Mathf.Lerp(0.06f, 0.2f, Mathf.Clamp01(age / Mathf.Max(0.1f, warn))) + 0.05f * b;
                AshFx.Tint(disc, AshFx.WithAlpha(Color.Lerp(AshFx.Ember, AshFx.Red, _active ? 0.6f : 0.3f), da));
                ring.startColor = ring.endColor = AshFx.WithAlpha(AshFx.Red, _active ? 0.95f : 0.55f + 0.2f * b);
            });
        }

        internal void Activate()
        {
            _active = true;
            AshP3Fx.Play(_motes);
        }
    }
}
