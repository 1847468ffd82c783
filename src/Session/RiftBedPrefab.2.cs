using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나의 임시 부활지점으로 쓰는 최소 침대 프리팹. ZNetView(persistent)와 Bed 컴포넌트만 가진다.
    /// </summary>
    internal static class RiftBedPrefab
    {
        internal const string PrefabName = "Rift_Bed";

        /// <summary>바닐라 프리팹 준비 완료 시점에 등록한다(PrefabManager 요구사항).</summary>
        internal static void Register()
        {
            // PrefabManager can only clone or add prefabs once vanilla prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // Unsubscribing makes the prefab be created only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            GameObject prefab = new GameObject(PrefabName);
            // The object is inactive while its components are added, so Awake does not run before
            // ZNetView is set up.
            prefab.SetActive(false);
            // DontDestroyOnLoad keeps the prefab template alive across scene loads.
            Object.DontDestroyOnLoad(prefab);

            // ZNetView를 Bed보다 먼저 추가하고 persistent로 설정한다.
            ZNetView zNetView = prefab.AddComponent<ZNetView>();
            zNetView.m_persistent = true;

            Bed bed = prefab.AddComponent<Bed>();
            // The bed's spawn point is its own transform, so players respawn at the bed's
            // position.
            bed.m_spawnPoint = prefab.transform;

            CustomPrefab custom = new CustomPrefab(prefab, false);
            PrefabManager.Instance.AddPrefab(custom);
            prefab.SetActive(true);
        }

        internal static GameObject SpawnFor(Player player, Vector3 position)
        {
            // Returns null if the prefab was not registered; callers must handle that.
            GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError("[Rift] Rift_Bed 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
                return null;
            }
            GameObject bedObject = Object.Instantiate(prefab, position, Quaternion.identity);
            Bed bed = bedObject.GetComponent<Bed>();
            bed.SetOwner(player.GetPlayerID(), player.GetPlayerName());

            // 임시 부활지점이다. 침대 존재는 잠긴 아레나의 입장 수단이 아니고 종료/로그아웃 뒤 남지 않는다.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(position);
            return bedObject;
        }
    }
}
