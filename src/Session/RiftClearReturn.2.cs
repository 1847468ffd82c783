using Rift.Arena;
using Rift.Util;
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 전 웨이브 클리어 후 설정 유예 동안 카운트다운한 뒤 보존한
    /// 진입 전 현재 위치로 자동 귀환시킨다. 유예가 0 이하이면 시작하지 않는다.
    /// </summary>
    internal class RiftClearReturn : MonoBehaviour
    {
        // 코인 운반이 끝나지 않았으면 귀환을 미루되, 무한정 남지 않도록 상한을 둔다.
        private const int CoinHintIntervalSeconds = 6;
        private const int MaxCoinWaitSeconds = 180;

        private int _remaining;
        private int _coinWaitSeconds;

        internal void Begin(int delaySeconds)
        {
            // A non-positive delay disables auto return, and a countdown already running is not
            // restarted.
            if (delaySeconds <= 0 || _remaining > 0)
            {
                return;
            }
            _remaining = delaySeconds;
            Announce(RiftLocalization.Get("rift_return_countdown", _remaining), true);
            // First tick one second after start, then once per second.
            base.InvokeRepeating(nameof(TickCountdown), 1f, 1f);
        }

        private void TickCountdown()
        {
            // 귀환 위치 기록이 이미 지워졌으면(다른 경로로 정리됨) 카운트다운을 중단한다.
            Player player = Player.m_localPlayer;
            // The countdown stops if the return position is gone; with no local player the
            // countdown continues.
            if (player != null
                && !ReturnPositionRegistry.TryGet(player.GetPlayerID(), out _))
            {
                CancelInvoke(nameof(TickCountdown));
                return;
            }

            if (_remaining > 0)
            {
                _remaining--;
            }
            // When the count reaches 0, the return waits while a coin transfer is pending.
            if (_remaining > 0)
            {
                Announce($"{_remaining}", false);
            }
            else if (_coinWaitSeconds < MaxCoinWaitSeconds
                && Integration.SkillTreeBridge.IsCoinPending())
            {
                // The hint appears every 6 seconds; total waiting is capped at 180 ticks, about
                // 180 seconds.
                if (_coinWaitSeconds % CoinHintIntervalSeconds == 0)
                {
                    Announce(RiftLocalization.Get("rift_return_coin_hint"), false);
                }
                _coinWaitSeconds++;
            }
            else
            {
                CancelInvoke(nameof(TickCountdown));
                ReturnLocalPlayer();
            }
        }

        private static void Announce(string text, bool alsoChat)
        {
            // 화면 중앙 메시지, 필요하면 좌상단에도 표시한다
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            player.Message(MessageHud.MessageType.Center, text);
            if (alsoChat)
            {
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
        }

        private void ReturnLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            ArenaLifecycleComponent lifecycle = GetComponent<ArenaLifecycleComponent>();
            if (player == null)
            {
                return;
            }

            long id = player.GetPlayerID();
            // If another path already cleared the return position, no teleport or destruction
            // happens.
            if (!ReturnPositionRegistry.TryGet(id, out Vector3 target))
            {
                return; // 귀환 위치가 이미 정리됨
            }
            // 아레나를 파괴하기 전에 원래 부활지점을 복원한다.
            ArenaDeathState.RestoreOriginalSpawnPoint(id);
            ReturnPositionRegistry.Clear(id);
            // 다른 참가자가 안에 남아 있으면 아레나를 파괴하지 않는다
            if (lifecycle != null && !lifecycle.HasOtherPlayerInside(player))
            {
                lifecycle.ForceDestroy("클리어 귀환(RiftClearReturn)");
            }
            Plugin.Log.LogInfo("[Rift] 최종 클리어 — 진입 전 위치로 자동 귀환");
            player.TeleportTo(target, player.transform.rotation, true);
        }
    }
}
