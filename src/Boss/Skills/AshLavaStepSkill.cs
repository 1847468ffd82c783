/*
 * Spawns short-lived stepping stones over the shrinking lava and computes the values of a rising
 * stone lift. Every 0.2 s, the owner's Loop builds a world snapshot. It holds the safe floor
 * radius from SafeNow, the outer edge, the boss position, non-spectator players relative to the
 * arena centre and mist base, and blockers from unbroken rubble and the holy zone. Loop passes the
 * snapshot to the step field, which reports newly spawned and newly armed steps. Those are
 * broadcast as spawn and arm events, and every ResendSeconds the whole current set is sent
 * instead. AshLiftMath interpolates the lift height, tests lift and deck contact, encodes the lift
 * state as text, and folds a start time into an int id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Rift.Arena;
using Rift.Config;
using Rift.Integration;
using Rift.Session;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss.Skills {
  // 줄어드는 용암 위에 잠시 올라서는 발판을 만드는 스킬. ash_shrink_lava와 아레나 안전 반경이 어긋나지 않도록 SafeNow로 읽는다.
  internal static class AshLavaStepSkill {
    internal const string Id = "fader_lava_steps";
    /// <summary>
    /// Event codes for step spawn and arm, sent with the step's id.
    /// </summary>
    internal const int EvSpawn = 183;
    internal const int EvArm = 184;
    // 발판 전체를 지운다.
    internal const int EvClear = 185;
    /// <summary>
    /// Interval for rebroadcasting every current step.
    /// </summary>
    private const float ResendSeconds = 3f;

    /// <summary>
    /// Id 0 with a zero position and value; Loop sends this once before its first tick.
    /// </summary>
    internal static void Clear(ZNetView nview) =>
      AshSkillCommon.Evt(nview, 0, EvClear, Vector3.zero, 0f);

    /// <summary>
    /// Each field comes from its parameter or from the AshLavaStepCfg default. TopMin is raised to
    /// at least the lava height + 0.2; for example, heightRange 3 with stepTopMin 2 gives TopMin
    /// 3.2.
    /// </summary>
    private static AshLavaStepCfg Read(Dictionary<string, object> p, float lavaHeight) {
      AshLavaStepCfg d = new AshLavaStepCfg();
      return new AshLavaStepCfg {
        Count = RiftJson.GetInt(p, "stepCount", d.Count),
        MaxCount = RiftJson.GetInt(p, "stepMaxCount", d.MaxCount),
        EntrySteps = RiftJson.GetInt(p, "stepEntryCount", d.EntrySteps),
        Radius = (float)RiftJson.GetNum(p, "stepRadius", d.Radius),
        GapMin = (float)RiftJson.GetNum(p, "stepGapMin", d.GapMin),
        GapMax = (float)RiftJson.GetNum(p, "stepGapMax", d.GapMax),
        // 용암표면과 같은 높이면 앉을 때 플레이어와 곧바로 겹치므로 반드시 그 위여야 한다.
        TopMin = Mathf.Max((float)RiftJson.GetNum(p, "stepTopMin", d.TopMin), lavaHeight + 0.2f),
        TopMax = (float)RiftJson.GetNum(p, "stepTopMax", d.TopMax),
        MaxDiff = (float)RiftJson.GetNum(p, "stepMaxHeightDiff", d.MaxDiff),
        LifeMin = (float)RiftJson.GetNum(p, "stepLifeMinSeconds", d.LifeMin),
        LifeMax = (float)RiftJson.GetNum(p, "stepLifeMaxSeconds", d.LifeMax),
        Warn = (float)RiftJson.GetNum(p, "stepWarnSeconds", d.Warn),
        BossClear = (float)RiftJson.GetNum(p, "stepBossClearance", d.BossClear),
        BossMax = (float)RiftJson.GetNum(p, "stepBossMaxDistance", d.BossMax),
        InnerMin = (float)RiftJson.GetNum(p, "stepInnerMinRadius", d.InnerMin),
        Band = (float)RiftJson.GetNum(p, "stepBandWidth", d.Band)};
    }

    // arenaCheckRadius: SafeNow와 참가자 검사에 쓰는 반경
    internal static IEnumerator Loop(BossPhaseController owner, Character boss,
        Dictionary<string, object> p, float arenaCheckRadius, AshRubbleField rubble) {
      ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
      // Without a network view the coroutine ends at once.
      if (nview == null) yield break;
      ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
      Vector3 center = AshSkillCommon.ArenaCenter(arena, boss);
      float mistBase = MistLevel.BaseY(owner, arena, boss);
      // The shrink-lava heightRange (default 3) is used as the lava height that the step tops must
      // clear.
      float mistAdd = (float)RiftJson.GetNum(owner.PhaseParams("ash_shrink_lava"), "heightRange", 3.0);
      AshLavaStepField field = new AshLavaStepField(Read(p, mistAdd), new System.Random());
      // This only warns; the loop still runs with the unusable field.
      if (!field.Usable)
        Plugin.Log.LogWarning(string.Format(
          "[Rift] 용암 발판: 최저 윗면 {0:0.##}m는 바닥에서 오를 수 없어 만들지 않습니다(ash_shrink_lava heightRange {1:0.##})",
          field.C.TopMin, mistAdd));
      // The outer bound is the arena radius minus a margin clamped to be non-negative.
      float edge = AshSkillCommon.ArenaRadius(arena) -
        Mathf.Max(0f, (float)RiftJson.GetNum(p, "stepEdgeMargin", 1.0));
      // View radius in rounded decimetres; for example, 12.34 m becomes 123.
      float viewDm = Mathf.Round(field.ViewRadius * 10f);
      List<AshLavaStep> spawned = new List<AshLavaStep>(), shown = new List<AshLavaStep>();
      WaitForSeconds wait = new WaitForSeconds(0.2f);
      float resend = 0f;
      AshLavaStepSkill.Clear(nview);
      while (boss != null && !boss.IsDead() && nview.IsValid() && nview.IsOwner()) {
        AshLavaStepWorld w = new AshLavaStepWorld {
          FloorR = AshShrinkLavaSkill.SafeNow(owner, nview, arenaCheckRadius), OuterR = edge,
          BossX = boss.transform.position.x - center.x, BossZ = boss.transform.position.z - center.z
        };
        foreach (Player p0 in MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius)) {
          if (SpectateController.IsSpectator(p0)) continue;
          Vector3 v = p0.transform.position;
          // Player positions are stored as x and z offsets from the centre and y above the mist
          // base.
          w.Players.Add((v.x - center.x, v.y - mistBase, v.z - center.z));
        }
        // 무너지는 돌무더기도 발판처럼 우회 대상이다. 깨져 가루가 된 조각(Hits<=0)은 제외.
        if (rubble != null)
          foreach (AshRubblePiece r in rubble.Pieces)
            if (r.Hits > 0) w.Blockers.Add((r.X - center.x, r.Z - center.z, r.Radius));
        // 페이더가 치는 성역도 막는다.
        ZDO sz = nview.GetZDO();
        // A radius of 0 means no holy zone, so no blocker is added.
        float sr = sz != null ? sz.GetFloat("Rift_AshHolyZoneR", 0f) : 0f;
        if (sr > 0f) {
          Vector3 sp = sz.GetVec3("Rift_AshHolyZonePos", center);
          w.Blockers.Add((sp.x - center.x, sp.z - center.z, sr));
        }
        // Cleared each pass so the field fills them only with this tick's changes.
        spawned.Clear(); shown.Clear();
        field.Tick(Time.time, w, spawned, shown);
        // On a resend tick every step is spawned again and the armed ones are re-armed. Otherwise
        // only this tick's new spawns and arms are sent.
        if (Time.time >= resend) {
          // 3초 간격으로 전체를 다시 보낸다.
          resend = Time.time + ResendSeconds;
          foreach (AshLavaStep s in field.Steps) {
            AshLavaStepSkill.Spawn(nview, s, center, mistBase, viewDm);
            if (s.Armed) AshLavaStepSkill.Arm(nview, s, center, mistBase, field);
          }
        } else {
          foreach (AshLavaStep s in spawned) AshLavaStepSkill.Spawn(nview, s, center, mistBase, viewDm);
          foreach (AshLavaStep s in shown) AshLavaStepSkill.Arm(nview, s, center, mistBase, field);
        }
        yield return wait;
      }
    }

    /// <summary>
    /// A step's world position uses the mist base as its height; the step top travels separately in
    /// the event value.
    /// </summary>
    private static Vector3 World(AshLavaStep s, Ctx c) =>
      new Vector3(c.center.x + s.X, c.mistBase, c.center.z + s.Z);

    /// <summary>
    /// The value packs the view in decimetres times 1000 plus the top in centimetres. For example,
    /// 123 dm and a 1.57 m top give 123000 + 157 = 123157, so the top stays distinct only while it
    /// is under 10 m.
    /// </summary>
    private static void Spawn(ZNetView nview, AshLavaStep s, Vector3 center, float mistBase, float viewDm) =>
      AshSkillCommon.Evt(nview, s.Id, EvSpawn, World(s, new Ctx { center = center, mistBase = mistBase }),
        viewDm * 1000f + Mathf.Round(s.Top * 100f));

    // 경고 시간(0.1초 단위)*1000에 SinkAt까지 남은 초(최대 999)를 더해 보낸다.
    private static void Arm(ZNetView nview, AshLavaStep s, Vector3 center, float mistBase, AshLavaStepField field) =>
      AshSkillCommon.Evt(nview, s.Id, EvArm, World(s, new Ctx { center = center, mistBase = mistBase }),
        Mathf.Round(field.C.Warn * 10f) * 1000f + Mathf.Clamp(s.SinkAt - Time.time, 0f, 999f));

    private struct Ctx { public Vector3 center; public float mistBase; }
  }

  // 돌바닥 리프트의 높이·판정·전송 값 계산.
  internal static class AshLiftMath {
    // 판정 여유 반경.
    internal const float Margin = 0.25f;
    // 시작 시각 id(100ms 단위)의 주기.
    private const long IdModulo = 1000000000L;

    // startMs부터 seconds 동안 from에서 to로 오르는 높이. 꺼져 있으면 rest.
    internal static float Top(bool on, long startMs, float from, float to, float seconds, long nowMs,
        float rest) {
      // An inactive lift returns the rest height.
      if (!on) return rest;
      // A non-positive duration returns the end height directly and avoids dividing by zero.
      if (seconds <= 0f) return to;
      // Mathf.Lerp clamps its factor to 0..1, so the result is from before the start and to after
      // the end. For example, 0 to 4 over 2 s with 500 ms elapsed gives 0.25 * 4 = 1.
      return Mathf.Lerp(from, to, (nowMs - startMs) / 1000f / seconds);
    }

    /// <summary>
    /// True only from startMs up to, but not including, startMs + seconds * 1000.
    /// </summary>
    internal static bool Rising(bool on, long startMs, float seconds, long nowMs) =>
      on && nowMs >= startMs && nowMs < startMs + (long)(seconds * 1000f);

    // 돌기둥 몸통 판정. 기둥 원기둥 반경 + Margin.
    internal static bool LiftHit(float dx, float dz, float radius, float margin = Margin) =>
      Mathf.Sqrt(dx * dx + dz * dz) <= radius + margin;

    // 덱(고리) 판정. inner 이상, outer + margin 이하.
    internal static bool DeckHit(float dx, float dz, float inner, float outer, float margin = Margin) {
      // The margin widens only the outer edge; the inner edge is exact.
      float mag = Mathf.Sqrt(dx * dx + dz * dz);
      return mag >= inner && mag <= outer + margin;
    }

    // "시작ms:시작값*100:끝값*100:초*100" 형식.
    internal static string Encode(long startMs, float from, float to, float seconds) =>
      string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", startMs,
        Mathf.RoundToInt(from * 100f), Mathf.RoundToInt(to * 100f), Mathf.RoundToInt(seconds * 100f));

    /// <summary>
    /// For example, "12000:150:400:250" gives startMs 12000, from 1.5, to 4 and seconds 2.5. Encode
    /// rounds to hundredths, so finer values do not survive the round trip.
    /// </summary>
    internal static bool TryParse(string text, out long startMs, out float from, out float to,
        out float seconds) {
      // The outputs are zeroed first, so every false return leaves them at 0.
      startMs = 0; from = to = seconds = 0f;
      if (string.IsNullOrEmpty(text)) return false;
      string[] parts = text.Split(':');
      // Exactly four colon-separated fields are required.
      if (parts.Length != 4) return false;
      if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out startMs))
        return false;
      int fromCm, toCm, secCm;
      if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out fromCm) ||
          !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out toCm) ||
          !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out secCm))
        return false;
      from = fromCm / 100f; to = toCm / 100f; seconds = secCm / 100f;
      return true;
    }

    // id는 int라 (startMs/100) % IdModulo로 담는다.
    internal static int EncodeStartId(long startMs) => (int)((startMs / 100) % IdModulo);

    // nowMs에 가장 가까운 ±IdModulo/2 창으로 접어 복원한다.
    internal static long DecodeStartMs(int id, long nowMs) {
      // For example, with nowId 1000000010 and id 5, the delta is 999999995. That exceeds half the
      // modulus and becomes -5, giving (1000000010 - 5) * 100 = 100000000500 ms.
      long nowId = nowMs / 100;
      // Adding IdModulo before the second % is needed because C# % keeps the dividend's sign.
      long delta = ((id - nowId) % IdModulo + IdModulo) % IdModulo;
      if (delta > IdModulo / 2) delta -= IdModulo;
      // Multiplying back by 100 restores milliseconds; the part below 100 ms is lost.
      return (nowId + delta) * 100;
    }
  }
}
