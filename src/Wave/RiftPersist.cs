/*
 * Sets ZDO.Persistent on a game object that has a valid ZDO and is not yet persistent. Only the
 * first change in a session is logged, and later calls change the flag without logging.
 */
using UnityEngine;

namespace Rift.Wave
{
    internal static class RiftPersist
    {
        private static bool _logged;

        internal static void Keep(GameObject go)
        {
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || zdo.Persistent) return;
            zdo.Persistent = true;
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo("[Rift] 파티 균열 오브젝트를 영속 처리(소유자 이탈 시 서버 삭제 방지): " + go.name);
        }
    }
}
