/*
 * Builds and animates an ash rock with a solid collider. Create sizes the prefab and collider from
 * the index and radius. Hit adds cracks and starts the sink on the last hit, and Arm sets a timed
 * sink with a warning stage before it. Update runs the shake, the warning, the slide into the
 * ground and the crack value fed to the rock shader, then destroys the rock when the sink ends.
 * CreateStep builds the same rock to an exact top height.
 */
using System;
using UnityEngine;

namespace Rift.VFX;

// An ash rock: it rises from the ground, hits crack it, and it sinks once broken or when its
// timer runs out. A step rock is the same thing built to a given height.
internal sealed class AshRubbleView : MonoBehaviour
{
    /// <summary>
    /// Upper bound on the rock's life, applied as a delayed destroy in Create.
    /// </summary>
    private const float SafeLife = 1500f;
    private const float SinkSeconds = 1.4f;
    private const float Height = 1.2f;
    // The full-size rock (Phase-1 size) and the radius above it belongs to.
    private const float P1RockBaseRadius = 1.8f;

    /// <summary>
    /// Passing a positive height makes Create size the rock as a step.
    /// </summary>
    internal static AshRubbleView? CreateStep(int index, Vector3 ground, float radius, float height)
        => Create(index, ground, radius, height);
    private Renderer[]? _rock;
    private Collider? _collider;
    /// <summary>
    /// A value of -1 marks not started for _sinkStart, _autoSinkAt and _warnAt.
    /// </summary>
    private float _sinkStart = -1f;
    private float _height = Height;
    private Vector3 _basePos;
    private float _crack;
    private float _shake;
    private float _autoSinkAt = -1f;
    // Before it sinks the rock shakes and its top face turns red.
    private float _warnAt = -1f;
    private bool _warned;

    internal float Radius { get; private set; }
    internal float Top => _height;
    // Still in the world, not sinking.
    internal bool Standing => _sinkStart < 0f;

    // Sinks the rock after the given seconds, warning ahead of it; re-arming to about the same
    // deadline is ignored.
    internal void Arm(float seconds, float warn)
    {
        // Ignores arming a rock that is already sinking, and ignores a deadline within half a
        // second of the current one; a deadline 5.0 s away re-armed as 5.3 s away keeps the first.
        if (_sinkStart >= 0f || _autoSinkAt >= 0f && Mathf.Abs(Time.time + seconds - _autoSinkAt) < 0.5f)
        {
            return;
        }
        _autoSinkAt = Time.time + seconds;
        // The warning starts warn seconds before the sink; a warn longer than seconds puts it in
        // the past, so it shows on the next frame.
        _warnAt = _autoSinkAt - warn;
    }

    internal static AshRubbleView? Create(int index, Vector3 ground, float radius, float stepHeight = 0f)
    {
        var go = new GameObject("Rift_AshRubbleView" + index);
        go.transform.position = ground;
        var view = go.AddComponent<AshRubbleView>();
        view._basePos = ground;
        view.Radius = radius;
        var step = stepHeight > 0f;
        // Steps scale by radius over AshP4Math.RubbleRadius for their index. Ordinary rocks from
        // index 1000 scale with radius over the 1.8 base but never below 1, so radius 3.6 gives 2.
        // Lower indices stay at 1.
        var scale = step
            ? radius / Rift.Boss.Skills.AshP4Math.RubbleRadius(index)
            : index >= 1000 ? Mathf.Max(1f, radius / P1RockBaseRadius) : 1f;
        // Rocks from index 2000 on are one-off: taller, and they sink on their own.
        var oneOff = !step && index >= 2000;
        // For steps this cancels the size scale so the height comes out as stepHeight; a 3 m step
        // with scale 2 gets heightScale 1.25, and 1.2 × 2 × 1.25 = 3.
        var heightScale = step ? stepHeight / (Height * scale)
            : oneOff ? 1.25f : 1f;
        var height = Height * scale * heightScale;
        view._height = height;
        // One-off rocks get a sink deadline 3 seconds out with no warning time set, so they skip
        // the warning stage unless Arm is called.
        if (oneOff) view._autoSinkAt = Time.time + 3f;

        // index mod 3 picks one of three prefab variants.
        var prefab = AshBundle.Spawn("Rift_AshRubble" + (index % 3), new Vector3(scale, scale * heightScale, scale));
        var mesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
        GameObject colliderObject;
        MeshCollider col;
        if (prefab != null)
        {
            prefab.transform.SetParent(go.transform, false);
            var rockT = prefab.transform.Find("Rock");
            view._rock = rockT != null ? rockT.GetComponentsInChildren<Renderer>(true) : null;
            foreach (var particle in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Play(true);
            }
        }
        else
        {
            // Without the prefab, a plain cylinder of the same size is drawn instead.
            AshFx.Shape(go.transform, "rubble", mesh, new Vector3(0f, height * 0.5f, 0f),
                new Vector3(radius * 1.6f, height * 0.5f, radius * 1.6f));
        }
        // The collider is built in both cases from the primitive cylinder, 1.6 times the radius
        // across. Unity's cylinder mesh is 2 units tall, so a half-height scale matches the rock's
        // height.
        colliderObject = new GameObject("collider");
        colliderObject.transform.SetParent(go.transform, false);
        colliderObject.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
        colliderObject.transform.localScale = new Vector3(radius * 1.6f, height * 0.5f, radius * 1.6f);
        col = colliderObject.AddComponent<MeshCollider>();
        col.sharedMesh = mesh;
        // The rock and its collider go on the static_solid layer when it exists.
        var solidLayer = LayerMask.NameToLayer("static_solid");
        if (solidLayer >= 0)
        {
            go.layer = solidLayer;
            colliderObject.layer = solidLayer;
        }
        view._collider = col;
        UnityEngine.Object.Destroy(go, SafeLife);
        return view;
    }

