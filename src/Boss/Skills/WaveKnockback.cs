/*
 * Pushes players away from the boss, or toward a point, by sending a routed RPC to the peer that
 * owns each player. That peer then raises its local player's push force. Outward pushes are
 * shortened so they stop short of the arena wall. The RPC handler is registered after ZNet wakes.
 */
using HarmonyLib;
using Rift.Arena;
using UnityEngine;
namespace Rift.Boss.Skills
{
    internal static class WaveKnockback
    {
        private const string RpcName = "Rift.WaveKnockback";
        private const float PushForcePerMeter = 7f;
        private const float WallMargin = 1.5f;
        private const float WaveEpsilon = 0.0001f;
        /// <summary>
        /// Pushes at or below this length are dropped instead of sent.
        /// </summary>
        private const float ArenaContainmentFloorMax = 0.1f;

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<Vector3, float>(RpcName, OnReceive);
        }

        internal static void Send(Player player, Vector3 bossPos, float distance)
        {
            if (player == null || distance <= 0f || ZRoutedRpc.instance == null)
                return;
            var dir = player.transform.position - bossPos;
            dir.y = 0f;
            // A player within about 1 cm of the boss has no usable heading, so a random horizontal
            // direction is used.
            if (dir.sqrMagnitude < WaveEpsilon)
            {
                var angle = UnityEngine.Random.value * Mathf.PI * 2f;
                dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            dir.Normalize();
            var distance2 = LimitToArena(player.transform.position, dir, bossPos, distance);
            if (distance2 <= ArenaContainmentFloorMax)
            {
                Plugin.Log.LogInfo($"[Rift] 파동 넉백 생략: 아레나 벽 바로 앞(요청 {distance:F1}m)");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcName, dir, distance2);
        }

        /// <summary>
        /// Pulls the player toward target but stops minTargetDistance short: a target 10 m away
        /// with a 3 m minimum and distance 12 gives a 7 m pull. No wall limit is applied here.
        /// </summary>
        internal static void SendToward(Player player, Vector3 target, float distance, float minTargetDistance)
        {
            if (player == null || distance <= 0f || ZRoutedRpc.instance == null) return;
            var toward = target - player.transform.position;
            toward.y = 0f;
            var allowed = toward.magnitude - minTargetDistance;
            var distance2 = Mathf.Min(distance, allowed);
            if (distance2 <= ArenaContainmentFloorMax) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcName,
                toward.normalized, distance2);
        }

        /// <summary>
        /// Solves the ray-circle intersection from the player's position along dir, against a
        /// circle WallMargin inside the floor radius. For example, radius 30 gives r = 28.5, and a
        /// player 20 m out heading straight outward has b = 20. That player reaches the wall after
        /// -20 + sqrt(400 - (400 - 812.25)) = 8.5 m. A player already beyond r heading outward gets
        /// 0 after clamping.
        /// </summary>
        private static float LimitToArena(Vector3 pos, Vector3 dir,
            Vector3 bossPos, float distance)
        {
            var arena = MountainSkillCommon.FindArena(bossPos);
            if (arena == null)
                return distance;
            var rel2 = new Vector2(
                pos.x - arena.transform.position.x,
                pos.z - arena.transform.position.z);
            var dir2 = new Vector2(dir.x, dir.z);
            var r = arena.FloorRadius - WallMargin;
            var b = Vector2.Dot(rel2, dir2);
            var distToWall = -b + Mathf.Sqrt(Mathf.Max(0f,
                b * b - (rel2.sqrMagnitude - r * r)));
            var limited = Mathf.Clamp(distToWall, 0f, distance);
            if (limited < distance)
                Plugin.Log.LogInfo(
                    $"[Rift] 파동 넉백 거리 제한: 벽까지 {distToWall:F1}m → {distance:F1}m 요청을 {limited:F1}m로");
            return limited;
        }

        /// <summary>
        /// Runs on the receiving peer and sets the local player's m_pushForce field through
        /// reflection. It does so only when the new force is stronger than the current push, so a
        /// larger existing push is kept. A 4 m request becomes a force of magnitude 28.
        /// </summary>
        private static void OnReceive(long sender, Vector3 dir, float distance)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()
                || distance <= 0f
                || player.m_body == null)
            {
                return;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < WaveEpsilon)
                return;
            var t = Traverse.Create(player).Field("m_pushForce");
            var force = dir.normalized * (distance * PushForcePerMeter);
            if (t.GetValue<Vector3>().magnitude < force.magnitude)
                t.SetValue(force);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_WaveKnockbackRpcPatch
    {
        /// <summary>
        /// The postfix registers the RPC each time ZNet.Awake runs; if the routed RPC instance is
        /// still null, registration is skipped.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => WaveKnockback.Register();
    }
}
