/*
 * Runs one toxic fog body at a time for the local player when they are inside the arena. Begin
 * replaces any earlier body tracked in _active, reads toxicSeconds from the toxic_mist phase
 * parameters, and builds a floor disc, a haze disc, an edge ring and puff particles on the ground.
 * ToxicFogView then fades in, holds, and fades out on its own timer. End can start that fade early
 * and also clears the heal zones for the owner. The two materials are cached and shared by every
 * body, so each renderer gets its alpha through a property block.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Boss;
using Rift.Config;

namespace Rift.VFX
{
    /// <summary>
    /// Toxic mist: a pink-purple haze over the arena floor for toxicSeconds that then fades away,
    /// plus the healer light zones that go with it.
    /// </summary>
    internal static class MistToxicVFX
    {
        const float FadeIn = 1.8f;
        const float FadeOut = 1.5f;
        static readonly Color Pink = new Color(0.82f, 0.32f, 0.72f, 1f);
        static readonly Color HazeColor = new Color(0.62f, 0.3f, 0.82f, 1f);
        static readonly Color Edge = new Color(0.95f, 0.22f, 0.4f, 1f);

        static Material _floorMat, _hazeMat;
        static ToxicFogView _active;

        /// <summary>
        /// Built once and reused by every cast; LateUpdate sets the visible alpha per renderer
        /// through a property block, so this shared material is never changed.
        /// </summary>
        static Material FloorMat()
        {
            if (_floorMat == null) _floorMat = MistVFX.NewMat(new Color(Pink.r, Pink.g, Pink.b, 1f));
            return _floorMat;
        }

        static Material HazeMat()
        {
            if (_hazeMat == null) _hazeMat = MistVFX.NewMat(HazeColor);
            return _hazeMat;
        }

        internal static GameObject Begin(BossPhaseController owner, Vector3 arenaPos, float radius)
        {
            if (owner == null) return null;
            if (_active != null) Object.Destroy(_active.gameObject);
            _active = null;   // a new rapid cast must not park the old view (and its particles) forever
            // The old body is removed before the arena check, so a cast that the local player is
            // outside of still clears the previous fog.
            if (!MistVFX.LocalInArena(arenaPos)) return null;
            Dictionary<string, object> tm = owner.PhaseParams("toxic_mist");
            // toxicSeconds defaults to 40 and is floored at 1, so a zero or negative value still
            // gives a one-second fog.
            float seconds = Mathf.Max(1f, (float)RiftJson.GetNum(tm, "toxicSeconds", 40.0));
            radius = Mathf.Max(5f, radius);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Rift.Util.RiftMistTexts.Get("rift_toxic_mist_warn"), 0, null);
            Rift.Audio.MistAudio.PlayFogRise(Player.m_localPlayer.transform.position);
            GameObject go = new GameObject("Rift_ToxicMist");
            go.transform.position = PlainsRotaryVFX.SurfacePoint(arenaPos); // placed on the ground surface
            ToxicFogView v = go.AddComponent<ToxicFogView>();
            v.Floor = MistVFX.NewDisc(go.transform, "Floor", FloorMat(), radius, 0.08f).GetComponent<MeshRenderer>();
            v.Haze = MistVFX.NewDisc(go.transform, "Haze", HazeMat(), radius, 0.9f).GetComponent<MeshRenderer>();
            v.Rim = MistVFX.NewRing(go.transform, "Edge", 0.5f, Edge, radius, 0.15f);
            v.Puffs = MistVFX.NewParticles(go.transform, "Puffs", new Vector3(0f, 0.6f, 0f), new Vector3(90f, 0f, 0f),
                new Color(0.85f, 0.4f, 0.8f, 0.34f), 5f, 9f, 5f, 0f, 0.25f, ParticleSystemShapeType.Circle, radius * 0.92f, 0f, true, 150);
            // One puff per second for every two metres of radius, kept between 6 and 30. For
            // example, radius 20 gives 10, radius 5 gives 2.5 which is raised to 6, and radius 80
            // gives 40 which is capped at 30.
            v.PuffRate = Mathf.Clamp(radius * 0.5f, 6f, 30f);
            v.Begin(seconds);
            _active = v;
            return go;
        }

        internal static void End(BossPhaseController owner)
        {
            if (_active != null) _active.Fade();
            PlainsHealZoneVFX.ClearFor(owner);
        }

        /// <summary>Healer light zone, shown with the heal-zone visual.</summary>
        internal static GameObject HealZone(BossPhaseController owner, Vector3 pos, float seconds)
        {
            if (owner == null) return null;
            Dictionary<string, object> tm = owner.PhaseParams("toxic_mist");
            float tick = (float)RiftJson.GetNum(tm, "healTickPercent", 0.04);
            Dictionary<string, object> rule = owner.PhaseParams("mist_toxic3");
            // Only the presence of healInstantPercent in mist_toxic3 is checked, not its value.
            // Once the boss is at or below 40% health, the tick percent passed on is 0.
            if (rule != null && rule.ContainsKey("healInstantPercent") && owner.Boss != null && owner.Boss.GetHealthPercentage() <= 0.4f) tick = 0f;
            return PlainsHealZoneVFX.Show(owner, pos, seconds, (float)RiftJson.GetNum(tm, "healLightRadius", 2.5), tick, (float)RiftJson.GetNum(tm, "healSeconds", 2.0), true);
        }

        /// <summary>Fades in, holds, fades out and destroys one fog body.</summary>
        private class ToxicFogView : MonoBehaviour
        {
            internal MeshRenderer Floor;
            internal MeshRenderer Haze;
            internal LineRenderer Rim;
            internal ParticleSystem Puffs;
            internal float PuffRate;

            float _born;
            float _fadeStart = -1f;
            readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

            internal void Begin(float seconds)
            {
                _born = Time.time;
                // With 40 seconds, Fade runs at t=40 and its own Destroy removes the object at
                // about 41.6. The later Destroy at 43 + 40 is only a backup in case Fade never
                // runs.
                Invoke("Fade", seconds);
                Object.Destroy(gameObject, seconds + FadeOut + 3f);
            }

            internal void Fade()
            {
                // Fade can be reached both from End and from the Invoke timer. This guard keeps
                // the first start time, so a second call neither restarts the fade nor pushes back
                // its Destroy.
                if (_fadeStart >= 0f) return;
                _fadeStart = Time.time;
                Object.Destroy(gameObject, FadeOut + 0.1f);
            }

            void LateUpdate()
            {
                // The fade-in eases over 1.8 s; at 0.9 s SmoothStep(0.5) gives e = 0.5. Once
                // fading, e takes the smaller of that and the linear fade-out, so a fog ended
                // while still fading in never brightens.
                float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _born) / FadeIn));
                if (_fadeStart >= 0f) e = Mathf.Min(e, 1f - Mathf.Clamp01((Time.time - _fadeStart) / FadeOut));
                float breathe = 0.85f + 0.15f * Mathf.Sin(Time.time * 1.6f);   // slow breathing pulse
                SetColor(Floor, Pink, 0.3f * e * breathe);
                SetColor(Haze, HazeColor, 0.16f * e);
                if (Rim != null) Rim.startColor = Rim.endColor = new Color(Edge.r, Edge.g, Edge.b, 0.6f * e * breathe);
                if (Puffs != null)
                {
                    ParticleSystem.EmissionModule em = Puffs.emission;
                    // Emission drops straight to zero when the fade starts, so puffs already
                    // spawned live out their lifetime while no new ones appear.
                    em.rateOverTime = _fadeStart >= 0f ? 0f : PuffRate * e;
                }
            }

            void SetColor(MeshRenderer r, Color c, float a)
            {
                if (r == null) return;
                _block.SetColor("_Color", new Color(c.r, c.g, c.b, a));
                r.SetPropertyBlock(_block);
            }
        }
    }
}
