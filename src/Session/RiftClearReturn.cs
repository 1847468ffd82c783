/*
 * Counts down and then teleports the local player to the stored return position after a rift
 * clear. Begin starts a tick that runs once a second. The tick stops if the return position was
 * removed, counts down, and then holds while a coin choice is pending or items lie on the floor,
 * hinting every 6 ticks. The final step restores the spawn, clears the return record, destroys the
 * arena through the ArenaLifecycleComponent on the same GameObject when no one else is inside, and
 * teleports.
 */
using Rift.Arena;
using Rift.Integration;
using UnityEngine;

namespace Rift.Session;

internal class RiftClearReturn : MonoBehaviour
{
    private const int CoinHintIntervalSeconds = 6;

    private int _remaining;
    private int _pendingSeconds;

    internal void Begin(int delaySeconds)
    {
        // A zero or negative delay is ignored, and so is a second Begin while a countdown runs.
        // Once it finishes, _remaining is 0 again.
        if (delaySeconds <= 0 || _remaining > 0)
        {
            return;
        }
        _remaining = delaySeconds;
        Announce(Util.RiftLocalization.Get("rift_return_countdown", _remaining), alsoChat: true);
        InvokeRepeating(nameof(TickCountdown), 1f, 1f);
    }

    private void TickCountdown()
    {
        // 귀환 위치가 이미 지워졌으면(귀환 취소) 카운트다운을 멈춘다.
        var p0 = Player.m_localPlayer;
        // With no local player the check is skipped and the countdown continues.
        if (p0 != null && !ReturnPositionRegistry.TryGet(p0.GetPlayerID(), out _))
        {
            CancelInvoke(nameof(TickCountdown));
            return;
        }
        // Example: Begin(3) announces 3; the ticks then show 2 and 1, and the third tick reaches 0
        // and moves on.
        if (_remaining > 0)
            _remaining--;
        if (_remaining > 0)
        {
            Announce($"{_remaining}", alsoChat: false);
            return;
        }

        // 카운트다운이 0이 돼도 코인 선택이 남았거나 바닥에 아이템이 있으면
        // 주기적으로 안내하며 귀환을 미룬다.
        var lc = GetComponent<ArenaLifecycleComponent>();
        if (SkillTreeBridge.IsCoinPending() || (lc != null && lc.HasItemsOnFloor()))
        {
            // _pendingSeconds starts at 0, so the hint appears on the first held tick and then
            // every sixth; it is never reset.
            if (_pendingSeconds % CoinHintIntervalSeconds == 0)
                Announce(Util.RiftLocalization.Get("rift_return_coin_hint"), alsoChat: false);
            _pendingSeconds++;
            return;
        }

        CancelInvoke(nameof(TickCountdown));
        ReturnLocalPlayer();
    }

    private static void Announce(string text, bool alsoChat)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
            return;
        p.Message(MessageHud.MessageType.Center, text);
        if (alsoChat)
            p.Message(MessageHud.MessageType.TopLeft, text);
    }

    private void ReturnLocalPlayer()
    {
        Player p = Player.m_localPlayer;
        var lc = GetComponent<ArenaLifecycleComponent>();
        if (p == null)
            return;
        long pid = p.GetPlayerID();
        // Without a return position nothing happens; the tick has already been cancelled.
        if (!ReturnPositionRegistry.TryGet(pid, out Vector3 pos))
            return;

        // 부활지점을 아레나 침대에서 원래대로 되돌린다. 이러지 않으면 귀환 후 죽었을 때
        // 아레나 침대에서 부활한다.
        ArenaDeathState.RestoreOriginalSpawnPoint(pid);
        ReturnPositionRegistry.Clear(pid);

        // 초기화는 마지막 사람이 나갈 때만 — 다른 플레이어가 안에 있으면 정리하지 않는다.
        if (lc != null && !lc.HasOtherPlayerInside(p))
            lc.ForceDestroy($"클리어 귀환({nameof(RiftClearReturn)})");

        Plugin.Log.LogInfo($"[Rift] 최종 클리어 — 진입 전 위치로 자동 귀환");
        // The teleport runs after the records are cleared, and its result is not checked.
        p.TeleportTo(pos, p.transform.rotation, distantTeleport: true);
    }
}
