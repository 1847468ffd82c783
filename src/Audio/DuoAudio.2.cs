/*
 * Synthesizes three short effect sounds in code on first request, caches each clip in a static
 * field, and plays it as a local 2D one-shot. Each public method fills a mono float buffer at
 * 22050 Hz and soft-clips it with tanh. It then wraps the buffer through Make and hands it to
 * Play, which spawns a throwaway AudioSource object.
 */
using UnityEngine;

namespace Rift.Audio;

/// <summary>
/// 듀오 기믹 사운드: 코드로 생성한 PCM -> AudioClip, 로컬 원샷 재생
/// - swap(구슬 교대 완료): 2음 상행 벨 차임(C5 -> G5)
/// - penalty(동시 판정 실패): 감쇠 저음 + 금속성 버저
/// - heal(공명의 하트): 3음 상행 화음(E5 -> G#5 -> B5)
/// </summary>
internal static class DuoAudio
{
    private const int SampleRate = 22050;
    private static AudioClip _swap, _penalty, _heal;

    internal static void PlaySwap()
    {
        if (_swap == null)
        {
            // 0.70 s at 22050 Hz gives 15435 samples.
            int n = (int)(SampleRate * 0.70f);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float v = Bell(t, 0f, 523.25f, 5f) + Bell(t, 0.16f, 783.99f, 5f);
                // Tanh soft-clips the summed bells into (-1, 1), so overlapping notes never exceed
                // the sample range.
                d[i] = (float)System.Math.Tanh(v * 0.8f);
            }
            _swap = Make("Rift_DuoSwap", d);
        }
        Play(_swap, 0.55f);
    }

    internal static void PlayPenalty()
    {
        if (_penalty == null)
        {
            int n = (int)(SampleRate * 0.80f);
            var d = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                // The pitch slides linearly from 95 Hz to 60 Hz over the first 1/3 s, then holds.
                // Phase is accumulated per sample, so the slide stays continuous instead of
                // jumping.
                float f = 95f - 35f * Mathf.Min(1f, t * 3f);
                phase += 2f * Mathf.PI * f / SampleRate;
                float low = Mathf.Sin(phase) * Mathf.Exp(-t * 6f) * 1.1f;
                // The two tones are 18 Hz apart and beat against each other, which gives the rough
                // buzzer texture.
                float buzz = (Mathf.Sin(2f * Mathf.PI * 311f * t) + Mathf.Sin(2f * Mathf.PI * 329f * t)) * 0.25f * Mathf.Exp(-t * 7f);
                d[i] = (float)System.Math.Tanh((low + buzz) * 1.2f);
            }
            _penalty = Make("Rift_DuoPenalty", d);
        }
        Play(_penalty, 0.75f);
    }

    internal static void PlayHeal()
    {
        if (_heal == null)
        {
            int n = (int)(SampleRate * 0.90f);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                // Onsets at 0, 0.09 and 0.18 s stagger the three notes into a rising arpeggio.
                float v = Bell(t, 0f, 659.25f, 4f) + Bell(t, 0.09f, 830.61f, 4f) + Bell(t, 0.18f, 987.77f, 4f);
                d[i] = (float)System.Math.Tanh(v * 0.7f);
            }
            _heal = Make("Rift_DuoHeal", d);
        }
        Play(_heal, 0.55f);
    }

    /// 2.76배 배음 섞인 지수감쇠 종소리(start부터)
    private static float Bell(float t, float start, float freq, float decay)
    {
        float lt = t - start;
        if (lt < 0f) return 0f;
        // A 5 ms linear attack avoids a click at onset. With decay 5, the envelope halves roughly
        // every 0.14 s.
        float env = Mathf.Min(1f, lt / 0.005f) * Mathf.Exp(-lt * decay);
        return (Mathf.Sin(2f * Mathf.PI * freq * lt) + 0.35f * Mathf.Sin(2f * Mathf.PI * freq * 2.76f * lt)) * env * 0.5f;
    }

    private static AudioClip Make(string name, float[] data)
    {
        var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Play(AudioClip clip, float volume)
    {
        var go = new GameObject("Rift_DuoSfx");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = RiftVolume.Scale(volume);
        src.spatialBlend = 0f; // 2D — 로컬 재생
        src.Play();
        Object.Destroy(go, clip.length + 0.2f);
    }
}
