/*
 * Holds the ranking-board display strings in nine languages and resolves them against the current
 * game language. Each key maps to a per-language dictionary built by L. Get looks up the key, then
 * the code from GameLanguage.CurrentCode, and falls back first to the English text and then to the
 * key itself. Region and Job build a prefixed key from a region or job id, and they return the id
 * unchanged when no row exists. JobIdFromName works the other way, turning an id or any translated
 * job name back into one of the seven canonical ids in JobIds.
 */
using System;
using System.Collections.Generic;

namespace Rift.Util
{
    // 랭킹 현황판 전용 번역 모음.
    internal static class RiftBoardTexts
    {
        /// <summary>
        /// Canonical job ids, which JobIdFromName checks in this order. Each id must have a
        /// matching rb_job_ row in Table, because JobIdFromName reads that row with the indexer and
        /// would throw KeyNotFoundException otherwise. The spelling and case written here are what
        /// JobIdFromName returns.
        /// </summary>
        private static readonly string[] JobIds =
        {
            "Paladin", "Tanker", "Berserker", "Rogue", "Mage", "Archer", "Producer"
        };

        /// <summary>
        /// Builds one row of Table by storing the nine arguments by position under the language
        /// codes: the pt argument is stored as pt_BR, zh as zh-cn and cz as cz. Every row comes
        /// from here, so every row has an en entry, which Get relies on as its fallback. Swapping
        /// two arguments at a call site still compiles but shows the wrong language.
        /// </summary>
        private static Dictionary<string, string> L(
            string ko, string en, string ru, string de, string pt, string zh, string ja, string vi, string cz)
        {
            // The dictionary uses the default case-sensitive comparer, so GameLanguage.CurrentCode
            // must match these codes exactly, including the underscore in pt_BR and the hyphen in
            // zh-cn.
            return new Dictionary<string, string>
            {
                { "ko", ko }, { "en", en }, { "ru", ru }, { "de", de },
                { "pt_BR", pt }, { "zh-cn", zh }, { "ja", ja }, { "vi", vi }, { "cz", cz }
            };
        }

        /// <summary>
        /// Maps each text key to its translations, with keys grouped by prefix such as rb_tab_,
        /// rb_mode_ and rb_rec_. Rows with the rb_region_ and rb_job_ prefixes are reached through
        /// Region and Job. Entries containing {0} or {1} are format templates and need the args
        /// overload of Get, because the plain overload returns the braces literally. Key lookup is
        /// case-sensitive, so "rb_job_Paladin" matches but "rb_job_paladin" does not.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            { "rb_title", L("RIFT 균열 진행도 현황판", "RIFT Progress Board", "RIFT Доска прогресса", "RIFT Fortschrittstafel", "RIFT Quadro de Progresso", "RIFT 进度榜", "RIFT 進行状況ボード", "RIFT Bảng tiến độ", "RIFT Tabule postupu") },

            { "rb_tab_ranking", L("전체 랭킹", "Overall Ranking", "Общий рейтинг", "Gesamtrangliste", "Ranking Geral", "总排行", "総合ランキング", "Xếp hạng chung", "Celkový žebříček") },
            { "rb_tab_region", L("지역별 기록", "Region Records", "Рекорды по регионам", "Regionsrekorde", "Recordes por Região", "地区记录", "地域別記録", "Kỷ lục theo vùng", "Rekordy regionů") },
            { "rb_tab_mine", L("내 기록", "My Record", "Мои рекорды", "Meine Bilanz", "Meu Registro", "我的记录", "マイ記録", "Kỷ lục của tôi", "Můj záznam") },
            { "rb_tab_rewards", L("보상 안내", "Rewards", "Награды", "Belohnungen", "Recompensas", "奖励说明", "報酬案内", "Phần thưởng", "Odměny") },

            { "rb_mode_solo", L("1인", "Solo", "Соло", "Solo", "Solo", "单人", "ソロ", "Đơn", "Sólo") },
            { "rb_mode_duo", L("2인", "Duo", "Дуэт", "Duo", "Dupla", "双人", "デュオ", "Đôi", "Duo") },
            { "rb_mode_event", L("이벤트", "Event", "Событие", "Event", "Evento", "活动", "イベント", "Sự kiện", "Událost") },
            { "rb_mode_vanilla", L("일반", "Normal", "Обычный", "Normal", "Normal", "普通", "通常", "Thường", "Běžný") },

