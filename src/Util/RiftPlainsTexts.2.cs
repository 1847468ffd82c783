/*
 * Holds the Yagluth fight's taunts, warnings, one display name, and the ember and chain mechanic
 * messages, each keyed by a rift_* string with one string per language code. Get looks a key up
 * only in this class's table and picks the current language's text, falling back to English. It
 * then fills {0} placeholders from any arguments passed. The ember carrier and chain start rows
 * carry a {0} slot for a value the caller supplies, shown before "s" or "m" in English; the other
 * rows are plain text. An unknown key is returned as is, without formatting.
 */
using System.Collections.Generic;

namespace Rift.Util;

/// <summary>
/// The Yagluth boss's localizable text. Keys use the rift_* prefix.
/// </summary>
internal static class RiftPlainsTexts
{
    // Taunts (boss speech bubbles)
    internal const string TauntMeteor = "rift_taunt_meteor";
    /// <summary>
    /// Get matches these string values, not the constant names. TauntPillars, for example, is the
    /// string rift_taunt_flame_pillars, so a row keyed by any shorter spelling would not be found.
    /// </summary>
    internal const string TauntPillars = "rift_taunt_flame_pillars";
    internal const string TauntNova = "rift_taunt_nova";
    internal const string TauntSeeker = "rift_taunt_seeker";
    internal const string TauntVolcano = "rift_taunt_volcano";
    /// <summary>
    /// This row is a short name rather than a sentence, but it goes through the same Get path and
    /// English fallback as the messages.
    /// </summary>
    internal const string VolcanoBodyName = "rift_volcano_body_name";
    internal const string VolcanoWarn = "rift_volcano_warn";
    internal const string VolcanoAnchor = "rift_volcano_anchor";
    internal const string NovaWarn = "rift_nova_warn";
    internal const string PillarsWarn = "rift_pillars_warn";
    internal const string TauntEmber = "rift_taunt_ember";
    internal const string TauntChain = "rift_taunt_chain";
    /// <summary>
    /// EmberCarrier and ChainStart are the only keys whose rows contain {0}, so only they need an
    /// argument in Get. Every language version of both rows keeps the {0}, so the value appears
    /// whichever language is chosen.
    /// </summary>
    internal const string EmberCarrier = "rift_ember_carrier";
    internal const string EmberPartner = "rift_ember_partner";
    /// <summary>
    /// Success, fail and, for the chain, snap are separate outcome keys with their own rows, so
    /// each result of a mechanic can be worded on its own.
    /// </summary>
    internal const string EmberSuccess = "rift_ember_success";
    internal const string EmberFail = "rift_ember_fail";
    internal const string ChainStart = "rift_chain_start";
    internal const string ChainSnap = "rift_chain_snap";
    internal const string ChainSuccess = "rift_chain_success";
    internal const string ChainFail = "rift_chain_fail";

