/*
 * Asks for the local player's progress as soon as it spawns, then retries from a coroutine on that
 * player until LevelCapSync reports the server value has arrived.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Rift.Altar
{
    // 로컬 플레이어가 스폰되면 진행도를 요청하고, 서버 값이 올 때까지 몇 번 다시 요청한다.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_ProgressPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            ProgressStore.Request("me");
            __instance.StartCoroutine(RetryUntilSynced());
        }

        private static IEnumerator RetryUntilSynced()
        {
            // Five retries, three seconds apart, so the last one goes out about 15 seconds after
            // spawn. The check comes after each wait, and the loop stops early if sync arrived or
            // the local player is gone.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                yield return new WaitForSeconds(3f);
                if (Player.m_localPlayer == null || LevelCapSync.Synced) yield break;
                Plugin.Log.LogInfo(string.Format("[Rift][캡동기화재요청] 아직 서버 값을 못 받음 → 진행도 재요청 {0}/5", attempt));
                ProgressStore.Request("me");
            }
        }
    }
}
