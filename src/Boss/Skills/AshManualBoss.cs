/*
 * When any Character wakes as the vanilla or Rift fader prefab, a component is attached whose
 * Start coroutine turns a manually summoned fader inside an Ashlands rift arena into that arena's
 * boss. After one frame it polls for the arena, and only the ZDO owner continues. A second fader
 * is destroyed if a configured boss is already alive there. A vanilla fader is replaced by a Rift
 * fader, which passes through the same coroutine again. A Rift fader gets the ashlands tier level,
 * group, marks and player-scaled health.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.Config;
using Rift.Integration;
using Rift.Session;
using Rift.Wave;
using UnityEngine;

// 균열 안에서 수동 소환된 페이더를 균열 보스로 설정한다. 바닐라 페이더는 Rift 페이더로 바꾸고, 이미 설정된 보스가 있으면 중복을 없앤다.
namespace Rift.Boss.Skills {
  internal sealed class AshManualBoss : MonoBehaviour {
    private const string VanillaName = "Fader";

    // 균열 안에 이미 설정된 Rift 페이더가 있는지 본다.
    internal static bool HasSetupBoss(ArenaLifecycleComponent arena, Character except = null) {
      if (arena == null || !arena.name.StartsWith("Rift_ArenaAshlands")) return false;
      foreach (Character c in Character.GetAllCharacters()) {
        // The except argument lets a fader skip itself so it is not counted as its own duplicate.
        if (c == null || c == except || c.IsDead()) continue;
        if (Utils.GetPrefabName(c.gameObject) != "Rift_Fader") continue;
        if (!Inside(arena, c.transform.position)) continue;
        if (IsSetup(c)) return true;
      }
      return false;
    }

    private static bool IsSetup(Character c) {
      ZNetView nv = c.GetComponent<ZNetView>();
      ZDO z = nv != null ? nv.GetZDO() : null;
      if (z == null) return false;
      // A fader counts as configured when its ZDO holds a positive design max or a taken
      // multiplier other than the default 1.
      return z.GetFloat("Rift_BossDesignMax", 0f) > 0f ||
             z.GetFloat("Rift_TakenMult", 1f) != 1f;
    }

    private static bool Inside(ArenaLifecycleComponent arena, Vector3 pos) {
      Vector3 off = pos - arena.transform.position;
      float flat = new Vector2(off.x, off.z).magnitude;
      // Horizontal distance may exceed FloorRadius by 5 units; for example, with radius 30, an
      // offset of (20, 3, 28) has a flat distance of about 34.4, which is inside when
      // BoundaryHeight is at least 3.
      return flat <= arena.FloorRadius + 5f && Mathf.Abs(off.y) <= arena.BoundaryHeight;
    }

    // Awake에서 바닐라 Fader와 Rift_Fader에 이 컴포넌트를 붙인다.
    [HarmonyPatch(typeof(Character), "Awake")]
    private static class AwakePatch {
      private static void Postfix(Character __instance) {
        string n = Utils.GetPrefabName(__instance.gameObject);
        if (n == VanillaName || n == "Rift_Fader")
          __instance.gameObject.AddComponent<AshManualBoss>();
      }
    }

    private IEnumerator Start() {
      yield return null; // 한 프레임 기다린 뒤에 읽는다

      Character c = GetComponent<Character>();
      ZNetView nv = GetComponent<ZNetView>();
      ArenaLifecycleComponent arena = null;
      // This makes up to 10 attempts, 0.1 seconds apart, so the search gives up after about one
      // second.
      for (int tries = 0; tries < 10 && arena == null; tries++) {
        ArenaLifecycleComponent f = MountainSkillCommon.FindArena(transform.position);
        if (f != null && f.name.StartsWith("Rift_ArenaAshlands") && Inside(f, transform.position))
          arena = f;
        else yield return new WaitForSeconds(0.1f);
      }
      // Only the owner proceeds, so the boss is destroyed or configured on one client.
      if (arena == null || c == null || c.IsDead() || nv == null || !nv.IsValid() || !nv.IsOwner())
        yield break;
      if (IsSetup(c)) yield break;

      if (AshManualBoss.HasSetupBoss(arena, c)) {
        // 정말 복제면 균열에 페이더가 둘 생긴다. 여기서 하나를 없앤다.
        Plugin.Log.LogWarning("[Rift] 균열 보스가 이미 살아 있어 추가 소환한 " + gameObject.name + "을(를) 제거함");
        ArenaLifecycleComponent.DestroyNet(nv);
        yield break;
      }

      // 바닐라 페이더는 같은 자리에 Rift 페이더를 소환하고 자신은 없앤다.
      if (Utils.GetPrefabName(gameObject) == VanillaName) {
        GameObject prefab = ZNetScene.instance.GetPrefab("Rift_Fader");
        if (prefab == null) yield break;
        // The new instance gets its own component through AwakePatch and configures itself on its
        // own Start.
        UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        ArenaLifecycleComponent.DestroyNet(nv); // Rift 페이더만 남는다
        yield break;
      }

      // 체력·레벨은 ashlands 티어 설정을 따른다.
      TierConfig t = Plugin.Tiers?.Find(tc => tc.TierId == "ashlands");
      // Without an ashlands tier, the Rift fader stays unconfigured.
      if (t == null) yield break;

      if (t.BossLevel > 0) c.SetLevel(t.BossLevel);
      c.m_group = "rift_monsters";
      RiftAllyPatch.Mark(c);
      WaveMobDropPatch.Mark(c);
      CllcGuard.StripBossAffix(c);

      // 현재 참가 인원(아레나 높이 안의 플레이어 수).
      ZNetView anv = arena.GetComponent<ZNetView>();
      ZDO azdo = anv != null && anv.IsValid() ? anv.GetZDO() : null;
      int n = 0;
      foreach (Player pl in MistSkillCommon.ArenaPlayers(null, arena, arena.FloorRadius))
        if (Mathf.Abs(pl.transform.position.y - arena.transform.position.y) <= arena.BoundaryHeight)
          n++;
      // Only players beyond the first are passed; for example, n = 3 gives 2, and n = 0 is clamped
      // to 0.
      FloorWaveSpawner.ApplyHealth(c, true, t.TierId, arena.IsEvent(), Mathf.Max(0, n - 1),
        SpawnerStateSync.IsParty2(azdo));

      Plugin.Log.LogInfo("[Rift] 수동 소환 페이더를 균열 보스로 설정(인원 " + n + ")");
    }
  }
}
