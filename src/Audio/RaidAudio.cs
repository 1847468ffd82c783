/*
 * Plays one-shot sounds for raids, key drops and seals from WAV files embedded in the assembly.
 * Each name is read and decoded at most once, and either the clip or the failure is cached, so a
 * missing or broken resource logs one warning and then stays silent. RaidAudio looks up each cue's
 * volume and range in a table and drops quick repeats through PlayOnce. Its light-heal cue instead
 * spawns a prefab taken from ZNetScene. RiftKeyAudio holds a single clip, and SealAudio returns a
 * bool so callers can fall back to a built sound. RaidAudio and RiftKeyAudio use SealAudio.Decode
 * to turn file bytes into clips. All three classes take volume from RiftVolume, which reads the
 * master percentage each time a sound plays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Audio
{
    // 레이드 전용 효과음.
    // 리소스(assembly Rift.asset.<name>.wav)가 없거나 디코드에 실패해도 조용히 진행한다.
    internal static class RaidAudio
    {
        /// <summary>
        /// Each value is both the key into Specs and the file stem that Get loads, so a renamed cue
        /// needs a matching resource and a matching Specs entry.
        /// </summary>
        internal const string Shout = "raid_shout";
        internal const string Success = "raid_success";
        internal const string Fail = "raid_fail";
        internal const string CountTick = "raid_count_tick";
        internal const string MeteorSummon = "raid_meteor_summon";
        internal const string MeteorFall = "raid_meteor_fall";
        internal const string MeteorImpact = "raid_meteor_impact";
        internal const string MeteorShockwave = "raid_meteor_shockwave";
        internal const string ShieldBlock = "raid_shield_block";
        internal const string LightHeal = "raid_light_heal";
        internal const string BrandMark = "raid_brand_mark";
        internal const string BrandBlast = "raid_brand_blast";
        internal const string AltarIgnite = "raid_altar_ignite";
        internal const string AltarDouse = "raid_altar_douse";
        internal const string AltarBlast = "raid_altar_blast";
        internal const string CrystalSpawn = "raid_crystal_spawn";
        internal const string CrystalBeam = "raid_crystal_beam";
        internal const string CrystalShatter = "raid_crystal_shatter";
        internal const string CrystalBlast = "raid_crystal_blast";

        // light heal plays the vanilla heal sound prefab instead of a bundled file
        private const string HealVanillaSfx = "sfx_Potion_health_medium";
        /// <summary>
        /// The instantiated heal prefab is destroyed after this many seconds, whatever its own clip
        /// length.
        /// </summary>
        private const float VanillaSfxLife = 4f;

        /// <summary>
        /// Every raid cue is at full level within 10 m and then falls off logarithmically out to
        /// its MaxDistance.
        /// </summary>
        private const float MinDistance = 10f;
        private const float NearMaxDistance = 50f;
        private const float MidMaxDistance = 80f;
        private const float FarMaxDistance = 120f;

        /// <summary>
        /// An immutable pair for one cue: the base volume before master scaling, and the distance
        /// at which the cue becomes inaudible.
        /// </summary>
        private struct Spec
        {
            internal readonly float Volume;
            internal readonly float MaxDistance;

            internal Spec(float volume, float maxDistance)
            {
                Volume = volume;
                MaxDistance = maxDistance;
            }
        }

        // per-cue volume and audible range (50 / 80 / 120 m)
        private static readonly Dictionary<string, Spec> Specs = new Dictionary<string, Spec>
        {
            [Shout] = new Spec(1.0f, MidMaxDistance),
            [Success] = new Spec(1.0f, FarMaxDistance),
            [Fail] = new Spec(1.0f, FarMaxDistance),
            [CountTick] = new Spec(0.6f, NearMaxDistance),
            [MeteorSummon] = new Spec(1.0f, FarMaxDistance),
            [MeteorFall] = new Spec(0.8f, FarMaxDistance),
            [MeteorImpact] = new Spec(1.0f, FarMaxDistance),
            [MeteorShockwave] = new Spec(0.9f, FarMaxDistance),
            [ShieldBlock] = new Spec(1.0f, FarMaxDistance),
            [LightHeal] = new Spec(0.8f, MidMaxDistance),
            [BrandMark] = new Spec(0.9f, NearMaxDistance),
            [BrandBlast] = new Spec(1.0f, FarMaxDistance),
            [AltarIgnite] = new Spec(0.9f, MidMaxDistance),
            [AltarDouse] = new Spec(0.9f, NearMaxDistance),
            [AltarBlast] = new Spec(1.0f, FarMaxDistance),
            [CrystalSpawn] = new Spec(0.9f, MidMaxDistance),
            [CrystalBeam] = new Spec(0.7f, MidMaxDistance),
            [CrystalShatter] = new Spec(0.9f, NearMaxDistance),
            [CrystalBlast] = new Spec(1.0f, FarMaxDistance)
        };

        /// <summary>
        /// Decoded clips by cue name. Get puts each name into at most one of Cache and Failed.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names whose load failed. Get returns null for them without trying again, so the resource
        /// is not read again while this static state exists.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        // last play time per cue, used by PlayOnce to drop same-frame repeats
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        /// <summary>
        /// The default PlayOnce window: a repeat of the same cue within 0.3 s of its last play is
        /// dropped.
        /// </summary>
        internal const float BurstWindow = 0.3f;

        internal static void Play(string name, Vector3 pos)
        {
            // LightHeal never reads its WAV file or its Specs entry and never sets LastPlayed, so
            // PlayOnce never holds it back.
            if (name == LightHeal)
            {
                PlayVanilla(HealVanillaSfx, pos);
                return;
            }

            var clip = Get(name);
            if (clip == null) return;
            // The time is recorded only once a clip exists, so a failed cue never blocks later
            // PlayOnce calls. Direct Play calls set it as well, so a PlayOnce right after a Play
            // of the same cue is dropped.
            LastPlayed[name] = Time.time;

            // A cue missing from Specs falls back to volume 1 and 80 m.
            var spec = Specs.TryGetValue(name, out var s) ? s : new Spec(1f, MidMaxDistance);
            var go = new GameObject("Rift_RaidSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(spec.Volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDistance;
            src.maxDistance = spec.MaxDistance;
            src.Play();
            Object.Destroy(go, clip.length + 0.2f);
        }

        private static void PlayVanilla(string prefabName, Vector3 pos)
        {
            // Without a ZNetScene instance, or a prefab of that name, the sound is skipped.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return;
            // skip networked prefabs (a ZNetView anywhere in the hierarchy, children included)
            if (prefab.GetComponentInChildren<ZNetView>(true) != null) return;
            var go = Object.Instantiate(prefab, pos, Quaternion.identity);
            foreach (var src in go.GetComponentsInChildren<AudioSource>())
                src.volume *= RiftVolume.Scale(1f);
            Object.Destroy(go, VanillaSfxLife);
        }

        // fan-out callers (several hits landing in the same frame)
        internal static void PlayOnce(string name, Vector3 pos, float window = BurstWindow)
        {
            // Throttling is per name, so different cues never block each other. Example with the
            // 0.3 s window: plays at t = 10.0 and t = 10.1 keep only the first, and a call at
            // 10.35 plays.
            if (LastPlayed.TryGetValue(name, out var last) && Time.time - last < window) return;
            Play(name, pos);
        }

        // graceful: no resource / bad file -> null, silence + one warning (cached, so not spammed)
        private static AudioClip Get(string name)
        {
            // Cache is checked first and Failed second, and only then is the assembly read, so
            // each name is loaded at most once whatever the outcome.
            if (Cache.TryGetValue(name, out var cached)) return cached;
            if (Failed.Contains(name)) return null;

            AudioClip clip = null;
            string warned = null;
            // For example, the Shout cue becomes Rift.asset.raid_shout.wav.
            var res = "Rift.asset." + name + ".wav";
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null) warned = "[Rift] 레이드 효과음 리소스 없음: " + res + " - 소리 없이 진행(이 소리의 이후 경고 생략)";
                    else
                    {
                        // The stream is copied into memory because Decode takes the whole file as
                        // one byte array.
                        var ms = new System.IO.MemoryStream();
                        s.CopyTo(ms);
                        // Decode throws on data that is not RIFF or not 16-bit; the catch below
                        // turns that into a cached failure.
                        clip = SealAudio.Decode(name, ms.ToArray());
                    }
                }
            }
            catch (System.Exception e)
            {
                warned = "[Rift] 레이드 효과음 로드 실패(" + name + "): " + e.Message + " - 소리 없이 진행(이 소리의 이후 경고 생략)";
            }
            if (clip == null)
            {
                // Failed.Add returns true only the first time, so the warning is written once per
                // name. The last message covers a null clip that has no recorded reason.
                if (Failed.Add(name)) Plugin.Log.LogWarning(warned ?? "[Rift] 레이드 효과음 디코드 실패: " + name + " - 소리 없이 진행(이 소리의 이후 경고 생략)");
            }
            else Cache[name] = clip;
            return clip;
        }
    }

    // 마스터 볼륨 (Plugin.Global.General.MasterVolumePercent) gate for SFX.
    // Applied at play-time so the slider changes the next cue without re-creating clips.
    internal static class RiftVolume
    {
        /// <summary>
        /// The master percent is mapped to 0..1 and clamped, so 150 gives 1 and -20 gives 0. It is
        /// read again on every call, which lets the next sound pick up a changed setting.
        /// </summary>
        internal static float Ratio
        {
            get { return Mathf.Clamp01((float)Plugin.Global.General.MasterVolumePercent / 100f); }
        }

        /// <summary>
        /// Caps the requested level at 1 before scaling, so 1.1 plays as 1 × ratio; for example,
        /// 0.8 at 50% gives 0.4.
        /// </summary>
        internal static float Scale(float v) { return Mathf.Min(1f, v) * Ratio; }
    }

    // 열쇠 드롭 효과음: 파일(Rift.asset.rift_key_drop.wav)을 한 번 로드한다. 리소스 누락 시
    // 경고 로그 + 소리 없이 진행한다.
    internal static class RiftKeyAudio
    {
        private const string Name = "rift_key_drop";
        private static AudioClip _clip;
        /// <summary>
        /// After one failed attempt Get no longer loads, so the warning appears only once.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Loads and decodes the clip before the first drop needs it, so that work is not done at
        /// drop time.
        /// </summary>
        internal static void Preload() { Get(); }

        internal static void PlayDrop(Vector3 position)
        {
            var clip = Get();
            if (clip == null) return;
            var go = new GameObject("Rift_KeyDropSfx");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(1f);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // Heard at full level within 6 m and out to 40 m, a shorter range than the raid cues.
            src.minDistance = 6f;
            src.maxDistance = 40f;
            // When AudioMan exists the source is routed to its m_guiMixer group; otherwise it
            // keeps no mixer group.
            if (AudioMan.instance != null) src.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            src.Play();
            Object.Destroy(go, clip.length + 0.2f);
        }

        private static AudioClip Get()
        {
            // Returns the cached clip, or null after a recorded failure, without reading the
            // assembly again.
            if (_clip != null || _failed) return _clip;
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Rift.asset." + Name + ".wav"))
                {
                    if (s == null) Plugin.Log.LogWarning("[Rift] 열쇠 효과음 리소스 없음: " + Name);
                    else
                    {
                        var ms = new System.IO.MemoryStream();
                        s.CopyTo(ms);
                        _clip = SealAudio.Decode(Name, ms.ToArray());
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 열쇠 효과음 로드 실패(" + Name + "): " + e.Message);
            }
            // Any path that leaves _clip null, whether a missing resource or an exception, marks
            // the failure.
            if (_clip == null) _failed = true;
            return _clip;
        }
    }

    // 봉인 파일 효과음(Rift.asset.seal_*.wav): 평범한 PCM 16비트 WAV. 리소스가 없으면
    // false 를 돌려주어 호출 측이 합성 사운드로 폴백한다.
    internal static class SealAudio
    {
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// The charge source now playing. StartCharge replaces it, so at most one charge sound
        /// plays at a time.
        /// </summary>
        private static AudioSource _charge;

        /// <summary>
        /// Each wrapper returns false when its file cannot be loaded, so the caller can build a
        /// sound instead. Volumes above 1, such as 1.1, are capped at 1 by RiftVolume.Scale.
        /// </summary>
        internal static bool PlayAppear(Vector3 pos) { return Play("seal_appear", pos, 1.0f, 90f); }
        internal static bool PlayLight(Vector3 pos) { return Play("seal_light", pos, 0.9f, 70f); }
        internal static bool PlaySuccess(Vector3 pos) { return Play("seal_success", pos, 1.1f, 110f); }
        internal static bool PlayFail(Vector3 pos) { return Play("seal_fail", pos, 1.1f, 110f); }
        internal static bool PlayHit(Vector3 pos) { return Play("shield_hit", pos, 0.9f, 60f); }

        internal static bool StartCharge(Vector3 pos)
        {
            // Stopping first means a restart cuts off the previous charge instead of layering two.
            StopCharge();
            var clip = Get("seal_charge");
            if (clip == null) return false;
            _charge = CreateSource(pos, clip, 1.0f, 90f);
            _charge.Play();
            // If this timer fires first, Unity's null check on the destroyed source makes a later
            // StopCharge skip its Destroy.
            Object.Destroy(_charge.gameObject, clip.length + 0.3f);
            return true;
        }

        internal static void StopCharge()
        {
            if (_charge != null) Object.Destroy(_charge.gameObject);
            _charge = null;
        }

        private static bool Play(string name, Vector3 pos, float volume, float maxDistance)
        {
            var clip = Get(name);
            if (clip == null) return false;
            var src = CreateSource(pos, clip, volume, maxDistance);
            src.Play();
            Object.Destroy(src.gameObject, clip.length + 0.3f);
            return true;
        }

        // 이름으로 임베디드 효과음(Rift.asset.<name>.wav)을 꺼낸다. 없으면 null.
        internal static AudioClip Clip(string name) { return Get(name); }

        /// <summary>
        /// With a positive delay, playback starts through PlayDelayed, and the delay is added to
        /// the destroy time so the object outlives the delayed sound.
        /// </summary>
        internal static bool PlayEmbedded(string name, Vector3 pos, float volume, float maxDistance, float delay)
        {
            var clip = Get(name);
            if (clip == null) return false;
            var src = CreateSource(pos, clip, volume, maxDistance);
            if (delay > 0f) src.PlayDelayed(delay); else src.Play();
            Object.Destroy(src.gameObject, delay + clip.length + 0.3f);
            return true;
        }

        // 2D: heard at the same level wherever the listener is.
        internal static bool PlayEmbedded2D(string name, float volume)
        {
            var clip = Get(name);
            if (clip == null) return false;
            // The position and the maxDistance of 0 have no audible effect, because spatialBlend
            // is set to 0 next.
            var src = CreateSource(Vector3.zero, clip, volume, 0f);
            src.spatialBlend = 0f;
            src.Play();
            Object.Destroy(src.gameObject, clip.length + 0.3f);
            return true;
        }

        /// <summary>
        /// The shared 3D source setup: full level within 12 m and a logarithmic falloff to
        /// maxDistance. Each caller starts the source and schedules its destruction.
        /// </summary>
        private static AudioSource CreateSource(Vector3 pos, AudioClip clip, float volume, float maxDistance)
        {
            var go = new GameObject("Rift_SealSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = RiftVolume.Scale(volume);
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 12f;
            src.maxDistance = maxDistance;
            return src;
        }

        /// <summary>
        /// Uses the same lookup order as RaidAudio.Get: Cache, then Failed, then one Load whose
        /// result is cached either way.
        /// </summary>
        private static AudioClip Get(string name)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;
            if (Failed.Contains(name)) return null;
            var clip = Load(name);
            if (clip == null) Failed.Add(name); else Cache[name] = clip;
            return clip;
        }

        /// <summary>
        /// On a missing resource or any exception this logs and returns null, and Get then records
        /// the name in Failed.
        /// </summary>
        private static AudioClip Load(string name)
        {
            var res = "Rift.asset." + name + ".wav";
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[Rift] 봉인 효과음 리소스 없음: " + res + " — 합성 사운드로 폴백");
                        return null;
                    }
                    var ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    return Decode(name, ms.ToArray());
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 봉인 효과음 로드 실패(" + name + "): " + e.Message + " — 합성 사운드로 폴백");
                return null;
            }
        }

        // 표준 RIFF/PCM(16비트) WAV 디코더: fmt/data 청크를 찾아 float[-1,1] 로 변환
        internal static AudioClip Decode(string name, byte[] b)
        {
            // Needs at least the 44-byte canonical header and the RIFF tag, and throws otherwise.
            // If no fmt chunk comes before the data chunk, the defaults of mono, 16000 Hz and
            // 16-bit apply.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new System.IO.InvalidDataException("RIFF 아님");
            int channels = 1, sampleRate = 16000, bits = 16, dataStart = -1, dataLen = 0;
            // Chunks start at byte 12, after the RIFF tag, its size field and the form type; the
            // form type itself is not checked.
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                var size = System.BitConverter.ToInt32(b, pos + 4);
                // Inside fmt, counting from the chunk id: channels sit at offset 10, the sample
                // rate at 12 and bits per sample at 22.
                if (id == "fmt ") { channels = System.BitConverter.ToInt16(b, pos + 10); sampleRate = System.BitConverter.ToInt32(b, pos + 12); bits = System.BitConverter.ToInt16(b, pos + 22); }
                else if (id == "data") { dataStart = pos + 8; dataLen = Mathf.Min(size, b.Length - dataStart); break; }
                // RIFF pads chunks to even lengths, so an odd size skips one more byte; for
                // example, size 17 advances 26 bytes.
                pos += 8 + size + (size & 1);
            }
            if (dataStart < 0 || bits != 16 || channels < 1) throw new System.IO.InvalidDataException("지원하지 않는 WAV(bits=" + bits + ", ch=" + channels + ")");
            // A frame holds one sample for each channel, so a trailing partial frame is dropped;
            // for example, 10 stereo bytes give 2 frames.
            var total = dataLen / (2 * channels);
            var data = new float[total * channels];
            // Signed 16-bit samples divided by 32768 land in [-1, 1): -32768 becomes -1 and 16384
            // becomes 0.5. Channels stay interleaved, as SetData expects.
            for (var i = 0; i < data.Length; i++) data[i] = System.BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
            // The clip length is given in frames (total), not in samples.
            var clip = AudioClip.Create("Rift_" + name, total, channels, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