            { "rb_label_region_progress", L("지역별 진행 현황", "Progress by Region", "Прогресс по регионам", "Fortschritt je Region", "Progresso por Região", "各地区进度", "地域別の進行状況", "Tiến độ theo vùng", "Postup podle regionů") },
            { "rb_label_top5", L("TOP 5", "TOP 5", "ТОП 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5", "TOP 5") },
            { "rb_label_region_pick", L("지역 선택", "Select Region", "Выбор региона", "Region wählen", "Escolher Região", "选择地区", "地域選択", "Chọn vùng", "Výběr regionu") },

            { "rb_rec_rank", L("순위", "Rank", "Место", "Rang", "Posição", "排名", "順位", "Hạng", "Pořadí") },
            { "rb_rec_name", L("이름", "Name", "Имя", "Name", "Nome", "名称", "名前", "Tên", "Jméno") },
            { "rb_rec_job", L("직업", "Class", "Класс", "Klasse", "Classe", "职业", "職業", "Nghề", "Povolání") },
            { "rb_rec_time", L("클리어 시간", "Clear Time", "Время прохождения", "Zeit", "Tempo de Conclusão", "通关时间", "クリアタイム", "Thời gian hoàn thành", "Čas dokončení") },

            { "rb_my_lvlimit", L("레벨 구간", "Level Range", "Диапазон уровней", "Stufenbereich", "Faixa de Nível", "等级区间", "レベル帯", "Khoảng cấp", "Rozsah úrovní") },
            { "rb_my_progress", L("진행도", "Progress", "Прогресс", "Fortschritt", "Progresso", "进度", "進行度", "Tiến độ", "Postup") },
            { "rb_my_best", L("최단 기록", "Best Time", "Лучшее время", "Bestzeit", "Melhor Tempo", "最短记录", "最短記録", "Kỷ lục nhanh nhất", "Nejlepší čas") },
            { "rb_my_total", L("총 클리어", "Total Clears", "Всего прохождений", "Gesamt-Clears", "Total de Conclusões", "总通关", "総クリア数", "Tổng lần hoàn thành", "Celkem dokončení") },
            { "rb_my_event", L("이벤트 참가", "Event Entries", "Участий в событиях", "Event-Teilnahmen", "Participações em Eventos", "活动参与", "イベント参加", "Lượt tham gia sự kiện", "Účasti v událostech") },
            { "rb_my_grid", L("지역별 현황", "Status by Region", "Статус по регионам", "Status je Region", "Situação por Região", "各地区状况", "地域別の状況", "Tình trạng theo vùng", "Stav podle regionů") },

            { "rb_reward_panel", L("누적 보상", "Total Rewards", "Накопленные награды", "Gesammelte Belohnungen", "Recompensas Acumuladas", "累计奖励", "累計報酬", "Phần thưởng tích lũy", "Získané odměny") },
            { "rb_reward_skill", L("스킬 포인트", "Skill Points", "Очки навыков", "Fertigkeitspunkte", "Pontos de Habilidade", "技能点", "スキルポイント", "Điểm kỹ năng", "Body dovedností") },
            { "rb_reward_gold", L("골드 코인", "Gold Coins", "Золотые монеты", "Goldmünzen", "Moedas de Ouro", "金币", "ゴールドコイン", "Xu vàng", "Zlaté mince") },
            { "rb_reward_event", L("이벤트 보상", "Event Rewards", "Награды событий", "Event-Belohnungen", "Recompensas de Evento", "活动奖励", "イベント報酬", "Phần thưởng sự kiện", "Odměny z událostí") },
            { "rb_reward_table", L("지역별 첫 클리어 보상", "First Clear Rewards by Region", "Награды за первое прохождение", "Belohnungen für den ersten Clear", "Recompensas do Primeiro Clear", "各地区首次通关奖励", "地域別 初回クリア報酬", "Phần thưởng lần đầu theo vùng", "Odměny za první dokončení") },
            { "rb_rw_name", L("지역", "Region", "Регион", "Region", "Região", "地区", "地域", "Vùng", "Region") },

