/*
 * Pushes the local player off a boss's back. Once Init runs, it checks every 0.2 s whether the
 * player stands on one of the boss's colliders or sits just above the boss's combined bounds. When
 * either holds, the player is launched up and away, takes a share of max health as damage that
 * can't be dodged or blocked, and sees a message, camera shake, sound and burst effects; then a
 * cooldown starts. A coroutine on the player cancels fall damage until landing. A separate Harmony
 * prefix on Humanoid.StartAttack cancels attacks with a GoblinKing_Nova weapon while the boss's
 * hazards report the nova suppressed.
 */
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using Object = UnityEngine.Object;

namespace Rift.Boss
{
    /// <summary>
    /// 모더 등: 로컬 플레이어가 보스 등 위에 있으면 쿨다운마다 위로 튕겨 내고,
    /// 최대체력 비례 피해를 회피·방어 불가로 입히며 화면을 흔든다.
    /// 튕긴 동안 쌓인 낙하높이로 피해를 받지 않도록 착지까지 낙하피해를 면제한다.
    /// </summary>
    internal class MountainBackGuard : MonoBehaviour
    {
        /// <summary>
        /// These defaults stand until Init, which overwrites all four through RiftJson.GetNum with
        /// the same fallbacks. _damagePercent is a fraction: 0.05 means 5% of max health.
        /// </summary>
        private float _upSpeed = 13f, _pushSpeed = 9f, _cooldown = 1.5f, _damagePercent = 0.05f;
        private string _messageKey = "rift_back_shake";
        /// <summary>
        /// The Character on the same GameObject. Check returns early while it is null or dead.
        /// </summary>
        private Character _boss;
        /// <summary>
        /// Time.time before which no new throw happens. It is set to now plus _cooldown when a
        /// throw fires.
        /// </summary>
        private float _nextAllowed;
        /// <summary>
        /// Time.time before which LogNearMiss stays silent. It gives the 3 s spacing between
        /// diagnostic lines.
        /// </summary>
        private float _nextDiagLog;

        internal void Init(Dictionary<string, object> p)
        {
            _boss = GetComponent<Character>();
            // messageKey replaces the default only when it is a non-empty string. Any other value
            // keeps "rift_back_shake".
            if (p != null && p.TryGetValue("messageKey", out var mk) && mk is string m && m.Length > 0) _messageKey = m;
            _upSpeed = (float)RiftJson.GetNum(p, "upSpeed", 13);
            _pushSpeed = (float)RiftJson.GetNum(p, "pushSpeed", 9);
            _cooldown = (float)RiftJson.GetNum(p, "cooldown", 1.5);
            _damagePercent = (float)RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.05);
            // The first check runs after 0.5 s and later ones every 0.2 s, so a throw can trail
            // the player's landing by up to 0.2 s.
            InvokeRepeating(nameof(Check), 0.5f, 0.2f);
        }

        private void OnDestroy() => CancelInvoke(nameof(Check));

        private void Check()
        {
            var local = Player.m_localPlayer;
            // Only the local player is checked and thrown.
            if (_boss == null || _boss.IsDead() || local == null || local.IsDead()) return;
            if (Time.time < _nextAllowed) return;

            // 모더 콜라이더를 밟고 있거나, 발이 모더 몸통 위에 있으면 판정한다.
            var ground = local.m_lastGroundCollider;
            // A ground contact within the last 0.3 s still counts, so a player bouncing slightly
            // on the boss is not missed.
            bool recentlyGrounded = local.m_lastGroundTouch <= 0.3f;
            bool onCollider = ground != null && recentlyGrounded
                              && ground.GetComponentInParent<Character>() == _boss;
            // The bounds test runs only when the collider test failed. It catches a player
            // standing over the boss whose ground collider does not resolve to the boss.
            bool overBody = !onCollider && FeetOnTopOfBoss(local.transform.position, out var body);
            if (!onCollider && !overBody)
            {
                LogNearMiss(local, ground, recentlyGrounded);
                return;
            }
            Plugin.Log.LogInfo($"[Rift] 모더 등 털어내기: {(onCollider ? "콜라이더" : "위치")} 판정 (밟은 콜라이더={(ground != null ? ground.name : "없음")})");
            // The cooldown is set before Throw, so the next Check calls return at the time test
            // until it expires.
            _nextAllowed = Time.time + _cooldown;
            Throw(local);
        }

