/*
 * Localised texts for the phase-three Bonemass encounter: string key constants, a Keys array whose
 * positions give each key a numeric index, and a Table mapping each key to its translations.
 * Lookups run from index to key through GetByIndex, then from key to the current language's text
 * through Get, and the params overload fills {0} placeholders with string.Format. A language code
 * with no entry falls back to English. An unknown key comes back as the key itself, and an
 * out-of-range index comes back as an empty string.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Util
{
    // 늪 3페이즈(본매스 연출) 텍스트 정의 — 9개 언어.
    // 모든 언어를 동일 키 순서(id 0..25)로 등록해 서버가 키 인덱스만 보내고 클라가 로컬
    // 언어로 표시할 수 있게 한다.
    internal static class RiftSwampPhase3Texts
    {
        // ---- 키 ----
        internal const string TauntP3Start = "rift_taunt_p3_start";
        /// <summary>
        /// Each constant's value is used as a dictionary key in Table and is also searched by
        /// IndexOf, so values must stay unique. A duplicate value would silently overwrite the
        /// earlier Table entry through the indexer initializer, and IndexOf would only ever return
        /// the first position holding it.
        /// </summary>
        internal const string TauntBreath = "rift_taunt_p3_breath";
        internal const string TauntFlood = "rift_taunt_p3_flood";
        internal const string TauntRope = "rift_taunt_p3_rope";
        internal const string TauntBeam = "rift_taunt_p3_beam";

        /// <summary>
        /// These announcement keys occupy indices 5-8 of Keys, directly after the five taunts. Of
        /// them, only RestStart's template contains a placeholder, so formatting arguments passed
        /// with the others have no effect on the output.
        /// </summary>
        internal const string P3Start = "rift_p3_start";
        internal const string RestStart = "rift_p3_rest_start";          // {0}=seconds
        internal const string RestEnd = "rift_p3_rest_end";
        internal const string Enrage = "rift_p3_enrage";

        /// <summary>
        /// Breath keys sit at indices 9-11. Their placeholders are filled by the caller's arguments
        /// at display time, so any number a caller sends, such as a seconds count or a percent, is
        /// inserted exactly as string.Format renders it.
        /// </summary>
        internal const string BreathWarn = "rift_p3_breath_warn";        // {0}=seconds
        internal const string BreathSafe = "rift_p3_breath_safe";
        internal const string BreathHit = "rift_p3_breath_hit";          // {0}=percent

        /// <summary>
        /// FloodWarn and FloodWarnHigh are separate keys at indices 12 and 13 with the same seconds
        /// placeholder. Nothing in this class chooses between them; whoever requests the text
        /// decides which warning applies.
        /// </summary>
        internal const string FloodWarn = "rift_p3_flood_warn";          // {0}=seconds (safe: steps 1, 2)
        internal const string FloodWarnHigh = "rift_p3_flood_warn_high"; // {0}=seconds (safe: step 2 only)
        internal const string FloodHit = "rift_p3_flood_hit";
        internal const string FloodEnd = "rift_p3_flood_end";

        /// <summary>
        /// Rope keys are indices 16-20, and RopeHit at 19 is the only one among them with a
        /// placeholder.
        /// </summary>
        internal const string RopeWarn = "rift_p3_rope_warn";
        internal const string RopeFaster = "rift_p3_rope_faster";
        internal const string RopeReverse = "rift_p3_rope_reverse";
        internal const string RopeHit = "rift_p3_rope_hit";              // {0}=percent
        internal const string RopeSpikes = "rift_p3_rope_spikes";

        /// <summary>
        /// Beam keys are indices 21-24. None of their templates takes an argument, so they render
        /// identically with or without args.
        /// </summary>
        internal const string BeamWarn = "rift_p3_beam_warn";
        internal const string BeamTip = "rift_p3_beam_tip";
        internal const string BeamReverse = "rift_p3_beam_reverse";
        internal const string BeamHit = "rift_p3_beam_hit";

        /// <summary>
        /// GimmickClear is the last entry in Keys at index 25. This makes Keys.Length 26, which is
        /// the exclusive upper bound that GetByIndex checks.
        /// </summary>
        internal const string GimmickClear = "rift_p3_gimmick_clear";

        /// <summary>
        /// A key's position in this array is its numeric id, so appending keeps existing ids
        /// stable, while inserting shifts every later one. For example, adding a key just before
        /// BreathWarn would move BreathWarn from 9 to 10, and an index produced under the old order
        /// would then show the wrong text.
        /// </summary>
        internal static readonly string[] Keys =
        {
            TauntP3Start, TauntBreath, TauntFlood, TauntRope, TauntBeam,                // 0-4
            P3Start, RestStart, RestEnd, Enrage,                                       // 5-8
            BreathWarn, BreathSafe, BreathHit,                                         // 9-11
            FloodWarn, FloodWarnHigh, FloodHit, FloodEnd,                              // 12-15
            RopeWarn, RopeFaster, RopeReverse, RopeHit, RopeSpikes,                    // 16-20
            BeamWarn, BeamTip, BeamReverse, BeamHit,                                   // 21-24
            GimmickClear                                                               // 25
        };

        /// <summary>
        /// Array.IndexOf compares with string equality and returns -1 for a key that is not
        /// present, including null. Passing that -1 to GetByIndex yields an empty string rather
        /// than an exception.
        /// </summary>
        internal static int IndexOf(string key) => Array.IndexOf(Keys, key);

        /// <summary>
        /// Resolves a numeric id to its key and then to the localised, formatted text. For example,
        /// GetByIndex(6, 30) picks RestStart, and under English produces "Bonemass is exhausted!
        /// Attack for 30 seconds!". Calling GetByIndex(6) with no arguments returns the template
        /// with "{0}" still in it, because empty args skip formatting.
        /// </summary>
        internal static string GetByIndex(int index, params object[] args)
        {
            // The valid range is 0 to Keys.Length - 1, which is 0-25 here. Checking the range
            // first keeps a bad index from throwing IndexOutOfRangeException.
            if (index < 0 || index >= Keys.Length)
            {
                // An invalid index gives an empty string. This differs from Get, which hands back
                // the raw key for an unknown key, so an invalid index shows nothing rather than an
                // id.
                return string.Empty;
            }
            // Every entry in Keys has a matching Table entry, so this call never falls into Get's
            // raw-key fallback. Passing args as an array binds it directly to the params
            // parameter.
            return Get(Keys[index], args);
        }

        /// <summary>
        /// Returns the raw template for the current language without formatting. A plain Get(key)
        /// call binds here instead of to the params overload, because C# prefers the non-expanded
        /// signature.
        /// </summary>
        internal static string Get(string key)
        {
            // A key missing from Table returns itself. For example, Get("rift_p3_missing") returns
            // "rift_p3_missing", so an absent text shows up as its id instead of throwing.
            if (!Table.TryGetValue(key, out var langs))
            {
                // Because the fallback result is the key string, callers cannot tell a missing
                // entry from a real text by its value alone.
                return key;
            }
            // The current code must match one of the nine dictionary keys exactly, using the
            // default case-sensitive comparison. A code like "fr", or "zh-CN" in different casing,
            // misses and falls back to "en". The "en" lookup cannot throw, because T always stores
            // an English entry.
            return langs.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : langs["en"];
        }

        /// <summary>
        /// Formats the localised template with the given arguments and degrades to the unformatted
        /// template instead of throwing. For example, Get(BreathHit, 25) under English returns "You
        /// were caught in the breath! (25% of max health)".
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            // The template comes from the plain overload, so the language fallback and the
            // unknown-key fallback both apply before any formatting happens.
            string fmt = Get(key);
            // args is null when a caller passes a literal null, and empty when no arguments follow
            // the key. In both cases the template is returned untouched, keeping any "{0}"
            // literal.
            if (args == null || args.Length == 0)
            {
                // Skipping string.Format here also leaves any braces in the template unparsed.
                return fmt;
            }
            // Formatting happens last so that a failure here can still fall back to the
            // already-resolved text.
            try
            {
                // string.Format uses the current culture for numbers, so a value like 2.5 renders
                // with that culture's decimal separator. Arguments beyond those the template
                // references are ignored. A template that references an index with no supplied
                // argument throws FormatException.
                return string.Format(fmt, args);
            }
            catch (FormatException)
            {
                // When formatting fails, the unformatted template is shown instead, for example a
                // template using {1} when only one argument was given.
                return fmt;
            }
        }

        /// <summary>
        /// Builds one key's language map from positional arguments. Every call must list the
        /// translations in exactly the order ko, en, ru, de, pt, zh, ja, vi, cz, because a swapped
        /// pair would be stored under the wrong codes without any error. Adding a language means
        /// adding a parameter here and an argument at every call.
        /// </summary>
        private static Dictionary<string, string> T(
            string ko, string en, string ru, string de, string pt,
            string zh, string ja, string vi, string cz)
        {
            // The pt argument is stored under "pt_BR" and zh under "zh-cn", so these dictionary
            // keys, not the parameter names, are what the current language code must equal. Each
            // call creates a new dictionary with the default ordinal, case-sensitive comparer.
            return new Dictionary<string, string>
            {
                ["ko"] = ko, ["en"] = en, ["ru"] = ru, ["de"] = de, ["pt_BR"] = pt,
                ["zh-cn"] = zh, ["ja"] = ja, ["vi"] = vi, ["cz"] = cz
            };
        }

        /// <summary>
        /// Maps every key constant to its nine translations. Static readonly initializers run in
        /// textual order, but nothing in Keys depends on Table, so declaring Table after Keys is
        /// harmless. The indexer-style initializer overwrites a repeated key instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
            {
                [TauntP3Start] = T(
                    "뼈와 독의 진노를 받아라!",
                    "Face the wrath of bone and poison!",
                    "Познайте гнев кости и яда!",
                    "Spürt den Zorn von Knochen und Gift!",
                    "Sintam a fúria dos ossos e do veneno!",
                    "接受骨与毒的怒火吧!",
                    "骨と毒の怒りを受けよ!",
                    "Hãy nếm cơn thịnh nộ của xương và độc!",
                    "Pocítěte hněv kostí a jedu!"),
                [TauntBreath] = T(
                    "숨을 곳은 없다... 정말 그럴까?",
                    "There is nowhere to hide... or is there?",
                    "Спрятаться негде... или всё же есть где?",
                    "Es gibt keinen Unterschlupf... oder doch?",
                    "Não há onde se esconder... ou há?",
                    "无处可藏......真的吗?",
                    "隠れ場所などない......本当にそうか?",
                    "Không có chỗ trốn... hay là có?",
                    "Není kam se schovat... nebo je?"),
                [TauntFlood] = T(
                    "늪이 너희를 삼키리라!",
                    "The swamp will swallow you!",
                    "Болото поглотит вас!",
                    "Der Sumpf wird euch verschlingen!",
                    "O pântano vai engolir vocês!",
                    "沼泽会吞没你们!",
                    "沼がお前たちを飲み込むぞ!",
                    "Đầm lầy sẽ nuốt chửng các ngươi!",
                    "Bažina vás pohltí!"),
                [TauntRope] = T(
                    "뼈 위에서 춤춰 보아라!",
                    "Dance over my bones!",
                    "Попляшите на моих костях!",
                    "Tanzt über meine Knochen!",
                    "Dancem sobre os meus ossos!",
                    "在我的骨头上跳舞吧!",
                    "我が骨の上で踊ってみせよ!",
                    "Hãy nhảy múa trên xương của ta!",
                    "Tancujte přes mé kosti!"),
                [TauntBeam] = T(
                    "내 독빛에서 도망쳐 보아라!",
                    "Run from my poison light, if you can!",
                    "Убегите от моего ядовитого света, если сможете!",
                    "Flieht vor meinem Giftlicht, wenn ihr könnt!",
                    "Fujam da minha luz venenosa, se puderem!",
                    "有本事就逃出我的毒光!",
                    "我が毒の光から逃げてみせよ!",
                    "Hãy chạy khỏi ánh sáng độc của ta, nếu làm được!",
                    "Utečte před mým jedovým světlem, pokud to dokážete!"),
                [P3Start] = T(
                    "3페이즈! 본매스가 뼈와 독의 의식을 시작합니다",
                    "Phase 3! Bonemass begins its rite of bone and poison",
                    "Фаза 3! Костемас начинает обряд кости и яда",
                    "Phase 3! Bonemass beginnt sein Ritual aus Knochen und Gift",
                    "Fase 3! Bonemass inicia seu rito de ossos e veneno",
                    "第三阶段!骨块开始了骨与毒的仪式",
                    "フェーズ3!ボーンマスが骨と毒の儀式を始めます",
                    "Giai đoạn 3! Bonemass bắt đầu nghi lễ xương và độc",
                    "Fáze 3! Bonemass zahajuje rituál kostí a jedu"),
                [RestStart] = T(
                    "본매스가 지쳤습니다! {0}초 동안 공격하세요!",
                    "Bonemass is exhausted! Attack for {0} seconds!",
                    "Костемас измотан! Атакуйте {0} с!",
                    "Bonemass ist erschöpft! Greift {0} Sekunden lang an!",
                    "Bonemass está exausto! Ataquem por {0} segundos!",
                    "骨块筋疲力尽了!趁这{0}秒攻击吧!",
                    "ボーンマスは疲れ果てた!{0}秒間攻撃せよ!",
                    "Bonemass kiệt sức! Hãy tấn công trong {0} giây!",
                    "Bonemass je vyčerpaný! Útočte {0} s!"),
                [RestEnd] = T(
                    "본매스가 다시 일어섭니다!",
                    "Bonemass rises again!",
                    "Костемас поднимается снова!",
                    "Bonemass erhebt sich wieder!",
                    "Bonemass se levanta novamente!",
                    "骨块重新站了起来!",
                    "ボーンマスが再び立ち上がる!",
                    "Bonemass lại đứng dậy!",
                    "Bonemass se zvedá znovu!"),
                [Enrage] = T(
                    "본매스가 광폭해집니다! 패턴이 더 거세지고 휴식이 짧아집니다",
                    "Bonemass is enraged! Its patterns grow fiercer and its rests shorter",
                    "Костемас в ярости! Атаки яростнее, отдых короче",
                    "Bonemass tobt! Seine Muster werden heftiger, die Pausen kürzer",
                    "Bonemass está enfurecido! Os padrões ficam mais ferozes e os descansos mais curtos",
                    "骨块狂暴了!招式更猛烈,休息时间缩短",
                    "ボーンマスが狂暴化!パターンが激しくなり、休息が短くなります",
                    "Bonemass nổi cuồng nộ! Chiêu thức dữ dội hơn và thời gian nghỉ ngắn lại",
                    "Bonemass zuřivěji! Vzory jsou divočejší a odpočinek kratší"),
                [BreathWarn] = T(
                    "독 숨결! {0}초 안에 뼈 바위 뒤(본매스 반대편)로 숨으세요",
                    "Poison breath! Hide behind a bone rock (away from Bonemass) within {0} s",
                    "Ядовитое дыхание! За {0} с спрячьтесь за костяной скалой (с противоположной от Костемаса стороны)",
                    "Giftatem! Versteckt euch in {0} s hinter einem Knochenfelsen (abgewandt von Bonemass)",
                    "Sopro venenoso! Escondam-se atrás de uma rocha de ossos (longe de Bonemass) em {0} s",
                    "毒息!请在{0}秒内躲到骨岩后面(骨块的另一侧)",
                    "毒の息!{0}秒以内に骨の岩の陰(ボーンマスの反対側)に隠れて",
                    "Hơi thở độc! Hãy nấp sau tảng đá xương (phía đối diện Bonemass) trong {0} giây",
                    "Jedový dech! Do {0} s se schovejte za kostěný balvan (na opačné straně od Bonemasse)"),
                [BreathSafe] = T(
                    "바위가 독 숨결을 막았습니다",
                    "The rock shielded you from the breath",
                    "Скала защитила вас от дыхания",
                    "Der Fels hat dich vor dem Atem geschützt",
                    "A rocha protegeu você do sopro",
                    "岩石挡住了毒息",
                    "岩が毒の息を防いだ",
                    "Tảng đá đã chắn hơi thở độc",
                    "Balvan tě ochránil před dechem"),
                [BreathHit] = T(
                    "독 숨결에 노출되었습니다! (최대 체력 {0}%)",
                    "You were caught in the breath! ({0}% of max health)",
                    "Вас накрыло дыханием! ({0}% макс. здоровья)",
                    "Du wurdest vom Atem getroffen! ({0}% der max. Gesundheit)",
                    "Você foi atingido pelo sopro! ({0}% da vida máxima)",
                    "你被毒息击中了!(最大生命值的{0}%)",
                    "毒の息を浴びた!(最大HPの{0}%)",
                    "Bạn dính hơi thở độc! ({0}% máu tối đa)",
                    "Zasáhl tě dech! ({0} % max. zdraví)"),
                [FloodWarn] = T(
                    "독 늪이 범람합니다! {0}초 안에 뼈 계단 위로 뛰어오르세요",
                    "The swamp is flooding! Jump onto a bone stair within {0} s",
                    "Болото затопляет арену! За {0} с запрыгните на костяную лестницу",
                    "Der Sumpf läuft über! Springt in {0} s auf eine Knochentreppe",
                    "O pântano está transbordando! Pulem em uma escada de ossos em {0} s",
                    "毒沼正在泛滥!请在{0}秒内跳上骨阶梯",
                    "毒沼が氾濫します!{0}秒以内に骨の階段へ飛び乗って",
                    "Đầm độc đang tràn! Hãy nhảy lên bậc thang xương trong {0} giây",
                    "Bažina se rozlévá! Do {0} s naskočte na kostěné schody"),
                [FloodWarnHigh] = T(
                    "독 늪이 크게 범람합니다! {0}초 안에 뼈 계단 꼭대기(2칸)까지 올라가세요",
                    "A great flood is coming! Climb to the top of a bone stair (2nd step) within {0} s",
                    "Приближается большой потоп! За {0} с поднимитесь на верх костяной лестницы (2-я ступень)",
                    "Eine große Flut naht! Klettert in {0} s auf die oberste Stufe (2.) einer Knochentreppe",
                    "Uma grande inundação vem aí! Subam ao topo (2º degrau) de uma escada de ossos em {0} s",
                    "大洪水将至!请在{0}秒内爬到骨阶梯顶端(第2级)",
                    "大氾濫が来ます!{0}秒以内に骨の階段の頂上(2段目)まで登って",
                    "Lũ lớn sắp tới! Hãy leo lên đỉnh bậc thang xương (bậc 2) trong {0} giây",
                    "Přichází velká záplava! Do {0} s vylezte na vrchol kostěných schodů (2. stupeň)"),
                [FloodHit] = T(
                    "독 늪에 잠겨 있습니다! 계단 위로 올라가세요",
                    "You are standing in the poison flood! Get up the stairs",
                    "Вы стоите в ядовитом потопе! Поднимитесь по лестнице",
                    "Du stehst in der Giftflut! Geh auf die Treppe",
                    "Você está na enchente venenosa! Suba nas escadas",
                    "你正泡在毒沼里!快上阶梯",
                    "毒の洪水に浸かっています!階段の上へ",
                    "Bạn đang đứng trong lũ độc! Hãy lên bậc thang",
                    "Stojíš v jedové záplavě! Vylez na schody"),
                [FloodEnd] = T(
                    "독 늪이 빠집니다",
                    "The flood recedes",
                    "Потоп отступает",
                    "Die Flut zieht sich zurück",
                    "A enchente recua",
                    "毒沼退去了",
                    "毒沼が引いていきます",
                    "Lũ đang rút",
                    "Záplava ustupuje"),
                [RopeWarn] = T(
                    "뼈 줄넘기! 십자 모양으로 회전하는 뼈 막대가 발밑에 오면 점프하세요",
                    "Bone rope! Jump when the cross-shaped spinning bone bars reach your feet",
                    "Костяная скакалка! Прыгайте, когда вращающиеся крестом кости достигают ног",
                    "Knochenseil! Springt, wenn die kreuzförmig rotierenden Knochenbalken eure Füße erreichen",
                    "Corda de ossos! Pulem quando as barras de ossos giratórias em cruz chegarem aos pés",
                    "骨绳!十字形旋转的骨棒扫到脚下时请跳起",
                    "骨の縄跳び!十字に回転する骨の棒が足元に来たらジャンプ",
                    "Nhảy dây xương! Hãy nhảy khi các thanh xương xoay hình chữ thập tới chân",
                    "Kostěné švihadlo! Skočte, když se kostěné tyče otáčející do kříže dostanou k nohám"),
                [RopeFaster] = T(
                    "막대가 빨라집니다!",
                    "The bar is speeding up!",
                    "Штанга ускоряется!",
                    "Der Balken wird schneller!",
                    "A barra está acelerando!",
                    "骨棒加速了!",
                    "棒が速くなります!",
                    "Thanh xương đang nhanh dần!",
                    "Tyč zrychluje!"),
                [RopeReverse] = T(
                    "막대가 반대로 돕니다!",
                    "The bar reverses!",
                    "Штанга меняет направление!",
                    "Der Balken dreht sich um!",
                    "A barra inverte o sentido!",
                    "骨棒反向旋转了!",
                    "棒が逆回転します!",
                    "Thanh xương quay ngược!",
                    "Tyč se otáčí opačně!"),
                [RopeHit] = T(
                    "뼈 막대에 맞았습니다! 딸깍 소리에 맞춰 점프하세요 (최대 체력 {0}%)",
                    "Hit by the bone bar! Jump on the click ({0}% of max health)",
                    "Удар костяной штангой! Прыгайте на щелчок ({0}% макс. здоровья)",
                    "Vom Knochenbalken getroffen! Springt beim Klick ({0}% der max. Gesundheit)",
                    "Atingido pela barra de ossos! Pule no clique ({0}% da vida máxima)",
                    "被骨棒击中!听到咔哒声时跳起(最大生命值的{0}%)",
                    "骨の棒に当たった!カチッという音でジャンプ(最大HPの{0}%)",
                    "Trúng thanh xương! Nhảy theo tiếng tách ({0}% máu tối đa)",
                    "Zasáhla tě kostěná tyč! Skoč na cvaknutí ({0} % max. zdraví)"),
                [RopeSpikes] = T(
                    "뼈 가시가 솟습니다! 띠와 띠 사이 빈 곳으로 피하세요",
                    "Bone spikes! Stand in the gaps between the lanes",
                    "Костяные шипы! Стойте в промежутках между полосами",
                    "Knochenstacheln! Stellt euch in die Lücken zwischen den Bahnen",
                    "Espinhos de osso! Fiquem nos espaços entre as faixas",
                    "骨刺要出现了!站到带与带之间的空隙",
                    "骨の棘が突き出ます!帯と帯の隙間に立って",
                    "Gai xương trồi lên! Đứng ở khoảng trống giữa các dải",
                    "Kostěné bodce! Stůjte v mezerách mezi pásy"),
                [BeamWarn] = T(
                    "회전 독 광선! 파란 안전 구역을 따라 함께 달리세요 (점프로 못 피함)",
                    "Sweeping poison beams! Run along with the blue safe zone (cannot be jumped)",
                    "Вращающиеся ядовитые лучи! Бегите вместе с синей безопасной зоной (прыжком не уйти)",
                    "Rotierende Giftstrahlen! Lauft mit der blauen Sicherheitszone mit (nicht überspringbar)",
                    "Raios de veneno giratórios! Corram junto com a zona azul segura (não dá para pular)",
                    "旋转毒光束!请跟着蓝色安全区一起跑(无法跳过)",
                    "回転する毒の光線!青い安全地帯と一緒に走って(ジャンプでは避けられない)",
                    "Tia độc xoay! Hãy chạy theo vùng an toàn màu xanh (không nhảy né được)",
                    "Rotující jedové paprsky! Běžte s modrou bezpečnou zónou (nelze přeskočit)"),
                [BeamTip] = T(
                    "본매스에 가까울수록 따라가기 쉽습니다",
                    "It is easier to keep up closer to Bonemass",
                    "Чем ближе к Костемасу, тем легче поспевать",
                    "Näher an Bonemass ist es leichter mitzuhalten",
                    "Quanto mais perto de Bonemass, mais fácil acompanhar",
                    "离骨块越近越容易跟上",
                    "ボーンマスに近いほどついて行きやすい",
                    "Càng gần Bonemass càng dễ theo kịp",
                    "Blíž u Bonemasse se drží krok snáz"),
                [BeamReverse] = T(
                    "광선이 반대로 돕니다!",
                    "The beams reverse!",
                    "Лучи меняют направление!",
                    "Die Strahlen drehen sich um!",
                    "Os raios invertem o sentido!",
                    "光束反向旋转了!",
                    "光線が逆回転します!",
                    "Tia độc quay ngược!",
                    "Paprsky se otáčejí opačně!"),
                [BeamHit] = T(
                    "독 광선에 닿았습니다! 파란 구역으로 이동하세요",
                    "The poison beam burns you! Move into the blue zone",
                    "Ядовитый луч обжигает! Перейдите в синюю зону",
                    "Der Giftstrahl verbrennt dich! Geh in die blaue Zone",
                    "O raio de veneno queima! Vá para a zona azul",
                    "毒光束灼伤了你!快进入蓝色区域",
                    "毒の光線に触れた!青いゾーンへ移動して",
                    "Tia độc đang thiêu bạn! Hãy vào vùng xanh",
                    "Jedový paprsek tě pálí! Přesuň se do modré zóny"),
                [GimmickClear] = T(
                    "완벽하게 피했습니다!",
                    "Perfectly dodged!",
                    "Идеальное уклонение!",
                    "Perfekt ausgewichen!",
                    "Desviou perfeitamente!",
                    "完美躲过!",
                    "完璧に避けた!",
                    "Né hoàn hảo!",
                    "Dokonale uhnuto!")
            };
    }
}
