/*
 * Runs witch-light and spore-cloud attacks for a boss as coroutines. RunOnce holds the boss and
 * casts, then spawns lights around it and keeps them for their lifetime or until keepLightsAlive
 * turns false. After removing them, it sends one cloud along the boss's facing and ticks it
 * through owner.Mist every frame. RunLightsOnly spawns lights at once, with no cast or cloud.
 * Spawned light ids are tracked in a list so that both normal removal and the finally blocks clear
 * owner.Lights and broadcast a removal event for them.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
namespace Rift.Boss.Skills
{
    internal static class WispVeilSkill
    {
        /// <summary>
        /// Event code sent for each light id when that light is removed.
        /// </summary>
        private const int EventRemove = 2;
        /// <summary>
        /// Event code sent with id 0 when the cloud phase ends.
        /// </summary>
        private const int EventCloudEnd = 12;

        /// <summary>
        /// stopAtHpPercent is compared against GetHealthPercentage at each checkpoint.
        /// keepLightsAlive may be null, in which case lights last their full lifetime.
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
            var lightCount = ((IntRange)MountainSkillCommon.NumRange(p, "lightCount", 3.0)).Pick();
            // At least one light per spore cloud of the batch, so every cloud can be bound.
            if (cloudTotal > lightCount) lightCount = cloudTotal;
            var lightSpawnRadius = (float)RiftJson.GetNum(p, "lightSpawnRadiusFromBoss", 8.0);
            var lightHeight = (float)RiftJson.GetNum(p, "lightHeightFromBoss", 3.0);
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
            // Stops before any effect if the boss is already gone, dead or at the stop threshold.
            if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                yield break;
            var nview = boss.GetComponent<ZNetView>();
            var ids = new List<int>();
            try
            {
                // With lightCount 0 the light phase is skipped, and the cloud follows after
                // cloudDelay.
                if (lightCount > 0)
                {
                    PlainsSkillCommon.Taunt(boss, "rift_taunt_witchlight");
                    var lightPrefabName = RiftJson.GetStr(p, "witchLightPrefab", "vfx_magicmissile_light");
                    var lightRaw = RiftJson.GetMap(p, "witchLightStatus");
                    var lightMap = lightRaw != null ? lightRaw : new Dictionary<string, object>();
                    // When p holds a witchLightStatus map, the name key is written into that map
                    // itself.
                    lightMap["name"] = RiftJson.GetStr(p, "witchLightStatusName", "RiftWitchLight");
                    var lightStatus = MountainSkillCommon.BuildStatus(
                        lightMap, "rift_temp_witchlight", lightPrefabName, null);
                    var arena = MountainSkillCommon.FindArena(boss.transform.position);
                    var floorY = arena != null ? arena.transform.position.y : boss.transform.position.y;
                    var spawnCenter = new Vector3(
                        boss.transform.position.x, floorY, boss.transform.position.z);
                    var pos = new List<Vector3>();
                    var rots = new List<Quaternion>();
                    // The square root of a uniform value spreads lights evenly over the disc
                    // instead of bunching them at the centre: 0.25 gives half of lightSpawnRadius,
                    // 4 m with the default 8. Heights are lightHeight above the arena floor, or
                    // above the boss's height when there is no arena.
                    for (var i = 0; i < lightCount; i++)
                    {
                        var angle = Random.value * Mathf.PI * 2f;
                        var radius = Mathf.Sqrt(Random.value) * lightSpawnRadius;
                        pos.Add(spawnCenter + new Vector3(
                            Mathf.Cos(angle) * radius,
                            lightHeight,
                            Mathf.Sin(angle) * radius));
                        rots.Add(Quaternion.Euler(0f, Random.value * 360f, 0f));
                    }
                    // The hold runs as its own coroutine; RunOnce never stops it, even when it
                    // exits early.
                    if (localHoldSeconds > 0f)
                    {
                        owner.StartCoroutine(BossAnchor.Hold(
                            owner, boss, spawnCenter, localHoldSeconds,
                            localHoldMode, localHoldSnapDistance));
                    }
                    // Positions are picked before the cast, so boss movement during lightDelay
                    // does not shift where the lights appear.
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
                    // Checked once after the cast; exiting here happens before any light is
                    // spawned, so ids is still empty for the finally.
                    if (boss == null || boss.IsDead()
                        || boss.GetHealthPercentage() <= stopAtHpPercent
                        || (keepLightsAlive != null && !keepLightsAlive()))
                        yield break;
                    for (int i = 0; i < pos.Count; i++)
                        MountainSkillCommon.AddLight(owner, nview, lightPrefabName, lightStatus,
                            pos[i], rots[i], ids, lightLife, 0f);
                    // Checked every frame; leaving early only shortens the lifetime, and the
                    // removal below still runs.
                    for (var lightEnd = Time.time + lightLife; Time.time < lightEnd;)
                    {
                        yield return null;
                        if (boss == null || boss.IsDead()
                            || boss.GetHealthPercentage() <= stopAtHpPercent
                            || (keepLightsAlive != null && !keepLightsAlive()))
                            break;
                    }
                    // ids is cleared after removal so the finally does not remove or announce the
                    // same lights a second time.
                    foreach (var id in ids)
                    {
                        owner.Lights.Remove(id);
                        MistSkillCommon.Evt(nview, id, EventRemove, Vector3.zero, 0f);
                    }
                    ids.Clear();
                    if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                        yield break;
                }
                if (cloudDelay > 0f)
                    yield return new WaitForSeconds(cloudDelay);
                if (boss == null || boss.IsDead() || boss.GetHealthPercentage() <= stopAtHpPercent)
                    yield break;
                // The sweep follows the boss's horizontal facing; if the boss faces almost
                // straight up or down, world forward is used.
                var dir = boss.transform.forward;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f)
                    dir = Vector3.forward;
                dir.Normalize();
                var cloudPrefabName = RiftJson.GetStr(p, "cloudPrefab", "vfx_sapspirit_blast");
                var cloudRaw = RiftJson.GetMap(p, "cloudStatus");
                var cloudMap = cloudRaw != null ? cloudRaw : new Dictionary<string, object>();
                cloudMap["name"] = RiftJson.GetStr(p, "cloudStatusName", "RiftWitchLightCloud");
                MountainSkillCommon.BuildStatus(cloudMap, "rift_temp_wisp_cloud", cloudPrefabName);
                var bossPos = boss.transform.position;
                var floorCenter = new Vector3(bossPos.x, bossPos.y, bossPos.z);
                // The path is centred on the boss: with the default 20 m length, the cloud starts
                // 10 m behind the boss and travels forward.
                var cloudStart = floorCenter - dir * (pathLength / 2f);
                var arenaCloud = MountainSkillCommon.FindArena(boss.transform.position);
                var cloud = new MistCloudState.Cloud
                {
                    Boss = boss,
                    StatusMap = cloudMap,
                    StatusHash = "rift_temp_wisp_cloud".GetStableHashCode(),
                    PrefabName = cloudPrefabName,
                    Start = cloudStart,
                    Forward = dir,
                    ArenaCenterY = arenaCloud != null ? arenaCloud.transform.position.y : boss.transform.position.y,
                    Length = pathLength,
                    Speed = speed,
                    Width = cloudWidthInner,
                    OuterWidth = cloudWidthOuter,
                    StartTime = Time.time,
                    HitLimit = cloudHitLimit,
                    Damage = cloudDamage
                };
                // The cloud runs for its travel time plus one second, so 20 m at 2 m/s gives 11 s.
                // Tick is called once per frame, before each yield.
                var duration = cloud.Length / cloud.Speed + 1f;
                var end = Time.time + duration;
                while (Time.time < end)
                {
                    owner.Mist.Tick(cloud);
                    yield return null;
                    if (boss == null || boss.IsDead())
                        break;
                }
            }
            finally
            {
                // Only lights not yet removed remain here, for example after disposal during the
                // light lifetime. The cloud-end event is sent whenever the boss exists, even if no
                // cloud was started.
                foreach (var id in ids)
                {
                    owner.Lights.Remove(id);
                    if (boss != null)
                        MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), id, EventRemove, Vector3.zero, 0f);
                }
                if (boss != null)
                    MistSkillCommon.Evt(boss.GetComponent<ZNetView>(), 0, EventCloudEnd, Vector3.zero, 0f);
            }
        }

        /// <summary>
        /// Spawns lights around the boss right away, with no taunt, cast or hold. It returns once
        /// their lifetime passes or keepLightsAlive returns false; no cloud follows.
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
            var lightCount = ((IntRange)MountainSkillCommon.NumRange(p, "lightCount", 3.0)).Pick();
            // At least one light per spore cloud of the batch, so every cloud can be bound.
            if (cloudTotal > lightCount) lightCount = cloudTotal;
            var lightSpawnRadius = (float)RiftJson.GetNum(p, "lightSpawnRadiusFromBoss", 8.0);
            var lightHeight = (float)RiftJson.GetNum(p, "lightHeightFromBoss", 3.0);
            // Unlike RunOnce, a light count of zero ends the coroutine here.
            if (lightCount <= 0 || boss == null || boss.IsDead()
                || boss.GetHealthPercentage() <= stopAtHpPercent)
                yield break;
            var nview = boss.GetComponent<ZNetView>();
            var ids = new List<int>();
            var lightPrefabName = RiftJson.GetStr(p, "witchLightPrefab", "vfx_magicmissile_light");
            var lightRaw = RiftJson.GetMap(p, "witchLightStatus");
            var lightMap = lightRaw != null ? lightRaw : new Dictionary<string, object>();
            lightMap["name"] = RiftJson.GetStr(p, "witchLightStatusName", "RiftWitchLight");
            var lightStatus = MountainSkillCommon.BuildStatus(
                lightMap, "rift_temp_witchlight", lightPrefabName, null);
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            var floorY = arena != null ? arena.transform.position.y : boss.transform.position.y;
            var spawnCenter = new Vector3(
                boss.transform.position.x, floorY, boss.transform.position.z);
            // Uses the same even disc placement as RunOnce, but adds each light as soon as its
            // position is picked.
            for (var i = 0; i < lightCount; i++)
            {
                var angle = Random.value * Mathf.PI * 2f;
                var radius = Mathf.Sqrt(Random.value) * lightSpawnRadius;
                MountainSkillCommon.AddLight(owner, nview, lightPrefabName, lightStatus,
                    spawnCenter + new Vector3(
                        Mathf.Cos(angle) * radius,
                        lightHeight,
                        Mathf.Sin(angle) * radius),
                    Quaternion.Euler(0f, Random.value * 360f, 0f), ids, lightLife, 0f);
            }
            // The try begins only after all lights are spawned, so the finally covers every id
            // recorded before the lifetime wait.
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
    }
}
