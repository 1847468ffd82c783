/*
 * Spawns the exit-fog skull marker at a position for a given time, at least 0.5 seconds plus 1.5
 * seconds of grace before destruction. A prefab skull from MistPrefabVFX is used when one is
 * returned. Otherwise a holder gets a red ring, a quad face and embers, and a SkullView animates
 * them each LateUpdate: the face bobs, pulses in scale, turns toward the main camera, and face and
 * ring fade out over the second after the lifetime ends.
 */
using UnityEngine;
using Rift.Boss;

namespace Rift.VFX
{

    // Exit fog skull: a drifting, camera-facing skull with a red ring, destroyed
    // after its time runs out.
    internal static class MistFogVFX
    {

        // Prefers the prefab skull; otherwise builds a quad skull with a ring and
        // embers. Returns the holder either way.
        internal static GameObject Skull(Vector3 pos, float seconds)
        {
            GameObject prefab = MistPrefabVFX.Skull(pos, 1.4f);
            if (prefab != null)
            {
                // The prefab gets the same lifetime as the built skull but no SkullView animation.
                Object.Destroy(prefab, Mathf.Max(0.5f, seconds) + 1.5f);
                return prefab;
            }

            GameObject holder = new GameObject("Rift_MistSkull");
            holder.transform.position = pos;
            LineRenderer glow = MistVFX.NewRing(holder.transform, "Ring", 0.2f,
                new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, 0.7f), 1.4f, 0.1f);

            GameObject face = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Collider collider = face.GetComponent<Collider>();
            // The primitive quad comes with a collider; removing it leaves a purely visual face.
            if (collider != null) Object.Destroy(collider);
            face.name = "Skull";
            face.transform.SetParent(holder.transform, false);
            face.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            face.GetComponent<MeshRenderer>().sharedMaterial = MistVFX.SkullMat();
            MistVFX.NewParticles(holder.transform, "Embers", new Vector3(0f, 0.1f, 0f),
                new Vector3(-90f, 0f, 0f), new Color(1f, 0.3f, 0.2f, 0.8f), 0.12f, 0.25f,
                1.6f, 6f, 1f, ParticleSystemShapeType.Cone, 0.8f, -0.02f, false, 24);
            SkullView view = holder.AddComponent<SkullView>();
            view.Face = face.transform;
            view.Ring = glow;
            // The same 0.5 second floor as the prefab branch, kept on the view because the fade
            // reads it.
            view.Life = Mathf.Max(0.5f, seconds);
            Object.Destroy(holder, view.Life + 1.5f);
            return holder;
        }

        private class SkullView : MonoBehaviour
        {
            internal Transform Face;
            internal LineRenderer Ring;
            internal float Life;
            private float _born;
            private void Awake() { _born = Time.time; }

            private void LateUpdate()
            {
                float life = Time.time - _born;
                // Stays 1 until Life has passed, then falls to 0 over one second: with Life 3,
                // fade is 0.5 at 3.5 seconds and 0 at 4, half a second before destruction.
                float fade = Mathf.Clamp01((Life + 1f - life) / 1f);
                // Scale swings between 1.35 and 1.65, multiplied by the fade.
                float pulse = 1.5f + 0.15f * Mathf.Sin(life * 5f);
                if (Face != null)
                {
                    Face.localPosition = new Vector3(0f, 1.8f + 0.12f * Mathf.Sin(life * 2f), 0f);
                    Face.localScale = Vector3.one * pulse * fade;
                    Camera cam = Camera.main;
                    // The quad's visible side faces its negative forward axis, so pointing forward
                    // away from the camera shows that side to the camera.
                    if (cam != null) Face.rotation = Quaternion.LookRotation(Face.position - cam.transform.position);
                }
                if (Ring != null)
                {
                    Color c = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b,
                        (0.45f + 0.3f * Mathf.Sin(life * 5f)) * fade);
                    Ring.startColor = c;
                    Ring.endColor = c;
                }
            }
        }
    }
}