    /// <summary>
    /// Maps each key to a row of nine language codes, and every row holds the "en" entry that Get
    /// falls back to. Inner keys are compared exactly and with case, so "pt_BR" and "zh-cn" must
    /// match the current code letter for letter. Indexer-style initialization means a duplicated
    /// key would overwrite the earlier row without any error.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table =
        new Dictionary<string, Dictionary<string, string>>
    {
        [TauntMeteor] = new Dictionary<string, string>
        {
            ["ko"] = "하늘이 불타오른다!",
            ["en"] = "The sky burns!",
            ["ru"] = "Небо горит!",
            ["de"] = "Der Himmel brennt!",
            ["pt_BR"] = "O céu queima!",
            ["zh-cn"] = "天空在燃烧!",
            ["ja"] = "空が燃え上がる!",
            ["vi"] = "Bầu trời đang cháy!",
            ["cz"] = "Nebe hoří!",
        },
        [TauntPillars] = new Dictionary<string, string>
        {
            ["ko"] = "불길이 길을 낸다!",
            ["en"] = "Flames carve the way!",
            ["ru"] = "Пламя прокладывает путь!",
            ["de"] = "Flammen bahnen den Weg!",
            ["pt_BR"] = "As chamas abrem caminho!",
            ["zh-cn"] = "烈焰开路!",
            ["ja"] = "炎が道を切り開く!",
            ["vi"] = "Ngọn lửa mở đường!",
            ["cz"] = "Plameny razí cestu!",
        },
        [TauntNova] = new Dictionary<string, string>
        {
            ["ko"] = "분노가 터진다!",
            ["en"] = "Feel my wrath!",
            ["ru"] = "Почувствуйте мой гнев!",
            ["de"] = "Spürt meinen Zorn!",
            ["pt_BR"] = "Sintam a minha fúria!",
            ["zh-cn"] = "感受我的怒火!",
            ["ja"] = "我が怒りを思い知れ!",
            ["vi"] = "Hãy nếm cơn thịnh nộ của ta!",
            ["cz"] = "Pocítěte můj hněv!",
        },
        [TauntSeeker] = new Dictionary<string, string>
        {
            ["ko"] = "도망칠 곳은 없다!",
            ["en"] = "Nowhere to run!",
            ["ru"] = "Бежать некуда!",
            ["de"] = "Es gibt kein Entkommen!",
            ["pt_BR"] = "Não há para onde fugir!",
            ["zh-cn"] = "无处可逃!",
            ["ja"] = "逃げ場はない!",
            ["vi"] = "Không còn nơi nào để chạy!",
            ["cz"] = "Není kam utéct!",
        },
        [TauntVolcano] = new Dictionary<string, string>
        {
            ["ko"] = "대지가 끓어오른다!",
            ["en"] = "The earth boils!",
            ["ru"] = "Земля кипит!",
            ["de"] = "Die Erde kocht!",
            ["pt_BR"] = "A terra ferve!",
            ["zh-cn"] = "大地在沸腾!",
            ["ja"] = "大地が煮えたぎる!",
            ["vi"] = "Mặt đất đang sôi sục!",
            ["cz"] = "Země se vaří!",
        },
        [VolcanoBodyName] = new Dictionary<string, string>
        {
            ["ko"] = "미니 화산",
            ["en"] = "Mini Volcano",
            ["ru"] = "Мини-вулкан",
            ["de"] = "Mini-Vulkan",
            ["pt_BR"] = "Minivulcão",
            ["zh-cn"] = "迷你火山",
            ["ja"] = "ミニ火山",
            ["vi"] = "Núi lửa mini",
            ["cz"] = "Mini sopka",
        },
        [VolcanoWarn] = new Dictionary<string, string>
        {
            ["ko"] = "푸른 빛 기둥으로 피하세요",
            ["en"] = "Take cover in the blue pillars of light",
            ["ru"] = "Укройтесь в синих столбах света",
            ["de"] = "Sucht Schutz in den blauen Lichtsäulen",
            ["pt_BR"] = "Proteja-se nos pilares de luz azul",
            ["zh-cn"] = "请躲进蓝色光柱",
            ["ja"] = "青い光の柱に避難せよ",
            ["vi"] = "Hãy trú vào các cột sáng xanh",
            ["cz"] = "Ukryjte se v modrých sloupech světla",
        },
        [VolcanoAnchor] = new Dictionary<string, string>
        {
            ["ko"] = "빛을 쫒아라~!",
            ["en"] = "Follow the light!",
            ["ru"] = "Следуйте за светом!",
            ["de"] = "Folgt dem Licht!",
            ["pt_BR"] = "Siga a luz!",
            ["zh-cn"] = "追随光芒吧!",
            ["ja"] = "光を追え!",
            ["vi"] = "Hãy đuổi theo ánh sáng!",
            ["cz"] = "Následujte světlo!",
        },
        [NovaWarn] = new Dictionary<string, string>
        {
            ["ko"] = "회전 파동! 마법진이 파동을 쏘는 순간 파란 구역에 서세요!",
            ["en"] = "Rotary wave! Stand on a blue sector the moment the circle fires!",
            ["ru"] = "Вращающаяся волна! Встаньте в синий сектор в момент выстрела круга!",
            ["de"] = "Rotationswelle! Steht im Moment des Schusses auf einem blauen Sektor!",
            ["pt_BR"] = "Onda giratória! Fique num setor azul no instante em que o círculo disparar!",
            ["zh-cn"] = "旋转冲击波!魔法阵发射的瞬间请站在蓝色扇区!",
            ["ja"] = "回転する波動!魔法陣が放つ瞬間に青い区画に立て!",
            ["vi"] = "Sóng xoay! Hãy đứng vào cung xanh ngay khi vòng phép bắn!",
            ["cz"] = "Rotující vlna! Stůjte v modrém výseku ve chvíli, kdy kruh vystřelí!",
        },
        [PillarsWarn] = new Dictionary<string, string>
        {
            ["ko"] = "화염 기둥! 마법진의 파란 구역에 서세요! 구역이 돌아도 파란 구역을 따라가세요!",
            ["en"] = "Flame pillars! Stand on a blue sector of the circle and follow it as it turns!",
            ["ru"] = "Огненные столбы! Встаньте в синий сектор круга и следуйте за ним, пока он вращается!",
            ["de"] = "Flammensäulen! Steht auf einem blauen Sektor des Kreises und folgt ihm, wenn er sich dreht!",
            ["pt_BR"] = "Pilares de chamas! Fique num setor azul do círculo e acompanhe-o enquanto ele gira!",
            ["zh-cn"] = "火焰之柱!请站在魔法阵的蓝色扇区,并随其旋转而移动!",
            ["ja"] = "炎の柱!魔法陣の青い区画に立ち、回転に合わせて追い続けろ!",
            ["vi"] = "Cột lửa! Hãy đứng vào cung xanh của vòng phép và bám theo khi nó xoay!",
            ["cz"] = "Plamenné sloupy! Stůjte v modrém výseku kruhu a sledujte ho, když se otáčí!",
        },
        [TauntEmber] = new Dictionary<string, string>
        {
            ["ko"] = "불씨를 받아라!",
            ["en"] = "Carry my ember!",
            ["ru"] = "Несите мой уголёк!",
            ["de"] = "Tragt meine Glut!",
            ["pt_BR"] = "Carreguem a minha brasa!",
            ["zh-cn"] = "接住我的余烬!",
            ["ja"] = "我が熾火を受け取れ!",
            ["vi"] = "Hãy mang tàn lửa của ta!",
            ["cz"] = "Nes můj žhavý uhlík!",
        },
        [TauntChain] = new Dictionary<string, string>
        {
            ["ko"] = "불꽃 사슬에 묶여라!",
            ["en"] = "Be bound in flame!",
            ["ru"] = "Будьте скованы пламенем!",
            ["de"] = "Seid in Flammen gefesselt!",
            ["pt_BR"] = "Fiquem presos em chamas!",
            ["zh-cn"] = "被烈焰锁链束缚吧!",
            ["ja"] = "炎の鎖に縛られよ!",
            ["vi"] = "Hãy bị xiềng bằng lửa!",
            ["cz"] = "Buďte spoutáni plamenem!",
        },
        [EmberCarrier] = new Dictionary<string, string>
        {
            ["ko"] = "불씨가 붙었습니다! {0}초 안에 파트너의 토템에 서서 불을 붙이세요!",
            ["en"] = "You carry the ember! Light your partner's totem within {0} s!",
            ["ru"] = "У вас уголёк! Зажгите тотем напарника за {0} с!",
            ["de"] = "Du trägst die Glut! Entzünde das Totem deines Partners innerhalb von {0} s!",
            ["pt_BR"] = "Você carrega a brasa! Acenda o totem do seu parceiro em {0} s!",
            ["zh-cn"] = "你带着余烬!请在{0}秒内站到搭档的图腾旁将其点燃!",
            ["ja"] = "熾火を持っています!{0}秒以内に相棒のトーテムに立って火を灯してください!",
            ["vi"] = "Bạn đang mang tàn lửa! Hãy thắp sáng cột tô-tem của đồng đội trong {0} giây!",
            ["cz"] = "Neseš žhavý uhlík! Zapal totem svého parťáka do {0} s!",
        },
        [EmberPartner] = new Dictionary<string, string>
        {
            ["ko"] = "파트너가 불씨를 옮기고 있습니다. 다음은 당신 차례입니다!",
            ["en"] = "Your partner carries the ember. You are next!",
            ["ru"] = "Напарник несёт уголёк. Следующий — вы!",
            ["de"] = "Dein Partner trägt die Glut. Du bist als Nächstes dran!",
            ["pt_BR"] = "Seu parceiro carrega a brasa. Você é o próximo!",
            ["zh-cn"] = "搭档正在运送余烬,下一个轮到你!",
            ["ja"] = "相棒が熾火を運んでいます。次はあなたの番です!",
            ["vi"] = "Đồng đội đang mang tàn lửa. Tiếp theo là bạn!",
            ["cz"] = "Parťák nese žhavý uhlík. Další jsi ty!",
        },
        [EmberSuccess] = new Dictionary<string, string>
        {
            ["ko"] = "토템이 모두 타올랐습니다!",
            ["en"] = "Both totems are lit!",
            ["ru"] = "Оба тотема зажжены!",
            ["de"] = "Beide Totems brennen!",
            ["pt_BR"] = "Os dois totens foram acesos!",
            ["zh-cn"] = "两个图腾都被点燃了!",
            ["ja"] = "両方のトーテムが燃え上がった!",
            ["vi"] = "Cả hai tô-tem đã bừng cháy!",
            ["cz"] = "Oba totemy hoří!",
        },
        [EmberFail] = new Dictionary<string, string>
        {
            ["ko"] = "불씨가 폭발했습니다!",
            ["en"] = "The ember exploded!",
            ["ru"] = "Уголёк взорвался!",
            ["de"] = "Die Glut ist explodiert!",
            ["pt_BR"] = "A brasa explodiu!",
            ["zh-cn"] = "余烬爆炸了!",
            ["ja"] = "熾火が爆発した!",
            ["vi"] = "Tàn lửa đã nổ tung!",
            ["cz"] = "Žhavý uhlík explodoval!",
        },
        [ChainStart] = new Dictionary<string, string>
        {
            ["ko"] = "불꽃 사슬! {0}m 이상 떨어지지 말고 두 사람 사이에 야글루스를 두세요!",
            ["en"] = "Flame chain! Stay within {0} m and keep Yagluth between you!",
            ["ru"] = "Пламенная цепь! Не отходите дальше {0} м и держите Яглута между собой!",
            ["de"] = "Flammenkette! Bleibt innerhalb von {0} m und haltet Yagluth zwischen euch!",
            ["pt_BR"] = "Corrente flamejante! Fiquem a até {0} m e mantenham Yagluth entre vocês!",
            ["zh-cn"] = "火焰锁链!请保持在{0}米以内,并让亚古鲁斯位于你们两人之间!",
            ["ja"] = "炎の鎖!{0}m以上離れず、ヤグルースを二人の間に挟んでください!",
            ["vi"] = "Xích lửa! Đừng cách xa quá {0} m và giữ Yagluth ở giữa hai người!",
            ["cz"] = "Plamenný řetěz! Zůstaňte do {0} m a držte Yagluthe mezi sebou!",
        },
        [ChainSnap] = new Dictionary<string, string>
        {
            ["ko"] = "사슬이 끊어졌습니다!",
            ["en"] = "The chain snapped!",
            ["ru"] = "Цепь порвалась!",
            ["de"] = "Die Kette ist gerissen!",
            ["pt_BR"] = "A corrente se rompeu!",
            ["zh-cn"] = "锁链断了!",
            ["ja"] = "鎖が切れた!",
            ["vi"] = "Sợi xích đã đứt!",
            ["cz"] = "Řetěz praskl!",
        },
        [ChainSuccess] = new Dictionary<string, string>
        {
            ["ko"] = "사슬이 야글루스를 불태웁니다!",
            ["en"] = "The chain burns Yagluth!",
            ["ru"] = "Цепь жжёт Яглута!",
            ["de"] = "Die Kette verbrennt Yagluth!",
            ["pt_BR"] = "A corrente queima Yagluth!",
            ["zh-cn"] = "锁链灼烧着亚古鲁斯!",
            ["ja"] = "鎖がヤグルースを焼く!",
            ["vi"] = "Sợi xích thiêu đốt Yagluth!",
            ["cz"] = "Řetěz pálí Yagluthe!",
        },
        [ChainFail] = new Dictionary<string, string>
        {
            ["ko"] = "사슬이 폭발했습니다!",
            ["en"] = "The chain exploded!",
            ["ru"] = "Цепь взорвалась!",
            ["de"] = "Die Kette ist explodiert!",
            ["pt_BR"] = "A corrente explodiu!",
            ["zh-cn"] = "锁链爆炸了!",
            ["ja"] = "鎖が爆発した!",
            ["vi"] = "Sợi xích đã nổ tung!",
            ["cz"] = "Řetěz explodoval!",
        },
    };

