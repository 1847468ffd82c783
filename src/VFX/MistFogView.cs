using UnityEngine;
using Rift.Audio;
using Rift.Util;

namespace Rift.VFX
{
    // Owns one fog event's fight-fog state and restore.
    internal class MistFogView : MonoBehaviour
    {
        // Violet-gray tint for the fog and the overlay.
        private static readonly Color FogTint = new Color(0.38f, 0.22f, 0.55f, 1f);
        // Overlay fog is a quad 0.4m in front of the camera with its own alpha.
        private const float OverlayDistance = 0.4f;

        private float _densityMax;
        private float _overlayMax;
        // How long the rise takes to reach the peak, and how long the fade-out
        // takes once Peak is called.
        private float _rise = 8f;
        private float _fade = 3f;
        private float _t;
        private bool _fading;
        // The render fog can change between frames (phase switch). Compare
        // against the last values WE wrote to distinguish "the boss overwrote
        // our fog" from our own change.
        private float _baseDensity;
        private float _lastDensity;
        private Color _baseColor;
        private Color _lastColor;
        private bool _hasLast;
        private Transform _overlay;
        private Material _overlayMat;

        internal void Begin(float riseSeconds, float densityMax, float overlayMax,
            float holdSeconds = 15f)
        {
            // A floor of 0.5 s keeps _t / _rise well defined and stops the rise from snapping.
            _rise = Mathf.Max(0.5f, riseSeconds);
            _densityMax = densityMax;
            _overlayMax = overlayMax;
            // Remove the fog after the rise plus the hold, so a forgotten event
            // cannot leave the area hazed forever.
            Destroy(gameObject, _rise + holdSeconds);
            BuildOverlay();
        }

        // Fade fast instead of waiting out the hold.
        internal void Peak(float fadeSeconds)
        {
            _fading = true;
            // _t restarts and a becomes 1 - _t / _fade. The fade therefore begins at full strength
            // even if the rise had not finished.
            _t = 0f;
            _fade = Mathf.Max(0.2f, fadeSeconds);
            // Scheduled 1.5 s after the fade reaches zero.
            Destroy(gameObject, _fade + 1.5f);
        }

        private void BuildOverlay()
        {
            Camera cam = Camera.main;
            // With no camera or a zero overlay strength, only the render fog changes.
            if (cam == null || _overlayMax <= 0f) return;
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Collider c = q.GetComponent<Collider>();
            if (c != null) Destroy(c);
            q.name = "Rift_MistOverlay";
            q.transform.SetParent(cam.transform, false);
            q.transform.localPosition = new Vector3(0f, 0f, OverlayDistance);
            Shader shader = Shader.Find("Sprites/Default") ??
                            Shader.Find("Legacy Shaders/Particles/Additive");
            _overlayMat = new Material(shader)
            {
                color = new Color(FogTint.r, FogTint.g, FogTint.b, 0f)
            };
            q.GetComponent<MeshRenderer>().sharedMaterial = _overlayMat;
            _overlay = q.transform;
        }

        private void LateUpdate()
        {
            _t += Time.deltaTime;
            float a = _fading
                ? 1f - Mathf.Clamp01(_t / _fade)
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / _rise));

            // Track the base so the boss's own phase fog stays underneath.
            float density = RenderSettings.fogDensity;
            Color color = RenderSettings.fogColor;
            // If the render fog differs from what was last written, something else changed it, and
            // that value becomes the new base. On the first frame the current fog is taken as the
            // base.
            if (!_hasLast || !Mathf.Approximately(density, _lastDensity) || color != _lastColor)
            {
                _baseDensity = density;
                _baseColor = color;
            }

            // Max keeps the fog from ever getting thinner than the base.
            RenderSettings.fogDensity = Mathf.Lerp(_baseDensity, Mathf.Max(_baseDensity, _densityMax), a);
            // The tint reaches at most 60% of FogTint.
            RenderSettings.fogColor = Color.Lerp(_baseColor, FogTint, a * 0.6f);
            _lastDensity = RenderSettings.fogDensity;
            _lastColor = RenderSettings.fogColor;
            _hasLast = true;

            if (_overlay != null && _overlayMat != null)
            {
                Camera cam = _overlay.parent != null ? _overlay.parent.GetComponent<Camera>() : null;
                if (cam != null)
                {
                    // Cover the view and then some, so it feels interior at the peak.
                    float h = 0.8f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.5f;
                    _overlay.localScale = new Vector3(h * cam.aspect, h, 1f);
                }
                _overlayMat.color = new Color(FogTint.r, FogTint.g, FogTint.b, _overlayMax * a);
            }
        }

        private void OnDestroy()
        {
            // Restores only if the fog still holds our last write, so a later change by someone
            // else is kept.
            if (_hasLast && Mathf.Approximately(RenderSettings.fogDensity, _lastDensity) && RenderSettings.fogColor == _lastColor)
            {
                RenderSettings.fogDensity = _baseDensity;
                RenderSettings.fogColor = _baseColor;
            }
            // The overlay hangs under the camera, not under this object, so it must be destroyed
            // here.
            if (_overlay != null) Destroy(_overlay.gameObject);
            if (_overlayMat != null) Destroy(_overlayMat);
        }
    }
}
