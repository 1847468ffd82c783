/*
 * Supplies the chat and console texts for the admin rift commands: opening and closing event
 * rifts, rift del and rift pass. Each constant is an outer key of Table, whose rows hold
 * per-language templates, several of them with composite format placeholders. The one-argument Get
 * picks the row's entry for GameLanguage.CurrentCode, falls back to English, and returns the key
 * unchanged when no row exists. The params overload runs that lookup and then fills the
 * placeholders with string.Format. TierName builds a tier key and resolves it through
 * RiftLocalization instead of this class's table, turning an unresolved key back into the raw tier
 * id.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Messages for the server manager "rift event" command.
    /// The wording follows the manager's instructions; the comments say who acts.
    /// </summary>
    internal static class RiftEventTexts
    {
        // ---- Open an event rift ----

        /// <summary>The event rift opened at the altar; anyone can enter. {0} is the region name.</summary>
        internal const string Opened = "rift_event_opened";

        /// <summary>The open event rift was closed by command. {0} is the region name.</summary>
        internal const string Closed = "rift_event_closed";

        /// <summary>Close was requested but this region has no open event rift. {0} is the region name.</summary>
        internal const string None = "rift_event_none";

        /// <summary>Not a server admin, so the command is refused.</summary>
        internal const string Denied = "rift_event_denied";

        /// <summary>The region name did not match anything. {0} is the name the manager typed.</summary>
        internal const string Invalid = "rift_event_invalid";

        /// <summary>The region is not available yet or is disabled. {0} is the region name.</summary>
        internal const string Unsupported = "rift_event_unsupported";

        /// <summary>Wrong usage. {0} is the command itself.</summary>
        internal const string Usage = "rift_event_usage";

        /// <summary>List of region keys; {0} is the list.</summary>
        internal const string Regions = "rift_event_regions";

        /// <summary>Sent when the world has not been entered yet.</summary>
        internal const string NotReady = "rift_event_notready";

        /// <summary>A rift is disappearing. {0} is the region name.</summary>
        internal const string Vanish = "rift_event_vanish";

        /// <summary>The player is too far from the altar to act there. {0} is the region name.</summary>
        internal const string AltarFar = "rift_event_altar_far";

        /// <summary>This altar already has a rift open, so an event rift cannot open here.</summary>
        internal const string AltarHasRift = "rift_event_altar_busy";

        /// <summary>The region already has an event rift open, so opening another is refused.</summary>
        internal const string Busy = "rift_event_busy";

        // ---- Remove objects (rift del) ----

        /// <summary>{0} is the removed count, the rest is per-kind detail.</summary>
        internal const string DelDone = "rift_del_done";

        /// <summary>There were no rift objects to remove.</summary>
        internal const string DelNone = "rift_del_none";

        /// <summary>Usage of rift del.</summary>
        internal const string DelUsage = "rift_del_usage";

        // ---- Forced boss phase pass ----

        /// <summary>Usage of rift pass.</summary>
        internal const string PassUsage = "rift_pass_usage";

        /// <summary>pass removed 1/3 of a phase HP range; {0} is the boss id, {1} is the new HP percent.</summary>
        internal const string PassDone = "rift_pass_done";

        /// <summary>pass in the final phase; the boss is never killed by this. {0} is the boss id.</summary>
        internal const string PassLast = "rift_pass_last";

        /// <summary>pass found no living boss in the instance.</summary>
        internal const string PassNoBoss = "rift_pass_noboss";

        /// <summary>pass found the boss mid phase-change; nothing was removed.</summary>
        internal const string PassBusy = "rift_pass_busy";

        /// <summary>
        /// Looks up the template and fills its placeholders. Callers must pass at least as many
        /// values as the highest placeholder index plus one. DelDone uses {0} to {4} and needs five
        /// values, PassDone needs two, and Opened, Closed, None, Invalid, Unsupported, Usage,
        /// Regions, Vanish, AltarFar, Busy and PassLast each need one. Too few values throw
        /// FormatException, while extra ones are ignored. Example: Get(PassDone, "X", 50) in
        /// English gives "Lowered the X boss to 50% HP."
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            // A single string argument fits the one-argument overload in its normal form, and
            // overload resolution prefers that over the empty params expansion, so this call
            // reaches the plain lookup and does not recurse. The result is either a localized
            // template or the key itself.
            string text = Get(key);
            // When no values are given, or a null array is passed explicitly, the template is
            // returned as is, so a placeholder like {0} stays visible instead of making
            // string.Format throw. An unknown key also goes through string.Format without harm,
            // since none of the keys contains a brace.
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>
        /// Returns the raw template without formatting, so texts with placeholders come back with
        /// {0} and the like still in them; those need the params overload. The placeholder-free
        /// keys, namely Denied, NotReady, AltarHasRift, DelNone, DelUsage, PassUsage, PassBusy and
        /// PassNoBoss, can be resolved here directly.
        /// </summary>
        internal static string Get(string key)
        {
            // A missing row is not an error: the key string itself, such as "rift_event_opened",
            // is what the player sees. A null key instead makes this lookup throw
            // ArgumentNullException.
            if (!Table.TryGetValue(key, out var row))
                return key;
            // Codes are matched by ordinal, case-sensitive comparison. A code absent from the row,
            // for example "fr", or one that differs only in case, for example "ZH-CN", gets the
            // English template. The English entry is read with the indexer and would throw
            // KeyNotFoundException for a row without "en", so every row that is added must include
            // one.
            return row.TryGetValue(GameLanguage.CurrentCode, out var text) ? text : row["en"];
        }

        /// <summary>
        /// Localized tier name, taken from the localization table; the tier id itself when it has no entry.
        /// </summary>
        internal static string TierName(string tierId)
        {
            // Example: tierId "3" gives "rift_tier_3". A null tierId is concatenated as an empty
            // string, which gives "rift_tier_".
            string key = "rift_tier_" + tierId;
            // The key is resolved through RiftLocalization rather than through Table below, which
            // holds no "rift_tier_" keys.
            string text = RiftLocalization.Get(key);
            // A result equal to the key is treated as not found. If "rift_tier_3" comes back
            // unchanged, the method returns "3", so the player sees the bare id instead of the
            // internal key. Any other result is returned as the localized name. An unresolved null
            // tierId comes back as null.
            return text == key ? tierId : text;
        }

        /// <summary>
        /// Rows are keyed by the constants above, and each lists the same nine language codes. Row
        /// order has no effect on lookups, so the rows need not follow the order of the constants.
        /// Indexer-style initialization means a repeated key overwrites the earlier row without
        /// error. Placeholder indices must agree across all languages of a row, because the same
        /// argument list fills whichever language is picked. In the DelDone texts, {0} is the total
        /// and {1} to {4} are gateways, arenas, monsters and other, in that order, in every
        /// language.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [Opened] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 이벤트 균열이 제단에 열렸습니다. 누구나 입장할 수 있습니다.",
                ["en"]    = "{0} event Rift opened at the altar. Anyone can enter.",
                ["ru"]    = "{0} (событие) открыт у алтаря. Войти может любой игрок.",
                ["de"]    = "{0} (Event) wurde am Altar geöffnet. Jeder kann eintreten.",
                ["pt_BR"] = "{0} (evento) aberta no altar. Qualquer um pode entrar.",
                ["zh-cn"] = "{0}活动已在祭坛开启,任何人都可以进入。",
                ["ja"]    = "{0}のイベントが祭壇に開きました。誰でも入場できます。",
                ["vi"]    = "{0} sự kiện đã mở tại bàn thờ. Ai cũng có thể vào.",
                ["cz"]    = "{0} (událost) se otevřela u oltáře. Může vstoupit kdokoli.",
            },
            [Closed] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 이벤트 균열을 강제로 종료했습니다.",
                ["en"]    = "{0} event Rift was forcibly closed.",
                ["ru"]    = "{0} (событие) принудительно закрыт.",
                ["de"]    = "{0} (Event) wurde zwangsweise beendet.",
                ["pt_BR"] = "{0} (evento) foi encerrada à força.",
                ["zh-cn"] = "{0}活动已被强制关闭。",
                ["ja"]    = "{0}のイベントを強制終了しました。",
                ["vi"]    = "{0} sự kiện đã bị đóng cưỡng chế.",
                ["cz"]    = "{0} (událost) byla násilně ukončena.",
            },
            [None] = new Dictionary<string, string>
            {
                ["ko"]    = "열린 {0} 이벤트 균열이 없습니다.",
                ["en"]    = "There is no open event Rift for {0}.",
                ["ru"]    = "Открытого события для {0} нет.",
                ["de"]    = "Für {0} ist kein Event-Riss geöffnet.",
                ["pt_BR"] = "Não há evento aberto para {0}.",
                ["zh-cn"] = "没有已开启的{0}活动。",
                ["ja"]    = "開いている{0}のイベントはありません。",
                ["vi"]    = "Không có sự kiện nào đang mở cho {0}.",
                ["cz"]    = "Pro {0} není otevřená žádná událost.",
            },
            [Denied] = new Dictionary<string, string>
            {
                ["ko"]    = "서버 관리자만 사용할 수 있는 명령입니다.",
                ["en"]    = "Only server admins can use this command.",
                ["ru"]    = "Эту команду могут использовать только администраторы сервера.",
                ["de"]    = "Nur Server-Admins können diesen Befehl verwenden.",
                ["pt_BR"] = "Somente administradores do servidor podem usar este comando.",
                ["zh-cn"] = "只有服务器管理员才能使用此命令。",
                ["ja"]    = "このコマンドはサーバー管理者のみ使用できます。",
                ["vi"]    = "Chỉ quản trị viên máy chủ mới dùng được lệnh này.",
                ["cz"]    = "Tento příkaz mohou používat jen správci serveru.",
            },
            [Invalid] = new Dictionary<string, string>
            {
                ["ko"]    = "알 수 없는 지역입니다: {0}",
                ["en"]    = "Unknown region: {0}",
                ["ru"]    = "Неизвестный регион: {0}",
                ["de"]    = "Unbekannte Region: {0}",
                ["pt_BR"] = "Região desconhecida: {0}",
                ["zh-cn"] = "未知地区:{0}",
                ["ja"]    = "不明な地域です:{0}",
                ["vi"]    = "Khu vực không hợp lệ: {0}",
                ["cz"]    = "Neznámá oblast: {0}",
            },
            [Unsupported] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 균열은 아직 지원하지 않거나 비활성화되어 있습니다.",
                ["en"]    = "The {0} Rift is not available yet or is disabled.",
                ["ru"]    = "Разлом {0} пока недоступен или отключён.",
                ["de"]    = "Der Riss {0} ist noch nicht verfügbar oder deaktiviert.",
                ["pt_BR"] = "A Fenda {0} ainda não está disponível ou está desativada.",
                ["zh-cn"] = "{0}裂隙尚未开放或已被禁用。",
                ["ja"]    = "{0}の亀裂はまだ利用できないか、無効になっています。",
                ["vi"]    = "Khe nứt {0} chưa khả dụng hoặc đã bị tắt.",
                ["cz"]    = "Trhlina {0} ještě není dostupná nebo je vypnutá.",
            },
            [Usage] = new Dictionary<string, string>
            {
                ["ko"]    = "사용법: {0} <지역>",
                ["en"]    = "Usage: {0} <region>",
                ["ru"]    = "Использование: {0} <регион>",
                ["de"]    = "Verwendung: {0} <Region>",
                ["pt_BR"] = "Uso: {0} <região>",
                ["zh-cn"] = "用法:{0} <地区>",
                ["ja"]    = "使い方:{0} <地域>",
                ["vi"]    = "Cách dùng: {0} <khu vực>",
                ["cz"]    = "Použití: {0} <oblast>",
            },
            [Regions] = new Dictionary<string, string>
            {
                ["ko"]    = "지역: {0}",
                ["en"]    = "Regions: {0}",
                ["ru"]    = "Регионы: {0}",
                ["de"]    = "Regionen: {0}",
                ["pt_BR"] = "Regiões: {0}",
                ["zh-cn"] = "地区:{0}",
                ["ja"]    = "地域:{0}",
                ["vi"]    = "Khu vực: {0}",
                ["cz"]    = "Oblasti: {0}",
            },
            [NotReady] = new Dictionary<string, string>
            {
                ["ko"]    = "월드에 접속한 뒤에 사용하세요.",
                ["en"]    = "Join a world first.",
                ["ru"]    = "Сначала зайдите в мир.",
                ["de"]    = "Betritt zuerst eine Welt.",
                ["pt_BR"] = "Entre em um mundo primeiro.",
                ["zh-cn"] = "请先进入世界。",
                ["ja"]    = "先にワールドへ参加してください。",
                ["vi"]    = "Hãy vào một thế giới trước.",
                ["cz"]    = "Nejdřív vstup do světa.",
            },
            [Vanish] = new Dictionary<string, string>
            {
                ["ko"]    = "{0}이 사라집니다.",
                ["en"]    = "The {0} is disappearing.",
                ["ru"]    = "{0}: разлом исчезает.",
                ["de"]    = "{0} verschwindet.",
                ["pt_BR"] = "{0} está desaparecendo.",
                ["zh-cn"] = "{0}即将消失。",
                ["ja"]    = "{0}が消えます。",
                ["vi"]    = "{0} sắp biến mất.",
                ["cz"]    = "{0} mizí.",
            },
            [AltarFar] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 제단 가까이에서 열어 주세요.",
                ["en"]    = "Please open it close to the {0} altar.",
                ["ru"]    = "Откройте его рядом с алтарём: {0}.",
                ["de"]    = "Bitte öffne ihn in der Nähe des Altars: {0}.",
                ["pt_BR"] = "Abra perto do altar: {0}.",
                ["zh-cn"] = "请在{0}祭坛附近开启。",
                ["ja"]    = "{0}の祭壇の近くで開いてください。",
                ["vi"]    = "Hãy mở gần bàn thờ {0}.",
                ["cz"]    = "Otevři ji poblíž oltáře: {0}.",
            },
            [AltarHasRift] = new Dictionary<string, string>
            {
                ["ko"]    = "이 제단에는 이미 열린 균열이 있습니다. 다른 제단에서 열어 주세요.",
                ["en"]    = "This altar already has an open Rift. Please open it at another altar.",
                ["ru"]    = "У этого алтаря уже открыт разлом. Откройте его у другого алтаря.",
                ["de"]    = "An diesem Altar ist bereits ein Riss geöffnet. Bitte öffne ihn an einem anderen Altar.",
                ["pt_BR"] = "Este altar já tem uma Fenda aberta. Abra em outro altar.",
                ["zh-cn"] = "这座祭坛已有开启的裂隙。请在其他祭坛开启。",
                ["ja"]    = "この祭壇にはすでに開いている亀裂があります。別の祭壇で開いてください。",
                ["vi"]    = "Bàn thờ này đã có Khe nứt đang mở. Hãy mở ở bàn thờ khác.",
                ["cz"]    = "Tento oltář už má otevřenou trhlinu. Otevři ji u jiného oltáře.",
            },
            [Busy] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 이벤트 균열이 이미 열려 있습니다. 먼저 종료해 주세요.",
                ["en"]    = "A {0} event Rift is already open. Close it first.",
                ["ru"]    = "Событие {0} уже открыто. Сначала закройте его.",
                ["de"]    = "Ein Event-Riss für {0} ist bereits geöffnet. Beende ihn zuerst.",
                ["pt_BR"] = "Já há um evento de {0} aberto. Encerre-o primeiro.",
                ["zh-cn"] = "{0}活动已经开启。请先关闭它。",
                ["ja"]    = "{0}のイベントはすでに開いています。先に終了してください。",
                ["vi"]    = "Sự kiện {0} đã đang mở. Hãy đóng nó trước.",
                ["cz"]    = "Událost {0} je již otevřená. Nejprve ji ukonči.",
            },
            [DelDone] = new Dictionary<string, string>
            {
                ["ko"]    = "균열 오브젝트 {0}개를 제거했습니다 (게이트웨이 {1}, 아레나 {2}, 몬스터 {3}, 기타 {4})",
                ["en"]    = "Removed {0} Rift objects (gateways {1}, arenas {2}, monsters {3}, other {4})",
                ["ru"]    = "Удалено объектов разлома: {0} (порталы {1}, арены {2}, монстры {3}, прочее {4})",
                ["de"]    = "{0} Riss-Objekte entfernt (Tore {1}, Arenen {2}, Monster {3}, Sonstiges {4})",
                ["pt_BR"] = "{0} objetos da Fenda removidos (portais {1}, arenas {2}, monstros {3}, outros {4})",
                ["zh-cn"] = "已移除{0}个裂隙对象(传送门{1}、竞技场{2}、怪物{3}、其他{4})",
                ["ja"]    = "亀裂オブジェクトを{0}個削除しました(ゲートウェイ{1}、アリーナ{2}、モンスター{3}、その他{4})",
                ["vi"]    = "Đã xóa {0} đối tượng Khe nứt (cổng {1}, đấu trường {2}, quái vật {3}, khác {4})",
                ["cz"]    = "Odstraněno {0} objektů trhliny (brány {1}, arény {2}, příšery {3}, ostatní {4})",
            },
            [DelNone] = new Dictionary<string, string>
            {
                ["ko"]    = "제거할 균열 오브젝트가 없습니다.",
                ["en"]    = "There are no Rift objects to remove.",
                ["ru"]    = "Нет объектов разлома для удаления.",
                ["de"]    = "Es gibt keine Riss-Objekte zum Entfernen.",
                ["pt_BR"] = "Não há objetos da Fenda para remover.",
                ["zh-cn"] = "没有可移除的裂隙对象。",
                ["ja"]    = "削除する亀裂オブジェクトはありません。",
                ["vi"]    = "Không có đối tượng Khe nứt nào để xóa.",
                ["cz"]    = "Není žádný objekt trhliny k odstranění.",
            },
            [DelUsage] = new Dictionary<string, string>
            {
                ["ko"]    = "사용법: rift del (관리자 전용: 월드의 모든 균열 아레나와 균열 오브젝트를 제거, 제단과 기록판은 유지)",
                ["en"]    = "Usage: rift del (admin only: removes every Rift arena and Rift object in the world, altars and record boards stay)",
                ["ru"]    = "Использование: rift del (только для админов: удаляет все арены и объекты разломов в мире, алтари и доски рекордов остаются)",
                ["de"]    = "Verwendung: rift del (nur Admins: entfernt alle Riss-Arenen und Riss-Objekte der Welt, Altäre und Rekordtafeln bleiben)",
                ["pt_BR"] = "Uso: rift del (somente admin: remove todas as arenas e objetos da Fenda do mundo, altares e quadros de recordes permanecem)",
                ["zh-cn"] = "用法:rift del(仅管理员:移除世界中所有裂隙竞技场和裂隙对象,祭坛和记录板保留)",
                ["ja"]    = "使い方:rift del(管理者専用:ワールド内のすべての亀裂アリーナと亀裂オブジェクトを削除、祭壇と記録板は残る)",
                ["vi"]    = "Cách dùng: rift del (chỉ quản trị viên: xóa mọi đấu trường và đối tượng Khe nứt trong thế giới, bàn thờ và bảng kỷ lục được giữ lại)",
                ["cz"]    = "Použití: rift del (jen pro správce: odstraní všechny arény a objekty trhlin ve světě, oltáře a tabule rekordů zůstanou)",
            },
            [PassUsage] = new Dictionary<string, string>
            {
                ["ko"]    = "사용법: rift pass (관리자 전용: 균열 보스 체력을 지금 페이즈 구간의 1/3씩 깎음. 3번이면 다음 페이즈, 마지막 구간에서는 처치하지 않음)",
                ["en"]    = "Usage: rift pass (admin only: removes 1/3 of the current phase HP range from the Rift boss; 3 uses reach the next phase, it never kills in the last phase)",
                ["ru"]    = "Использование: rift pass (только для админов: отнимает у босса разлома 1/3 диапазона HP текущей фазы; 3 раза — следующая фаза, в последней фазе не убивает)",
                ["de"]    = "Verwendung: rift pass (nur Admins: zieht dem Riss-Boss 1/3 des HP-Bereichs der aktuellen Phase ab; 3-mal führt zur nächsten Phase, in der letzten Phase tötet es nicht)",
                ["pt_BR"] = "Uso: rift pass (somente admin: remove 1/3 da faixa de vida da fase atual do chefe da Fenda; 3 usos levam à próxima fase, na última fase não mata)",
                ["zh-cn"] = "用法:rift pass(仅管理员:扣除裂隙首领当前阶段血量区间的1/3;3次进入下一阶段,最后阶段不会击杀)",
                ["ja"]    = "使い方:rift pass(管理者専用:亀裂ボスのHPを現フェーズ幅の1/3ずつ削る。3回で次のフェーズ、最終フェーズでは倒さない)",
                ["vi"]    = "Cách dùng: rift pass (chỉ quản trị viên: trừ 1/3 khoảng máu của giai đoạn hiện tại; 3 lần sang giai đoạn kế tiếp, giai đoạn cuối không hạ gục)",
                ["cz"]    = "Použití: rift pass (jen pro správce: ubere bossovi trhliny 1/3 rozsahu zdraví aktuální fáze; 3× posune do další fáze, v poslední fázi nezabije)",
            },
            [PassDone] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 보스 체력을 {1}%까지 깎았습니다.",
                ["en"]    = "Lowered the {0} boss to {1}% HP.",
                ["ru"]    = "Здоровье босса {0} снижено до {1}%.",
                ["de"]    = "Der Boss von {0} wurde auf {1}% HP gesenkt.",
                ["pt_BR"] = "A vida do chefe de {0} foi reduzida para {1}%.",
                ["zh-cn"] = "已将{0}首领的血量降至{1}%。",
                ["ja"]    = "{0}のボスのHPを{1}%まで削りました。",
                ["vi"]    = "Đã giảm máu trùm {0} xuống {1}%.",
                ["cz"]    = "Zdraví bosse oblasti {0} sníženo na {1}%.",
            },
            [PassLast] = new Dictionary<string, string>
            {
                ["ko"]    = "{0} 보스는 마지막 구간입니다. rift pass로는 처치하지 않습니다.",
                ["en"]    = "The {0} boss is in its final third. rift pass does not kill it.",
                ["ru"]    = "Босс {0} в последней трети. rift pass его не убивает.",
                ["de"]    = "Der Boss von {0} ist im letzten Drittel. rift pass tötet ihn nicht.",
                ["pt_BR"] = "O chefe de {0} está no último terço. rift pass não o mata.",
                ["zh-cn"] = "{0}首领处于最后三分之一。rift pass 不会击杀它。",
                ["ja"]    = "{0}のボスは最後の3分の1です。rift passでは倒しません。",
                ["vi"]    = "Trùm {0} đang ở phần ba cuối. rift pass không hạ gục nó.",
                ["cz"]    = "Boss oblasti {0} je v poslední třetině. rift pass ho nezabije.",
            },
            [PassBusy] = new Dictionary<string, string>
            {
                ["ko"]    = "페이즈 전환 중입니다. 전환 연출이 끝난 뒤 rift pass를 다시 입력하세요.",
                ["en"]    = "A phase transition is in progress. Run rift pass again after it ends.",
                ["ru"]    = "Идёт смена фазы. Повторите rift pass после её окончания.",
                ["de"]    = "Phasenwechsel läuft. Gib rift pass danach erneut ein.",
                ["pt_BR"] = "Transição de fase em andamento. Use rift pass novamente quando terminar.",
                ["zh-cn"] = "正在进行阶段转换。结束后请再次输入 rift pass。",
                ["ja"]    = "フェーズ移行中です。終了後にもう一度 rift pass を入力してください。",
                ["vi"]    = "Đang chuyển giai đoạn. Hãy nhập lại rift pass sau khi kết thúc.",
                ["cz"]    = "Probíhá změna fáze. Po jejím skončení zadejte rift pass znovu.",
            },
            [PassNoBoss] = new Dictionary<string, string>
            {
                ["ko"]    = "넘길 수 있는 살아 있는 균열 보스가 없습니다.",
                ["en"]    = "There is no living Rift boss to advance.",
                ["ru"]    = "Нет живого босса разлома для перехода.",
                ["de"]    = "Es gibt keinen lebenden Riss-Boss zum Weiterschalten.",
                ["pt_BR"] = "Não há chefe da Fenda vivo para avançar.",
                ["zh-cn"] = "没有可推进的存活裂隙首领。",
                ["ja"]    = "進められる生きている亀裂ボスがいません。",
                ["vi"]    = "Không có trùm Khe nứt còn sống để chuyển giai đoạn.",
                ["cz"]    = "Není žádný živý boss trhliny k posunutí.",
            },
        };
    }
}
