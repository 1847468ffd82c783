/*
 * Maps the mist boss's rift_* text keys to per-language strings and resolves a key for the game's
 * current language code. Get searches this class's own table first and then five other text
 * classes in a fixed order, so one call site can fetch any mist-fight text no matter which table
 * holds it. A row is chosen by exact key, and the string inside it by exact language code. When
 * the current code has no entry, the "en" string is used instead. A key that no table knows comes
 * back unchanged, so it shows up on screen instead of throwing.
 */
using System.Collections.Generic;

namespace Rift.Util;

/// <summary>
/// The mist boss's localizable text. Keys use the rift_* prefix.
/// </summary>
internal static class RiftMistTexts
{
    // Taunts (boss speech bubbles)
    internal const string TauntWispVeil = "rift_taunt_witchlight";
    /// <summary>
    /// Get and the other text tables match on these string values, not on the constant names. The
    /// value above for TauntWispVeil is the text rift_taunt_witchlight, so a row keyed by any other
    /// spelling would never be found for it.
    /// </summary>
    internal const string TauntSpores = "rift_taunt_creeping_spores";
    internal const string WispVeilWarn = "rift_wisp_veil_warn";
    internal const string SporesWarn = "rift_spores_warn";
    internal const string TauntToxicMist = "rift_taunt_toxic_mist";
    internal const string ToxicMistWarn = "rift_toxic_mist_warn";
    /// <summary>
    /// The find and late taunts are two separate keys, each with its own row, so the two ambush
    /// speech lines are fetched one call at a time.
    /// </summary>
    internal const string TauntAmbushFind = "rift_taunt_ambush_find";
    internal const string TauntAmbushLate = "rift_taunt_ambush_late";
    internal const string AmbushWarn = "rift_ambush_warn";
    /// <summary>
    /// AmbushFound has no matching taunt key; its row reports the outcome of the ambush rather than
    /// warning ahead of it.
    /// </summary>
    internal const string AmbushFound = "rift_ambush_found";
    internal const string TauntBrood = "rift_taunt_brood";
    internal const string BroodWarn = "rift_brood_warn";
    // Phase 3 taunts; their text is held by RiftMistPhase3Texts
    internal const string TauntPhase3Start = "rift_taunt_phase3_start";
    /// <summary>
    /// These four keys and the phase 3 start key have no row in Table below. Get misses them here
    /// and finds them only through the RiftMistPhase3Texts lookup that follows.
    /// </summary>
    internal const string TauntSweep = "rift_taunt_sweep";
    internal const string TauntRings = "rift_taunt_rings";
    internal const string TauntScreamStart = "rift_taunt_scream_start";
    internal const string TauntScreamBroken = "rift_taunt_scream_broken";

