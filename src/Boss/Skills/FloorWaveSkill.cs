using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Skills {
  // 페이즈 스킬 「바닥 파동」(floor_wave): 보스가 제자리에서 스톰프하고, 보스 발밑에서 동심원 파동이
  // warningDuration 동안 ringRadius까지 퍼진다. 파동이 닿은 플레이어는 펄스마다 1회 티어 피해(WaveDamage)를 받는다.
  // pulseCount번 이후에도 보스 HP가 stopAtHpPercent 이하가 될 때까지 pulseInterval 간격으로 반복한다.
  internal static class FloorWaveSkill {
    private static readonly Color WarningColor = new Color(1f, 0f, 0f, 1f);   // 경고 = 빨강
    private static readonly Color ImpactColor = new Color(1f, 0.9f, 0.2f, 1f); // 충격 = 노랑

    private const float MeadowsWaveVolumeScale = 0.65f; // 경고 효과음 볼륨 배율

    internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p) {
      int pulseCount = RiftJson.GetInt(p, "pulseCount", 5);                                                // 최소 파동 횟수
      float pulseInterval = (float)RiftJson.GetNum(p, "pulseInterval", 4.5);                               // 한 파동 시작 → 다음 파동 시작(초)
      float warningDuration = (float)RiftJson.GetNum(p, "warningDuration", 4.0);                           // 파동이 퍼지는 시간(초)
      // Tiers are built from the base percent and the owner's tier.
      List<WaveDamage.Tier> damageTiers = WaveDamage.ParseTiers(p, RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.2), owner.Tier);
      float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 100.0);                       // 판정 반경
      float ringRadius = (float)RiftJson.GetNum(p, "ringRadius", 100.0);                                   // 파동이 퍼지는 최종 반경
      string animTriggerName = RiftJson.GetStr(p, "animTriggerName", "attack_stomp");                      // 기본 스톰프
      double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.65);                               // pulseCount 이후 이 HP 비율까지 반복
      float knockbackDistance = (float)RiftJson.GetNum(p, "knockbackDistance", 5.0);                       // 넉백 거리
      float chargeLead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));              // 경고 RPC 후 파동 시작까지
      // 시전 도발(보스 머리 위, 보스 소유 클라이언트가 띄우는 로컬라이즈 텍스트).
      if (boss != null) {
        ZNetView tauntNview = boss.GetComponent<ZNetView>();
        if (tauntNview != null && tauntNview.IsOwner()) {
          Vector3 headPos = boss.transform.position + Vector3.up * 4f;
          DamageText.instance?.ShowText(DamageText.TextType.Bonus, headPos, RiftLocalization.Get("rift_taunt_floor_wave"), false);
        }
      }
      int pulse = 0;
      while (true) {
        // The HP stop is checked only after pulseCount pulses. Earlier pulses always play unless
        // the boss dies.
        if (pulse >= pulseCount) {
          if (boss == null || boss.IsDead()) { yield break; }
          if (boss.GetHealthPercentage() <= stopAtHpPercent) { yield break; }
        }
        if (boss == null || boss.IsDead()) { yield break; }
        ZNetView nview = boss.GetComponent<ZNetView>();
        Vector3 pos = boss.transform.position;
        BaseAI baseAI = boss.GetComponent<BaseAI>();
        Rigidbody body = boss.GetComponent<Rigidbody>();
        baseAI?.StopMoving();
        // AI stays off through the lead and the spread. It is re-enabled on each death exit and
        // before the gap wait.
        if (baseAI != null) { baseAI.enabled = false; }
        if (body != null) { body.velocity = Vector3.zero; }
        boss.m_zanim?.SetTrigger(animTriggerName); // 스톰프 연출
        if (nview != null && nview.IsOwner()) {
          nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveWarning", pos);            // 경고는 발생 시점(보스 위치) 확정
        }
        // 경고 RPC 후 chargeLead만큼 기다린 뒤 파동이 퍼지기 시작한다.
        for (float lead = 0f; lead < chargeLead; lead += Time.deltaTime) {
          if (boss == null || boss.IsDead()) {
            if (baseAI != null) { baseAI.enabled = true; }
            yield break;
          }
          yield return null;
        }
        // A new set is made each pulse, so a player takes at most one hit per pulse.
        HashSet<long> resolvedPlayers = new HashSet<long>();
        float elapsed = 0f;
        while (elapsed < warningDuration) {
          if (boss == null || boss.IsDead()) {
            if (baseAI != null) { baseAI.enabled = true; }
            yield break;
          }
          elapsed += Time.deltaTime;
          if (nview != null && nview.IsOwner()) {
            float t = Mathf.Clamp01(elapsed / warningDuration);
            // The spread is quadratic. With ringRadius 100 and warningDuration 4, the radius is 25
            // at 2 s and 100 at 4 s.
            float currentRadius = ringRadius * t * t;
            // Damage is resolved only on the owner. The centre follows the boss each frame, while
            // the warning RPC used the stomp position.
            ResolveReachedPlayers(boss, boss.transform.position, currentRadius, arenaCheckRadius, damageTiers, resolvedPlayers, knockbackDistance);
          }
          yield return null;
        }
        if (baseAI != null) { baseAI.enabled = true; }
        if (boss == null || boss.IsDead()) { yield break; }
        // These are read again after the spread so the impact RPC uses the current view and
        // position.
        nview = boss.GetComponent<ZNetView>();
        pos = boss.transform.position;
        if (nview != null && nview.IsOwner()) {
          nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveImpact", pos); // 충격(전원 동시)
        }
        // One pulse takes chargeLead + warningDuration + max(0, remaining). With the defaults that
        // is 0.3 + 4 + 0.5 = 4.8 s. If pulseInterval ≤ warningDuration, the next stomp follows at
        // once.
        float remaining = pulseInterval - warningDuration;
        if (remaining > 0f) { yield return new WaitForSeconds(remaining); }
        pulse++;
      }
    }

    private static void ResolveReachedPlayers(Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, HashSet<long> resolvedPlayers, float knockbackDistance) {
      WaveSkillCommon.ResolveReachedPlayers(boss, bossPos, currentRadius, checkRadius, damageTiers, resolvedPlayers, WaveSkillCommon.IsAirborne, delegate(Player player) {
        // This is looked up at hit time, so the VFX RPC is sent only while this peer owns the
        // boss.
        ZNetView nview = boss.GetComponent<ZNetView>();
        if (nview != null && nview.IsOwner()) {
          // 피격 위치 VFX는 전원에게 알린다.
          nview.InvokeRPC(ZNetView.Everybody, "Rift_FloorWaveHitVfx", player.transform.position + Vector3.up * 0.3f);
        }
      }, knockbackDistance, null);
    }

    internal static void PlayHitVfx(Vector3 pos) { WaveSkillCommon.PlayHitVfx(pos); }

    // 경고 VFX: 프리팹 파동이 없으면 0에서 ringRadius까지 퍼지는 붉은 링으로 대체하고, 경고 효과음을 재생한다.
    internal static UnityEngine.GameObject PlayWarningEffect(MonoBehaviour host, Vector3 pos, float ringRadius, float warningDuration, float chargeLead) {
      GameObject wave = MeadowsPrefabVFX.Wave(host, pos, ringRadius, warningDuration, false, 0.1f, chargeLead)
        ?? ProceduralVFX.CreateExpandingRing(host, pos, 0f, ringRadius, WarningColor, warningDuration, 0.1f, chargeLead);

      ProceduralAudio.PlayLayeredWarningSfx(pos, MeadowsWaveVolumeScale);
      return wave;
    }

    // 충격 VFX: 프리팹이 없으면 노란 링으로 대체한다.
    internal static GameObject PlayImpactEffect(MonoBehaviour host, Vector3 pos, float ringRadius) {
      return MeadowsPrefabVFX.Impact(host, pos, ringRadius, 0.3f)
        ?? ProceduralVFX.CreateExpandingRing(host, pos, ringRadius * 0.9f, ringRadius * 1.15f, ImpactColor, 0.3f, 0.1f, 0f);
    }
  }
}
