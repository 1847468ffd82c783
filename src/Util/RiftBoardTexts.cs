/*
 * Resolves UI text for the board from a nested in-memory table that maps a text key to a map from
 * language code to string. Each table entry is built by the L helper, which always fills the same
 * nine language codes. Get picks the string for the current game language, falls back to English,
 * and returns the key itself when the key is absent. The format overload runs that result through
 * string.Format. Region and Job add a key prefix to an id, and JobIdFromName goes the other way:
 * it scans JobIds and every translation to turn a displayed class name back into its id.
 */
using System;
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Text for the board UI, kept as in-code tables with one entry per
    /// supported language. A key resolves to the current game language,
    /// falls back to English, and an unknown key comes back unchanged.
    /// </summary>
    internal static class RiftBoardTexts
    {
        /// <summary>
        /// Looks the key up in Table first and only then chooses a language. A missing key is
        /// returned as it is, so an untranslated key shows on screen as its raw "rb_..." text
        /// rather than failing. The other members route all text through this method.
        /// </summary>
        internal static string Get(string key)
        {
            // Receives the per-language map for the key. Every map comes from L, so it holds
            // exactly the nine codes listed there.
            Dictionary<string, string> langs;
            // A single TryGetValue handles both the lookup and the missing case. Dictionary throws
            // ArgumentNullException for a null key, so Get(null) throws rather than returning
            // null. Keys are matched ordinally and case-sensitively, so "RB_TITLE" is treated as
            // unknown and comes back unchanged.
            if (!Table.TryGetValue(key, out langs))
                return key;
            // Receives the translation for the current language code when one exists.
            string s;
            // The code match is exact and case-sensitive, so the current code must be spelled as
            // in L, for example "pt_BR" with an underscore and "zh-cn" in lower case with a
            // hyphen. Any other code falls back to English. The "en" indexer cannot throw for an
            // entry built by L, because L always sets "en". Example: for "rb_tab_mine", the code
            // "de" gives "Meine Bilanz", while a code such as "fr", which is not in the map, gives
            // "My Record".
            return langs.TryGetValue(GameLanguage.CurrentCode, out s) ? s : langs["en"];
        }

        /// <summary>
        /// Resolves the template through Get and then fills its {n} placeholders using the current
        /// culture. For example, Get("rb_rec_title_solo", Region("swamp")) under "ko" gives "늪 1인
        /// 기록". Extra arguments are ignored. A template that refers to an index beyond the
        /// arguments throws FormatException; for instance, "rb_lv_range" with one argument throws.
        /// For an unknown key, the key text itself becomes the format string.
        /// </summary>
        internal static string Get(string key, params object[] args) => string.Format(Get(key), args);

        /// <summary>
        /// Region name. The board carries region ids ("meadows",
        /// "mistlands"...), the rb_region_* keys are display texts only.
        /// Unknown ids come back as the id unchanged.
        /// </summary>
        internal static string Region(string tierId)
        {
            // Region ids map to keys by a plain prefix. For example, "mistlands" becomes
            // "rb_region_mistlands", which under "ja" reads "ミストランド". The id is case-sensitive, so
            // "Meadows" builds "rb_region_Meadows", which is not in the table.
            string key = "rb_region_" + tierId;
            // The ContainsKey check lets a missing region return the bare id instead of the
            // prefixed key that Get would return. For example, "ocean" comes back as "ocean", not
            // "rb_region_ocean". A null tierId concatenates to "rb_region_", which is not in the
            // table, so null is returned. When the check passes, Get's own lookup always succeeds,
            // so only the language choice is left.
            return Table.ContainsKey(key) ? Get(key) : tierId;
        }

        /// <summary>Class name. Unknown ids come back as the id unchanged.</summary>
        internal static string Job(string jobId)
        {
            // Uses the same prefix scheme as Region, with "rb_job_" and the capitalised class ids
            // from JobIds. For example, "Producer" becomes "rb_job_Producer", which under "en"
            // reads "Crafter".
            string key = "rb_job_" + jobId;
            // A missing class id is returned unchanged, as in Region, rather than as the prefixed
            // key. The match is case-sensitive: Job("producer") returns "producer", whereas
            // JobIdFromName ignores case. A null jobId builds "rb_job_", which is not in the
            // table, so it returns null.
            return Table.ContainsKey(key) ? Get(key) : jobId;
        }

        /// <summary>
        /// Inverse of <see cref="Job"/>: which class id a displayed class name
        /// belongs to. Accepts the id itself and every language's translation
        /// of it. Returns "" when nothing matches.
        /// </summary>
        internal static string JobIdFromName(string name)
        {
            // Null and empty input both give "", the same result as no match. No class id is
            // empty, so callers can treat "" as "not a class".
            if (string.IsNullOrEmpty(name)) return "";
            // Ids are tried in JobIds order, and the method returns at the first id whose own name
            // or any translation matches. That order settles the result if two classes ever shared
            // a translation. A name that matches nothing costs seven id checks plus sixty-three
            // translation checks.
            foreach (string id in JobIds)
            {
                // The id is compared before its translations and ignores case. So "PRODUCER" or
                // "tanker" resolve directly, even though no translation reads "Producer". There is
                // no trimming, so " Mage" with a leading space does not match anything.
                if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase)) return id;
                // This uses the indexer, not TryGetValue, so it throws KeyNotFoundException if a
                // JobIds entry has no rb_job_* entry. The rule in the comment above JobIds keeps
                // that from happening, and each of the seven shown ids has its entry.
                Dictionary<string, string> langs = Table["rb_job_" + id];
                // All nine translations are checked, not just the current language's. A name typed
                // or stored in any language therefore resolves whatever the game is set to. For
                // example, "Handwerker" gives "Producer", and "Tank" gives "Tanker" through its
                // English, German or Czech value. Value order does not matter, because any single
                // match returns the same id.
                foreach (string v in langs.Values)
                    if (string.Equals(v, name, StringComparison.OrdinalIgnoreCase)) return id;
            }
            // Reached only after every id and every translation has failed to match, including
            // ordinary text such as "Wizard".
            return "";
        }

        /// <summary>
        /// Builds one language map from nine positional strings. Parameter pt is stored under
        /// "pt_BR", zh under "zh-cn" and cz under "cz". All arguments are strings, so swapping two
        /// of them still compiles and silently shows text under the wrong language; the order must
        /// stay ko, en, ru, de, pt, zh, ja, vi, cz. Every call sets all nine keys, which is why
        /// Get's "en" fallback is always present. A new dictionary is made per entry, once, when
        /// Table is initialised.
        /// </summary>
        private static Dictionary<string, string> L(string ko, string en, string ru, string de, string pt, string zh, string ja, string vi, string cz) =>
            new Dictionary<string, string>
            {
                ["ko"] = ko, ["en"] = en, ["ru"] = ru, ["de"] = de,
                ["pt_BR"] = pt, ["zh-cn"] = zh, ["ja"] = ja, ["vi"] = vi, ["cz"] = cz
            };

        // Class ids, each with an rb_job_* entry below.
        private static readonly string[] JobIds = { "Paladin", "Tanker", "Berserker", "Rogue", "Mage", "Archer", "Producer" };

        /// <summary>
        /// Keys use the dictionary's default ordinal, case-sensitive comparer, so "rb_job_Paladin"
        /// needs its capital letter. The ["key"] = form calls the indexer setter, so a repeated key
        /// silently keeps its last value instead of throwing as Add would. Templates containing
        /// {0}, {1} or {2} are meant for the params overload of Get; the plain overload returns
        /// their braces as is. Some values, such as rb_hint_stone and rb_ev_notice, contain "\n"
        /// line breaks.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            // ----- shell, tabs, buttons ----------------------------------
            ["rb_title"] = L("RIFT 균열 진행도 현황판", "RIFT Progress Board", "RIFT Доска прогресса", "RIFT Fortschrittstafel", "RIFT Quadro de Progresso", "RIFT 进度榜", "RIFT 進行状況ボード", "RIFT Bảng tiến độ", "RIFT Tabule postupu"),
            ["rb_tab_ranking"] = L("전체 랭킹", "Overall Ranking", "Общий рейтинг", "Gesamtrangliste", "Ranking Geral", "总排行", "総合ランキング", "Xếp hạng chung", "Celkový žebříček"),
            ["rb_tab_region"] = L("지역별 기록", "Region Records", "Рекорды по регионам", "Regionsrekorde", "Recordes por Região", "地区记录", "地域別記録", "Kỷ lục theo vùng", "Rekordy regionů"),
            ["rb_tab_mine"] = L("내 기록", "My Record", "Мои рекорды", "Meine Bilanz", "Meu Registro", "我的记录", "マイ記録", "Kỷ lục của tôi", "Můj záznam"),
            ["rb_tab_rewards"] = L("보상 안내", "Rewards", "Награды", "Belohnungen", "Recompensas", "奖励说明", "報酬案内", "Phần thưởng", "Odměny"),
            ["rb_mode_solo"] = L("1인", "Solo", "Соло", "Solo", "Solo", "单人", "ソロ", "Đơn", "Sólo"),
            ["rb_mode_duo"] = L("2인", "Duo", "Дуэт", "Duo", "Dupla", "双人", "デュオ", "Đôi", "Duo"),
            ["rb_mode_event"] = L("이벤트", "Event", "Событие", "Event", "Evento", "活动", "イベント", "Sự kiện", "Událost"),
            ["rb_mode_vanilla"] = L("일반", "Normal", "Обычный", "Normal", "Normal", "普通", "通常", "Thường", "Běžný"),
            ["rb_label_region_progress"] = L("지역별 진행 현황", "Progress by Region", "Прогресс по регионам", "Fortschritt je Region", "Progresso por Região", "各地区进度", "地域別の進行状況", "Tiến độ theo vùng", "Postup podle regionů"),
            ["rb_label_top5"] = L("TOP 5", "TOP 5", "ТОП 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5"),
            ["rb_label_region_pick"] = L("지역 선택", "Select Region", "Выбор региона", "Region wählen", "Escolher Região", "选择地区", "地域選択", "Chọn vùng", "Výběr regionu"),
            ["rb_rec_rank"] = L("순위", "Rank", "Место", "Rang", "Posição", "排名", "順位", "Hạng", "Pořadí"),
            ["rb_rec_name"] = L("이름", "Name", "Имя", "Name", "Nome", "名称", "名前", "Tên", "Jméno"),
            ["rb_rec_job"] = L("직업", "Class", "Класс", "Klasse", "Classe", "职业", "職業", "Nghề", "Povolání"),
            ["rb_rec_time"] = L("클리어 시간", "Clear Time", "Время прохождения", "Zeit", "Tempo de Conclusão", "通关时间", "クリアタイム", "Thời gian hoàn thành", "Čas dokončení"),
            ["rb_my_lvlimit"] = L("레벨 구간", "Level Range", "Диапазон уровней", "Stufenbereich", "Faixa de Nível", "等级区间", "レベル帯", "Khoảng cấp", "Rozsah úrovní"),
            ["rb_my_progress"] = L("진행도", "Progress", "Прогресс", "Fortschritt", "Progresso", "进度", "進行度", "Tiến độ", "Postup"),
            ["rb_my_best"] = L("최단 기록", "Best Time", "Лучшее время", "Bestzeit", "Melhor Tempo", "最短记录", "最短記録", "Kỷ lục nhanh nhất", "Nejlepší čas"),
            ["rb_my_total"] = L("총 클리어", "Total Clears", "Всего прохождений", "Gesamt-Clears", "Total de Conclusões", "总通关", "総クリア数", "Tổng lần hoàn thành", "Celkem dokončení"),
            ["rb_my_event"] = L("이벤트 참가", "Event Entries", "Участий в событиях", "Event-Teilnahmen", "Participações em Eventos", "活动参与", "イベント参加", "Lượt tham gia sự kiện", "Účasti v událostech"),
            ["rb_my_grid"] = L("지역별 현황", "Status by Region", "Статус по регионам", "Status je Region", "Situação por Região", "各地区状况", "地域別の状況", "Tình trạng theo vùng", "Stav podle regionů"),
            ["rb_reward_panel"] = L("누적 보상", "Total Rewards", "Накопленные награды", "Gesammelte Belohnungen", "Recompensas Acumuladas", "累计奖励", "累計報酬", "Phần thưởng tích lũy", "Získané odměny"),
            ["rb_reward_skill"] = L("스킬 포인트", "Skill Points", "Очки навыков", "Fertigkeitspunkte", "Pontos de Habilidade", "技能点", "スキルポイント", "Điểm kỹ năng", "Body dovedností"),
            ["rb_reward_gold"] = L("골드 코인", "Gold Coins", "Золотые монеты", "Goldmünzen", "Moedas de Ouro", "金币", "ゴールドコイン", "Xu vàng", "Zlaté mince"),
            ["rb_reward_table"] = L("지역별 첫 클리어 보상", "First Clear Rewards by Region", "Награды за первое прохождение", "Belohnungen für den ersten Clear", "Recompensas do Primeiro Clear", "各地区首次通关奖励", "地域別 初回クリア報酬", "Phần thưởng lần đầu theo vùng", "Odměny za první dokončení"),
            ["rb_reward_card"] = L("카드 보상", "Card Reward", "Награда: карта", "Kartenbelohnung", "Recompensa de Carta", "卡片奖励", "カード報酬", "Thẻ thưởng", "Odměna kartou"),
            ["rb_card_default"] = L("카드 지급", "Card granted", "Выдаётся карта", "Karte wird vergeben", "Carta concedida", "发放卡片", "カード付与", "Tặng thẻ", "Karta udělena"),
            ["rb_card_values"] = L("HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}", "HP+{0} ST+{1} EI+{2}"),
            ["rb_rw_name"] = L("지역", "Region", "Регион", "Region", "Região", "地区", "地域", "Vùng", "Region"),
            ["rb_loading"] = L("불러오는 중...", "Loading...", "Загрузка...", "Wird geladen...", "Carregando...", "加载中...", "読み込み中...", "Đang tải...", "Načítání..."),
            ["rb_updated"] = L("마지막 갱신 {0}", "Last updated {0}", "Обновлено {0}", "Zuletzt aktualisiert {0}", "Última atualização {0}", "最近更新 {0}", "最終更新 {0}", "Cập nhật lần cuối {0}", "Naposledy aktualizováno {0}"),
            ["rb_status_done"] = L("완료", "Cleared", "Пройдено", "Geschafft", "Concluído", "已完成", "完了", "Hoàn thành", "Dokončeno"),
            ["rb_status_progress"] = L("진행중", "In Progress", "В процессе", "Läuft", "Em andamento", "进行中", "進行中", "Đang tiến hành", "Probíhá"),
            ["rb_status_waiting"] = L("대기중", "Pending", "Ожидание", "Ausstehend", "Pendente", "待开放", "待機中", "Chờ mở", "Čeká se"),
            ["rb_status_unsupported"] = L("미지원", "Unsupported", "Не поддерж.", "Nicht unterstützt", "Não suportado", "暂不支持", "未対応", "Chưa hỗ trợ", "Nepodporováno"),
            ["rb_lv_range"] = L("Lv {0}~{1}", "Lv {0}~{1}", "Ур. {0}~{1}", "Lv {0}~{1}", "Nv {0}~{1}", "Lv {0}~{1}", "Lv {0}~{1}", "Lv {0}~{1}", "Úr. {0}~{1}"),
            ["rb_level_job"] = L("Lv {0}  {1}", "Lv {0}  {1}", "Ур. {0}  {1}", "Lv {0}  {1}", "Nv {0}  {1}", "Lv {0}  {1}", "Lv {0}  {1}", "Lv {0}  {1}", "Úr. {0}  {1}"),
            ["rb_lv"] = L("Lv {0}", "Lv {0}", "Ур. {0}", "Lv {0}", "Nv {0}", "Lv {0}", "Lv {0}", "Lv {0}", "Úr. {0}"),
            ["rb_count"] = L("{0}명", "{0} players", "{0} игр.", "{0} Spieler", "{0} jogadores", "{0}人", "{0}人", "{0} người", "{0} hráčů"),
            ["rb_times"] = L("{0}회", "{0}x", "{0} раз", "{0}x", "{0}x", "{0}次", "{0}回", "{0} lần", "{0}x"),
            ["rb_kill"] = L("처치", "Defeated", "Побеждён", "Besiegt", "Derrotado", "已击败", "撃破", "Đã hạ", "Poražen"),
            ["rb_rank_event"] = L("클리어 {0} / 입장 {1}", "Clears {0} / Joins {1}", "Побед {0} / Входов {1}", "Siege {0} / Beitritte {1}", "Vitorias {0} / Entradas {1}", "通关 {0} / 参与 {1}", "クリア {0} / 参加 {1}", "Thắng {0} / Vào {1}", "Vítězství {0} / Vstupů {1}"),
            ["rb_rank_vanilla"] = L("처치 바이옴 {0} / 총 {1}회", "Biomes {0} / Total {1}", "Биомов {0} / Всего {1}", "Biome {0} / Gesamt {1}", "Biomas {0} / Total {1}", "击败生物群系 {0} / 共 {1} 次", "撃破バイオーム {0} / 計 {1}回", "Quần xã {0} / Tổng {1}", "Biomů {0} / Celkem {1}"),
            ["rb_rec_title_solo"] = L("{0} 1인 기록", "{0} Solo Records", "{0} - соло", "{0} Solo-Rekorde", "{0} Recordes Solo", "{0} 单人记录", "{0} ソロ記録", "{0} Kỷ lục đơn", "{0} sólo rekordy"),
            ["rb_rec_title_duo"] = L("{0} 2인 기록", "{0} Duo Records", "{0} - дуэт", "{0} Duo-Rekorde", "{0} Recordes em Dupla", "{0} 双人记录", "{0} デュオ記録", "{0} Kỷ lục đôi", "{0} duo rekordy"),
            ["rb_rec_title_over_solo"] = L("{0} 1인 구간 초과 기록", "{0} Solo Over-level Records", "{0} - соло, сверх уровня", "{0} Solo-Rekorde über Stufe", "{0} Recordes Solo acima do nível", "{0} 单人超等级记录", "{0} ソロ超過レベル記録", "{0} Kỷ lục đơn vượt cấp", "{0} sólo rekordy nad úrovní"),
            ["rb_rec_title_over_duo"] = L("{0} 2인 구간 초과 기록", "{0} Duo Over-level Records", "{0} - дуэт, сверх уровня", "{0} Duo-Rekorde über Stufe", "{0} Recordes em Dupla acima do nível", "{0} 双人超等级记录", "{0} デュオ超過レベル記録", "{0} Kỷ lục đôi vượt cấp", "{0} duo rekordy nad úrovní"),
            ["rb_rec_over_btn"] = L("Lv {0}~", "Lv {0}~", "Ур. {0}~", "Lv {0}~", "Nv {0}~", "Lv {0}~", "Lv {0}~", "Lv {0}~", "Úr. {0}~"),
            ["rb_rec_empty"] = L("아직 기록이 없습니다", "No records yet", "Рекордов пока нет", "Noch keine Einträge", "Ainda sem registros", "暂无记录", "記録はまだありません", "Chưa có kỷ lục", "Zatím žádné záznamy"),
            ["rb_my_region"] = L("최고 지역 {0}", "Top region {0}", "Лучший регион {0}", "Höchste Region {0}", "Maior região {0}", "最高地区 {0}", "最高地域 {0}", "Vùng cao nhất {0}", "Nejvyšší region {0}"),
            ["rb_hint_board_title"] = L("[{0}] 균열 현황판", "[{0}] Rift Board", "[{0}] Доска Разлома", "[{0}] Riss-Tafel", "[{0}] Painel da Fenda", "[{0}] 裂隙面板", "[{0}] 亀裂ボード", "[{0}] Bảng Khe nứt", "[{0}] Tabule trhlin"),
            ["rb_hint_board_sub"] = L("랭킹 / 내 진행도 / 보상", "Ranking / Progress / Rewards", "Рейтинг / Прогресс / Награды", "Rangliste / Fortschritt / Belohnungen", "Ranking / Progresso / Recompensas", "排行 / 进度 / 奖励", "ランキング / 進行度 / 報酬", "Xếp hạng / Tiến độ / Phần thưởng", "Žebříček / Postup / Odměny"),
            ["rb_hint_stone"] = L("[균열 현황판]\n{0} 키를 누르면 균열 현황판이 열립니다. 전체 랭킹, 지역별 기록, 내 진행도, 보상 안내를 볼 수 있습니다.",
                "[Rift Board]\nPress {0} to open the Rift Board: overall ranking, records by region, your progress and rewards.",
                "[Доска Разлома]\nНажмите {0}, чтобы открыть доску Разлома: общий рейтинг, рекорды по регионам, ваш прогресс и награды.",
                "[Riss-Tafel]\nDrücke {0}, um die Riss-Tafel zu öffnen: Gesamtrangliste, Regionsrekorde, dein Fortschritt und Belohnungen.",
                "[Painel da Fenda]\nPressione {0} para abrir o painel da Fenda: ranking geral, recordes por região, seu progresso e recompensas.",
                "[裂隙面板]\n按 {0} 键打开裂隙面板,可查看总排行、地区记录、个人进度和奖励说明。",
                "[亀裂ボード]\n{0} キーで亀裂ボードを開きます。総合ランキング、地域別記録、自分の進行度、報酬案内を確認できます。",
                "[Bảng Khe nứt]\nNhấn {0} để mở Bảng Khe nứt: xếp hạng chung, kỷ lục theo vùng, tiến độ của bạn và phần thưởng.",
                "[Tabule trhlin]\nStiskni {0} pro otevření tabule trhlin: celkový žebříček, rekordy podle regionů, tvůj postup a odměny."),

            // ----- region ids: the board only carries ids
            ["rb_region_meadows"] = L("목초지", "Meadows", "Луга", "Wiesen", "Prados", "草地", "平原", "Đồng cỏ", "Louky"),
            ["rb_region_blackforest"] = L("검은숲", "Black Forest", "Чёрный лес", "Schwarzwald", "Floresta Negra", "黑森林", "黒い森", "Rừng Đen", "Černý les"),
            ["rb_region_swamp"] = L("늪", "Swamp", "Болото", "Sumpf", "Pântano", "沼泽", "沼地", "Đầm lầy", "Bažina"),
            ["rb_region_mountain"] = L("설산", "Mountain", "Горы", "Berge", "Montanha", "雪山", "山岳", "Núi tuyết", "Hory"),
            ["rb_region_plains"] = L("평원", "Plains", "Равнины", "Ebenen", "Planícies", "平原", "平野", "Đồng bằng", "Pláně"),
            ["rb_region_mistlands"] = L("안개 지대", "Mistlands", "Туманные земли", "Nebelland", "Terras Enevoadas", "迷雾之地", "ミストランド", "Vùng sương mù", "Mlžné země"),
            ["rb_region_ashlands"] = L("잿빛 땅", "Ashlands", "Пепельные земли", "Aschelande", "Terras de Cinzas", "灰烬之地", "アッシュランド", "Vùng tro tàn", "Popelné země"),
            ["rb_region_deepnorth"] = L("북부", "Deep North", "Дальний север", "Hoher Norden", "Extremo Norte", "极北", "極北", "Cực Bắc", "Hluboký sever"),

            // ----- class ids
            ["rb_job_Paladin"] = L("성기사", "Paladin", "Паладин", "Paladin", "Paladino", "圣骑士", "パラディン", "Hiệp sĩ thánh", "Paladin"),
            ["rb_job_Tanker"] = L("탱커", "Tank", "Танк", "Tank", "Tanque", "坦克", "タンク", "Tanker", "Tank"),
            ["rb_job_Berserker"] = L("광전사", "Berserker", "Берсерк", "Berserker", "Berserker", "狂战士", "バーサーカー", "Chiến binh cuồng nộ", "Berserker"),
            ["rb_job_Rogue"] = L("로그", "Rogue", "Разбойник", "Schurke", "Ladino", "盗贼", "ローグ", "Sát thủ", "Zloděj"),
            ["rb_job_Mage"] = L("마법사", "Mage", "Маг", "Magier", "Mago", "法师", "メイジ", "Pháp sư", "Mág"),
            ["rb_job_Archer"] = L("궁수", "Archer", "Лучник", "Bogenschütze", "Arqueiro", "弓箭手", "アーチャー", "Cung thủ", "Lukostřelec"),
            ["rb_job_Producer"] = L("제작전문가", "Crafter", "Мастер", "Handwerker", "Artesão", "制作专家", "クラフター", "Thợ chế tác", "Řemeslník"),

            // ----- admin event tab: card grant, raid gimmicks, rewards
            ["rb_ev_title"] = L("이벤트 균열 관리", "Event Rift Management", "Управление событийным Разломом", "Event-Riss verwalten", "Gerenciar Fenda de Evento", "活动裂隙管理", "イベント亀裂の管理", "Quản lý Khe nứt sự kiện", "Správa událostní trhliny"),
            ["rb_ev_region"] = L("지역 / 보상", "Region / Rewards", "Регион / Награды", "Region / Belohnungen", "Região / Recompensas", "地区 / 奖励", "地域 / 報酬", "Vùng / Phần thưởng", "Region / Odměny"),
            ["rb_ev_card_hp"] = L("카드 체력", "Card Health", "Карта: здоровье", "Karte: Leben", "Carta: Vida", "卡片生命", "カード体力", "Thẻ: Máu", "Karta: zdraví"),
            ["rb_ev_card_stamina"] = L("카드 스태미나", "Card Stamina", "Карта: выносливость", "Karte: Ausdauer", "Carta: Vigor", "卡片耐力", "カードスタミナ", "Thẻ: Thể lực", "Karta: výdrž"),
            ["rb_ev_card_eitr"] = L("카드 에이트르", "Card Eitr", "Карта: Эйтр", "Karte: Eitr", "Carta: Eitr", "卡片以太", "カードエイトル", "Thẻ: Eitr", "Karta: Eitr"),
            ["rb_ev_card_coin"] = L("카드 코인 지급", "Grant Card Coin", "Выдавать монету карты", "Karten-Münze vergeben", "Conceder moeda de carta", "发放卡片币", "カードコインを付与", "Tặng xu thẻ", "Udělit kartovou minci"),
            ["rb_ev_items"] = L("아이템 보상", "Item Rewards", "Награды-предметы", "Item-Belohnungen", "Recompensas de Itens", "物品奖励", "アイテム報酬", "Phần thưởng vật phẩm", "Odměny předměty"),
            ["rb_ev_remove"] = L("삭제", "Remove", "Удалить", "Entfernen", "Remover", "删除", "削除", "Xóa", "Smazat"),
            ["rb_ev_item_name"] = L("아이템 프리팹 이름", "Item prefab name", "Имя префаба предмета", "Item-Prefab-Name", "Nome do prefab do item", "物品预制体名称", "アイテムのプレハブ名", "Tên prefab vật phẩm", "Název prefabu předmětu"),
            ["rb_ev_add"] = L("추가", "Add", "Добавить", "Hinzufügen", "Adicionar", "添加", "追加", "Thêm", "Přidat"),
            ["rb_ev_raid"] = L("레이드 기믹", "Raid Gimmicks", "Механики рейда", "Raid-Mechaniken", "Mecânicas de Raide", "团战机制", "レイドギミック", "Cơ chế raid", "Raidové mechaniky"),
            ["rb_ev_slots"] = L("기믹 배치", "Gimmick Slots", "Слоты механик", "Mechanik-Slots", "Slots de Mecânicas", "机制排布", "ギミック配置", "Xếp cơ chế", "Sloty mechanik"),
            ["rb_ev_auto"] = L("자동 배치", "Auto Assign", "Авто-расстановка", "Auto-Zuweisung", "Atribuir Auto", "自动排布", "自動配置", "Tự xếp", "Automaticky"),
            ["rb_ev_minplayers"] = L("기믹별 최소 인원", "Min Players per Gimmick", "Мин. игроков на механику", "Mindestspieler je Mechanik", "Mín. de jogadores por mecânica", "各机制最少人数", "ギミック別の最少人数", "Số người tối thiểu mỗi cơ chế", "Min. hráčů na mechaniku"),
            ["rb_ev_ops"] = L("운영", "Operations", "Управление", "Betrieb", "Operação", "运营", "運営", "Vận hành", "Provoz"),
            ["rb_ev_notice"] = L("설정은 다음에 여는 이벤트부터 적용됩니다.\n서버를 재시작하면 진행 중인 이벤트는 사라집니다.",
                "Settings apply from the next event you open.\nRestarting the server removes any running event.",
                "Настройки применяются со следующего открытого события.\nПри перезапуске сервера текущие события исчезнут.",
                "Einstellungen gelten ab dem nächsten geöffneten Event.\nBei einem Serverneustart verschwinden laufende Events.",
                "As configurações valem a partir do próximo evento aberto.\nReiniciar o servidor remove os eventos em andamento.",
                "设置将从下次开启的活动开始生效。\n重启服务器会清除进行中的活动。",
                "設定は次に開くイベントから適用されます。\nサーバーを再起動すると進行中のイベントは消えます。",
                "Cài đặt áp dụng từ sự kiện mở lần sau.\nKhởi động lại máy chủ sẽ xóa sự kiện đang chạy.",
                "Nastavení se použije od příští otevřené události.\nPo restartu serveru probíhající události zmizí."),
            ["rb_ev_preset"] = L("프리셋", "Presets", "Пресеты", "Voreinstellungen", "Predefinições", "预设", "プリセット", "Cài sẵn", "Předvolby"),
            ["rb_ev_preset_name"] = L("프리셋 이름", "Preset name", "Имя пресета", "Name der Voreinstellung", "Nome da predefinição", "预设名称", "プリセット名", "Tên cài sẵn", "Název předvolby"),
            ["rb_ev_preset_save"] = L("프리셋 저장", "Save Preset", "Сохранить пресет", "Voreinst. speichern", "Salvar predefinição", "保存预设", "プリセット保存", "Lưu cài sẵn", "Uložit předvolbu"),
            ["rb_ev_preset_load"] = L("프리셋 불러오기", "Load Preset", "Загрузить пресет", "Voreinst. laden", "Carregar predefinição", "加载预设", "プリセット読込", "Tải cài sẵn", "Načíst předvolbu"),
            ["rb_ev_running"] = L("진행 중 이벤트", "Running Events", "Активные события", "Laufende Events", "Eventos em andamento", "进行中的活动", "進行中のイベント", "Sự kiện đang chạy", "Probíhající události"),
            ["rb_ev_save"] = L("설정 저장", "Save Settings", "Сохранить настройки", "Einstellungen speichern", "Salvar configurações", "保存设置", "設定を保存", "Lưu cài đặt", "Uložit nastavení"),
            ["rb_ev_open"] = L("이벤트 열기", "Open Event", "Открыть событие", "Event öffnen", "Abrir evento", "开启活动", "イベントを開く", "Mở sự kiện", "Otevřít událost"),
            ["rb_ev_end"] = L("강제 종료", "Force End", "Принудительно завершить", "Erzwungen beenden", "Encerrar à força", "强制结束", "強制終了", "Buộc kết thúc", "Vynutit ukončení"),
            ["rb_ev_end_confirm"] = L("정말 종료?", "Really end?", "Точно завершить?", "Wirklich beenden?", "Encerrar mesmo?", "确定结束?", "本当に終了?", "Chắc chắn kết thúc?", "Opravdu ukončit?"),
            ["rb_ev_loading"] = L("서버 설정을 불러오는 중...", "Loading server settings...", "Загрузка настроек сервера...", "Servereinstellungen werden geladen...", "Carregando configurações do servidor...", "正在加载服务器设置...", "サーバー設定を読み込み中...", "Đang tải cài đặt máy chủ...", "Načítání nastavení serveru..."),
            ["rb_ev_loaded"] = L("서버 설정을 불러왔습니다.", "Server settings loaded.", "Настройки сервера загружены.", "Servereinstellungen geladen.", "Configurações do servidor carregadas.", "已加载服务器设置。", "サーバー設定を読み込みました。", "Đã tải cài đặt máy chủ.", "Nastavení serveru načtena."),
            ["rb_ev_saving"] = L("저장 중...", "Saving...", "Сохранение...", "Wird gespeichert...", "Salvando...", "正在保存...", "保存中...", "Đang lưu...", "Ukládání..."),
            ["rb_ev_saved"] = L("설정을 저장했습니다.", "Settings saved.", "Настройки сохранены.", "Einstellungen gespeichert.", "Configurações salvas.", "设置已保存。", "設定を保存しました。", "Đã lưu cài đặt.", "Nastavení uloženo."),
            ["rb_ev_denied"] = L("관리자만 사용할 수 있습니다.", "Admins only.", "Только для администраторов.", "Nur für Admins.", "Somente administradores.", "仅限管理员。", "管理者のみ使用できます。", "Chỉ dành cho quản trị viên.", "Pouze pro administrátory."),
            ["rb_ev_inv_prefab_missing"] = L("저장 거부: 존재하지 않는 아이템 프리팹 {0}", "Rejected: item prefab not found: {0}", "Отклонено: префаб предмета не найден: {0}", "Abgelehnt: Item-Prefab nicht gefunden: {0}", "Recusado: prefab de item não encontrado: {0}", "已拒绝: 找不到物品预制体 {0}", "拒否: アイテムのプレハブが見つかりません {0}", "Từ chối: không tìm thấy prefab vật phẩm {0}", "Odmítnuto: prefab předmětu nenalezen: {0}"),
            ["rb_ev_inv_prefab_invalid"] = L("저장 거부: 아이템 이름이 올바르지 않습니다 {0}", "Rejected: invalid item name {0}", "Отклонено: неверное имя предмета {0}", "Abgelehnt: ungültiger Item-Name {0}", "Recusado: nome de item inválido {0}", "已拒绝: 物品名称无效 {0}", "拒否: アイテム名が正しくありません {0}", "Từ chối: tên vật phẩm không hợp lệ {0}", "Odmítnuto: neplatný název předmětu {0}"),
            ["rb_ev_inv_other"] = L("저장 거부: {0}", "Rejected: {0}", "Отклонено: {0}", "Abgelehnt: {0}", "Recusado: {0}", "已拒绝: {0}", "拒否: {0}", "Từ chối: {0}", "Odmítnuto: {0}"),
            ["rb_ev_inv_parse"] = L("저장 거부: 설정 형식이 올바르지 않습니다.", "Rejected: invalid settings format.", "Отклонено: неверный формат настроек.", "Abgelehnt: ungültiges Einstellungsformat.", "Recusado: formato de configuração inválido.", "已拒绝: 设置格式无效。", "拒否: 設定の形式が正しくありません。", "Từ chối: định dạng cài đặt không hợp lệ.", "Odmítnuto: neplatný formát nastavení."),
            ["rb_ev_toolarge"] = L("저장 거부: 설정이 너무 큽니다.", "Rejected: settings are too large.", "Отклонено: настройки слишком большие.", "Abgelehnt: Einstellungen zu groß.", "Recusado: configurações grandes demais.", "已拒绝: 设置过大。", "拒否: 設定が大きすぎます。", "Từ chối: cài đặt quá lớn.", "Odmítnuto: nastavení je příliš velké."),
            ["rb_ev_savefail"] = L("서버가 설정 파일을 저장하지 못했습니다.", "The server could not save the settings file.", "Серверу не удалось сохранить файл настроек.", "Der Server konnte die Einstellungsdatei nicht speichern.", "O servidor não conseguiu salvar o arquivo de configurações.", "服务器无法保存设置文件。", "サーバーが設定ファイルを保存できませんでした。", "Máy chủ không lưu được tệp cài đặt.", "Server nemohl uložit soubor nastavení."),
            ["rb_ev_senderr"] = L("서버에 보내지 못했습니다. 연결 상태와 설정 크기를 확인하세요.", "Could not send to the server. Check the connection and settings size.", "Не удалось отправить на сервер. Проверьте соединение и размер настроек.", "Senden an den Server fehlgeschlagen. Verbindung und Größe prüfen.", "Não foi possível enviar ao servidor. Verifique a conexão e o tamanho.", "无法发送到服务器,请检查连接和设置大小。", "サーバーに送信できません。接続と設定サイズを確認してください。", "Không gửi được tới máy chủ. Kiểm tra kết nối và kích thước cài đặt.", "Nelze odeslat na server. Zkontrolujte připojení a velikost nastavení."),
            ["rb_ev_timeout"] = L("서버 응답이 없습니다.", "No response from the server.", "Нет ответа от сервера.", "Keine Antwort vom Server.", "Sem resposta do servidor.", "服务器无响应。", "サーバーから応答がありません。", "Máy chủ không phản hồi.", "Server neodpovídá."),
            ["rb_ev_synced"] = L("다른 관리자가 설정을 변경했습니다. 저장하면 덮어씁니다.", "Another admin changed the settings. Saving will overwrite them.", "Другой администратор изменил настройки. Сохранение перезапишет их.", "Ein anderer Admin hat die Einstellungen geändert. Speichern überschreibt sie.", "Outro administrador alterou as configurações. Salvar irá sobrescrevê-las.", "其他管理员修改了设置,保存将覆盖。", "他の管理者が設定を変更しました。保存すると上書きされます。", "Quản trị viên khác đã đổi cài đặt. Lưu sẽ ghi đè.", "Jiný administrátor změnil nastavení. Uložení je přepíše."),
            ["rb_ev_err_range"] = L("{0}: {1}~{2} 사이의 숫자를 입력하세요.", "{0}: enter a number from {1} to {2}.", "{0}: введите число от {1} до {2}.", "{0}: Zahl von {1} bis {2} eingeben.", "{0}: digite um número de {1} a {2}.", "{0}: 请输入 {1} 到 {2} 之间的数字。", "{0}: {1}から{2}の数値を入力してください。", "{0}: nhập số từ {1} đến {2}.", "{0}: zadejte číslo od {1} do {2}."),
            ["rb_ev_err_item_name"] = L("아이템 이름은 영문, 숫자, _ , - 만 쓸 수 있습니다.", "Item names may only use letters, digits, _ and -.", "Имя предмета: только буквы, цифры, _ и -.", "Item-Namen: nur Buchstaben, Ziffern, _ und -.", "Nomes de item: apenas letras, números, _ e -.", "物品名称只能使用字母、数字、_ 和 -。", "アイテム名は英数字と _ と - のみ使えます。", "Tên vật phẩm chỉ dùng chữ, số, _ và -.", "Název předmětu: jen písmena, číslice, _ a -."),
            ["rb_ev_err_item_missing"] = L("존재하지 않는 프리팹입니다: {0}", "Prefab not found: {0}", "Префаб не найден: {0}", "Prefab nicht gefunden: {0}", "Prefab não encontrado: {0}", "找不到预制体: {0}", "プレハブが見つかりません: {0}", "Không tìm thấy prefab: {0}", "Prefab nenalezen: {0}"),
            ["rb_ev_err_item_count"] = L("수량은 1~{0} 사이여야 합니다.", "Count must be between 1 and {0}.", "Количество: от 1 до {0}.", "Anzahl muss zwischen 1 und {0} liegen.", "A quantidade deve estar entre 1 e {0}.", "数量必须在 1 到 {0} 之间。", "数量は1から{0}の間で指定してください。", "Số lượng phải từ 1 đến {0}.", "Počet musí být mezi 1 a {0}."),
            ["rb_ev_err_item_kinds"] = L("아이템은 최대 {0}종류까지 추가할 수 있습니다.", "You can add up to {0} item kinds.", "Можно добавить не более {0} видов предметов.", "Maximal {0} Item-Arten möglich.", "É possível adicionar até {0} tipos de item.", "最多可添加 {0} 种物品。", "アイテムは最大{0}種類まで追加できます。", "Chỉ thêm được tối đa {0} loại vật phẩm.", "Lze přidat nejvýše {0} druhů předmětů."),
            ["rb_ev_err_nogimmick"] = L("먼저 기믹을 선택하세요.", "Select gimmicks first.", "Сначала выберите механики.", "Wähle zuerst Mechaniken.", "Selecione as mecânicas primeiro.", "请先选择机制。", "先にギミックを選択してください。", "Hãy chọn cơ chế trước.", "Nejdříve vyberte mechaniky."),
            ["rb_ev_slot_boundary"] = L("경계 {0} - HP {1}%", "Boundary {0} - HP {1}%", "Граница {0} - HP {1}%", "Grenze {0} - HP {1}%", "Limite {0} - HP {1}%", "边界 {0} - 生命 {1}%", "境界 {0} - HP {1}%", "Mốc {0} - HP {1}%", "Hranice {0} - HP {1}%"),
            ["rb_ev_slot_mid"] = L("중간 {0} - HP {1}%", "Middle {0} - HP {1}%", "Середина {0} - HP {1}%", "Mitte {0} - HP {1}%", "Meio {0} - HP {1}%", "中间 {0} - 生命 {1}%", "中間 {0} - HP {1}%", "Giữa {0} - HP {1}%", "Střed {0} - HP {1}%"),
            ["rb_ev_none"] = L("(없음)", "(none)", "(нет)", "(keine)", "(nenhum)", "(无)", "(なし)", "(không)", "(žádná)"),
            ["rb_ev_warn_noslots"] = L("이 지역은 보스 페이즈 정보가 없어 배치할 슬롯이 없습니다.", "This region has no boss phase data, so there are no slots.", "Для этого региона нет данных о фазах босса, слотов нет.", "Für diese Region gibt es keine Boss-Phasendaten, daher keine Slots.", "Esta região não tem dados de fases do chefe, então não há slots.", "该地区没有首领阶段数据,因此没有可用槽位。", "この地域にはボスのフェーズ情報がなく、配置できるスロットがありません。", "Vùng này không có dữ liệu giai đoạn boss nên không có ô.", "Tento region nemá data o fázích bosse, takže nejsou žádné sloty."),
            ["rb_ev_warn_excess"] = L("{0}: 슬롯이 부족해 배치되지 않았습니다.", "{0}: not placed, not enough slots.", "{0}: не размещено, не хватает слотов.", "{0}: nicht platziert, zu wenige Slots.", "{0}: não colocada, slots insuficientes.", "{0}: 槽位不足,未能排布。", "{0}: スロット不足のため配置されませんでした。", "{0}: không đủ ô nên chưa được xếp.", "{0}: nezařazeno, nedostatek slotů."),
            ["rb_ev_warn_unslotted"] = L("{0}: 선택했지만 슬롯에 배치되지 않아 실행되지 않습니다.", "{0}: selected but not in any slot, so it will not run.", "{0}: выбрано, но не в слоте, поэтому не запустится.", "{0}: ausgewählt, aber in keinem Slot, wird nicht ausgeführt.", "{0}: selecionada, mas sem slot, não será executada.", "{0}: 已选择但未排入槽位,不会执行。", "{0}: 選択されていますがスロットにないため実行されません。", "{0}: đã chọn nhưng chưa vào ô nào nên sẽ không chạy.", "{0}: vybráno, ale bez slotu, nespustí se."),
            ["rb_ev_warn_players"] = L("{0}: 최소 {1}명 필요, 현재 접속 {2}명입니다.", "{0}: needs at least {1} players, {2} connected now.", "{0}: нужно минимум {1} игр., сейчас {2}.", "{0}: mindestens {1} Spieler nötig, aktuell {2}.", "{0}: requer ao menos {1} jogadores, {2} conectados.", "{0}: 至少需要 {1} 人,当前在线 {2} 人。", "{0}: 最少{1}人必要、現在の接続は{2}人です。", "{0}: cần tối thiểu {1} người, hiện có {2}.", "{0}: potřeba alespoň {1} hráčů, připojeno {2}."),
            ["rb_ev_open_saving"] = L("저장한 뒤 이벤트를 엽니다...", "Saving, then opening the event...", "Сохранение, затем открытие события...", "Speichern, dann Event öffnen...", "Salvando e depois abrindo o evento...", "保存后开启活动...", "保存してからイベントを開きます...", "Lưu rồi mở sự kiện...", "Ukládání a poté otevření události..."),
            ["rb_ev_open_sent"] = L("이벤트 열기를 요청했습니다.", "Event open requested.", "Запрос на открытие события отправлен.", "Event-Öffnung angefordert.", "Abertura do evento solicitada.", "已请求开启活动。", "イベントの開始を要求しました。", "Đã yêu cầu mở sự kiện.", "Otevření události vyžádáno."),
            ["rb_ev_end_sent"] = L("강제 종료를 요청했습니다.", "Force end requested.", "Запрос на принудительное завершение отправлен.", "Erzwungenes Beenden angefordert.", "Encerramento forçado solicitado.", "已请求强制结束。", "強制終了を要求しました。", "Đã yêu cầu buộc kết thúc.", "Vynucené ukončení vyžádáno."),
            ["rb_ev_preset_name_err"] = L("프리셋 이름은 1~{0}자로 입력하세요.", "Preset name must be 1 to {0} characters.", "Имя пресета: от 1 до {0} символов.", "Name der Voreinstellung: 1 bis {0} Zeichen.", "O nome da predefinição deve ter de 1 a {0} caracteres.", "预设名称需为 1 到 {0} 个字符。", "プリセット名は1から{0}文字で入力してください。", "Tên cài sẵn dài từ 1 đến {0} ký tự.", "Název předvolby musí mít 1 až {0} znaků."),
            ["rb_ev_preset_full"] = L("프리셋은 최대 {0}개까지 저장할 수 있습니다.", "You can store up to {0} presets.", "Можно хранить не более {0} пресетов.", "Maximal {0} Voreinstellungen möglich.", "É possível salvar até {0} predefinições.", "最多可保存 {0} 个预设。", "プリセットは最大{0}個まで保存できます。", "Chỉ lưu được tối đa {0} cài sẵn.", "Lze uložit nejvýše {0} předvoleb."),
            ["rb_ev_preset_saved"] = L("프리셋 '{0}'을 저장했습니다.", "Preset '{0}' saved.", "Пресет '{0}' сохранён.", "Voreinstellung '{0}' gespeichert.", "Predefinição '{0}' salva.", "预设 '{0}' 已保存。", "プリセット '{0}' を保存しました。", "Đã lưu cài sẵn '{0}'.", "Předvolba '{0}' uložena."),
            ["rb_ev_preset_loaded"] = L("프리셋 '{0}'을 불러왔습니다. 설정 저장을 눌러야 적용됩니다.", "Preset '{0}' loaded. Press Save Settings to apply it.", "Пресет '{0}' загружен. Чтобы применить, сохраните настройки.", "Voreinstellung '{0}' geladen. Zum Anwenden Einstellungen speichern.", "Predefinição '{0}' carregada. Salve as configurações para aplicar.", "已加载预设 '{0}',点击保存设置后生效。", "プリセット '{0}' を読み込みました。設定を保存すると適用されます。", "Đã tải cài sẵn '{0}'. Nhấn Lưu cài đặt để áp dụng.", "Předvolba '{0}' načtena. Použijte uložení nastavení."),
            ["rb_ev_preset_none"] = L("해당 이름의 프리셋이 없습니다. 저장된 프리셋: {0}", "No preset with that name. Saved presets: {0}", "Пресета с таким именем нет. Сохранённые: {0}", "Keine Voreinstellung mit diesem Namen. Vorhanden: {0}", "Nenhuma predefinição com esse nome. Salvas: {0}", "没有该名称的预设。已保存的预设: {0}", "その名前のプリセットはありません。保存済み: {0}", "Không có cài sẵn tên đó. Đã lưu: {0}", "Předvolba s tímto názvem neexistuje. Uložené: {0}"),
            ["rb_ev_run_none"] = L("진행 중인 이벤트가 없습니다.", "No event is running.", "Нет активных событий.", "Kein Event läuft.", "Nenhum evento em andamento.", "没有进行中的活动。", "進行中のイベントはありません。", "Không có sự kiện nào đang chạy.", "Žádná událost neprobíhá."),
            ["rb_ev_run_open"] = L("{0}: 균열이 열려 있음(입장 전)", "{0}: Rift open (nobody inside yet)", "{0}: Разлом открыт (внутри никого)", "{0}: Riss offen (noch niemand drin)", "{0}: Fenda aberta (ninguém dentro)", "{0}: 裂隙已开启(尚无人进入)", "{0}: 亀裂が開いています(未入場)", "{0}: Khe nứt đã mở (chưa ai vào)", "{0}: Trhlina otevřena (nikdo uvnitř)"),
            ["rb_ev_run_active"] = L("{0}: 진행 중, 경과 {1}, 참가 {2}명", "{0}: running, elapsed {1}, {2} players", "{0}: идёт, прошло {1}, игроков {2}", "{0}: läuft, vergangen {1}, {2} Spieler", "{0}: em andamento, decorrido {1}, {2} jogadores", "{0}: 进行中,已用时 {1},{2} 人参与", "{0}: 進行中、経過 {1}、参加 {2}人", "{0}: đang chạy, đã qua {1}, {2} người", "{0}: probíhá, uplynulo {1}, {2} hráčů"),
            ["rb_ev_run_active_nt"] = L("{0}: 진행 중, 참가 {1}명", "{0}: running, {1} players", "{0}: идёт, игроков {1}", "{0}: läuft, {1} Spieler", "{0}: em andamento, {1} jogadores", "{0}: 进行中,{1} 人参与", "{0}: 進行中、参加 {1}人", "{0}: đang chạy, {1} người", "{0}: probíhá, {1} hráčů"),
        };
    }
}
