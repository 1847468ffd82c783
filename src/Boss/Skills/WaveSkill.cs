/*
 * Provides the shared pieces of the expanding ring wave attacks. Damage tiers are parsed from
 * parameters and looked up by distance. Players the ring has reached are resolved once per wave,
 * nearest first when shadowing is enabled, and take a percentage of their max health. Knockback is
 * sent as routed RPCs to each player's owning client, capped so the push stops short of the arena
 * wall; that client applies it by raising the player's push force. The RPCs are registered when
 * ZNet awakes. Helpers report whether a player is airborne, crouching or rolling, for callers that
 * use them to decide dodges.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class WaveDamage
    {
        /// <summary>
        /// Entries that are not objects are ignored, and an entry without a numeric maxDistance
        /// covers any distance. The list is sorted nearest first. Override percentages from the
        /// tier config replace damage by index and keep the distances; extra overrides are ignored.
        /// For example, tiers 10 m=0.3, 20 m=0.2, none=0.1 with overrides [0.5, 0.4] become 10
        /// m=50%, 20 m=40%, inf=10%.
        /// </summary>
        internal static List<Tier> ParseTiers(Dictionary<string, object> p, double fallbackFlatPercent, Config.TierConfig tier)
        {
            var list = new List<Tier>();
            foreach (var t in Config.RiftJson.GetArr(p, "distanceDamageTiers"))
            {
                if (t is Dictionary<string, object> d)
                {
                    bool has = d.TryGetValue("maxDistance", out object mv) && mv is double;
                    list.Add(new Tier { MaxDistance = has ? (float)(double)mv : float.MaxValue, DamagePercent = Config.RiftJson.GetNum(d, "damagePercent", fallbackFlatPercent) });
                }
            }
            // With no usable entries a single unbounded tier at the flat fallback percent is
            // returned, and tier overrides are not applied to it.
            if (list.Count == 0) { list.Add(new Tier { MaxDistance = float.MaxValue, DamagePercent = fallbackFlatPercent }); return list; }
            list.Sort((a, b) => a.MaxDistance.CompareTo(b.MaxDistance));
            var over = tier?.WaveDamagePercents;
            if (over != null && over.Length > 0)
            {
                for (int i = 0; i < list.Count && i < over.Length; i++)
                    list[i] = new Tier { MaxDistance = list[i].MaxDistance, DamagePercent = over[i] };
            }
            Plugin.Log.LogInfo("[Rift] 웨이브 피해율 적용(" + tier?.TierId + "): " + string.Join(", ", list.ConvertAll(t => string.Format("{0}m={1:P0}", t.MaxDistance >= float.MaxValue ? "inf" : t.MaxDistance.ToString("0"), t.DamagePercent)).ToArray()));
            return list;
        }

        /// <summary>
        /// Returns the first tier whose MaxDistance reaches the distance, which relies on the
        /// ascending sort from ParseTiers. Past every tier the last one applies. With the example
        /// tiers, 15 m gives 20% and 25 m gives 10%. An empty list throws here.
        /// </summary>
        internal static double GetPercentForDistance(List<Tier> tiers, float distance)
        {
            foreach (var t in tiers)
                if (distance <= t.MaxDistance) return t.DamagePercent;
            return tiers[tiers.Count - 1].DamagePercent;
        }

        internal struct Tier
        {
            public float MaxDistance;
            public double DamagePercent;
        }
    }

    internal static class WaveKnockback
    {
        private const string RpcName = "Rift.WaveKnockback";
        private const string ArcRpcName = "Rift.WaveKnockArc";
        private const float ArcSeconds = 0.9f;
        private const float ArcHeight = 3f;
        private const float PushForcePerMeter = 7f;
        private const float WallMargin = 1.5f;

        internal static void Register()
        {
            // Both handlers are registered on every peer, so a routed call reaches whichever
            // client owns the target player.
            ZRoutedRpc.instance?.Register<Vector3, float>(RpcName, OnReceive);
            ZRoutedRpc.instance?.Register<Vector3>(ArcRpcName, OnArc);
        }

        internal static void SendArc(Player player, Vector3 target)
        {
            if (player == null || ZRoutedRpc.instance == null) return;
            // Routed to the player's owner, because only that client moves its own character.
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), ArcRpcName, target);
        }

        private static void OnArc(long sender, Vector3 target)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && !localPlayer.IsDead())
                localPlayer.StartCoroutine(Arc(localPlayer, target));
        }

        /// <summary>
        /// Moves the player along a parabola in fixed steps over ArcSeconds (0.9 s). The height
        /// offset 3·4·t·(1−t) is 0 at both ends and peaks at 3 m at t = 0.5. The loop stops early
        /// if the player dies or has no rigidbody.
        /// </summary>
        private static System.Collections.IEnumerator Arc(Player player, Vector3 target)
        {
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 from = player.transform.position;
            var wait = new WaitForFixedUpdate();
            float t = 0f;
            while (t < 1f && body != null && !player.IsDead())
            {
                t = Mathf.Min(1f, t + Time.fixedDeltaTime / ArcSeconds);
                // 중력 너머의 선형 속도를 없애고 포물선 위치에 position을 직접 놓는다
                Vector3 pos = Vector3.Lerp(from, target, t) + Vector3.up * (ArcHeight * 4f * t * (1f - t));
                player.transform.position = pos;
                body.position = pos;
                body.linearVelocity = Vector3.zero;
                yield return wait;
            }
        }

        internal static void Send(Player player, Vector3 bossPos, float distance)
        {
            if (player == null || distance <= 0f || ZRoutedRpc.instance == null) return;
            // The push points horizontally away from the boss. A player standing on the boss's
            // position gets a random horizontal direction instead.
            Vector3 dir = player.transform.position - bossPos;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            dir.Normalize();
            // 아레나 벽 너머로 밀려나지 않도록 벽까지 남은 거리로 제한한다
            float allowed = LimitToArena(player.transform.position, dir, bossPos, distance);
            // A cap of 0.1 m or less means the player is already at the wall margin, so no push is
            // sent.
            if (allowed <= 0.1f)
            {
                Plugin.Log.LogInfo("[Rift] 파동 넉백 생략: 아레나 벽 바로 앞(요청 " + distance.ToString("F1") + "m)");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcName, dir, allowed);
        }

        internal static void Send(Player player, Vector3 bossPos, Vector3 dir, float distance)
        {
            if (player == null || distance <= 0f || ZRoutedRpc.instance == null) return;
            dir.y = 0f;
            // Unlike the radial overload, a zero horizontal direction sends nothing rather than
            // picking a random one.
            if (dir.sqrMagnitude < 1e-8f) return;
            dir.Normalize();
            float allowed = LimitToArena(player.transform.position, dir, bossPos, distance);
            if (allowed <= 0.1f)
            {
                Plugin.Log.LogInfo("[Rift] 파동 넉백 생략(방향 지정): 아레나 벽 바로 앞(요청 " + distance.ToString("F1") + "m)");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcName, dir, allowed);
        }

        // 플레이어를 target 쪽으로 밀되 target에서 minTargetDistance 안으로는 밀지 않는다
        internal static void SendToward(Player player, Vector3 target, float distance, float minTargetDistance)
        {
            if (player == null || distance <= 0f || ZRoutedRpc.instance == null) return;
            Vector3 dir = target - player.transform.position;
            dir.y = 0f;
            // The push is the smaller of the requested distance and the gap beyond
            // minTargetDistance. At 10 m from the target with a minimum of 3, a request of 5 gives
            // 5; at 6 m it gives 3. This overload is not capped by the arena wall.
            float deficit = dir.magnitude - minTargetDistance;
            float allowed = Mathf.Min(distance, deficit);
            if (allowed <= 0.1f) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcName, dir.normalized, allowed);
        }

        /// <summary>
        /// Solves the ray–circle intersection |c + t·aim|² = inner² for the positive root, where
        /// inner is the floor radius minus the 1.5 m wall margin; aim is unit length because
        /// callers zero y and normalize. With floor radius 20 and the player 10 m out moving
        /// straight outward, bb = 10 and cc = 100 − 342.25, giving 10 + sqrt(342.25) − 10... toWall
        /// = −10 + 18.5 = 8.5 m. Without an arena the distance is returned unchanged.
        /// </summary>
        private static float LimitToArena(Vector3 pos, Vector3 dir, Vector3 bossPos, float distance)
        {
            var arena = MountainSkillCommon.FindArena(bossPos);
            if (arena == null) return distance;
            var center = new Vector2(pos.x - arena.transform.position.x, pos.z - arena.transform.position.z);
            var aim = new Vector2(dir.x, dir.z);
            float inner = arena.FloorRadius - WallMargin;
            float bb = Vector2.Dot(center, aim);
            float cc = center.sqrMagnitude - inner * inner;
            // Outside the inner circle the result can be zero or negative, and the clamp turns it
            // into no push.
            float toWall = -bb + Mathf.Sqrt(Mathf.Max(0f, bb * bb - cc));
            float allowed = Mathf.Clamp(toWall, 0f, distance);
            if (allowed < distance)
                Plugin.Log.LogInfo("[Rift] 파동 넉백 거리 제한: 벽까지 " + toWall.ToString("F1") + "m → " + distance.ToString("F1") + "m 요청을 " + allowed.ToString("F1") + "m로");
            return allowed;
        }

        private static void OnReceive(long sender, Vector3 dir, float distance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || distance <= 0f || player.m_body == null) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            // The private m_pushForce field is written through Harmony's Traverse, scaled at 7 per
            // requested meter, so a 4 m push sets a magnitude of 28.
            Traverse pushForce = Traverse.Create(player).Field("m_pushForce");
            Vector3 candidate = dir.normalized * (distance * PushForcePerMeter);
            // A weaker push never replaces a stronger one that is already pending.
            if (pushForce.GetValue<Vector3>().magnitude < candidate.magnitude)
                pushForce.SetValue(candidate);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_WaveKnockbackRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => WaveKnockback.Register();
    }

    /// <summary>파동 그늘: 먼저 맞은 플레이어 반경 안의 다른 플레이어는 가려져 피해를 받지 않고,
    /// 파동 쪽을 보고 막는 플레이어는 피해가 줄고 넉백되지 않는다.</summary>
    internal sealed class WaveShadow
    {
        /// <summary>
        /// Called instead of the normal hit callback for players whose damage was reduced by
        /// blocking.
        /// </summary>
        internal Action<Player> OnBlocked;
        internal float Radius = 3f;
        internal float BlockMult = 0.4f;
        internal float FacingDot = 0.5f;
        internal long GraceMs = 300L;
        /// <summary>
        /// Positions of players already hit by this wave; anyone within Radius of one of them is
        /// shielded. The list is never cleared in this class, so one instance serves one wave.
        /// </summary>
        internal readonly List<AshPoint> Covers = new List<AshPoint>();
        /// <summary>
        /// Last time, in milliseconds, each player id was seen blocking. It lets a block released
        /// just before the ring arrives still count within GraceMs.
        /// </summary>
        internal readonly Dictionary<long, long> LastBlock = new Dictionary<long, long>();

        internal static WaveShadow FromParams(Dictionary<string, object> p)
        {
            // Returns null unless ringShadow is true, which makes callers use the plain unshadowed
            // resolution. The radius is floored at 0.5 m and the block multiplier is clamped to
            // 0–1.
            if (p == null || !Config.RiftJson.GetBool(p, "ringShadow", false)) return null;
            return new WaveShadow
            {
                Radius = Mathf.Max(0.5f, (float)Config.RiftJson.GetNum(p, "shadowRadius", 3)),
                BlockMult = Mathf.Clamp01((float)Config.RiftJson.GetNum(p, "shadowBlockMult", 0.4)),
                FacingDot = (float)Config.RiftJson.GetNum(p, "shadowFacingDot", 0.5),
                GraceMs = Config.RiftJson.GetInt(p, "shadowBlockGraceMs", 300)
            };
        }

        // 매 틱 호출로 LastBlock을 갱신한다(파동은 수 초 동안 지속된다).
        private void Sample(long nowMs)
        {
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl != null && !pl.IsDead() && pl.IsBlocking())
                    LastBlock[pl.GetPlayerID()] = nowMs;
            }
        }

        private bool IsBlocking(Player pl, long nowMs, Vector3 center)
        {
            // A block counts only when it is current or within the grace window, and the player
            // faces the wave center within FacingDot.
            bool blocking = pl.IsBlocking() || (LastBlock.TryGetValue(pl.GetPlayerID(), out long last) && MistBlockMath.WasBlocking(last, nowMs, GraceMs));
            if (!blocking) return false;
            Vector3 f = pl.transform.forward;
            Vector3 pp = pl.transform.position;
            return MistBlockMath.Facing(f.x, f.z, pp.x, pp.z, center.x, center.z, FacingDot);
        }

        internal static void Resolve(WaveShadow shadow, Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, HashSet<long> resolvedPlayers, Func<Player, bool> dodged, Action<Player> onHit, float knockbackDistance)
        {
            long nowMs = PlainsSkillCommon.NowMs();
            shadow.Sample(nowMs);
            // Reached players are sorted nearest first, so the player closest to the boss is hit
            // and casts shadow on those behind.
            var reached = new List<KeyValuePair<float, Player>>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                if (resolvedPlayers.Contains(player.GetPlayerID())) continue;
                float distance = Vector3.Distance(player.transform.position, bossPos);
                if (distance > checkRadius) continue;
                if (currentRadius < distance) continue;
                reached.Add(new KeyValuePair<float, Player>(distance, player));
            }
            reached.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var item in reached)
            {
                Player player = item.Value;
                float distance = item.Key;
                // A player is marked resolved before the dodge and cover checks, so each one is
                // evaluated only once per wave even if they later move into the ring again.
                resolvedPlayers.Add(player.GetPlayerID());
                if (dodged(player)) continue;
                Vector3 p0 = player.transform.position;
                // Covered players take nothing and add no cover of their own. Blocking players
                // still add cover.
                if (AshP4Math.IsCovered(p0.x, p0.z, shadow.Covers, shadow.Radius)) continue;
                bool blocking = shadow.IsBlocking(player, nowMs, bossPos);
                shadow.Covers.Add(new AshPoint(p0.x, p0.z));
                double percent = WaveDamage.GetPercentForDistance(damageTiers, distance);
                // For example, 200 max health at a 20% tier gives 40 before distance reduction,
                // and 16 if blocking at the default 0.4.
                float dmg = DistanceDamageReduction.Apply(player.GetMaxHealth() * (float)percent, bossPos, p0);
                if (blocking) dmg *= shadow.BlockMult;
                HitData hit = new HitData(dmg)
                {
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = p0
                };
                if (boss != null) hit.SetAttacker(boss);
                player.Damage(hit);
                if (blocking) shadow.OnBlocked?.Invoke(player); else onHit(player);
                // Blocking sends a knockback distance of 0, which Send drops without any RPC.
                WaveKnockback.Send(player, bossPos, blocking ? 0f : knockbackDistance);
            }
        }
    }

    internal static class WaveSkillCommon
    {
        private const float RemoteAirborneHeight = 0.4f;

        /// <summary>
        /// Without a shadow, players are handled in GetAllPlayers order with no sorting or cover.
        /// Each one reached within both the current ring and the check radius is marked resolved
        /// first, so a dodged player is never checked again for this wave.
        /// </summary>
        internal static void ResolveReachedPlayers(Character boss, Vector3 bossPos, float currentRadius, float checkRadius, List<WaveDamage.Tier> damageTiers, HashSet<long> resolvedPlayers, Func<Player, bool> dodged, Action<Player> onHit, float knockbackDistance, WaveShadow shadow = null)
        {
            if (shadow != null)
            {
                WaveShadow.Resolve(shadow, boss, bossPos, currentRadius, checkRadius, damageTiers, resolvedPlayers, dodged, onHit, knockbackDistance);
                return;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                long id = player.GetPlayerID();
                if (resolvedPlayers.Contains(id)) continue;
                float distance = Vector3.Distance(player.transform.position, bossPos);
                if (distance > checkRadius) continue;
                if (currentRadius < distance) continue;
                resolvedPlayers.Add(id);
                if (dodged(player)) continue;
                double percent = WaveDamage.GetPercentForDistance(damageTiers, distance);
                HitData hit = new HitData(DistanceDamageReduction.Apply(player.GetMaxHealth() * (float)percent, bossPos, player.transform.position))
                {
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = player.transform.position
                };
                if (boss != null) hit.SetAttacker(boss);
                player.Damage(hit);
                onHit(player);
                WaveKnockback.Send(player, bossPos, knockbackDistance);
            }
        }

        internal static bool IsAirborne(Player player)
        {
            var view = player.GetComponent<ZNetView>();
            // The owning client, or a player with no view, reports its own ground state. Remote
            // copies are judged by a raycast instead.
            if (view == null || view.IsOwner()) return !player.IsOnGround();
            Vector3 pos = player.transform.position;
            // The ray starts 0.3 m above the player and searches 30 m down on the ground layers. A
            // gap over 0.4 m counts as airborne, and finding no ground counts as grounded.
            if (Physics.Raycast(pos + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 30f, GroundMask))
                return pos.y - hit.point.y > RemoteAirborneHeight;
            return false;
        }

        internal static bool IsCrouchingOrRolling(Player player)
        {
            return player.IsCrouching() || player.InDodge() || player.IsDodgeInvincible();
        }

        internal static void PlayHitVfx(Vector3 pos)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_crit") : null;
            if (prefab == null) { Plugin.Log.LogWarning("[Rift] VFX 프리팹 없음: fx_crit"); return; }
            // The effect is created only on the calling peer and is not networked.
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        }

        /// <summary>
        /// Layers the remote airborne raycast treats as ground.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    }
}
