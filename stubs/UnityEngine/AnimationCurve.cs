// Stand-in for the engine's AnimationCurve, Keyframe, Gradient and its keys: real evaluation (Hermite curves, linear gradients).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys => (Keyframe[])m_keys.Clone();

        // Clamped outside the keys; cubic Hermite between them.
        public float Evaluate(float time)
        {
            // Unity also honors preWrapMode and postWrapMode, such as loop and ping-pong, and
            // weighted tangents; this stub always clamps outside the keys and ignores weights.
            int n = m_keys.Length;
            if (n == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            if (time >= m_keys[n - 1].time) return m_keys[n - 1].value;
            int i = 0;
            while (time > m_keys[i + 1].time) i++;
            Keyframe a = m_keys[i], b = m_keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])m_alphaKeys.Clone();

        /// <summary>
        /// Unity rejects more than eight color or eight alpha keys; this stub keeps any number of
        /// them.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_colorKeys, (x, y) => x.time.CompareTo(y.time));
            Array.Sort(m_alphaKeys, (x, y) => x.time.CompareTo(y.time));
        }

        // Linear blend between keys, clamped at the ends.
        public Color Evaluate(float time)
        {
            // Unity's Gradient also has a fixed mode that steps from key to key; this stub always
            // blends linearly.
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            float alpha = 1f;
            int n = m_colorKeys.Length, m = m_alphaKeys.Length;
            if (n > 0)
            {
                c = m_colorKeys[n - 1].color;
                if (time <= m_colorKeys[0].time) c = m_colorKeys[0].color;
                else for (int i = 0; i < n - 1; i++)
                    if (time <= m_colorKeys[i + 1].time) { var a = m_colorKeys[i]; var b = m_colorKeys[i + 1]; c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); break; }
            }
            if (m > 0)
            {
                alpha = m_alphaKeys[m - 1].alpha;
                if (time <= m_alphaKeys[0].time) alpha = m_alphaKeys[0].alpha;
                else for (int i = 0; i < m - 1; i++)
                    if (time <= m_alphaKeys[i + 1].time) { var a = m_alphaKeys[i]; var b = m_alphaKeys[i + 1]; alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); break; }
            }
            c.a = alpha;
            return c;
        }
    }
}
