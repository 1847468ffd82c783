/*
 * Holds two pieces of ash visuals. The first is a lava carving component that rebuilds ring meshes
 * for the lava surface and a fill disc. The second is a holy zone marker whose fill, ring, pillar
 * and progress arc are tinted by state and faded out once the zone succeeds or fails. Outside code
 * drives the zone through SetProgress, Success and Fail. Update then eases the shown progress
 * toward the reported ratio, repaints the zone, and steers a looping sound from the progress cues.
 */
using UnityEngine;

namespace Rift.VFX;

internal static partial class AshVFX
{
    private sealed partial class AshLavaCarve : MonoBehaviour
    {
        private float _shrunk = -1f;
        /// <summary>
        /// Holds the _safe value the fill mesh was last built for. Starting at −1 normally makes
        /// the first visible pass build the mesh.
        /// </summary>
        private float _fillSafe = -1f;
        private ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[64];
        private float _builtRing = -1f;

        /// <summary>
        /// Replaces the Lava child's mesh with a reused annulus running from kept/ring, never below
        /// 0.9, out to OuterRadius, and records both inputs. It does nothing if the child or its
        /// filter is missing. Example: kept 9 and ring 10 give an inner edge of 0.9.
        /// </summary>
        private void Rebuild(float ring, float kept)
        {
            Transform top = transform.Find("Lava");
            MeshFilter filter = top != null ? top.GetComponent<MeshFilter>() : null;
            if (filter == null) return;
            if (_mesh == null) _mesh = new Mesh { name = "Rift_AshLavaCarved" };
            Annulus(_mesh, Mathf.Max(0.9f, kept / ring), OuterRadius);
            filter.sharedMesh = _mesh;
            _builtKept = kept;
            _builtRing = ring;
        }

        private void Fill()
        {
            bool show = _safe < 13.95f;
            // The fill object is built on the first pass that needs it, using the bundle surface
            // material and scaled horizontally by FillOverlap. If the baked Lava or the bundle
            // surface is missing, nothing is built and the next call tries again.
            if (_fill == null)
            {
                if (!show) return;
                Transform baked = transform.Find("Lava");
                GameObject lava = AshBundle.Get("Rift_AshLava");
                Transform surface = lava != null ? lava.transform.Find("Surface") : null;
                MeshRenderer top = surface != null ? surface.GetComponent<MeshRenderer>() : null;
                if (baked == null || top == null) return;
                GameObject go = new GameObject("Fill");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = baked.localPosition;
                go.transform.localScale = new Vector3(FillOverlap, 1f, FillOverlap);
                _fillMesh = new Mesh { name = "Rift_AshLavaFill" };
                go.AddComponent<MeshFilter>().sharedMesh = _fillMesh;
                _fill = go.AddComponent<MeshRenderer>();
                _fill.sharedMaterial = top.sharedMaterial;
                _fill.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _fill.receiveShadows = false;
                _block = new MaterialPropertyBlock();
                _block.SetFloat("_EdgeStart", 0.999f);
                _fill.SetPropertyBlock(_block);
                // The block is reused. It first gives _EdgeStart to the fill, then
                // GetPropertyBlock replaces its contents with the baked lava's values, so only
                // _LineWidth and _InnerGlow are added to that renderer's existing block.
                MeshRenderer partner = baked.GetComponent<MeshRenderer>();
                partner.GetPropertyBlock(_block);
                _block.SetFloat("_LineWidth", 0.01f);
                _block.SetFloat("_InnerGlow", 0.01f);
                partner.SetPropertyBlock(_block);
            }
            _fill.enabled = show;
            // The mesh is rebuilt only when _safe has moved more than 0.05 since the last build.
            // The inner radius is _safe / 14.42, clamped at zero, so a negative _safe gives a full
            // disc. Example: _safe 7.21 gives an inner radius of 0.5.
            if (!show || Mathf.Abs(_safe - _fillSafe) <= 0.05f) return;
            float field = 14.42f;
            Annulus(_fillMesh, Mathf.Max(0f, _safe) / field, 1f);
            _fillSafe = _safe;
        }