    /// <summary>
    /// The outer key is a rift_* key and the inner key a language code: ko, en, ru, de, pt_BR,
    /// zh-cn, ja, vi or cz. Codes are matched exactly and with case by the default string comparer.
    /// The initializer uses indexer assignments, so a repeated key would silently replace the
    /// earlier row instead of failing. Every row here has an "en" entry, which Get uses as its
    /// fallback.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table =
        new Dictionary<string, Dictionary<string, string>>
    {
        [TauntWispVeil] = new Dictionary<string, string>
        {
            ["ko"] = "내 독구름을 안개 속 빛으로 끌어들여 가둬 보아라!",
            ["en"] = "Lead my clouds into the lights of the mist and trap them, if you can!",
            ["ru"] = "Заманите мои облака в огни тумана и свяжите их, если сможете!",
            ["de"] = "Lockt meine Wolken in die Lichter des Nebels und bindet sie, wenn ihr könnt!",
            ["pt_BR"] = "Atraiam minhas nuvens para as luzes da névoa e prendam-nas, se puderem!",
            ["zh-cn"] = "有本事就把我的毒云引进雾中的光里困住!",
            ["ja"] = "我が毒雲を霧の中の光へ誘い込み、縛ってみせよ!",
            ["vi"] = "Hãy dụ mây độc của ta vào ánh sáng trong sương mù mà trói chúng, nếu ngươi làm được!",
            ["cz"] = "Nalákejte mé mraky do světel v mlze a svažte je, jestli to dokážete!",
        },
        [TauntSpores] = new Dictionary<string, string>
        {
            ["ko"] = "구름은 끝까지 쫓는다! 빛에 닿으면 갇히고, 해골은 구름을 키운다!",
            ["en"] = "The clouds never stop chasing! A light traps them, and skulls make them grow!",
            ["ru"] = "Облака не отстанут! Свет свяжет их, а черепа заставят расти!",
            ["de"] = "Die Wolken jagen euch unermüdlich! Ein Licht bindet sie, und Totenköpfe lassen sie wachsen!",
            ["pt_BR"] = "As nuvens não param de perseguir! Uma luz as prende, e as caveiras as fazem crescer!",
            ["zh-cn"] = "毒云会一直追你!光能困住它们,骷髅却会让它们变大!",
            ["ja"] = "雲はどこまでも追う!光に触れれば縛られ、ドクロは雲を育てる!",
            ["vi"] = "Mây sẽ đuổi theo mãi! Ánh sáng trói được chúng, còn đầu lâu làm chúng lớn thêm!",
            ["cz"] = "Mraky nikdy nepřestanou pronásledovat! Světlo je svaže a lebky je zvětší!",
        },
        [WispVeilWarn] = new Dictionary<string, string>
        {
            ["ko"] = "안개가 짙어진다! 위습 불빛 안에 서서 독구름을 유인하세요!",
            ["en"] = "The mist thickens! Stand in a wisp light and lure the clouds in!",
            ["ru"] = "Туман сгущается! Встаньте в свет огонька и заманите облака!",
            ["de"] = "Der Nebel verdichtet sich! Stellt euch in ein Irrlicht und lockt die Wolken heran!",
            ["pt_BR"] = "A névoa se adensa! Fique em uma luz de fogo-fátuo e atraia as nuvens!",
            ["zh-cn"] = "迷雾渐浓!站进幽光里,把毒云引过来!",
            ["ja"] = "霧が濃くなる!ウィスプの光の中で雲を誘い込め!",
            ["vi"] = "Sương mù dày đặc! Hãy đứng trong ánh sáng ma trơi và dụ mây vào!",
            ["cz"] = "Mlha houstne! Postavte se do světla bludičky a nalákejte mraky!",
        },
        [SporesWarn] = new Dictionary<string, string>
        {
            ["ko"] = "독구름이 따라온다! 불빛으로 유인해 묶으세요! 해골은 구름을 키웁니다!",
            ["en"] = "Poison clouds are following! Lure them into a light to bind them! Skulls grow the clouds!",
            ["ru"] = "Ядовитые облака преследуют вас! Заманите их в свет, чтобы связать! Черепа увеличивают облака!",
            ["de"] = "Giftwolken folgen euch! Lockt sie ins Licht, um sie zu binden! Totenköpfe lassen sie wachsen!",
            ["pt_BR"] = "Nuvens de veneno seguem vocês! Atraia-as para a luz para prendê-las! Caveiras fazem as nuvens crescerem!",
            ["zh-cn"] = "毒云在追你!把它们引进光里困住!骷髅会让毒云变大!",
            ["ja"] = "毒雲が追ってくる!光へ誘い込んで縛れ!ドクロは雲を大きくする!",
            ["vi"] = "Mây độc đang đuổi theo! Hãy dụ chúng vào ánh sáng để trói lại! Đầu lâu làm mây lớn thêm!",
            ["cz"] = "Jedovaté mraky vás pronásledují! Nalákejte je do světla a svažte je! Lebky mraky zvětšují!",
        },
        [TauntToxicMist] = new Dictionary<string, string>
        {
            ["ko"] = "독안개에 잠겨라! 치유의 빛에 닿아야 잠시 버틸 수 있다!",
            ["en"] = "Drown in the toxic mist! Only a healing light will shield you for a while!",
            ["ru"] = "Тонете в ядовитом тумане! Лишь исцеляющий свет ненадолго защитит вас!",
            ["de"] = "Ertrinkt im Giftnebel! Nur ein Heillicht schützt euch eine Weile!",
            ["pt_BR"] = "Afoguem-se na névoa tóxica! Só uma luz curativa os protegerá por um tempo!",
            ["zh-cn"] = "沉入毒雾吧!只有触碰治愈之光才能暂时抵挡!",
            ["ja"] = "毒霧に沈め!癒やしの光に触れた者だけが、しばらく耐えられる!",
            ["vi"] = "Hãy chìm trong sương độc! Chỉ ánh sáng chữa lành mới bảo vệ ngươi được một lúc!",
            ["cz"] = "Utopte se v jedovaté mlze! Jen léčivé světlo vás na chvíli ochrání!",
        },
        [ToxicMistWarn] = new Dictionary<string, string>
        {
            ["ko"] = "독안개가 퍼진다! 치유의 빛에 닿으면 잠시 독에 면역이 된다!",
            ["en"] = "Toxic mist is spreading! Touch a healing light to become immune to the poison for a while!",
            ["ru"] = "Ядовитый туман расползается! Коснитесь исцеляющего света, чтобы ненадолго получить иммунитет к яду!",
            ["de"] = "Giftnebel breitet sich aus! Berührt ein Heillicht, um eine Weile gegen das Gift immun zu sein!",
            ["pt_BR"] = "A névoa tóxica se espalha! Toque em uma luz curativa para ficar imune ao veneno por um tempo!",
            ["zh-cn"] = "毒雾正在扩散!触碰治愈之光即可暂时免疫毒素!",
            ["ja"] = "毒霧が広がる!癒やしの光に触れると、しばらく毒への耐性を得る!",
            ["vi"] = "Sương độc đang lan ra! Chạm vào ánh sáng chữa lành để miễn nhiễm độc trong một lúc!",
            ["cz"] = "Jedovatá mlha se šíří! Dotkněte se léčivého světla a na chvíli budete proti jedu imunní!",
        },
        [TauntAmbushFind] = new Dictionary<string, string>
        {
            ["ko"] = "날 찾아봐라~!",
            ["en"] = "Come find me~!",
            ["ru"] = "Найдите меня~!",
            ["de"] = "Findet mich~!",
            ["pt_BR"] = "Venham me encontrar~!",
            ["zh-cn"] = "来找我吧~!",
            ["ja"] = "私を探してごらん~!",
            ["vi"] = "Hãy tìm ta đi~!",
            ["cz"] = "Najděte mě~!",
        },
        [TauntAmbushLate] = new Dictionary<string, string>
        {
            ["ko"] = "늦으면 힘들거야~!",
            ["en"] = "It will get hard if you are late~!",
            ["ru"] = "Если опоздаете, будет тяжело~!",
            ["de"] = "Wenn ihr zu spät kommt, wird es schwer~!",
            ["pt_BR"] = "Se demorarem, vai ficar difícil~!",
            ["zh-cn"] = "来晚了可就难办了~!",
            ["ja"] = "遅れたら大変だよ~!",
            ["vi"] = "Đến muộn sẽ khó khăn lắm đấy~!",
            ["cz"] = "Když přijdete pozdě, bude to těžké~!",
        },
        [AmbushWarn] = new Dictionary<string, string>
        {
            ["ko"] = "안개 속 붉은 눈의 환영을 찾아라! 진짜 하나를 4m 안에서 찾으면 독구름이 멈춘다!",
            ["en"] = "Find the red-eyed phantom hiding in the mist! Get within 4 m of the real one to stop the poison clouds!",
            ["ru"] = "Найдите призрака с красными глазами в тумане! Подойдите к настоящему на 4 м, чтобы остановить ядовитые облака!",
            ["de"] = "Findet das rotäugige Trugbild im Nebel! Kommt dem echten auf 4 m nahe, um die Giftwolken zu stoppen!",
            ["pt_BR"] = "Encontre o fantasma de olhos vermelhos na névoa! Chegue a 4 m do verdadeiro para parar as nuvens de veneno!",
            ["zh-cn"] = "在迷雾中找出红眼幻影!走到真身4米内,毒云就会停止!",
            ["ja"] = "霧の中の赤い目の幻影を探せ!本物の4m以内に近づけば毒雲が止まる!",
            ["vi"] = "Hãy tìm bóng ma mắt đỏ trong sương mù! Lại gần bản thật trong 4 m để dừng mây độc!",
            ["cz"] = "Najděte v mlze přízrak s rudýma očima! Přiblížte se ke skutečnému na 4 m a jedovaté mraky se zastaví!",
        },
        [AmbushFound] = new Dictionary<string, string>
        {
            ["ko"] = "환영을 찾았다! 독구름 생성이 멈춘다!",
            ["en"] = "You found the phantom! The poison clouds stop spreading!",
            ["ru"] = "Вы нашли призрака! Ядовитые облака больше не появляются!",
            ["de"] = "Das Trugbild ist gefunden! Die Giftwolken hören auf zu entstehen!",
            ["pt_BR"] = "Você achou o fantasma! As nuvens de veneno param de surgir!",
            ["zh-cn"] = "找到幻影了!毒云不再生成!",
            ["ja"] = "幻影を見つけた!毒雲の発生が止まる!",
            ["vi"] = "Đã tìm thấy bóng ma! Mây độc ngừng xuất hiện!",
            ["cz"] = "Přízrak nalezen! Jedovaté mraky se přestanou objevovat!",
        },
        [TauntBrood] = new Dictionary<string, string>
        {
            ["ko"] = "알이 깨어나기 전에 부숴라! 못 부수면 병사가 태어난다!",
            ["en"] = "Smash the eggs before they hatch! The ones you miss will birth soldiers!",
            ["ru"] = "Разбейте яйца, пока они не вылупились! Из уцелевших появятся солдаты!",
            ["de"] = "Zerschlagt die Eier, bevor sie schlüpfen! Aus den übrigen schlüpfen Soldaten!",
            ["pt_BR"] = "Quebrem os ovos antes que eclodam! Os que sobrarem darão à luz soldados!",
            ["zh-cn"] = "在卵孵化前打碎它们!没打碎的会孵出士兵!",
            ["ja"] = "卵が孵る前に砕け!壊し損ねた卵からは兵士が生まれる!",
            ["vi"] = "Hãy đập vỡ trứng trước khi chúng nở! Quả nào sót lại sẽ nở ra binh lính!",
            ["cz"] = "Rozbijte vejce dřív, než se vylíhnou! Z těch, co zbydou, se vylíhnou vojáci!",
        },
        [BroodWarn] = new Dictionary<string, string>
        {
            ["ko"] = "알이 깨어난다! 카운트다운이 끝나기 전에 알을 부수세요!",
            ["en"] = "The eggs are hatching! Break them before the countdown ends!",
            ["ru"] = "Яйца вот-вот вылупятся! Разбейте их до конца отсчета!",
            ["de"] = "Die Eier schlüpfen bald! Zerschlagt sie, bevor der Countdown endet!",
            ["pt_BR"] = "Os ovos estão eclodindo! Quebre-os antes que a contagem termine!",
            ["zh-cn"] = "虫卵即将孵化!在倒计时结束前打碎它们!",
            ["ja"] = "卵が孵化する!カウントダウンが終わる前に壊せ!",
            ["vi"] = "Trứng sắp nở! Hãy đập vỡ chúng trước khi đếm ngược kết thúc!",
            ["cz"] = "Vejce se líhnou! Rozbijte je, než skončí odpočet!",
        },
    };

