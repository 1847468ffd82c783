/*
 * Builds and animates a ground band for a channeled attack line, plus an optional marker at the
 * line's far end. Create spawns a bundle prefab, or builds a quad with outer and inner renderers
 * when no prefab loads. The caller then repeatedly calls Touch and Place while the line is live,
 * calls Lock once the cast commits, and calls SetWall to toggle the end marker. Update destroys
 * the object once its deadline passes, and otherwise writes a pulsing color and a 0–1 fill into
 * either the bundle renderers or the fallback renderers.
 */
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>A channeled rootbound's FX: a warning rune band (empty until the cast locks, then a
    /// shader fill charges it left→right), plus a scar on the wall at the far end when the line is
    /// wall-blocked. Removed when it stops being touched before the cast locks, or shortly after
    /// the locked fill completes.</summary>
    internal sealed class AshChargeLineView : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        /// <summary>
        /// One static block serves every instance; each renderer's own values are read into it
        /// before writing, so values carry over only per renderer.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        private MeshRenderer _outer, _inner;
        private Renderer[] _bundleRenderers;
        private Mesh _mesh;
        private GameObject _wallMark;
        /// <summary>
        /// _wallBundle records whether the wall marker came from a bundle, which decides Place's
        /// vertical lift.
        /// </summary>
        private bool _locked, _wallBundle;
        /// <summary>
        /// Time.time after which Update destroys the object; Touch pushes it forward and Lock fixes
        /// it.
        /// </summary>
        private float _deadline;
        private float _fillStart, _fillSeconds;

        internal static AshChargeLineView Create()
        {
            // The bundle band is a unit quad starting at the origin along +Z; Place() maps it onto the line.
            var bundle = AshBundle.Spawn("Rift_FxChargeLine", Vector3.one);
            // Whether the bundle exists decides everything downstream: which renderers Update
            // tints and whether a mesh must be freed.
            bool useBundle = bundle != null;
            Mesh mesh = null;
            MeshRenderer outer = null, inner = null;
            if (useBundle)
            {
                foreach (var ps in bundle.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                // fallback: a flat unit band (1 wide, 1 long along Z)
                bundle = new GameObject("Rift_AshChargeLine");
                mesh = new Mesh { name = "Rift_AshChargeQuad" };
                mesh.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                    new Vector3(0.5f, 0f, 1f), new Vector3(-0.5f, 0f, 1f),
                };
                // Two triangles cover the quad, wound so that under Unity's clockwise front faces
                // it faces +Y and shows from above.
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                mesh.RecalculateBounds();
                outer = AshFx.Shape(bundle.transform, "outer", mesh, Vector3.zero, Vector3.one);
                // The inner band sits 0.01 above the outer to avoid depth fighting and is 90% as
                // wide; Update overwrites its Z scale from the fill.
                inner = AshFx.Shape(bundle.transform, "inner", mesh, new Vector3(0f, 0.01f, 0f), new Vector3(0.9f, 1f, 0f));
            }

            var view = bundle.AddComponent<AshChargeLineView>();
            // Renderers are collected only on the bundle path; null here sends Update down the
            // fallback tinting branch.
            view._bundleRenderers = useBundle ? bundle.GetComponentsInChildren<Renderer>(true) : null;
            view._outer = outer;
            view._inner = inner;
            view._mesh = mesh;
            // Sets the first deadline, so a view that is never touched again disappears after 1.5
            // s.
            view.Touch();
            return view;
        }

        internal void Touch()
        {
            // After Lock, touching no longer extends life.
            if (!_locked) _deadline = Time.time + 1.5f;
        }

        internal void Place(Vector3 start, float angle, float length, float width)
        {
            transform.position = start;
            // The angle is in radians in the XZ plane: 0 points along +X and π/2 along +Z.
            transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            // Maps the unit quad to width across X and length along Z, so the far end lies at
            // start + forward * length.
            transform.localScale = new Vector3(width, 1f, length);
            if (_wallMark != null)
            {
                // The fallback ring is raised 0.15 above the surface point; a bundle marker sits
                // on it.
                float lift = _wallBundle ? 0f : 0.15f;
                _wallMark.transform.position = FloorFx.Surface(start + transform.forward * length) + Vector3.up * lift;
            }
        }

        /// <summary>cast locked: switch to the more saturated block color and start the outer shader's 0→1 fill</summary>
        internal void Lock(float seconds)
        {
            if (_locked) return;
            _locked = true;
            _fillStart = Time.time;
            // The 0.05 floor keeps Update's fill division away from zero.
            _fillSeconds = Mathf.Max(0.05f, seconds);
            // Example: Lock(2) at t=10 fills from 10 to 12, and the object is removed after 13.5.
            _deadline = Time.time + _fillSeconds + 1.5f;
        }

        internal void SetWall(bool on, float halfWidth)
        {
            if (!on)
            {
                if (_wallMark != null) Destroy(_wallMark);
                _wallMark = null;
                return;
            }
            // An existing marker is kept as is, so a later halfWidth is ignored until
            // SetWall(false) clears it.
            if (_wallMark != null) return;
            // Example: halfWidth 2 gives a scale of 1.5; halfWidth 0.2 is floored to 0.5, giving
            // 0.375.
            float radius = Mathf.Max(0.5f, halfWidth) * 1.5f / 2f;
            _wallMark = AshBundle.Spawn("Rift_FxChargeWallMark", Vector3.one * radius);
            _wallBundle = _wallMark != null;
            if (_wallBundle)
            {
                foreach (var ps in _wallMark.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                _wallMark = new GameObject("Rift_AshChargeWallMark");
                AshFx.Ring(_wallMark.transform, "ring", halfWidth * 1.5f, 0.25f, AshFx.WithAlpha(AshFx.Red, 0.95f), 0f);
            }
        }

        private void Update()
        {
            if (Time.time > _deadline)
            {
                Destroy(gameObject);
                return;
            }

            // Example: locked at t=10 for 2 s, so at t=11 the fill is 0.5; it stays 0 while
            // unlocked.
            float fill = _locked ? Mathf.Clamp01((Time.time - _fillStart) / _fillSeconds) : 0f;
            // The pulse swings between 0.7 and 1.0 at about 2.2 cycles per second.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 14f);
            var color = _locked ? new Color(1f, 0.55f, 0.12f, 0.75f * pulse) : new Color(0.75f, 0.3f, 0.05f, 0.4f);

            if (_bundleRenderers != null)
            {
                // bundle shader: block-color tint + its own _Fill band fill
                foreach (var r in _bundleRenderers)
                {
                    if (r == null) continue;
                    r.GetPropertyBlock(Block);
                    Block.SetColor(ColorId, color);
                    Block.SetFloat(FillId, fill);
                    r.SetPropertyBlock(Block);
                }
                // Returns early because the fallback renderers are null on the bundle path.
                return;
            }

            AshFx.Tint(_outer, AshFx.WithAlpha(color, color.a * 0.55f));
            if (_inner != null)
            {
                // The inner Z scale tracks the fill, so the band grows from start toward the far
                // end; 0.001 avoids a zero scale.
                _inner.transform.localScale = new Vector3(0.9f, 1f, Mathf.Max(0.001f, fill));
                _inner.enabled = fill > 0.01f;
                AshFx.Tint(_inner, AshFx.WithAlpha(color, Mathf.Min(0.85f, color.a)));
            }
        }

        private void OnDestroy()
        {
            // The wall marker and the code-built mesh are not freed with this object, so they are
            // destroyed here.
            if (_wallMark != null) Destroy(_wallMark);
            if (_mesh != null) Destroy(_mesh);
        }
    }
}
