using System.Collections.Generic;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // Mist phase 3 — the SCREAM: a charge orb at the boss, the contracting pull
    // wave, ending the ring waves, dimming and relighting lights, and fog sounds.
    internal static class MistPhase3ScreamVFX
    {
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                case 80:         // charge orb; value = charge seconds
                    return BeginCharge(id, pos, f);
                case 81:         // stop the charge
                    // Stop is left to finish the fade by itself. The entry is removed first so a
                    // repeated stop does nothing.
                    if (Charges.TryGetValue(id, out var cv)) { Charges.Remove(id); if (cv != null) cv.Stop(); }
                    return null;
                case 82:         // pull wave; position where the orb was = the boss
                    // Delegates to the ring class so the pull wave shares the ring waves' id map.
                    return MistPhase3RingVFX.Pull(owner, id, pos, f);
                case 83:         // end the ring wave(s) (72 = ring end)
                    // Reuses ring end code 72, so f below 0.5 fades the wave out and any other
                    // value removes it at once.
                    return MistPhase3RingVFX.Event(owner, id, 72, pos, f);
                case 84:         // lights out; value = intensity
                    return DimLight(id, pos, f);
                case 85:         // lights back on
                    return IgniteLight(id, pos);
                case 86:         // lights end (f>0.5 -> destroy)
                    return EndLight(id, f > 0.5f);
                case 87:         // fog peak
                    Rift.Audio.MistAudio.PlayFogPeak(pos);
                    GameCamera.instance?.AddShake(pos, 40f, 0.5f, false);
                    return null;
                case 88:         // fog rise
                    Rift.Audio.MistAudio.PlayFogRise(pos);
                    return null;
                default:
                    return null;
            }
        }

        private static readonly Dictionary<int, ChargeView> Charges = new Dictionary<int, ChargeView>();
        private static readonly Dictionary<int, GameObject> Lights = new Dictionary<int, GameObject>();

        private static void Prune<T>(Dictionary<int, T> dict) where T : UnityEngine.Object
        {
            List<int> dead = null;
            foreach (var kv in dict) if (kv.Value == null) (dead ?? (dead = new List<int>())).Add(kv.Key);
            if (dead != null) foreach (var k in dead) dict.Remove(k);
        }

        /// <summary>Charge orb at the boss, growing over the charge time.</summary>
        private static GameObject BeginCharge(int id, Vector3 pos, float charge)
        {
            Prune(Charges);
            if (Charges.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            var root = new GameObject("Rift_MistScreamCharge");
            root.transform.position = pos;
            var view = root.AddComponent<ChargeView>();
            // The charge is clamped to at least 0.1 s, which protects the a / Charge division in
            // LateUpdate.
            view.Charge = Mathf.Max(0.1f, charge);
            view.Fx = MistPhase3VFX.NewChargeFx(root.transform, out view.Orb);
            view.Born = Time.time;
            Rift.Audio.MistAudio.PlayFogRise(pos);
            Charges[id] = view;
            // charge + 10 s, then a safety self-destruct
            UnityEngine.Object.Destroy(root, Mathf.Min(60f, view.Charge + 10f));
            return root;
        }

        private class ChargeView : MonoBehaviour
        {
            internal float Charge;
            internal float Born;
            internal GameObject Fx;
            internal Transform Orb;
            private bool _stopped;

            internal void Stop()
            {
                if (_stopped) return;
                _stopped = true;
                if (Fx != null)
                {
                    foreach (var ps in Fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    foreach (var r in Fx.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;   // the orb mesh vanishes with the particles
                }
                // The 1.5 s delay lets particles that have already been emitted finish fading
                // before the object goes.
                UnityEngine.Object.Destroy(gameObject, 1.5f);       // let the particles finish fading
            }

            private void LateUpdate()
            {
                if (_stopped || Orb == null) return;
                float a = Time.time - Born;
                // the orb visibly swells as the charge builds, with a slight flicker throughout
                Orb.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.2f, Mathf.Clamp01(a / Charge)) * (0.9f + 0.1f * Mathf.Sin(a * 14f));
            }
        }

        // --- dim light --------------------------------------------------------------
        private static GameObject DimLight(int id, Vector3 pos, float intensity)
        {
            Prune(Lights);
            // The new light is created before the old one is destroyed, so the same id never
            // leaves a frame without a light.
            var l = MistVFX.CreateDimLight(pos, intensity);
            if (Lights.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old);
            Lights[id] = l;
            return l;
        }

        private static GameObject IgniteLight(int id, Vector3 pos)
        {
            // Ignition with an unknown or destroyed id does nothing.
            if (Lights.TryGetValue(id, out var l) && l != null)
            {
                MistVFX.IgniteLight(l);
                Rift.Audio.MistAudio.PlayLightOn(l.transform.position);
            }
            return null;
        }

        private static GameObject EndLight(int id, bool destroy)
        {
            // The id is always forgotten here. f above 0.5 destroys the light and otherwise it is
            // faded out.
            if (Lights.TryGetValue(id, out var l))
            {
                Lights.Remove(id);
                if (l != null)
                {
                    if (destroy) UnityEngine.Object.Destroy(l);
                    else MistVFX.FadeLight(l);
                }
            }
            return null;
        }
    }
}