    internal void Hit(int left)
    {
        // Each hit adds half a crack, so two hits fully crack the rock, and each hit sets a
        // half-second shake.
        _crack = Mathf.Clamp01(_crack + 0.5f);
        _shake = 0.5f;
        // The rock sinks only once left reaches zero, and a further final hit does not restart the
        // sink.
        if (left > 0 || _sinkStart >= 0f)
        {
            return;
        }
        _sinkStart = Time.time;
        if (_collider != null)
        {
            // With the collider off, the sinking rock no longer blocks anything.
            _collider.enabled = false;
        }
    }

    private void Warn()
    {
        _warned = true;
        // Time left until the sink, at least 0.1 s, is passed to the charge sound.
        var rem = Mathf.Max(0.1f, _autoSinkAt - Time.time);
        var warn = AshFx.Shape(transform, "warn", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
            new Vector3(0f, _height + 0.06f, 0f), new Vector3(Radius * 1.6f, 0.02f, Radius * 1.6f));
        AshFx.Tint(warn, new Color(0.95f, 0.1f, 0.05f, 0.55f));
        // The sound plays only if PlainsVFX.NearLocal holds within 12 units of the rock's base.
        if (PlainsVFX.NearLocal(_basePos, 12f))
        {
            Audio.ProceduralAudio.PlayGroundChargeSfx(_basePos, rem, 1f);
        }
    }

    private void Update()
    {
        if (_shake > 0f)
        {
            _shake = Mathf.Max(0f, _shake - Time.deltaTime);
            // Jitters around the base position on x and z only, by up to 0.06 times the remaining
            // shake.
            transform.position = _basePos + new Vector3(
                Mathf.Sin(Time.time * 70f),
                0f,
                Mathf.Cos(Time.time * 63f)) * (0.06f * _shake);
        }
        if (_warnAt >= 0f && _sinkStart < 0f && Time.time >= _warnAt)
        {
            if (!_warned)
            {
                Warn();
            }
            // Holding the shake at 0.8 each frame keeps the rock trembling through the whole
            // warning while the crack ramps from 0 to 1 across it.
            _shake = 0.8f;
            _crack = Mathf.Clamp01((Time.time - _warnAt) / Mathf.Max(0.1f, _autoSinkAt - _warnAt));
        }

        var sink = 0f;
        // Rocks with a deadline sink on their own once it passes.
        if (_autoSinkAt >= 0f && _sinkStart < 0f && Time.time >= _autoSinkAt)
        {
            _sinkStart = Time.time;
        }
        if (_sinkStart >= 0f)
        {
            sink = Mathf.Clamp01((Time.time - _sinkStart) / SinkSeconds);
            if (sink >= 1f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Slides down 1.1 times its height over 1.4 seconds, so the top ends just below the
            // base before the object is destroyed.
            transform.position = _basePos + Vector3.down * (_height * 1.1f * sink);
        }
        if (_rock == null)
        {
            return;
        }
        // The shader crack is the larger of the hit cracks and the sink progress, so a sinking
        // rock ends fully cracked.
        var cracked = Mathf.Max(_crack, sink);
        for (var i = 0; i < _rock.Length; i++)
        {
            var r = _rock[i];
            if (r == null)
            {
                continue;
            }
            r.GetPropertyBlock(Block);
            Block.SetFloat(CrackId, cracked);
            r.SetPropertyBlock(Block);
        }
    }

    private static readonly int CrackId = Shader.PropertyToID("_Crack");
    private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
}