            { "rb_loading", L("불러오는 중...", "Loading...", "Загрузка...", "Wird geladen...", "Carregando...", "加载中...", "読み込み中...", "Đang tải...", "Načítání...") },
            { "rb_updated", L("마지막 갱신 {0}", "Last updated {0}", "Обновлено {0}", "Zuletzt aktualisiert {0}", "Última atualização {0}", "最近更新 {0}", "最終更新 {0}", "Cập nhật lần cuối {0}", "Naposledy aktualizováno {0}") },
            { "rb_status_done", L("완료", "Cleared", "Пройдено", "Geschafft", "Concluído", "已完成", "完了", "Hoàn thành", "Dokončeno") },
            { "rb_status_progress", L("진행중", "In Progress", "В процессе", "Läuft", "Em andamento", "进行中", "進行中", "Đang tiến hành", "Probíhá") },
            { "rb_status_waiting", L("대기중", "Pending", "Ожидание", "Ausstehend", "Pendente", "待开放", "待機中", "Chờ mở", "Čeká se") },
            { "rb_status_unsupported", L("미지원", "Unsupported", "Не поддерж.", "Nicht unterstützt", "Não suportado", "暂不支持", "未対応", "Chưa hỗ trợ", "Nepodporováno") },
            { "rb_lv_range", L("Lv {0}~{1}", "Lv {0}~{1}", "Ур. {0}~{1}", "Lv {0}~{1}", "Nv {0}~{1}", "Lv {0}~{1}", "Lv {0}~{1}", "Lv {0}~{1}", "Úr. {0}~{1}") },
            { "rb_level_job", L("Lv {0}  {1}", "Lv {0}  {1}", "Ур. {0}  {1}", "Lv {0}  {1}", "Nv {0}  {1}", "Lv {0}  {1}", "Lv {0}  {1}", "Lv {0}  {1}", "Úr. {0}  {1}") },
            { "rb_lv", L("Lv {0}", "Lv {0}", "Ур. {0}", "Lv {0}", "Nv {0}", "Lv {0}", "Lv {0}", "Lv {0}", "Úr. {0}") },
            { "rb_count", L("{0}명", "{0} players", "{0} игр.", "{0} Spieler", "{0} jogadores", "{0}人", "{0}人", "{0} người", "{0} hráčů") },
            { "rb_times", L("{0}회", "{0}x", "{0} раз", "{0}x", "{0}x", "{0}次", "{0}回", "{0} lần", "{0}x") },
            { "rb_kill", L("처치", "Defeated", "Побеждён", "Besiegt", "Derrotado", "已击败", "撃破", "Đã hạ", "Poražen") },
            { "rb_kills", L("보스 처치 {0}", "Bosses {0}", "Боссов {0}", "Bosse {0}", "Chefes {0}", "击败Boss {0}", "ボス撃破 {0}", "Hạ boss {0}", "Bossů {0}") },
            { "rb_rec_title_solo", L("{0} 1인 기록", "{0} Solo Records", "{0} - соло", "{0} Solo-Rekorde", "{0} Recordes Solo", "{0} 单人记录", "{0} ソロ記録", "{0} Kỷ lục đơn", "{0} sólo rekordy") },
            { "rb_rec_title_duo", L("{0} 2인 기록", "{0} Duo Records", "{0} - дуэт", "{0} Duo-Rekorde", "{0} Recordes em Dupla", "{0} 双人记录", "{0} デュオ記録", "{0} Kỷ lục đôi", "{0} duo rekordy") },
            { "rb_rec_empty", L("아직 기록이 없습니다", "No records yet", "Рекордов пока нет", "Noch keine Einträge", "Ainda sem registros", "暂无记录", "記録はまだありません", "Chưa có kỷ lục", "Zatím žádné záznamy") },
            { "rb_my_region", L("최고 지역 {0}", "Top region {0}", "Лучший регион {0}", "Höchste Region {0}", "Maior região {0}", "最高地区 {0}", "最高地域 {0}", "Vùng cao nhất {0}", "Nejvyšší region {0}") },
            { "rb_hint_board_title", L("[{0}] 균열 현황판", "[{0}] Rift Board", "[{0}] Доска Разлома", "[{0}] Riss-Tafel", "[{0}] Painel da Fenda", "[{0}] 裂隙面板", "[{0}] 亀裂ボード", "[{0}] Bảng Khe nứt", "[{0}] Tabule trhlin") },
            { "rb_hint_board_sub", L("랭킹 / 내 진행도 / 보상", "Ranking / Progress / Rewards", "Рейтинг / Прогресс / Награды", "Rangliste / Fortschritt / Belohnungen", "Ranking / Progresso / Recompensas", "排行 / 进度 / 奖励", "ランキング / 進行度 / 報酬", "Xếp hạng / Tiến độ / Phần thưởng", "Žebříček / Postup / Odměny") },
            { "rb_hint_stone", L("[균열 현황판]\n{0} 키를 누르면 균열 현황판이 열립니다. 전체 랭킹, 지역별 기록, 내 진행도, 보상 안내를 볼 수 있습니다.", "[Rift Board]\nPress {0} to open the Rift Board: overall ranking, records by region, your progress and rewards.", "[Доска Разлома]\nНажмите {0}, чтобы открыть доску Разлома: общий рейтинг, рекорды по регионам, ваш прогресс и награды.", "[Riss-Tafel]\nDrücke {0}, um die Riss-Tafel zu öffnen: Gesamtrangliste, Regionsrekorde, dein Fortschritt und Belohnungen.", "[Painel da Fenda]\nPressione {0} para abrir o painel da Fenda: ranking geral, recordes por região, seu progresso e recompensas.", "[裂隙面板]\n按 {0} 键打开裂隙面板,可查看总排行、地区记录、个人进度和奖励说明。", "[亀裂ボード]\n{0} キーで亀裂ボードを開きます。総合ランキング、地域別記録、自分の進行度、報酬案内を確認できます。", "[Bảng Khe nứt]\nNhấn {0} để mở Bảng Khe nứt: xếp hạng chung, kỷ lục theo vùng, tiến độ của bạn và phần thưởng.", "[Tabule trhlin]\nStiskni {0} pro otevření tabule trhlin: celkový žebříček, rekordy podle regionů, tvůj postup a odměny.") },

