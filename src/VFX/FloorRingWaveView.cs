/*
 * Keeps one list per arena of spawned ring-wave objects and destroys the ones still alive on
 * ClearAll or when the arena is destroyed; For reuses the arena's existing component before adding
 * one.
 */
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.VFX
{
    // 경기장에 붙어 링 파도 오브젝트를 추적하고, 경기장이 파괴될 때 함께 정리한다.
    internal class FloorRingWaveView : MonoBehaviour
    {
        internal static FloorRingWaveView For(ArenaLifecycleComponent arena)
        {
            var view = arena.GetComponent<FloorRingWaveView>();
            return view != null ? view : arena.gameObject.AddComponent<FloorRingWaveView>();
        }

        private readonly List<GameObject> _tracked = new List<GameObject>();

        internal void Track(GameObject go)
        {
            if (go == null) return;
            // Prunes objects already destroyed so the list doesn't keep growing across repeated
            // waves.
            _tracked.RemoveAll(g => g == null);
            _tracked.Add(go);
        }

        internal void ClearAll()
        {
            foreach (var go in _tracked)
                if (go != null) Destroy(go);
            _tracked.Clear();
        }

        /// <summary>
        /// Runs when the arena is destroyed, so its tracked waves go with it.
        /// </summary>
        private void OnDestroy() => ClearAll();
    }
}
