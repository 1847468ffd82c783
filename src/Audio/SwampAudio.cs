/*
 * Synthesizes swamp hazard sound effects procedurally and plays them at world positions. The first
 * time a public method runs, it builds its mono 22050 Hz clip from seeded noise, oscillators and
 * decay envelopes, then keeps the clip in a static field for reuse. The fixed seeds make every
 * build of a clip identical. All playback goes through Play, which spawns a temporary fully 3D
 * AudioSource that destroys itself after the clip, so overlapping calls each get their own source.
 */
using System;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>
    /// 늪지대 효과음. 저주파 드론과 폭발음을 절차적으로 합성해 재생한다.
    /// </summary>
    internal static class SwampAudio
    {
        /// <summary>
        /// Every clip here uses this rate, so sample counts are seconds times this value; for
        /// example, 3.2 s gives 70560 samples.
        /// </summary>
        private const int SampleRate = 22050;

        /// <summary>
        /// Each clip field stays null until its method first runs, and that null check is what
        /// triggers synthesis; clips are never released afterwards.
        /// </summary>
        private static AudioClip _mireWarn;
        private static AudioClip _mirePop;
        private static AudioClip _spikeWarn;
        private static AudioClip _spikeBurst;
        private static AudioClip _orbRise;
        private static AudioClip _orbImpact;

        // 진흙 경고음: 로우패스 노이즈에 느린 맥동을 얹고, 가끔 둔탁한 기포음을 섞는다.
        internal static void PlayMireWarning(Vector3 pos, float duration)
        {
            if (_mireWarn == null)
            {
                int n = (int)(SampleRate * 3.2f);
                var data = new float[n];
                var rnd = new System.Random(21);
                float lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    float norm = i / (float)n;
                    float r = (float)rnd.NextDouble() * 2f - 1f;
                    // This is a one-pole low-pass: lp moves 4% of the way toward each new random
                    // value, which leaves only the rumble of the white noise.
                    lp += (r - lp) * 0.04f; // 매우 낮은 컷 → 묵직한 저음
                    // This is a tremolo that swings between 0.2 and 1.0 at 3.2 Hz.
                    float quiver = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 3.2f * t);
                    // 드문 기포 버스트
                    float bubble = rnd.NextDouble() < 0.0009 ? 0.9f : 0f;
                    // The exponential restarts every 800 samples (about 36 ms), so this is a
                    // repeating decaying ping, and it is heard only on samples where bubble is
                    // nonzero.
                    float bubbleWave = Mathf.Sin(900f * t)
                        * Mathf.Exp(-(i % 800) / 120f);
                    // 페이드 인·아웃과 점점 커지는 스웰
                    float env = Mathf.Min(1f, i / (SampleRate * 0.2f)) * Mathf.Lerp(0.5f, 1f, norm)
                        * Mathf.Min(1f, (n - i) / (SampleRate * 0.3f));
                    // The fade-in reaches full gain after 4410 samples, the swell rises from half
                    // to full across the clip, and the fade-out covers the last 6615 samples; at
                    // sample 2205 the fade-in factor is 0.5.
                    data[i] = (lp * 3.5f * quiver + bubble * bubbleWave) * env * 0.5f;
                }
                _mireWarn = Make("Rift_MireWarn", data);
            }

            Play(pos, _mireWarn, 1.8f);
        }

        internal static void PlayMireActivate(Vector3 pos, float volumeScale = 1f)
        {
            if (_mirePop == null)
            {
                // 깊고 끈적한 진흙 터짐: 저역 핑, 노이즈 버스트, 진흙 질감을 섞은 뒤 피크로 정규화한다.
                const float dur = 1.8f;
                // A length of 1.8 s gives 39690 samples.
                int n = (int)(SampleRate * dur);
                var rnd = new System.Random(37);
                var noise = new float[n];
                // One shared noise buffer feeds every filtered layer, so all the layers are
                // filtered views of the same seed-37 noise.
                for (int i = 0; i < n; i++) noise[i] = (float)rnd.NextDouble() * 2f - 1f;
                // Smaller coefficients cut lower: body at 0.04 is a deep rumble, while wash at
                // 0.12 keeps more of the midrange.
                var body = LowPass(noise, 0.04f);
                var wash = LowPass(noise, 0.12f);
                var walls = LowPass(noise, 0.35f);
                // Subtracting the low-passed copy from the raw noise turns walls into a
                // high-passed version of the noise.
                for (int i = 0; i < n; i++) walls[i] = noise[i] - walls[i];
                // Low-passing the high-passed signal leaves a band-pass, which is used as the
                // sticky texture layer.
                var cling = LowPass(walls, 0.6f);
                var data = new float[n];
                float blob = 0f, wash2 = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    float vib = 1f + 0.35f * Mathf.Sin(2f * Mathf.PI * 7f * t);
                    // ① 내려가는 저역 핑
                    blob += 2f * Mathf.PI * (55f + 70f * Mathf.Exp(-t * 10f)) * vib / SampleRate;
                    // Both pings accumulate phase sample by sample so their falling pitch stays
                    // continuous. blob starts at 125 Hz and falls toward 55 Hz with ±35% 7 Hz
                    // vibrato from vib, while wash2 falls from 58 Hz toward 38 Hz.
                    wash2 += 2f * Mathf.PI * (38f + 20f * Mathf.Exp(-t * 6f)) / SampleRate;
                    // The shared exp(-4.2t) decay leaves about 1.5% of the ping after one second.
                    float pop = (Mathf.Sin(blob) * 0.9f + Mathf.Sin(wash2) * 0.6f) * Mathf.Exp(-t * 4.2f);
                    // ② 짧은 노이즈 버스트
                    float burst = wash[i] * 4f * Mathf.Exp(-t * 13f);
                    // ③ 출렁이는 저역 진흙 소리
                    float acid = body[i] * 5.5f
                        * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 6.2f * t + 1f))
                        * Mathf.Exp(-t * 2.4f);
                    // ④ 끈적한 고역 잔향
                    float clingMask = cling[i] * 2.4f * Mathf.Exp(-t * 2.9f)
                        * (1f - Mathf.Exp(-t * 40f));
                    // 소프트 클리핑
                    float mix = (float)Math.Tanh((pop * 1.2f + burst + acid + clingMask) * 1.15f);
                    // A 0.003 s attack ramp (about 66 samples) starts the clip from zero so it
                    // does not click.
                    data[i] = mix * Mathf.Min(1f, i / (SampleRate * 0.003f));
                }
                // Starting at a tiny positive value keeps the division below finite even if every
                // sample were zero.
                float peak = 0.0001f;
                for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
                // This rescales the data so the loudest sample has magnitude 0.9, however hot the
                // tanh mix was.
                for (int i = 0; i < n; i++) data[i] = data[i] / peak * 0.9f;
                _mirePop = Make("Rift_MirePop", data);
            }
            Play(pos, _mirePop, 2.2f * volumeScale);
        }

        /// <summary>
        /// This one-pole low-pass starts from zero, and each output moves fraction a of the way
        /// toward the input: a of 1 copies src, and smaller values smooth more. It returns a new
        /// array and leaves src untouched, and an empty input gives an empty output.
        /// </summary>
        private static float[] LowPass(float[] src, float a)
        {
            var o = new float[src.Length];
            float lp = 0f;
            for (int i = 0; i < src.Length; i++) { lp += (src[i] - lp) * a; o[i] = lp; }
            return o;
        }

        // 가시 경고: 점점 빨라지는 기포음. 폭발은 내려가는 저음과 균열음.
        internal static void PlaySpikeWarning(Vector3 pos, float duration)
        {
            if (_spikeWarn == null)
            {
                // A length of 2.6 s gives 57330 samples.
                int n = (int)(SampleRate * 2.6f);
                var data = new float[n];
                var rnd = new System.Random(23);
                // nextBubble starts at 0, so a trigger fires on the very first sample and resets
                // tBubble; the starting value of tBubble never shapes the output.
                float nextBubble = 0f, interval = 0.35f, tBubble = 99f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // Each trigger restarts the ping and multiplies the gap by 0.82, with a floor
                    // of 0.06 s. Bubbles fire at 0, about 0.287, 0.522 and 0.715 s, so they speed
                    // up over time.
                    if (t >= nextBubble) { tBubble = 0f; interval = Mathf.Max(0.06f, interval * 0.82f); nextBubble = t + interval; }
                    tBubble += 1f / SampleRate;
                    // Each bubble is an 1800 Hz ping decaying by exp(-90t) plus a shorter noise
                    // click decaying by exp(-140t), both timed from the latest trigger.
                    float v = Mathf.Sin(2f * Mathf.PI * 1800f * tBubble) * Mathf.Exp(-tBubble * 90f)
                        + ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-tBubble * 140f) * 0.6f;
                    data[i] = v * 0.7f;
                }
                _spikeWarn = Make("Rift_SpikeWarn", data);
            }
            Play(pos, _spikeWarn, 2f);
        }

        internal static void PlaySpikeBurst(Vector3 pos)
        {
            if (_spikeBurst == null)
            {
                int n = (int)(SampleRate * 1.1f);
                var data = new float[n];
                var rnd = new System.Random(24);
                float phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // Pitch glides linearly from 160 Hz to 45 Hz over the first 0.2 s, when t*5
                    // reaches 1, and then holds at 45 Hz.
                    phase += 2f * Mathf.PI * Mathf.Lerp(160f, 45f, Mathf.Min(1f, t * 5f)) / SampleRate;
                    float body = Mathf.Sin(phase) * Mathf.Exp(-t * 6f);
                    float crack = ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 35f);
                    float blink = Mathf.Sin(2f * Mathf.PI * 2600f * t) * Mathf.Exp(-t * 60f) * 0.5f;
                    // The mix is tanh soft-clipped, then shaped by a 0.002 s attack ramp of about
                    // 44 samples.
                    data[i] = (float)Math.Tanh((body * 1.3f + crack + blink) * 1.2f) * Mathf.Min(1f, i / (SampleRate * 0.002f));
                }
                _spikeBurst = Make("Rift_SpikeBurst", data);
            }
            Play(pos, _spikeBurst, 2.6f);
        }

        // 구체: 떠오르며 올라가는 음, 떨어질 때 묵직한 충돌음.
        internal static void PlayOrbRise(Vector3 pos)
        {
            if (_orbRise == null)
            {
                int n = (int)(SampleRate * 1.4f);
                var data = new float[n];
                float phase = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate, u = i / (float)n;
                    // Frequency follows u squared from 90 Hz to 260 Hz, so the rise is slow at
                    // first and steepest at the end; at the midpoint it is about 132 Hz.
                    phase += 2f * Mathf.PI * Mathf.Lerp(90f, 260f, u * u) / SampleRate;
                    float wob = 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 11f * t);
                    float env = Mathf.Min(1f, i / (SampleRate * 0.1f)) * (1f - 0.4f * u);
                    // The second sine runs at 1.5 times the phase, a partial a fifth above the
                    // fundamental. env fades in over 0.1 s and sinks linearly to 0.6 by the end.
                    data[i] = (Mathf.Sin(phase) + 0.5f * Mathf.Sin(phase * 1.5f)) * wob * env * 0.4f;
                }
                _orbRise = Make("Rift_OrbRise", data);
            }
            Play(pos, _orbRise, 1.8f);
        }

        internal static void PlayOrbImpact(Vector3 pos)
        {
            if (_orbImpact == null)
            {
                int n = (int)(SampleRate * 1.6f);
                var data = new float[n];
                var rnd = new System.Random(25);
                float ph = 0f, lp = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)SampleRate;
                    // Pitch drops from 110 Hz to 35 Hz over the first 1/6 s and then holds.
                    ph += 2f * Mathf.PI * Mathf.Lerp(110f, 35f, Mathf.Min(1f, t * 6f)) / SampleRate;
                    float sub = Mathf.Sin(ph) * Mathf.Exp(-t * 3.5f);
                    float r = (float)rnd.NextDouble() * 2f - 1f;
                    // Noise low-passed with a coefficient of 0.12 gives the thump layer a dull,
                    // muffled body.
                    lp += (r - lp) * 0.12f;
                    float thump = lp * 2.2f * Mathf.Exp(-t * 5f);
                    data[i] = (float)Math.Tanh((sub * 1.4f + thump) * 1.2f) * Mathf.Min(1f, i / (SampleRate * 0.003f)) * 0.9f;
                }
                _orbImpact = Make("Rift_OrbImpact", data);
            }
            Play(pos, _orbImpact, 2.6f);
        }

        private static AudioClip Make(string name, float[] data)
        {
            // This creates a mono, non-streamed clip whose length in seconds is the sample count
            // divided by SampleRate.
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static void Play(Vector3 pos, AudioClip clip, float volume)
        {
            // A separate GameObject per call means simultaneous plays never cut each other off.
            var go = new GameObject("Rift_SwampSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // The requested volume is passed through RiftVolume.Scale before being applied to the
            // source.
            src.volume = RiftVolume.Scale(volume);
            // A spatialBlend of 1 makes the source fully 3D. With logarithmic rolloff it plays at
            // full level within 8 units and stops attenuating at 60.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 8f;
            src.maxDistance = 60f;
            src.Play();
            // The object is destroyed 0.2 s after the clip length, which leaves a margin so the
            // tail is not cut off.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
