/*
 * Spawns and animates a toxic mist field for the local player and shows heal zones during the
 * toxic_mist phase. Begin removes any earlier field tracked in the static _active. It stops if the
 * local player is outside the arena. Otherwise it warns, plays a rise sound, and builds a
 * GameObject with floor and haze discs, a rim ring and puffs, which it hands to a ToxicFogView.
 * That view sets alpha and emission every frame from a fade-in/fade-out envelope. End triggers the
 * view's fade and clears the owner's heal zones, while HealZone builds heal-zone parameters from
 * the phase data.
 */
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX {
    // Toxic mist ground field: a pulsing poison floor, a haze layer, a rim and drifting puffs.
    internal static class MistToxicVFX {
        // Palette pinned so the FX keep their own tones.
        private static readonly Color Pink = new Color(0.82f, 0.32f, 0.72f, 1f);
        private static readonly Color HazeColor = new Color(0.62f, 0.3f, 0.82f, 1f);
        private static readonly Color Edge = new Color(0.95f, 0.22f, 0.4f, 1f);

        /// <summary>
        /// Both materials are created once and shared by every field; per-frame alpha goes through
        /// a property block, so the shared materials stay unchanged.
        /// </summary>
        private static Material _floorMat, _hazeMat;
        private static ToxicFogView _active;

        private static Material FloorMat() => _floorMat != null ? _floorMat : (_floorMat = MistVFX.NewMat(new Color(Pink.r, Pink.g, Pink.b, 1f)));
        private static Material HazeMat() => _hazeMat != null ? _hazeMat : (_hazeMat = MistVFX.NewMat(HazeColor));

        internal static GameObject Begin(BossPhaseController owner, Vector3 arenaPos, float radius) {
            if (owner == null) return null;
            // Only one field exists at a time: an earlier one is destroyed at once rather than
            // faded. _active is cleared before the arena check, so an early return leaves nothing
            // tracked.
            if (_active != null) Object.Destroy(_active.gameObject);
            _active = null;
            if (!MistVFX.LocalInArena(arenaPos)) return null;
            var pd = owner.PhaseParams("toxic_mist");
            // The duration defaults to 40 and is floored at 1. The radius is floored at 5 before
            // the discs, ring and emitter are sized from it.
            float seconds = Mathf.Max(1f, (float)RiftJson.GetNum(pd, "toxicSeconds", 40));
            radius = Mathf.Max(5f, radius);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                RiftMistTexts.Get("rift_toxic_mist_warn"));
            MistAudio.PlayFogRise(Player.m_localPlayer.transform.position);

            var go = new GameObject("Rift_ToxicMist");
            go.transform.position = PlainsRotaryVFX.SurfacePoint(arenaPos);
            var v = go.AddComponent<ToxicFogView>();
            v.Floor = MistVFX.NewDisc(go.transform, "Floor", FloorMat(), radius, 0.08f).GetComponent<MeshRenderer>();
            v.Haze = MistVFX.NewDisc(go.transform, "Haze", HazeMat(), radius, 0.9f).GetComponent<MeshRenderer>();
            v.Rim = MistVFX.NewRing(go.transform, "Edge", 0.5f, Edge, radius, 0.15f);
            // Emission starts at rate 0; LateUpdate drives it from PuffRate, so puffs ramp in with
            // the fade rather than appearing at full rate.
            v.Puffs = MistVFX.NewParticles(go.transform, "Puffs", new Vector3(0, 0.6f, 0), new Vector3(90, 0, 0),
                new Color(0.85f, 0.4f, 0.8f, 0.34f), 5f, 9f, 5f, rate: 0f,
                life: 0.25f, shape: ParticleSystemShapeType.Circle, shapeSize: radius * 0.92f,
                len: 0f, gravity: true, max: 150);
            // For example, radius 20 gives 10 puffs per second, radius 5 gives 2.5 clamped up to
            // 6, and radius 80 is capped at 30.
            v.PuffRate = Mathf.Clamp(radius * 0.5f, 6f, 30f);
            v.Begin(seconds);
            _active = v;
            return go;
        }

        internal static void End(BossPhaseController owner) {
            // Fade ignores repeated calls, so End is harmless after the timer has already started
            // the fade. Heal zones are cleared even when no field is active.
            if (_active != null) _active.Fade();
            PlainsHealZoneVFX.ClearFor(owner);
        }

        // Shows a heal zone at the given position.
        internal static GameObject HealZone(BossPhaseController owner, Vector3 pos, float seconds) {
            if (owner == null) return null;
            var pd = owner.PhaseParams("toxic_mist");
            float tick = (float)RiftJson.GetNum(pd, "healTickPercent", 0.04);
            // At or below 40% boss health the tick percent drops to zero when the instant heal is configured.
            var t = owner.PhaseParams("mist_toxic3");
            // Only the presence of healInstantPercent is checked here; its value is not read in
            // this method.
            if (t != null && t.ContainsKey("healInstantPercent") && owner.Boss != null && owner.Boss.GetHealthPercentage() <= 0.4f) tick = 0f;
            return PlainsHealZoneVFX.Show(owner, pos, seconds,
                (float)RiftJson.GetNum(pd, "healLightRadius", 2.5),
                tick, (float)RiftJson.GetNum(pd, "healSeconds", 2));
        }

        // Cloud stays up the whole timer, then fades out.
        private class ToxicFogView : MonoBehaviour {
            internal MeshRenderer Floor, Haze;
            internal LineRenderer Rim;
            internal ParticleSystem Puffs;
            internal float PuffRate;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private float _born;
            /// <summary>
            /// A value of -1 means no fade yet. Fade records the time once, so the Invoke timer and
            /// End cannot restart the ramp or schedule a second shorter destroy.
            /// </summary>
            private float _fadeStart = -1f;
            private const float FadeIn = 1.8f, FadeOut = 1.5f;

            internal void Begin(float seconds) {
                _born = Time.time;
                Invoke("Fade", seconds);
                // This later destroy is a fallback. The normal path is the fade's own destroy
                // about 1.6 after the timer fires.
                Object.Destroy(gameObject, seconds + FadeOut + 3f);
            }

            internal void Fade() {
                if (_fadeStart >= 0f) return;
                _fadeStart = Time.time;
                Object.Destroy(gameObject, FadeOut + 0.1f);
            }

            private void LateUpdate() {
                // Fade-in is a smoothstep over 1.8 seconds. During fade-out, taking the minimum
                // with a linear 1→0 ramp over 1.5 seconds means a fade that starts mid fade-in
                // never brightens. For example, 0.9 seconds after birth amt is 0.5, and 0.75
                // seconds into fade-out it is also capped at 0.5.
                float amt = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _born) / FadeIn));
                if (_fadeStart >= 0f) amt = Mathf.Min(amt, 1f - Mathf.Clamp01((Time.time - _fadeStart) / FadeOut));
                // Pulse swings between 0.7 and 1.0 with a period of about 3.9 seconds; it
                // modulates the floor and rim but not the haze.
                float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 1.6f);
                SetColor(Floor, Pink, 0.3f * amt * pulse);
                SetColor(Haze, HazeColor, 0.16f * amt);
                if (Rim != null) Rim.startColor = Rim.endColor = new Color(Edge.r, Edge.g, Edge.b, 0.6f * amt * pulse);
                if (Puffs != null) {
                    var e = Puffs.emission;
                    // New puffs stop as soon as the fade starts, while existing particles finish
                    // their short life.
                    e.rateOverTime = _fadeStart >= 0f ? 0f : PuffRate * amt;
                }
            }

            private void SetColor(MeshRenderer r, Color c, float a) {
                if (r == null) return;
                // One block is reused for both renderers; _Color is set right before each
                // SetPropertyBlock, so each renderer gets its own colour and alpha.
                _block.SetColor("_Color", new Color(c.r, c.g, c.b, a));
                r.SetPropertyBlock(_block);
            }
        }
    }
}
