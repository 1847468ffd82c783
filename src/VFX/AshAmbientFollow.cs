using UnityEngine;

namespace Rift.VFX;

// Keeps the ambient ash particles on the local player and lets them emit only while the player
// is in the arena around Origin.
internal sealed class AshAmbientFollow : MonoBehaviour
{
    internal Vector3 Origin;
    /// <summary>
    /// This starts true, so the first frame outside the arena turns emission off.
    /// </summary>
    private bool _shown = true;
    private ParticleSystem[]? _systems;

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var near = player != null && MistVFX.LocalInArena(Origin);
        if (player != null)
        {
            transform.position = player.transform.position;
        }
        // Emission is touched only when the in-arena state changes.
        if (near == _shown)
        {
            return;
        }
        _shown = near;
        if (_systems == null)
        {
            // Systems are collected at the first change; any added later are not toggled.
            _systems = GetComponentsInChildren<ParticleSystem>(true);
        }
        foreach (var s in _systems)
        {
            if (s == null)
            {
                continue;
            }
            var emission = s.emission;
            // Turning emission off keeps live particles until they expire.
            emission.enabled = near;
        }
    }
}
