/*
 * Holds the player-facing lines of one boss encounter, each stored under a string key with a
 * translation per language code. Get looks the key up and picks the text for the current game
 * language, or the English text when that code is absent. It formats the text only when arguments
 * are given. Keys gives each key a fixed numeric position, so GetByIndex and IndexOf convert
 * between a line and a small integer in both directions.
 */
using System;
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>야글루스 '분노한 화산' 패턴 대사. 본문 텍스트는 코드에서 9개 언어로 관리하고, 현재 언어가 없으면 영어를 쓴다.</summary>
    internal static class RiftYagluthTexts
    {
        /// <summary>
        /// Each constant is both a key of Table and an entry of Keys. Lookups compare its string
        /// value, not the field name, so changing a value changes every lookup that uses it.
        /// </summary>
        internal const string ChargeStart = "rift_yag_charge_start";
        internal const string ImmuneHit = "rift_yag_immune_hit";
        internal const string VolcanoRise = "rift_yag_volcano_rise";
        /// <summary>
        /// The three gauge lines are separate keys with the percentage written into each
        /// translation, rather than one text filled in by formatting.
        /// </summary>
        internal const string Gauge25 = "rift_yag_gauge_25";
        internal const string Gauge50 = "rift_yag_gauge_50";
        internal const string Gauge75 = "rift_yag_gauge_75";
        internal const string Remain = "rift_yag_remain";
        internal const string Success = "rift_yag_success";
        internal const string TimeoutBlast = "rift_yag_timeout_blast";
        internal const string Wrath = "rift_yag_wrath";
        internal const string SeqStart = "rift_yag_seq_start";
        /// <summary>
        /// Unlike the other entries, this key holds a short title rather than a full sentence.
        /// </summary>
        internal const string HudTitle = "rift_yag_hud_title";
        internal const string MeteorHint = "rift_yag_meteor_hint";
        internal const string CycleTaunt = "rift_yag_cycle_taunt";

        /// <summary>인덱스로 대사를 찾기 위한 키 목록(선언 순서).</summary>
        internal static readonly string[] Keys =
        {
            ChargeStart, ImmuneHit, VolcanoRise, Gauge25, Gauge50, Gauge75, Remain,
            Success, TimeoutBlast, Wrath, SeqStart, HudTitle, MeteorHint, CycleTaunt,
        };

        /// <summary>인덱스의 대사 — 범위 밖이면 빈 문자열.</summary>
        internal static string GetByIndex(int index)
        {
            // Any index outside Keys, negative or too large, gives an empty string instead of
            // throwing. Index 3, for example, resolves to the Gauge25 line because it is the
            // fourth entry of Keys. Reordering Keys changes which line every later index refers
            // to.
            if (index < 0 || index >= Keys.Length) return "";
            return Get(Keys[index]);
        }

        /// <summary>키의 인덱스 — 없으면 -1.</summary>
        internal static int IndexOf(string key)
        {
            // Array.IndexOf compares strings by equality, so an unknown key or null yields -1.
            // Passing a valid result back to GetByIndex returns the line for the same key.
            return Array.IndexOf(Keys, key);
        }

        /// <summary>
        /// Every entry carries the same nine language codes, including "en", which Get indexes
        /// directly as its fallback, so each entry needs "en". The inner dictionaries use the
        /// default case-sensitive comparer, so the current language code must match exactly, such
        /// as "zh-cn" or "pt_BR".
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [ChargeStart] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 기를 모으고 있습니다! 지금은 공격이 통하지 않습니다!",
                ["en"] = "Yagluth is gathering power! Attacks have no effect right now!",
                ["ru"] = "Яглут собирает силу! Сейчас атаки бесполезны!",
                ["de"] = "Yagluth sammelt Kraft! Angriffe wirken jetzt nicht!",
                ["pt_BR"] = "Yagluth está juntando poder! Ataques não fazem efeito agora!",
                ["zh-cn"] = "亚古鲁斯正在聚集力量!此刻攻击无效!",
                ["ja"] = "ヤグルースが力を溜めている!今は攻撃が通じない!",
                ["vi"] = "Yagluth đang tích tụ sức mạnh! Lúc này đòn tấn công vô hiệu!",
                ["cz"] = "Yagluth sbírá sílu! Útoky nyní nemají účinek!",
            },
            [ImmuneHit] = new Dictionary<string, string>
            {
                ["ko"] = "기를 모으는 동안 야글루스는 피해를 입지 않습니다!",
                ["en"] = "Yagluth takes no damage while gathering power!",
                ["ru"] = "Пока Яглут собирает силу, он не получает урона!",
                ["de"] = "Yagluth erleidet beim Kraftsammeln keinen Schaden!",
                ["pt_BR"] = "Yagluth não sofre dano enquanto junta poder!",
                ["zh-cn"] = "亚古鲁斯聚集力量时不会受到伤害!",
                ["ja"] = "力を溜めている間、ヤグルースはダメージを受けない!",
                ["vi"] = "Yagluth không nhận sát thương khi đang tích tụ sức mạnh!",
                ["cz"] = "Yagluth při sbírání síly nedostává žádné zranění!",
            },
            [VolcanoRise] = new Dictionary<string, string>
            {
                ["ko"] = "분노한 화산이 솟아올랐습니다! 화산을 공격해 게이지를 채우세요!",
                ["en"] = "The Raging Volcano has risen! Attack it to fill the gauge!",
                ["ru"] = "Яростный вулкан поднялся! Атакуйте его, чтобы заполнить шкалу!",
                ["de"] = "Der Zornvulkan ist erwacht! Greift ihn an, um die Anzeige zu füllen!",
                ["pt_BR"] = "O Vulcão Furioso emergiu! Ataque-o para encher o medidor!",
                ["zh-cn"] = "愤怒火山升起了!攻击它来填满计量条!",
                ["ja"] = "怒れる火山がそびえ立った!攻撃してゲージを満たせ!",
                ["vi"] = "Núi lửa phẫn nộ đã trồi lên! Hãy tấn công nó để làm đầy thanh đo!",
                ["cz"] = "Zuřivá sopka povstala! Útočte na ni a naplňte ukazatel!",
            },
            [Gauge25] = new Dictionary<string, string>
            {
                ["ko"] = "화산 게이지 25%!",
                ["en"] = "Volcano gauge 25%!",
                ["ru"] = "Шкала вулкана 25%!",
                ["de"] = "Vulkananzeige 25%!",
                ["pt_BR"] = "Medidor do vulcão 25%!",
                ["zh-cn"] = "火山计量条 25%!",
                ["ja"] = "火山ゲージ 25%!",
                ["vi"] = "Thanh núi lửa 25%!",
                ["cz"] = "Ukazatel sopky 25%!",
            },
            [Gauge50] = new Dictionary<string, string>
            {
                ["ko"] = "화산 게이지 50%!",
                ["en"] = "Volcano gauge 50%!",
                ["ru"] = "Шкала вулкана 50%!",
                ["de"] = "Vulkananzeige 50%!",
                ["pt_BR"] = "Medidor do vulcão 50%!",
                ["zh-cn"] = "火山计量条 50%!",
                ["ja"] = "火山ゲージ 50%!",
                ["vi"] = "Thanh núi lửa 50%!",
                ["cz"] = "Ukazatel sopky 50%!",
            },
            [Gauge75] = new Dictionary<string, string>
            {
                ["ko"] = "화산 게이지 75%! 조금만 더!",
                ["en"] = "Volcano gauge 75%! Almost there!",
                ["ru"] = "Шкала вулкана 75%! Ещё чуть-чуть!",
                ["de"] = "Vulkananzeige 75%! Fast geschafft!",
                ["pt_BR"] = "Medidor do vulcão 75%! Quase lá!",
                ["zh-cn"] = "火山计量条 75%!就快了!",
                ["ja"] = "火山ゲージ 75%!あと少し!",
                ["vi"] = "Thanh núi lửa 75%! Sắp xong rồi!",
                ["cz"] = "Ukazatel sopky 75%! Už to skoro je!",
            },
            [Remain] = new Dictionary<string, string>
            {
                ["ko"] = "남은 시간이 얼마 없습니다! 서둘러 화산을 공격하세요!",
                ["en"] = "Time is running out! Hurry and attack the volcano!",
                ["ru"] = "Время на исходе! Скорее атакуйте вулкан!",
                ["de"] = "Die Zeit läuft ab! Greift schnell den Vulkan an!",
                ["pt_BR"] = "O tempo está acabando! Ataque o vulcão depressa!",
                ["zh-cn"] = "时间所剩无几!快攻击火山!",
                ["ja"] = "残り時間わずか!急いで火山を攻撃せよ!",
                ["vi"] = "Sắp hết thời gian! Mau tấn công núi lửa!",
                ["cz"] = "Čas se krátí! Rychle zaútočte na sopku!",
            },
            [Success] = new Dictionary<string, string>
            {
                ["ko"] = "화산이 폭발했습니다! 야글루스가 기절했습니다! 집중 공격하세요!",
                ["en"] = "The volcano erupted! Yagluth is stunned! Focus your attacks!",
                ["ru"] = "Вулкан взорвался! Яглут оглушён! Бейте его всей силой!",
                ["de"] = "Der Vulkan ist ausgebrochen! Yagluth ist betäubt! Greift mit voller Kraft an!",
                ["pt_BR"] = "O vulcão explodiu! Yagluth está atordoado! Concentrem os ataques!",
                ["zh-cn"] = "火山爆发了!亚古鲁斯被击晕了!集中火力攻击!",
                ["ja"] = "火山が爆発した!ヤグルースが気絶した!集中攻撃せよ!",
                ["vi"] = "Núi lửa đã phun trào! Yagluth bị choáng! Hãy tập trung tấn công!",
                ["cz"] = "Sopka vybuchla! Yagluth je omráčen! Soustřeďte útoky!",
            },
            [TimeoutBlast] = new Dictionary<string, string>
            {
                ["ko"] = "시간이 다 되어 화산이 폭발했습니다! 야글루스가 잠시 기절했습니다!",
                ["en"] = "Time is up and the volcano erupted! Yagluth is stunned for a while!",
                ["ru"] = "Время вышло, и вулкан взорвался! Яглут ненадолго оглушён!",
                ["de"] = "Die Zeit ist um und der Vulkan ist ausgebrochen! Yagluth ist kurz betäubt!",
                ["pt_BR"] = "O tempo acabou e o vulcão explodiu! Yagluth está atordoado por um tempo!",
                ["zh-cn"] = "时间到了,火山爆发了!亚古鲁斯被短暂击晕!",
                ["ja"] = "時間切れで火山が爆発した!ヤグルースがしばらく気絶した!",
                ["vi"] = "Hết giờ và núi lửa đã phun trào! Yagluth bị choáng một lúc!",
                ["cz"] = "Čas vypršel a sopka vybuchla! Yagluth je na chvíli omráčen!",
            },
            [Wrath] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 분노합니다! 광역 불파장이 터집니다!",
                ["en"] = "Yagluth is enraged! A wave of fire erupts!",
                ["ru"] = "Яглут в ярости! Волна огня обрушивается на всех!",
                ["de"] = "Yagluth ist wütend! Eine Feuerwelle bricht los!",
                ["pt_BR"] = "Yagluth está enfurecido! Uma onda de fogo explode!",
                ["zh-cn"] = "亚古鲁斯暴怒了!火焰冲击波爆发!",
                ["ja"] = "ヤグルースが激怒した!広範囲の炎の波が炸裂する!",
                ["vi"] = "Yagluth nổi giận! Sóng lửa diện rộng bùng nổ!",
                ["cz"] = "Yagluth zuří! Rozlehlá ohnivá vlna propukla!",
            },
            [SeqStart] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 분노했습니다! 분노한 화산이 다가옵니다!",
                ["en"] = "Yagluth is furious! The Raging Volcano approaches!",
                ["ru"] = "Яглут разъярён! Яростный вулкан приближается!",
                ["de"] = "Yagluth ist wutentbrannt! Der Zornvulkan naht!",
                ["pt_BR"] = "Yagluth está furioso! O Vulcão Furioso se aproxima!",
                ["zh-cn"] = "亚古鲁斯暴怒了!愤怒火山即将出现!",
                ["ja"] = "ヤグルースが激怒した!怒れる火山が迫る!",
                ["vi"] = "Yagluth đang thịnh nộ! Núi lửa phẫn nộ sắp xuất hiện!",
                ["cz"] = "Yagluth zuří! Zuřivá sopka se blíží!",
            },
            [HudTitle] = new Dictionary<string, string>
            {
                ["ko"] = "분노한 화산",
                ["en"] = "Raging Volcano",
                ["ru"] = "Яростный вулкан",
                ["de"] = "Zornvulkan",
                ["pt_BR"] = "Vulcão Furioso",
                ["zh-cn"] = "愤怒火山",
                ["ja"] = "怒れる火山",
                ["vi"] = "Núi lửa phẫn nộ",
                ["cz"] = "Zuřivá sopka",
            },
            [MeteorHint] = new Dictionary<string, string>
            {
                ["ko"] = "치료 운석을 찾아라~!",
                ["en"] = "Find the healing meteor!",
                ["ru"] = "Найдите целебный метеорит!",
                ["de"] = "Findet den heilenden Meteor!",
                ["pt_BR"] = "Encontre o meteoro de cura!",
                ["zh-cn"] = "找到治疗陨石!",
                ["ja"] = "回復の隕石を探せ!",
                ["vi"] = "Hãy tìm thiên thạch chữa lành!",
                ["cz"] = "Najděte léčivý meteorit!",
            },
            [CycleTaunt] = new Dictionary<string, string>
            {
                ["ko"] = "요리 조리 잘도 피하는 군 ~ 신나게 달려볼까~!?",
                ["en"] = "You dodge so nimbly, don't you? Shall we have some fun and run?!",
                ["ru"] = "Как ловко вы уворачиваетесь! Ну что, зададим жару?!",
                ["de"] = "Wie flink ihr ausweicht! Wollen wir mal richtig Gas geben?!",
                ["pt_BR"] = "Como vocês desviam bem! Que tal correr e se divertir?!",
                ["zh-cn"] = "躲得还真灵活啊~ 那就痛痛快快地跑一跑吧!?",
                ["ja"] = "ちょこまかとよく避けるな~ 楽しく走り回ってやろうか!?",
                ["vi"] = "Né giỏi thật đấy nhỉ~ Vậy ta chạy cho vui nhé!?",
                ["cz"] = "Jak šikovně se vyhýbáte! Pojďme se pořádně rozběhnout!?",
            },
        };

        // 현재 게임 언어의 대사(없으면 영어). 등록되지 않은 키는 키 자체를 돌려준다.
        internal static string Get(string key, params object[] args)
        {
            // A key missing from Table is returned unchanged, so an unregistered key shows up as
            // its own identifier text instead of failing.
            if (!Table.TryGetValue(key, out var langs)) return key;
            string code = GameLanguage.CurrentCode;
            // A language code without its own text falls back to English; a current code of "fr",
            // for example, returns the "en" text.
            string fmt = langs.TryGetValue(code, out string text) ? text : langs["en"];
            // Formatting runs only when arguments are passed. None of the current texts contain
            // placeholders or braces, so passing arguments leaves them unchanged.
            return args != null && args.Length > 0 ? string.Format(fmt, args) : fmt;
        }
    }
}
