/*
 * Shows the purification altar. Create builds the dais, rune, purify particles and light pillar
 * under one root object. The caller then feeds SetOccupied a capture ratio on each tick and calls
 * Success once. Update eases the shown fill toward the latest ratio, and Paint pushes that fill
 * into the rune shader and the pillar tint. After Success the view ignores further ratios and
 * holds a full fill.
 */
using System;
using UnityEngine;

namespace Rift.VFX;

// The purification circle: the Rift_AshAltar dais with its glowing rune, charge particles while it
// is occupied and a one-shot burst on success. Scaled by the occupy radius.
internal sealed class AshAltarView : MonoBehaviour
{
    /// <summary>
    /// Cached id for the rune shader's fill value, so Paint avoids a name lookup per renderer per
    /// frame.
    /// </summary>
    private static readonly int FillId = Shader.PropertyToID("_Fill");
    /// <summary>
    /// One block is shared by every altar. Paint reads each renderer's own block into it before
    /// setting the fill, so that renderer's other values are kept.
    /// </summary>
    private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

    private Renderer[]? _rune;
    private ParticleSystem[]? _charge;
    private ParticleSystem[]? _success;
    private MeshRenderer? _pillar;
    /// <summary>
    /// _ratio is the target fill set by SetOccupied or Success; _shown is the eased value that is
    /// actually painted.
    /// </summary>
    private float _ratio;
    private float _shown;
    private bool _done;

    internal static AshAltarView? Create(Vector3 pos, float occupyRadius)
    {
        var root = AshBundle.Spawn("Rift_AshAltar", Vector3.one);
        // With no altar prefab nothing is created and callers get null.
        if (root == null)
        {
            return null;
        }
        var go = new GameObject("Rift_AshAltarView");
        go.transform.position = FloorFx.Surface(pos);
        var view = go.AddComponent<AshAltarView>();
        root.transform.SetParent(go.transform, false);
        var rune = root.transform.Find("Rune");
        if (rune != null)
        {
            // The rune scales with the occupy radius against a 2.6 base, held between half and
            // double; a radius of 3.9 gives 1.5 times.
            rune.localScale *= Mathf.Clamp(occupyRadius / 2.6f, 0.5f, 2f);
            view._rune = rune.GetComponentsInChildren<Renderer>(true);
        }

        var fx = AshBundle.Spawn("Rift_FxPurify", Vector3.one);
        if (fx != null)
        {
            fx.transform.SetParent(go.transform, false);
            var charge = fx.transform.Find("Charge");
            var success = fx.transform.Find("Success");
            view._charge = charge != null ? charge.GetComponentsInChildren<ParticleSystem>(true) : null;
            view._success = success != null ? success.GetComponentsInChildren<ParticleSystem>(true) : null;
        }

        // A pillar of light over the altar; the whole view goes after 150 seconds.
        view._pillar = AshFx.Shape(go.transform, "pillar", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
            new Vector3(0f, 6f, 0f), new Vector3(0.5f, 6f, 0.5f));
        UnityEngine.Object.Destroy(go, 150f);
        // Starts the pillar and rune at an empty fill before the first Update runs.
        view.Paint(0f);
        return view;
    }

    internal void SetOccupied(float ratio)
    {
        if (_done)
        {
            return;
        }
        // A negative ratio is stored as zero fill and, through show below, stops the charge
        // particles; zero or more starts them.
        _ratio = Mathf.Max(0f, ratio);
        var show = ratio >= 0f;
        if (_charge != null)
        {
            foreach (var ps in _charge)
            {
                if (ps == null)
                {
                    continue;
                }
                if (show && !ps.isPlaying)
                {
                    ps.Play(true);
                }
                else if (!show && ps.isPlaying)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
    }

    internal void Success()
    {
        if (_done)
        {
            return;
        }
        // Setting _done first makes any later SetOccupied or Success call return at once, so the
        // burst plays a single time and the fill stays at one.
        _done = true;
        _ratio = 1f;
        if (_charge != null)
        {
            foreach (var ps in _charge)
            {
                if (ps != null)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
        if (_success != null)
        {
            foreach (var ps in _success)
            {
                if (ps != null)
                {
                    ps.Play(true);
                }
            }
        }
    }

    private void Update()
    {
        // Moves at 1.5 fill per second, so going from empty to full takes about 0.67 seconds
        // however far the ratio jumps.
        _shown = Mathf.MoveTowards(_shown, _ratio, Time.deltaTime * 1.5f);
        Paint(_shown);
    }

    private void Paint(float fill)
    {
        if (_pillar != null)
        {
            AshFx.Tint(_pillar, _done
                ? new Color(0.75f, 0.9f, 1f, 0.55f)
                : AshFx.WithAlpha(AshFx.Ember, Mathf.Lerp(0.18f, 0.6f, Mathf.Clamp01(fill))));
        }
        if (_rune == null)
        {
            return;
        }
        foreach (var r in _rune)
        {
            if (r == null)
            {
                continue;
            }
            r.GetPropertyBlock(Block);
            Block.SetFloat(FillId, Mathf.Clamp01(fill));
            r.SetPropertyBlock(Block);
        }
    }
}