        private static void Annulus(Mesh mesh, float inner, float outer)
        {
            // Writes Segments + 1 spokes so the last pair repeats the first angle and closes the
            // ring. Each spoke has an inner and an outer vertex, and two triangles join
            // neighbouring spokes. The outer radius is raised to at least the inner one, so an
            // inverted ring collapses to zero width.
            Vector3[] v = new Vector3[(Segments + 1) * 2];
            int[] t = new int[Segments * 6];
            int ti = 0, vi = 0, i = 0;
            while (i <= Segments)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v[vi]     = dir * inner;
                v[vi + 1] = dir * Mathf.Max(inner, outer);
                if (i < Segments)
                {
                    t[ti++] = vi;     t[ti++] = vi + 3; t[ti++] = vi + 1;
                    t[ti++] = vi;     t[ti++] = vi + 2; t[ti++] = vi + 3;
                }
                i++;
                vi += 2;
            }
            // Clearing first keeps the old triangles from indexing the new vertex array.
            mesh.Clear();
            mesh.vertices = v;
            mesh.triangles = t;
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // These meshes are created at runtime, so they are destroyed together with the
            // component.
            if (_mesh != null) Destroy(_mesh);
            if (_fillMesh != null) Destroy(_fillMesh);
        }
    }

    internal sealed class AshHolyZoneView : MonoBehaviour
    {
        private const int ArcPoints = 64;

        private MeshRenderer _fill;
        private MeshRenderer _pillar;
        private LineRenderer _ring;
        private LineRenderer _arc;
        private float _radius;
        private float _warn;
        private float _born;
        private float _endAt = -1f;
        private float _ratio;
        private float _shown;
        /// <summary>
        /// _cue starts at −2, and while it stays below zero UpdateLoop keeps the loop silent.
        /// HolyProgressCue moves it on.
        /// </summary>
        private float _cue = -2f;
        private int _state;                  // 0 active, 1 success, 2 fail
        private AudioSource _loop;

        /// <summary>
        /// Clamps the radius to 0.5 or more and the warning time to 0 or more, then builds the
        /// children at the floor-marker position. The pillar is scaled 12 and centred 12 up, so on
        /// the two-unit mesh it rises from the floor to 24. The zone is destroyed after 80 s even
        /// if it never settles, and Paint(0) sets its colours before the first frame.
        /// </summary>
        internal static AshHolyZoneView Create(Vector3 pos, float radius, float warnSeconds)
        {
            GameObject go = new GameObject("Rift_AshHolyZone");
            go.transform.position = FloorFx.Marker(pos);
            AshHolyZoneView v = go.AddComponent<AshHolyZoneView>();
            v._radius = Mathf.Max(0.5f, radius);
            v._warn = Mathf.Max(0f, warnSeconds);
            v._born = Time.time;

            Transform tf = go.transform;
            v._fill = AshFx.Disc(tf, "fill", v._radius, 0.01f);
            v._ring = AshFx.Ring(tf, "ring", v._radius, 0.22f, AshFx.WithAlpha(AshFx.Ember, 0.6f), 0.03f);
            GameObject arcGo = new GameObject("arc");
            arcGo.transform.SetParent(tf, false);
            v._arc = arcGo.AddComponent<LineRenderer>();
            v._arc.useWorldSpace = false;
            v._arc.loop = false;
            v._arc.startWidth = v._arc.endWidth = 0.4f;
            v._arc.sharedMaterial = PlainsVFX.LineMat();
            v._arc.positionCount = 0;
            v._pillar = AshFx.Shape(tf, "pillar", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
                new Vector3(0f, 12f, 0f), new Vector3(0.7f, 12f, 0.7f));

            GameObject coolFx = AshBundle.Spawn("Rift_FxCoolZone", Vector3.one * (v._radius / 4f));
            if (coolFx != null)
            {
                coolFx.transform.SetParent(tf, false);
                coolFx.transform.localPosition = Vector3.zero;
                ParticleSystem[] motes = coolFx.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < motes.Length; i++) motes[i].Play(true);
            }

            Destroy(go, 80f);
            v.Paint(0f);
            return v;
        }

        internal void SetProgress(float ratio)
        {
            if (_state != 0) return;                 // a settled zone does not keep singing
            // A negative ratio leaves _ratio unchanged but still goes to the cue logic. Cues are
            // computed even when the local player is outside the arena, so _cue stays current and
            // only the sounds are skipped. Cue 1 starts the loop once, 2 plays the break sound,
            // and any other nonzero value plays the resume sound.
            if (ratio >= 0f) _ratio = ratio;
            int cue = global::Rift.Boss.Skills.AshP4Math.HolyProgressCue(ref _cue, ratio);
            if (cue == 0 || !MistVFX.LocalInArena(transform.position)) return;
            if (cue == 1)
            {
                if (_loop == null) _loop = global::Rift.Audio.AshHolySfx.StartLoop(transform);
            }
            else if (cue == 2) global::Rift.Audio.AshHolySfx.PlayBreak(transform.position);
            else global::Rift.Audio.AshHolySfx.PlayResume(transform.position);
        }

        private void UpdateLoop()
        {
            if (_loop == null) return;
            // The loop is wanted while the zone is active and _cue is non-negative. As _shown goes
            // from 0 to 1, pitch runs from 0.85 to 1.3 and volume from 0.55 to 1.0 before volume
            // scaling. Volume rises at 4 per second and falls at 17. Once silent and unwanted, the
            // loop is paused while the zone is active, or destroyed after it settles.
            bool want = _state == 0 && _cue >= 0f;
            if (want && !_loop.isPlaying) _loop.UnPause();
            _loop.pitch = 0.85f + 0.45f * _shown;
            float target = want ? global::Rift.Audio.RiftVolume.Scale(0.55f + 0.45f * _shown) : 0f;
            _loop.volume = Mathf.MoveTowards(_loop.volume, target, Time.deltaTime * (want ? 4f : 17f));
            if (want || _loop.volume > 0f) return;
            if (_state != 0)
            {
                Destroy(_loop.gameObject);
                _loop = null;
            }
            else if (_loop.isPlaying) _loop.Pause();
        }

        internal void Success()
        {
            // Only the first Success or Fail takes effect. Success also sets _ratio to 1, so the
            // arc and pillar fill up while they fade.
            if (_state != 0) return;
            _state = 1;
            _ratio = 1f;
            _endAt = Time.time;
        }

        internal void Fail()
        {
            if (_state != 0) return;
            _state = 2;
            _endAt = Time.time;
        }

        private void Update()
        {
            // _shown falls toward _ratio at 3 per second and rises at 1.5, so lost progress shows
            // faster than gained progress.
            _shown = Mathf.MoveTowards(_shown, _ratio, Time.deltaTime * (_ratio < _shown ? 3f : 1.5f));
            Paint(Time.time - _born);
            UpdateLoop();
        }

        private void Paint(float age)
        {
            // The warning covers the first _warn seconds of an active zone. Once the zone settles,
            // fade drops linearly from 1 to 0 over 1.2 s, and the object is destroyed when it
            // reaches 0.
            bool warning = _state == 0 && age < _warn;
            float fade = _endAt < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _endAt) / 1.2f);

            Color c = _state == 2 ? AshFx.Red : (warning ? AshFx.Ember : HolyWhite);
            // While warning, the pulse swings between 0.3 and 1.0.
            float pulse = warning ? 0.65f + 0.35f * Mathf.Sin(age * 10f) : 1f;
            _ring.endColor = _ring.startColor = AshFx.WithAlpha(c, (warning ? 0.75f : 0.95f) * pulse * fade);
            AshFx.Tint(_fill, AshFx.WithAlpha(c, (warning ? 0.1f : 0.12f + 0.2f * _shown) * fade));
            AshFx.Tint(_pillar, AshFx.WithAlpha(c, (warning ? 0.1f : Mathf.Lerp(0.22f, 0.6f, _shown)) * fade * (_state == 1 ? 1.3f : 1f)));

            // On success the full circle is drawn; otherwise the arc covers _shown of it, rounded
            // up, using points + 1 positions. Example: _shown 0.5 gives 32 points and 33
            // positions, half a circle starting at +Z with decreasing angle.
            int points = _state == 1 ? ArcPoints : Mathf.Clamp(Mathf.CeilToInt(ArcPoints * _shown), 0, ArcPoints);
            _arc.positionCount = points > 0 ? points + 1 : 0;
            float r = _radius * 0.82f;
            for (int i = 0; i <= points && points > 0; i++)
            {
                float a = Mathf.PI * 0.5f - (float)i / ArcPoints * Mathf.PI * 2f;
                _arc.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0.06f, Mathf.Sin(a) * r));
            }
            _arc.endColor = _arc.startColor = AshFx.WithAlpha(HolyWhite, 0.95f * fade);

            if (_endAt >= 0f && fade <= 0f) Destroy(gameObject);
        }
    }

    private sealed class RingSlot { internal float Dist; internal GameObject Fx; }
}
