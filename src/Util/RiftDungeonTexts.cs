/*
 * Maps each dungeon message key to its text in the current game language. The constants double as
 * the outer keys of Table, a dictionary of per-language dictionaries that its initializer builds
 * once and that is only read afterwards. Get passes the lookup to TryGet and, when the key has no
 * row, returns the key itself, so a missing entry is shown as its raw key rather than as null.
 * TryGet finds the key's row first, then picks the entry for GameLanguage.CurrentCode, and uses
 * the row's English entry when that code has none.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Messages shown inside the underground boss dungeon.
    /// The wording follows what the player sees; the comments say who acts.
    /// </summary>
    internal static class RiftDungeonTexts
    {
        // ---- Entrance ----

        /// <summary>Entering the dungeon is refused because host and this client use different versions.</summary>
        internal const string VersionMismatch = "rift_dn_version_mismatch";

        // ---- Lever and portals ----

        /// <summary>The lever piece in the dungeon.</summary>
        internal const string LeverName = "rift_dn_lever_name";

        /// <summary>Hover text of the lever before it is pulled.</summary>
        internal const string LeverPull = "rift_dn_lever_pull";

        /// <summary>Hover text of the lever once it has been pulled.</summary>
        internal const string LeverPulled = "rift_dn_lever_pulled";

        /// <summary>Message right after the lever is pulled.</summary>
        internal const string LeverDone = "rift_dn_lever_done";

        /// <summary>Name of the portal that leads to the boss.</summary>
        internal const string PortalBoss = "rift_dn_portal_boss";

        /// <summary>Name of the portal that leads to the next floor.</summary>
        internal const string PortalNext = "rift_dn_portal_next";

        /// <summary>Sent when the boss portal appears.</summary>
        internal const string PortalBossUp = "rift_dn_portal_boss_up";

        /// <summary>Sent when the portal to the next floor opens.</summary>
        internal const string PortalNextUp = "rift_dn_portal_next_up";

        /// <summary>Sent when the boss chamber is not open yet.</summary>
        internal const string PortalBossBlocked = "rift_dn_portal_boss_blocked";

        /// <summary>
        /// Resolves a key to display text. A key with no row comes back unchanged, so a missing
        /// entry such as "rift_dn_unknown" shows up on screen as that string instead of null or an
        /// exception. A key that has a row always yields real text, because TryGet returns true for
        /// it even when only the English fallback exists. Callers that need to know whether text
        /// was found should call TryGet instead.
        /// </summary>
        internal static string Get(string key)
        {
            // With CurrentCode "de", Get(LeverName) yields "Uralter Hebel"; with a code that no
            // row lists, such as "fr", it yields "Ancient Lever".
            return TryGet(key, out string text) ? text : key;
        }

        /// <summary>Whether the key has text; if the language is missing the English text is used.</summary>
        internal static bool TryGet(string key, out string text)
        {
            // An out parameter must be assigned on every path before returning, so it is set to
            // null here; it stays null only when the method returns false.
            text = null;
            // A null key makes this dictionary lookup throw ArgumentNullException rather than
            // return false.
            if (!Table.TryGetValue(key, out var row))
                return false;
            // Language codes are matched with the default ordinal, case-sensitive string comparer,
            // so "zh-CN" does not match the "zh-cn" entry and gets the English text. The English
            // entry is read with the indexer, which throws KeyNotFoundException if a row lacks
            // "en"; each row below has one, and any new row needs one too.
            text = row.TryGetValue(GameLanguage.CurrentCode, out var value) ? value : row["en"];
            // True means only that the key exists; it does not tell whether the current language
            // had its own text or the English fallback was used.
            return true;
        }

        /// <summary>
        /// The outer key is one of the constants above and the inner key is a language code; each
        /// row lists the same nine codes. The initializer uses indexer assignment, so a key
        /// repeated here would silently replace the earlier row instead of throwing as Add would.
        /// None of these texts carries a format placeholder, and this class never formats them, so
        /// a brace added to a text would appear literally.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [VersionMismatch] = new Dictionary<string, string>
            {
                ["ko"]    = "던전 구조 버전이 달라 입장할 수 없습니다. 방장과 같은 버전의 Rift 모드로 업데이트하세요.",
                ["en"]    = "Dungeon version mismatch: you cannot enter. Update the Rift mod to the same version as the host.",
                ["ru"]    = "Версия подземелья не совпадает, вход невозможен. Обновите мод Rift до версии хоста.",
                ["de"]    = "Dungeon-Version stimmt nicht überein, Eintritt nicht möglich. Aktualisiere die Rift-Mod auf die Version des Hosts.",
                ["pt_BR"] = "Versão da masmorra incompatível: não é possível entrar. Atualize o mod Rift para a mesma versão do anfitrião.",
                ["zh-cn"] = "地牢版本不一致，无法进入。请将 Rift 模组更新到与房主相同的版本。",
                ["ja"]    = "ダンジョンのバージョンが一致しないため入場できません。ホストと同じバージョンの Rift MOD に更新してください。",
                ["vi"]    = "Phiên bản hầm ngục không khớp nên không thể vào. Hãy cập nhật mod Rift lên cùng phiên bản với chủ phòng.",
                ["cz"]    = "Verze dungeonu nesouhlasí, vstup není možný. Aktualizujte mod Rift na stejnou verzi jako hostitel.",
            },
            [LeverName] = new Dictionary<string, string>
            {
                ["ko"]    = "고대의 레버",
                ["en"]    = "Ancient Lever",
                ["ru"]    = "Древний рычаг",
                ["de"]    = "Uralter Hebel",
                ["pt_BR"] = "Alavanca antiga",
                ["zh-cn"] = "远古拉杆",
                ["ja"]    = "古代のレバー",
                ["vi"]    = "Cần gạt cổ đại",
                ["cz"]    = "Prastará páka",
            },
            [LeverPull] = new Dictionary<string, string>
            {
                ["ko"]    = "레버 당기기",
                ["en"]    = "Pull the lever",
                ["ru"]    = "Потянуть рычаг",
                ["de"]    = "Hebel ziehen",
                ["pt_BR"] = "Puxar a alavanca",
                ["zh-cn"] = "拉动拉杆",
                ["ja"]    = "レバーを引く",
                ["vi"]    = "Kéo cần gạt",
                ["cz"]    = "Zatáhnout za páku",
            },
            [LeverPulled] = new Dictionary<string, string>
            {
                ["ko"]    = "이미 당겨진 레버",
                ["en"]    = "The lever is already pulled",
                ["ru"]    = "Рычаг уже потянут",
                ["de"]    = "Der Hebel ist bereits gezogen",
                ["pt_BR"] = "A alavanca já foi puxada",
                ["zh-cn"] = "拉杆已被拉下",
                ["ja"]    = "レバーはすでに引かれている",
                ["vi"]    = "Cần gạt đã được kéo",
                ["cz"]    = "Páka už je zatažená",
            },
            [LeverDone] = new Dictionary<string, string>
            {
                ["ko"]    = "멀리서 무거운 문이 열리는 소리가 들립니다. 왔던 길로 돌아가세요.",
                ["en"]    = "A heavy door grinds open far away. Return the way you came.",
                ["ru"]    = "Где-то вдали со скрежетом открывается тяжёлая дверь. Возвращайтесь тем же путём.",
                ["de"]    = "Weit entfernt öffnet sich knirschend eine schwere Tür. Kehrt auf demselben Weg zurück.",
                ["pt_BR"] = "Uma porta pesada se abre ao longe. Voltem pelo caminho por onde vieram.",
                ["zh-cn"] = "远处传来沉重的石门开启声。请沿原路返回。",
                ["ja"]    = "遠くで重い扉が開く音がした。来た道を引き返そう。",
                ["vi"]    = "Từ xa vọng lại tiếng cửa nặng mở ra. Hãy quay lại đường cũ.",
                ["cz"]    = "Daleko se se skřípěním otevírají těžké dveře. Vraťte se zpět stejnou cestou.",
            },
            [PortalBoss] = new Dictionary<string, string>
            {
                ["ko"]    = "보스 포탈",
                ["en"]    = "Boss Portal",
                ["ru"]    = "Портал босса",
                ["de"]    = "Bossportal",
                ["pt_BR"] = "Portal do chefe",
                ["zh-cn"] = "首领传送门",
                ["ja"]    = "ボスポータル",
                ["vi"]    = "Cổng trùm",
                ["cz"]    = "Portál bosse",
            },
            [PortalNext] = new Dictionary<string, string>
            {
                ["ko"]    = "다음 층 포탈",
                ["en"]    = "Next Floor Portal",
                ["ru"]    = "Портал на следующий этаж",
                ["de"]    = "Portal zur nächsten Ebene",
                ["pt_BR"] = "Portal para o próximo andar",
                ["zh-cn"] = "下一层传送门",
                ["ja"]    = "次の階層へのポータル",
                ["vi"]    = "Cổng tầng kế tiếp",
                ["cz"]    = "Portál do dalšího patra",
            },
            [PortalBossUp] = new Dictionary<string, string>
            {
                ["ko"]    = "보스 포탈이 나타났습니다.",
                ["en"]    = "The boss portal has appeared.",
                ["ru"]    = "Появился портал босса.",
                ["de"]    = "Das Bossportal ist erschienen.",
                ["pt_BR"] = "O portal do chefe apareceu.",
                ["zh-cn"] = "首领传送门出现了。",
                ["ja"]    = "ボスポータルが現れた。",
                ["vi"]    = "Cổng trùm đã xuất hiện.",
                ["cz"]    = "Portál bosse se objevil.",
            },
            [PortalNextUp] = new Dictionary<string, string>
            {
                ["ko"]    = "다음 층으로 가는 포탈이 열렸습니다.",
                ["en"]    = "The portal to the next floor has opened.",
                ["ru"]    = "Открылся портал на следующий этаж.",
                ["de"]    = "Das Portal zur nächsten Ebene hat sich geöffnet.",
                ["pt_BR"] = "O portal para o próximo andar se abriu.",
                ["zh-cn"] = "通往下一层的传送门已开启。",
                ["ja"]    = "次の階層へのポータルが開いた。",
                ["vi"]    = "Cổng đến tầng kế tiếp đã mở.",
                ["cz"]    = "Portál do dalšího patra se otevřel.",
            },
            [PortalBossBlocked] = new Dictionary<string, string>
            {
                ["ko"]    = "보스의 방은 아직 열리지 않았습니다.",
                ["en"]    = "The boss chamber is not open yet.",
                ["ru"]    = "Комната босса ещё не открыта.",
                ["de"]    = "Die Bosskammer ist noch nicht geöffnet.",
                ["pt_BR"] = "A câmara do chefe ainda não está aberta.",
                ["zh-cn"] = "首领房间尚未开放。",
                ["ja"]    = "ボスの部屋はまだ開いていない。",
                ["vi"]    = "Phòng trùm vẫn chưa mở.",
                ["cz"]    = "Komnata bosse ještě není otevřená.",
            },
        };
    }
}
