/*
 * Animates a mirage object every frame. Its scale grows from 30% to 100% of the scale captured in
 * Awake over 1.2 s, and after Vanish it shrinks back over 0.9 s while the object is set to be
 * destroyed 3 s later. Real picks a larger, faster pulse for the eyes and light. A reveal vanish
 * adds one swell that peaks and settles early in the fade-out. Eyes, Glow and Smoke are each
 * null-checked before use.
 */
using UnityEngine;

namespace Rift.VFX
{
    // 신기루 — 나타날 때 작게 시작해 커지고, 사라질 때 다시 줄어든다.
    // 진짜(Real)는 눈과 빛이 더 크고 빠르게 맥동하며, 정체가 드러날 때(reveal)는 한 번 번쩍 부푼다.
    internal class MirageView : MonoBehaviour
    {
        internal bool Real;
        internal bool Billboard;
        internal Transform[] Eyes;
        internal Light Glow;
        internal ParticleSystem Smoke;

        private const float FadeIn = 1.2f;
        private const float FadeOut = 0.9f;

        private float _born;
        /// <summary>
        /// Negative means "not vanishing"; Time.time is never negative, so any started vanish reads
        /// as &gt;= 0.
        /// </summary>
        private float _vanishStart = -1f;
        private bool _reveal;
        private Vector3 _baseScale;

        private void Awake()
        {
            _born = Time.time;
            _baseScale = transform.localScale;
        }

        internal void Vanish(bool reveal)
        {
            // Repeat calls are ignored, so the first call's start time and reveal flag stand.
            if (_vanishStart >= 0f) return;
            _vanishStart = Time.time;
            _reveal = reveal;
            if (Smoke != null)
            {
                Smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            else
            {
                // With no Smoke assigned, emission stops on every child particle system, inactive
                // ones included; particles already emitted live on.
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            Object.Destroy(gameObject, 3f);
        }

        private void LateUpdate()
        {
            float age = Time.time - _born;
            float visible = Mathf.Clamp01(age / FadeIn);
            float flare = 1f;
            if (_vanishStart >= 0f)
            {
                float gone = Mathf.Clamp01((Time.time - _vanishStart) / FadeOut);
                // Taking the minimum stops a vanish that starts mid-fade-in from jumping bigger:
                // at age 0.6 visible is 0.5, at 0.3 s into vanish 1-gone is 0.67, so 0.5 holds.
                visible = Mathf.Min(visible, 1f - gone);
                // The flare peaks at 2.2 when gone = 0.25 and is back to 1 from gone = 0.5 onward,
                // about 0.45 s after Vanish.
                if (_reveal) flare = 1f + 1.2f * Mathf.Sin(Mathf.Clamp01(gone * 2f) * Mathf.PI);
            }
            transform.localScale = _baseScale * Mathf.Lerp(0.3f, 1f, visible);

            if (Billboard)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 dir = transform.position - cam.transform.position;
                    dir.y = 0f;
                    // Zeroing y keeps the turn to yaw only; the 0.1 m threshold skips LookRotation
                    // when the camera is almost directly above or below.
                    if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir);
                }
            }

            float pulse = Real
                ? 1f + 0.35f * Mathf.Sin(age * 4.5f)
                : 1f + 0.12f * Mathf.Sin(age * 2f);
            if (Eyes != null)
            {
                // Eye scale is set as an absolute size, so any scale the eye transforms had before
                // is replaced.
                float eyeScale = (Real ? 0.55f : 0.3f) * pulse * flare;
                foreach (Transform eye in Eyes)
                {
                    if (eye != null) eye.localScale = Vector3.one * eyeScale;
                }
            }
            if (Glow != null) Glow.intensity = 2.2f * visible * pulse * flare;
        }
    }
}
