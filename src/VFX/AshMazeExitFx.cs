/*
 * Plays the child particle effects only while the local player is within 40 units, checking once a
 * second from enable. _state starts at −1, so the first check always applies. Later checks act
 * only when nearness changes, and stopping also clears particles that are still alive.
 */
using UnityEngine;

namespace Rift.VFX;

internal sealed class AshMazeExitFx : MonoBehaviour
{
    private const float Range = 40f;
    private ParticleSystem[] _fx;
    private int _state = -1;

    private void Awake() => _fx = GetComponentsInChildren<ParticleSystem>(true);

    private void OnEnable() => InvokeRepeating(nameof(Tick), 0f, 1f);

    private void Tick()
    {
        bool near = MistAscentVFX.NearLocal(transform.position, Range);
        if (_state == (near ? 1 : 0)) return;
        _state = near ? 1 : 0;
        foreach (ParticleSystem ps in _fx)
        {
            if (ps == null) continue;
            if (near) { if (!ps.isPlaying) ps.Play(true); }
            else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
