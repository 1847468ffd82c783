/*
 * Boss skill coroutines, each run on a BossPhaseController with the boss as the controlled
 * Character. BossAnchor pins the boss in place with its speeds zeroed. BossLeashSkill keeps a
 * flying boss inside the arena by steering its AI targets and clamping its position. BroodSacSkill
 * plants eggs around the arena players that hatch into monsters after a countdown.
 * ChainedBondSkill links two players and charges while the chain crosses the boss. Each loop stops
 * once the boss dies or the local ZNetView stops being owner, and their finally blocks restore
 * speeds or clear eggs and effects. Overlapping Holds share the controller's AnchorDepth and
 * AnchorSavedSpeeds.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 보스를 한 지점에 붙잡아 두고 강제로 멈추는 도구.
    internal static class BossAnchor
    {
        /// <summary>
        /// Writes one value into all four movement speeds. Hold calls it with 0 so the AI cannot
        /// walk, run or swim away while pinned.
        /// </summary>
        static void SetSpeeds(Character boss, float v) { boss.m_speed = v; boss.m_walkSpeed = v; boss.m_runSpeed = v; boss.m_swimSpeed = v; }

        // holdMode="pin": 매 틱 수평 위치를 지정 지점으로 되돌리고 수평 속도를 지운다.
        // holdMode="idle": 위와 같고, 추가로 BaseAI를 꺼 두었다가 끝나면 다시 켠다.
        const float TickSeconds = 0.1f;

        internal static IEnumerator Hold(BossPhaseController owner, Character boss, Vector3 anchorPos, float seconds, string holdMode = "pin", float snapDistance = 0.5f)
        {
            // Exits before AnchorDepth is raised, so the finally block never lowers a counter that
            // this call did not raise.
            if (owner == null || boss == null || seconds <= 0f) yield break;
            ZNetView nview = boss.GetComponent<ZNetView>();
            Rigidbody body = boss.GetComponent<Rigidbody>();
            BaseAI ai = boss.GetComponent<BaseAI>();

            // Any holdMode string other than "idle" behaves as "pin".
            bool idle = holdMode == "idle";

            // Records whether this Hold turned the AI off, so only this Hold turns it back on. An
            // AI that was already disabled is left disabled.
            bool disabledAi = false;

            // 겹친 Hold에서도 처음 속도만 저장한다
            if (owner.AnchorDepth == 0) owner.AnchorSavedSpeeds = new Vector4(
                boss.m_speed, boss.m_walkSpeed, boss.m_runSpeed, boss.m_swimSpeed);
            // Counts the active Holds on this controller. With two overlapping Holds, the first
            // saves the real speeds at depth 0 and the second sees depth 1, so the zeroed speeds
            // never overwrite the saved ones.
            owner.AnchorDepth++;

            try
            {
                // Speeds stay at zero for the whole hold and come back only when the depth returns
                // to 0 in the finally block.
                SetSpeeds(boss, 0f);
                ai?.StopMoving();
                if (idle && ai != null && ai.enabled) { ai.enabled = false; disabledAi = true; }

                float end = Time.time + seconds;
                while (Time.time < end)
                {
                    // The wait is min(0.1, max(0.02, remaining)). With 0.05 s left it waits 0.05
                    // s. With 0.01 s left it still waits 0.02 s, so the loop can end slightly
                    // after the end time.
                    yield return new WaitForSeconds(Mathf.Min(TickSeconds, Mathf.Max(0.02f, end - Time.time)));

                    // Death, an invalid view or lost ownership end the hold early, and the finally
                    // block still restores speeds.
                    if (boss == null || boss.IsDead() || nview == null || !nview.IsValid() || !nview.IsOwner()) break;

                    // Only horizontal velocity is cleared, so falling and other vertical motion go
                    // on.
                    if (body != null) body.velocity = new Vector3(0f, body.velocity.y, 0f);
                    Vector3 pos = boss.transform.position;

                    float dx = pos.x - anchorPos.x, dz = pos.z - anchorPos.z;
                    // Compares squared horizontal distances to avoid a square root. Within
                    // snapDistance the boss is left alone. For dx=0.4 and dz=0.4, 0.32 > 0.25, so
                    // with the default 0.5 it snaps to the anchor's x/z while keeping its own
                    // height.
                    if (dx * dx + dz * dz > snapDistance * snapDistance)
                    {
                        Vector3 fixedPos = new Vector3(anchorPos.x, pos.y, anchorPos.z);
                        boss.transform.position = fixedPos;
                        // Transform and rigidbody positions are both set so they agree after the
                        // snap.
                        if (body != null) body.position = fixedPos;
                    }
                }
            }
            finally
            {
                owner.AnchorDepth--;
                // 마지막 Hold가 끝날 때만 원래 속도로 되돌린다
                if (owner.AnchorDepth <= 0)
                {
                    // Clamps the depth back to zero so the next Hold saves speeds again.
                    owner.AnchorDepth = 0;
                    if (boss != null)
                    {
                        Vector4 s = owner.AnchorSavedSpeeds;
                        boss.m_speed = s.x; boss.m_walkSpeed = s.y; boss.m_runSpeed = s.z; boss.m_swimSpeed = s.w;
                    }
                }
                if (disabledAi && ai != null) ai.enabled = true;
            }
        }
    }

    // hand leash — 비행 보스가 아레나 밖으로 나가지 않도록,
    // DoFlight 타깃(arroundPointTarget/m_randomMoveTarget)을 아레나 안으로 고정하고
    // 위치가 벗어나면 강제로 되돌린다. 비행 파라미터는 JSON 값으로 덮어쓴다.
    internal static class BossLeashSkill
    {
        /// <summary>
        /// Loops until the boss dies or this client stops owning it. Ticks with no arena under the
        /// boss do nothing and keep looping.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float edgeMargin  = (float)RiftJson.GetNum(p, "edgeMargin", 8);           // 소프트 스티어: 바닥 반경에서 뺄 여유 m
            float maxAltitude = (float)RiftJson.GetNum(p, "maxAltitude", 12);         // 아레나 중심 기준 허용 고도 m
            float hardSlack   = (float)RiftJson.GetNum(p, "hardSlack", 5);            // 하드 클램프: 바닥 반경에서 뺄 여유 m, 고도 한계에 더할 여유 m
            // checkInterval is floored at 0.05 s.
            float interval    = Mathf.Max(0.05f, (float)RiftJson.GetNum(p, "checkInterval", 0.1));

            // Flight overrides are applied once, before the loop starts.
            ApplyFlightOverrides(boss, p);

            Rigidbody body = boss.GetComponent<Rigidbody>();
            BaseAI ai = boss.GetComponent<BaseAI>();
            // One WaitForSeconds is reused for every tick.
            WaitForSeconds wait = new WaitForSeconds(interval);
            while (true)
            {
                if (boss == null || boss.IsDead()) yield break;
                ZNetView net = boss.GetComponent<ZNetView>();
                // Ownership is re-read each tick, so the leash stops on any client that loses
                // ownership.
                if (net == null || !net.IsOwner()) yield break;

                ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
                if (arena != null)
                {
                    Vector3 c = arena.transform.position;
                    // With FloorRadius 30 and the default margins, targets are pulled inside 22 m
                    // and capped at c.y+12. Position is forced back only past 25 m or above
                    // c.y+17.
                    float R = arena.FloorRadius - edgeMargin;   // 소프트 수렴 반경 — 타깃을 이 안으로 끌어온다
                    if (ai != null) SteerTargets(ai, c, R, c.y + maxAltitude);
                    // 비상 클램프: 더 넓은 반경과 고도 한계를 넘으면 위치를 직접 되돌린다
                    HardClamp(boss, body, c, arena.FloorRadius - hardSlack, c.y + maxAltitude + hardSlack);
                }
                yield return wait;
            }
        }

        // 소프트 스티어: AI의 이동 타깃을 반경과 고도 한계 안으로 옮긴다.
        static void SteerTargets(BaseAI ai, Vector3 center, float r, float maxY)
        {
            // Both movement targets are steered, since the flight AI may follow either one.
            ai.arroundPointTarget  = InsideTarget(ai.arroundPointTarget,  center, r, maxY);
            ai.m_randomMoveTarget = InsideTarget(ai.m_randomMoveTarget, center, r, maxY);
        }

        static Vector3 InsideTarget(Vector3 target, Vector3 center, float r, float maxY)
        {
            // A target of exactly Vector3.zero is returned unchanged rather than being pulled into
            // the arena.
            if (target == Vector3.zero) return target;
            Vector3 t = MountainSkillCommon.ClampInside(target, center, r);
            // Only caps the height from above. Low targets are left as they are.
            if (t.y > maxY) t.y = maxY;
            return t;
        }

        // 비상 클램프: 반경 밖, 고도 한계 위, 아레나 바닥 아래로 나가면 위치를 되돌리고 바깥쪽 속도를 지운다.
        static void HardClamp(Character boss, Rigidbody body, Vector3 center, float r, float maxY)
        {
            Vector3 before = boss.transform.position;
            Vector3 after = MountainSkillCommon.ClampInside(before, center, r);
            // Outside means ClampInside moved the point. Separately, more than 0.5 m below the
            // arena centre height counts as low, and a low boss is lifted to 0.5 m above it.
            bool outside = after != before;
            bool high = after.y > maxY;
            bool low = after.y < center.y - 0.5f;
            if (high) after.y = maxY;
            if (low) after.y = center.y + 0.5f;
            // In-bounds bosses return here without any writes to position or velocity.
            if (!outside && !high && !low) return;

            if (body != null)
            {
                body.position = after;
                Vector3 v = body.velocity;
                if (outside)
                {
                    // The outward direction is taken from the pre-clamp position. Only motion
                    // along it is removed: v=(3,0,0) with outward (1,0,0) becomes zero, while
                    // inward motion such as (-2,0,0) is kept.
                    Vector3 outward = new Vector3(before.x - center.x, 0f, before.z - center.z).normalized;
                    float outwardSpeed = Vector3.Dot(v, outward);
                    if (outwardSpeed > 0f) v -= outward * outwardSpeed;   // 바깥쪽 성분만 제거
                }
                // Vertical speed is zeroed only when it would carry the boss further past the
                // limit it broke.
                if (high && v.y > 0f) v.y = 0f;
                if (low && v.y < 0f) v.y = 0f;
                body.velocity = v;
            }
            boss.transform.position = after;
        }

        // JSON에 양수로 지정된 비행 파라미터만 덮어쓴다. 원래 값은 로그로 남긴다.
        static void ApplyFlightOverrides(Character boss, Dictionary<string, object> p)
        {
            BaseAI ai = boss.GetComponent<BaseAI>();
            if (ai == null) return;
            MonsterAI mai = ai as MonsterAI;
            // Logs the prefab's original flight values before any override, so the defaults can be
            // compared with the JSON.
            Plugin.Log.LogInfo($"[Rift] 모더 비행 AI 원래 값: randomFly={ai.m_randomFly} flyAlt={ai.m_flyAltitudeMin:F1}~{ai.m_flyAltitudeMax:F1} maxLandAlt={ai.m_maxLandAltitude:F1} air={ai.m_airDuration:F1}s ground={ai.m_groundDuration:F1}s takeoff={ai.m_takeoffTime:F1}s randomMoveRange={ai.m_randomMoveRange:F1} circleDist={(mai != null ? mai.m_circleTargetDistance.ToString("F1") : "-")}");
            float v;
            // A missing key returns 0, and zero or negative values keep the original, so only
            // positive JSON values override.
            if ((v = (float)RiftJson.GetNum(p, "flyAltitudeMin", 0)) > 0f) ai.m_flyAltitudeMin = v;
            if ((v = (float)RiftJson.GetNum(p, "flyAltitudeMax", 0)) > 0f) ai.m_flyAltitudeMax = v;
            if ((v = (float)RiftJson.GetNum(p, "maxLandAltitude", 0)) > 0f) ai.m_maxLandAltitude = v;
            if ((v = (float)RiftJson.GetNum(p, "airDuration", 0)) > 0f) ai.m_airDuration = v;
            if ((v = (float)RiftJson.GetNum(p, "groundDuration", 0)) > 0f) ai.m_groundDuration = v;
            if ((v = (float)RiftJson.GetNum(p, "randomMoveRange", 0)) > 0f) ai.m_randomMoveRange = v;
            // circleTargetDistance exists only on MonsterAI, so it is skipped for other BaseAI
            // types.
            if (mai != null && (v = (float)RiftJson.GetNum(p, "circleTargetDistance", 0)) > 0f) mai.m_circleTargetDistance = v;
        }
    }

    // brood sac — eggs planted around the players that hatch into monsters after a countdown unless destroyed.
    // The egg count is multiplied by the number of players in the arena.
    internal static class BroodSacSkill
    {
        const string EggPrefab = "SeekerEgg";
        /// <summary>
        /// Static, so the missing-prefab warning is logged once for as long as the field lives, not
        /// once per cast.
        /// </summary>
        static bool _warnedMissing;
        /// <summary>
        /// Shared 0.2 s poll wait for the countdown loop.
        /// </summary>
        static readonly WaitForSeconds Poll = new WaitForSeconds(0.2f);

        internal static IEnumerator RunOnce(BossPhaseController owner, Character boss, Dictionary<string, object> p,
            float arenaCheckRadius, double stopAtHpPercent)
        {
            // At least one egg per player.
            int eggCount = Mathf.Max(1, RiftJson.GetInt(p, "eggCount", 4));
            float eggDistanceMin = (float)RiftJson.GetNum(p, "eggDistanceMin", 8);
            // The max distance and max separation are raised to their minimums if configured
            // lower, so Random.Range never gets a reversed range.
            float eggDistanceMax = Mathf.Max(eggDistanceMin, (float)RiftJson.GetNum(p, "eggDistanceMax", 15));
            float eggSeparationMin = (float)RiftJson.GetNum(p, "eggSeparationMin", 6);
            float eggSeparationMax = Mathf.Max(eggSeparationMin, (float)RiftJson.GetNum(p, "eggSeparationMax", 10));
            float wallMargin = (float)RiftJson.GetNum(p, "wallMargin", 2);
            // Countdown is at least 1 s and the health multiplier at least 0.1.
            float countdown = Mathf.Max(1f, (float)RiftJson.GetNum(p, "countdownSeconds", 12));
            float healthMult = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "healthMultiplier", 2));
            string hatchName = RiftJson.GetStr(p, "hatchPrefab", "SeekerBrute");
            int monsterLevel = RiftJson.GetInt(p, "monsterLevel", 3);

            // Checked before anything spawns, and again on every countdown poll.
            if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;

            ZNetView nview = boss.GetComponent<ZNetView>();
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            List<Player> players = MistSkillCommon.ArenaPlayers(boss, arena, arenaCheckRadius);
            // PlaceEggs picks anchors by indexing this list, so it needs at least one player.
            if (players.Count == 0) yield break;

            int playerN = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
            int baseEggs = eggCount;

            // Example: 4 eggs and 3 players give 12. A player count of 0 makes eggCount 0, so no
            // eggs are placed and every loop below does nothing.
            eggCount *= playerN;
            Plugin.Log.LogInfo($"[Rift] 알주머니 개수: N={playerN}, {baseEggs} -> {eggCount}");

            // Both prefabs must resolve. If either is missing, the cast ends before anything is
            // spawned.
            GameObject eggPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(EggPrefab) : null;
            GameObject hatchPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hatchName) : null;
            if (eggPrefab == null || hatchPrefab == null)
            {
                if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    Plugin.Log.LogWarning($"[Rift] 알주머니 부화 건너뜀: 프리팹 없음 (알 {EggPrefab}={eggPrefab != null}, 부화 {hatchName}={hatchPrefab != null})");
                }
                yield break;
            }

            Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
            // Without an arena, eggs centre on the boss with a 25 m radius.
            float floorRadius = arena != null ? arena.FloorRadius : 25f;
            float y = PlainsSkillCommon.FloorY(arena, boss);
            Vector3 flatCenter = new Vector3(center.x, y, center.z);
            // Example: floor radius 25 and wallMargin 2 give 23. The limit never drops below 3 m.
            float limit = Mathf.Max(3f, floorRadius - wallMargin);

            List<Vector3> positions = PlaceEggs(players, flatCenter, limit, eggCount,
                eggDistanceMin, eggDistanceMax, eggSeparationMin, eggSeparationMax);

            // Parallel per-egg arrays hold the spawned object, its effect id, and whether it has
            // already broken or hatched.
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
                    eggs[i] = SpawnEgg(eggPrefab, positions[i], healthMult);
                    // An egg that failed to spawn is marked done, but its id is set, so the
                    // finally block still sends it an end event.
                    if (eggs[i] == null) { done[i] = true; continue; }
                    // The countdown is sent with the start event as its value.
                    MistSkillCommon.Evt(nview, ids[i], MistSkillCommon.EggStart, positions[i], countdown);
                }

                // countdown — eggs destroyed in the meantime are marked broken
                while (Time.time - start < countdown)
                {
                    // Leaving here runs the finally block, which removes every egg still standing.
                    if (!MistSkillCommon.CanRun(boss, stopAtHpPercent)) yield break;
                    for (int i = 0; i < eggCount; i++)
                    {
                        // Each egg is tested every 0.2 s poll and broken at most once, since it is
                        // marked done.
                        if (done[i] || Alive(eggs[i])) continue;
                        // A player or defense touched it and broke it.
                        done[i] = true;
                        MistSkillCommon.Evt(nview, ids[i], MistSkillCommon.EggBreak, positions[i], 0f);
                    }
                    yield return Poll;
                }

                // hatch every egg still standing
                for (int i = 0; i < eggCount; i++)
                {
                    if (done[i]) continue;
                    done[i] = true;
                    // An egg that died after the last poll breaks instead of hatching.
                    if (!Alive(eggs[i]))
                    {
                        MistSkillCommon.Evt(nview, ids[i], MistSkillCommon.EggBreak, positions[i], 0f);
                        continue;
                    }

                    MistSkillCommon.Evt(nview, ids[i], MistSkillCommon.EggHatch, positions[i], 0f);
                    // When the arena is already destroyed, the hatch event is sent but no monster
                    // spawns.
                    if (arena != null && arena.IsDestroyed) continue;
                    if (MistMinionSpawn.Spawn(hatchPrefab, boss, nview, arena, monsterLevel,
                            positions[i], false, y) == null)
                        Plugin.Log.LogWarning($"[Rift] 알 부화 몬스터 소환 실패: {hatchName}");
                }
            }
            finally
            {
                // The view is fetched again because the boss may be gone by the time cleanup runs.
                ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
                for (int i = 0; i < eggCount; i++)
                {
                    // Every remaining egg object is destroyed over the network, including eggs
                    // that hatched. The final EggBreak with value 1 goes to every assigned id, and
                    // an id of 0 marks an egg the spawn loop never reached.
                    if (eggs[i] != null) ArenaLifecycleComponent.DestroyNet(eggs[i].GetComponent<ZNetView>());
                    if (ids[i] != 0) MistSkillCommon.Evt(view, ids[i], MistSkillCommon.EggBreak, positions[i], 1f);
                }
            }
        }

        // Each egg goes at a random distance from a random player, kept away from all players and from other eggs.
        static List<Vector3> PlaceEggs(List<Player> players, Vector3 arenaCenter, float limit, int count,
            float distMin, float distMax, float sepMin, float sepMax)
        {
            // Eggs placed earlier count toward the separation of later ones.
            List<Vector3> placed = new List<Vector3>();
            for (int i = 0; i < count; i++)
            {
                // Each egg draws its own separation between sepMin and sepMax.
                float sep = Random.Range(sepMin, sepMax);
                Vector3 best = arenaCenter;
                float bestScore = float.MinValue;
                // Up to 80 candidates are tried, and the first that satisfies both distance rules
                // wins.
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    Vector3 anchor = players[Random.Range(0, players.Count)].transform.position;
                    float ang = Random.value * Mathf.PI * 2f;
                    float dist = Random.Range(distMin, distMax);
                    // Candidates sit at the arena floor height.
                    Vector3 cand = new Vector3(anchor.x + Mathf.Cos(ang) * dist, arenaCenter.y,
                                               anchor.z + Mathf.Sin(ang) * dist);
                    // Clamping into the limit can pull a candidate back toward players, which is
                    // why distances are measured after the clamp.
                    cand = MountainSkillCommon.ClampInside(cand, arenaCenter, limit);

                    float nearestPlayer = float.MaxValue;
                    foreach (Player pl in players)
                        nearestPlayer = Mathf.Min(nearestPlayer, SwampSkillCommon.Horizontal(cand, pl.transform.position));
                    float nearestEgg = float.MaxValue;
                    foreach (Vector3 e in placed)
                        nearestEgg = Mathf.Min(nearestEgg, SwampSkillCommon.Horizontal(cand, e));

                    // For the first egg nearestEgg stays at MaxValue, so only the player distance
                    // matters.
                    if (nearestPlayer >= distMin && nearestEgg >= sep)
                    {
                        best = cand;
                        break;
                    }
                    // Don't give up — prefer the spot with the least shortfall.
                    float shortfall = Mathf.Min(0f, nearestPlayer - distMin) + Mathf.Min(0f, nearestEgg - sep);
                    if (shortfall > bestScore) { best = cand; bestScore = shortfall; }
                }
                placed.Add(best);
            }
            return placed;
        }

        static GameObject SpawnEgg(GameObject prefab, Vector3 pos, float mult)
        {
            GameObject egg = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            DropOnDestroyed drop = egg.GetComponent<DropOnDestroyed>();
            if (drop != null && drop.m_dropWhenDestroyed != null)
            {
                // Drops are emptied so destroyed eggs give no loot.
                drop.m_dropWhenDestroyed.m_drops.Clear();
                drop.m_dropWhenDestroyed.m_dropMin = 0;
                drop.m_dropWhenDestroyed.m_dropMax = 0;
                drop.m_dropWhenDestroyed.m_dropChance = 0f;
            }

            // 알의 체력은 붙은 컴포넌트(Character/Destructible/WearNTear)에 따라 다른 곳에 있으므로 그 컴포넌트에 곱한다.
            ZNetView view = egg.GetComponent<ZNetView>();
            // ZDO writes are skipped when the view is missing or invalid.
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            Character ch = egg.GetComponent<Character>();
            Destructible des = egg.GetComponent<Destructible>();
            WearNTear wnt = egg.GetComponent<WearNTear>();
            if (ch != null)
            {
                // Character takes priority over Destructible, then WearNTear. Example: 100 max
                // health with mult 2 gives 200, then health is refilled to the new max.
                ch.SetMaxHealth(ch.GetMaxHealth() * mult);
                ch.SetHealth(ch.GetMaxHealth());
            }
            else if (des != null)
            {
                des.m_health *= mult;
                // Clearing spawnWhenDestroyed means breaking the egg spawns nothing extra.
                des.m_spawnWhenDestroyed = null;
                // Written to the ZDO because Alive reads a Destructible or WearNTear egg's health
                // from there.
                zdo?.Set(ZDOVars.s_health, des.m_health);
            }
            else if (wnt != null)
            {
                wnt.m_health *= mult;
                zdo?.Set(ZDOVars.s_health, wnt.m_health);
            }
            else Plugin.Log.LogWarning($"[Rift] 알 {prefab.name}에 Character/Destructible/WearNTear가 없어 체력을 조정하지 못함");

            return egg;
        }

        // Character: checks death and health. Destructible/WearNTear: checks the health stored in the ZDO.
        static bool Alive(GameObject egg)
        {
            // Also catches a destroyed Unity object, which compares equal to null.
            if (egg == null) return false;
            ZNetView view = egg.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            Character ch = egg.GetComponent<Character>();
            if (ch != null) return !ch.IsDead() && ch.GetHealth() > 0f;
            // With no Character, Destructible or WearNTear, the egg counts as alive for as long as
            // its view is valid.
            if (egg.GetComponent<Destructible>() == null && egg.GetComponent<WearNTear>() == null) return true;
            ZDO zdo = view.GetZDO();
            // A missing ZDO counts as alive, and an absent health key reads as 1.
            return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }
    }
    // 묶인 사슬: 두 플레이어를 사슬로 잇는다. 사슬이 보스를 가로지르는 동안 충전되고,
    // 가득 차면 보스가 약해지고 비틀거린다. 너무 오래 늘어나면 끊기고, 제한 시간이 지나면 폭발해 둘 다 피해를 입는다.
    internal static class ChainedBondSkill
    {
        /// <summary>
        /// Step for the form and main loops. Both count time in these steps rather than reading
        /// Time.time.
        /// </summary>
        const float Tick = 0.1f;

        internal static IEnumerator Run(BossPhaseController owner, Character boss, ZNetView nview,
            ArenaLifecycleComponent arena, ChainedBondConfig cfg)
        {
            List<Player> pair = PlainsSkillCommon.Pair(arena);
            // Without a pair the skill ends before any taunt or event.
            if (pair == null) yield break;

            PlainsSkillCommon.Taunt(boss, "rift_taunt_chain");

            try
            {
                // The connect effect is anchored at the first player and carries MaxLength as its
                // value.
                PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainConnect, pair[0].transform.position, (float)cfg.MaxLength);
                Plugin.Log.LogInfo($"[Rift] 묶인 사슬 시작: 최대 길이 {cfg.MaxLength}m, 제한 {cfg.DurationSeconds}s, 충전 {cfg.ChargeSeconds}s");

                // 사슬이 이어지는 준비 시간
                for (float t = 0; t < cfg.FormSeconds; t += Tick)
                {
                    // Form phase that checks death, ownership and the arena every tick before
                    // charging starts.
                    yield return new WaitForSeconds(Tick);
                    if (boss == null || boss.IsDead() || nview == null || !nview.IsOwner()) yield break;
                    if (arena == null) yield break;
                }

                float elapsed = 0;
                float over = 0;           // 최대 길이를 넘은 채 지난 시간
                float charge = 0;         // 보스를 가로지른 누적 시간
                float sendT = 0;          // 진행 표시 전송 간격
                // Charging needs at least 0.5 s.
                float chargeNeed = Mathf.Max(0.5f, (float)cfg.ChargeSeconds);

                // elapsed grows by Tick per wake-up, and each wait is at least Tick, so the real
                // duration is never shorter than DurationSeconds.
                while (elapsed < cfg.DurationSeconds)
                {
                    yield return new WaitForSeconds(Tick);
                    if (boss == null || boss.IsDead() || nview == null || !nview.IsOwner()) yield break;
                    if (arena == null) yield break;

                    // The pair is re-read every tick, and the skill ends if it disappears.
                    pair = PlainsSkillCommon.Pair(arena);
                    if (pair == null) yield break;

                    elapsed += Tick;
                    Vector3 a = pair[0].transform.position, b = pair[1].transform.position;
                    // Length is horizontal, so height differences between the players are ignored.
                    float length = SwampSkillCommon.Horizontal(a, b);

                    // over resets the moment the chain is back within MaxLength, so the grace must
                    // be exceeded without a break. Example: a 1 s grace needs about 10 straight
                    // ticks over length.
                    over = length > cfg.MaxLength ? over + Tick : 0;
                    if (over >= cfg.SnapGraceSeconds)
                    {
                        Plugin.Log.LogInfo("[Rift] 묶인 사슬 실패 - 사슬 끊김");
                        PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainSnap, (a + b) * 0.5f, 0);
                        Damage(boss, nview, pair, cfg.SnapDamagePercent);
                        yield break;
                    }

                    // Charge grows only while the chain is at least MinCrossLength and the boss is
                    // within BossHitRadius of the segment. It never decreases.
                    if (length >= cfg.MinCrossLength && DistanceToSegment(boss.transform.position, a, b) <= cfg.BossHitRadius)
                        charge += Tick;

                    sendT += Tick;
                    // Progress is sent about every 0.2 s, meaning every second tick.
                    if (sendT >= 0.2f)
                    {
                        sendT = 0;
                        // Stretch is length over MaxLength, with the divisor at least 1: 9 m of 12
                        // m sends 0.75. The charge bar is clamped to 0–1.
                        PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainStretch, Vector3.zero, length / Mathf.Max(1f, (float)cfg.MaxLength));
                        PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChargeBar, Vector3.zero, Mathf.Clamp01(charge / chargeNeed));
                    }

                    if (charge >= chargeNeed)
                    {
                        // Waits for Success, including the stagger, so the chain end event in
                        // finally comes after it.
                        yield return Success(boss, nview, cfg);
                        yield break;
                    }
                }

                // 제한 시간 안에 충전하지 못하면 사슬이 폭발한다
                pair = PlainsSkillCommon.Pair(arena);
                // If the pair is gone at timeout, there is no explosion and no damage.
                if (pair == null) yield break;
                Plugin.Log.LogInfo("[Rift] 묶인 사슬 실패 - 사슬 폭발");
                PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainExplode, (pair[0].transform.position + pair[1].transform.position) * 0.5f, 0);
                Damage(boss, nview, pair, cfg.FailDamagePercent);
            }
            finally
            {
                // 어떻게 끝나든 사슬 연출을 지운다
                if (nview != null && nview.IsValid()) PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainEnd, Vector3.zero, 0);
            }
        }

        static IEnumerator Success(Character boss, ZNetView nview, ChainedBondConfig cfg)
        {
            Plugin.Log.LogInfo("[Rift] 묶인 사슬 성공");
            PlainsSkillCommon.DuoEvt(nview, 0, PlainsFxKind.DuoChainSuccess, boss.transform.position, 0);
            // Vulnerability is applied first, then the coroutine stays inside the stagger until it
            // finishes.
            PlainsSkillCommon.ApplyVuln(nview, cfg.VulnSeconds, cfg.VulnPercent);
            yield return PlainsSkillCommon.StaggerBoss(boss, (float)cfg.StaggerSeconds);
        }

        /// <summary>
        /// percent is given as a whole number and passed as a fraction: 25 becomes 0.25. Null or
        /// dead players are skipped.
        /// </summary>
        static void Damage(Character boss, ZNetView nview, List<Player> pair, double percent)
        {
            foreach (Player pl in pair)
                if (pl != null && !pl.IsDead()) SwampSkillCommon.Hit(boss, nview, pl, percent / 100.0);
        }

        // 수평면에서 점 p와 선분 a-b 사이의 거리
        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Works in the XZ plane only.
            Vector2 ap = new Vector2(p.x - a.x, p.z - a.z);
            Vector2 d = new Vector2(b.x - a.x, b.z - a.z);
            float len2 = d.sqrMagnitude;
            // t is clamped to 0–1, so the nearest point stays on the segment. A near-zero segment
            // measures to a. Example: a=(0,0), b=(10,0), p=(4,3) gives t=0.4 and distance 3, while
            // p=(-3,4) gives t=0 and distance 5.
            float t = len2 > 0.0001f ? Mathf.Clamp01(Vector2.Dot(ap, d) / len2) : 0f;
            return (ap - d * t).magnitude;
        }
    }
}
