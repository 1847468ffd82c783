/*
 * Plays the volcano eruption sounds from embedded WAV resources, each loaded once and cached,
 * through temporary 3D AudioSources. The rise, launch and landing calls fall back to
 * ProceduralAudio synths when a resource is missing. The shared variants play at reduced volume
 * and return false instead of synthesizing, which leaves the fallback choice to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio;

/// <summary>화산 효과음(WAV 리소스). 리소스가 없으면 합성 사운드로 폴백한다. 파일명 = 리소스명.</summary>
internal static class VolcanoAudio
{
    /// <summary>
    /// Multiplier for listeners in another region; e.g. a volumeScale of 1 plays at 0.35.
    /// </summary>
    private const float OtherRegionVolume = 0.35f;
    private static readonly Dictionary<string, AudioClip> Cache = new();
    private static readonly HashSet<string> Failed = new();

    internal static void PlayRise(Vector3 pos, float volumeScale)
    {
        if (!Play("volcano_rise", pos, volumeScale)) ProceduralAudio.PlayGroundBurstSynth(pos, volumeScale);
    }

    internal static void PlayLaunch(Vector3 pos, float volumeScale)
    {
        if (!Play("volcano_launch", pos, volumeScale)) ProceduralAudio.PlayGroundBurstSynth(pos, volumeScale);
    }

    internal static void PlayLanding(Vector3 pos, float flight, float volumeScale)
    {
        // flight is passed only to the synthesized fallback.
        if (!Play("volcano_landing", pos, volumeScale)) ProceduralAudio.PlayGroundChargeSynth(pos, flight, volumeScale);
    }

    /// <summary>다른 구역의 청자용(음량을 줄여 재생) — 리소스가 없으면 합성 없이 false를 돌려준다.</summary>
    internal static bool TryPlayRiseShared(Vector3 pos, float volumeScale)
    {
        return Play("volcano_rise", pos, volumeScale * OtherRegionVolume);
    }

    internal static bool TryPlayLandingShared(Vector3 pos, float volumeScale)
    {
        return Play("volcano_landing", pos, volumeScale * OtherRegionVolume);
    }

    /// <summary>
    /// Returns false when no clip could be loaded, so each caller decides whether to synthesize.
    /// </summary>
    private static bool Play(string name, Vector3 pos, float volumeScale)
    {
        var clip = Get(name);
        if (clip == null) return false;
        var go = new GameObject("Rift_VolcanoSfx");
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        // The scale is clamped to 0–1 first, so values above 1 play no louder than 1.
        src.volume = RiftVolume.Scale(Mathf.Clamp01(volumeScale));
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 8f;
        src.maxDistance = 60f;
        src.Play();
        Object.Destroy(go, clip.length + 0.2f);
        return true;
    }

    private static AudioClip Get(string name)
    {
        if (Cache.TryGetValue(name, out var clip)) return clip;
        if (Failed.Contains(name)) return null;
        clip = null;
        var resource = "Rift.asset." + name + ".wav";
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null) Plugin.Log.LogWarning("[Rift] 화산 효과음 리소스 없음: " + name + " - 합성 사운드로 폴백");
            else
            {
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                clip = SealAudio.Decode(name, ms.ToArray());
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Rift] 화산 효과음 로드 실패(" + name + "): " + e.Message + " - 합성 사운드로 폴백");
        }
        // Any null result, including a null from SealAudio.Decode, which logs nothing here, is
        // added to Failed so later calls skip loading and logging.
        if (clip == null) Failed.Add(name);
        else Cache[name] = clip;
        return clip;
    }
}