    /// <summary>
    /// Unlike the mist lookup, this one does not fall through to other classes, so a key from
    /// another table comes back unchanged here. Because args is params, callers pass placeholder
    /// values directly, as in Get(EmberCarrier, 10).
    /// </summary>
    internal static string Get(string key, params object[] args)
    {
        // A null key makes TryGetValue throw ArgumentNullException before the fallback below can
        // apply.
        if (!Table.TryGetValue(key, out Dictionary<string, string> row))
        {
            // The key is returned before any formatting, so args are ignored for an unknown key
            // and string.Format is never reached.
            return key;
        }
        // Takes the current language's text, or the English text when that code has no entry.
        // Every row in this table has "en", so the fallback always finds a string.
        string s = row.TryGetValue(GameLanguage.CurrentCode, out string t) ? t : row["en"];
        // Formatting runs only when at least one argument is given. With code "en",
        // Get(ChainStart, 5) turns "Stay within {0} m" into "Stay within 5 m". Get(ChainStart)
        // with no args, or with a literal null (which makes args null), returns the text with
        // "{0}" still in it. Extra arguments for a row without placeholders are ignored by
        // string.Format. Values are formatted with the current culture, so 2.5 may be written with
        // a comma.
        return args != null && args.Length > 0 ? string.Format(s, args) : s;
    }
}
