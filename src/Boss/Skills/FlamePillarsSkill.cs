/*
 * Runs the flame pillars boss skill on the boss owner only. Run repeats cycles, gated by a phase
 * ticket from PlainsHazardState and by an HP threshold; RunHeld runs a single cycle. Both go
 * through CycleP, which reads and clamps the parameters, and then Cycle, which teleports and pins
 * the boss, broadcasts events and calls Judge to deal damage for each sweep leg and for the hold.
 * The red sector angle comes only from the seed and the time since charge start (SectorStart), so
 * the same value can be rebuilt from the broadcast seed. FlamePlateCount and FlamePlateActive on
 * the hazard state are shared between cycles, and the plate installed second runs faster.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills {

  // 페이즈 스킬 「화염 기둥」(flame_pillars): 보스가 아레나 중심으로 이동해 시전 자세로 고정된 뒤,
  // 섹터 배치가 sweepDegrees만큼 왕복 회전한다. 붉은 섹터 안의 바닥 위 플레이어는 최대 체력 비율 틱피해를 받는다.
  // 판정과 회전판 상태는 보스 소유자(서버)에서만 돌고, 외형은 이벤트로 전달한다.
  internal static class FlamePillarsSkill {
    internal const string Id = "flame_pillars";
    private const float TwoPi = (float)(Math.PI * 2.0); // 2π(rad)

    // 서버의 마지막 주기 파라미터.
    internal static int HeldSeed;       // 스프레드 시드(붉은/푸른 배치)
    /// <summary>
    /// Time.time at charge start, which is the reference Sweep is measured from; overwritten by
    /// every Cycle, and shared by all bosses because it is static.
    /// </summary>
    internal static float HeldT0;       // 주기 시작 시각
    internal const float SecondPlateSpeedScale = 1.5f; // 두 번째 회전판은 150% 속도

    // 섹터 수 — RageNovaSkill.EvenSectors 재사용.
    internal static int Sectors(Dictionary<string, object> p) { return RageNovaSkill.EvenSectors(p); }

    // 각속도(rad/s): 지정한 각도(도)를 rotate 시간에 걸쳐 도는 값. rotateSeconds는 0.1 미만이면 0.1로
    // clamp해 0 나눗셈을 막는다.
    internal static float Omega(float rotateSeconds, float sweepDegrees = 180f) {
      // With sweep 180 and rotate 6 the result is π/6 ≈ 0.524 rad/s, so one full rotate leg turns
      // exactly π; a rotate of 0.05 is treated as 0.1.
      return sweepDegrees * (float)(Math.PI / 180.0) / Mathf.Max(0.1f, rotateSeconds);
    }

    // t초에서의 가동 시간(초). charge+grow 이후 rotate 동안 증가하고, 다음 rotate 동안 감소해
    // 원위치로 돌아오는 삼각 곡선이다. 그 밖의 구간은 0.
    internal static float Sweep(float t, float chargeSeconds, float growSeconds, float rotateSeconds) {
      // Example with charge 2.5, grow 0.8, rotate 6: t=5.3 gives u=2 and returns 2; t=10.3 gives
      // u=7 and returns 12−7=5; t=15.3 gives u=12 and returns 0, so the plate ends back at its
      // seed angle.
      float u = t - (chargeSeconds + growSeconds);
      if (u <= 0f) { return 0f; }
      if (u < rotateSeconds) { return u; }
      if (u < 2f * rotateSeconds) { return 2f * rotateSeconds - u; }
      return 0f;
    }

    // 현재 섹터 시작각(rad) = 시드 기반 시작각 + Ω·Sweep. 서버·클라이언트가 t만으로 같은 값을 계산한다.
    internal static float SectorStart(int seed, float t, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees = 180f) {
      // Judge passes the speed-scaled rotateSeconds, so the peak Sweep times Omega still equals
      // sweepDegrees in radians.
      return RageNovaSkill.StartAngle(seed) + Omega(rotateSeconds, sweepDegrees) * Sweep(t, chargeSeconds, growSeconds, rotateSeconds);
    }

    internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p) {
      float firstDelay = (float)RiftJson.GetNum(p, "firstDelay", 4.0);           // 전투 시작 후 최초 기둥까지
      float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 24.0);  // 주기 종료 → 다음 시전 시작
      float phaseWait = (float)RiftJson.GetNum(p, "phaseWaitSeconds", 40.0);
      float turnWait = (float)RiftJson.GetNum(p, "turnWaitSeconds", 40.0);
      float pairWindowSeconds = (float)RiftJson.GetNum(p, "pairWindowSeconds", 0.0);
      double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
      bool singleCycle = RiftJson.GetBool(p, "singleCycle", false);
      PlainsHazardState hazards = owner.Hazards;
      // Paired with the outer finally, so the running flag is cleared whenever the loop exits.
      hazards.SetPhaseSkillRunning(Id, true);
      try {
        if (firstDelay > 0f) { yield return new WaitForSeconds(firstDelay); }

        // Incremented only after a cycle finishes with a ticket, and fed to
        // MistDiscCore.CycleRotateScale in CycleP.
        int cycleIndex = RiftJson.GetInt(p, "cycleIndexStart", 0);
        while (true) {
          if (boss == null || boss.IsDead()) { yield break; }
          // Checked again after the ticket arrives, because HP can drop while AcquirePhase waits.
          if (boss.GetHealthPercentage() <= stopAtHpPercent) { yield break; }
          ZNetView nview = boss.GetComponent<ZNetView>();
          // A non-owner, or a boss that loses ownership, ends the whole loop.
          if (nview == null || !nview.IsOwner()) { yield break; }

          PlainsHazardState.PhaseTicket ticket = new PlainsHazardState.PhaseTicket();
          yield return hazards.AcquirePhase(boss, Id, "rage_nova", phaseWait, turnWait, ticket);
          if (boss == null || boss.IsDead()) { yield break; }
          // Without a ticket the loop goes straight back to the checks and skips the
          // repeatInterval wait.
          if (!ticket.Got) { continue; }
          try {
            if (boss.GetHealthPercentage() <= stopAtHpPercent) { yield break; }
            yield return CycleP(owner, boss, nview, p, cycleIndex);
            cycleIndex++;
          } finally {
            // Runs even when the HP check above exits, so the phase acquired for Id is always
            // ended.
            hazards.EndPhase(Id);
          }
          // Reached only after a cycle completes without yield break.
          hazards.PairDone(true, pairWindowSeconds);
          // singleCycle이면 1주기만 돌고 종료한다.
          if (singleCycle) { yield break; }
          yield return new WaitForSeconds(repeatInterval);
        }
      } finally {
        hazards.SetPhaseSkillRunning(Id, false);
      }
    }

    /// 홀드 모드 원샷: 패턴 1회분만 실행하고 반환한다(CycleP→Cycle과 동일). 보스 소유자만 실행한다.
    internal static IEnumerator RunHeld(BossPhaseController owner, Character boss, Dictionary<string, object> p, Func<bool> cancel) {
      // Always uses cycleIndex 0, so it takes the rotate scale of the first cycle, and it passes
      // the caller's cancel through.
      ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
      if (owner == null || nview == null || !nview.IsOwner()) { yield break; }
      yield return CycleP(owner, boss, nview, p, 0, cancel);
    }

    // 서버가 정하는 주기 길이(초) = charge + grow + 왕복 회전(2*rotate/speedScale) + hold.
    internal static float TotalSeconds(Dictionary<string, object> p, float speedScale = 1f) {
      // Uses the same clamps as CycleP, but applies neither CycleRotateScale nor the 0.5 floor
      // Cycle puts on the scaled rotate. With the defaults: 2.5+0.8+12+1 = 16.3 s, or 12.3 s at
      // speedScale 1.5.
      float charge = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", 2.5));
      float grow = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8));
      float rotate = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rotateSeconds", 6.0));
      float hold = Mathf.Max(0f, (float)RiftJson.GetNum(p, "holdSeconds", 1.0));
      return charge + grow + 2f * rotate / Mathf.Max(0.1f, speedScale) + hold;
    }

    internal static float NextSpeedScale(PlainsHazardState hazards) {
      // Cycle reads this before it increments the count, so the plate installed second gets 1.5
      // and every later plate gets 1.
      return hazards != null && hazards.FlamePlateCount == 1 ? SecondPlateSpeedScale : 1f;
    }

    /// <summary>
    /// A reference shared with PinLoop; Cycle's finally sets On to false to end the pin loop.
    /// </summary>
    private sealed class PinFlag { internal bool On = true; }

    // 주기 동안 보스를 앵커 위치에 고정. 서버만.
    private static IEnumerator PinLoop(BossPhaseController owner, Character boss, Vector3 anchorPos, PinFlag flag) {
      // Re-issues BossAnchor.Hold for as long as the flag is on and the boss is alive.
      while (flag.On && boss != null && !boss.IsDead()) {
        yield return BossAnchor.Hold(owner, boss, anchorPos, 0.25f, "pin", 0.5f);
      }
    }

    /// <summary>
    /// A null cancel never stops.
    /// </summary>
    private static bool Stopped(Func<bool> cancel) { return cancel != null && cancel(); }

    private static void StopEvt(ZNetView nview, int seed, Vector3 center) {
      if (nview != null && nview.IsValid()) {
        // Sends the same end event code that a normally completed cycle sends.
        PlainsSkillCommon.Evt(nview, seed, 83, center, 0f);
      }
    }

    // 한 주기의 파라미터를 읽어 Cycle을 실행한다.
    private static IEnumerator CycleP(BossPhaseController owner, Character boss, ZNetView nview, Dictionary<string, object> p, int cycleIndex, Func<bool> cancel = null) {
      // Clamped, then scaled per cycle, then clamped to 0.5 again.
      float rotateSeconds = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "rotateSeconds", 6.0));
      yield return Cycle(
          owner,
          boss,
          nview,
          p,
          Sectors(p),
          Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "chargeSeconds", 2.5)),
          Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "growSeconds", 0.8)),
          Mathf.Max(0.5f, rotateSeconds * MistDiscCore.CycleRotateScale(cycleIndex)),
          (float)RiftJson.GetNum(p, "sweepDegrees", 180.0),
          Mathf.Max(0f, (float)RiftJson.GetNum(p, "holdSeconds", 1.0)),
          Mathf.Max(1f, (float)RiftJson.GetNum(p, "laneLength", 34.0)),
          Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "tickInterval", 0.5)),
          RiftJson.GetNum(p, "tickPercentOfMaxHealth", 0.1),
          (float)RiftJson.GetNum(p, "safeHeight", 1.2),
          RiftJson.GetStr(p, "animTriggerName", ""),
          cancel);
    }

    // 한 주기(charge → grow → 왕복 회전 → hold)를 실행하는 회전판 코루틴.
    // PlainsHazardState.FlamePlateActive로 회전판이 동시에 둘 이상 설치되지 않게 한다.
    private static IEnumerator Cycle(BossPhaseController owner, Character boss, ZNetView nview, Dictionary<string, object> p, int sectors, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees, float holdSeconds, float laneLength, float tickInterval, double tickPercent, float safeHeight, string animTriggerName, Func<bool> cancel) {
      PlainsHazardState hazards = owner.Hazards;
      // 이전 회전판이 끝날 때까지 최대 40초 기다린다.
      for (float waited = 0f; hazards.FlamePlateActive && waited < 40f; waited += 0.25f) {
        if (boss == null || boss.IsDead() || Stopped(cancel)) { yield break; }
        yield return new WaitForSeconds(0.25f);
      }
      if (boss == null || boss.IsDead() || Stopped(cancel)) { yield break; }
      // When the plate is skipped, FlamePlateCount is not incremented.
      if (hazards.FlamePlateActive) {
        Plugin.Log.LogWarning("[Rift] 화염 기둥: 이전 회전판이 끝나지 않아 이번 주기를 건너뜀(중복 설치 방지)");
        yield break;
      }
      float speedScale = NextSpeedScale(hazards);
      hazards.FlamePlateCount++;
      hazards.FlamePlateActive = true;
      // Example: 6 s at scale 1.5 becomes 4 s, so the two legs last 8 s.
      rotateSeconds = Mathf.Max(0.5f, rotateSeconds / speedScale);
      Func<bool> userCancel = cancel;
      // From here on cancel is never null, so WaitUntilTime polls. Losing the view or ownership
      // also stops the cycle.
      cancel = () => (userCancel != null && userCancel())
          || nview == null
          || !nview.IsValid()
          || !nview.IsOwner();

      PlainsSkillCommon.Taunt(boss, "rift_taunt_flame_pillars"); // 시전 도발
      ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
      // Copying the dictionary keeps the teleportToCenter flag out of the caller's parameters.
      Dictionary<string, object> pCenter = p != null ? new Dictionary<string, object>(p) : new Dictionary<string, object>();
      pCenter["teleportToCenter"] = true;
      PlainsSkillCommon.TeleportToCenter(boss, nview, arena, pCenter);
      float floorY = PlainsSkillCommon.FloorY(arena, boss);
      // Read after the teleport, so the center is the boss's new position on the arena floor
      // height.
      Vector3 center = new Vector3(boss.transform.position.x, floorY, boss.transform.position.z);
      // Range with int bounds excludes the upper bound, so the seed lies between 1 and
      // int.MaxValue−1.
      int seed = UnityEngine.Random.Range(1, int.MaxValue);
      float total = chargeSeconds + growSeconds + 2f * rotateSeconds + holdSeconds;
      animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
      BaseAI baseAI = SwampSkillCommon.BeginCast(boss, animTriggerName, true);
      // Uses the arena center horizontally at the boss's current height; without an arena it uses
      // the boss's own position.
      Vector3 anchorPos = arena != null
          ? new Vector3(arena.transform.position.x, boss.transform.position.y, arena.transform.position.z)
          : boss.transform.position;
      PinFlag pin = new PinFlag();
      owner.StartCoroutine(PinLoop(owner, boss, anchorPos, pin));
      try {
        float t0 = Time.time; // 주기 시작 = charge 시작 — Sweep 기준 시각
        HeldSeed = seed;
        HeldT0 = t0;
        // Each event carries the seed and center, so receivers can compute the sector with
        // SectorStart from elapsed time.
        PlainsSkillCommon.Evt(nview, seed, 80, center, chargeSeconds);
        yield return WaitUntilTime(t0 + chargeSeconds, cancel);
        if (boss == null || boss.IsDead()) { yield break; }
        // A dead boss exits without a stop event; only a cancellation sends one.
        if (Stopped(cancel)) { StopEvt(nview, seed, center); yield break; }

        PlainsSkillCommon.Evt(nview, seed, 84, center, rotateSeconds);
        PlainsSkillCommon.Evt(nview, seed, 81, center, growSeconds);
        yield return WaitUntilTime(t0 + chargeSeconds + growSeconds, cancel);
        if (boss == null || boss.IsDead()) { yield break; }
        if (Stopped(cancel)) { StopEvt(nview, seed, center); yield break; }

        // Shared by both legs and the hold, so tickInterval spacing per player carries across
        // Judge calls.
        Dictionary<long, float> lastHit = new Dictionary<long, float>();
        float judgeStart = chargeSeconds + growSeconds;
        // 왕복 2구간 동안 판정하고, hold 구간이 있으면 주기 끝까지 판정한다.
        for (int leg = 0; leg < 2; leg++) { // 0=forward, 1=backward
          PlainsSkillCommon.Evt(nview, seed, 82, center, leg == 0 ? 1f : -1f);
          yield return Judge(boss, nview, arena, center, floorY, t0, seed, sectors, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees, t0 + judgeStart + (leg + 1) * rotateSeconds, laneLength, tickInterval, tickPercent, safeHeight, lastHit, cancel);
          if (boss == null || boss.IsDead()) { yield break; }
          if (Stopped(cancel)) { StopEvt(nview, seed, center); yield break; }
        }
        if (holdSeconds > 0f) {
          // During the hold Sweep is 0, so the sectors stay at the seed start angle until
          // t0+total.
          yield return Judge(boss, nview, arena, center, floorY, t0, seed, sectors, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees, t0 + total, laneLength, tickInterval, tickPercent, safeHeight, lastHit, cancel);
          if (boss == null || boss.IsDead()) { yield break; }
          if (Stopped(cancel)) { StopEvt(nview, seed, center); yield break; }
        }
        PlainsSkillCommon.Evt(nview, seed, 83, center, 0f);
      } finally {
        // The finally releases the pin, the plate flag and the cast on every exit path.
        pin.On = false; // 핀 루프 종료
        hazards.FlamePlateActive = false;
        SwampSkillCommon.EndCast(baseAI);
      }
    }

    private static IEnumerator WaitUntilTime(float untilTime, Func<bool> cancel) {
      // Without cancel the wait is a single WaitForSeconds; with cancel it polls every 0.02–0.1 s.
      if (cancel == null) {
        float wait = untilTime - Time.time;
        if (wait > 0f) { yield return new WaitForSeconds(wait); }
        yield break;
      }
      while (Time.time < untilTime && !cancel()) {
        yield return new WaitForSeconds(Mathf.Min(0.1f, Mathf.Max(0.02f, untilTime - Time.time)));
      }
    }

    // untilTime까지 붉은 섹터 안의 플레이어에게 tickInterval 간격으로 틱 피해를 준다.
    private static IEnumerator Judge(Character boss, ZNetView nview, ArenaLifecycleComponent arena, Vector3 center, float floorY, float t0, int seed, int sectors, float chargeSeconds, float growSeconds, float rotateSeconds, float sweepDegrees, float untilTime, float laneLength, float tickInterval, double tickPercent, float safeHeight, Dictionary<long, float> lastHit, Func<bool> cancel) {
      while (Time.time < untilTime && boss != null && !boss.IsDead() && nview != null && nview.IsValid() && !Stopped(cancel)) {
        float now = Time.time;
        float sectorStart = SectorStart(seed, now - t0, chargeSeconds, growSeconds, rotateSeconds, sweepDegrees);
        foreach (Player pl in Player.GetAllPlayers()) {
          if (pl == null || pl.IsDead()) { continue; }
          long pid = pl.GetPlayerID();
          float last;
          // Per-player rate limit keyed by player ID.
          if (lastHit.TryGetValue(pid, out last) && now - last < tickInterval) { continue; }
          Vector3 plPos = pl.transform.position;
          // Allows 2 units beyond the arena floor radius.
          if (arena != null && SwampSkillCommon.Horizontal(plPos, arena.transform.position) > arena.FloorRadius + 2f) { continue; }
          if (SwampSkillCommon.Horizontal(plPos, center) > laneLength) { continue; }
          // Angle in the XZ plane, measured the same way as sectorStart.
          float a = Mathf.Atan2(plPos.z - center.z, plPos.x - center.x);
          if (!RageNovaSkill.IsRed(a, sectorStart, sectors, 0)) { continue; }
          // 바닥 위(safeHeight 이내)에 있는 플레이어만 피해를 받는다.
          if (!PlainsSkillCommon.OnFloorSurface(pl, floorY, safeHeight)) { continue; }
          // Set only when a hit lands, so a player standing outside the red sector does not use up
          // the interval.
          lastHit[pid] = now;
          // 최대 체력 비율 틱피해.
          SwampSkillCommon.Hit(boss, nview, pl, tickPercent);
        }
        // Sleeps up to 0.1 s but never past untilTime, with a 0.02 s minimum.
        yield return new WaitForSeconds(Mathf.Min(0.1f, Mathf.Max(0.02f, untilTime - Time.time)));
      }
    }
  }
}