            { "rb_region_meadows", L("목초지", "Meadows", "Луга", "Wiesen", "Prados", "草地", "平原", "Đồng cỏ", "Louky") },
            { "rb_region_blackforest", L("검은숲", "Black Forest", "Чёрный лес", "Schwarzwald", "Floresta Negra", "黑森林", "黒い森", "Rừng Đen", "Černý les") },
            { "rb_region_swamp", L("늪", "Swamp", "Болото", "Sumpf", "Pântano", "沼泽", "沼地", "Đầm lầy", "Bažina") },
            { "rb_region_mountain", L("설산", "Mountain", "Горы", "Berge", "Montanha", "雪山", "山岳", "Núi tuyết", "Hory") },
            { "rb_region_plains", L("평원", "Plains", "Равнины", "Ebenen", "Planícies", "平原", "平野", "Đồng bằng", "Pláně") },
            { "rb_region_mistlands", L("안개 지대", "Mistlands", "Туманные земли", "Nebelland", "Terras Enevoadas", "迷雾之地", "ミストランド", "Vùng sương mù", "Mlžné země") },
            { "rb_region_ashlands", L("잿빛 땅", "Ashlands", "Пепельные земли", "Aschelande", "Terras de Cinzas", "灰烬之地", "アッシュランド", "Vùng tro tàn", "Popelné země") },
            { "rb_region_deepnorth", L("북부", "Deep North", "Дальний север", "Hoher Norden", "Extremo Norte", "极北", "極北", "Cực Bắc", "Hluboký sever") },

