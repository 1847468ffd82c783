using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills
{
    /// <summary>
    /// Witch lights followed by a drifting damaging cloud under the veil fog; lights can also be
    /// run on their own. The lights are zones in owner.Lights that spore clouds claim.
    /// </summary>
    internal static class WispVeilSkill
    {
        private const int EventLight = 1;
        private const int EventRemove = 2;
        private const int EventFogBegin = 10;
        private const int EventFogPeak = 11;
        private const int EventCloudEnd = 12;

        /// <summary>
        /// Shows the lights first, then sends a cloud along a path centered on the boss. Light ids
        /// are kept in ids so the finally can remove any lights still alive if the coroutine is
        /// stopped or breaks early.
        /// </summary>
        internal static IEnumerator RunOnce(
            BossPhaseController owner,
            Character boss,
            Dictionary<string, object> p,
            float arenaCheckRadius,
            double stopAtHpPercent,
            System.Func<bool> keepLightsAlive = null,
            int cloudTotal = 0)
        {
            var lightDelay = (float)RiftJson.GetNum(p, "lightDelay", 5.0);
            var lightLife = (float)RiftJson.GetNum(p, "lightLifeSeconds", 10.0);
            var lightCount = LightCount(p, cloudTotal);
            var lightSpawnRadius = (float)RiftJson.GetNum(p, "lightSpawnRadiusFromBoss", 8.0);
            var lightRadius = (float)RiftJson.GetNum(p, "lightRadius", 2.5);
            var localHoldSeconds = (float)RiftJson.GetNum(p, "lightLocalHoldSeconds", 6.0);
            var localHoldMode = RiftJson.GetStr(p, "lightLocalHoldMode", "pin");
            var localHoldSnapDistance = (float)RiftJson.GetNum(p, "lightLocalHoldSnapDistance", 0.5);
            var cloudDelay = (float)RiftJson.GetNum(p, "cloudDelay", 5.0);
            var pathLength = (float)RiftJson.GetNum(p, "cloudPathLengthMeters", 20.0);
            var speed = (float)RiftJson.GetNum(p, "cloudSpeed", 2.0);
            var cloudWidthInner = (float)RiftJson.GetNum(p, "cloudWidthInnerMeters", 2.0);
            var cloudWidthOuter = (float)RiftJson.GetNum(p, "cloudWidthOuterMeters", 6.0);
            var cloudHitLimit = RiftJson.GetInt(p, "cloudHitLimit", 99);
            var cloudDamage = RiftJson.GetNum(p, "cloudDamagePercentOfMaxHealth", 0.2);
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                yield break;
            var nview = boss.GetComponent<ZNetView>();
            var ids = new List<int>();
            try
            {
                if (lightCount > 0)
                {
                    PlainsSkillCommon.Taunt(boss, "rift_taunt_witchlight");
                    var arenaPos = MountainSkillCommon.FindArena(boss.transform.position);
                    var floorY = arenaPos != null ? arenaPos.transform.position.y : boss.transform.position.y;
                    var spawnCenter = new Vector3(
                        boss.transform.position.x, floorY, boss.transform.position.z);
                    var pos = new List<Vector3>();
                    for (var i = 0; i < lightCount; i++)
                    {
                        var angle = Random.value * Mathf.PI * 2f;
                        // Taking the square root of a uniform random value gives an even spread
                        // over the disk area, instead of points bunched near the center.
                        var radius = Mathf.Sqrt(Random.value) * lightSpawnRadius;
                        // Lights stand on the floor, where the spore clouds move and claim them.
                        pos.Add(spawnCenter + new Vector3(
                            Mathf.Cos(angle) * radius,
                            0f,
                            Mathf.Sin(angle) * radius));
                    }
                    // The hold is started on the owner rather than awaited here, so it runs in
                    // parallel with the light delay.
                    if (localHoldSeconds > 0f)
                    {
                        owner.StartCoroutine(BossAnchor.Hold(
                            owner, boss, spawnCenter, localHoldSeconds,
                            localHoldMode, localHoldSnapDistance));
                    }
                    var cast = SwampSkillCommon.BeginCast(
                        boss, RiftJson.GetStr(p, "lightsCastTrigger", "roar"));
                    try
                    {
                        yield return new WaitForSeconds(lightDelay);
                    }
                    finally
                    {
                        SwampSkillCommon.EndCast(cast);
                    }
                    // If keepLightsAlive returns false after the cast, the routine ends before any
                    // light is spawned.
                    if (boss == null || boss.IsDead()
                        || boss.GetHealthPercentage() <= stopAtHpPercent
                        || (keepLightsAlive != null && !keepLightsAlive()))
                        yield break;
                    for (int i = 0; i < pos.Count; i++)
                        AddLight(owner, nview, pos[i], lightRadius, ids, lightLife);
                    for (var lightEnd = Time.time + lightLife; Time.time < lightEnd;)
                    {
                        yield return null;
                        if (boss == null || boss.IsDead()
                            || boss.GetHealthPercentage() <= stopAtHpPercent
                            || (keepLightsAlive != null && !keepLightsAlive()))
                            break;
                    }
                    foreach (var id in ids)
                    {
                        owner.Lights.Remove(id);
                        MistSkillCommon.Evt(nview, id, EventRemove, Vector3.zero, 0f);
                    }
                    // The list is cleared after the explicit removal so the finally does not send
                    // remove events for these ids a second time.
                    ids.Clear();
                    if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                        yield break;
                }
                // The veil fog rises over the cloud delay and peaks when the cloud sets off.
                MistSkillCommon.Evt(nview, 0, EventFogBegin, boss.transform.position, Mathf.Max(0.5f, cloudDelay));
                if (cloudDelay > 0f)
                    yield return new WaitForSeconds(cloudDelay);
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                    yield break;
                var dir = boss.transform.forward;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f)
                    dir = Vector3.forward;
                dir.Normalize();
                var bossPos = boss.transform.position;
                var floorCenter = new Vector3(bossPos.x, bossPos.y, bossPos.z);
                // The path starts half its length behind the boss, so the cloud passes through the
                // boss position at its midpoint. With the defaults, it starts 10 m back along the
                // facing direction.
                var cloudStart = floorCenter - dir * (pathLength / 2f);
                var arenaCloud = MountainSkillCommon.FindArena(boss.transform.position);
                MistSkillCommon.Evt(nview, 0, EventFogPeak, floorCenter, 0f);
                // Travel time plus a 1 s margin. With the defaults that is 20 / 2 + 1 = 11 s. The
                // speed is floored at 0.1 m/s so the loop always ends.
                speed = Mathf.Max(0.1f, speed);
                var duration = pathLength / speed + 1f;
                var startTime = Time.time;
                var end = startTime + duration;
                var hit = new HashSet<long>();
                while (Time.time < end)
                {
                    var front = cloudStart + dir * Mathf.Min(pathLength, speed * (Time.time - startTime));
                    if (hit.Count < cloudHitLimit)
                        HitCloud(boss, nview, MistSkillCommon.ArenaPlayers(boss, arenaCloud, arenaCheckRadius), front, dir,
                            cloudWidthInner, cloudWidthOuter, cloudDamage, cloudHitLimit, hit);
                    yield return null;
                    if (boss == null || boss.IsDead())
                        break;
                }
            }
            finally
            {
                foreach (var id in ids)
                {
                    owner.Lights.Remove(id);
                    if (boss != null)
                        MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), id, EventRemove, Vector3.zero, 0f);
                }
                // The cloud-end event is always sent while the boss exists, even if no cloud was
                // ever started.
                if (boss != null)
                    MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), 0, EventCloudEnd, Vector3.zero, 0f);
            }
        }

        /// <summary>
        /// Spawns lights immediately, with no cast or delay, and removes them after lightLife or
        /// once keepLightsAlive returns false.
        /// </summary>
        internal static IEnumerator RunLightsOnly(
            BossPhaseController owner,
            Character boss,
            Dictionary<string, object> p,
            float arenaCheckRadius,
            double stopAtHpPercent,
            System.Func<bool> keepLightsAlive,
            int cloudTotal = 0)
        {
            var lightLife = (float)RiftJson.GetNum(p, "lightLifeSeconds", 10.0);
            var lightCount = LightCount(p, cloudTotal);
            var lightSpawnRadius = (float)RiftJson.GetNum(p, "lightSpawnRadiusFromBoss", 8.0);
            var lightRadius = (float)RiftJson.GetNum(p, "lightRadius", 2.5);
            if (lightCount <= 0 || boss == null || boss.IsDead()
                || boss.GetHealthPercentage() <= stopAtHpPercent)
                yield break;
            var nview = boss.GetComponent<ZNetView>();
            var ids = new List<int>();
            var arenaPos = MountainSkillCommon.FindArena(boss.transform.position);
            var floorY = arenaPos != null ? arenaPos.transform.position.y : boss.transform.position.y;
            var spawnCenter = new Vector3(
                boss.transform.position.x, floorY, boss.transform.position.z);
            for (var i = 0; i < lightCount; i++)
            {
                var angle = Random.value * Mathf.PI * 2f;
                var radius = Mathf.Sqrt(Random.value) * lightSpawnRadius;
                AddLight(owner, nview,
                    spawnCenter + new Vector3(
                        Mathf.Cos(angle) * radius,
                        0f,
                        Mathf.Sin(angle) * radius),
                    lightRadius, ids, lightLife);
            }
            // Lights are added before this try, so they can only be removed here once spawning has
            // finished.
            try
            {
                for (var lightEnd = Time.time + lightLife; Time.time < lightEnd;)
                {
                    yield return null;
                    if (boss == null || boss.IsDead()
                        || boss.GetHealthPercentage() <= stopAtHpPercent
                        || (keepLightsAlive != null && !keepLightsAlive()))
                        break;
                }
                foreach (var id in ids)
                {
                    owner.Lights.Remove(id);
                    MistSkillCommon.Evt(nview, id, EventRemove, Vector3.zero, 0f);
                }
                ids.Clear();
            }
            finally
            {
                foreach (var id in ids)
                {
                    owner.Lights.Remove(id);
                    if (boss != null)
                        MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), id, EventRemove, Vector3.zero, 0f);
                }
            }
        }

        /// <summary>
        /// One light per spore cloud of the batch, so every cloud can be bound; lightCount when the
        /// caller gives no total.
        /// </summary>
        private static int LightCount(Dictionary<string, object> p, int cloudTotal)
            => cloudTotal > 0 ? cloudTotal : Mathf.Max(0, RiftJson.GetInt(p, "lightCount", 3));

        /// <summary>
        /// Registers a light zone (claimable by clouds until its life plus 1 s) and shows it on every
        /// peer; the id goes into ids for removal.
        /// </summary>
        private static void AddLight(BossPhaseController owner, ZNetView nview, Vector3 pos, float radius,
            List<int> ids, float life)
        {
            int id = MistSkillCommon.NextId();
            ids.Add(id);
            owner.Lights.Add(id, pos, radius, Time.time + life + 1f);
            MistSkillCommon.Evt(nview, id, EventLight, pos, radius);
        }

        /// <summary>
        /// The cloud is a band across the path at front: players within half the inner width of it
        /// take the full hit, within half the outer width half of it. Each player is hit once per
        /// cloud, and no more than hitLimit players in all.
        /// </summary>
        private static void HitCloud(Character boss, ZNetView nview, List<Player> players, Vector3 front, Vector3 dir,
            float inner, float outer, double damage, int hitLimit, HashSet<long> hit)
        {
            foreach (var player in players)
            {
                if (hit.Count >= hitLimit) return;
                if (player == null || player.IsDead() || hit.Contains(player.GetPlayerID())) continue;
                var d = player.transform.position - front;
                d.y = 0f;
                float along = Mathf.Abs(Vector3.Dot(d, dir));
                if (along > outer * 0.5f) continue;
                hit.Add(player.GetPlayerID());
                SwampSkillCommon.Hit(boss, nview, player, along <= inner * 0.5f ? damage : damage * 0.5);
            }
        }
    }
}
