/*
 * Holds one RiftVfxBundle loader for the "riftmist" bundle and names three of its prefabs.
 * MistFogView thickens and tints the scene fog, then puts it back. MistFogVFX.Skull spawns a skull
 * prefab, or a procedural skull, ring and embers run by SkullView. Begin must come first on
 * MistFogView: it sets the rise and builds the overlay. Peak switches to a linear fade-out. Both
 * schedule destruction, and OnDestroy restores the fog if nothing else has changed it.
 */
using UnityEngine;

namespace Rift.VFX
{
    // 안개 VFX 번들 — 번들 누락·로드 실패 시 해당 이펙트는 절차적 VFX로 폴백한다.
    internal static class MistBundle
    {
        // 번들을 미리 불러 둔다.
        internal static void Preload() => Loader.Preload();

        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);

        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftmist", "안개", "절차적 VFX로 폴백");
        internal const string DiscFloor = "Mist_DiscFloor";
        internal const string RingWaveDown = "Mist_RingWaveDown";
        internal const string RingWaveUp = "Mist_RingWaveUp";
    }

    // 짙은 안개 — 로컬 RenderSettings의 안개 밀도·색을 서서히 올렸다가 내리고,
    // 제거되면 원래 값으로 복원한다. 카메라 앞에는 반투명 보라 오버레이를 덧씌운다.
    internal class MistFogView : MonoBehaviour
    {
        private const float OverlayDistance = 0.4f;

        /// <summary>
        /// Overwritten by Begin; only used if LateUpdate runs before Begin.
        /// </summary>
        private float _rise = 8f;       // 차오르는 시간
        private float _densityMax;
        private float _overlayMax;
        private float _t;
        private bool _fading;
        private float _fade = 3f;
        /// <summary>
        /// The baseline fog to return to, re-taken whenever fog values differ from what this view
        /// last wrote.
        /// </summary>
        private float _baseDensity;
        private float _lastDensity;
        private Color _baseColor;
        private Color _lastColor;
        private bool _hasLast;

        private Transform _overlay;
        private Material _overlayMat;

        // 안개에 입히는 보라색.
        private static readonly Color FogTint = new Color(0.38f, 0.22f, 0.55f, 1f);

        internal void Begin(float riseSeconds, float densityMax, float overlayMax)
        {
            // Rise time has a 0.5 s floor.
            _rise = Mathf.Max(0.5f, riseSeconds);
            _densityMax = densityMax;
            _overlayMax = overlayMax;
            // This timer is not cancelled by Peak, so it still stands afterwards.
            Object.Destroy(gameObject, _rise + 15f); // Peak가 오지 않을 때를 위한 안전망.
            BuildOverlay();
        }

        internal void Peak(float fadeSeconds)
        {
            _fading = true;
            // Resetting _t makes the fade count from Peak. k starts at 1 at once, even if the rise
            // had not finished.
            _t = 0f;
            _fade = Mathf.Max(0.2f, fadeSeconds);
            Object.Destroy(gameObject, _fade + 1.5f);
        }

        // 카메라 앞에 붙이는 반투명 쿼드.
        private void BuildOverlay()
        {
            Camera cam = Camera.main;
            // With no main camera or overlayMax <= 0 there is no overlay, and LateUpdate skips
            // that part.
            if (cam == null || _overlayMax <= 0f) return;

            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = q.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            q.name = "Rift_MistOverlay";
            // Parented to the camera with local coordinates, so the quad stays 0.4 m ahead of the
            // view.
            q.transform.SetParent(cam.transform, false);
            q.transform.localPosition = new Vector3(0f, 0f, OverlayDistance);

            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            // Alpha starts at 0; LateUpdate raises it with k.
            _overlayMat = new Material(sh) { color = new Color(FogTint.r, FogTint.g, FogTint.b, 0f) };
            q.GetComponent<MeshRenderer>().sharedMaterial = _overlayMat;
            _overlay = q.transform;
        }

        private void LateUpdate()
        {
            _t += Time.deltaTime;
            // The rise eases in and out over _rise; the fade drops linearly from 1 to 0 over
            // _fade.
            float k = _fading
                ? 1f - Mathf.Clamp01(_t / _fade)
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / _rise));

            float fd = RenderSettings.fogDensity;
            Color fc = RenderSettings.fogColor;
            // 다른 곳에서 안개 설정이 바뀌었으면 그 현재값을 새 기준으로 잡는다.
            if (!_hasLast || !Mathf.Approximately(fd, _lastDensity) || fc != _lastColor)
            {
                // On the first frame, or if another system changed the fog, the current values
                // become the new baseline. A density set elsewhere to 0.01 becomes the start point
                // of the lerp.
                _baseDensity = fd;
                _baseColor = fc;
            }
            // Max keeps this from thinning the fog: if densityMax is below the baseline, density
            // stays at the baseline.
            RenderSettings.fogDensity = Mathf.Lerp(_baseDensity, Mathf.Max(_baseDensity, _densityMax), k);
            // Even at k = 1 the colour moves only 60% of the way to the tint.
            RenderSettings.fogColor = Color.Lerp(_baseColor, FogTint, k * 0.6f);
            // Stores what was just written for next frame's change check and for OnDestroy.
            _lastDensity = RenderSettings.fogDensity;
            _lastColor = RenderSettings.fogColor;
            _hasLast = true;

            if (_overlay != null && _overlayMat != null)
            {
                // 높이 = 2·거리·tan(fov/2)에 1.5배 여유, 가로는 종횡비를 곱한다.
                Camera cam = _overlay.parent != null ? _overlay.parent.GetComponent<Camera>() : null;
                if (cam != null)
                {
                    // For fov 60: h = 2·0.4·tan 30°·1.5 ≈ 0.69. With a 16:9 aspect the width is
                    // about 1.23.
                    float h = 2f * OverlayDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.5f;
                    _overlay.localScale = new Vector3(h * cam.aspect, h, 1f);
                }
                _overlayMat.color = new Color(FogTint.r, FogTint.g, FogTint.b, _overlayMax * k);
            }
        }

        private void OnDestroy()
        {
            // 중간에 없어져도 안개가 남지 않게 — 그동안 다른 곳에서 바뀌지 않았을 때만 복원(안 그러면 그 변경을 덮어쓴다).
            if (_hasLast && Mathf.Approximately(RenderSettings.fogDensity, _lastDensity) && RenderSettings.fogColor == _lastColor)
            {
                // Restores only when the fog still holds this view's last values; otherwise the
                // other change is kept.
                RenderSettings.fogDensity = _baseDensity;
                RenderSettings.fogColor = _baseColor;
            }
            // The overlay sits under the camera, not under this object, so it must be destroyed
            // here; the material was made with new and is destroyed too.
            if (_overlay != null) Object.Destroy(_overlay.gameObject);
            if (_overlayMat != null) Object.Destroy(_overlayMat);
        }
    }

    // 두개골 표시 — 떠 있는 두개골 + 바닥 붉은 링 + 불씨.
    internal static class MistFogVFX
    {
        internal static GameObject Skull(Vector3 pos, float seconds)
        {
            GameObject npc = MistPrefabVFX.Skull(pos, 1.4f);
            // The prefab path gets only a destroy timer, with no SkullView animation.
            if (npc != null)
            {
                Object.Destroy(npc, Mathf.Max(0.5f, seconds) + 1.5f);
                return npc;
            }

            GameObject go = new GameObject("Rift_MistSkull");
            go.transform.position = pos;

            LineRenderer ring = MistVFX.NewRing(go.transform, "Ring", 0.2f, new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, 0.7f), 1.4f, 0.1f);

            GameObject face = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = face.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            face.name = "Skull";
            face.transform.SetParent(go.transform, false);
            face.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            face.GetComponent<MeshRenderer>().sharedMaterial = MistVFX.SkullMat();

            MistVFX.NewParticles(go.transform, "Embers", new Vector3(0f, 0.1f, 0f), new Vector3(-90f, 0f, 0f),
                new Color(1f, 0.3f, 0.2f, 0.8f), 0.12f, 0.25f, 1.6f, 6f, 1f, ParticleSystemShapeType.Cone, 0.8f, -0.02f, false, 24);

            var view = go.AddComponent<SkullView>();
            view.Face = face.transform;
            view.Ring = ring;
            // Life shares the 0.5 s floor used for the destroy timer, so the fade ends 0.5 s
            // before destruction.
            view.Life = Mathf.Max(0.5f, seconds);
            Object.Destroy(go, view.Life + 1.5f);
            return go;
        }

        // 수명이 끝나면 1초에 걸쳐 스스로 페이드.
        private class SkullView : MonoBehaviour
        {
            internal Transform Face;
            internal LineRenderer Ring;
            internal float Life;
            private float _born;

            private void Awake() => _born = Time.time;

            private void LateUpdate()
            {
                float age = Time.time - _born;
                // fade stays 1 until age reaches Life, then falls to 0 at Life + 1; with Life 4,
                // age 4.5 gives 0.5.
                float fade = Mathf.Clamp01((Life + 1f - age) / 1f);
                // The face scale swings between 1.35 and 1.65 before fade is applied.
                float pulse = 1.5f + 0.15f * Mathf.Sin(age * 5f);
                if (Face != null)
                {
                    Face.localPosition = new Vector3(0f, 1.8f + 0.12f * Mathf.Sin(age * 2f), 0f);
                    Face.localScale = Vector3.one * pulse * fade;
                    Camera cam = Camera.main;
                    if (cam != null) Face.rotation = Quaternion.LookRotation(Face.position - cam.transform.position);
                }
                if (Ring != null)
                {
                    // Ring alpha swings between 0.15 and 0.75, scaled down by fade.
                    float a = (0.45f + 0.3f * Mathf.Sin(age * 5f)) * fade;
                    Ring.startColor = Ring.endColor = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, a);
                }
            }
        }
    }
}
