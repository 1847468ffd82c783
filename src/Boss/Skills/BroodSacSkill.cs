/*
 * Runs the egg-sac skill as a coroutine. It sizes the egg count by player count and places eggs
 * near arena players, or on high points in the upper stage. Eggs spawn with adjusted health and no
 * drops. The boss's network view gets event 40 for each spawned egg, 41 for each egg found dead or
 * removed, and 42 for each egg that hatches. After the countdown each surviving egg spawns a hatch
 * monster. The static LiveEggs set lets AnyLiveEggs and ClearLeftoverEggs see eggs from any run,
 * while the finally block removes this run's eggs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// 알주머니 소환.
///
/// 플레이어 주위(상층에서는 높은 지점)에 알을 놓고 카운트를 시작한다.
/// 카운트가 끝나면 살아 있는 알마다 부화 몬스터를 1대 소환하고, 남은 알이 하나라도
/// 있었다면 추가 1대를 한 번 더 소환한다(전체 N+1대).
/// 모든 알은 스킬 종료 시 파괴한다.
///
/// 알 체력은 eggHealthFromPrefab 프리팹의 최대 체력을 monsterLevel로 환산해 정한다.
/// </summary>
internal static class BroodSacSkill
{
    private const string EggPrefab = "SeekerEgg";
    private const float DefaultSeekerHealth = 200f;
    /// <summary>
    /// These one-time warning flags are static, so each missing-prefab or unreadable-health warning
    /// is logged once across all runs.
    /// </summary>
    private static bool _warnedMissing;
    private static bool _warnedSeekerHealth;
    /// <summary>
    /// Holds eggs from every run. Entries can turn into destroyed objects, which AnyLiveEggs
    /// prunes.
    /// </summary>
    private static readonly HashSet<GameObject> LiveEggs = new HashSet<GameObject>();
    private static readonly WaitForSeconds Poll = new WaitForSeconds(0.2f);

    internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
        float arenaCheckRadius, double stopAtHpPercent)
    {
        int eggCount = Mathf.Max(1, RiftJson.GetInt(p, "eggCount", 4));
        float eggDistanceMin = (float)RiftJson.GetNum(p, "eggDistanceMin", 8.0);
        // Each maximum is raised to its minimum, so a reversed pair collapses to one value. For
        // example, min 8 and max 5 gives 8 for both.
        float eggDistanceMax = Mathf.Max(eggDistanceMin, (float)RiftJson.GetNum(p, "eggDistanceMax", 15.0));
        float eggSeparationMin = (float)RiftJson.GetNum(p, "eggSeparationMin", 6.0);
        float eggSeparationMax = Mathf.Max(eggSeparationMin, (float)RiftJson.GetNum(p, "eggSeparationMax", 10.0));
        float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 2.0);
        float countdown = Mathf.Max(1f, (float)RiftJson.GetNum(p, "countdownSeconds", 12.0));
        string eggHealthPrefab = RiftJson.GetStr(p, "eggHealthFromPrefab", "Seeker");
        string hatchName = RiftJson.GetStr(p, "hatchPrefab", "SeekerBrute");
        int monsterLevel = RiftJson.GetInt(p, "monsterLevel", 3);
        // An eggMax above 0 changes two things: the egg count comes from CycleEggCount, and
        // hatched monsters get a MistHatchHunter.
        bool huntPlayers = RiftJson.GetInt(p, "eggMax", 0) > 0;
        if (!MistSkillCommon.CanRun(boss, stopAtHpPercent))
        {
            yield break;
        }
        ZNetView nview = boss.GetComponent<ZNetView>();
        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
        List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
        if (players.Count == 0)
        {
            yield break;
        }
        int playerN = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
        int baseEggCount = eggCount;
        // Without eggMax the count scales linearly, so 4 eggs with 3 players gives 12.
        eggCount = RiftJson.GetInt(p, "eggMax", 0) > 0
            ? MistRoleStartTable.CycleEggCount(playerN, eggCount, RiftJson.GetInt(p, "eggMax", 0))
            : eggCount * playerN;
        Plugin.Log.LogInfo($"[Rift] 알주머니 개수: N={playerN}, {baseEggCount} -> {eggCount}");
        GameObject eggPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(EggPrefab) : null;
        GameObject hatchPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hatchName) : null;
        // Both prefabs must exist before anything is spawned.
        if (eggPrefab == null || hatchPrefab == null)
        {
            if (!_warnedMissing)
            {
                _warnedMissing = true;
                Plugin.Log.LogWarning($"[Rift] 알주머니 부화 건너뜀: 프리팹 없음 (알 {EggPrefab}={eggPrefab != null}, 부화 {hatchName}={hatchPrefab != null})");
            }
            yield break;
        }
        // Without an arena, placement centres on the boss with a radius of 25.
        Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
        float floorRadius = arena != null ? arena.FloorRadius : 25f;
        float floorY = PlainsSkillCommon.FloorY(arena, boss);
        Vector3 flatCenter = new Vector3(center.x, floorY, center.z);
        // For example, a radius of 25 with wallMargin 2 allows eggs up to 23 from centre; the
        // limit never drops below 3.
        float limit = Mathf.Max(3f, floorRadius - wallMargin);
        MistAscentState upperSt; AscentCfg upperCfg;
        bool upper = MistLevel.TryUpper(boss, out upperSt, out upperCfg);
        List<Vector3> positions = upper
            ? PlaceHighEggs(upperSt, upperCfg, players, eggCount, eggSeparationMin)
            : PlaceEggs(players, flatCenter, limit, eggCount, eggDistanceMin, eggDistanceMax,
                eggSeparationMin, eggSeparationMax);
        float eggHealth = EggHealth(eggHealthPrefab, monsterLevel);
        // These arrays are indexed by egg. done marks eggs already resolved, so each egg gets only
        // one dead or hatch event during the run.
        GameObject[] eggs = new GameObject[eggCount];
        int[] ids = new int[eggCount];
        bool[] done = new bool[eggCount];
        try
        {
            MistSkillCommon.Taunt(boss, "rift_taunt_brood");
            float start = Time.time;
            for (int i = 0; i < eggCount; i++)
            {
                ids[i] = MistSkillCommon.NextId();
                // positions has eggCount entries because both placement helpers add one point per
                // count.
                eggs[i] = SpawnEgg(eggPrefab, positions[i], eggHealth);
                if (eggs[i] == null)
                {
                    // A failed spawn is marked resolved but keeps its id, so the finally block
                    // still sends its closing event.
                    done[i] = true;
                    continue;
                }
                LiveEggs.Add(eggs[i]);
                MistSkillCommon.Evt(nview, ids[i], 40, positions[i], countdown);
            }
            // The countdown is measured from the moment spawning started.
            while (Time.time - start < countdown)
            {
                if (!MistSkillCommon.CanRun(boss, stopAtHpPercent))
                {
                    // Leaving here still runs the finally block, which removes every egg without
                    // hatching.
                    yield break;
                }
                for (int i = 0; i < eggCount; i++)
                {
                    if (done[i] || Alive(eggs[i]))
                    {
                        continue;
                    }
                    done[i] = true;
                    MistSkillCommon.Evt(nview, ids[i], 41, positions[i], 0f);
                }
                yield return Poll;
            }
            bool anyEgg = false;
            Vector3 bonusPos = Vector3.zero;
            // In this final pass, anyEgg and bonusPos only test whether the egg object still
            // exists, dead or alive. bonusPos ends up as the last such egg's position.
            for (int i = 0; i < eggCount; i++)
            {
                if (eggs[i] != null)
                {
                    anyEgg = true;
                    bonusPos = positions[i];
                }
                if (done[i])
                {
                    continue;
                }
                done[i] = true;
                // An egg that died after the last poll gets event 41 instead of hatching.
                if (!Alive(eggs[i]))
                {
                    MistSkillCommon.Evt(nview, ids[i], 41, positions[i], 0f);
                    continue;
                }
                MistSkillCommon.Evt(nview, ids[i], 42, positions[i], 0f);
                // Once the arena is destroyed hatching is skipped, but the egg has already counted
                // toward anyEgg, and the bonus spawn makes its own arena test.
                if (arena != null && arena.IsDestroyed)
                {
                    continue;
                }
                Character hatched = MistMinionSpawn.Spawn(hatchPrefab, boss, nview, arena, monsterLevel,
                    positions[i], false, upper ? positions[i].y : floorY);
                if (hatched == null)
                {
                    Plugin.Log.LogWarning("[Rift] 알 부화 몬스터 소환 실패: " + hatchName);
                    continue;
                }
                if (huntPlayers)
                {
                    hatched.gameObject.AddComponent<MistHatchHunter>().Init(arena);
                }
            }
            if (anyEgg && (arena == null || !arena.IsDestroyed))
            {
                Plugin.Log.LogInfo("[Rift] 알주머니 카운트 종료 추가 소환: " + hatchName + " 1마리");
                Character bonus = MistMinionSpawn.Spawn(hatchPrefab, boss, nview, arena, monsterLevel,
                    bonusPos, true, upper ? bonusPos.y : floorY);
                if (bonus != null && huntPlayers)
                {
                    bonus.gameObject.AddComponent<MistHatchHunter>().Init(arena);
                }
            }
        }
        finally
        {
            // The view is looked up again because the boss may be gone, in which case view is
            // null.
            ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
            for (int i = 0; i < eggCount; i++)
            {
                if (eggs[i] != null)
                {
                    LiveEggs.Remove(eggs[i]);
                    ArenaLifecycleComponent.DestroyNet(eggs[i].GetComponent<ZNetView>());
                }
                // Only slots that the spawn loop gave an id get the closing event 41 with value 1;
                // unreached slots keep the default 0.
                if (ids[i] != 0)
                {
                    MistSkillCommon.Evt(view, ids[i], 41, positions[i], 1f);
                }
            }
        }
    }

    internal static bool AnyLiveEggs
    {
        get
        {
            // Under Unity's equality rules a destroyed egg compares equal to null, so pruning
            // leaves only eggs that still exist.
            LiveEggs.RemoveWhere(e => e == null);
            return LiveEggs.Count > 0;
        }
    }

    // 남아 있는 알을 모두 치우고, 원형 안에 남은 알도 정리한다.
    internal static void ClearLeftoverEggs(Character boss)
    {
        int destroyed = 0;
        foreach (GameObject egg in new List<GameObject>(LiveEggs))
        {
            if (egg != null)
            {
                ArenaLifecycleComponent.DestroyNet(egg.GetComponent<ZNetView>());
                destroyed++;
            }
        }
        LiveEggs.Clear();
        if (boss != null)
        {
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            // A sweep over the floor radius plus 2 also catches eggs not held in LiveEggs, and its
            // count is added to the total.
            destroyed += ArenaCleanup.ClearEggs(center, floorRadius + 2f);
        }
        if (destroyed > 0)
        {
            Plugin.Log.LogInfo($"[Rift] 알 정리: {destroyed}개");
        }
    }

    /// <summary>
    /// For each egg, the first RandomHighPoint call only seeds best, because any scored point beats
    /// float.MinValue. Up to 30 more points are then scored. Spacing from earlier eggs is passed to
    /// RandomHighPoint as sepMin. A point scores 0 when the nearest player is 6 to 12 away
    /// horizontally, and loses one point per unit outside that band. The first point scoring 0 is
    /// taken. For example, a nearest player 15 away scores -3.
    /// </summary>
    private static List<Vector3> PlaceHighEggs(MistAscentState st, AscentCfg c, List<Player> players,
        int count, float sepMin)
    {
        var list = new List<Vector3>();
        for (int i = 0; i < count; i++)
        {
            var best = st.RandomHighPoint(c, sepMin, list);
            float bestScore = float.MinValue;
            for (int t = 0; t < 30; t++)
            {
                Vector3 p = st.RandomHighPoint(c, sepMin, list);
                float near = float.MaxValue;
                foreach (Player pl in players) near = Mathf.Min(near, SwampSkillCommon.Horizontal(p, pl.transform.position));
                float score = -(Mathf.Max(0f, 6f - near) + Mathf.Max(0f, near - 12f));
                if (score > bestScore)
                {
                    best = p;
                    bestScore = score;
                }
                if (score >= 0f)
                {
                    break;
                }
            }
            list.Add(best);
        }
        return list;
    }

    /// <summary>
    /// Callers must pass at least one player, since anchors are picked from the list by index. For
    /// each egg, a separation is drawn between sepMin and sepMax. Then up to 80 points are tried on
    /// a ring between distMin and distMax around a random player, clamped inside limit, at the
    /// arena centre's height. The first point that is at least distMin from every player and sep
    /// from earlier eggs wins. Otherwise the point with the smallest total shortfall is kept. For
    /// example, nearPlayer 6 with distMin 8 and nearEgg 10 with sep 7 scores -2.
    /// </summary>
    private static List<Vector3> PlaceEggs(List<Player> players, Vector3 arenaCenter, float limit, int count,
        float distMin, float distMax, float sepMin, float sepMax)
    {
        var positions = new List<Vector3>();
        for (int i = 0; i < count; i++)
        {
            float sep = UnityEngine.Random.Range(sepMin, sepMax);
            Vector3 best = arenaCenter;
            float bestScore = float.MinValue;
            for (int t = 0; t < 80; t++)
            {
                Vector3 anchor = players[UnityEngine.Random.Range(0, players.Count)].transform.position;
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(distMin, distMax);
                Vector3 raw = new Vector3(anchor.x + Mathf.Cos(a) * r, arenaCenter.y, anchor.z + Mathf.Sin(a) * r);
                Vector3 cand = MountainSkillCommon.ClampInside(raw, arenaCenter, limit);
                float nearPlayer = float.MaxValue;
                foreach (Player pl in players)
                {
                    nearPlayer = Mathf.Min(nearPlayer, SwampSkillCommon.Horizontal(cand, pl.transform.position));
                }
                float nearEgg = float.MaxValue;
                foreach (Vector3 q in positions)
                {
                    nearEgg = Mathf.Min(nearEgg, SwampSkillCommon.Horizontal(cand, q));
                }
                if (nearPlayer >= distMin && nearEgg >= sep)
                {
                    best = cand;
                    break;
                }
                float score = Mathf.Min(0f, nearPlayer - distMin) + Mathf.Min(0f, nearEgg - sep);
                if (score > bestScore)
                {
                    best = cand;
                    bestScore = score;
                }
            }
            positions.Add(best);
        }
        return positions;
    }

    /// <summary>
    /// An empty prefab name returns 0, which SpawnEgg treats as "keep the prefab's own health". If
    /// the prefab's health cannot be read, the result falls back to 200 scaled by monsterLevel.
    /// </summary>
    internal static float EggHealth(string healthPrefab, int monsterLevel)
    {
        if (string.IsNullOrEmpty(healthPrefab))
        {
            return 0f;
        }
        GameObject seeker = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(healthPrefab) : null;
        float health = MistMinionSpawn.MaxHealthOf(seeker, monsterLevel);
        if (health > 0f)
        {
            return health;
        }
        if (!_warnedSeekerHealth)
        {
            _warnedSeekerHealth = true;
            Plugin.Log.LogWarning(
                $"[Rift] 알 체력용 프리팹 {healthPrefab}를 읽지 못해 기본값 {DefaultSeekerHealth}으로 계산합니다");
        }
        return MistMinionSpawn.MaxHealthOf(DefaultSeekerHealth, monsterLevel);
    }

    internal static GameObject SpawnEgg(GameObject prefab, Vector3 pos, float health)
    {
        // The drop list is emptied so that broken eggs yield no loot.
        GameObject egg = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        DropOnDestroyed drops = egg.GetComponent<DropOnDestroyed>();
        if (drops != null && drops.m_dropWhenDestroyed != null)
        {
            drops.m_dropWhenDestroyed.m_drops.Clear();
            drops.m_dropWhenDestroyed.m_dropMin = 0;
            drops.m_dropWhenDestroyed.m_dropMax = 0;
            drops.m_dropWhenDestroyed.m_dropChance = 0f;
        }
        ZNetView view = egg.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        Character eggChar = egg.GetComponent<Character>();
        Destructible destructible = egg.GetComponent<Destructible>();
        WearNTear wearNTear = egg.GetComponent<WearNTear>();
        // Health goes to whichever of Character, Destructible or WearNTear the egg has, checked in
        // that order. For the last two, the value is also stored in the ZDO health entry, which
        // Alive reads.
        if (eggChar != null)
        {
            if (health > 0f)
            {
                eggChar.SetMaxHealth(health);
            }
            // The egg is filled to its max even when health is 0, so it always starts at full
            // health.
            eggChar.SetHealth(eggChar.GetMaxHealth());
        }
        else if (destructible != null)
        {
            if (health > 0f)
            {
                destructible.m_health = health;
            }
            // 알은 이 스킬이 부화까지 책임지니 파괴 시 자체 소환은 막는다.
            destructible.m_spawnWhenDestroyed = null;
            zdo?.Set(ZDOVars.s_health, destructible.m_health);
        }
        else if (wearNTear != null)
        {
            if (health > 0f)
            {
                wearNTear.m_health = health;
            }
            zdo?.Set(ZDOVars.s_health, wearNTear.m_health);
        }
        else
        {
            Plugin.Log.LogWarning($"[Rift] 알 {prefab.name}에 Character/Destructible/WearNTear가 없어 체력을 조정하지 못함");
        }
        return egg;
    }

    /// <summary>
    /// A null egg, or one with a missing or invalid view, counts as dead. A Character egg is alive
    /// while it is not dead and its health is above 0. An egg with none of the three components
    /// counts as alive. Otherwise the ZDO health decides, defaulting to 1 (alive) when the value is
    /// unset or the ZDO is missing.
    /// </summary>
    internal static bool Alive(GameObject egg)
    {
        if (egg == null)
        {
            return false;
        }
        ZNetView view = egg.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return false;
        }
        Character c = egg.GetComponent<Character>();
        if (c != null)
        {
            return !c.IsDead() && c.GetHealth() > 0f;
        }
        if (egg.GetComponent<Destructible>() == null && egg.GetComponent<WearNTear>() == null)
        {
            return true;
        }
        ZDO zdo = view.GetZDO();
        return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
    }
}
