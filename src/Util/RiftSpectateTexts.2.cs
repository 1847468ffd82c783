/*
 * Holds the spectator-mode notices in a two-level table, first by key and then by language code,
 * and hands them out through Get. A caller passes one of the four constants, and Get resolves the
 * current game language against the static Table. It falls back to English when that language has
 * no sentence and to the key itself when the key is unknown. The table is filled once on first use
 * of the class and only read afterwards.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// 관전 안내 문장 표 — 9개 언어(ko·en·ru·de·pt_BR·zh-cn·ja·vi·cz).
    /// </summary>
    internal static class RiftSpectateTexts
    {
        // 국지화 키 — 관전 화면에 띄우는 4종 문장: 시작 알림 / 조작 안내 / 대상 없음 / 보상 제외.
        internal const string Start = "rift_spectate_start";
        /// <summary>
        /// The Hint sentence spells out the arrow-key, mouse-click and Alt+X controls, but only as
        /// display text; nothing in this class binds those keys, so the wording must be kept in
        /// line with wherever the input is handled.
        /// </summary>
        internal const string Hint = "rift_spectate_hint";
        /// <summary>
        /// NoTarget is an entry in its own right, so an empty spectate list still shows a
        /// translated message rather than the raw key.
        /// </summary>
        internal const string NoTarget = "rift_spectate_notarget";
        /// <summary>
        /// The Excluded entry sits before NoTarget in Table, which has no effect because lookups go
        /// by key, not by position.
        /// </summary>
        internal const string Excluded = "rift_spectate_excluded";

        /// <summary>키와 현재 게임 언어로 문장을 돌려준다. 없는 언어는 영어로 대체, 키조차 없으면 키를 그대로 돌려준다.</summary>
        internal static string Get(string key)
        {
            // A missing key short-circuits here and is returned as is, for example
            // "rift_spectate_notarget" if its entry were removed.
            if (!Table.TryGetValue(key, out Dictionary<string, string> texts)) return key;
            // The exact current code must be a key in the inner dictionary. Entries are added with
            // the [key] = form, so a repeated code overwrites the earlier sentence instead of
            // failing at startup.
            if (texts.TryGetValue(GameLanguage.CurrentCode, out var text)) return text;
            // Reached only when the current language is absent, for example an unlisted code such
            // as "fr". The sentence then comes from "en", so each entry must keep an English line
            // or this indexer throws.
            return texts["en"];
        }

        // ── 번역 표 ──────────────────────────────────────────────────
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [Start] = new Dictionary<string, string>
            {
                ["ko"] = "목숨을 모두 잃었습니다. 남은 동료를 관전합니다.",
                ["en"] = "Out of lives. You are now spectating your teammates.",
                ["ru"] = "Жизни закончились. Вы наблюдаете за союзниками.",
                ["de"] = "Keine Leben mehr. Du schaust jetzt deinen Mitspielern zu.",
                ["pt_BR"] = "Sem vidas. Você está assistindo seus companheiros.",
                ["zh-cn"] = "生命已耗尽,正在观战队友。",
                ["ja"] = "ライフがなくなりました。仲間を観戦します。",
                ["vi"] = "Hết mạng. Bạn đang xem đồng đội chơi.",
                ["cz"] = "Došly životy. Sledujete své spoluhráče.",
            },
            [Hint] = new Dictionary<string, string>
            {
                ["ko"] = "관전 중  [좌/우 방향키 또는 마우스 클릭] 대상 변경   [Alt+X] 관전 종료",
                ["en"] = "Spectating  [Left/Right arrow or mouse click] switch target   [Alt+X] stop spectating",
                ["ru"] = "Наблюдение  [Стрелки влево/вправо или клик мыши] сменить цель   [Alt+X] выйти",
                ["de"] = "Zuschauen  [Pfeil links/rechts oder Mausklick] Ziel wechseln   [Alt+X] beenden",
                ["pt_BR"] = "Assistindo  [Seta esquerda/direita ou clique] trocar alvo   [Alt+X] sair",
                ["zh-cn"] = "观战中  [左/右方向键或鼠标点击] 切换目标   [Alt+X] 结束观战",
                ["ja"] = "観戦中  [左右キーまたはマウスクリック] 対象変更   [Alt+X] 観戦終了",
                ["vi"] = "Đang xem  [Phím trái/phải hoặc click chuột] đổi mục tiêu   [Alt+X] thoát",
                ["cz"] = "Sledování  [Šipka vlevo/vpravo nebo klik myši] změna cíle   [Alt+X] ukončit",
            },
            [Excluded] = new Dictionary<string, string>
            {
                ["ko"] = "관전 중이라 이번 클리어 보상과 기록에서 제외됩니다.",
                ["en"] = "You are spectating, so you are excluded from this clear's rewards and record.",
                ["ru"] = "Вы наблюдаете, поэтому не получаете награду и запись за это прохождение.",
                ["de"] = "Du schaust nur zu und bekommst für diesen Abschluss weder Belohnung noch Eintrag.",
                ["pt_BR"] = "Você está assistindo, então fica de fora das recompensas e do registro desta conclusão.",
                ["zh-cn"] = "你正在观战,不会获得本次通关的奖励和记录。",
                ["ja"] = "観戦中のため、今回のクリア報酬と記録の対象外です。",
                ["vi"] = "Bạn đang xem nên không nhận thưởng và không được ghi nhận lần hoàn thành này.",
                ["cz"] = "Sledujete, takže jste vyloučeni z odměn a záznamu tohoto dokončení.",
            },
            [NoTarget] = new Dictionary<string, string>
            {
                ["ko"] = "관전 대상 없음",
                ["en"] = "No one to watch",
                ["ru"] = "Нет целей",
                ["de"] = "Niemand zum Zuschauen",
                ["pt_BR"] = "Ninguém para assistir",
                ["zh-cn"] = "没有可观战的对象",
                ["ja"] = "観戦対象なし",
                ["vi"] = "Không có ai để xem",
                ["cz"] = "Není koho sledovat",
            },
        };
    }
}
