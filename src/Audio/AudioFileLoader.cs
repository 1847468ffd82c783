/*
 * Loads the embedded wave-break WAV once and keeps it in WaveBlastClip. On a missing resource, a
 * decode failure or an exception, the property stays null and a warning is logged, so callers can
 * tell that they should play a synthesized sound instead.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>임베디드 wav 로드. 못 읽으면 null(합성 폴백).</summary>
    internal static class AudioFileLoader
    {
        private const string ResourceName = "Rift.asset.wave_blast.wav";

        /// <summary>웨이브 파괴 임팩트 클립. 로드 실패 시 null.
        /// EN: Wave-break impact clip. Null if loading fails.</summary>
        internal static AudioClip WaveBlastClip { get; private set; }

        internal static void LoadOnce(MonoBehaviour host)
        {
            // Only success sets the clip, so each later call tries the load again after a failure.
            if (WaveBlastClip != null) return;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[Rift] wave_blast.wav 임베디드 리소스를 찾지 못함 — 합성 사운드로 폴백");
                        return;
                    }
                    // The whole resource is copied into memory because SealAudio.Decode takes a
                    // byte array.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    AudioClip clip = SealAudio.Decode("WaveBlast", ms.ToArray());
                    // A clip with zero length counts as a failure, the same as null.
                    if (clip == null || clip.length <= 0f)
                    {
                        Plugin.Log.LogWarning("[Rift] wave_blast.wav 디코드 실패 — 합성 사운드로 폴백");
                        return;
                    }
                    WaveBlastClip = clip;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so a bad resource never stops the
                // caller.
                Plugin.Log.LogWarning("[Rift] wave_blast.wav 로드 실패: " + e.Message + " — 합성 사운드로 폴백");
            }
        }
    }
}
