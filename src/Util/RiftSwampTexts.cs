/*
 * Holds the on-screen messages for a boss mechanic built around jars, poison bombs, pressure
 * plates and a stun. Each message is stored under a string key with nine language variants.
 * Callers pass a key constant to Get, which finds the row for that key, takes the variant for
 * GameLanguage.CurrentCode or falls back to English, and then fills the {n} placeholders with
 * string.Format. Keys lists the same keys as an array, so a message can also be named by position:
 * IndexOf turns a key into an integer and GetByIndex turns it back into text. Both paths read the
 * single Table, which the helper T builds row by row during type initialization.
 */
using System;
using System.Collections.Generic;

namespace Rift.Util
{
    // 늪 보스 기믹이 화면에 띄우는 공용 문구 테이블 — 9개 언어(한/영/러/독/
    // 중/일/베/체코/브라질 포르투갈). 선택된 언어는 GameLanguage 기준이며,
    // 표에 해당 언어가 없으면 영어를 쓴다.
    internal static class RiftSwampTexts
    {
        /// <summary>
        /// Each constant is both a Table key and an entry in Keys. If the string is changed here
        /// but not in Keys, IndexOf returns -1 for the new string. GetByIndex at the old position
        /// then passes the stale string to Get, which finds no row and echoes that string back.
        /// </summary>
        internal const string TauntJarStart = "rift_taunt_jar_start";
        /// <summary>
        /// TauntJarStart, TauntJarStunned, HowToFill, Full, Warn10, HealZone, PlatesAll,
        /// LaunchFail, Hit, StunEnd and ShieldHitNotice carry no placeholder note because their
        /// texts contain no {n} markers. Arguments passed with them are ignored by string.Format.
        /// </summary>
        internal const string TauntJarStunned = "rift_taunt_jar_stunned";
        internal const string ShieldOn = "rift_jar_shield_on";           // {0} = 받는 피해 감소 %
        /// <summary>
        /// The value is placed straight into the count phrase, so Get(GiantAppear, 6) in English
        /// yields "...fill it 6 times".
        /// </summary>
        internal const string GiantAppear = "rift_jar_giant_appear";      // {0} = 요구 횟수(인원 비례)
        /// <summary>
        /// InstallOther and InstallSelf describe the same event but take different arguments: the
        /// other-player text takes a name, and the self text takes a number of seconds.
        /// </summary>
        internal const string InstallOther = "rift_jar_install_other";     // {0} = 이름
        internal const string InstallSelf = "rift_jar_install_self";      // {0} = 방치 폭탄 정산 초
        internal const string HowToFill = "rift_jar_howto_fill";
        internal const string Full = "rift_jar_full";
        /// <summary>
        /// Renders as a fraction, so Get(Poured, 3, 8) in English yields "You filled the giant jar
        /// (3/8)".
        /// </summary>
        internal const string Poured = "rift_jar_poured";                 // {0} = 현재, {1} = 필요
        internal const string Warn10 = "rift_jar_warn10";
        /// <summary>
        /// The self and other transfer messages differ in argument count. The self text needs two
        /// values (the giver and the seconds left), and the other text needs three (the giver, the
        /// receiver and the carrier count).
        /// </summary>
        internal const string BombTransferSelf = "rift_jar_bomb_transfer_self";   // {0} = 옮긴 사람, {1} = 남은 초
        internal const string BombTransferOther = "rift_jar_bomb_transfer_other"; // {0} = 옮긴 사람, {1} = 받는 사람, {2} = 보유자 수
        internal const string BombDefused = "rift_jar_bomb_defused";      // {0} = 비운 사람
        /// <summary>
        /// {1} sits directly before a percent sign in most variants and before " %" in Czech, as in
        /// ShieldOn. Callers therefore pass a bare number: 25 renders as "25%" in English.
        /// </summary>
        internal const string Explode = "rift_jar_explode";               // {0} = 보유자 수, {1} = 최대 체력 %
        internal const string HealZone = "rift_jar_heal_zone";
        /// <summary>
        /// Single-value message, so Get(RequiredChanged, 7) in English yields "The party size
        /// changed: the jar now needs 7 fills".
        /// </summary>
        internal const string RequiredChanged = "rift_jar_required_changed"; // {0} = 조정된 필요 횟수
        /// <summary>
        /// The texts already contain the time unit ("s", "с", "秒", "giây" and so on). This also
        /// holds for LaunchRetry and Stun, so the argument should be a bare number, e.g. 10 renders
        /// as "(10 s)".
        /// </summary>
        internal const string Charged = "rift_jar_charged";               // {0} = 판넬 시간
        internal const string PlatesAll = "rift_jar_plates_all";
        internal const string LaunchRetry = "rift_jar_launch_retry";      // {0} = 재시도 시간
        internal const string LaunchFail = "rift_jar_launch_fail";
        internal const string Hit = "rift_jar_hit";
        internal const string Stun = "rift_jar_stun";                     // {0} = 기절 초
        internal const string StunEnd = "rift_jar_stun_end";
        internal const string ShieldHitNotice = "rift_jar_shield_hit_notice";
        /// <summary>
        /// {2} is inserted exactly as given, so the caller decides how the remaining time looks.
        /// Get(PlateCount, 2, 4, "5s") in English yields "Plates 2/4 · 5s".
        /// </summary>
        internal const string PlateCount = "rift_jar_plate_count";        // {0} = 누른 수, {1} = 총합, {2} = 남은 시간

