/*
 * Plays the swamp boss phase-3 sound effects. Each named cue is loaded from an embedded WAV
 * resource, decoded once and cached, then played from a temporary AudioSource that destroys itself
 * after the clip. When a resource is missing or fails to decode, one-shot cues are routed to
 * existing sounds from other audio classes, while the charge cue and the four loop cues get
 * procedurally generated clips instead. All playback goes through NewSource, which applies each
 * name's volume and distance from Specs. Loops are handed back to the caller, who must later pass
 * them to StopLoop so they fade out and are destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.Audio;

/// <summary>
/// 늪 보스 3페이즈 효과음(WAV 리소스). 리소스가 빠진 소리는 기존 소리/합성음으로 폴백한다.
/// </summary>
internal static class SwampPhase3Audio
{
    /// <summary>
    /// Each name is both the key into Specs and the stem of the embedded resource
    /// Rift.asset.&lt;name&gt;.wav that Get loads.
    /// </summary>
    internal const string IntroRoar = "swamp_p3_intro_roar";
    internal const string IntroShock = "swamp_p3_intro_shock";
    internal const string GimmickSting = "swamp_p3_gimmick_sting";
    internal const string RestStart = "swamp_p3_rest_start";
    internal const string RestLoop = "swamp_p3_rest_loop";
    internal const string RestTick = "swamp_p3_rest_tick";
    internal const string RestEnd = "swamp_p3_rest_end";
    internal const string Enrage = "swamp_p3_enrage";
    internal const string GimmickClear = "swamp_p3_gimmick_clear";

    internal const string RockRise = "swamp_p3_rock_rise";
    internal const string BreathCharge = "swamp_p3_breath_charge";
    internal const string BreathBlast = "swamp_p3_breath_blast";
    internal const string BreathBlocked = "swamp_p3_breath_blocked";
    internal const string BreathHit = "swamp_p3_breath_hit";
    internal const string RockSink = "swamp_p3_rock_sink";

    internal const string FloodWarn = "swamp_p3_flood_warn";
    internal const string StepRise = "swamp_p3_step_rise";
    internal const string FloodRise = "swamp_p3_flood_rise";
    internal const string FloodLoop = "swamp_p3_flood_loop";
    internal const string FloodTick = "swamp_p3_flood_tick";
    internal const string FloodRecede = "swamp_p3_flood_recede";
    internal const string StepSink = "swamp_p3_step_sink";

    internal const string RopeRise = "swamp_p3_rope_rise";
    internal const string RopeLoop = "swamp_p3_rope_loop";
    internal const string RopePass = "swamp_p3_rope_pass";
    internal const string RopeCue = "swamp_p3_rope_cue";
    internal const string RopeSpeedup = "swamp_p3_rope_speedup";
    internal const string RopeReverse = "swamp_p3_rope_reverse";
    internal const string RopeHit = "swamp_p3_rope_hit";
    internal const string RopeSink = "swamp_p3_rope_sink";
    internal const string RopeSpikeCue = "swamp_p3_rope_spike_cue";

    internal const string BeamCharge = "swamp_p3_beam_charge";
    internal const string BeamIgnite = "swamp_p3_beam_ignite";
    internal const string BeamLoop = "swamp_p3_beam_loop";
    internal const string BeamReverse = "swamp_p3_beam_reverse";
    internal const string BeamHit = "swamp_p3_beam_hit";
    internal const string BeamEnd = "swamp_p3_beam_end";
    /// <summary>
    /// Volume multiplier and maximum hearing distance for each cue. A MaxDistance of 0 makes
    /// NewSource play the cue fully 2D with no distance falloff. Names absent here get Spec(0.8,
    /// 80).
    /// </summary>
    private static readonly Dictionary<string, Spec> Specs = new()
    {
        [IntroRoar] = new(1.3f, 150f), [IntroShock] = new(1.2f, 150f), [GimmickSting] = new(0.9f, 0f),
        [RestStart] = new(1.1f, 120f), [RestLoop] = new(0.4f, 40f), [RestTick] = new(0.8f, 0f),
        [RestEnd] = new(1.1f, 120f), [Enrage] = new(1.3f, 150f), [GimmickClear] = new(0.7f, 0f),
        [RockRise] = new(1.0f, 60f), [BreathCharge] = new(1.1f, 120f), [BreathBlast] = new(1.3f, 150f),
        [BreathBlocked] = new(0.8f, 0f), [BreathHit] = new(0.9f, 0f), [RockSink] = new(0.8f, 50f),
        [FloodWarn] = new(1.0f, 120f), [StepRise] = new(0.9f, 50f), [FloodRise] = new(1.1f, 120f),
        [FloodLoop] = new(0.5f, 80f), [FloodTick] = new(0.7f, 0f), [FloodRecede] = new(1.0f, 120f),
        [StepSink] = new(0.8f, 50f),
        [RopeRise] = new(1.0f, 100f), [RopeLoop] = new(0.6f, 100f), [RopePass] = new(0.9f, 0f),
        [RopeCue] = new(0.8f, 0f), [RopeSpeedup] = new(0.9f, 100f), [RopeReverse] = new(1.0f, 100f),
        [RopeHit] = new(1.0f, 0f), [RopeSink] = new(0.9f, 100f), [RopeSpikeCue] = new(1.0f, 100f),
        [BeamCharge] = new(1.0f, 120f), [BeamIgnite] = new(1.2f, 150f), [BeamLoop] = new(0.55f, 100f),
        [BeamReverse] = new(1.0f, 120f), [BeamHit] = new(0.9f, 0f), [BeamEnd] = new(1.0f, 120f),
    };
    /// <summary>
    /// Decoded resource clips keyed by cue name. Failed holds the names whose resource was missing
    /// or undecodable, so Get never retries or re-warns them.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Cache = new();
    private static readonly HashSet<string> Failed = new();
    /// <summary>
    /// Procedural clips keyed by cue name, built once by PlaySynth or SynthLoop and reused on every
    /// later call.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Synth = new();
    /// <summary>
    /// Time.time of the last accepted play for each name, read and written only by Throttled.
    /// </summary>
    private static readonly Dictionary<string, float> LastPlayed = new();
    private const float MinDistance = 10f;
    private const int SynthRate = 22050;

    private static bool Throttled(string name, float window)
    {
        // A window of 0 or less never blocks, but the time is still recorded below. Example: with
        // window 2 and the last play at 10.0, a call at 11.5 is rejected, while one at 12.0 is
        // accepted and becomes the new reference.
        if (window > 0f && LastPlayed.TryGetValue(name, out var last) && Time.time - last < window) return true;
        LastPlayed[name] = Time.time;
        return false;
    }

    internal static void Play(string name, Vector3 pos, float window = 0f, float volumeScale = 1f)
    {
        if (Throttled(name, window)) return;
        var clip = Get(name);
        // With no resource the cue goes to Fallback instead, and this call has already been
        // counted by the throttle.
        if (clip == null) { Fallback(name, pos); return; }
        var src = NewSource(pos, null, clip, name, false, volumeScale);
        src.Play();
        // The temporary object is destroyed 0.2 s after the clip's length has elapsed.
        Object.Destroy(src.gameObject, clip.length + 0.2f);
    }

    internal static void Play2D(string name, float window = 0f)
    {
        var pl = Player.m_localPlayer;
        // The position only places the source and the fallback sounds; with no local player it is
        // the world origin.
        var pos = pl != null ? pl.transform.position : Vector3.zero;
        if (Throttled(name, window)) return;
        var clip = Get(name);
        if (clip == null) { Fallback(name, pos, true); return; }
        var src = NewSource(pos, null, clip, name, false, 1f);
        // Overrides the Specs-based blend, so the cue plays at the same level wherever the
        // listener is.
        src.spatialBlend = 0f;
        src.Play();
        Object.Destroy(src.gameObject, clip.length + 0.2f);
    }

    /// <summary>곡의 끝이 충전이 끝나는 시점에 맞도록 재생한다. 리소스가 없으면 그 길이의 합성음을 쓴다.</summary>
    internal static void PlayCharge(string name, Vector3 pos, float untilSeconds)
    {
        var clip = Get(name);
        // The synthesized charge is cached by name on first use, so the first untilSeconds sets
        // its length and later calls reuse that clip. This method has no throttle, unlike Play.
        if (clip == null) { PlaySynth(name, pos, () => ChargeSamples(untilSeconds)); return; }
        var src = NewSource(pos, null, clip, name, false, 1f);
        // Starts part-way in so the clip ends untilSeconds from now. Example: a 3 s clip with
        // untilSeconds 1.2 starts at 1.8 s. An untilSeconds longer than the clip starts at 0 and
        // ends early, and 0 or less plays only the last 0.05 s.
        src.time = Mathf.Clamp(clip.length - untilSeconds, 0f, clip.length - 0.05f);
        src.Play();
        Object.Destroy(src.gameObject, clip.length + 0.2f);
    }

    // MARK: - loops

    internal static AudioSource StartLoop(string name, Transform follow, Vector3 pos)
    {
        // Only RestLoop, FloodLoop, RopeLoop and BeamLoop have a synthesized fallback. Any other
        // name without a resource returns null, so callers must handle a null source.
        var clip = Get(name) ?? SynthLoop(name);
        if (clip == null) return null;
        // With follow given, the source is parented to it and moves with it. The caller owns the
        // returned looping source and must end it with StopLoop.
        var src = NewSource(follow != null ? follow.position : pos, follow, clip, name, true, 1f);
        src.Play();
        return src;
    }

    internal static void SetPitch(AudioSource src, float pitch)
    {
        // Any requested pitch is clamped to 0.5–2, and a null source is ignored.
        if (src != null) src.pitch = Mathf.Clamp(pitch, 0.5f, 2f);
    }

    internal static void StopLoop(AudioSource src)
    {
        if (src == null) return;
        // Reuses an existing LoopFade, whose Begin ignores repeat calls, so stopping the same loop
        // twice does not restart the fade.
        var fade = src.gameObject.GetComponent<LoopFade>() ?? src.gameObject.AddComponent<LoopFade>();
        fade.Begin(src);
    }

    private static AudioSource NewSource(Vector3 pos, Transform follow, AudioClip clip, string name, bool loop, float volumeScale)
    {
        var spec = Specs.TryGetValue(name, out var s) ? s : new Spec(0.8f, 80f);
        var go = new GameObject("Rift_SwampP3Sfx");
        go.transform.position = pos;
        if (follow != null) go.transform.SetParent(follow, true);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = RiftVolume.Scale(spec.Volume * volumeScale);
        // Cues with MaxDistance 0 play in 2D; all others are fully 3D with logarithmic rolloff
        // starting at 10 m.
        src.spatialBlend = spec.MaxDistance > 0f ? 1f : 0f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = MinDistance;
        // Keeps maxDistance above MinDistance; for the 2D cues this yields 11.
        src.maxDistance = Mathf.Max(MinDistance + 1f, spec.MaxDistance);
        src.loop = loop;
        return src;
    }

    private static void Fallback(string name, Vector3 pos, bool local = false)
    {
        // Maps a cue with no resource to a similar existing sound. The 14 names with no case here
        // play nothing: the four loops, BreathCharge, BreathBlocked, RockSink, StepSink,
        // FloodRecede, RopePass, RopeSpeedup, RopeSink, BeamReverse and BeamEnd.
        switch (name)
        {
            case IntroRoar: case Enrage: case RestEnd:
                SwampJarAudio.Play("swamp_stun_end", pos, 0f); break;
            case IntroShock: case RockRise: case StepRise: case RopeRise:
                ProceduralAudio.PlayGroundBurstSfx(pos, 1f); break;
            case GimmickSting: MistAudio.PlaySummon(pos); break;
            case RestStart: SwampJarAudio.Play("swamp_stun_start", pos, 0f); break;
            case RestTick: MistAudio.PlayBroodTick(pos); break;
            case GimmickClear: MistAudio.PlayLightOn(pos); break;
            case BreathBlast: SwampJarAudio.Play("swamp_jar_explode", pos, 0f); break;
            case BreathHit: case FloodTick: case RopeCue: case RopeHit: case BeamHit:
                // These hit and tick cues share one beep, which is called without a position.
                ProceduralAudio.PlayCountdownBeep(); break;
            case FloodWarn: SwampAudio.PlayMireWarning(pos, 3f); break;
            case FloodRise: SwampAudio.PlayMireActivate(pos, 1f); break;
            case RopeReverse: SwampJarAudio.Play("swamp_plate_press", pos, 0f); break;
            case RopeSpikeCue: SwampAudio.PlaySpikeWarning(pos, 1.2f); break;
            case BeamCharge: SwampJarAudio.Play("swamp_giant_charged", pos, 0f); break;
            case BeamIgnite: SwampJarAudio.Play("swamp_jar_impact", pos, 0f); break;
        }
    }

    /// <summary>리소스가 없을 때 합성음을 만들어(이름별로 한 번) 재생한다.</summary>
    private static void PlaySynth(string name, Vector3 pos, Func<float[]> make)
    {
        // The samples are generated only on the first call for a name, as a mono clip at
        // SynthRate.
        if (!Synth.TryGetValue(name, out var clip))
        {
            var s = make();
            clip = AudioClip.Create("Rift_" + name, s.Length, 1, SynthRate, false);
            clip.SetData(s, 0);
            Synth[name] = clip;
        }
        var src = NewSource(pos, null, clip, name, false, 1f);
        src.Play();
        Object.Destroy(src.gameObject, clip.length + 0.2f);
    }

    /// <summary>충전 동안 갈수록 커지는 합성음.</summary>
    private static float[] ChargeSamples(float seconds)
    {
        var rate = SynthRate;
        // At least 0.5 s long; e.g. seconds 2 gives 44100 samples at 22050 Hz.
        var n = (int)(rate * Mathf.Max(0.5f, seconds));
        var s = new float[n];
        // Uses a fixed seed, so every build of this clip has identical noise.
        var rng = new System.Random(93);
        float v = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            // A one-pole low-pass of white noise. Its coefficient rises from 0.02 to 0.2 across
            // the clip, letting more high frequencies through toward the end.
            v += ((float)rng.NextDouble() * 2f - 1f - v) * Mathf.Lerp(0.02f, 0.2f, t);
            // Gain grows as 1.5·t², e.g. 0.375 halfway, peaking at the last sample.
            s[i] = v * 3f * t * t * 0.5f;   // 갈수록 커지는 웅웅거림
        }
        return s;
    }

    private static AudioClip SynthLoop(string name)
    {
        // Only the four loop cues are synthesized; anything else returns null to StartLoop.
        if (name != RestLoop && name != FloodLoop && name != RopeLoop && name != BeamLoop) return null;
        if (Synth.TryGetValue(name, out var cached)) return cached;
        // 44100 samples are written at SynthRate 22050 Hz, so each loop lasts 2 s and t below runs
        // from 0 to 2.
        var rate = 44100; var n = rate;
        var s = new float[n];
        // The seed depends only on the name's length, so a given loop's noise is the same on every
        // build.
        var rng = new System.Random(94 + name.Length);
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)SynthRate;
            float noise = (float)rng.NextDouble() * 2f - 1f;
            // This low-pass noise with coefficient 0.04 is used by the rest and flood variants
            // only.
            lp += (noise - lp) * 0.04f;
            switch (name)
            {
                // The modulation factor swings between 0.5 and 1 over one full 2 s cycle.
                case RestLoop: s[i] = lp * 3f * (0.75f + 0.25f * Mathf.Sin(Mathf.PI * t)) * 0.3f; break; // 웅웅거리며 차오름
                // Each sample has a 0.0006 chance of adding a 0.3 click, about 26 clicks per 2 s
                // loop.
                case FloodLoop: s[i] = lp * 3f * 0.35f + (rng.NextDouble() < 0.0006 ? 0.3f : 0f); break; // 물 + 가끔 물방울
                // A 120 Hz sawtooth whose level swings between 0.04 and 0.2 once per second.
                case RopeLoop: s[i] = ((t * 120f % 1f) * 2f - 1f) * 0.2f * (0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * t)); break; // 도르르르르
                default: s[i] = Mathf.Sin(2f * Mathf.PI * 90f * t) * 0.3f + noise * 0.09f; break;   // 빔 긴장음
            }
        }
        // 441 samples, or 20 ms at 22050 Hz. The first 441 samples are blended with the last 441,
        // starting at the tail's value and ramping to their own.
        int fade = SynthRate / 50;
        for (int i = 0; i < fade; i++)
        {
            float f = i / (float)fade;
            s[i] = s[i] * f + s[n - fade + i] * (1f - f);
        }
        var clip = AudioClip.Create("Rift_" + name, n, 1, SynthRate, false);
        clip.SetData(s, 0);
        Synth[name] = clip;
        return clip;
    }

    // MARK: - 리소스

    private static AudioClip Get(string name)
    {
        // Each name is loaded at most once: a success is cached, and a failure returns null here
        // without another attempt.
        if (Cache.TryGetValue(name, out var clip)) return clip;
        if (Failed.Contains(name)) return null;
        clip = null;
        string warn = null;
        var resource = "Rift.asset." + name + ".wav";
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null) warn = "[Rift] 3페이즈 효과음 리소스 없음: " + resource + " - 기존 소리/합성으로 폴백(이 소리의 이후 경고 생략)";
            else
            {
                var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                // The whole resource is buffered and passed to SealAudio.Decode. A null result
                // from it is logged with the generic decode message below.
                clip = SealAudio.Decode(name, ms.ToArray());
            }
        }
        catch (System.Exception e)
        {
            warn = "[Rift] 3페이즈 효과음 로드 실패(" + name + "): " + e.Message + " - 기존 소리/합성으로 폴백(이 소리의 이후 경고 생략)";
        }
        if (clip == null)
        {
            // The warning is logged only on the first failure for a name, since later calls return
            // at the Failed check.
            if (Failed.Add(name)) Plugin.Log.LogWarning(warn ?? "[Rift] 3페이즈 효과음 디코드 실패: " + name + " - 기존 소리/합성으로 폴백");
        }
        else Cache[name] = clip;
        return clip;
    }

    private sealed class LoopFade : MonoBehaviour
    {
        private AudioSource _src;
        private float _start;
        private float _t;

        internal void Begin(AudioSource src)
        {
            // A second Begin is ignored, which keeps the original starting volume.
            if (_src != null) return;
            _src = src;
            _start = src.volume;
            transform.SetParent(null, true);   // 보스가 죽은 뒤에도 꼬리를 흐린다
        }

        private void Update()
        {
            // Does nothing until Begin has been called.
            if (_src == null) return;
            _t += Time.deltaTime;
            // Linear fade over 0.3 s from the volume at Begin; e.g. after 0.15 s it is at half.
            // Destroying the object also removes its AudioSource.
            _src.volume = Mathf.Lerp(_start, 0f, _t / 0.3f);
            if (_t >= 0.3f) Destroy(gameObject);
        }
    }

    /// <summary>
    /// The immutable volume multiplier and maximum hearing distance that NewSource reads for one
    /// cue.
    /// </summary>
    private struct Spec
    {
        internal readonly float Volume;
        internal readonly float MaxDistance;
        internal Spec(float volume, float maxDistance) { Volume = volume; MaxDistance = maxDistance; }
    }
}
