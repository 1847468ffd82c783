/*
 * Produces and shows the messages for the item gate cap. RiftItemCapTexts turns a message key and
 * arguments into text in the current game language. ItemCapNotice converts tier ids to display
 * names through RiftEventTexts.TierName, formats them, and shows the result to the local player.
 * Equip and craft denials pass through a per-text cooldown measured in unscaled time. Unequip and
 * release notices are shown on every call.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Altar;
using UnityEngine;

namespace Rift.Util
{
    // 관문 캡 아이템 차단(전방향). 착용·제작 차단 시 메시지 안내
    internal static class RiftItemCapTexts
    {
        /// <summary>
        /// EquipDenied and CraftDenied fill the placeholders described on the table. Every row has
        /// the same nine language codes, including en, which Get relies on for its fallback.
        /// </summary>
        internal const string EquipDenied = "rift_itemcap_equip_denied";
        internal const string CraftDenied = "rift_itemcap_craft_denied";
        /// <summary>
        /// Unlike the denial texts, Unequipped takes the number of removed items as {0} and the
        /// required tier name as {1}. Released takes only {0}, the tier name that is now allowed.
        /// </summary>
        internal const string Unequipped = "rift_itemcap_unequipped";
        internal const string Released = "rift_itemcap_released";

        // {0} 필요 관문, {1} 현재 관문
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [EquipDenied] = new Dictionary<string, string>
            {
                ["ko"] = "이 장비를 장착하려면 {0} 균열까지 돌파해야 합니다. (현재 관문: {1})",
                ["en"] = "To equip this gear, break through the Rifts up to {0}. (Current gate: {1})",
                ["ru"] = "Чтобы надеть это снаряжение, пройдите разломы до {0} включительно. (Текущий рубеж: {1})",
                ["de"] = "Um diese Ausrüstung anzulegen, musst du bis zum {0}-Riss durchbrechen. (Aktuelles Tor: {1})",
                ["pt_BR"] = "Para equipar este item, supere as Fendas até {0}. (Portal atual: {1})",
                ["zh-cn"] = "要装备此物品,必须先突破到{0}裂隙。(当前关卡: {1})",
                ["ja"] = "この装備を身につけるには、{0}の裂け目まで突破する必要があります。(現在の関門: {1})",
                ["vi"] = "Để trang bị món này, hãy đột phá các Khe nứt đến {0}. (Cửa ải hiện tại: {1})",
                ["cz"] = "Abys mohl tuto výbavu nasadit, musíš prorazit trhliny až do {0}. (Aktuální brána: {1})",
            },
            [CraftDenied] = new Dictionary<string, string>
            {
                ["ko"] = "이 아이템을 제작/업그레이드하려면 {0} 균열까지 돌파해야 합니다. (현재 관문: {1})",
                ["en"] = "To craft or upgrade this item, break through the Rifts up to {0}. (Current gate: {1})",
                ["ru"] = "Чтобы создать или улучшить этот предмет, пройдите разломы до {0} включительно. (Текущий рубеж: {1})",
                ["de"] = "Um diesen Gegenstand herzustellen oder zu verbessern, musst du bis zum {0}-Riss durchbrechen. (Aktuelles Tor: {1})",
                ["pt_BR"] = "Para criar ou melhorar este item, supere as Fendas até {0}. (Portal atual: {1})",
                ["zh-cn"] = "要制作或升级此物品,必须先突破到{0}裂隙。(当前关卡: {1})",
                ["ja"] = "このアイテムを製作/強化するには、{0}の裂け目まで突破する必要があります。(現在の関門: {1})",
                ["vi"] = "Để chế tạo hoặc nâng cấp vật phẩm này, hãy đột phá các Khe nứt đến {0}. (Cửa ải hiện tại: {1})",
                ["cz"] = "Abys mohl tento předmět vyrobit nebo vylepšit, musíš prorazit trhliny až do {0}. (Aktuální brána: {1})",
            },
            [Unequipped] = new Dictionary<string, string>
            {
                ["ko"] = "아이템 제한으로 장비 {0}개를 해제했습니다. {1} 균열을 돌파하면 다시 장착할 수 있습니다.",
                ["en"] = "Item limit: {0} equipped item(s) were unequipped. Break through the {1} Rift to equip them again.",
                ["ru"] = "Ограничение предметов: снято снаряжения: {0}. Пройдите разлом {1}, чтобы снова его надеть.",
                ["de"] = "Gegenstandslimit: {0} angelegte Gegenstände wurden abgelegt. Durchbrich den {1}-Riss, um sie wieder anzulegen.",
                ["pt_BR"] = "Limite de itens: {0} item(ns) equipado(s) foram removidos. Supere a Fenda {1} para equipá-los de novo.",
                ["zh-cn"] = "受物品限制,已卸下 {0} 件装备。突破{1}裂隙后可再次装备。",
                ["ja"] = "アイテム制限により装備{0}個を外しました。{1}の裂け目を突破すると再び装備できます。",
                ["vi"] = "Giới hạn vật phẩm: đã tháo {0} trang bị. Đột phá Khe nứt {1} để trang bị lại.",
                ["cz"] = "Limit předmětů: bylo sundáno {0} kusů výbavy. Proraž trhlinu {1} a budeš je moci nasadit znovu.",
            },
            [Released] = new Dictionary<string, string>
            {
                ["ko"] = "이제 {0} 지역 장비까지 장착/제작할 수 있습니다.",
                ["en"] = "You can now equip and craft gear up to the {0} region.",
                ["ru"] = "Теперь можно надевать и создавать снаряжение до региона {0} включительно.",
                ["de"] = "Du kannst jetzt Ausrüstung bis zur Region {0} anlegen und herstellen.",
                ["pt_BR"] = "Agora você pode equipar e criar itens até a região {0}.",
                ["zh-cn"] = "现在可以装备和制作到{0}区域的装备。",
                ["ja"] = "{0}地域の装備まで装備/製作できるようになりました。",
                ["vi"] = "Bây giờ bạn có thể trang bị và chế tạo đồ đến vùng {0}.",
                ["cz"] = "Nyní můžeš nasazovat a vyrábět výbavu až do oblasti {0}.",
            },
        };

        /// <summary>
        /// An unknown key returns the key string itself, so a typo shows up as raw text and does
        /// not throw. A known key uses the current language's template, or the en row otherwise.
        /// With no args the template is returned unformatted. With args, string.Format throws
        /// FormatException if the template references an index beyond args. Example:
        /// Get(EquipDenied, "Swamp", "Meadows") in en gives "To equip this gear, break through the
        /// Rifts up to Swamp. (Current gate: Meadows)".
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            if (!Table.TryGetValue(key, out Dictionary<string, string> langs)) return key;
            string format = langs.TryGetValue(GameLanguage.CurrentCode, out string f) ? f : langs["en"];
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }

    // 차단도 쿨다운으로 표시(과도한 오버레이 방지)
    internal static class ItemCapNotice
    {
        /// <summary>
        /// Maps each fully formatted message to the unscaled time before which that same text is
        /// suppressed. Because the key is the text, a different tier pair or a language switch
        /// counts as a new message. Entries are only ever added or overwritten, never removed.
        /// </summary>
        private static readonly Dictionary<string, float> NextAt = new Dictionary<string, float>();

        internal static void EquipDenied(string needTierId, string gateTierId)
            => Denied(RiftItemCapTexts.EquipDenied, needTierId, gateTierId);

        internal static void CraftDenied(string needTierId, string gateTierId)
            => Denied(RiftItemCapTexts.CraftDenied, needTierId, gateTierId);

        /// <summary>
        /// Centered and not throttled. count is placed into {0} as a number.
        /// </summary>
        internal static void Unequipped(int count, string needTierId)
            => Show(MessageHud.MessageType.Center,
                RiftItemCapTexts.Get(RiftItemCapTexts.Unequipped, count, RiftEventTexts.TierName(needTierId)));

        /// <summary>
        /// Shown in the top-left corner and not throttled.
        /// </summary>
        internal static void Released(string tierId)
            => Show(MessageHud.MessageType.TopLeft,
                RiftItemCapTexts.Get(RiftItemCapTexts.Released, RiftEventTexts.TierName(tierId)));

        /// <summary>
        /// Formatting happens before the cooldown check because the formatted text is the throttle
        /// key. Example with a 2 s cooldown: a call at t=10 shows the message and sets next to 12.
        /// A call at 11.5 returns silently. A call at 12 shows it again and sets next to 14.
        /// </summary>
        private static void Denied(string key, string needTierId, string gateTierId)
        {
            string text = RiftItemCapTexts.Get(key, RiftEventTexts.TierName(needTierId), RiftEventTexts.TierName(gateTierId));
            float now = Time.unscaledTime;
            // Suppression needs both an existing entry and a current time before it. A text never
            // seen before always passes.
            if (NextAt.TryGetValue(text, out float next) && now < next) return;
            // A negative configured cooldown is clamped to 0. If Plugin.ItemTiers is null, the 2 s
            // default applies. The cooldown is recorded before Show, so it starts even when no
            // local player exists to receive the message.
            NextAt[text] = now + Mathf.Max(0f, Plugin.ItemTiers?.MessageCooldownSeconds ?? 2f);
            Show(MessageHud.MessageType.Center, text);
        }

        private static void Show(MessageHud.MessageType type, string text)
        {
            // Messages go only to the local player. When there is none, nothing is shown and no
            // error is raised.
            Player player = Player.m_localPlayer;
            if (player != null) player.Message(type, text, 0, null);
        }
    }
}
