/*
 * Builds a minimal bed prefab with a persistent ZNetView once vanilla prefabs are available and
 * adds it through Jotunn's PrefabManager. Register must run before that event fires. SpawnFor
 * instantiates the prefab at a given point, assigns the bed to the player and sets the profile's
 * custom spawn there.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Session;

internal static class RiftBedPrefab
{
    internal const string PrefabName = "Rift_Bed";

    internal static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
    }

    private static void CreateAndRegister()
    {
        // Unsubscribing first means the prefab is built at most once, even if the event fires
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;

        var go = new GameObject(PrefabName);
        // The object stays inactive while components are added, so their Awake does not run until
        // setup is complete.
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);

        ZNetView nv = go.AddComponent<ZNetView>();
        nv.m_persistent = true;

        Bed bed = go.AddComponent<Bed>();
        // The bed's spawn point is its own transform, so a respawn lands at the bed's origin.
        bed.m_spawnPoint = go.transform;

        var custom = new CustomPrefab(go, fixReference: false);
        PrefabManager.Instance.AddPrefab(custom);
        go.SetActive(true);
    }

    internal static GameObject SpawnFor(Player player, Vector3 position)
    {
        // The prefab is looked up by name through ZNetScene, and the lookup returns null if it was
        // never added.
        GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
        if (prefab == null)
        {
            Plugin.Log.LogError("[Rift] Rift_Bed 프리팹을 찾을 수 없음 — 등록 실패했을 가능성");
            return null;
        }

        GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        Bed bed = instance.GetComponent<Bed>();
        bed.SetOwner(player.GetPlayerID(), player.GetPlayerName());
        // The spawn is set to the exact position passed in, not the bed's transform after
        // instantiation.
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(position);
        return instance;
    }
}
