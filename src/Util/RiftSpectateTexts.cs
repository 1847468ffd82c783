/*
 * Supplies the on-screen texts shown while a player who has run out of lives spectates teammates,
 * from the start notice and control hint to the exit and no-target labels. Get picks the current
 * game language's string for a key constant, falls back to English, and returns an unknown key as
 * is. Table uses the constants as its keys, so key and entry stay in step.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    internal static class RiftSpectateTexts
    {
        /// <summary>
        /// Five keys for Get. The entries in Table are listed in a different order from these
        /// constants, which does not matter for a dictionary lookup.
        /// </summary>
        internal const string Start = "rift_spectate_start";
        /// <summary>
        /// The Hint and Exit strings only describe the Left/Right arrow, mouse click and Alt+X
        /// controls; this class binds no input.
        /// </summary>
        internal const string Hint = "rift_spectate_hint";
        internal const string NoTarget = "rift_spectate_notarget";
        internal const string Excluded = "rift_spectate_excluded";
        internal const string Exit = "rift_spectate_exit";

        /// <summary>
        /// When the key is missing from Table, Get returns it unchanged, so a typo in a caller's
        /// key comes back as the raw id, such as "rift_spectate_x", instead of throwing.
        /// </summary>
        internal static string Get(string key)
        {
            if (!Table.TryGetValue(key, out var langs)) return key;
            // CurrentCode is matched exactly against the nine codes in the entry. With "vi",
            // Get(NoTarget) returns the Vietnamese line; with a code not in the entry, it returns
            // the English "No one to watch".
            return langs.TryGetValue(GameLanguage.CurrentCode, out var s) ? s : langs["en"];
        }

        /// <summary>
        /// Indexer initializers overwrite on a repeated key instead of throwing, so adding a second
        /// entry under an existing constant would replace the earlier one without warning.
        /// </summary>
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
                ["cz"] = "Došly životy. Sledujete své spoluhráče."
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
                ["cz"] = "Sledování  [Šipka vlevo/vpravo nebo klik myši] změna cíle   [Alt+X] ukončit"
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
                ["cz"] = "Sledujete, takže jste vyloučeni z odměn a záznamu tohoto dokončení."
            },
            [Exit] = new Dictionary<string, string>
            {
                ["ko"] = "Alt+X  나가기",
                ["en"] = "Alt+X  Exit",
                ["ru"] = "Alt+X  Выход",
                ["de"] = "Alt+X  Beenden",
                ["pt_BR"] = "Alt+X  Sair",
                ["zh-cn"] = "Alt+X  退出",
                ["ja"] = "Alt+X  終了",
                ["vi"] = "Alt+X  Thoát",
                ["cz"] = "Alt+X  Ukončit"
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
                ["cz"] = "Není koho sledovat"
            }
        };
    }
}
