/*
 * Each frame this checks for Alt+X from the local player and leaves the current rift. It ignores X
 * when Alt reads as held but no Alt press has been seen since the window last gained or lost
 * focus. If the player is spectating, the key only ends spectating. If the run is cleared, it is a
 * successful return: the spawn point is restored, and the arena is destroyed unless other players
 * are inside, before a coroutine moves the player out. Otherwise the run is abandoned: the member
 * is marked as left, the arena is kept for the party or destroyed, and the player teleports to the
 * saved return position.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Session
{
    internal class AbandonHotkeyComponent : MonoBehaviour
    {
        /// <summary>
        /// Set only by a real Alt key-down and reset whenever Alt is not held, so it proves Alt was
        /// pressed during this focus session.
        /// </summary>
        private bool _altPressSeen;

        /// <summary>
        /// Any focus change drops the flag, so Alt must be pressed again after returning to the
        /// window before X counts.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            _altPressSeen = false;
        }

        private void Update()
        {
            // Input을 매번 새로 읽지만, X keyDown 순간 Alt 눌림을 못 본 건 믿지 않는다.
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Key-down is recorded before the held check, so a press and a release in the same
            // frame still end with the flag cleared.
            if (Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt)) _altPressSeen = true;
            if (!altHeld) _altPressSeen = false;
            if (!Input.GetKeyDown(KeyCode.X)) return;
            if (!altHeld) return;
            if (!_altPressSeen)
            {
                Plugin.Log.LogWarning("[Rift] X 키를 무시함 — Alt가 눌린 상태로 읽히지만 이 포커스 세션에서 Alt 누름을 보지 못함(Alt 끼임 의심)");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (SpectateController.IsSpectating) { SpectateController.EndSpectate("사용자 종료 키"); return; }
            
            // With no registered return position there is nowhere to send the player, so the key
            // does nothing.
            if (!ReturnPositionRegistry.TryGet(player.GetPlayerID(), out Vector3 returnPos)) return;

            long playerId = player.GetPlayerID();

            // 이미 클리어한 런이면 성공 귀환이다.
            int clearedSlot;
            ArenaLifecycleComponent clearedLife;
            if (ArenaDeathState.TryGetSlotIndex(playerId, out clearedSlot) &&
                ArenaSpawnCoordinator.TryGetLifecycle(clearedSlot, out clearedLife) &&
                clearedLife != null && clearedLife.IsCleared())
            {
                // The spawn point must be restored before ArenaDeathState.Clear, because Clear
                // deletes the in-memory and saved spawn records that this call reads.
                ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
                ReturnPositionRegistry.Clear(playerId);

                // 같은 아레나에 다른 플레이어(파티원)가 남아 있으면 아레나를 지우지 않는다 —
                // 파티원이 보스를 잡던 도중에 한 명이 알트+X로 나가도 판이 사라지지 않게.
                bool keepArena = clearedLife.HasOtherPlayerInside(player);
                if (!keepArena) clearedLife.ForceDestroy("클리어 후 알트+X 귀환");
                ArenaDeathState.Clear(playerId);

                Plugin.Log.LogInfo(keepArena
                    ? "[Rift] 클리어 후 알트+X — 성공 귀환(파티원이 남아 아레나 유지)"
                    : "[Rift] 클리어 후 알트+X — 성공 귀환(아레나/드랍템 정리)");
                player.Message(MessageHud.MessageType.Center, Util.RiftLocalization.Get("rift_clear_returned"));

                // A cleared run returns through this coroutine, while an abandoned run teleports
                // directly at the end of Update.
                player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, returnPos));
                return;
            }

            ArenaLifecycleComponent life = null;
            // When either lookup fails, life stays null and slotIndex keeps whatever
            // TryGetSlotIndex wrote (0 if the player had no slot).
            bool hasLife = ArenaDeathState.TryGetSlotIndex(playerId, out int slotIndex) && ArenaSpawnCoordinator.TryGetLifecycle(slotIndex, out life);

            ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
            ReturnPositionRegistry.Clear(playerId);

            if (hasLife)
            {
                // The leaving member is marked before KeepForOthers decides whether the run
                // survives without them.
                life.MarkMemberLeft(playerId);
                // 파티가 남아 있으면 런을 유지하고, 아니면 아레나를 즉시 파괴한다.
                if (life.KeepForOthers(player))
                    ArenaDeathState.Clear(playerId);
                else
                    life.ForceDestroy("알트+X 포기");
            }
            else
            {
                // Even without a lifecycle, the player's death state is cleared so nothing stale
                // remains for the next entry.
                Plugin.Log.LogWarning($"[Rift] 알트+X 포기 — 아레나/슬롯 조회 실패, 강제 파괴 스킵됨(slotIndex={slotIndex})");
                ArenaDeathState.Clear(playerId);
            }

            Plugin.Log.LogInfo($"[Rift] 알트+X 포기 — 진입 전 위치로 귀환, 아레나 즉시 파괴 " +
                               $"(LeftAlt={Input.GetKey(KeyCode.LeftAlt)}, RightAlt={Input.GetKey(KeyCode.RightAlt)})");
            player.Message(MessageHud.MessageType.Center, "Rift abandoned.");
            // The teleport comes last, after the spawn point and all registry state have been
            // reset.
            player.TeleportTo(returnPos, player.transform.rotation, true);
        }
    }
}
