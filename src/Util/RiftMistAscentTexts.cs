/*
 * Holds the finale's localized dialogue as a static two-level table: the outer key is one of the
 * string constants declared here, the inner key a language code such as "en" or "zh-cn". Callers
 * pass a constant to TryGet to receive every translation at once, or to Format to receive the
 * single string for GameLanguage.CurrentCode with an argument inserted. The table is built once,
 * when the class is first used, and this class only reads it afterwards. Only two entries,
 * AscentWait and CollapseWarn, carry a {0} placeholder, so only those change with the argument
 * given to Format.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Dialogue for the Queen of the Mist finale: the climb, the surge,
    /// the collapse, and the final ground fight. Every text is provided in
    /// ko, en, ru, de, pt_BR, zh-cn, ja, vi and cz; en is the fallback.
    /// </summary>
    internal static class RiftMistAscentTexts
    {
        // Boss speech lines
        internal const string TauntAscent = "rift_taunt_ascent";
        /// <summary>
        /// Each constant's value is the key Format and TryGet look up in Table. A constant declared
        /// here without a matching Table entry makes Format return the raw key and TryGet return
        /// false.
        /// </summary>
        internal const string AscentWarn = "rift_ascent_warn";
        internal const string AscentCenterClear = "rift_ascent_center_clear";
        /// <summary>
        /// The template has a single {0} slot, filled by Format's argument; with arg 3 the English
        /// text becomes "Everyone must climb up before the fight begins (3)".
        /// </summary>
        internal const string AscentWait = "rift_ascent_wait";        // "... ({0})"
        internal const string AscentFight = "rift_ascent_fight";
        internal const string AscentTimeout = "rift_ascent_timeout";

        /// <summary>
        /// The surge and deck templates have no placeholder, so Format returns them unchanged
        /// whatever argument is passed, because string.Format ignores arguments that no format item
        /// refers to.
        /// </summary>
        internal const string TauntSurge = "rift_taunt_surge";
        internal const string SurgeWarn = "rift_surge_warn";

        internal const string TauntDeck = "rift_taunt_deck";
        internal const string DeckWarn = "rift_deck_warn";

        internal const string TauntCollapse = "rift_taunt_collapse";
        /// <summary>
        /// Traced through Format with arg 5: English gives "The upper level is collapsing! 5 s" and
        /// zh-cn gives "上层即将崩塌!5秒". The unit sits inside each translation, so the argument should
        /// be the bare number.
        /// </summary>
        internal const string CollapseWarn = "rift_collapse_warn";     // "... {0}s"
        internal const string CollapseLand = "rift_collapse_land";

        internal const string TauntPhase4 = "rift_taunt_phase4";

        // Entry dialogue: "The Queen of the Mist awakens".
        internal const string ZoneIntro = "rift_zone_intro";

        /// <summary>Per-language texts for a key, or false when unknown.</summary>
        internal static bool TryGet(string key, out Dictionary<string, string> langs)
        {
            // On an unknown key this returns false and langs is null. On success langs is the
            // inner dictionary stored in Table itself, so anything the caller writes into it shows
            // up in every later TryGet and Format call.
            return Table.TryGetValue(key, out langs);
        }

        /// <summary>Text for the current language with an argument applied -
        /// the key itself when the key is unknown.</summary>
        internal static string Format(string key, object arg)
        {
            // An unknown key does not throw; the key string itself is returned unformatted, so a
            // missing entry appears on screen as its raw identifier, e.g. "rift_ascent_warn".
            if (!Table.TryGetValue(key, out var langs))
            {
                return key;
            }
            // If the current language code has no entry, the "en" text is used instead. Every
            // entry in Table contains "en", so this indexer does not throw for them; a new entry
            // without "en" would throw KeyNotFoundException whenever the current language is also
            // absent.
            string tpl = langs.TryGetValue(GameLanguage.CurrentCode, out var v) ? v : langs["en"];
            // A null arg turns {0} into an empty string. Any template whose braces do not form
            // valid format items would make string.Format throw FormatException, so literal braces
            // in a translation must be written doubled.
            return string.Format(tpl, arg);
        }

        /// <summary>
        /// Each key maps to its nine translations. The entries use index initializers, which go
        /// through the indexer setter, so if two constants ever shared a value the later entry
        /// would silently replace the earlier one instead of failing at startup.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [TauntAscent] = new Dictionary<string, string>
            {
                ["ko"] = "독이 차오른다! 내 곁까지 올라와 보아라!",
                ["en"] = "The poison rises! Climb up to me, if you can!",
                ["ru"] = "Яд поднимается! Взберитесь ко мне, если сможете!",
                ["de"] = "Das Gift steigt! Klettert zu mir hinauf, wenn ihr könnt!",
                ["pt_BR"] = "O veneno sobe! Subam até mim, se puderem!",
                ["zh-cn"] = "毒雾在上涨!有本事就爬到我身边来!",
                ["ja"] = "毒が満ちてくる!我の傍まで登ってみせよ!",
                ["vi"] = "Chất độc đang dâng lên! Hãy leo lên chỗ ta, nếu ngươi làm được!",
                ["cz"] = "Jed stoupá! Vyšplhejte ke mně, jestli to dokážete!",
            },
            [AscentWarn] = new Dictionary<string, string>
            {
                ["ko"] = "독안개가 차오릅니다! 돌계단을 밟고 중앙 발판으로 올라가세요",
                ["en"] = "Poison mist is rising! Jump up the stone stairs to the central platform",
                ["ru"] = "Ядовитый туман поднимается! Прыгайте по каменным ступеням на центральную платформу",
                ["de"] = "Giftnebel steigt auf! Springt die Steintreppe hinauf zur zentralen Plattform",
                ["pt_BR"] = "A névoa venenosa está subindo! Pulem pelas escadas de pedra até a plataforma central",
                ["zh-cn"] = "毒雾正在上涨!踩着石阶跳上中央平台",
                ["ja"] = "毒霧が満ちてきます!石段を跳び上がって中央の足場へ登ってください",
                ["vi"] = "Sương độc đang dâng lên! Hãy nhảy theo bậc đá lên bệ trung tâm",
                ["cz"] = "Jedovatá mlha stoupá! Vyskákejte po kamenných schodech na střední plošinu",
            },
            [AscentCenterClear] = new Dictionary<string, string>
            {
                ["ko"] = "발판이 솟습니다. 붉은 자리에서 물러나세요",
                ["en"] = "Platforms are rising. Step out of the red areas",
                ["ru"] = "Платформы поднимаются. Отойдите от красных зон",
                ["de"] = "Plattformen steigen auf. Verlasst die roten Bereiche",
                ["pt_BR"] = "As plataformas estão subindo. Saiam das áreas vermelhas",
                ["zh-cn"] = "平台正在升起。请离开红色区域",
                ["ja"] = "足場がせり上がります。赤い場所から離れてください",
                ["vi"] = "Các bệ đang trồi lên. Hãy rời khỏi vùng màu đỏ",
                ["cz"] = "Plošiny se zvedají. Odstupte z červených oblastí",
            },
            [AscentWait] = new Dictionary<string, string>
            {
                ["ko"] = "모두 올라와야 싸울 수 있습니다 ({0})",
                ["en"] = "Everyone must climb up before the fight begins ({0})",
                ["ru"] = "Сражение начнётся, когда все поднимутся ({0})",
                ["de"] = "Der Kampf beginnt, sobald alle oben sind ({0})",
                ["pt_BR"] = "A luta começa quando todos tiverem subido ({0})",
                ["zh-cn"] = "所有人都爬上来才能开战 ({0})",
                ["ja"] = "全員が登るまで戦えません ({0})",
                ["vi"] = "Mọi người phải leo lên thì trận đấu mới bắt đầu ({0})",
                ["cz"] = "Boj začne, až budou všichni nahoře ({0})",
            },
            [AscentFight] = new Dictionary<string, string>
            {
                ["ko"] = "모두 올라왔습니다. 여왕과 싸우세요",
                ["en"] = "Everyone is up. Fight the Queen",
                ["ru"] = "Все наверху. Сражайтесь с Королевой",
                ["de"] = "Alle sind oben. Bekämpft die Königin",
                ["pt_BR"] = "Todos subiram. Enfrentem a Rainha",
                ["zh-cn"] = "全员已登上高处。与女王战斗吧",
                ["ja"] = "全員が登りました。女王と戦ってください",
                ["vi"] = "Mọi người đã lên. Hãy chiến đấu với Nữ Hoàng",
                ["cz"] = "Všichni jsou nahoře. Bojujte s královnou",
            },
            [AscentTimeout] = new Dictionary<string, string>
            {
                ["ko"] = "시간이 다 됐습니다. 아래에 남으면 독에 삼켜집니다",
                ["en"] = "Time is up. Anyone left below will be swallowed by poison",
                ["ru"] = "Время вышло. Оставшихся внизу поглотит яд",
                ["de"] = "Die Zeit ist um. Wer unten bleibt, wird vom Gift verschlungen",
                ["pt_BR"] = "O tempo acabou. Quem ficar embaixo será engolido pelo veneno",
                ["zh-cn"] = "时间到了。留在下面的人会被毒雾吞没",
                ["ja"] = "時間切れです。下に残った者は毒に呑まれます",
                ["vi"] = "Hết giờ. Ai còn ở bên dưới sẽ bị chất độc nuốt chửng",
                ["cz"] = "Čas vypršel. Kdo zůstane dole, pohltí ho jed",
            },
            [TauntSurge] = new Dictionary<string, string>
            {
                ["ko"] = "독이 다시 차오른다!",
                ["en"] = "The poison rises again!",
                ["ru"] = "Яд поднимается снова!",
                ["de"] = "Das Gift steigt erneut!",
                ["pt_BR"] = "O veneno sobe de novo!",
                ["zh-cn"] = "毒雾再次上涨!",
                ["ja"] = "毒がまた満ちてくる!",
                ["vi"] = "Chất độc lại dâng lên!",
                ["cz"] = "Jed znovu stoupá!",
            },
            [SurgeWarn] = new Dictionary<string, string>
            {
                ["ko"] = "독이 다시 차오릅니다. 높은 곳으로 올라가세요",
                ["en"] = "The poison is rising again. Get to high ground",
                ["ru"] = "Яд снова поднимается. Заберитесь повыше",
                ["de"] = "Das Gift steigt wieder. Sucht höheres Gelände auf",
                ["pt_BR"] = "O veneno está subindo de novo. Vão para um lugar alto",
                ["zh-cn"] = "毒雾再次上涨。请前往高处",
                ["ja"] = "毒がまた満ちてきます。高い場所へ登ってください",
                ["vi"] = "Chất độc lại đang dâng lên. Hãy lên chỗ cao",
                ["cz"] = "Jed znovu stoupá. Vyšplhejte na vyvýšené místo",
            },
            [TauntDeck] = new Dictionary<string, string>
            {
                ["ko"] = "이 높이가 너희의 무덤이 되리라",
                ["en"] = "This height will be your grave",
                ["ru"] = "Эта высота станет вашей могилой",
                ["de"] = "Diese Höhe wird euer Grab sein",
                ["pt_BR"] = "Esta altura será o túmulo de vocês",
                ["zh-cn"] = "这个高度将成为你们的坟墓",
                ["ja"] = "この高みがお前たちの墓となる",
                ["vi"] = "Độ cao này sẽ là nấm mồ của các ngươi",
                ["cz"] = "Tahle výška bude vaším hrobem",
            },
            [DeckWarn] = new Dictionary<string, string>
            {
                ["ko"] = "상층이 하나로 이어집니다",
                ["en"] = "The upper level is joining together",
                ["ru"] = "Верхний уровень соединяется в одно целое",
                ["de"] = "Die obere Ebene verbindet sich zu einer Fläche",
                ["pt_BR"] = "O nível superior está se unindo",
                ["zh-cn"] = "上层正在连成一片",
                ["ja"] = "上の階層が一つにつながります",
                ["vi"] = "Tầng trên đang nối liền thành một",
                ["cz"] = "Horní úroveň se spojuje v jednu",
            },
            [TauntCollapse] = new Dictionary<string, string>
            {
                ["ko"] = "모두 함께 떨어져라!",
                ["en"] = "Fall, all of you!",
                ["ru"] = "Падайте, все до единого!",
                ["de"] = "Fallt, ihr alle!",
                ["pt_BR"] = "Caiam, todos vocês!",
                ["zh-cn"] = "你们全都给我掉下去!",
                ["ja"] = "全員まとめて落ちろ!",
                ["vi"] = "Rơi xuống đi, tất cả các ngươi!",
                ["cz"] = "Padejte, všichni!",
            },
            [CollapseWarn] = new Dictionary<string, string>
            {
                ["ko"] = "상층이 무너집니다! {0}초",
                ["en"] = "The upper level is collapsing! {0} s",
                ["ru"] = "Верхний уровень обрушивается! {0} с",
                ["de"] = "Die obere Ebene stürzt ein! {0} s",
                ["pt_BR"] = "O nível superior está desmoronando! {0} s",
                ["zh-cn"] = "上层即将崩塌!{0}秒",
                ["ja"] = "上の階層が崩れます!{0}秒",
                ["vi"] = "Tầng trên đang sụp đổ! {0} giây",
                ["cz"] = "Horní úroveň se hroutí! {0} s",
            },
            [CollapseLand] = new Dictionary<string, string>
            {
                ["ko"] = "1층으로 떨어졌습니다. 마지막 싸움입니다",
                ["en"] = "You fell to the ground floor. This is the final fight",
                ["ru"] = "Вы упали на первый этаж. Это последняя битва",
                ["de"] = "Ihr seid ins Erdgeschoss gestürzt. Das ist der letzte Kampf",
                ["pt_BR"] = "Vocês caíram no andar de baixo. Esta é a luta final",
                ["zh-cn"] = "你们掉回了一层。这是最后的战斗",
                ["ja"] = "1階に落ちました。最後の戦いです",
                ["vi"] = "Các bạn đã rơi xuống tầng trệt. Đây là trận chiến cuối cùng",
                ["cz"] = "Spadli jste do přízemí. Tohle je poslední boj",
            },
            [TauntPhase4] = new Dictionary<string, string>
            {
                ["ko"] = "바닥에서 끝을 보자",
                ["en"] = "Let us end this on the ground",
                ["ru"] = "Закончим это на земле",
                ["de"] = "Beenden wir das hier unten am Boden",
                ["pt_BR"] = "Vamos acabar com isso no chão",
                ["zh-cn"] = "就在地面上做个了断吧",
                ["ja"] = "地の底で決着をつけよう",
                ["vi"] = "Hãy kết thúc chuyện này ở dưới mặt đất",
                ["cz"] = "Skončeme to dole na zemi",
            },
            [ZoneIntro] = new Dictionary<string, string>
            {
                ["ko"] = "안개의 여왕이 깨어났다",
                ["en"] = "The Queen of the Mist awakens",
                ["ru"] = "Королева Тумана пробуждается",
                ["de"] = "Die Königin des Nebels erwacht",
                ["pt_BR"] = "A Rainha da Névoa desperta",
                ["zh-cn"] = "迷雾女王苏醒了",
                ["ja"] = "霧の女王が目覚めた",
                ["vi"] = "Nữ Hoàng Sương Mù đã thức tỉnh",
                ["cz"] = "Královna mlhy se probouzí",
            },
        };
    }
}
