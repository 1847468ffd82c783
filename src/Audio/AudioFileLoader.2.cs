using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio;

/// <summary>
/// wave_blast.wav를 임베디드 리소스에서 읽어 SealAudio.Decode로 디코드합니다.
/// 실패하면 WaveBlastClip은 null로 남고 호출 측이 합성 사운드로 폴백합니다.
/// </summary>
internal static class AudioFileLoader
{
    private const string ResourceName = "Rift.asset.wave_blast.wav";

    internal static AudioClip WaveBlastClip { get; private set; }

    /// 성공할 때까지 호출될 때마다 로드를 시도합니다. WaveBlastClip != null 이면 즉시 반환.
    internal static void LoadOnce(MonoBehaviour host)
    {
        // A failed load leaves the clip null, so the next call reads and decodes the resource
        // again.
        if (WaveBlastClip != null) return;
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (s == null)
            {
                Plugin.Log.LogWarning("[Rift] wave_blast.wav 임베디드 리소스를 찾지 못함 — 합성 사운드로 폴백");
                return;
            }
            var ms = new MemoryStream();
            s.CopyTo(ms);
            var clip = SealAudio.Decode("WaveBlast", ms.ToArray());
            // A clip of zero length is treated as a failure, so callers use the synthesized sound
            // instead.
            if (clip == null || clip.length <= 0f)
            {
                Plugin.Log.LogWarning("[Rift] wave_blast.wav 디코드 실패 — 합성 사운드로 폴백");
                return;
            }
            WaveBlastClip = clip;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] wave_blast.wav 로드 실패: {e.Message} — 합성 사운드로 폴백");
        }
    }
}
