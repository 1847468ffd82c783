using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// A local copy of a game prefab for looks only: made with network init turned off (no ZDO),
    /// then stripped of its scripts, colliders and rigidbodies, so only what it draws (renderers,
    /// particles, lines, lights) is left.
    /// </summary>
    internal static class CleanVfx
    {
        /// <summary>
        /// With a parent, pos is local to it; without one, pos is a world position. Null when the
        /// source is missing.
        /// </summary>
        internal static GameObject Spawn(string name, GameObject source, Transform parent, Vector3 pos)
        {
            if (source == null) return null;
            GameObject go;
            // The finally block resets the global flag even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = parent != null
                    ? Object.Instantiate(source, parent, false)
                    : Object.Instantiate(source, pos, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            go.name = name;
            if (parent != null) go.transform.localPosition = pos;
            Strip(go);
            return go;
        }

        /// <summary>A standing prop (a totem, a stone) at a world position, keeping the source's rotation.</summary>
        internal static GameObject SpawnProp(string name, GameObject source, Vector3 pos)
        {
            GameObject go = Spawn(name, source, null, pos);
            if (go != null) go.transform.rotation = source.transform.rotation;
            return go;
        }

        private static void Strip(GameObject go)
        {
            foreach (MonoBehaviour script in go.GetComponentsInChildren<MonoBehaviour>(true))
                Object.Destroy(script);
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                Object.Destroy(collider);
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
                Object.Destroy(body);
        }
    }
}
