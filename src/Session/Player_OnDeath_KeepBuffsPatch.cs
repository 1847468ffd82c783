using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Rift.Util;

namespace Rift.Session
{
    /// <summary>
    /// 균열 안 로컬 플레이어 사망 처리. 죽기 직전(Prefix) 수명 있는 버프의 남은 시간을 보관하고(keepBuffsOnDeath,
    /// 부활 때 Player_OnSpawned_RestoreBuffsPatch가 되살린다), 죽은 뒤(Postfix) 목숨을 차감한다.
    /// 목숨이 남으면 아레나 침대·부활지점을 확인하고 부활 정체 감시를 건다. 다 잃으면 실패를 기록하고,
    /// 2인/이벤트 균열은 관전으로, 1인 균열은 원래 부활지점으로 돌려보낸다.
    /// Vanilla's respawn request runs inside OnDeath, so spectating starts in the postfix where its
    /// long respawn hold replaces that request.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_KeepBuffsPatch
    {
        private static readonly FieldInfo TimeField = AccessTools.Field(typeof(StatusEffect), "m_time");

        // 플레이어별 보관 버프: 상태이상 이름 해시 → 남은 수명(초).
        private static readonly Dictionary<long, List<KeyValuePair<int, float>>> Kept =
            new Dictionary<long, List<KeyValuePair<int, float>>>();

        /// <summary>로컬 플레이어가 균열 안에서 죽는 중(OnDeath 실행 중)인지 — 무덤·스킬 패치가 읽는다.</summary>
        internal static bool DyingInRift { get; private set; }

        /// <summary>보관한 버프를 꺼내고 지운다. 없으면 null.</summary>
        internal static List<KeyValuePair<int, float>> Take(long playerId)
        {
            if (!Kept.TryGetValue(playerId, out List<KeyValuePair<int, float>> list)) return null;
            Kept.Remove(playerId);
            return list;
        }

        /// <summary>수명이 정해진(끝나는) 상태이상인지. 수명 없는 상태이상은 보관·복원하지 않는다.</summary>
        internal static bool HasFixedTtl(StatusEffect effect) => effect != null && effect.m_ttl > 0f;

        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            DyingInRift = false;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;
            long playerId = player.GetPlayerID();
            if (!ArenaDeathState.IsInArena(playerId)) return;
            DyingInRift = true;
            if (!(Plugin.Global?.Lives?.KeepBuffsOnDeath ?? false)) return;

            var buffs = new List<KeyValuePair<int, float>>();
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                if (!HasFixedTtl(effect)) continue;
                float remaining = effect.m_ttl - (float)TimeField.GetValue(effect);
                if (remaining > 0f) buffs.Add(new KeyValuePair<int, float>(effect.NameHash(), remaining));
            }
            Kept[playerId] = buffs;
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (!DyingInRift) return;
            DyingInRift = false;
            Player player = (Player)__instance;
            long playerId = player.GetPlayerID();

            ArenaDeathState.MarkDeathTime(playerId);
            int deaths = ArenaDeathState.RegisterDeath(playerId);
            int maxDeaths = ArenaDeathState.MaxDeathsFor(playerId);
            Plugin.Log.LogInfo($"[Rift] 아레나 사망: 목숨 {deaths}/{maxDeaths}");
            if (deaths < maxDeaths)
            {
                RespawnSpawnGuard.Ensure(player);
                RespawnStuckWatchdog.Begin(playerId);
                return;
            }

            // 목숨을 다 잃었다 — 실패 기록(다음 도전 목숨 +1).
            ArenaDeathState.RecordFailure(playerId);
            bool party2 = ArenaDeathState.IsParty2(playerId);
            if ((party2 || ArenaDeathState.IsEvent(playerId)) && ArenaDeathState.TryGetSlotIndex(playerId, out int slot))
            {
                // Spectating ends by itself when no member is left to watch.
                SpectateController.Begin(player, slot);
                return;
            }

            Plugin.Log.LogInfo("[Rift] 목숨 소진 — 균열 실패, 원래 부활지점에서 부활");
            ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
            ReturnPositionRegistry.Clear(playerId);
            ArenaDeathState.Clear(playerId);
            player.Message(MessageHud.MessageType.Center, RiftLocalization.Get(party2 ? "rift_party_failed" : "rift_failed"));
        }
    }

    /// <summary>균열 안 사망: keepItemsOnDeath이거나 createTombstone이 꺼져 있으면 무덤을 만들지 않는다(소지품은 그대로).</summary>
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_RiftPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Player_OnDeath_KeepBuffsPatch.DyingInRift) return true;
            Config.LivesConfig lives = Plugin.Global?.Lives;
            return lives == null || (!lives.KeepItemsOnDeath && lives.CreateTombstone);
        }
    }

    /// <summary>균열 안 사망: blockSkillLoss면 사망 스킬 손실을 막는다.</summary>
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class Skills_OnDeath_RiftPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
            => !(Player_OnDeath_KeepBuffsPatch.DyingInRift && (Plugin.Global?.Lives?.BlockSkillLoss ?? false));
    }
}