        /// <summary>키 → Keys 표의 순서 번호. 표에 없는 키는 -1.</summary>
        internal static int IndexOf(string key) => System.Array.IndexOf(Keys, key);
        /// <summary>
        /// Reverses IndexOf: it bounds-checks the position, takes the key stored there in Keys and
        /// formats it through Get(key, args). Any position outside 0–24 returns an empty string,
        /// unlike the key echo that Get gives for an unknown key. This includes the -1 that IndexOf
        /// returns, so IndexOf followed by GetByIndex yields "" for any string not in Keys.
        /// Example: GetByIndex(21, 10) reaches Stun, and GetByIndex(25) returns "".
        /// </summary>
        internal static string GetByIndex(int index, params object[] args)
            => index >= 0 && index < Keys.Length ? Get(Keys[index], args) : "";

        /// <summary>
        /// Resolves text in two steps, each with its own fallback. A key missing from Table comes
        /// back unchanged, so an unknown key appears on screen as its own identifier. A known key
        /// whose row lacks the current language code uses that row's English text. Every row here
        /// is built by T, which always sets "en", so the English lookup cannot miss for this table.
        /// </summary>
        internal static string Get(string key)
        {
            if (!Table.TryGetValue(key, out var row))
                return key;
            // Rows use the default string comparer, so the language code must match exactly and
            // with the same case. A code of "zh-CN" would miss the "zh-cn" entry and show English.
            return row.TryGetValue(GameLanguage.CurrentCode, out var text) ? text : row["en"];
        }

        /// <summary>
        /// A call with only a key, Get(key), binds to the overload above rather than to this one
        /// with an empty array, because C# prefers the candidate that needs no params expansion.
        /// GetByIndex always comes here.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            string text = Get(key);
            // With a null or empty argument array, the template is returned raw and never passed
            // through string.Format. For example, Get(Poured, (object[])null) shows the literal
            // "({0}/{1})".
            if (args == null || args.Length == 0)
                return text;
            try
            {
                // string.Format uses the current culture for numeric arguments and ignores extra
                // arguments beyond the highest placeholder. Get(ShieldOn, 30) in English yields
                // "...(30% less damage taken)...".
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // Too few arguments, or a stray brace in a translation, make string.Format throw
                // FormatException. In that case the unformatted template is shown instead of the
                // exception reaching the caller. Example: Get(BombTransferOther, "A", "B")
                // references {2} with only two arguments, so the template comes back with all
                // three placeholders intact.
                return text;
            }
        }

        // 코드 순서: ko, en, ru, de, pt_BR, zh-cn, ja, vi, cz
        private static Dictionary<string, string> T(string ko, string en, string ru, string de, string pt, string zh, string ja, string vi, string cz) => new Dictionary<string, string> {
            ["ko"] = ko, ["en"] = en, ["ru"] = ru, ["de"] = de, ["pt_BR"] = pt, ["zh-cn"] = zh, ["ja"] = ja, ["vi"] = vi, ["cz"] = cz
        };

