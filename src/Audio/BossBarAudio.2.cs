/*
 * Plays a one-shot 2D sound when the boss bar changes phase, loading that phase's WAV from
 * embedded resources on first use. Play maps the phase to a resource name. Get checks a success
 * cache and a failure set so each name is loaded at most once. Load reads the resource bytes and
 * passes them to Decode, which walks the RIFF chunks and builds a clip. A missing resource or any
 * exception yields null, and the sound is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio;

/// <summary>보스바(페이즈 카운터) 전환 효과음 — asset/bossbar_phase1~3.wav 임베디드 리소스에서 로드</summary>
internal static class BossBarAudio
{
    private static readonly Dictionary<string, AudioClip> Cache = new();
    // 로드 실패한 이름은 재시도하지 않고 소리 없이 진행(리소스는 플러그인 내장이라 재시도해도 결과가 같음)
    private static readonly HashSet<string> Failed = new();

    internal static void Play(int phase, float volumeScale = 1f)
    {
        // Only phases 1 to 4 play; 0 or 5 return silently without a log.
        if (phase is < 1 or > 4) return;
        var name = "bossbar_phase" + Mathf.Min(phase, 3); // 4페이즈는 3페이즈 소리 재사용
        var clip = Get(name);
        if (clip == null) { Plugin.Log.LogWarning($"[Rift] 보스바 전환음 재생 건너뜀(클립 없음): phase={phase}"); return; }
        var go = new GameObject("Rift_BossBarSfx");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = RiftVolume.Scale(Mathf.Min(1f, phase >= 3 ? 1.1f : 1f) * volumeScale);
        src.spatialBlend = 0f;
        src.Play();
        // The temporary object is destroyed 0.3 s after the clip ends, so each call leaves nothing
        // behind.
        UnityEngine.Object.Destroy(go, clip.length + 0.3f);
    }

    private static AudioClip Get(string name)
    {
        if (Cache.TryGetValue(name, out var c)) return c;
        if (Failed.Contains(name)) return null;
        var clip = Load(name);
        // Recording the miss means a missing or broken resource is looked up and warned about only
        // once, though Play still warns on every call for that phase.
        if (clip == null) Failed.Add(name);
        else Cache[name] = clip;
        return clip;
    }

    // 임베디드 리소스에서 WAV를 읽어 디코드합니다. 리소스가 없거나 실패하면 null.
    private static AudioClip Load(string name)
    {
        var resourceName = "Rift.asset." + name + ".wav";
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (s == null)
            {
                Plugin.Log.LogWarning("[Rift] 보스바 전환 효과음 리소스 없음: " + resourceName + " - 소리 없이 진행");
                return null;
            }
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return Decode(name, ms.ToArray());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 보스바 전환 효과음 로드 실패({name}): {e.Message} - 소리 없이 진행");
            return null;
        }
    }

    // WAV 디코드(RIFF 헤더 검증 + 16비트 PCM만 지원)
    private static AudioClip Decode(string name, byte[] b)
    {
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new InvalidDataException("RIFF 아님");
        int ch = 1, sampleRate = 16000, bits = 16;
        int dataOff = -1, dataLen = 0;
        // Offset 12 skips the RIFF tag, the file size and the form type; each chunk that follows
        // is a 4-byte id plus a 4-byte length.
        int p = 12;
        while (p + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
            int len = BitConverter.ToInt32(b, p + 4);
            if (id == "fmt ") { ch = BitConverter.ToInt16(b, p + 10); sampleRate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
            else if (id == "data") { dataOff = p + 8; dataLen = Mathf.Min(len, b.Length - dataOff); break; }
            // RIFF chunks of odd length carry one pad byte, so a 17-byte chunk advances p by 8 +
            // 17 + 1 = 26.
            p += 8 + len + (len & 1);
        }
        if (dataOff < 0 || bits != 16 || ch < 1) throw new InvalidDataException($"지원하지 않는 WAV(bits={bits}, ch={ch})");
        // This is the frame count; for example, 44100 data bytes in stereo give 44100 / 4 = 11025
        // frames and 22050 interleaved samples.
        int n = dataLen / (2 * ch);
        var samples = new float[n * ch];
        for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(b, dataOff + i * 2) / 32768f;
        var clip = AudioClip.Create("Rift_" + name, n, ch, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
