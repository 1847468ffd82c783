/*
 * Animates a spawned mirage each frame. It grows from 30% to full scale over FadeIn seconds and
 * can turn to face the main camera on the horizontal plane. Its eye transforms and light pulse,
 * faster and stronger when Real is set. Vanish starts a one-time shrink over FadeOut seconds,
 * stops smoke emission and destroys the object 3 seconds later. With reveal set, the eyes and glow
 * swell briefly while the mirage shrinks.
 */
using Jotunn.Managers;
using UnityEngine;
namespace Rift.VFX
{
    internal class MirageView : MonoBehaviour
    {
        internal bool Real;
        internal bool Billboard;
        internal Transform[] Eyes;
        internal Light Glow;
        internal ParticleSystem Smoke;
        private float _born;
        private bool _reveal;
        /// <summary>
        /// A negative value means not vanishing; LateUpdate treats any value at or above zero as
        /// the vanish start time.
        /// </summary>
        private float _vanishStart = -1f;
        private Vector3 _baseScale;
        private const float FadeIn = 1.2f;
        private const float FadeOut = 0.9f;

        private void Awake() { _born = Time.time; _baseScale = transform.localScale; }

        internal void Vanish(bool reveal)
        {
            // Repeated calls are ignored, so the first reveal choice and the first destroy timer
            // stand.
            if (_vanishStart >= 0f) return;
            _vanishStart = Time.time;
            _reveal = reveal;
            if (Smoke != null) Smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            else foreach (var p in GetComponentsInChildren<ParticleSystem>(true))
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, 3f);
        }

        private void LateUpdate()
        {
            float age = Time.time - _born;
            float grow = Mathf.Clamp01(age / FadeIn);
            float revealK = 1f;
            if (_vanishStart >= 0f)
            {
                float k = Mathf.Clamp01((Time.time - _vanishStart) / FadeOut);
                // Min lets the shrink override any fade-in still running; halfway through FadeOut,
                // k=0.5 caps grow at 0.5, giving 0.3+0.7*0.5=0.65 of base scale.
                grow = Mathf.Min(grow, 1f - k);
                // Clamp01(k*2) runs the sine through half a cycle in the first half of the fade,
                // so revealK peaks at 1+1.2=2.2 at k=0.25 and is back to 1 from k=0.5 on.
                if (_reveal)
                    revealK = 1f + FadeIn * Mathf.Sin(Mathf.Clamp01(k * 2f) * Mathf.PI);
            }
            transform.localScale = _baseScale * Mathf.Lerp(0.3f, 1f, grow);
            if (Billboard)
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    Vector3 d = transform.position - cam.transform.position;
                    d.y = 0f;
                    // Skips rotation when the camera is within 0.1 units horizontally, where the
                    // look direction would be near zero.
                    if (d.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.LookRotation(d);
                }
            }
            float t = Real ? 1f + 0.35f * Mathf.Sin(age * 4.5f)
                           : 1f + 0.12f * Mathf.Sin(age * 2f);
            if (Eyes != null)
            {
                float eyeScale = (Real ? 0.55f : 0.3f) * t * revealK;
                foreach (var e in Eyes) if (e != null) e.localScale = Vector3.one * eyeScale;
            }
            if (Glow != null) Glow.intensity = 2.2f * grow * t * revealK;
        }
    }
}
