using HarmonyLib;
using Rift.Boss;
using System.Diagnostics;
using UnityEngine;

namespace Rift.Wave;

/// <summary>
/// 보스(BossPhaseController 보유) 회복 진단 — 회복량, 체력 비율, 상위 호출 스택 프레임을 로그로 남긴다.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Heal))]
internal static class RiftBossHealLog
{
    private static void Postfix(Character __instance, float hp)
    {
        // 체력 회복만 — 플레이어·비보스 제외
        if (hp <= 0f || __instance is Player) return;
        if (__instance.GetComponent<BossPhaseController>() == null) return;

        // Skips the first two frames so the trace starts nearer to whatever called Heal than to
        // this postfix.
        var st = new StackTrace(2, false).ToString();
        // 상위 두 프레임만 남김
        int i = st.IndexOf('\n', 0);
        int j = i >= 0 ? st.IndexOf('\n', i + 1) : -1;
        // Cuts at the second newline, so "a\nb\nc" becomes "a\nb"; with fewer than two newlines
        // the whole trace is kept.
        if (j > 0) st = st.Substring(0, j);

        Plugin.Log.LogInfo($"[Rift][진단] 보스 회복 {__instance.name} +{hp:0.#} (hp={__instance.GetHealthPercentage():0.000}) 호출={st.Replace("\n", " < ").Trim()}");
    }
}
