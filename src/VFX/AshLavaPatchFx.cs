/*
 * Drives a lava patch prefab through two phases. Begin starts the warn particles and grows the
 * pool fill over the warn time. Erupt switches to the erupt and loop particles at full heat for
 * the active time, after which the loop stops and the pool fades out. Begin has to run first,
 * since it finds the pool renderer and creates the property block that Paint uses.
 */
using UnityEngine;

namespace Rift.VFX;

// Mark of the Ancient: a lava patch on the floor. Its pool grows on the warn-up; Erupt() heats it
// and lights the lava column for the standing time.
internal sealed class AshLavaPatchFx : MonoBehaviour
{
    private const float FadeSeconds = 0.5f;
    // Time the patch stays after its loop stops.
    private const float Linger = 1.2f;
    // A patch the strike never came for.
    private const float MissedLife = 12f;
    private Renderer? _pool;
    private MaterialPropertyBlock? _block;
    private float _born;
    private float _warn;
    private float _eruptAt = -1f;
    private float _active;
    private bool _stopped;

    internal void Begin(float warn)
    {
        _born = Time.time;
        _warn = warn;
        var pool = transform.Find("Pool");
        _pool = pool != null ? pool.GetComponent<Renderer>() : null;
        _block = new MaterialPropertyBlock();
        Play("Warn", true);
        Paint(0f, 0f, 1f);
        // The patch goes 12 seconds after Begin at the latest, even if Erupt never comes; the
        // shorter Linger destroy scheduled later can remove it sooner.
        Object.Destroy(gameObject, MissedLife);
    }

    internal void Erupt(float active)
    {
        _eruptAt = Time.time;
        _active = Mathf.Max(0.1f, active);
        Play("Warn", false);
        Play("Erupt", true);
        Play("Loop", true);
    }

    private void Update()
    {
        if (_eruptAt < 0f)
        {
            // Before eruption the fill ramps from 0 to 1 over the warn time; with a warn of 2, one
            // second in paints 0.5.
            Paint(Mathf.Clamp01((Time.time - _born) / _warn), 0f, 1f);
            return;
        }
        // past stays negative while the eruption is active. With active at 3 it reaches zero 3
        // seconds after Erupt; the loop stops, the pool fades over the next 0.5 seconds and the
        // object goes 1.2 seconds after the stop.
        var past = Time.time - _eruptAt - _active;
        if (past >= 0f && !_stopped)
        {
            // The flag limits the loop stop and the delayed destroy to a single call.
            _stopped = true;
            Play("Loop", false);
            Object.Destroy(gameObject, Linger);
        }
        Paint(1f, 1f, past < 0f ? 1f : Mathf.Clamp01(1f - past / FadeSeconds));
    }

    private void Paint(float fill, float heat, float fade)
    {
        if (_pool == null)
        {
            return;
        }
        _pool.GetPropertyBlock(_block);
        _block!.SetFloat("_Fill", fill);
        _block.SetFloat("_Heat", heat);
        _block.SetFloat("_Fade", fade);
        _pool.SetPropertyBlock(_block);
    }

    private void Play(string child, bool on)
    {
        var sub = transform.Find(child);
        if (sub == null)
        {
            return;
        }
        var all = sub.GetComponentsInChildren<ParticleSystem>(true);
        // Play and Stop are called with false so each acts on its own system only; this loop
        // already visits every nested system.
        foreach (var system in all)
        {
            if (on)
            {
                system.Play(false);
            }
            else
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
