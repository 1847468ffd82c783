using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 부활 지점 주변의 몬스터를 밀어낸다.
    /// 플레이어, 길들인 생물, 죽은 캐릭터는 제외하며, 소유권을 가진 클라이언트에서만 위치를 옮긴다.
    /// </summary>
    internal static class RespawnPushRpc
    {
        private const string RpcName = "Rift.RespawnPush";

        /// <summary>
        /// ZNet.Awake에서 등록해 모든 클라이언트가 수신하게 한다.
        /// </summary>
        internal static void Register()
        {
            // The null-conditional skips registration when no routed RPC instance exists yet.
            ZRoutedRpc.instance?.Register<Vector3, float>(RpcName, OnReceive);
        }

        /// <summary>
        /// 전체 클라이언트(target = 0L)에 밀어내기를 방송한다.
        /// </summary>
        internal static void Broadcast(Vector3 center, float radius)
        {
            // A zero or negative radius would push nothing, so no RPC is sent.
            if (radius <= 0f || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Target 0L sends to every peer, and each one moves only the characters it owns.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { center, radius });
        }

        private static void OnReceive(long sender, Vector3 center, float radius)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                // 소유권 없는 몹은 움직이지 않는다(소유 클라이언트에서만 처리).
                if (character == null
                    || character.IsPlayer()
                    || character.IsTamed()
                    || character.IsDead()
                    || character.GetComponent<ZNetView>() == null
                    || !character.GetComponent<ZNetView>().IsOwner())
                {
                    continue;
                }

                // Distance is measured on the horizontal plane only, so a monster directly above
                // or below the center counts as inside.
                Vector3 offset = character.transform.position - center;
                offset.y = 0f; // 수직 성분은 무시
                float currentDistance = offset.magnitude;
                if (currentDistance >= radius)
                {
                    continue;
                }

                // A monster exactly at the center has no direction, so it is pushed along world
                // forward.
                Vector3 direction = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.forward;

                // 반경 경계보다 조금 더 바깥으로 밀어낸다.
                Vector3 destination = center + direction * (radius + 0.5f);
                destination.y = character.transform.position.y; // y는 현재 값 유지

                character.transform.position = destination;
                if (character.m_body != null)
                {
                    // The transform and the Rigidbody are both set so physics does not pull the
                    // body back to its old position.
                    character.m_body.position = destination; // Rigidbody 위치도 함께 갱신
                }
            }
        }
    }
}
