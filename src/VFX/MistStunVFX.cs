using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Stun effect on the player: the Rift_MistStun prefab when it is available, otherwise a
    /// procedural expanding ring.
    /// </summary>
    internal static class MistStunVFX
    {
        internal const string PrefabName = "Rift_MistStun";
        static readonly Color FallbackColor = new Color(0.62f, 0.45f, 0.85f, 0.8f);

        /// <summary>
        /// Attaches the prefab to the player and removes it after the stun (at least 5 seconds).
        /// </summary>
        internal static void Play(MonoBehaviour host, Player player, float seconds)
        {
            if (player == null) return;
            // Spawn can return null when the prefab is unavailable, which leads to the procedural
            // fallback.
            GameObject pg = MistZonePrefabVFX.Spawn(PrefabName, player.transform.position, Vector3.one, Quaternion.identity);
            if (pg != null)
            {
                // The marker is parented with its world position kept, so it follows the player.
                pg.transform.SetParent(player.transform, true);
                foreach (ParticleSystem p in pg.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
                // The lifetime is at least 5 s plus 0.5: a 2 s stun keeps it 5.5 s, an 8 s stun
                // 8.5 s.
                Object.Destroy(pg, Mathf.Max(seconds, 5f) + 0.5f);
            }
            else if (host != null)
                ProceduralVFX.CreateExpandingRing(host, player.transform.position, 0.6f, 2.2f, FallbackColor, seconds, 0.1f, 0f);
        }
    }
}
