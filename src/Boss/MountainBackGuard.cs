using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss
{
    /// T4 모더(gd_king) 안전 규칙(guardians.back_guard): 모더 등에서 버티면 "털어냄" 발동 —
    /// 상공 점프력으로 위로 튕겨 올려 몸에서 떼어내고 최대고도를 잠시 리셋해 낙하 피해를 막는다.
    internal class MountainBackGuard : MonoBehaviour
    {
        /// <summary>
        /// These defaults apply until Init runs and match the fallback values that Init passes to
        /// GetNum.
        /// </summary>
        private float _upSpeed = 13f;
        private float _pushSpeed = 9f;
        private float _cooldown = 1.5f;
        private float _damagePercent = 0.05f;
        private string _messageKey = "rift_back_shake";
        private Character _boss;
        private float _nextAllowed;
        private float _nextDiagLog;

        internal void Init(Dictionary<string, object> p)
        {
            if (p != null && p.TryGetValue("messageKey", out var mk) && mk is string ms && ms.Length > 0)
                _messageKey = ms;
            _upSpeed = (float)RiftJson.GetNum(p, "upSpeed", 13);
            _pushSpeed = (float)RiftJson.GetNum(p, "pushSpeed", 9);
            _cooldown = (float)RiftJson.GetNum(p, "cooldown", 1.5);
            _damagePercent = (float)RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.05);
            _boss = GetComponent<Character>();
            // The check runs every 0.2 seconds after a 0.5 second delay, not every frame; the
            // cooldown below is measured separately.
            InvokeRepeating("Check", 0.5f, 0.2f);
        }

        /// <summary>
        /// Stops the repeating check when the component is destroyed with its boss.
        /// </summary>
        private void OnDestroy() { CancelInvoke("Check"); }

        private void Check()
        {
            // Only the local player is ever checked, so each client throws only its own player.
            var player = Player.m_localPlayer;
            if (_boss == null || _boss.IsDead() || player == null || player.IsDead()) return;
            // While the cooldown runs, the player cannot be thrown again, even if they are still
            // on top.
            if (Time.time < _nextAllowed) return;

            // 판정 1: 플레이어가 밟고 있는 콜라이더(m_lastGroundCollider)가 모더 소속인가.
            // 판정 2: 어떤 콜라이더든 상관없이 "모더 몸통 윗면 위에 발이 있는가" — 살점·몸통 등
            // 여러 콜라이더로 된 바닥에서 밟은 콜라이더 이름으로 매번 결과가 갈리는 문제를 보완.
            var ground = player.m_lastGroundCollider;
            // The ground collider only counts if the player touched ground within the last 0.3
            // seconds, so a stale collider from an earlier landing is ignored.
            bool recentlyGrounded = player.m_lastGroundTouch <= 0.3f;
            bool hit = ground != null && recentlyGrounded && ground.GetComponentInParent<Character>() == _boss;
            Bounds body;
            // The position test runs only when the collider test failed, so a collider hit skips
            // the bounds pass.
            bool onTop = !hit && FeetOnTopOfBoss(player.transform.position, out body);

            if (!hit && !onTop) { LogNearMiss(player, ground, recentlyGrounded); return; }

            Plugin.Log.LogInfo("[Rift] 모더 등 털어내기: "
                + (hit ? "콜라이더" : "위치") + " 판정 (밟은 콜라이더="
                + (ground != null ? ground.name : "없음") + ")");

            // The cooldown is set before the throw, so the next checks during the launch cannot
            // fire again.
            _nextAllowed = Time.time + _cooldown;
            Throw(player);
        }

        /// 플레이어 발이 모더 전체 콜라이더의 수평 범위 안 + 앞면 윗면 상공에 있는지(튕겨진 상태의
        /// 중간 프레임을 잡지 않도록 윗면 아래 1.2m~위 0.8m 범위만 본다).
        private bool FeetOnTopOfBoss(Vector3 feet, out Bounds body)
        {
            body = new Bounds();
            bool has = false;
            // Disabled and trigger colliders are left out, so only solid body parts shape the box.
            foreach (var c in _boss.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!has) { body = c.bounds; has = true; }
                else body.Encapsulate(c.bounds);
            }
            if (!has) return false;
            // Example: if the top of the box is at y=20, feet count only between y=18.8 and
            // y=20.8.
            if (feet.y < body.max.y - 1.2f || feet.y > body.max.y + 0.8f) return false;
            // A 0.5 m inset on each side means feet on the very edge of the box do not count.
            return feet.x > body.min.x + 0.5f && feet.x < body.max.x - 0.5f
                && feet.z > body.min.z + 0.5f && feet.z < body.max.z - 0.5f;
        }

        /// 진단: 모더 가까이(6m 안쪽) 높이 1m 이상 차이인데 털어내기 판정이 안 된 경우 — 원인을 로그로 남긴다.
        private void LogNearMiss(Player local, Collider ground, bool recentlyGrounded)
        {
            if (Time.time < _nextDiagLog) return;
            var d = local.transform.position - _boss.transform.position;
            var h = new Vector2(d.x, d.z);
            // Only logs when the player is within 6 m horizontally and at least 1 m above the
            // boss; otherwise the miss is not worth logging.
            if (h.magnitude > 6f || d.y < 1f) return;
            // Near-miss logs are limited to one every 3 seconds.
            _nextDiagLog = Time.time + 3f;
            string g = ground != null
                ? ground.name + "(layer=" + LayerMask.LayerToName(ground.gameObject.layer)
                  + ", 부모 Character=" + (ground.GetComponentInParent<Character>() != null
                      ? ground.GetComponentInParent<Character>().name : "없음") + ")"
                : "없음";
            Plugin.Log.LogInfo($"[Rift] 모더 등 판정 안 됨: 플레이어-모더 높이차={d.y:F1}m 수평={h.magnitude:F1}m "
                + $"최근착지={recentlyGrounded} 밟은 콜라이더={g} 모더 콜라이더 수={_boss.GetComponentsInChildren<Collider>().Length}");
        }

        private void Throw(Player local)
        {
            var dir = local.transform.position - _boss.transform.position;
            dir.y = 0f;
            // If the player is almost straight above the boss center, a random horizontal
            // direction is used so that Normalize does not get a zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = UnityEngine.Random.insideUnitSphere;
            // The random sphere vector can have height, so y is zeroed again before normalizing.
            dir.y = 0f;
            dir.Normalize();

            // 강제 상승 + 반대 방향 밀기. m_maxAirAltitude 리셋은 공중 전이 프레임에 적용해야 가장 확실하다.
            if (local.m_body != null)
            {
                // Ground contact is suppressed briefly so the jump is not cancelled by the player
                // landing again on the boss on the next frame.
                local.TimeoutGroundForce(0.6f);
                local.ForceJump(dir * _pushSpeed + Vector3.up * _upSpeed, false);
                // The pushback force is scaled by body mass. Example: pushSpeed 9 with mass 50
                // gives 9*50/2.5 = 180.
                local.ApplyPushback(dir, _pushSpeed * local.m_body.mass / 2.5f);
            }
            // The coroutine runs on the player, so it keeps going even if this boss is destroyed
            // mid-flight.
            local.StartCoroutine(NoFallDamage(local, 4f));

            if (_damagePercent > 0f)
            {
                // Example: with the default 0.05 and 200 max health the hit is 10, and it cannot
                // be dodged or blocked.
                var hit = new HitData(local.GetMaxHealth() * _damagePercent)
                {
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = local.transform.position
                };
                hit.SetAttacker(_boss);
                local.Damage(hit);
            }

            local.Message(MessageHud.MessageType.Center, RiftLocalization.Get(_messageKey));
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(local.transform.position, 20f, 1.4f, false);
            ProceduralAudio.PlayGroundBurstSfx(local.transform.position, 1f);
            MountainVFX.BackShakeBurst(this, local.transform.position);
        }

        /// 착지/수영 등으로 isOnGround가 true가 될 때까지(최대 seconds) 낙하 피해 기준점을 현재 고도로 유지.
        private static IEnumerator NoFallDamage(Player player, float seconds)
        {
            yield return new WaitForSeconds(0.25f); // 튕겨 올라간 직후에는 낙하 피해 판정이 생기지 않도록 잠깐 대기
            // Loop time is added up from frame deltas; the loop ends at the time limit, on
            // landing, or when the player dies or is gone.
            for (float t = 0f; t < seconds && player != null && !player.IsDead(); t += Time.deltaTime)
            {
                // Resetting the highest air altitude every frame means the fall is measured only
                // from the current height.
                player.m_maxAirAltitude = player.transform.position.y;
                if (player.IsOnGround()) yield break;
                yield return null;
            }
        }
    }
}
