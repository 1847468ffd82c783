/*
 * Supplies the nine-language texts for the rift event and rift del commands: opening and closing
 * event rifts, refusals, usage hints and object-removal results. Each public constant serves as
 * both the name a caller passes to Get and the row key in Table. Get resolves the language from
 * GameLanguage.CurrentCode, falls back first to English and then to the key itself, and formats
 * only when arguments are supplied. TierName supplies the localized region names found in
 * RiftLocalization, and unknown tiers fall back to the raw id.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    // 관리자 균열 명령(이벤트 열기/닫기, 오브젝트 제거) 전용 문구입니다.
    internal static class RiftEventTexts
    {
        /// <summary>
        /// These are compile-time constants, so Table's initializer can use them as keys even
        /// though it is declared later in the class. Some values differ from the constant's name;
        /// for example, AltarHasRift maps to "rift_event_altar_busy".
        /// </summary>
        internal const string Opened = "rift_event_opened";
        internal const string Closed = "rift_event_closed";
        internal const string None = "rift_event_none";
        internal const string Denied = "rift_event_denied";
        internal const string Invalid = "rift_event_invalid";
        internal const string Unsupported = "rift_event_unsupported";
        internal const string Usage = "rift_event_usage";
        internal const string Regions = "rift_event_regions";
        internal const string NotReady = "rift_event_notready";
        /// <summary>
        /// Vanish and AltarFar each have a single {0} placeholder in every language.
        /// </summary>
        internal const string Vanish = "rift_event_vanish";
        internal const string AltarFar = "rift_event_altar_far";
        internal const string AltarHasRift = "rift_event_altar_busy";
        /// <summary>
        /// DelDone expects five arguments in the order total, gateways, arenas, monsters, other;
        /// DelNone and DelUsage have no placeholders.
        /// </summary>
        internal const string DelDone = "rift_del_done";
        internal const string DelNone = "rift_del_none";
        internal const string DelUsage = "rift_del_usage";

        /// <summary>
        /// The text is formatted only when arguments are present. With null or an empty array the
        /// raw text is returned, so messages without placeholders pass through untouched. With
        /// English active, Get(DelDone, 7, 2, 1, 3, 1) yields "Removed 7 Rift objects (gateways 2,
        /// arenas 1, monsters 3, other 1)".
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            string value = Get(key);
            // When arguments are passed, the template may not use a placeholder index above
            // args.Length - 1, or string.Format throws FormatException. Opened needs one argument
            // and DelDone needs all five.
            return args == null || args.Length == 0 ? value : string.Format(value, args);
        }

        /// <summary>
        /// Follows the same resolution as RiftBoardTexts.Get, but over this class's own Table.
        /// </summary>
        internal static string Get(string key)
        {
            Dictionary<string, string> languages;
            if (!Table.TryGetValue(key, out languages))
            {
                // Unknown keys come back unchanged, so a missing row shows its key text, such as
                // "rift_event_opened", instead of throwing.
                return key;
            }
            string value;
            // A code outside the nine stored codes falls back to English. Every row defines en, so
            // this indexer finds a value for each row present.
            return languages.TryGetValue(GameLanguage.CurrentCode, out value) ? value : languages["en"];
        }

        internal static string TierName(string tierId)
        {
            // The tier id gets the rift_tier_ prefix, so "plains" becomes "rift_tier_plains".
            string key = "rift_tier_" + tierId;
            string value = RiftLocalization.Get(key);
            // A result equal to the key is treated as having no translation, and the bare tier id
            // is returned. An unknown tier such as "xyz" therefore reads "xyz" in a message rather
            // than "rift_tier_xyz".
            return value == key ? tierId : value;
        }

        /// <summary>
        /// The fifteen rows, one for each constant above, are written out directly, and each lists
        /// the same nine codes that RiftBoardTexts uses: ko, en, ru, de, pt_BR, zh-cn, ja, vi and
        /// cz. Opened, Closed, None, Invalid, Unsupported, Usage, Regions, Vanish and AltarFar use
        /// {0}, DelDone uses {0} to {4}, and the remaining rows have no placeholders. A new row
        /// needs an en entry, because Get reads it with the indexer as the fallback.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            { Opened, new Dictionary<string, string>
                {
                    { "ko", "{0} 이벤트 균열이 제단에 열렸습니다. 누구나 입장할 수 있습니다." },
                    { "en", "{0} event Rift opened at the altar. Anyone can enter." },
                    { "ru", "{0} (событие) открыт у алтаря. Войти может любой игрок." },
                    { "de", "{0} (Event) wurde am Altar geöffnet. Jeder kann eintreten." },
                    { "pt_BR", "{0} (evento) aberta no altar. Qualquer um pode entrar." },
                    { "zh-cn", "{0}活动已在祭坛开启,任何人都可以进入。" },
                    { "ja", "{0}のイベントが祭壇に開きました。誰でも入場できます。" },
                    { "vi", "{0} sự kiện đã mở tại bàn thờ. Ai cũng có thể vào." },
                    { "cz", "{0} (událost) se otevřela u oltáře. Může vstoupit kdokoli." } }
            },
            { Closed, new Dictionary<string, string>
                {
                    { "ko", "{0} 이벤트 균열을 강제로 종료했습니다." },
                    { "en", "{0} event Rift was forcibly closed." },
                    { "ru", "{0} (событие) принудительно закрыт." },
                    { "de", "{0} (Event) wurde zwangsweise beendet." },
                    { "pt_BR", "{0} (evento) foi encerrada à força." },
                    { "zh-cn", "{0}活动已被强制关闭。" },
                    { "ja", "{0}のイベントを強制終了しました。" },
                    { "vi", "{0} sự kiện đã bị đóng cưỡng chế." },
                    { "cz", "{0} (událost) byla násilně ukončena." } }
            },
            { None, new Dictionary<string, string>
                {
                    { "ko", "열린 {0} 이벤트 균열이 없습니다." },
                    { "en", "There is no open event Rift for {0}." },
                    { "ru", "Открытого события для {0} нет." },
                    { "de", "Für {0} ist kein Event-Riss geöffnet." },
                    { "pt_BR", "Não há evento aberto para {0}." },
                    { "zh-cn", "没有已开启的{0}活动。" },
                    { "ja", "開いている{0}のイベントはありません。" },
                    { "vi", "Không có sự kiện nào đang mở cho {0}." },
                    { "cz", "Pro {0} není otevřená žádná událost." } }
            },
            { Denied, new Dictionary<string, string>
                {
                    { "ko", "서버 관리자만 사용할 수 있는 명령입니다." },
                    { "en", "Only server admins can use this command." },
                    { "ru", "Эту команду могут использовать только администраторы сервера." },
                    { "de", "Nur Server-Admins können diesen Befehl verwenden." },
                    { "pt_BR", "Somente administradores do servidor podem usar este comando." },
                    { "zh-cn", "只有服务器管理员才能使用此命令。" },
                    { "ja", "このコマンドはサーバー管理者のみ使用できます。" },
                    { "vi", "Chỉ quản trị viên máy chủ mới dùng được lệnh này." },
                    { "cz", "Tento příkaz mohou používat jen správci serveru." } }
            },
            { Invalid, new Dictionary<string, string>
                {
                    { "ko", "알 수 없는 지역입니다: {0}" },
                    { "en", "Unknown region: {0}" },
                    { "ru", "Неизвестный регион: {0}" },
                    { "de", "Unbekannte Region: {0}" },
                    { "pt_BR", "Região desconhecida: {0}" },
                    { "zh-cn", "未知地区:{0}" },
                    { "ja", "不明な地域です:{0}" },
                    { "vi", "Khu vực không hợp lệ: {0}" },
                    { "cz", "Neznámá oblast: {0}" } }
            },
            { Unsupported, new Dictionary<string, string>
                {
                    { "ko", "{0} 균열은 아직 지원하지 않거나 비활성화되어 있습니다." },
                    { "en", "The {0} Rift is not available yet or is disabled." },
                    { "ru", "Разлом {0} пока недоступен или отключён." },
                    { "de", "Der Riss {0} ist noch nicht verfügbar oder deaktiviert." },
                    { "pt_BR", "A Fenda {0} ainda não está disponível ou está desativada." },
                    { "zh-cn", "{0}裂隙尚未开放或已被禁用。" },
                    { "ja", "{0}の亀裂はまだ利用できないか、無効になっています。" },
                    { "vi", "Khe nứt {0} chưa khả dụng hoặc đã bị tắt." },
                    { "cz", "Trhlina {0} ještě není dostupná nebo je vypnutá." } }
            },
            { Usage, new Dictionary<string, string>
                {
                    { "ko", "사용법: {0} <지역>" },
                    { "en", "Usage: {0} <region>" },
                    { "ru", "Использование: {0} <регион>" },
                    { "de", "Verwendung: {0} <Region>" },
                    { "pt_BR", "Uso: {0} <região>" },
                    { "zh-cn", "用法:{0} <地区>" },
                    { "ja", "使い方:{0} <地域>" },
                    { "vi", "Cách dùng: {0} <khu vực>" },
                    { "cz", "Použití: {0} <oblast>" } }
            },
            { Regions, new Dictionary<string, string>
                {
                    { "ko", "지역: {0}" },
                    { "en", "Regions: {0}" },
                    { "ru", "Регионы: {0}" },
                    { "de", "Regionen: {0}" },
                    { "pt_BR", "Regiões: {0}" },
                    { "zh-cn", "地区:{0}" },
                    { "ja", "地域:{0}" },
                    { "vi", "Khu vực: {0}" },
                    { "cz", "Oblasti: {0}" } }
            },
            { NotReady, new Dictionary<string, string>
                {
                    { "ko", "월드에 접속한 뒤에 사용하세요." },
                    { "en", "Join a world first." },
                    { "ru", "Сначала зайдите в мир." },
                    { "de", "Betritt zuerst eine Welt." },
                    { "pt_BR", "Entre em um mundo primeiro." },
                    { "zh-cn", "请先进入世界。" },
                    { "ja", "先にワールドへ参加してください。" },
                    { "vi", "Hãy vào một thế giới trước." },
                    { "cz", "Nejdřív vstup do světa." } }
            },
            { Vanish, new Dictionary<string, string>
                {
                    { "ko", "{0}이 사라집니다." },
                    { "en", "The {0} is disappearing." },
                    { "ru", "{0}: разлом исчезает." },
                    { "de", "{0} verschwindet." },
                    { "pt_BR", "{0} está desaparecendo." },
                    { "zh-cn", "{0}即将消失。" },
                    { "ja", "{0}が消えます。" },
                    { "vi", "{0} sắp biến mất." },
                    { "cz", "{0} mizí." } }
            },
            { AltarFar, new Dictionary<string, string>
                {
                    { "ko", "{0} 제단 가까이에서 열어 주세요." },
                    { "en", "Please open it close to the {0} altar." },
                    { "ru", "Откройте его рядом с алтарём: {0}." },
                    { "de", "Bitte öffne ihn in der Nähe des Altars: {0}." },
                    { "pt_BR", "Abra perto do altar: {0}." },
                    { "zh-cn", "请在{0}祭坛附近开启。" },
                    { "ja", "{0}の祭壇の近くで開いてください。" },
                    { "vi", "Hãy mở gần bàn thờ {0}." },
                    { "cz", "Otevři ji poblíž oltáře: {0}." } }
            },
            { AltarHasRift, new Dictionary<string, string>
                {
                    { "ko", "이 제단에는 이미 열린 균열이 있습니다. 다른 제단에서 열어 주세요." },
                    { "en", "This altar already has an open Rift. Please open it at another altar." },
                    { "ru", "У этого алтаря уже открыт разлом. Откройте его у другого алтаря." },
                    { "de", "An diesem Altar ist bereits ein Riss geöffnet. Bitte öffne ihn an einem anderen Altar." },
                    { "pt_BR", "Este altar já tem uma Fenda aberta. Abra em outro altar." },
                    { "zh-cn", "这座祭坛已有开启的裂隙。请在其他祭坛开启。" },
                    { "ja", "この祭壇にはすでに開いている亀裂があります。別の祭壇で開いてください。" },
                    { "vi", "Bàn thờ này đã có Khe nứt đang mở. Hãy mở ở bàn thờ khác." },
                    { "cz", "Tento oltář už má otevřenou trhlinu. Otevři ji u jiného oltáře." } }
            },
            { DelDone, new Dictionary<string, string>
                {
                    { "ko", "균열 오브젝트 {0}개를 제거했습니다 (게이트웨이 {1}, 아레나 {2}, 몬스터 {3}, 기타 {4})" },
                    { "en", "Removed {0} Rift objects (gateways {1}, arenas {2}, monsters {3}, other {4})" },
                    { "ru", "Удалено объектов разлома: {0} (порталы {1}, арены {2}, монстры {3}, прочее {4})" },
                    { "de", "{0} Riss-Objekte entfernt (Tore {1}, Arenen {2}, Monster {3}, Sonstiges {4})" },
                    { "pt_BR", "{0} objetos da Fenda removidos (portais {1}, arenas {2}, monstros {3}, outros {4})" },
                    { "zh-cn", "已移除{0}个裂隙对象(传送门{1}、竞技场{2}、怪物{3}、其他{4})" },
                    { "ja", "亀裂オブジェクトを{0}個削除しました(ゲートウェイ{1}、アリーナ{2}、モンスター{3}、その他{4})" },
                    { "vi", "Đã xóa {0} đối tượng Khe nứt (cổng {1}, đấu trường {2}, quái vật {3}, khác {4})" },
                    { "cz", "Odstraněno {0} objektů trhliny (brány {1}, arény {2}, příšery {3}, ostatní {4})" } }
            },
            { DelNone, new Dictionary<string, string>
                {
                    { "ko", "제거할 균열 오브젝트가 없습니다." },
                    { "en", "There are no Rift objects to remove." },
                    { "ru", "Нет объектов разлома для удаления." },
                    { "de", "Es gibt keine Riss-Objekte zum Entfernen." },
                    { "pt_BR", "Não há objetos da Fenda para remover." },
                    { "zh-cn", "没有可移除的裂隙对象。" },
                    { "ja", "削除する亀裂オブジェクトはありません。" },
                    { "vi", "Không có đối tượng Khe nứt nào để xóa." },
                    { "cz", "Není žádný objekt trhliny k odstranění." } }
            },
            { DelUsage, new Dictionary<string, string>
                {
                    { "ko", "사용법: rift del (관리자 전용: 월드의 모든 균열 아레나와 균열 오브젝트를 제거, 제단과 기록판은 유지)" },
                    { "en", "Usage: rift del (admin only: removes every Rift arena and Rift object in the world, altars and record boards stay)" },
                    { "ru", "Использование: rift del (только для админов: удаляет все арены и объекты разломов в мире, алтари и доски рекордов остаются)" },
                    { "de", "Verwendung: rift del (nur Admins: entfernt alle Riss-Arenen und Riss-Objekte der Welt, Altäre und Rekordtafeln bleiben)" },
                    { "pt_BR", "Uso: rift del (somente admin: remove todas as arenas e objetos da Fenda do mundo, altares e quadros de recordes permanecem)" },
                    { "zh-cn", "用法:rift del(仅管理员:移除世界中所有裂隙竞技场和裂隙对象,祭坛和记录板保留)" },
                    { "ja", "使い方:rift del(管理者専用:ワールド内のすべての亀裂アリーナと亀裂オブジェクトを削除、祭壇と記録板は残る)" },
                    { "vi", "Cách dùng: rift del (chỉ quản trị viên: xóa mọi đấu trường và đối tượng Khe nứt trong thế giới, bàn thờ và bảng kỷ lục được giữ lại)" },
                    { "cz", "Použití: rift del (jen pro správce: odstraní všechny arény a objekty trhlin ve světě, oltáře a tabule rekordů zůstanou)" } }
            }
        };
    }
}