            { "rb_job_Paladin", L("성기사", "Paladin", "Паладин", "Paladin", "Paladino", "圣骑士", "パラディン", "Hiệp sĩ thánh", "Paladin") },
            { "rb_job_Tanker", L("탱커", "Tank", "Танк", "Tank", "Tanque", "坦克", "タンク", "Tanker", "Tank") },
            { "rb_job_Berserker", L("광전사", "Berserker", "Берсерк", "Berserker", "Berserker", "狂战士", "バーサーカー", "Chiến binh cuồng nộ", "Berserker") },
            { "rb_job_Rogue", L("로그", "Rogue", "Разбойник", "Schurke", "Ladino", "盗贼", "ローグ", "Sát thủ", "Zloděj") },
            { "rb_job_Mage", L("마법사", "Mage", "Маг", "Magier", "Mago", "法师", "メイジ", "Pháp sư", "Mág") },
            { "rb_job_Archer", L("궁수", "Archer", "Лучник", "Bogenschütze", "Arqueiro", "弓箭手", "アーチャー", "Cung thủ", "Lukostřelec") },
            { "rb_job_Producer", L("제작전문가", "Crafter", "Мастер", "Handwerker", "Artesão", "制作专家", "クラフター", "Thợ chế tác", "Řemeslník") }
        };

        internal static string Get(string key)
        {
            Dictionary<string, string> languages;
            // An unknown key is returned as it is, so a missing row appears in the UI as its raw
            // key instead of throwing.
            if (!Table.TryGetValue(key, out languages))
            {
                return key;
            }
            string value;
            // A language code outside the nine stored codes gets the English text; for example,
            // the code "fr" yields "Overall Ranking" for rb_tab_ranking. The en indexer cannot
            // miss because L always fills that entry.
            return languages.TryGetValue(GameLanguage.CurrentCode, out value) ? value : languages["en"];
        }

        /// <summary>
        /// Formats the localized template with the arguments. With English active,
        /// Get("rb_lv_range", 10, 20) yields "Lv 10~20" and Get("rb_count", 3) yields "3 players".
        /// string.Format is always called here, so a template needs an argument for each
        /// placeholder index it uses, or FormatException is thrown.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            return string.Format(Get(key), args);
        }

        internal static string Region(string tierId)
        {
            // With the prefix added, "swamp" becomes "rb_region_swamp", which resolves to "Sumpf"
            // under de. Ids are matched case-sensitively, so "Swamp" finds no row.
            string key = "rb_region_" + tierId;
            // The ContainsKey check makes unknown ids come back as themselves rather than as Get's
            // prefixed-key fallback, so "volcano" returns "volcano" and not "rb_region_volcano". A
            // null id concatenates to the bare prefix, finds no row, and null is returned.
            return Table.ContainsKey(key) ? Get(key) : tierId;
        }

        internal static string Job(string jobId)
        {
            string key = "rb_job_" + jobId;
            // Follows the same pattern as Region with the rb_job_ prefix: "Producer" gives
            // "Crafter" under en, and an id without a row comes back unchanged.
            return Table.ContainsKey(key) ? Get(key) : jobId;
        }

        // 직업 ID나 번역된 직업 이름을 받아 정식 ID로 돌려줍니다. 못 찾으면 빈 문자열.
        internal static string JobIdFromName(string name)
        {
            // Null and empty names return the empty string at once, before any access to Table.
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            // Jobs are tried in JobIds order and the first match wins, so a name that matches both
            // an earlier and a later job resolves to the earlier one.
            foreach (string id in JobIds)
            {
                // The canonical id is compared first, ignoring case, so "rogue" returns "Rogue"
                // without scanning the translations.
                if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }

                Dictionary<string, string> names = Table["rb_job_" + id];
                // All nine translations of the job are compared with ordinal case-insensitive
                // equality. For example, "Tank" matches the en, de and cz text of Tanker, and
                // "광전사" matches the ko text of Berserker; each returns the canonical id.
                foreach (string translated in names.Values)
                {
                    if (string.Equals(translated, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return id;
                    }
                }
            }

            // Nothing matched, so the method returns the empty string rather than null, the same
            // value it gives for null or empty input.
            return "";
        }
    }
}