    /// <summary>
    /// Resolves a key to text in the current language with no formatting. The caller gets the
    /// localized string, the English string, or the key itself.
    /// </summary>
    internal static string Get(string key)
    {
        // The && chain stops at the first table that holds the key and leaves that table's row in
        // row; later tables are not asked. If two classes define the same key string, the earlier
        // one in this order wins. The block below runs only when all six lookups miss. A null key
        // makes the first Dictionary.TryGetValue throw ArgumentNullException before any other
        // table is consulted.
        if (!Table.TryGetValue(key, out Dictionary<string, string> row)
            && !RiftMistPhase3Texts.TryGet(key, out row)
            && !RiftMistRaidTexts.TryGet(key, out row)
            && !RiftMistRoleBattleTexts.TryGet(key, out row)
            && !RiftMistEggFieldTexts.TryGet(key, out row)
            && !RiftMistAscentTexts.TryGet(key, out row))
        {
            // Returning the key lets an unknown key appear as its raw text rather than crashing
            // the caller, which makes a missing row visible in play. For example,
            // Get("rift_unknown") returns "rift_unknown".
            return key;
        }
        // With current code "ja", the Japanese entry is returned. With a code the row lacks, such
        // as one differing only in letter case from "zh-cn", the English entry is used instead.
        // Rows from this class always have "en". For rows found in the other tables, the indexer
        // throws KeyNotFoundException if "en" is absent.
        return row.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : row["en"];
    }
}
