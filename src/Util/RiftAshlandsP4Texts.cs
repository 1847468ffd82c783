/*
 * Holds the localized strings for the Ashlands phase-four encounter. Each constant is a lookup
 * key, and the private Table maps that key to a dictionary from language code to text. TryGet and
 * Format both resolve a key against GameLanguage.CurrentCode and fall back to the "en" entry when
 * the current code has no translation. TryGet passes keys it does not know to
 * RiftAshlandsMazeTexts.TryGet, while Format returns an unknown key unchanged. The only state is
 * the static Table and the ShrinkTaunts array; the type initializer builds both once, before
 * either is first used, and the shown code never changes them afterwards.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    // Phase 4 (Ashlands P4) texts.
    internal static class RiftAshlandsP4Texts
    {
        /// <summary>
        /// Keys for the spire collapse sequence. Each constant's value is the exact string stored
        /// as its key in Table, so the two stay in step automatically. The value must differ from
        /// every other key, because Table is filled with indexer assignments and a repeated key
        /// would silently replace the earlier entry instead of throwing.
        /// </summary>
        internal const string TauntCollapse = "rift_taunt_ash_collapse";
        /// <summary>
        /// Has a {0} placeholder, so it must go through Format rather than TryGet. With English
        /// selected, Format(CollapseWarn, 5) yields "The spire is collapsing! 5 s", while TryGet
        /// would hand back the raw template with the braces still in it.
        /// </summary>
        internal const string CollapseWarn = "rift_ash_collapse_warn";
        /// <summary>
        /// The 30% in every translation is plain text, not a value read from code, so changing the
        /// fall damage means editing all nine language strings by hand.
        /// </summary>
        internal const string CollapseLand = "rift_ash_collapse_land";
        /// <summary>
        /// Plain text with no placeholder, so TryGet is enough to fetch it.
        /// </summary>
        internal const string SpringHint = "rift_ash_collapse_spring";
        internal const string TauntPurify = "rift_taunt_ash_purify";
        /// <summary>
        /// PurifyWarn and ShieldHintPurify give the same instruction about occupying every altar at
        /// once, so a wording change to one usually needs the matching change in the other, in
        /// every language.
        /// </summary>
        internal const string PurifyWarn = "rift_ash_purify_warn";
        /// <summary>
        /// PurifySuccess and PurifyFail are alternative outcome messages. This class only supplies
        /// their text and does not decide which one applies.
        /// </summary>
        internal const string PurifySuccess = "rift_ash_purify_success";
        internal const string PurifyFail = "rift_ash_purify_fail";
        /// <summary>
        /// The 3 m radius is literal wording in each language and is not linked to any value in
        /// code, so it has to be edited by hand if the radius changes.
        /// </summary>
        internal const string ShadowHint = "rift_ash_shadow_hint";
        /// <summary>
        /// Template "Shield -{0}%": the percent sign is literal, so the argument should be the bare
        /// number. Format(ShieldHitLabel, 40) gives "Shield -40%" in English. Because string.Format
        /// uses the current culture, a fractional value such as 12.5 prints as 12,5 under a German
        /// culture.
        /// </summary>
        internal const string ShieldHitLabel = "rift_ash_shield_hit_label";
        /// <summary>
        /// The three ShieldHint keys share the same damage-reduction template with one {0}
        /// placeholder. They differ only in how the shield is broken: beacons, a carried lava core,
        /// or altars.
        /// </summary>
        internal const string ShieldHintBeacon = "rift_ash_shield_hint_beacon";
        internal const string ShieldHintCore = "rift_ash_shield_hint_core";
        internal const string ShieldHintPurify = "rift_ash_shield_hint_purify";

        /// <summary>
        /// Unlike the other texts, this one contains an embedded newline, so it renders as two
        /// lines wherever the display honours \n. Every translation keeps the break after its first
        /// clause.
        /// </summary>
        internal const string TauntFlurry = "rift_taunt_ash_flurry";
        /// <summary>
        /// FlurryWarn speaks to everyone, while FlurryTargeted speaks to the single player being
        /// chased. Both are plain text without placeholders.
        /// </summary>
        internal const string FlurryWarn = "rift_ash_flurry_warn";
        internal const string FlurryTargeted = "rift_ash_flurry_targeted";
        /// <summary>
        /// Keys for the purification zone. HolyStart's "5 seconds" is literal text in each language
        /// and has to be kept in line with the zone's actual timer by hand.
        /// </summary>
        internal const string HolyStart = "rift_ash_holy_start";
        internal const string HolyOk = "rift_ash_holy_ok";
        internal const string HolyFail = "rift_ash_holy_fail";
        /// <summary>
        /// Keys for the eclipse attack: a taunt, a warning, then one of two outcome messages.
        /// </summary>
        internal const string TauntEclipse = "rift_taunt_ash_eclipse";
        internal const string EclipseWarn = "rift_ash_eclipse_warn";
        internal const string EclipseOk = "rift_ash_eclipse_ok";
        internal const string EclipseFail = "rift_ash_eclipse_fail";

        // Intro taunt + Ashlands arena-shrink taunt rotation.
        internal const string TauntP4Intro = "rift_taunt_p4_intro";
        /// <summary>
        /// These six numbered shrink taunts are also gathered into ShrinkTaunts below. Adding a
        /// seventh needs a new constant, a new Table entry and a new array element.
        /// </summary>
        internal const string ShrinkTaunt1 = "rift_shrink_taunt_1";
        internal const string ShrinkTaunt2 = "rift_shrink_taunt_2";
        internal const string ShrinkTaunt3 = "rift_shrink_taunt_3";
        internal const string ShrinkTaunt4 = "rift_shrink_taunt_4";
        internal const string ShrinkTaunt5 = "rift_shrink_taunt_5";
        internal const string ShrinkTaunt6 = "rift_shrink_taunt_6";

        /// <summary>
        /// The array has a fixed order and length 6, so valid indices run from 0 to 5, and element
        /// 0 is ShrinkTaunt1. It holds keys, not texts, so each element still has to be resolved
        /// with TryGet. For example, cycling with n % ShrinkTaunts.Length maps n = 7 to index 1,
        /// which is ShrinkTaunt2.
        /// </summary>
        internal static readonly string[] ShrinkTaunts =
        {
            ShrinkTaunt1, ShrinkTaunt2, ShrinkTaunt3,
            ShrinkTaunt4, ShrinkTaunt5, ShrinkTaunt6,
        };

        /// <summary>
        /// Resolves a key to text in the current game language. It returns true whenever the key is
        /// found here; for any other key, both the result and the text come from
        /// RiftAshlandsMazeTexts.TryGet. The key must not be null, because Dictionary.TryGetValue
        /// throws ArgumentNullException on a null key. The text returned is the raw template, so
        /// keys with a {0} placeholder come back with the braces unfilled.
        /// </summary>
        internal static bool TryGet(string key, out string text)
        {
            // The out parameter must be definitely assigned before the method can return; both
            // later paths overwrite this value.
            text = null;
            // Keys missing from this table are forwarded rather than rejected, so one call covers
            // both this table and the maze table. Because this table is checked first, a key
            // present in both resolves to the text here.
            if (!Table.TryGetValue(key, out Dictionary<string, string> langs)) return RiftAshlandsMazeTexts.TryGet(key, out text);
            // The lookup is by exact, case-sensitive code. With CurrentCode "ko" the Korean line
            // is used, while "fr", or "zh-CN" against the stored "zh-cn", falls back to English.
            // The "en" indexer succeeds for every entry shown, since each one defines "en"; an
            // entry added without it would throw KeyNotFoundException here whenever the current
            // language is also missing.
            text = langs.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : langs["en"];
            // Reached only for keys found in Table, so true at this point always means the text
            // was taken from this table.
            return true;
        }

        /// <summary>
        /// Fills the {0} placeholder of a template from this table with arg, using the same
        /// language choice and English fallback as TryGet. Unlike TryGet, it does not consult
        /// RiftAshlandsMazeTexts and reports no success flag.
        /// </summary>
        internal static string Format(string key, object arg)
        {
            // An unknown key comes back as the key itself, so Format("rift_unknown", 3) returns
            // "rift_unknown". This includes keys that only TryGet could resolve through the maze
            // table.
            if (!Table.TryGetValue(key, out Dictionary<string, string> langs)) return key;
            // Same selection as TryGet: the exact current code first, otherwise the "en" string.
            string fmt = langs.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : langs["en"];
            // string.Format formats arg with the current culture and substitutes it for {0}. For a
            // template with no placeholder, such as HolyFail, the text is returned unchanged and
            // arg is ignored. A template containing {1} would throw FormatException, since only
            // one argument is supplied.
            return string.Format(fmt, arg);
        }

        /// <summary>
        /// Outer keys are the constants above, and inner keys are the language codes ko, en, ru,
        /// de, pt_BR, zh-cn, ja, vi and cz, all compared with the default ordinal, case-sensitive
        /// comparer. Each of the 30 entries lists all nine codes, and five of them are {0}
        /// templates meant for Format. Both levels are filled with index initializers, which call
        /// the indexer setter, so a duplicated key or code overwrites the earlier value without
        /// error instead of throwing as Add would.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [TauntP4Intro] = new Dictionary<string, string>
            {
                ["ko"] = "땅이 좁아질 것이다 나의 힘에 무릎 꿇어라~!",
                ["en"] = "The ground will close in. Kneel before my power!",
                ["ru"] = "Земля будет сжиматься. Преклонитесь перед моей мощью!",
                ["de"] = "Der Boden wird schwinden. Kniet vor meiner Macht!",
                ["pt_BR"] = "O chão vai encolher. Ajoelhem-se diante do meu poder!",
                ["zh-cn"] = "大地将不断缩小,在我的力量面前跪下吧!",
                ["ja"] = "大地は狭まっていく。我が力の前にひざまずけ!",
                ["vi"] = "Mặt đất sẽ thu hẹp. Hãy quỳ trước sức mạnh của ta!",
                ["cz"] = "Země se bude zužovat. Poklekněte před mou mocí!",
            },
            [ShrinkTaunt1] = new Dictionary<string, string>
            {
                ["ko"] = "발 디딜 곳이 줄어든다!",
                ["en"] = "Your footing shrinks!",
                ["ru"] = "Опора уходит из-под ног!",
                ["de"] = "Euer Halt schwindet!",
                ["pt_BR"] = "O chão de vocês está sumindo!",
                ["zh-cn"] = "你们的立足之地正在减少!",
                ["ja"] = "足場が減っていくぞ!",
                ["vi"] = "Chỗ đứng của các ngươi đang thu hẹp!",
                ["cz"] = "Ubývá vám půdy pod nohama!",
            },
            [ShrinkTaunt2] = new Dictionary<string, string>
            {
                ["ko"] = "용암이 너희를 부른다!",
                ["en"] = "The lava calls for you!",
                ["ru"] = "Лава зовёт вас!",
                ["de"] = "Die Lava ruft nach euch!",
                ["pt_BR"] = "A lava chama por vocês!",
                ["zh-cn"] = "熔岩在呼唤你们!",
                ["ja"] = "溶岩がお前たちを呼んでいる!",
                ["vi"] = "Dung nham đang gọi các ngươi!",
                ["cz"] = "Láva vás volá!",
            },
            [ShrinkTaunt3] = new Dictionary<string, string>
            {
                ["ko"] = "도망칠 곳은 없다!",
                ["en"] = "There is nowhere to run!",
                ["ru"] = "Бежать некуда!",
                ["de"] = "Es gibt kein Entkommen!",
                ["pt_BR"] = "Não há para onde fugir!",
                ["zh-cn"] = "你们无处可逃!",
                ["ja"] = "逃げ場はないぞ!",
                ["vi"] = "Không còn đường chạy đâu!",
                ["cz"] = "Není kam utéct!",
            },
            [ShrinkTaunt4] = new Dictionary<string, string>
            {
                ["ko"] = "한 걸음만 헛디뎌 보아라!",
                ["en"] = "Take just one false step!",
                ["ru"] = "Оступитесь хоть раз!",
                ["de"] = "Macht nur einen falschen Schritt!",
                ["pt_BR"] = "Deem um único passo em falso!",
                ["zh-cn"] = "只要踏错一步试试!",
                ["ja"] = "一歩でも踏み外してみろ!",
                ["vi"] = "Cứ thử bước hụt một bước xem!",
                ["cz"] = "Jen zkuste udělat chybný krok!",
            },
            [ShrinkTaunt5] = new Dictionary<string, string>
            {
                ["ko"] = "마지막 땅마저 삼켜 주마!",
                ["en"] = "I will swallow even your last ground!",
                ["ru"] = "Я поглощу и последний клочок земли!",
                ["de"] = "Ich verschlinge auch euren letzten Boden!",
                ["pt_BR"] = "Vou engolir até o último pedaço de chão!",
                ["zh-cn"] = "连最后的土地我也要吞噬!",
                ["ja"] = "最後の大地すら飲み込んでやる!",
                ["vi"] = "Ta sẽ nuốt cả mảnh đất cuối cùng!",
                ["cz"] = "Pohltím i váš poslední kousek země!",
            },
            [ShrinkTaunt6] = new Dictionary<string, string>
            {
                ["ko"] = "이제 남은 것은 재뿐이다!",
                ["en"] = "Only ash remains for you!",
                ["ru"] = "Теперь вам остался лишь пепел!",
                ["de"] = "Euch bleibt nur noch Asche!",
                ["pt_BR"] = "Agora só restam cinzas para vocês!",
                ["zh-cn"] = "现在留给你们的只有灰烬!",
                ["ja"] = "残るのは灰だけだ!",
                ["vi"] = "Giờ chỉ còn lại tro tàn!",
                ["cz"] = "Zbude po vás jen popel!",
            },
            [TauntEclipse] = new Dictionary<string, string>
            {
                ["ko"] = "해가 지면, 너희의 시간도 끝난다!",
                ["en"] = "When the sun dies, so does your time!",
                ["ru"] = "Когда угаснет солнце, кончится и ваше время!",
                ["de"] = "Stirbt die Sonne, endet auch eure Zeit!",
                ["pt_BR"] = "Quando o sol morrer, o tempo de vocês acaba!",
                ["zh-cn"] = "太阳熄灭之时,便是你们的末日!",
                ["ja"] = "日が消える時、お前たちの時も尽きる!",
                ["vi"] = "Khi mặt trời tắt, thời của các ngươi cũng hết!",
                ["cz"] = "Až zhasne slunce, skončí i váš čas!",
            },
            [EclipseWarn] = new Dictionary<string, string>
            {
                ["ko"] = "일식이 온다! 낙인은 흩어져 버리고, 폭발 전에 중앙 성역이나 잔해 위로!",
                ["en"] = "The eclipse is coming! Spread out for the brands, then reach the central sanctuary or climb rubble before the blast",
                ["ru"] = "Надвигается затмение! Разойдитесь из-за клейм, затем до взрыва встаньте в центральное святилище или на обломки",
                ["de"] = "Die Finsternis naht! Verteilt euch bei den Brandmalen und erreicht vor der Explosion das Heiligtum in der Mitte oder Trümmer",
                ["pt_BR"] = "O eclipse está chegando! Espalhem-se por causa das marcas e, antes da explosão, vão ao santuário central ou subam nos escombros",
                ["zh-cn"] = "日蚀降临!分散躲避烙印,爆发前进入中央圣域或站上瓦砾",
                ["ja"] = "日蝕が来る!烙印は散開して避け、爆発前に中央の聖域か瓦礫の上へ",
                ["vi"] = "Nhật thực đang đến! Tản ra khi bị đóng dấu, rồi vào thánh địa trung tâm hoặc trèo lên đống đổ nát trước vụ nổ",
                ["cz"] = "Přichází zatmění! Rozptylte se kvůli cejchům a před výbuchem se dostaňte do středové svatyně nebo na sutiny",
            },
            [EclipseOk] = new Dictionary<string, string>
            {
                ["ko"] = "일식을 견뎌냈다! 페이더가 비틀거립니다 — 지금 공격하세요",
                ["en"] = "You withstood the eclipse! Fader is staggered — attack now",
                ["ru"] = "Вы пережили затмение! Фейдер оглушён — атакуйте",
                ["de"] = "Ihr habt die Finsternis überstanden! Fader taumelt — greift jetzt an",
                ["pt_BR"] = "Vocês resistiram ao eclipse! Fader está atordoado — ataquem agora",
                ["zh-cn"] = "你们挺过了日蚀!法德陷入硬直——立即进攻",
                ["ja"] = "日蝕を耐え抜いた!フェーダーがひるんでいる — 今こそ攻撃を",
                ["vi"] = "Bạn đã trụ qua nhật thực! Fader đang choáng — tấn công ngay",
                ["cz"] = "Přečkali jste zatmění! Fader je omráčený — útočte",
            },
            [EclipseFail] = new Dictionary<string, string>
            {
                ["ko"] = "일식의 불길이 덮쳤다",
                ["en"] = "The eclipse fire engulfed you",
                ["ru"] = "Пламя затмения настигло вас",
                ["de"] = "Das Feuer der Finsternis hat euch erfasst",
                ["pt_BR"] = "O fogo do eclipse atingiu vocês",
                ["zh-cn"] = "日蚀之火吞噬了你们",
                ["ja"] = "日蝕の炎に呑まれた",
                ["vi"] = "Lửa nhật thực đã nuốt chửng các bạn",
                ["cz"] = "Pohltil vás oheň zatmění",
            },
            [HolyStart] = new Dictionary<string, string>
            {
                ["ko"] = "정화 지역이 나타났다! 지역 안에 5초 서 있으면 중앙 바닥이 회복됩니다",
                ["en"] = "A purification zone appeared! Stand inside for 5 seconds to restore the central floor",
                ["ru"] = "Появилась зона очищения! Простойте внутри 5 секунд, чтобы восстановить центральный пол",
                ["de"] = "Eine Läuterungszone ist erschienen! Steht 5 Sekunden darin, um den Boden in der Mitte wiederherzustellen",
                ["pt_BR"] = "Uma zona de purificação apareceu! Fique dentro por 5 segundos para restaurar o chão central",
                ["zh-cn"] = "净化区域出现了!在区域内站立5秒即可恢复中央地面",
                ["ja"] = "浄化エリアが現れた!エリア内に5秒立つと中央の床が回復します",
                ["vi"] = "Khu vực thanh tẩy đã xuất hiện! Đứng trong 5 giây để khôi phục nền ở giữa",
                ["cz"] = "Objevila se očistná zóna! Stůjte v ní 5 sekund a obnovíte střed podlahy",
            },
            [HolyOk] = new Dictionary<string, string>
            {
                ["ko"] = "중앙 바닥 일부가 회복되었다",
                ["en"] = "Part of the central floor has been restored",
                ["ru"] = "Часть центрального пола восстановлена",
                ["de"] = "Ein Teil des Bodens in der Mitte wurde wiederhergestellt",
                ["pt_BR"] = "Parte do chão central foi restaurada",
                ["zh-cn"] = "中央地面的一部分已恢复",
                ["ja"] = "中央の床の一部が回復しました",
                ["vi"] = "Một phần nền ở giữa đã được khôi phục",
                ["cz"] = "Část středu podlahy byla obnovena",
            },
            [HolyFail] = new Dictionary<string, string>
            {
                ["ko"] = "정화 실패",
                ["en"] = "Purification failed",
                ["ru"] = "Очищение не удалось",
                ["de"] = "Läuterung fehlgeschlagen",
                ["pt_BR"] = "Falha na purificação",
                ["zh-cn"] = "净化失败",
                ["ja"] = "浄化失敗",
                ["vi"] = "Thanh tẩy thất bại",
                ["cz"] = "Očištění selhalo",
            },
            [TauntCollapse] = new Dictionary<string, string>
            {
                ["ko"] = "내 성채와 함께 모두 재가 되어라!",
                ["en"] = "Burn with my fortress, all of you!",
                ["ru"] = "Сгорите вместе с моей крепостью!",
                ["de"] = "Verbrennt mit meiner Festung, ihr alle!",
                ["pt_BR"] = "Queimem junto com minha fortaleza!",
                ["zh-cn"] = "与我的堡垒一同化为灰烬吧!",
                ["ja"] = "我が城塞と共に灰となれ!",
                ["vi"] = "Hãy cháy cùng pháo đài của ta!",
                ["cz"] = "Shořte společně s mou pevností!",
            },
            [CollapseWarn] = new Dictionary<string, string>
            {
                ["ko"] = "첨탑이 무너진다! {0}초",
                ["en"] = "The spire is collapsing! {0} s",
                ["ru"] = "Шпиль рушится! {0} с",
                ["de"] = "Die Turmspitze stürzt ein! {0} s",
                ["pt_BR"] = "O pináculo está desabando! {0} s",
                ["zh-cn"] = "尖塔即将崩塌!{0}秒",
                ["ja"] = "尖塔が崩れます!{0}秒",
                ["vi"] = "Tháp nhọn đang sụp đổ! {0} giây",
                ["cz"] = "Věž se hroutí! {0} s",
            },
            [CollapseLand] = new Dictionary<string, string>
            {
                ["ko"] = "추락! 최대 체력의 30%를 잃었습니다",
                ["en"] = "You fell! You lost 30% of your max health",
                ["ru"] = "Падение! Вы потеряли 30% максимального здоровья",
                ["de"] = "Sturz! Ihr verliert 30% der maximalen Gesundheit",
                ["pt_BR"] = "Queda! Você perdeu 30% da vida máxima",
                ["zh-cn"] = "坠落!损失了30%的最大生命值",
                ["ja"] = "転落!最大体力の30%を失いました",
                ["vi"] = "Rơi xuống! Bạn mất 30% máu tối đa",
                ["cz"] = "Pád! Ztratili jste 30% maximálního zdraví",
            },
            [SpringHint] = new Dictionary<string, string>
            {
                ["ko"] = "보스가 쓰러졌습니다! 잔불 샘에서 회복하며 공격하세요",
                ["en"] = "The boss is down! Heal at the ember springs and attack",
                ["ru"] = "Босс оглушён! Лечитесь у источников углей и атакуйте",
                ["de"] = "Der Boss ist benommen! Heilt euch an den Glutquellen und greift an",
                ["pt_BR"] = "O chefe caiu! Cure-se nas fontes de brasa e ataque",
                ["zh-cn"] = "首领倒下了!在余烬泉水处恢复并进攻",
                ["ja"] = "ボスがひるみました!残り火の泉で回復しながら攻撃してください",
                ["vi"] = "Trùm đã gục! Hãy hồi máu ở suối tàn lửa và tấn công",
                ["cz"] = "Boss je omráčen! Léčte se u žhavých pramenů a útočte",
            },
            [TauntPurify] = new Dictionary<string, string>
            {
                ["ko"] = "회복의 불길이여, 나를 되살려라!",
                ["en"] = "Flames of recovery, restore me!",
                ["ru"] = "Пламя исцеления, исцели меня!",
                ["de"] = "Flammen der Genesung, heilt mich!",
                ["pt_BR"] = "Chamas da recuperação, restaurem-me!",
                ["zh-cn"] = "恢复之焰,治愈我吧!",
                ["ja"] = "癒しの炎よ、我を蘇らせよ!",
                ["vi"] = "Ngọn lửa hồi phục, hãy chữa lành ta!",
                ["cz"] = "Plameny uzdravení, obnovte mě!",
            },
            [PurifyWarn] = new Dictionary<string, string>
            {
                ["ko"] = "보스가 회복합니다! 모든 제단을 동시에 점유해 정화하세요",
                ["en"] = "The boss is healing! Occupy every altar at the same time to purify",
                ["ru"] = "Босс исцеляется! Займите все алтари одновременно для очищения",
                ["de"] = "Der Boss heilt sich! Besetzt alle Altäre gleichzeitig, um zu läutern",
                ["pt_BR"] = "O chefe está se curando! Ocupe todos os altares ao mesmo tempo para purificar",
                ["zh-cn"] = "首领正在恢复!同时占领所有祭坛进行净化",
                ["ja"] = "ボスが回復しています!すべての祭壇を同時に占領して浄化してください",
                ["vi"] = "Trùm đang hồi máu! Hãy chiếm tất cả bàn thờ cùng lúc để thanh tẩy",
                ["cz"] = "Boss se léčí! Obsaďte všechny oltáře současně a očistěte je",
            },
            [PurifySuccess] = new Dictionary<string, string>
            {
                ["ko"] = "정화 성공! 보스가 무방비 상태입니다",
                ["en"] = "Purified! The boss is defenseless",
                ["ru"] = "Очищено! Босс беззащитен",
                ["de"] = "Geläutert! Der Boss ist schutzlos",
                ["pt_BR"] = "Purificado! O chefe está indefeso",
                ["zh-cn"] = "净化成功!首领毫无防备",
                ["ja"] = "浄化成功!ボスが無防備です",
                ["vi"] = "Thanh tẩy thành công! Trùm không còn phòng bị",
                ["cz"] = "Očištěno! Boss je bezbranný",
            },
            [PurifyFail] = new Dictionary<string, string>
            {
                ["ko"] = "정화 실패! 보스가 회복하고 용암이 빨라집니다",
                ["en"] = "Purify failed! The boss heals and the lava speeds up",
                ["ru"] = "Очищение провалено! Босс исцеляется, лава ускоряется",
                ["de"] = "Läuterung fehlgeschlagen! Der Boss heilt sich und die Lava beschleunigt",
                ["pt_BR"] = "Falha na purificação! O chefe se cura e a lava acelera",
                ["zh-cn"] = "净化失败!首领恢复生命,岩浆加速",
                ["ja"] = "浄化失敗!ボスが回復し、溶岩が加速します",
                ["vi"] = "Thanh tẩy thất bại! Trùm hồi máu và dung nham nhanh hơn",
                ["cz"] = "Očištění selhalo! Boss se léčí a láva zrychluje",
            },
            [ShieldHitLabel] = new Dictionary<string, string>
            {
                ["ko"] = "보호막 -{0}%",
                ["en"] = "Shield -{0}%",
                ["ru"] = "Щит -{0}%",
                ["de"] = "Schild -{0}%",
                ["pt_BR"] = "Escudo -{0}%",
                ["zh-cn"] = "护盾 -{0}%",
                ["ja"] = "シールド -{0}%",
                ["vi"] = "Khiên -{0}%",
                ["cz"] = "Štít -{0}%",
            },
            [ShieldHintBeacon] = new Dictionary<string, string>
            {
                ["ko"] = "불 보호막: 받는 피해 -{0}%. 봉화를 모두 동시에 점유해 깨뜨리세요",
                ["en"] = "Fire shield: damage taken -{0}%. Occupy every beacon at the same time to break it",
                ["ru"] = "Огненный щит: получаемый урон -{0}%. Займите все маяки одновременно, чтобы разбить его",
                ["de"] = "Feuerschild: erlittener Schaden -{0}%. Besetzt alle Leuchtfeuer gleichzeitig, um es zu brechen",
                ["pt_BR"] = "Escudo de fogo: dano recebido -{0}%. Ocupe todos os faróis ao mesmo tempo para quebrá-lo",
                ["zh-cn"] = "火焰护盾:受到的伤害 -{0}%。同时占领所有烽火台即可打破",
                ["ja"] = "炎のシールド:受けるダメージ -{0}%。すべての烽火を同時に占領して破壊してください",
                ["vi"] = "Khiên lửa: sát thương nhận vào -{0}%. Hãy chiếm tất cả đài lửa cùng lúc để phá khiên",
                ["cz"] = "Ohnivý štít: přijímané poškození -{0}%. Obsaďte všechny ohně současně, abyste ho zlomili",
            },
            [ShieldHintCore] = new Dictionary<string, string>
            {
                ["ko"] = "불 보호막: 받는 피해 -{0}%. 용암 코어를 봉인 석상에 올려 깨뜨리세요",
                ["en"] = "Fire shield: damage taken -{0}%. Carry a lava core to the sealing statue to break it",
                ["ru"] = "Огненный щит: получаемый урон -{0}%. Отнесите лавовое ядро к печатной статуе, чтобы разбить его",
                ["de"] = "Feuerschild: erlittener Schaden -{0}%. Bringt einen Lavakern zur Siegelstatue, um es zu brechen",
                ["pt_BR"] = "Escudo de fogo: dano recebido -{0}%. Leve um núcleo de lava até a estátua de selo para quebrá-lo",
                ["zh-cn"] = "火焰护盾:受到的伤害 -{0}%。把熔岩核心送到封印石像处即可打破",
                ["ja"] = "炎のシールド:受けるダメージ -{0}%。溶岩のコアを封印の像に運んで破壊してください",
                ["vi"] = "Khiên lửa: sát thương nhận vào -{0}%. Hãy mang lõi dung nham tới tượng phong ấn để phá khiên",
                ["cz"] = "Ohnivý štít: přijímané poškození -{0}%. Donesete lávové jádro k pečetní soše, abyste ho zlomili",
            },
            [ShieldHintPurify] = new Dictionary<string, string>
            {
                ["ko"] = "회복의 불길: 받는 피해 -{0}%. 모든 제단을 동시에 점유해 정화하세요",
                ["en"] = "Flames of recovery: damage taken -{0}%. Occupy every altar at the same time to purify",
                ["ru"] = "Пламя исцеления: получаемый урон -{0}%. Займите все алтари одновременно для очищения",
                ["de"] = "Flammen der Genesung: erlittener Schaden -{0}%. Besetzt alle Altäre gleichzeitig, um zu läutern",
                ["pt_BR"] = "Chamas da recuperação: dano recebido -{0}%. Ocupe todos os altares ao mesmo tempo para purificar",
                ["zh-cn"] = "恢复之焰:受到的伤害 -{0}%。同时占领所有祭坛进行净化",
                ["ja"] = "癒しの炎:受けるダメージ -{0}%。すべての祭壇を同時に占領して浄化してください",
                ["vi"] = "Ngọn lửa hồi phục: sát thương nhận vào -{0}%. Hãy chiếm tất cả bàn thờ cùng lúc để thanh tẩy",
                ["cz"] = "Plameny uzdravení: přijímané poškození -{0}%. Obsaďte všechny oltáře současně a očistěte je",
            },
            [ShadowHint] = new Dictionary<string, string>
            {
                ["ko"] = "링 파동: 방패로 막거나 먼저 맞은 사람 주변 3m는 피해가 없습니다. 뒤에 모여 서세요",
                ["en"] = "Ring wave: everyone within 3 m of the player who blocks with a shield or is hit first takes no damage. Stand behind them",
                ["ru"] = "Кольцевая волна: игроки в радиусе 3 м от того, кто закрылся щитом или получил удар первым, урона не получают. Встаньте за ним",
                ["de"] = "Ringwelle: Spieler im Umkreis von 3 m um den, der mit dem Schild blockt oder zuerst getroffen wird, nehmen keinen Schaden. Stellt euch hinter ihn",
                ["pt_BR"] = "Onda em anel: quem estiver a até 3 m de quem bloqueia com o escudo ou é atingido primeiro não sofre dano. Fique atrás dele",
                ["zh-cn"] = "环形冲击波:在用盾牌格挡或最先被击中的玩家周围3米内不会受伤。请站到他身后",
                ["ja"] = "リング波:盾で防いだ、または最初に被弾した人の周囲3m以内はダメージを受けません。その後ろに立ってください",
                ["vi"] = "Sóng vòng: người trong bán kính 3 m quanh người đỡ bằng khiên hoặc bị trúng đầu tiên không nhận sát thương. Hãy đứng sau họ",
                ["cz"] = "Prstencová vlna: hráči do 3 m od toho, kdo blokuje štítem nebo je zasažen jako první, nedostanou poškození. Postavte se za něj",
            },
            [TauntFlurry] = new Dictionary<string, string>
            {
                ["ko"] = "재가 되기 전에,\n갈가리 찢어 주마!",
                ["en"] = "Before you turn to ash,\nI will tear you to shreds!",
                ["ru"] = "Прежде чем вы станете пеплом,\nя разорву вас в клочья!",
                ["de"] = "Bevor ihr zu Asche werdet,\nzerfetze ich euch!",
                ["pt_BR"] = "Antes de virarem cinzas,\nvou despedaçar vocês!",
                ["zh-cn"] = "在你们化为灰烬之前,\n我要把你们撕成碎片!",
                ["ja"] = "灰になる前に、\n引き裂いてやろう!",
                ["vi"] = "Trước khi hóa thành tro,\nta sẽ xé nát các ngươi!",
                ["cz"] = "Dřív než se proměníte v popel,\nroztrhám vás na kusy!",
            },
            [FlurryWarn] = new Dictionary<string, string>
            {
                ["ko"] = "페이더가 광폭 연타를 퍼붓습니다! 바닥 부채꼴 밖으로 피하거나, 보스를 보고 막거나, 굴러서 피하세요",
                ["en"] = "Fader unleashes a frenzied flurry! Move out of the floor cones, block while facing the boss, or dodge roll",
                ["ru"] = "Фейдер обрушивает бешеную серию ударов! Выйдите из секторов на полу, прикройтесь щитом лицом к боссу или перекатитесь",
                ["de"] = "Fader entfesselt einen rasenden Hagel! Verlasst die Kegel am Boden, blockt mit Blick zum Boss oder rollt aus",
                ["pt_BR"] = "Fader desencadeia uma saraivada frenética! Saia dos cones no chão, bloqueie de frente para o chefe ou role para desviar",
                ["zh-cn"] = "法德发动狂暴连击!离开地面扇形区域、面向首领格挡,或翻滚闪避",
                ["ja"] = "フェーダーが狂乱の連撃を放ちます!床の扇形から離れるか、ボスの方を向いて防ぐか、ローリングで回避してください",
                ["vi"] = "Fader tung loạt đòn cuồng nộ! Hãy rời khỏi hình quạt trên sàn, đỡ khi hướng về trùm, hoặc lăn né",
                ["cz"] = "Fader rozpoutává zuřivou smršť! Vyjděte ze sektorů na zemi, blokujte čelem k bossovi nebo se uhněte kotoulem",
            },
            [FlurryTargeted] = new Dictionary<string, string>
            {
                ["ko"] = "페이더가 당신을 노립니다! 할퀴기 두 번 뒤 정면 물기가 옵니다. 부채꼴 반대쪽으로 비키세요",
                ["en"] = "Fader is targeting you! Two claw swipes, then a bite straight ahead. Step to the opposite side of each cone",
                ["ru"] = "Фейдер целится в вас! Два удара когтями, затем укус прямо перед собой. Отойдите в сторону от каждого сектора",
                ["de"] = "Fader hat euch im Visier! Zwei Prankenhiebe, dann ein Biss geradeaus. Weicht zur Gegenseite jedes Kegels aus",
                ["pt_BR"] = "Fader está mirando em você! Duas garras e depois uma mordida de frente. Saia para o lado oposto de cada cone",
                ["zh-cn"] = "法德盯上了你!两次爪击后正前方撕咬。请躲到每个扇形的另一侧",
                ["ja"] = "フェーダーがあなたを狙っています!爪を二回振るった後、正面に噛みつきます。各扇形の反対側へ避けてください",
                ["vi"] = "Fader đang nhắm vào bạn! Hai cú vuốt rồi một cú cắn thẳng phía trước. Hãy né sang phía đối diện mỗi hình quạt",
                ["cz"] = "Fader si vybral vás! Dva škrábance a pak kousnutí přímo před sebou. Uhněte na opačnou stranu každého sektoru",
            },
        };
    }
}
