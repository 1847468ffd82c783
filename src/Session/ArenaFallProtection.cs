/*
 * Gives fall protection by turning on god mode and applying the equip status effect of the
 * CapeFeather item prefab from ObjectDB. Begin and End form one pair, and BeginFeatherOnly and
 * EndFeatherOnly apply just the effect. Each Begin returns true only if it added the effect
 * itself, and the matching End removes the effect only when passed true. That way an effect the
 * player already had is left alone. ArenaFeatherTimer keeps the feather effect on until a deadline
 * that FeatherFor can push later.
 */
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나 진입/낙하 보호 공용부: 무적(god mode) + CapeFeather(마법 깔개)
    /// 상태이상에 의한 낙하 피해 0. 상태이상은 ObjectDB의 아이템 프리팹에서 꺼낸다.
    /// </summary>
    internal static class ArenaFallProtection
    {
        internal static bool Begin(Player player)
        {
            // God mode is turned on before the lookup, so it still applies when the effect cannot
            // be found.
            player.SetGodMode(true);

            // A null at any step of this chain (no ObjectDB, prefab, ItemDrop or effect) ends in a
            // null effect.
            GameObject capeItem = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("CapeFeather")
                : null;
            ItemDrop itemDrop = capeItem != null ? capeItem.GetComponent<ItemDrop>() : null;
            StatusEffect statusEffect = itemDrop != null ? itemDrop.m_itemData.m_shared.m_equipStatusEffect : null;

            if (statusEffect == null)
            {
                Plugin.Log.LogWarning("[Rift] 깃털망토(CapeFeather) 상태이상을 찾지 못해 무적만 적용");
                return false;
            }

            SEMan sem = player.GetSEMan();
            // 이미 걸려 있으면 우리가 건 것이 아니므로 false — 보호가 끝나도 해제하지 않는다.
            if (sem.HaveStatusEffect(statusEffect.NameHash())) return false;
            // Returning true marks the effect as added here, so End will remove it.
            sem.AddStatusEffect(statusEffect, false, 0, 0f, -1);
            return true;
        }

        /// <summary>무적 없이 깃털 효과만 추가한다(새로 걸었으면 true).</summary>
        internal static bool BeginFeatherOnly(Player player)
        {
            GameObject capeItem = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("CapeFeather")
                : null;
            ItemDrop itemDrop = capeItem != null ? capeItem.GetComponent<ItemDrop>() : null;
            StatusEffect statusEffect = itemDrop != null ? itemDrop.m_itemData.m_shared.m_equipStatusEffect : null;
            if (statusEffect == null) return false;
            SEMan sem = player.GetSEMan();
            if (sem.HaveStatusEffect(statusEffect.NameHash())) return false;
            sem.AddStatusEffect(statusEffect, false, 0, 0f, -1);
            return true;
        }

        internal static void EndFeatherOnly(Player player, bool added)
        {
            // Only removes an effect that BeginFeatherOnly reported as added.
            if (player == null || !added) return;
            GameObject capeItem = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("CapeFeather")
                : null;
            ItemDrop itemDrop = capeItem != null ? capeItem.GetComponent<ItemDrop>() : null;
            StatusEffect statusEffect = itemDrop != null ? itemDrop.m_itemData.m_shared.m_equipStatusEffect : null;
            if (statusEffect != null) player.GetSEMan().RemoveStatusEffect(statusEffect.NameHash(), true);
        }

        /// <summary>N초간 깃털 효과를 유지한다(연장 가능).</summary>
        internal static void FeatherFor(Player player, float seconds)
        {
            // Zero or negative durations are ignored and no timer is created.
            if (player == null || seconds <= 0f) return;
            ArenaFeatherTimer timer = player.GetComponent<ArenaFeatherTimer>();
            // Each player has at most one timer, and later calls reuse it.
            if (timer == null) timer = player.gameObject.AddComponent<ArenaFeatherTimer>();
            timer.Extend(seconds);
        }

        internal static void End(Player player, bool addedFeather)
        {
            if (player == null) return;

            // God mode is always turned off, whether or not the effect was found or added.
            player.SetGodMode(false);

            if (!addedFeather) return;

            GameObject capeItem = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("CapeFeather")
                : null;
            ItemDrop itemDrop = capeItem != null ? capeItem.GetComponent<ItemDrop>() : null;
            StatusEffect statusEffect = itemDrop != null ? itemDrop.m_itemData.m_shared.m_equipStatusEffect : null;

            if (statusEffect != null)
                player.GetSEMan().RemoveStatusEffect(statusEffect.NameHash(), true);
        }
    }

    /// <summary>
    /// Holds the feather effect on its Player until _until, then removes itself and the effect.
    /// </summary>
    internal class ArenaFeatherTimer : MonoBehaviour
    {
        private Player _player;
        private bool _added;
        private float _until;
        internal void Extend(float seconds)
        {
            if (_player == null)
            {
                _player = GetComponent<Player>();
                // The effect is applied only on the first Extend, and _added records whether
                // removal is owed when the timer is destroyed.
                _added = _player != null && ArenaFallProtection.BeginFeatherOnly(_player);
            }
            // Max keeps the later deadline. With _until at 20 s, a call at 10 s for 5 s leaves it
            // at 20 s.
            _until = Mathf.Max(_until, Time.time + seconds);
        }
        private void Update()
        {
            // The timer also ends at once if there is no Player on the object.
            if (_player == null || Time.time >= _until) Destroy(this);
        }
        private void OnDestroy() => ArenaFallProtection.EndFeatherOnly(_player, _added);
    }
}
