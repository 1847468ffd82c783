/*
 * Turns numeric boss events for a BossPhaseController into visual and audio effects. Event
 * switches on the event type, first passing floor-bound positions through FloorFx.Marker, then
 * either handles the type itself or hands it to a per-feature handler class. Objects created for
 * an id are stored in the shared Live map through Track, so later events with the same id can
 * move, resize, fade or dissolve them. A single fog view is held in _fog; starting any fog
 * destroys the previous one, and the peak and end types act on whichever fog is current. The class
 * also supplies lazily cached materials, a shared disc mesh and builders for discs, rings,
 * particle systems and the wisp light; LightView animates those lights and MistFollow smooths
 * cloud movement.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    /// Renders the Mist boss events received from the server and forwards specialised events to
    /// their own effect handlers. Floor-bound events are normalized through FloorFx.Marker before
    /// any effect is placed.
    internal static class MistVFX
    {
        /// <summary>
        /// Shared palette; the fill materials below reuse these RGB values with their own lower
        /// alpha.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.35f, 1f);
        internal static readonly Color Purple = new Color(0.55f, 0.28f, 0.8f, 1f);
        internal static readonly Color Red = new Color(1f, 0.2f, 0.18f, 1f);
        /// <summary>
        /// Keyed by the event id sent with each event; entries can point at already destroyed
        /// objects until Track prunes them or the type 2 and 22 handlers remove them.
        /// </summary>
        internal static readonly Dictionary<int, GameObject> Live = new Dictionary<int, GameObject>();
        /// <summary>
        /// Used as the vertex count of the disc fan, the point count of rings, and the particle cap
        /// of the dim flame.
        /// </summary>
        private const int Segments = 40;
        /// <summary>
        /// Lower bound on the local height of discs and rings, so a requested height below 0.12 is
        /// raised to it.
        /// </summary>
        private const float MinFloorHeight = 0.12f;
        /// <summary>
        /// Holds at most one fog; it is null when no fog is running or when the local player was
        /// outside the arena as the fog began.
        /// </summary>
        private static MistFogView _fog;
        /// <summary>
        /// Time.time before which another spore warning is suppressed; each warning pushes it 8
        /// seconds ahead.
        /// </summary>
        private static float _nextSporeMessage;
        private static Mesh _disc;
        private static Material _lineMat, _dotMat, _skullMat, _goldFill, _purpleFill, _redFill;

        /// <summary>
        /// Returns the root object created for the event, or null for events that only update, end
        /// or play sound; a null owner is ignored. The meaning of f depends on the type: a radius,
        /// a duration, a flag compared with 0.5, or a count.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            // Normalization happens before the switch, so the delegated handlers also receive the
            // adjusted position.
            if (IsFloorType(type)) pos = FloorFx.Marker(pos);
            switch (type)
            {
                // Mist
                case 30: return MistToxicVFX.Begin(owner, pos, f);
                case 31: MistToxicVFX.End(owner); return null;
                case 32: return MistToxicVFX.HealZone(owner, pos, f);
                // For type 1, f is the light radius; the light is tracked under id so that type 2
                // can fade it later.
                case 1: Audio.MistAudio.PlayLightOn(pos); return Track(id, CreateLight(pos, f));
                case 2:
                    // The entry is removed before fading so that a later Track on the same id does
                    // not destroy the fading light early; objects without a LightView are
                    // destroyed at once.
                    if (Live.TryGetValue(id, out GameObject wisp)) { Live.Remove(id); if (wisp) { var l=wisp.GetComponent<LightView>(); if (l) l.Fade(); else Object.Destroy(wisp); } }
                    return null;
                // Wisp Veil (f = rise seconds)
                case 10: return BeginFog(owner, pos, f, false);
                case 14: return BeginFog(owner, pos, f, true);
                // Peaks the current fog with no sound or camera shake, unlike type 11.
                case 15: if (_fog) _fog.Peak(f); return null;
                case 11:
                    if (_fog)
                    {
                        _fog.Peak(f);
                        Audio.MistAudio.PlayFogPeak(pos);
                        GameCamera.instance?.AddShake(pos, 80f, 1f, false);
                    }
                    return null;
                case 12:
                    // Type 12 ends the fog at once rather than fading it through Peak.
                    if (_fog) Object.Destroy(_fog.gameObject);
                    _fog = null;
                    return null;
                case 13: return MistFogVFX.Skull(pos, f);
                // --- Creeping Spores ---
                case 20:
                    var cs = owner.PhaseParams("creeping_spores");
                    // Example: f = -5 gives a silent spawn with radius 5, f = 4 warns with radius
                    // 4, and f = 0 warns and uses the authored radius, which defaults to 3.
                    bool noWarn = f < -0.01f; // a negative f spawns silently; |f| overrides the authored radius
                    float radius = Mathf.Abs(f) > 0.01f ? Mathf.Abs(f) : (float)RiftJson.GetNum(cs, "radius", 3);
                    float slowPct = (float)RiftJson.GetNum(cs, "slowPercent", 30);
                    float contactH = (float)RiftJson.GetNum(cs, "contactHeight", 2.5);
                    Audio.MistAudio.PlaySporeSpawn(pos);
                    // The center-screen warning needs a local player within 120 m horizontally and
                    // an elapsed throttle, so a burst of spawns shows a single message.
                    if (!noWarn && Player.m_localPlayer && Time.time>=_nextSporeMessage && NearLocal(pos,120f))
                    {
                        _nextSporeMessage=Time.time+8f; Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistTexts.Get("rift_spores_warn"), 0, null);
                    }
                    return Track(id, MistSporeVFX.Create(pos, radius, slowPct, contactH));
                case 21:
                    // Retargets an existing cloud's MistFollow; it does nothing if the id is
                    // unknown, destroyed, or has no MistFollow.
                    if (Live.TryGetValue(id, out GameObject sm) && sm && sm.GetComponent<MistFollow>()) sm.GetComponent<MistFollow>().Target = pos;
                    return null;
                case 23:
                    if (Live.TryGetValue(id, out GameObject sr) && sr && sr.GetComponent<SporeView>()) sr.GetComponent<SporeView>().Radius = f;
                    return null;
                case 24:
                    // Combines the resize of type 23 with the retarget of type 21; the bind sound
                    // plays even when the id is not found.
                    if (Live.TryGetValue(id, out GameObject sp) && sp) { var v=sp.GetComponent<SporeView>(); if (v) v.Radius=f; var mf=sp.GetComponent<MistFollow>(); if (mf) mf.Target=pos; }
                    Audio.MistAudio.PlaySporeBind(pos);
                    return null;
                // f above 0.5 is passed as a boolean flag, so the server sends 0 or 1 here.
                case 33: return Track(id, MistAmbushVFX.Create(owner, pos, f>0.5f));
                case 34: MistAmbushVFX.End(id, pos, Mathf.RoundToInt(f)); return null;
                case 40: return Track(id, MistBroodVFX.Create(pos, f));
                // Note the inverted comparison: f below 0.5 passes true.
                case 41: MistBroodVFX.Break(id, pos, f<0.5f); return null;
                case 63: return MistEggChargeVFX.Event(owner, pos, f);
                case 42: return MistBroodVFX.Hatch(pos);
                case 58: return MistPhase3RingVFX.Outward(owner, id, pos, f);
                case 62: MistRoleAnnounceVFX.SetOwnHealthRatio(pos, f); return null;
                case 61: MistRoleAnnounceVFX.Event(owner, id, pos, f); return null;
                case 59: return MistRoleZoneVFX.Event(owner, id, pos, f);
                case 56: MistBoomVFX.Boom(pos, f); return null;
                case 55: MistCycleProgressVFX.Flash(owner, id); return null;
                case 52: return MistCycleProgressVFX.Event(owner, id, pos, f);
                case 60: Audio.MistAudio.PlaySummon(pos); return null;
                case 35:
                case 36:
                case 37:
                case 38:
                case 90:
                case 91:
                case 92:
                case 93:
                case 94:
                case 95:
                case 96:
                case 97:
                case 98:
                case 99: return MistAscentVFX.Event(owner, id, type, pos, f);
                case 50:
                case 51:
                case 53:
                case 54:
                case 70:
                case 71:
                case 72: return MistPhase3VFX.Event(owner, id, type, pos, f);
                case 80:
                case 81:
                case 82:
                case 83:
                case 84:
                case 85:
                case 86:
                case 87:
                case 88:
                    return MistPhase3ScreamVFX.Event(owner, id, type, pos, f);
                case 100:
                case 101:
                    return MistVerdictVFX.Event(owner, id, type, pos, f);
                case 102:
                case 103:
                case 104:
                case 138:
                    return MistRoleVFX.Event(owner, id, type, pos, f);
                case 105:
                case 106:
                case 107:
                case 108:
                case 109:
                case 110:
                case 111:
                case 112:
                case 113:
                case 114:
                case 124:
                case 130:
                case 131:
                case 132:
                case 133:
                case 134:
                case 135:
                case 136:
                case 137:
                    return MistRoleFxVFX.Event(owner, id, type, pos, f);
                case 127:
                case 128:
                    return MistDemoVFX.Event(owner, id, type, pos, f);
                case 129:
                    // Clears the state of four handlers, then forwards to both role handlers; only
                    // the MistRoleFxVFX result is returned.
                    MistVerdictVFX.Clear(); MistBroodVFX.ClearField(); MistEggChargeVFX.Clear(); MistDemoVFX.Clear();
                    MistRoleVFX.Event(owner, id, type, pos, f); return MistRoleFxVFX.Event(owner, id, type, pos, f);
                // Spore cloud dispersal
                case 22:
                    // With f above 0.5 the cloud bursts at its own position and radius and
                    // dissolves with the flag set; otherwise it dissolves without a burst. A cloud
                    // lacking a SporeView is simply destroyed.
                    if (Live.TryGetValue(id, out GameObject cloud)) { Live.Remove(id); if (cloud) { var s=cloud.GetComponent<SporeView>(); if (s) { if (f>0.5f) MistPrefabVFX.Burst(cloud.transform.position,s.Radius); s.Dissolve(f>0.5f);} else Object.Destroy(cloud); } }
                    // The disperse sound depends only on f, so it plays even when no tracked cloud
                    // matched the id.
                    if (f>0.5f) Audio.MistAudio.PlaySporeDisperse(pos);
                    return null;
            }
            // Unlisted types fall through to here and produce nothing.
            return null;
        }

        /// <summary>
        /// True for the listed types and for 63; only these positions are passed through
        /// FloorFx.Marker.
        /// </summary>
        private static bool IsFloorType(int type)
        {
            switch (type)
            {
                case 1:
                case 13:
                case 20:
                case 21:
                case 23:
                case 24:
                case 30:
                case 32:
                case 33:
                case 40:
                case 42:
                case 50:
                case 70:
                case 71:
                case 80:
                case 82:
                case 84:
                case 102:
                case 105:
                case 106:
                case 130:
                case 131:
                case 132:
                case 134:
                case 135:
                case 58:
                case 59: return true;
            }
            return type == 63;
        }

        /// <summary>
        /// Reusing an id destroys the object it held before storing the new one.
        /// </summary>
        private static GameObject Track(int id, GameObject go)
        {
            if (Live.TryGetValue(id, out GameObject prev) && prev) Object.Destroy(prev);
            Live[id] = go;
            // Pruning only runs past 64 entries and drops entries whose objects are destroyed; for
            // example, 65 entries with 3 destroyed leave 62, while 65 live entries all stay.
            if (Live.Count > 64) { var dead = new List<int>(); foreach (var kv in Live) if (!kv.Value) dead.Add(kv.Key); foreach (int d in dead) Live.Remove(d); }
            return go;
        }

        /// <summary>
        /// Compares horizontal distance only, so height differences are ignored; returns false when
        /// there is no local player.
        /// </summary>
        private static bool NearLocal(Vector3 pos, float range)
        {
            var p = Player.m_localPlayer;
            if (!p) return false;
            Vector3 d = p.transform.position - pos;
            return new Vector2(d.x, d.z).magnitude <= range;
        }

        /// Only builds fog/overlay for players inside the boss zone; everyone else skips VFX, audio
        /// and particles.
        internal static bool LocalInArena(Vector3 arenaPos)
        {
            var p = Player.m_localPlayer;
            if (!p) return false;
            // When no arena is found near the position, a plain 45 m horizontal check is used
            // instead.
            var arena = MountainSkillCommon.FindArena(arenaPos);
            if (arena == null) return NearLocal(arenaPos, 45f);
            Vector3 d = p.transform.position - arena.transform.position;
            // Example: with FloorRadius 40, the player counts as inside within 50 m horizontally
            // and less than 30 m above or below the arena.
            return new Vector2(d.x, d.z).magnitude <= arena.FloorRadius + 10f && Mathf.Abs(d.y) < 30f;
        }

        /// <summary>
        /// The previous fog is destroyed even when the player is outside the arena, so such players
        /// end up with no fog and a null result. Ambush fog reads its own parameter names and
        /// defaults, which are denser and more opaque than the veil's.
        /// </summary>
        private static GameObject BeginFog(BossPhaseController owner, Vector3 arenaPos, float riseSeconds, bool ambush)
        {
            if (_fog) Object.Destroy(_fog.gameObject);
            _fog = null;
            if (!LocalInArena(arenaPos)) return null;
            var ph = owner.PhaseParams(ambush ? "mist_ambush" : "wisp_veil");
            float densityMax = ambush ? (float)RiftJson.GetNum(ph, "ambushFogDensityMax", 0.09) : (float)RiftJson.GetNum(ph, "fogDensityMax", 0.045);
            float overlayAlphaMax = ambush ? (float)RiftJson.GetNum(ph, "ambushOverlayAlphaMax", 0.35) : (float)RiftJson.GetNum(ph, "overlayAlphaMax", 0.18);
            // Only the non-ambush veil shows the center-screen warning.
            if (!ambush) Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistTexts.Get("rift_wisp_veil_warn"));
            Audio.MistAudio.PlayFogRise(Player.m_localPlayer.transform.position);
            var go = new GameObject("Rift_MistFog");
            _fog = go.AddComponent<MistFogView>();
            // The last argument is the fog's maximum life: ambush uses searchMaxSeconds plus 20,
            // so 110 with the default 90, and the veil uses 15.
            _fog.Begin(riseSeconds, densityMax, overlayAlphaMax, ambush ? (float)RiftJson.GetNum(ph, "searchMaxSeconds", 90) + 20f : 15f);
            var arena = MountainSkillCommon.FindArena(arenaPos);
            var veil = MistPrefabVFX.Veil(arenaPos, arena != null ? arena.FloorRadius : 40f);
            // Parenting keeps the veil's world placement and ties its lifetime to the fog object,
            // so destroying _fog removes it too.
            if (veil != null) veil.transform.SetParent(go.transform, true);
            return go;
        }

        /// <summary>
        /// Same fog replacement as BeginFog, but the caller supplies every value directly; no veil,
        /// no message and no return value.
        /// </summary>
        internal static void BeginAscentFog(BossPhaseController owner, Vector3 arenaPos, float riseSeconds, float densityMax, float overlayMax, float maxLife)
        {
            if (_fog) Object.Destroy(_fog.gameObject);
            _fog=null;
            if (!LocalInArena(arenaPos) || Player.m_localPlayer==null) return;
            Audio.MistAudio.PlayFogRise(Player.m_localPlayer.transform.position);
            var go=new GameObject("Rift_MistFog");
            _fog=go.AddComponent<MistFogView>();
            _fog.Begin(riseSeconds,densityMax,overlayMax,maxLife);
        }

        internal static void PeakAscentFog(float fadeSeconds)
        {
            if (_fog) _fog.Peak(fadeSeconds);
        }

        // --- Shared materials/meshes (created on first use, then cached) -------------

        internal static Material NewMat(Color c, Texture tex = null)
        {
            // Uses the sprite shader and falls back to the additive particle shader if the first
            // cannot be found.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            var m = new Material(sh) { color = c };
            if (tex != null) m.mainTexture = tex;
            return m;
        }
        /// <summary>
        /// Each getter builds its material on first use and then returns the cached one; the Unity
        /// null check also rebuilds it if the cached material was destroyed.
        /// </summary>
        internal static Material LineMat() => _lineMat != null ? _lineMat : (_lineMat = NewMat(Color.white, null));
        internal static Material DotMat() => _dotMat != null ? _dotMat : (_dotMat = NewMat(Color.white, MistTextures.SoftDot()));
        internal static Material SkullMat() => _skullMat != null ? _skullMat : (_skullMat = NewMat(new Color(1f, 0.25f, 0.2f, 0.95f), MistTextures.Skull()));
        internal static Material GoldFill() => _goldFill != null ? _goldFill : (_goldFill = NewMat(new Color(Gold.r, Gold.g, Gold.b, 0.2f), null));
        internal static Material PurpleFill() => _purpleFill != null ? _purpleFill : (_purpleFill = NewMat(new Color(Purple.r, Purple.g, Purple.b, 0.28f), null));
        internal static Material RedFill() => _redFill != null ? _redFill : (_redFill = NewMat(new Color(Red.r, Red.g, Red.b, 0.14f), null));

        /// <summary>
        /// Builds a unit-radius triangle fan once and caches it; callers scale it by radius on x
        /// and z.
        /// </summary>
        internal static Mesh DiscMesh()
        {
            if (_disc != null) return _disc;
            // Vertex 0 stays at the default origin as the fan center, and vertices 1 to 40 lie on
            // the circle.
            var verts = new Vector3[Segments + 1];
            var tris = new int[Segments * 3];
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Triangle i joins the center, the next rim vertex and the current one; the modulo
                // wraps the last triangle, i = 39, to (0, 1, 40).
                tris[i * 3] = 0; tris[i * 3 + 1] = (i + 1) % Segments + 1; tris[i * 3 + 2] = i + 1;
            }
            _disc = new Mesh { name = "Rift_MistDisc", vertices = verts, triangles = tris };
            _disc.RecalculateBounds();
            return _disc;
        }

        /// <summary>
        /// The disc inherits its radius from localScale, so the shared mesh is never modified.
        /// </summary>
        internal static GameObject NewDisc(Transform parent, string name, Material mat, float radius, float height = MinFloorHeight)
        {
            // Floor FX floats at least 12cm above its parent.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, Mathf.Max(height, MinFloorHeight), 0f);
            go.transform.localScale = new Vector3(radius, 1f, radius);
            go.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Ring points are on the unit circle in local space and the transform scale applies the
        /// radius, as with NewDisc; both the start and end colors are set to c.
        /// </summary>
        internal static LineRenderer NewRing(Transform parent, string name, float width, Color c, float radius, float height)
        {
            // Visual ground rings are normalized with the same >=12cm floor clearance as discs.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, Mathf.Max(height, MinFloorHeight), 0f);
            go.transform.localScale = new Vector3(radius, 1f, radius);
            var lr = go.AddComponent<LineRenderer>();
            lr.loop = true; lr.useWorldSpace = false; lr.positionCount = Segments;
            lr.startWidth = lr.endWidth = width; lr.sharedMaterial = LineMat();
            lr.startColor = lr.endColor = c;
            for (int i = 0; i < Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            }
            return lr;
        }

        /// <summary>
        /// Creates a looping system under parent and returns it already playing; local simulation
        /// space is the default, so particles move with the parent unless worldSpace is set.
        /// </summary>
        internal static ParticleSystem NewParticles(Transform parent, string name, Vector3 localPos, Vector3 localEuler,
            Color color, float sizeMin, float sizeMax, float life, float rate, float speed,
            ParticleSystemShapeType shapeType, float shapeRadius, float gravity = 0f, bool worldSpace = false, int maxParticles = 50)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localEulerAngles = localEuler;
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its modules are configured, and Play is
            // only called at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false;
            main.startLifetime = life; main.startSpeed = speed;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color; main.gravityModifier = gravity;
            main.maxParticles = maxParticles;
            main.simulationSpace = worldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            var em = ps.emission; em.rateOverTime = rate;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = shapeType; shape.radius = shapeRadius;
            // Cone shapes always get a fixed 12 degree spread.
            if (shapeType == ParticleSystemShapeType.Cone) shape.angle = 12f;
            // Soft fade in/out over the particle lifetime
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to full over the first 15% of a particle's life, holds until 60%,
            // and fades to 0 by the end.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = DotMat();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        // --- Wisp light (unique silhouette: tall rim column + beam + gold glow)

        internal static GameObject CreateDimLight(Vector3 pos, float radius) => CreateLight(pos, radius, true);

        /// <summary>
        /// Does nothing for a null object or one without a LightView.
        /// </summary>
        internal static void IgniteLight(GameObject light)
        {
            var lv = light != null ? light.GetComponent<LightView>() : null;
            if (lv != null) lv.Ignite();
        }

        /// <summary>
        /// A light without a LightView is destroyed at once instead of fading.
        /// </summary>
        internal static void FadeLight(GameObject light)
        {
            var lv = light != null ? light.GetComponent<LightView>() : null;
            if (lv != null) lv.Fade();
            else if (light != null) Object.Destroy(light);
        }

        /// <summary>
        /// Tries the prefab light first; for a dim light it collects the children named Rune, Ring,
        /// Pillar or Sparkle as the parts to hide until ignition.
        /// </summary>
        private static GameObject CreateLight(Vector3 pos, float radius, bool dim = false)
        {
            var wisp = MistPrefabVFX.Light(pos, radius);
            var litOnly = new List<GameObject>();
            if (dim && wisp != null)
            {
                foreach (var t in wisp.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Rune" || t.name == "Ring" || t.name == "Pillar" || t.name == "Sparkle") litOnly.Add(t.gameObject);
                // A dim prefab light with none of those children cannot be shown as dim, so it is
                // dropped and the procedural light below is built instead.
                if (litOnly.Count == 0) { Object.Destroy(wisp); wisp = null; }
            }
            // A lit prefab light gets an empty LitOnly list and no Rim, Inner or Glow, so its
            // LightView only animates scale.
            var lv = wisp != null ? wisp.AddComponent<LightView>() : null;
            if (wisp == null)
            {
            var go = new GameObject("Rift_WispLight");
            wisp = go;
            go.transform.position = pos;
            lv = go.AddComponent<LightView>();
            // Requested heights of 0.06 and 0.10 are both raised to 0.12 by NewDisc and NewRing.
            litOnly.Add(NewDisc(go.transform, "Fill", GoldFill(), radius, 0.06f));
            lv.Rim = NewRing(go.transform, "Rim", 0.30f, Gold, radius, 0.10f);
            lv.Inner = NewRing(go.transform, "Inner", 0.18f, Gold, radius * 0.6f, 0.10f);
            litOnly.Add(lv.Rim.gameObject); litOnly.Add(lv.Inner.gameObject);
            var beamGo = new GameObject("Beam");
            beamGo.transform.SetParent(go.transform, false);
            var beam = beamGo.AddComponent<LineRenderer>();
            beam.useWorldSpace = false; beam.positionCount = 2;
            beam.SetPosition(0, Vector3.zero);
            // The beam is 10 m tall and fades from half-opaque gold at the base to fully
            // transparent at the top.
            beam.SetPosition(1, new Vector3(0f, 10f, 0f));
            beam.startWidth = 1.6f; beam.endWidth = 0.3f;
            beam.sharedMaterial = LineMat();
            beam.startColor = new Color(Gold.r, Gold.g, Gold.b, 0.5f);
            beam.endColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
            litOnly.Add(beamGo);
            litOnly.Add(NewParticles(go.transform, "Motes", new Vector3(0f, 0.2f, 0f), new Vector3(-90f, 0f, 0f),
                new Color(1f, 0.9f, 0.5f, 0.9f), 0.25f, 0.5f, 2.6f, 16f, 1.4f,
                ParticleSystemShapeType.Cone, radius * 0.85f, -0.02f, false, 80).gameObject);
            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(go.transform, false);
            glowGo.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            lv.Glow = glowGo.AddComponent<Light>();
            // Intensity starts at 0 and LightView.LateUpdate drives it each frame.
            lv.Glow.type = LightType.Point; lv.Glow.color = Gold; lv.Glow.range = radius * 2.2f; lv.Glow.intensity = 0f; lv.Glow.shadows = LightShadows.None;
            }
            lv.LitOnly = litOnly;
            if (dim)
            {
                // The flame is not added to LitOnly, so it stays visible while every lit-only part
                // is hidden.
                NewParticles(wisp.transform, "Flame", new Vector3(0f, 0.25f, 0f), new Vector3(-90f, 0f, 0f),
                    new Color(1f, 0.75f, 0.3f, 0.95f), 0.35f, 0.6f, 1.2f, 14f, 0.8f,
                    ParticleSystemShapeType.Cone, 0.15f, -0.05f, false, Segments);
                lv.SetDim();
            }
            // Each light self-destructs after 180 seconds, whether or not it was faded.
            Object.Destroy(wisp, 180f);
            return wisp;
        }

        // --- Components ------------------------------------------------------

        private class LightView : MonoBehaviour
        {
            /// <summary>
            /// Procedural lights set these fields; prefab lights leave them null, and LateUpdate
            /// skips null fields.
            /// </summary>
            internal LineRenderer Rim, Inner;
            internal Light Glow;
            internal List<GameObject> LitOnly; // hidden until Ignite()
            private const float FadeIn = 0.8f;
            private const float FadeOut = 0.7f;
            private const float IgniteTime = 0.5f;
            private const float DimLevel = 0.3f;
            private float _born;
            private float _fadeStart = -1f;
            /// <summary>
            /// Starts lit so that non-dim lights show at once; only SetDim clears it.
            /// </summary>
            private bool _lit = true;
            /// <summary>
            /// The far-past start time means the ignite ramp is already complete for lights that
            /// were never dimmed.
            /// </summary>
            private float _litAt = -100f;
            private void Awake() => _born = Time.time;

            /// <summary>
            /// LitOnly must be assigned before this is called; CreateLight sets it first.
            /// </summary>
            internal void SetDim()
            {
                _lit = false;
                foreach (var go in LitOnly) if (go != null) go.SetActive(false);
            }

            internal void Ignite()
            {
                // Lights that are already lit keep their original _litAt, so a repeated Ignite
                // does not restart the ramp.
                if (_lit) return;
                _lit = true;
                _litAt = Time.time;
                foreach (var go in LitOnly) if (go != null) go.SetActive(true);
            }

            internal void Fade()
            {
                // Only the first call counts; the object is destroyed 0.75 s later, just after the
                // fade-out ends.
                if (_fadeStart >= 0f) return;
                _fadeStart = Time.time;
                Destroy(gameObject, FadeOut + 0.05f);
            }

            /// <summary>
            /// Example: 0.4 s after creation inA is 0.5 and the scale is Lerp(0.4, 1, 0.5) = 0.7.
            /// The pulse swings between 0.5 and 1, and _born offsets its phase per light.
            /// </summary>
            private void LateUpdate()
            {
                float inA = Mathf.Clamp01((Time.time - _born) / FadeIn);
                float outA = _fadeStart >= 0f ? 1f - Mathf.Clamp01((Time.time - _fadeStart) / FadeOut) : 1f;
                float a = Mathf.Min(inA, outA);
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 3f + _born);
                transform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, a);
                // The ring alpha is 0 while the light is dim; the glow stays at 30% and ramps to
                // full over 0.5 s after Ignite.
                float lit = Mathf.Clamp01((Time.time - _litAt) / IgniteTime);
                if (!_lit) lit = 0f;
                var c = new Color(Gold.r, Gold.g, Gold.b, a * pulse * lit);
                if (Rim != null) Rim.startColor = Rim.endColor = c;
                if (Inner != null) { Inner.startColor = Inner.endColor = new Color(c.r, c.g, c.b, c.a * 0.7f); }
                if (Glow != null) Glow.intensity = 2f * a * pulse * Mathf.Lerp(DimLevel, 1f, lit);
            }
        }
    }

    /// Glides a transform toward a target each frame (smooth-follow for movable clouds).
    internal class MistFollow : MonoBehaviour
    {
        internal Vector3 Target;
        private void LateUpdate()
        {
            // Closes the fraction 1 - exp(-10 dt) of the remaining gap each frame, so the result
            // does not depend on frame rate; in 0.1 s about 63% of the gap is closed, and at 60
            // fps each frame covers about 15%.
            transform.position = Vector3.Lerp(transform.position, Target, 1f - Mathf.Exp(-10f * Time.deltaTime));
        }
    }
}
