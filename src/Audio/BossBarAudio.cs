/*
 * Plays a flat 2D chime when the boss bar enters a phase. Clips come from embedded WAV resources
 * named by phase and are decoded here. Get caches each clip by name. A load that fails goes into a
 * separate set, so the lookup and its warning happen once per name. Decode throws on bad input,
 * and Load turns that into null, so a broken resource only means no sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>보스바 단계 전환 효과음.
    /// EN: Boss-bar phase-change sounds. This keeps its own small WAV decoder and caches
    ///     the resulting AudioClip; an unreadable resource simply plays nothing.
    ///     KO: 보스바 단계 전환 효과음. 자체 WAV 디코더를 두고 결과 AudioClip을 캐시한다.
    ///     리소스를 못 읽으면 소리 없이 진행한다.</summary>
    internal static class BossBarAudio
    {
        /// <summary>
        /// Decoded clips by name, kept for the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache =
            new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose load failed, so they are never tried again.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        /// <summary>Plays the chime for a phase entry. volumeScale multiplies the volume.
        /// KO: 단계 진입 알림음을 재생한다. volumeScale은 볼륨에 곱해진다.</summary>
        internal static void Play(int phase, float volumeScale = 1f)
        {
            // Only phases 1 to 4 play anything.
            if (phase < 1 || phase > 4) return;
            AudioClip clip =
                Get("bossbar_phase" + Mathf.Min(phase, 3));
            if (clip == null)
            {
                Plugin.Log.LogWarning(
                    $"[Rift] 보스바 전환음 재생 건너뜀(클립 없음): phase={phase}");
                return;
            }
            // Each call makes its own short-lived object, so chimes that overlap do not cut each
            // other off.
            var go = new GameObject("Rift_BossBarSfx");
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(
                Mathf.Min(1f, phase >= 3 ? 1.1f : 1f) * volumeScale);
            // A spatialBlend of 0 makes the sound 2D, heard the same everywhere.
            src.spatialBlend = 0f;
            src.Play();
            // The object is destroyed 0.3 s after the clip ends, which leaves the tail time to
            // finish.
            UnityEngine.Object.Destroy(go, clip.length + 0.3f);
        }

        // ===== 내부 — WAV 디코더 =====

        private static AudioClip Get(string name)
        {
            if (Cache.TryGetValue(name, out AudioClip c)) return c;
            if (Failed.Contains(name)) return null;
            AudioClip loaded = Load(name);
            // A null result is recorded as failed and never cached, so a Cache hit is always a
            // real clip.
            if (loaded == null) Failed.Add(name); else Cache[name] = loaded;
            return loaded;
        }

        private static AudioClip Load(string name)
        {
            string resource = "Rift.asset." + name + ".wav";
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[Rift] 보스바 전환 효과음 리소스 없음: " + resource +
                                              " - 소리 없이 진행");
                        return null;
                    }
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    // Decode throws on unsupported data, and the catch below turns that into null.
                    return Decode(name, ms.ToArray());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 보스바 전환 효과음 로드 실패(" + name + "): " + e.Message +
                                      " - 소리 없이 진행");
                return null;
            }
        }

        // 표준 RIFF/PCM WAV(16비트) 디코더. fmt/data 청크를 찾아 16비트 정수 샘플을
        // float로 바꿔 AudioClip으로 만든다. 16비트가 아니면 예외를 던진다.
        private static AudioClip Decode(string name, byte[] b)
        {
            // 44 bytes is the smallest canonical PCM WAV header.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("RIFF 아님");
            // These defaults stay in effect when no fmt chunk comes before data.
            int channels = 1, sampleRate = 16000, bits = 16, dataIndex = -1, dataLen = 0;
            // Skips the 12-byte RIFF header (id, size, form type); the form type is not checked.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    // Offsets are from the chunk start: 8 header bytes, then channels at +2,
                    // sample rate at +4 and bits per sample at +14 inside the fmt body.
                    channels   = BitConverter.ToInt16(b, p + 10);
                    sampleRate = BitConverter.ToInt32(b, p + 12);
                    bits       = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data")
                {
                    dataIndex = p + 8;
                    // A data length larger than the bytes left is cut down to what the file holds.
                    dataLen = Mathf.Min(len, b.Length - dataIndex);
                    break;
                }
                // Chunks are padded to an even size. A chunk of length 5 moves p by 8 + 5 + 1 =
                // 14.
                p += 8 + len + (len & 1);
            }
            if (dataIndex < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException(
                    $"지원하지 않는 WAV(bits={bits}, ch={channels})");
            // Counts frames per channel. For example, 88200 data bytes in stereo give 88200 / 4 =
            // 22050 frames.
            int samples = dataLen / (2 * channels);
            var data = new float[samples * channels];
            for (int i = 0; i < data.Length; i++)
                data[i] = BitConverter.ToInt16(b, dataIndex + i * 2) / 32768f;
            var clip = AudioClip.Create("Rift_" + name, samples, channels, sampleRate, stream: false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