        /// <summary>보스의 활성 콜라이더 경계를 합쳐 발이 그 윗면 근처에 있는지 본다.</summary>
        private bool FeetOnTopOfBoss(Vector3 feet, out Bounds body)
        {
            body = default;
            var found = false;
            // Disabled and trigger colliders are skipped. The first solid collider seeds body and
            // later ones are merged into it.
            foreach (var c in _boss.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!found) { body = c.bounds; found = true; }
                else body.Encapsulate(c.bounds);
            }
            // A boss with no solid collider never counts as having the player on top.
            if (!found) return false;
            // The feet must lie between 1.2 m below and 0.8 m above the top of the combined
            // bounds. For example, with max.y 10 the feet must be between 8.8 and 10.8.
            if (feet.y < body.max.y - 1.2f || feet.y > body.max.y + 0.8f) return false;
            // Horizontally the feet must be more than 0.5 m inside every edge, so standing on the
            // rim does not count.
            return feet.x > body.min.x + 0.5f && feet.x < body.max.x - 0.5f
                   && feet.z > body.min.z + 0.5f && feet.z < body.max.z - 0.5f;
        }

        // 보스 근처 위쪽에서 판정을 통과하지 못했을 때만 3초마다 진단 로그를 남긴다.
        private void LogNearMiss(Player local, Collider ground, bool recentlyGrounded)
        {
            if (Time.time < _nextDiagLog) return;
            var d = local.transform.position - _boss.transform.position;
            // Logging happens only within 6 m horizontally of the boss origin and at least 1 m
            // above it. Misses elsewhere are not logged and do not reset the 3 s timer.
            if (new Vector2(d.x, d.z).magnitude > 6f || d.y < 1f) return;
            _nextDiagLog = Time.time + 3f;
            string groundInfo = ground != null
                ? $"{ground.name}(layer={LayerMask.LayerToName(ground.gameObject.layer)}, 부모 Character={(ground.GetComponentInParent<Character>() != null ? ground.GetComponentInParent<Character>().name : "없음")})"
                : "없음";
            Plugin.Log.LogInfo($"[Rift] 모더 등 판정 안 됨: 플레이어-모더 높이차={d.y:F1}m 수평={new Vector2(d.x, d.z).magnitude:F1}m 최근착지={recentlyGrounded} 밟은 콜라이더={groundInfo} 모더 콜라이더 수={_boss.GetComponentsInChildren<Collider>().Length}");
        }

        private void Throw(Player local)
        {
            // The throw direction is horizontal only, taken from the boss origin toward the
            // player.
            var away = local.transform.position - _boss.transform.position;
            away.y = 0f;
            // A player within 0.1 m horizontally of the origin (squared length under 0.01) gets a
            // random direction instead. That vector has its own y, so y is cleared again before
            // normalizing.
            if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
            away.y = 0f;
            away.Normalize();

            // Without m_body the launch is skipped, but the fall-damage guard, damage and effects
            // still apply.
            if (local.m_body != null)
            {
                // Ground force is timed out so it can't pull the player back down before the jump
                // takes effect.
                local.TimeoutGroundForce(0.6f);                    // 지면 붙임력이 다시 바닥에 붙이지 못하게
                local.ForceJump(away * _pushSpeed + Vector3.up * _upSpeed, false);
                // Pushback strength grows with body mass: force equals _pushSpeed times mass
                // divided by 2.5.
                local.ApplyPushback(away, _pushSpeed * local.m_body.mass / 2.5f);
            }
            // 튕겨 나가며 쌓인 낙하높이는 착지 때 보통 피해로 풀린다.
            local.StartCoroutine(NoFallDamage(local, 4f));

            // Zero or a negative percent skips the damage step. The message and effects below
            // still play.
            if (_damagePercent > 0f)
            {
                // Damage is a share of max health; for example, 200 max health at 0.05 gives 10.
                var hit = new HitData(local.GetMaxHealth() * _damagePercent)
                    { m_dodgeable = false, m_blockable = false, m_point = local.transform.position };
                hit.SetAttacker(_boss);
                local.Damage(hit);
            }
            local.Message(MessageHud.MessageType.Center, RiftLocalization.Get(_messageKey));
            GameCamera.instance?.AddShake(local.transform.position, 20f, 1.4f, false);
            Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(local.transform.position, 1f);
            // Bosses whose name starts with Rift_Fader get the ash burst. Every other boss gets
            // the mountain burst.
            if (_boss.name.StartsWith("Rift_Fader")) Rift.VFX.AshVFX.BackShakeBurst(this, local.transform.position);
            else Rift.VFX.MountainVFX.BackShakeBurst(this, local.transform.position);
        }

        /// <summary>착지하거나 시간이 다 될 때까지 매 프레임 최고 공중 높이를 현재 높이로 맞춰 낙하피해를 없앤다.</summary>
        private static IEnumerator NoFallDamage(Player player, float seconds)
        {
            // The 0.25 s wait keeps the loop from stopping on IsOnGround while the player has not
            // yet left the surface after the launch.
            yield return new WaitForSeconds(0.25f);
            // The loop stops on timeout, a destroyed player or death. Time counts after the
            // initial wait, so the guard lasts at most seconds plus 0.25.
            for (float t = 0f; t < seconds && player != null && !player.IsDead(); t += Time.deltaTime)
            {
                // Resetting the peak air altitude to the current height every frame keeps the
                // measured fall height near zero.
                player.m_maxAirAltitude = player.transform.position.y;
                // Landing ends the guard, so later falls take normal damage.
                if (player.IsOnGround()) yield break;
                yield return null;
            }
        }
    }

    /// <summary>보스 위험요소가 노바를 막는 동안 GoblinKing_Nova 무기로 시작하는 공격을 취소한다.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class NovaSuppressPatch
    {
        private const string NovaItem = "GoblinKing_Nova";
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (__instance == null) return true;
            var weapon = __instance.GetCurrentWeapon()?.m_dropPrefab;
            // The weapon is matched by an ordinal, case-sensitive substring of its drop prefab
            // name. No weapon or no match lets the attack proceed.
            if (weapon == null || weapon.name.IndexOf(NovaItem, System.StringComparison.Ordinal) < 0) return true;
            var boss = __instance.GetComponent<BossPhaseController>();
            // Creatures without a BossPhaseController, or whose nova is not suppressed, attack
            // normally.
            if (boss == null || !boss.Hazards.NovaSuppressed) return true;
            // Returning false skips the original StartAttack, and __result false reports that no
            // attack started.
            __result = false;
            return false;
        }
    }
}
