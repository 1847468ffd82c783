using System;
using UnityEngine;

namespace Rift.VFX;

// The Sun-of-Ash's floor marker: a crimson ring the volley closes on, with an inner ring brighter
// as it closes. Created at cast time, and aimed every tick until the locked hit.
internal sealed class AshBrandView : MonoBehaviour
{
    private static readonly Color Crimson = new Color(0.85f, 0.02f, 0.1f, 1f);
    private LineRenderer _ring;
    private LineRenderer _inner;
    private MeshRenderer _fill;
    private Vector3 _target;
    private float _radius;
    private float _lockSeconds;
    private float _lockedAt = -1f;

    internal static AshBrandView? Create(Vector3 pos, float radius)
    {
        var go = new GameObject("Rift_AshSunBrand");
        go.transform.position = pos;
        var view = go.AddComponent<AshBrandView>();
        view._radius = radius;
        view._target = pos;
        view._ring = AshFx.Ring(go.transform, "ring", radius, 0.22f, Crimson, 0.05f);
        view._inner = AshFx.Ring(go.transform, "inner", 0.01f, 0.14f, Crimson, 0.06f);
        // The marker is destroyed 8 seconds after creation, whether or not it has locked.
        UnityEngine.Object.Destroy(go, 8f);
        return view;
    }

    internal bool Locked => _lockedAt >= 0f;

    // A faint overall fill.
    internal void AddFill() => _fill = AshFx.Disc(transform, "fill", _radius, 0.02f);

    // The caster walks during the wind-up; the brand goes where they will stand, and freezes the
    // moment the volley is loaded.
    internal void Move(Vector3 pos, bool locked, float remain)
    {
        _target = pos;
        // Before the lock only the target changes and Update eases toward it. Only the first
        // locked call snaps and starts the close. Later calls still update _target, but Update no
        // longer reads it.
        if (!locked || _lockedAt >= 0f)
        {
            return;
        }
        transform.position = pos;
        _lockedAt = Time.time;
        // The floor keeps the close from dividing by zero; the inner ring goes from 0 to full
        // radius over the remaining seconds.
        _lockSeconds = Mathf.Max(0.1f, remain);
    }

    private void Update()
    {
        var locked = _lockedAt >= 0f;
        if (!locked)
        {
            // This is frame-rate-independent smoothing that covers 1 - e^(-18·dt) of the gap each
            // frame. At 60 fps that is about 26% per frame.
            transform.position = Vector3.Lerp(transform.position, _target, 1f - Mathf.Exp(-18f * Time.deltaTime));
        }
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (locked ? 18f : 6f));
        var closing = locked ? Mathf.Clamp01((Time.time - _lockedAt) / _lockSeconds) : 0f;

        _ring.startColor = _ring.endColor = AshFx.WithAlpha(
            locked ? Color.Lerp(Crimson, new Color(1f, 1f, 1f, 1f), 0.35f * pulse) : Crimson,
            0.8f + 0.2f * pulse);
        _inner.enabled = locked;
        // The inner ring's scale never drops below 0.01, so it never collapses to zero.
        var r = Mathf.Max(0.01f, _radius * closing);
        _inner.transform.localScale = new Vector3(r, 1f, r);
        if (_fill != null)
        {
            AshFx.Tint(_fill, AshFx.WithAlpha(Crimson, locked ? 0.2f + 0.3f * closing : 0.12f));
        }
    }
}
