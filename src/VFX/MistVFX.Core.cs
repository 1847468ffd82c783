/*
 * Turns the mist boss's networked VFX events into visuals and sounds. Event takes an event type,
 * an id, a position and one float parameter, and snaps ground markers to the real terrain. It then
 * builds a visual, updates one it built earlier, or hands the event to the toxic, fog, spore,
 * ambush, brood and phase-3 helpers. Objects created under an id go into the shared Live
 * dictionary, so later events with the same id (move, shrink, grow, dissolve, light off) can find
 * them. The fog view is held separately in _fog, so only one exists at a time. The second half
 * supplies lazily cached materials, one shared disc mesh and builders for discs, rings and
 * particle systems that the other parts reuse.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // 설산의 보스 VFX 모음 — 예고 장판, 야광버섯 황금 빛, 신비의 안개. 코어/공용 파트.
    internal static partial class MistVFX
    {
        /// <summary>
        /// Gold tints the wisp light's fill, rings, beam and point light; Purple and Red back the
        /// cached PurpleFill and RedFill materials.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
        internal static readonly Color Purple = new Color(0.55f, 0.28f, 0.80f);
        internal static readonly Color Red = new Color(1f, 0.20f, 0.18f);
        /// <summary>
        /// Serves as the rim vertex count of the disc mesh, the point count of every ring, and the
        /// particle cap of the dim light's flame.
        /// </summary>
        private const int Segments = 40;
        // 바닥이 깊게 파인 음영까지 덮도록 장판을 살짝 높게 띄운다
        private const float MinFloorHeight = 0.12f;

        /// <summary>
        /// Maps an event id to the object built for it, so follow-up events can reach it; Track
        /// replaces and prunes entries, and the light-off and dissolve events remove them.
        /// </summary>
        internal static readonly Dictionary<int, GameObject> Live = new Dictionary<int, GameObject>();
        /// <summary>
        /// The one active fog view; it stays null when the local player was outside the arena at
        /// veil start, which turns the peak event into a no-op.
        /// </summary>
        private static MistFogView _fog;
        /// <summary>
        /// Earliest Time.time at which the spore warning may show again; each message pushes it 8
        /// seconds ahead.
        /// </summary>
        private static float _nextSporeMessage;

        // ===== 이벤트 분기 =====

        internal static GameObject Event(Rift.Boss.BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            // A null owner yields no visual; several branches below read skill parameters through
            // owner.PhaseParams.
            if (owner == null) return null;
            if (IsFloorType(type)) pos = SnapToFloor(pos);   // 장판 계열은 실제 지면 높이에 맞춰 그린다
            switch (type)
            {
                case RiftVfxType.MistCurseBegin: return MistToxicVFX.Begin(owner, pos, f);
                case RiftVfxType.MistCurseEnd: MistToxicVFX.End(owner); return null;
                case RiftVfxType.MistCurseHeal: return MistToxicVFX.HealZone(owner, pos, f);
                case RiftVfxType.MistLightOn:
                    Rift.Audio.MistAudio.PlayLightOn(pos);
                    // Track destroys any object already stored under this id before storing the
                    // new light.
                    return Track(id, CreateLight(pos, f));
                case RiftVfxType.MistLightOff:
                    // The entry is removed before the fade starts, so later events with this id no
                    // longer reach a dying light; LightView fades over about 0.7 s, while anything
                    // else is destroyed at once.
                    if (Live.TryGetValue(id, out var lightGo))
                    {
                        Live.Remove(id);
                        if (lightGo != null)
                        {
                            var view = lightGo.GetComponent<LightView>();
                            if (view != null) view.Fade(); else Object.Destroy(lightGo);
                        }
                    }
                    return null;
                case RiftVfxType.MistVeilBegin: return BeginFog(owner, pos, f);
                case RiftVfxType.MistVeilPeak:
                    // The peak sound and camera shake play only while a fog view exists, so
                    // players who never got the fog also skip its peak.
                    if (_fog != null)
                    {
                        _fog.Peak(f);
                        Rift.Audio.MistAudio.PlayFogPeak(pos);
                        GameCamera.instance?.AddShake(pos, 80f, 1f, false);
                    }
                    return null;
                case RiftVfxType.MistVeilEnd:
                    // Clearing _fog even when it is already null keeps End safe to receive twice.
                    if (_fog != null) Object.Destroy(_fog.gameObject);
                    _fog = null;
                    return null;
                case RiftVfxType.MistSkullPlaced: return MistFogVFX.Skull(pos, f);
                case RiftVfxType.MistSporeBegin:
                    var sporeCfg = owner.PhaseParams("creeping_spores");
                    bool thick = f < -0.01f;   // 예고는 진하게(-값), 소환은 옅게(+값)
                    // The sign of f picks the look and its magnitude gives the radius: f = -4
                    // means a thick warning of radius 4, f = 2.5 means a thin spawn of radius 2.5,
                    // and f = 0 means a thin spawn using the config "radius" (default 3).
                    float sporeRadius = Mathf.Abs(f) > 0.01f ? Mathf.Abs(f) : (float)RiftJson.GetNum(sporeCfg, "radius", 3);
                    float sporeSlow = (float)RiftJson.GetNum(sporeCfg, "slowPercent", 30);
                    float contactH = (float)RiftJson.GetNum(sporeCfg, "contactHeight", 2.5);
                    Rift.Audio.MistAudio.PlaySporeSpawn(pos);
                    // The centre warning goes only to a local player within 120 units horizontally
                    // of a thin spawn, and at most once per 8 seconds.
                    if (!thick && Player.m_localPlayer != null && Time.time >= _nextSporeMessage && NearLocal(pos, 120f))
                    {
                        _nextSporeMessage = Time.time + 8f;
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            Util.RiftMistTexts.Get("rift_spores_warn"), 0, null);
                    }
                    return Track(id, MistSporeVFX.Create(pos, sporeRadius, sporeSlow, contactH));
                case RiftVfxType.MistSporeMove:
                    // A move only retargets MistFollow; the object then eases toward pos each
                    // frame instead of jumping there.
                    if (Live.TryGetValue(id, out var moveGo) && moveGo != null)
                    {
                        var follow = moveGo.GetComponent<MistFollow>();
                        if (follow != null) follow.Target = pos;
                    }
                    return null;
                case RiftVfxType.MistSporeShrink:
                    if (Live.TryGetValue(id, out var shrinkGo) && shrinkGo != null)
                    {
                        var spore = shrinkGo.GetComponent<SporeView>();
                        // The new radius comes straight from f.
                        if (spore != null) spore.Radius = f;
                    }
                    return null;
                case RiftVfxType.MistSporeGrow:
                    if (Live.TryGetValue(id, out var growGo) && growGo != null)
                    {
                        var spore = growGo.GetComponent<SporeView>();
                        if (spore != null) spore.Radius = f;
                        var follow = growGo.GetComponent<MistFollow>();
                        if (follow != null) follow.Target = pos;   // 소멸 지점으로 들러붙어 사라진다
                    }
                    // The bind sound plays even when no tracked object exists for this id.
                    Rift.Audio.MistAudio.PlaySporeBind(pos);
                    return null;
                case RiftVfxType.MistAmbushBegin:
                    // f above 0.5 acts as a true flag for the ambush visual.
                    return Track(id, MistAmbushVFX.Create(owner, pos, f > 0.5f));
                case RiftVfxType.MistAmbushEnd:
                    // f is rounded to an integer, so 2.6 passes 3.
                    MistAmbushVFX.End(id, pos, Mathf.RoundToInt(f));
                    return null;
                case RiftVfxType.MistBroodNest:
                    return Track(id, MistBroodVFX.Create(pos, f));
                case RiftVfxType.MistBroodBreak:
                    // The break flag is true when f is below 0.5, the reverse of the ambush flag
                    // above.
                    MistBroodVFX.Break(id, pos, f < 0.5f);
                    return null;
                case RiftVfxType.MistBroodHatch:
                    // Hatch visuals are not tracked, so no later event can reach them by id.
                    return MistBroodVFX.Hatch(pos);
                case RiftVfxType.MistLightgeistSummon:
                    Rift.Audio.MistAudio.PlaySummon(pos);
                    return null;
                case RiftVfxType.MistPhase3Begin:
                case RiftVfxType.MistPhase3End:
                case RiftVfxType.MistLanternBanish:
                case RiftVfxType.MistLanternRebirth:
                case RiftVfxType.MistGrowBegin:
                case RiftVfxType.MistGrowEnd:
                case RiftVfxType.MistGrowWarning:
                    // These types are forwarded unchanged to the phase-3 handler, which receives
                    // the already snapped position.
                    return MistPhase3VFX.Event(owner, id, type, pos, f);
                case RiftVfxType.MistScreamGroundAoe:
                case RiftVfxType.MistScreamLightOrbs:
                case RiftVfxType.MistScreamTailPattern:
                case RiftVfxType.MistScreamJumpLand:
                case RiftVfxType.MistScreamMushroomZones:
                case RiftVfxType.MistScreamRingWave:
                case RiftVfxType.MistScreamRadialSpikes:
                case RiftVfxType.MistScreamChargeSpray:
                case RiftVfxType.MistScreamFinalSpikeRing:
                    return MistPhase3ScreamVFX.Event(owner, id, type, pos, f);
                case RiftVfxType.MistLightDissolve:
                    // For f above 0.5, a burst sized to the spore's current radius is spawned at
                    // the object's own position before it dissolves, and the disperse sound plays
                    // at the event position; other values dissolve it without either.
                    if (Live.TryGetValue(id, out var dissGo))
                    {
                        Live.Remove(id);
                        if (dissGo != null)
                        {
                            var spore = dissGo.GetComponent<SporeView>();
                            if (spore != null)
                            {
                                if (f > 0.5f) MistPrefabVFX.Burst(dissGo.transform.position, spore.Radius);
                                spore.Dissolve(f > 0.5f);
                            }
                            else Object.Destroy(dissGo);
                        }
                    }
                    if (f > 0.5f) Rift.Audio.MistAudio.PlaySporeDisperse(pos);
                    return null;
                default: return null;
            }
        }

        private static bool IsFloorType(int type)
        {
            // Lists the event types whose position is moved onto the ground by Event before
            // dispatch; any type not listed keeps the y it arrived with.
            return type == RiftVfxType.MistLightOn || type == RiftVfxType.MistSkullPlaced
                || type == RiftVfxType.MistSporeBegin || type == RiftVfxType.MistSporeMove
                || type == RiftVfxType.MistSporeGrow || type == RiftVfxType.MistSporeShrink
                || type == RiftVfxType.MistCurseBegin || type == RiftVfxType.MistCurseHeal
                || type == RiftVfxType.MistAmbushBegin || type == RiftVfxType.MistBroodNest
                || type == RiftVfxType.MistBroodHatch || type == 50
                || type == 70 || type == 71
                || type == 80 || type == 82 || type == 84;
        }

        // 서버 지면 Y(endPoint y)가 실제 지형과 달라도 표식이 땅에 묻히지 않도록 표면으로 맞춘다
        private static Vector3 SnapToFloor(Vector3 pos)
        {
            // The ground height is adopted only when it lies within 3 units of the incoming y: y =
            // 10 with ground 8.5 becomes 8.5, but with ground 2 it stays 10.
            ArenaFloor.TryGetFloorY(pos, Rift.Boss.Skills.MountainSkillCommon.FindArena(pos), out float floorY);
            if (Mathf.Abs(floorY - pos.y) <= 3f)
            {
                pos.y = floorY;
            }
            return pos;
        }

        private static GameObject Track(int id, GameObject go)
        {
            // A reused id first destroys the previous object, so only one object per id stays
            // alive.
            if (Live.TryGetValue(id, out var old) && old != null) Object.Destroy(old);
            Live[id] = go;
            // Pruning runs only above 64 entries and drops ids whose objects Unity has already
            // destroyed, for example lights past their 180 s lifetime; keys are collected first
            // because removing entries during enumeration would throw.
            if (Live.Count > 64)
            {
                var stale = new List<int>();
                foreach (var kv in Live) if (kv.Value == null) stale.Add(kv.Key);
                foreach (int k in stale) Live.Remove(k);
            }
            return go;
        }

        // ===== 로컬 판정 =====

        private static bool NearLocal(Vector3 pos, float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Vector3 d = player.transform.position - pos;
            // Only horizontal distance counts, so height differences on slopes do not push the
            // player out of range.
            return new Vector2(d.x, d.z).magnitude <= range;
        }

        /// <summary>
        /// With an arena found, the player must be within FloorRadius + 10 horizontally (60 for a
        /// radius of 50) and under 30 units vertically; without one, a plain 45-unit horizontal
        /// check is used.
        /// </summary>
        internal static bool LocalInArena(Vector3 arenaPos)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            ArenaLifecycleComponent arena = Rift.Boss.Skills.MountainSkillCommon.FindArena(arenaPos);
            if (arena == null) return NearLocal(arenaPos, 45f);
            Vector3 d = player.transform.position - arena.transform.position;
            return new Vector2(d.x, d.z).magnitude <= arena.FloorRadius + 10f
                   && Mathf.Abs(d.y) < 30f;
        }

        // ===== 황금 빛 (야광버섯) =====
        private class LightView : MonoBehaviour
        {
            /// <summary>
            /// Rim, Inner and Glow are set only on the procedural build path; for prefab lights
            /// they stay null and LateUpdate only scales the object.
            /// </summary>
            internal LineRenderer Rim, Inner;
            internal Light Glow;
            internal List<GameObject> LitOnly;   // 요정이 있는 동안만 켜지는 요소들
            /// <summary>
            /// _born drives the fade-in and offsets the pulse phase so separate lights do not throb
            /// in step; a negative _fadeStart means no fade has started.
            /// </summary>
            private float _born, _fadeStart = -1f;
            private bool _lit = true;
            /// <summary>
            /// Starting 100 s in the past makes the ignite ramp read as already complete for lights
            /// created lit.
            /// </summary>
            private float _litAt = -100f;
            private const float FadeIn = 0.8f, FadeOut = 0.7f, IgniteTime = 0.5f, DimLevel = 0.3f;
            private void Awake() { _born = Time.time; }

            /// <summary>
            /// Hides every LitOnly child; LateUpdate then zeroes the ring alpha and holds the glow
            /// at DimLevel.
            /// </summary>
            internal void SetDim()
            {
                _lit = false;
                foreach (var o in LitOnly) if (o != null) o.SetActive(false);
            }

            internal void Ignite()
            {
                // Ignite is a no-op on a lit light; otherwise it re-enables the hidden parts and
                // restarts the 0.5 s ramp.
                if (_lit) return;
                _lit = true; _litAt = Time.time;
                foreach (var o in LitOnly) if (o != null) o.SetActive(true);
            }
            internal void Fade()
            {
                // Repeated calls are ignored; destruction at 0.75 s leaves room for the 0.7 s
                // fade-out to finish.
                if (_fadeStart >= 0f) return;
                _fadeStart = Time.time;
                Object.Destroy(gameObject, 0.75f);
            }

            private void LateUpdate()
            {
                // Fade-in fraction over 0.8 s, which also grows the scale: at 0.4 s, a = 0.5 and
                // the scale is 0.7.
                float a = Mathf.Clamp01((Time.time - _born) / FadeIn);
                // While fading, alpha follows whichever is lower, the fade-in or the 0.7 s
                // fade-out, so a light faded mid-spawn never brightens again.
                if (_fadeStart >= 0f) a = Mathf.Min(a, 1f - Mathf.Clamp01((Time.time - _fadeStart) / FadeOut));
                // The pulse swings between 0.5 and 1.0 at about 0.48 cycles per second.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 3f + _born);
                transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, a);
                // 발광 완료까지 0.5s: 바닥 마법진·점이 번쩍이며 켜진다
                float lit = Mathf.Clamp01((Time.time - _litAt) / IgniteTime);
                // A dimmed light gets lit = 0, so its rings are invisible and its glow sits at 30
                // %.
                if (!_lit) lit = 0f;
                var ringColor = new Color(Gold.r, Gold.g, Gold.b, a * pulse * lit);
                if (Rim != null) Rim.startColor = Rim.endColor = ringColor;
                if (Inner != null) Inner.startColor = Inner.endColor = new Color(ringColor.r, ringColor.g, ringColor.b, ringColor.a * 0.7f);
                // Glow peaks at 2 × a × pulse when fully lit, and at 0.6 × a × pulse while dimmed.
                if (Glow != null) Glow.intensity = 2f * a * pulse * Mathf.Lerp(DimLevel, 1f, lit);
            }
        }

        /// <summary>
        /// Builds a light that starts dimmed; IgniteLight and FadeLight below drive it later by its
        /// GameObject.
        /// </summary>
        internal static GameObject CreateDimLight(Vector3 pos, float radius) => CreateLight(pos, radius, true);

        internal static void IgniteLight(GameObject light)
        {
            var view = light != null ? light.GetComponent<LightView>() : null;
            if (view != null) view.Ignite();
        }
        /// <summary>
        /// Objects without a LightView are destroyed at once instead of fading.
        /// </summary>
        internal static void FadeLight(GameObject light)
        {
            var view = light != null ? light.GetComponent<LightView>() : null;
            if (view != null) view.Fade();
            else if (light != null) Object.Destroy(light);
        }

        // 황금 빛 장판 + 수직 광주 + 떠다니는 빛 입자 + 점광원
        private static GameObject CreateLight(Vector3 pos, float radius, bool dim = false)
        {
            // The bundled prefab is tried first; a null result falls through to the procedural
            // build below.
            var root = MistPrefabVFX.Light(pos, radius);
            var litOnly = new List<GameObject>();
            if (dim && root != null)     // 비소환: 모델·링·기둥·반짝이는 내부 빛을 숨기고 불꽃 인디케이터만 남긴다
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Rune" || t.name == "Ring" || t.name == "Pillar" || t.name == "Sparkle")
                        litOnly.Add(t.gameObject);
                // A dim prefab with none of the named parts cannot be dimmed, so it is discarded
                // and the procedural build is used instead.
                if (litOnly.Count == 0) { Object.Destroy(root); root = null; }
            }
            var view = root != null ? root.AddComponent<LightView>() : null;
            if (root == null)
            {
                root = new GameObject("Rift_WispLight");
                root.transform.position = pos;
                view = root.AddComponent<LightView>();
                // 바닥은 황금 빛 장판과 테두리 링
                litOnly.Add(NewDisc(root.transform, "Fill", GoldFill(), radius, 0.06f));
                view.Rim = NewRing(root.transform, "Rim", 0.30f, Gold, radius, 0.10f);
                view.Inner = NewRing(root.transform, "Inner", 0.18f, Gold, radius * 0.6f, 0.10f);
                litOnly.Add(view.Rim.gameObject);
                litOnly.Add(view.Inner.gameObject);
                // 중앙 황금 광주
                var beamGo = new GameObject("Beam");
                beamGo.transform.SetParent(root.transform, false);
                var beam = beamGo.AddComponent<LineRenderer>();
                beam.useWorldSpace = false;
                beam.positionCount = 2;
                beam.SetPosition(0, Vector3.zero);
                // The beam rises 10 units and narrows from 1.6 to 0.3 while fading to transparent
                // at the top.
                beam.SetPosition(1, new Vector3(0f, 10f, 0f));
                beam.startWidth = 1.6f; beam.endWidth = 0.3f;
                beam.sharedMaterial = LineMat();
                beam.startColor = new Color(Gold.r, Gold.g, Gold.b, 0.5f);
                beam.endColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
                litOnly.Add(beamGo);
                // 떠다니는 황금 빛 입자
                var motes = NewParticles(root.transform, "Motes", new Vector3(0f, 0.2f, 0f), new Vector3(-90f, 0f, 0f),
                    new Color(1f, 0.9f, 0.5f, 0.9f), 0.25f, 0.5f, 2.6f, 16f, 1.4f,
                    ParticleSystemShapeType.Cone, radius * 0.85f, -0.02f, false, 80);
                litOnly.Add(motes.gameObject);
                // 은은한 점광원 (황금)
                var lightGo = new GameObject("Glow");
                lightGo.transform.SetParent(root.transform, false);
                lightGo.transform.localPosition = new Vector3(0f, 2.5f, 0f);
                view.Glow = lightGo.AddComponent<Light>();
                view.Glow.type = LightType.Point;
                view.Glow.color = Gold;
                view.Glow.range = radius * 2.2f;
                // Intensity starts at 0 and is set every frame in LateUpdate, which ramps it in
                // with the fade.
                view.Glow.intensity = 0f;
                view.Glow.shadows = LightShadows.None;
            }
            // LitOnly is assigned on both paths before SetDim, which iterates it.
            view.LitOnly = litOnly;
            if (dim)
            {
                // The flame is kept out of LitOnly, so it stays visible as the marker of a dimmed
                // light.
                NewParticles(root.transform, "Flame", new Vector3(0f, 0.25f, 0f), new Vector3(-90f, 0f, 0f),
                    new Color(1f, 0.75f, 0.3f, 0.95f), 0.35f, 0.6f, 1.2f, 14f, 0.8f,
                    ParticleSystemShapeType.Cone, 0.15f, -0.05f, false, Segments);
                view.SetDim();
            }
            // Every light is destroyed after 180 s at the latest; its Live entry then reads as
            // null and is pruned by Track.
            Object.Destroy(root, 180f);
            return root;
        }

        // ===== 난반사 신비의 안개 (메인 보스 3단계) =====

        private static GameObject BeginFog(Rift.Boss.BossPhaseController owner, Vector3 arenaPos, float riseSeconds)
        {
            // A new veil replaces any existing fog, even when the local player is outside the
            // arena.
            if (_fog != null) Object.Destroy(_fog.gameObject);
            _fog = null;
            // Players outside the arena get no fog, message or sound, and the later peak and end
            // events do nothing for them.
            if (!LocalInArena(arenaPos)) return null;
            var skill = owner.PhaseParams("wisp_veil");
            // The fog density and overlay caps come from the "wisp_veil" parameters, falling back
            // to 0.045 and 0.18.
            float densityMax = (float)RiftJson.GetNum(skill, "fogDensityMax", 0.045);
            float overlayMax = (float)RiftJson.GetNum(skill, "overlayAlphaMax", 0.18);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                Util.RiftMistTexts.Get("rift_wisp_veil_warn"), 0, null);
            Rift.Audio.MistAudio.PlayFogRise(Player.m_localPlayer.transform.position);

            var go = new GameObject("Rift_MistFog");
            _fog = go.AddComponent<MistFogView>();
            // riseSeconds is the float from the event and sets how long the fog takes to build.
            _fog.Begin(riseSeconds, densityMax, overlayMax);

            ArenaLifecycleComponent arenaLc = Rift.Boss.Skills.MountainSkillCommon.FindArena(arenaPos);
            // The veil is sized to the arena floor radius, or 40 without an arena, and parented
            // under the fog object so the end event removes both together.
            GameObject veil = MistPrefabVFX.Veil(arenaPos, arenaLc != null ? arenaLc.FloorRadius : 40f);
            if (veil != null) veil.transform.SetParent(go.transform, true);
            return go;
        }
    }

    // 각 VFX 파트에서 공용으로 쓰는 재료와 도우미들
    internal static partial class MistVFX
    {
        // ===== 공용 도우미 =====

        internal static Material NewMat(Color c, Texture tex)
        {
            // Falls back to the additive particle shader when the sprite shader is not found.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            var m = new Material(shader) { color = c };
            if (tex != null) m.mainTexture = tex;
            return m;
        }

        internal static Material LineMat()
        {
            // Each getter builds its material on first use and reuses it after that; Unity's null
            // check also rebuilds one that was destroyed.
            return _lineMat != null ? _lineMat : (_lineMat = NewMat(Color.white, null));
        }

        internal static Material DotMat()
        {
            return _dotMat != null ? _dotMat : (_dotMat = NewMat(Color.white, MistTextures.SoftDot()));
        }

        internal static Material SkullMat()
        {
            return _skullMat != null ? _skullMat : (_skullMat = NewMat(new Color(1f, 0.25f, 0.20f, 0.95f), MistTextures.Skull()));
        }

        internal static Material GoldFill()
        {
            return _goldFill != null ? _goldFill : (_goldFill = NewMat(new Color(Gold.r, Gold.g, Gold.b, 0.2f), null));
        }

        internal static Material PurpleFill()
        {
            return _purpleFill != null ? _purpleFill : (_purpleFill = NewMat(new Color(Purple.r, Purple.g, Purple.b, 0.28f), null));
        }

        internal static Material RedFill()
        {
            return _redFill != null ? _redFill : (_redFill = NewMat(new Color(Red.r, Red.g, Red.b, 0.14f), null));
        }

        /// <summary>
        /// Builds a unit disc as a fan of Segments triangles around a centre vertex; the modulo
        /// closes the fan, so with 40 segments the last triangle is (0, 1, 40).
        /// </summary>
        internal static Mesh DiscMesh()
        {
            if (_disc != null) return _disc;
            var verts = new Vector3[Segments + 1];
            var tris = new int[Segments * 3];
            verts[0] = Vector3.zero;
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                tris[i * 3] = 0;
                tris[i * 3 + 1] = (i + 1) % Segments + 1;
                tris[i * 3 + 2] = i + 1;
            }
            _disc = new Mesh { name = "Rift_MistDisc", vertices = verts, triangles = tris };
            _disc.RecalculateBounds();
            return _disc;
        }

        internal static GameObject NewDisc(Transform parent, string name, Material mat, float radius, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Height is clamped to MinFloorHeight, so a requested 0.06 is drawn at 0.12.
            go.transform.localPosition = new Vector3(0f, Mathf.Max(height, MinFloorHeight), 0f);
            // The unit mesh is scaled by radius in x and z only, which keeps it flat.
            go.transform.localScale = new Vector3(radius, 1f, radius);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = DiscMesh();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            return go;
        }

        internal static LineRenderer NewRing(Transform parent, string name, float width, Color c, float radius, float height)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, Mathf.Max(height, MinFloorHeight), 0f);
            go.transform.localScale = new Vector3(radius, 1f, radius);
            var lr = go.AddComponent<LineRenderer>();
            // With loop on, the renderer joins the last point back to the first, so Segments
            // points draw a closed circle.
            lr.loop = true;
            lr.useWorldSpace = false;
            lr.positionCount = Segments;
            lr.startWidth = lr.endWidth = width;
            lr.sharedMaterial = LineMat();
            lr.startColor = lr.endColor = c;
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            }
            return lr;
        }

        internal static ParticleSystem NewParticles(Transform parent, string name, Vector3 localPos, Vector3 localEuler,
            Color color, float sizeMin, float sizeMax, float life, float rate, float speed,
            ParticleSystemShapeType shapeType, float shapeRadius, float gravity, bool worldSpace, int maxParticles)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localEulerAngles = localEuler;
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first, configured while stopped, and started by
            // Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = life;
            main.startSpeed = speed;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.maxParticles = maxParticles;
            // Local simulation makes live particles move with the parent; world space leaves them
            // where they were emitted.
            main.simulationSpace = worldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = shapeType;
            shape.radius = shapeRadius;
            // Cone shapes get a fixed 12° spread; other shape types keep their defaults.
            if (shapeType == ParticleSystemShapeType.Cone) shape.angle = 12f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Particles fade in over the first 15 % of their life, hold full alpha until 60 %,
            // then fade out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            // All particle systems share the soft-dot material, and each one's start colour gives
            // the tint.
            pr.sharedMaterial = DotMat();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }
    }
}