        // Keys는 위 상수들과 같은 항목·순서.
        internal static readonly string[] Keys = {
            "rift_taunt_jar_start","rift_taunt_jar_stunned","rift_jar_shield_on","rift_jar_giant_appear",
            "rift_jar_install_other","rift_jar_install_self","rift_jar_howto_fill","rift_jar_full",
            "rift_jar_poured","rift_jar_warn10","rift_jar_bomb_transfer_self","rift_jar_bomb_transfer_other",
            "rift_jar_bomb_defused","rift_jar_explode","rift_jar_heal_zone","rift_jar_required_changed",
            "rift_jar_charged","rift_jar_plates_all","rift_jar_launch_retry","rift_jar_launch_fail",
            "rift_jar_hit","rift_jar_stun","rift_jar_stun_end","rift_jar_shield_hit_notice","rift_jar_plate_count",
        };

        /// <summary>
        /// Maps each key constant to its nine-language row, filled in during type initialization.
        /// The entries use indexer-style initializers, so a key written twice would keep only the
        /// later row instead of throwing. T takes its strings by position, so each call must follow
        /// the ko, en, ru, de, pt_BR, zh-cn, ja, vi, cz order; otherwise a translation lands under
        /// the wrong language code with no error. Every variant must use the same placeholder
        /// numbers, because one argument array is applied to whichever language is chosen.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
            {
                [TauntJarStart] = T("내 독의 보호막을 깨고 싶으냐? 항아리를 채워 보아라!",
                    "You want to break my shield of poison? Fill the jar, if you can!",
                    "Хотите разбить мой щит из яда? Наполните кувшин, если сможете!",
                    "Ihr wollt meinen Giftschild brechen? Füllt den Krug, wenn ihr könnt!",
                    "Querem quebrar meu escudo de veneno? Encham o jarro, se puderem!",
                    "想打碎我的毒盾?有本事就把罐子装满!",
                    "我が毒の盾を砕きたいか?壺を満たしてみせよ!",
                    "Muốn phá khiên độc của ta ư? Hãy làm đầy chiếc bình, nếu ngươi làm được!",
                    "Chcete rozbít můj štít z jedu? Naplňte džbán, pokud to dokážete!"),
                [TauntJarStunned] = T("크으윽... 내 독이... 나를 삼킨다...!",
                    "Ghhh... my own poison... swallows me...!",
                    "Гррр... мой собственный яд... поглощает меня...!",
                    "Ghhh... mein eigenes Gift... verschlingt mich...!",
                    "Ghhh... meu próprio veneno... me engole...!",
                    "呃啊...我自己的毒...正在吞噬我...!",
                    "ぐぅぅ...我が毒が...我を呑み込む...!",
                    "Ghhh... chính chất độc của ta... đang nuốt chửng ta...!",
                    "Ghhh... můj vlastní jed... mě pohlcuje...!"),
                [ShieldOn] = T("본매스가 독의 보호막으로 감싸였습니다! (받는 피해 {0}% 감소) 항아리를 채워 보호막을 깨뜨리세요",
                    "Bonemass is wrapped in a shield of poison! ({0}% less damage taken) Fill the jar to break it",
                    "Костемас окутан ядовитым щитом! (получаемый урон снижен на {0}%) Наполните кувшин, чтобы разбить щит",
                    "Bonemass ist von einem Giftschild umhüllt! ({0}% weniger erlittener Schaden) Füllt den Krug, um ihn zu brechen",
                    "Bonemass está envolto em um escudo de veneno! ({0}% menos dano recebido) Encha o jarro para quebrá-lo",
                    "骨块被毒之护盾包裹!(受到的伤害降低{0}%)装满罐子来打破护盾",
                    "ボーンマスが毒の盾に包まれました!(受けるダメージ{0}%減少)壺を満たして盾を破りましょう",
                    "Bonemass được bao bọc bởi khiên độc! (giảm {0}% sát thương nhận vào) Hãy làm đầy bình để phá khiên",
                    "Bonemass je obalen štítem z jedu! (o {0} % méně přijatého poškození) Naplň džbán, abys štít rozbil"),
                [GiantAppear] = T("거대 독 항아리가 나타났습니다! 보라색 독을 모아 {0}번 채우세요",
                    "A giant poison jar has appeared! Bring purple poison to fill it {0} times",
                    "Появился гигантский ядовитый кувшин! Принесите фиолетовый яд и наполните его {0} раз",
                    "Ein riesiger Giftkrug ist erschienen! Bringt lila Gift und füllt ihn {0} Mal",
                    "Um jarro de veneno gigante apareceu! Traga veneno roxo e encha-o {0} vezes",
                    "巨型毒罐出现了!收集紫色毒液,把它装满{0}次",
                    "巨大な毒壺が現れました!紫の毒を集めて{0}回満たしてください",
                    "Một bình độc khổng lồ đã xuất hiện! Hãy mang độc màu tím để đổ đầy {0} lần",
                    "Objevil se obří jedový džbán! Přinášej fialový jed a naplň ho {0}krát"),
                [InstallOther] = T("본매스가 {0}의 머리 위에 독 항아리를 설치했습니다!",
                    "Bonemass has placed a poison jar above {0}'s head!",
                    "Костемас поместил ядовитый кувшин над головой {0}!",
                    "Bonemass hat einen Giftkrug über {0}s Kopf platziert!",
                    "Bonemass colocou um jarro de veneno sobre a cabeça de {0}!",
                    "骨块在{0}的头顶放置了一个毒罐!",
                    "ボーンマスが{0}の頭上に毒壺を設置しました!",
                    "Bonemass đã đặt một bình độc trên đầu {0}!",
                    "Bonemass umístil jedový džbán nad hlavu hráče {0}!"),
                [InstallSelf] = T("본매스가 당신의 머리 위에 독 항아리를 설치했습니다! {0}초 안에 채워서 거대 항아리에 부으세요",
                    "Bonemass has placed a poison jar above your head! Fill it and pour it into the giant jar within {0} seconds",
                    "Костемас поместил ядовитый кувшин над вашей головой! Наполните его и вылейте в гигантский кувшин за {0} с",
                    "Bonemass hat einen Giftkrug über deinem Kopf platziert! Fülle ihn und gieße ihn innerhalb von {0} Sekunden in den Riesenkrug",
                    "Bonemass colocou um jarro de veneno sobre a sua cabeça! Encha-o e despeje no jarro gigante em {0} segundos",
                    "骨块在你头顶放置了一个毒罐!请在{0}秒内装满并倒进巨型毒罐",
                    "ボーンマスがあなたの頭上に毒壺を設置しました!{0}秒以内に満たして巨大壺に注いでください",
                    "Bonemass đã đặt một bình độc trên đầu bạn! Hãy đổ đầy và rót vào bình khổng lồ trong {0} giây",
                    "Bonemass umístil jedový džbán nad tvou hlavu! Naplň ho a vylij do obřího džbánu do {0} sekund"),
                [HowToFill] = T("보라색 웅덩이를 밟고 서 있으면 항아리가 차오릅니다(피해 없음)",
                    "Stand in a purple pool to fill your jar (it does not hurt)",
                    "Встаньте в фиолетовую лужу, чтобы наполнить кувшин (урона нет)",
                    "Stell dich in eine lila Pfütze, um deinen Krug zu füllen (kein Schaden)",
                    "Fique em uma poça roxa para encher seu jarro (não causa dano)",
                    "站在紫色水洼里罐子就会慢慢装满(不会受伤)",
                    "紫の水たまりの上に立つと壺が満たされます(ダメージなし)",
                    "Đứng trong vũng màu tím để bình đầy dần (không gây sát thương)",
                    "Postav se do fialové kaluže a džbán se naplní (nezraňuje)"),
                [Full] = T("항아리가 가득 찼습니다! 화살표를 따라 거대 항아리로 가져가세요",
                    "Your jar is full! Follow the arrow to the giant jar",
                    "Кувшин полон! Следуйте за стрелкой к гигантскому кувшину",
                    "Dein Krug ist voll! Folge dem Pfeil zum Riesenkrug",
                    "Seu jarro está cheio! Siga a seta até o jarro gigante",
                    "罐子装满了!跟着箭头把它带到巨型毒罐",
                    "壺が満タンです!矢印に従って巨大壺へ運びましょう",
                    "Bình đã đầy! Hãy đi theo mũi tên tới bình khổng lồ",
                    "Džbán je plný! Následuj šipku k obřímu džbánu"),
                [Poured] = T("거대 항아리를 채웠습니다 ({0}/{1})",
                    "You filled the giant jar ({0}/{1})",
                    "Вы наполнили гигантский кувшин ({0}/{1})",
                    "Du hast den Riesenkrug gefüllt ({0}/{1})",
                    "Você encheu o jarro gigante ({0}/{1})",
                    "你向巨型毒罐注入了毒液({0}/{1})",
                    "巨大壺に注ぎました({0}/{1})",
                    "Bạn đã rót vào bình khổng lồ ({0}/{1})",
                    "Naplnil jsi obří džbán ({0}/{1})"),
                [Warn10] = T("머리 위 항아리가 독 폭탄이 되었습니다! 비우지 못하면 동료에게 닿아 폭탄을 나누세요 — 나눌수록 피해가 줄어듭니다",
                    "Your jar has turned into a poison bomb! If you can't empty it, touch allies to share it — the more who carry it, the less damage each takes",
                    "Ваш кувшин стал ядовитой бомбой! Если не успеваете опустошить его, коснитесь союзников, чтобы разделить бомбу — чем больше носителей, тем меньше урон каждому",
                    "Dein Krug ist zu einer Giftbombe geworden! Kannst du ihn nicht leeren, berühre Verbündete, um sie zu teilen — je mehr sie tragen, desto weniger Schaden nimmt jeder",
                    "Seu jarro virou uma bomba de veneno! Se não conseguir esvaziá-lo, toque nos aliados para dividir — quanto mais portadores, menos dano cada um recebe",
                    "你头顶的罐子变成了毒炸弹!如果来不及倒空,就去触碰队友来分摊——携带者越多,每人受到的伤害越少",
                    "頭上の壺が毒爆弾になりました!空にできないなら仲間に触れて分け合いましょう——持つ人が多いほど各自のダメージは減ります",
                    "Bình trên đầu bạn đã thành bom độc! Nếu không kịp đổ, hãy chạm vào đồng đội để chia sẻ — càng nhiều người mang, mỗi người chịu càng ít sát thương",
                    "Tvůj džbán se proměnil v jedovou bombu! Pokud ho nestihneš vylít, dotkni se spojenců a rozdělte si ji — čím víc nosičů, tím menší poškození každý dostane"),
                [BombTransferSelf] = T("{0}의 독 폭탄이 당신에게 옮겨붙었습니다! 남은 {1}초",
                    "{0}'s poison bomb has spread to you! {1} s left",
                    "Ядовитая бомба {0} перешла на вас! Осталось {1} с",
                    "Die Giftbombe von {0} ist auf dich übergesprungen! Noch {1} s",
                    "A bomba de veneno de {0} passou para você! Restam {1} s",
                    "{0}的毒炸弹传给了你!剩余{1}秒",
                    "{0}の毒爆弾があなたに移りました!残り{1}秒",
                    "Bom độc của {0} đã lan sang bạn! Còn {1} giây",
                    "Jedová bomba hráče {0} přeskočila na tebe! Zbývá {1} s"),
                [BombTransferOther] = T("{0}의 독 폭탄이 {1}에게 옮겨붙었습니다 (보유자 {2}명)",
                    "{0}'s poison bomb spread to {1} ({2} carriers)",
                    "Ядовитая бомба {0} перешла на {1} (носителей: {2})",
                    "Die Giftbombe von {0} ist auf {1} übergesprungen ({2} Träger)",
                    "A bomba de veneno de {0} passou para {1} ({2} portadores)",
                    "{0}的毒炸弹传给了{1}(携带者{2}人)",
                    "{0}の毒爆弾が{1}に移りました(所持者{2}人)",
                    "Bom độc của {0} đã lan sang {1} ({2} người mang)",
                    "Jedová bomba hráče {0} přeskočila na hráče {1} (nosičů: {2})"),
                [BombDefused] = T("{0}이(가) 항아리를 비워 독 폭탄이 해제되었습니다!",
                    "{0} emptied the jar — the poison bomb is defused!",
                    "{0} опустошил кувшин — ядовитая бомба обезврежена!",
                    "{0} hat den Krug geleert — die Giftbombe ist entschärft!",
                    "{0} esvaziou o jarro — a bomba de veneno foi desarmada!",
                    "{0}倒空了罐子——毒炸弹已解除!",
                    "{0}が壺を空にして毒爆弾が解除されました!",
                    "{0} đã đổ bình — bom độc đã được vô hiệu!",
                    "{0} vylil džbán — jedová bomba je zneškodněna!"),
                [Explode] = T("독 폭탄이 터졌습니다! 보유자 {0}명이 최대 체력의 {1}% 피해를 입었습니다",
                    "The poison bomb burst! {0} carriers took {1}% of max health",
                    "Ядовитая бомба взорвалась! Носители ({0}) получили {1}% от максимального здоровья",
                    "Die Giftbombe ist explodiert! {0} Träger erlitten {1}% ihrer maximalen Gesundheit",
                    "A bomba de veneno explodiu! {0} portadores sofreram {1}% da vida máxima",
                    "毒炸弹爆炸了!{0}名携带者受到了最大生命值{1}%的伤害",
                    "毒爆弾が爆発しました!所持者{0}人が最大体力の{1}%のダメージを受けました",
                    "Bom độc đã nổ! {0} người mang chịu {1}% máu tối đa",
                    "Jedová bomba vybuchla! Nosiči ({0}) dostali {1} % maximálního zdraví"),
                [HealZone] = T("치유의 빛이 나타났습니다! 빛 안으로 들어가 회복하세요",
                    "A healing light has appeared! Step inside to recover",
                    "Появился исцеляющий свет! Войдите в него, чтобы восстановить здоровье",
                    "Ein Heilungslicht ist erschienen! Tritt hinein, um dich zu erholen",
                    "Uma luz de cura apareceu! Entre nela para se recuperar",
                    "治愈之光出现了!走进光里恢复生命",
                    "癒しの光が現れました!光の中に入って回復しましょう",
                    "Ánh sáng chữa lành đã xuất hiện! Hãy bước vào để hồi phục",
                    "Objevilo se léčivé světlo! Vstup do něj a zotav se"),
                [RequiredChanged] = T("인원이 바뀌어 필요한 횟수가 {0}회로 조정되었습니다",
                    "The party size changed: the jar now needs {0} fills",
                    "Размер группы изменился: теперь кувшин нужно наполнить {0} раз",
                    "Die Gruppengröße hat sich geändert: Der Krug braucht jetzt {0} Füllungen",
                    "O tamanho do grupo mudou: o jarro agora precisa de {0} enchimentos",
                    "队伍人数变化,所需次数调整为{0}次",
                    "人数が変わり、必要回数が{0}回に調整されました",
                    "Số người trong nhóm thay đổi: bình giờ cần đổ {0} lần",
                    "Velikost družiny se změnila: džbán nyní vyžaduje {0} naplnění"),
                [Charged] = T("거대 항아리가 가득 찼습니다! 항아리 둘레의 발판을 모두 동시에 밟으세요 ({0}초)",
                    "The giant jar is full! Everyone step on the plates around it at the same time ({0} s)",
                    "Гигантский кувшин полон! Все одновременно встаньте на плиты вокруг него ({0} с)",
                    "Der Riesenkrug ist voll! Alle müssen gleichzeitig auf die Platten um ihn herum treten ({0} s)",
                    "O jarro gigante está cheio! Todos devem pisar nas placas ao redor ao mesmo tempo ({0} s)",
                    "巨型毒罐装满了!所有人同时踩上罐子周围的踏板({0}秒)",
                    "巨大壺が満タンです!全員で同時に壺の周りの足場を踏んでください({0}秒)",
                    "Bình khổng lồ đã đầy! Mọi người cùng lúc giẫm lên các bệ xung quanh ({0} giây)",
                    "Obří džbán je plný! Všichni naráz šlápněte na desky kolem něj ({0} s)"),
                [PlatesAll] = T("모든 발판이 눌렸습니다! 발사!",
                    "All plates pressed! Launch!",
                    "Все плиты нажаты! Пуск!",
                    "Alle Platten gedrückt! Abschuss!",
                    "Todas as placas pressionadas! Lançar!",
                    "所有踏板都被踩下了!发射!",
                    "すべての足場が踏まれました!発射!",
                    "Tất cả bệ đã được giẫm! Phóng!",
                    "Všechny desky sešlápnuty! Vypálit!"),
                [LaunchRetry] = T("발판을 모두 밟지 못했습니다! 한 번 더 기회가 있습니다 ({0}초)",
                    "Not every plate was pressed! One more chance ({0} s)",
                    "Не все плиты были нажаты! Остался ещё один шанс ({0} с)",
                    "Nicht alle Platten wurden gedrückt! Noch eine Chance ({0} s)",
                    "Nem todas as placas foram pressionadas! Mais uma chance ({0} s)",
                    "没能踩下所有踏板!还有一次机会({0}秒)",
                    "すべての足場を踏めませんでした!もう一度チャンスがあります({0}秒)",
                    "Chưa giẫm đủ các bệ! Còn một cơ hội nữa ({0} giây)",
                    "Nebyly sešlápnuty všechny desky! Máte ještě jednu šanci ({0} s)"),
                [LaunchFail] = T("실패! 거대 항아리가 넘쳐 독의 절반이 쏟아졌습니다",
                    "Failed! The giant jar overflowed and lost half its poison",
                    "Провал! Гигантский кувшин переполнился, и половина яда вылилась",
                    "Fehlgeschlagen! Der Riesenkrug lief über und verlor die Hälfte seines Gifts",
                    "Falhou! O jarro gigante transbordou e perdeu metade do veneno",
                    "失败了!巨型毒罐溢出,洒掉了一半毒液",
                    "失敗!巨大壺があふれ、毒の半分がこぼれました",
                    "Thất bại! Bình khổng lồ tràn và mất một nửa chất độc",
                    "Selhání! Obří džbán přetekl a ztratil polovinu jedu"),
                [Hit] = T("항아리가 본매스에게 명중! 독의 보호막이 깨졌습니다",
                    "The jar hit Bonemass! The poison shield is broken",
                    "Кувшин попал в Костемаса! Ядовитый щит разбит",
                    "Der Krug hat Bonemass getroffen! Der Giftschild ist zerbrochen",
                    "O jarro acertou Bonemass! O escudo de veneno quebrou",
                    "罐子命中了骨块!毒之护盾破碎了",
                    "壺がボーンマスに命中!毒の盾が砕けました",
                    "Bình đã trúng Bonemass! Khiên độc đã vỡ",
                    "Džbán zasáhl Bonemasse! Jedový štít se rozbil"),
                [Stun] = T("본매스가 {0}초 동안 기절했습니다! 지금 공격하세요!",
                    "Bonemass is stunned for {0} seconds! Attack now!",
                    "Костемас оглушён на {0} с! Атакуйте сейчас!",
                    "Bonemass ist für {0} Sekunden betäubt! Greift jetzt an!",
                    "Bonemass está atordoado por {0} segundos! Ataque agora!",
                    "骨块被眩晕{0}秒!现在攻击吧!",
                    "ボーンマスが{0}秒間気絶しました!今が攻撃のチャンス!",
                    "Bonemass bị choáng trong {0} giây! Tấn công ngay!",
                    "Bonemass je omráčen na {0} sekund! Útočte teď!"),
                [StunEnd] = T("본매스가 정신을 차렸습니다!",
                    "Bonemass has recovered!",
                    "Костемас пришёл в себя!",
                    "Bonemass hat sich erholt!",
                    "Bonemass se recuperou!",
                    "骨块清醒过来了!",
                    "ボーンマスが我に返りました!",
                    "Bonemass đã tỉnh lại!",
                    "Bonemass se vzpamatoval!"),
                [ShieldHitNotice] = T("독의 보호막이 피해를 막고 있습니다! 항아리를 채워 깨뜨리세요",
                    "The poison shield is blocking your damage! Fill the jar to break it",
                    "Ядовитый щит блокирует урон! Наполните кувшин, чтобы разбить его",
                    "Der Giftschild blockt deinen Schaden! Fülle den Krug, um ihn zu brechen",
                    "O escudo de veneno está bloqueando seu dano! Encha o jarro para quebrá-lo",
                    "毒之护盾正在抵挡你的伤害!装满罐子来打破它",
                    "毒の盾がダメージを防いでいます!壺を満たして破りましょう",
                    "Khiên độc đang chặn sát thương của bạn! Hãy đổ đầy bình để phá nó",
                    "Jedový štít blokuje tvé poškození! Naplň džbán, abys ho rozbil"),
                [PlateCount] = T("발판 {0}/{1} · {2}",
                    "Plates {0}/{1} · {2}",
                    "Плиты {0}/{1} · {2}",
                    "Platten {0}/{1} · {2}",
                    "Placas {0}/{1} · {2}",
                    "踏板 {0}/{1} · {2}",
                    "足場 {0}/{1} · {2}",
                    "Bệ {0}/{1} · {2}",
                    "Desky {0}/{1} · {2}"),
            };
    }
}
