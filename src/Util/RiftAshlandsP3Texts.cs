/*
 * Supplies the localized texts a boss encounter shows to players, such as boss taunts, attack
 * warnings, outcome messages for a roar attack and hints after falling into lava. A caller passes
 * one of the key constants to TryGet. TryGet looks the key up in a private two-level table, picks
 * the text for the current game language and falls back to English. Keys this table does not hold
 * are passed on to RiftAshlandsP4Texts.TryGet, so one call covers both tables. Nothing here
 * changes the table once it is built, so lookups are plain reads with no call order to respect.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Util
{
    /// <summary>
    /// Static holder with no instance state. Its only behaviour is TryGet, and its only data is the
    /// key constants and the table they index.
    /// </summary>
    internal static class RiftAshlandsP3Texts
    {
        /// <summary>
        /// Each constant's value is used in two places: callers pass it to TryGet, and Table uses
        /// it as the outer key. Renaming a constant is harmless, but changing its string value
        /// changes the key and must stay unique within Table. The texts under keys named Taunt are
        /// written as the boss speaking in the first person. The other keys hold instructions
        /// addressed to the player.
        /// </summary>
        internal const string TauntAscend2 = "rift_taunt_ash_ascend2";
        internal const string SpireWarn = "rift_ash_spire_warn";
        /// <summary>
        /// This text holds a {0} placeholder in every language, so the caller must format it with a
        /// number of seconds. For example, formatting the English text with 30 gives "The ring
        /// sinks and the lava rises in 30 s". Shown unformatted, the braces appear as they are.
        /// </summary>
        internal const string SpireClimb = "rift_ash_spire_climb";
        /// <summary>
        /// The constant's name does not follow the same pattern as its key string. Only the string
        /// value matters for lookup.
        /// </summary>
        internal const string Surge = "rift_ash_spire_surge";
        internal const string TauntSurge = "rift_taunt_ash_surge";
        internal const string SpireFight = "rift_ash_spire_fight";
        internal const string SpireTimeout = "rift_ash_spire_timeout";
        /// <summary>
        /// The text for this key contains an embedded newline in every language. It therefore shows
        /// as two lines: a short cry, then the warning about finding cool ground.
        /// </summary>
        internal const string TauntHeat = "rift_taunt_ash_heat";
        internal const string HeatWarn = "rift_ash_heat_warn";
        internal const string TauntTide = "rift_taunt_ash_tide";
        internal const string TideWarn = "rift_ash_tide_warn";
        internal const string TauntSpiral = "rift_taunt_ash_spiral";
        internal const string SpiralWarn = "rift_ash_spiral_warn";
        internal const string TauntFracture = "rift_taunt_ash_fracture";
        internal const string FractureWarn = "rift_ash_fracture_warn";
        internal const string TauntRoar = "rift_taunt_ash_roar";
        internal const string RoarWarn = "rift_ash_roar_warn";
        /// <summary>
        /// The following keys hold the player-side results of the roar: silenced, blocked, and
        /// refused power or skill use while silenced. They are separate keys, so each outcome can
        /// be shown on its own.
        /// </summary>
        internal const string RoarSilenced = "rift_ash_roar_silenced";
        internal const string RoarGuarded = "rift_ash_roar_guarded";
        internal const string RoarPowerBlocked = "rift_ash_roar_power_blocked";
        internal const string RoarSkillBlocked = "rift_ash_roar_skill_blocked";
        /// <summary>
        /// Announces the shockwave that pushes everyone to the outer ring. It is a separate key
        /// from SpireWarn, which only tells players to brace.
        /// </summary>
        internal const string KnockWarn = "rift_ash_spire_knock";
        /// <summary>
        /// PathHint and PathHintFloor are two versions of the same lava-fall message. One points to
        /// the glowing stairs and the other to the nearest outer stairs. The caller chooses which
        /// key to pass.
        /// </summary>
        internal const string PathHint = "rift_ash_spire_path_hint";
        internal const string PathHintFloor = "rift_ash_spire_path_hint_floor";

        /// <summary>
        /// Returns true and sets text when a string is found for the key, either here or through
        /// RiftAshlandsP4Texts. For keys this table holds, text is never null when the result is
        /// true. For keys it does not hold, both the bool and text come unchanged from
        /// RiftAshlandsP4Texts.TryGet.
        /// </summary>
        internal static bool TryGet(string key, out string text)
        {
            // Gives the out parameter a defined value before the lookup. Both branches of the
            // conditional below then overwrite it.
            text = null;
            // For a known key, the assignment inside the parentheses stores the chosen text, and
            // "is string" turns that into the result: true for any non-null text. The current
            // language's text wins if present; otherwise the "en" text is used. For example,
            // SpireFight with code "de" yields "Die dritte Phase beginnt". With a code absent from
            // the entry, such as "fr", it yields "The third phase begins". The "en" lookup uses
            // the indexer, which throws KeyNotFoundException when the key is missing. So every
            // entry must keep an "en" text. An unknown key skips this table entirely and falls
            // through to the next table.
            return Table.TryGetValue(key, out Dictionary<string, string> entry)
                ? (text = entry.TryGetValue(GameLanguage.CurrentCode, out string localised) ? localised : entry["en"]) is string
                : RiftAshlandsP4Texts.TryGet(key, out text);
        }

        /// <summary>
        /// The outer key is a key constant and the inner key is a language code. Entries here use
        /// ko, en, ru, de, pt_BR, zh-cn, ja, vi and cz. Both dictionaries use the default string
        /// comparer, which is ordinal and case-sensitive. A code such as "zh-CN" would therefore
        /// not match "zh-cn" and would fall back to English. The initializer uses indexer
        /// assignment, so repeating a key would silently replace the earlier entry instead of
        /// throwing. The table is built once, when the static fields are initialized, before the
        /// first TryGet call reads it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [TauntAscend2] = new Dictionary<string, string> { ["ko"] = "물러서라! 진짜 불길을 보여 주마!", ["en"] = "Stand back! Now you will see true fire!", ["ru"] = "Прочь! Сейчас вы увидите настоящее пламя!", ["de"] = "Zurück! Nun seht ihr wahres Feuer!", ["pt_BR"] = "Para trás! Agora vocês verão o fogo de verdade!", ["zh-cn"] = "退下!让你们见识真正的火焰!", ["ja"] = "下がれ!本物の炎を見せてやろう!", ["vi"] = "Lùi lại! Giờ các ngươi sẽ thấy ngọn lửa thật sự!", ["cz"] = "Ustupte! Teď uvidíte skutečný oheň!" },
            [SpireWarn] = new Dictionary<string, string> { ["ko"] = "페이더가 힘을 모읍니다! 충격파에 대비하세요", ["en"] = "Fader is gathering power! Brace for the shockwave", ["ru"] = "Фейдер копит силу! Приготовьтесь к ударной волне", ["de"] = "Fader sammelt Kraft! Macht euch auf die Schockwelle gefasst", ["pt_BR"] = "Fader está reunindo forças! Preparem-se para a onda de choque", ["zh-cn"] = "法德正在蓄力!准备承受冲击波", ["ja"] = "フェーダーが力を溜めています!衝撃波に備えてください", ["vi"] = "Fader đang tụ lực! Hãy sẵn sàng đón sóng xung kích", ["cz"] = "Fader sbírá sílu! Připravte se na rázovou vlnu" },
            [SpireClimb] = new Dictionary<string, string> { ["ko"] = "나선 계단으로 정상에 오르세요! {0}초 뒤 링이 가라앉고 용암이 차오릅니다", ["en"] = "Climb the spiral stairs to the summit! The ring sinks and the lava rises in {0} s", ["ru"] = "Поднимайтесь по винтовой лестнице на вершину! Через {0} с кольцо уйдёт под лаву, и она поднимется", ["de"] = "Steigt die Wendeltreppe zum Gipfel hinauf! In {0} s versinkt der Ring und die Lava steigt", ["pt_BR"] = "Subam a escada em espiral até o topo! Em {0} s o anel afunda e a lava sobe", ["zh-cn"] = "沿螺旋阶梯登上顶端!{0}秒后环形平台下沉,岩浆上涨", ["ja"] = "螺旋階段で頂上へ登ってください!{0}秒後にリングが沈み、溶岩が上昇します", ["vi"] = "Hãy leo cầu thang xoắn ốc lên đỉnh! Sau {0} giây vòng đá chìm xuống và dung nham dâng lên", ["cz"] = "Vyšplhejte po točitých schodech na vrchol! Za {0} s se prstenec potopí a láva stoupne" },
            [Surge] = new Dictionary<string, string> { ["ko"] = "링이 가라앉고 용암이 차오릅니다! 정상으로 올라가세요", ["en"] = "The ring sinks and the lava rises! Get to the summit", ["ru"] = "Кольцо тонет, лава поднимается! Скорее на вершину", ["de"] = "Der Ring versinkt und die Lava steigt! Rauf zum Gipfel", ["pt_BR"] = "O anel afunda e a lava sobe! Cheguem ao topo", ["zh-cn"] = "环形平台下沉,岩浆上涨!快登上顶端", ["ja"] = "リングが沈み、溶岩が上昇します!頂上へ向かってください", ["vi"] = "Vòng đá chìm xuống và dung nham dâng lên! Hãy lên đỉnh", ["cz"] = "Prstenec se potápí a láva stoupá! Utíkejte na vrchol" },
            [TauntSurge] = new Dictionary<string, string> { ["ko"] = "모조리 불바다에 잠겨라!", ["en"] = "Sink into the sea of fire, all of you!", ["ru"] = "Утоните в огненном море, все до единого!", ["de"] = "Versinkt im Feuermeer, alle!", ["pt_BR"] = "Afundem no mar de fogo, todos vocês!", ["zh-cn"] = "统统沉入火海吧!", ["ja"] = "一人残らず炎の海に沈め!", ["vi"] = "Tất cả hãy chìm vào biển lửa!", ["cz"] = "Potopte se všichni do ohnivého moře!" },
            [SpireFight] = new Dictionary<string, string> { ["ko"] = "3페이즈 전투가 시작됩니다", ["en"] = "The third phase begins", ["ru"] = "Начинается третья фаза", ["de"] = "Die dritte Phase beginnt", ["pt_BR"] = "A terceira fase começa", ["zh-cn"] = "第三阶段开始了", ["ja"] = "第3フェーズが始まります", ["vi"] = "Giai đoạn ba bắt đầu", ["cz"] = "Začíná třetí fáze" },
            [SpireTimeout] = new Dictionary<string, string> { ["ko"] = "시간 초과! 정상에서 전투를 시작합니다", ["en"] = "Time is up! The battle begins on the summit", ["ru"] = "Время вышло! На вершине начинается бой", ["de"] = "Die Zeit ist um! Auf dem Gipfel beginnt der Kampf", ["pt_BR"] = "O tempo acabou! A batalha começa no topo", ["zh-cn"] = "时间到!顶端的战斗开始了", ["ja"] = "時間切れ!頂上で戦いが始まります", ["vi"] = "Hết giờ! Trận chiến bắt đầu trên đỉnh", ["cz"] = "Čas vypršel! Na vrcholu začíná boj" },
            [TauntTide] = new Dictionary<string, string> { ["ko"] = "푸른 불의 파도에 삼켜져라!", ["en"] = "Drown in the tide of blue fire!", ["ru"] = "Утоните в волнах синего пламени!", ["de"] = "Versinkt in der Flut des blauen Feuers!", ["pt_BR"] = "Afoguem-se na maré de fogo azul!", ["zh-cn"] = "淹没在蓝色的火潮中吧!", ["ja"] = "青き炎の波に呑まれろ!", ["vi"] = "Hãy chìm trong sóng lửa xanh!", ["cz"] = "Utopte se v přílivu modrého ohně!" },
            [TideWarn] = new Dictionary<string, string> { ["ko"] = "푸른 불파도가 몰려옵니다! 점프로 넘을 수 없습니다. 파도의 구멍(빛나는 바닥)으로 이동하세요", ["en"] = "Waves of blue fire are coming! You cannot jump over them. Move to the gaps marked on the floor", ["ru"] = "Идут волны синего пламени! Их не перепрыгнуть. Встаньте в разрывы, отмеченные на полу", ["de"] = "Wellen aus blauem Feuer rollen heran! Überspringen ist unmöglich. Geht zu den am Boden markierten Lücken", ["pt_BR"] = "Ondas de fogo azul se aproximam! Não é possível pulá-las. Vá para as brechas marcadas no chão", ["zh-cn"] = "蓝色火浪袭来!无法跳过。移动到地面标出的缺口处", ["ja"] = "青い炎の波が来ます!ジャンプでは越えられません。床に示された切れ目へ移動してください", ["vi"] = "Sóng lửa xanh đang ập tới! Không thể nhảy qua. Hãy đến các khe hở được đánh dấu trên sàn", ["cz"] = "Blíží se vlny modrého ohně! Nelze je přeskočit. Přesuňte se k mezerám vyznačeným na zemi" },
            [TauntHeat] = new Dictionary<string, string> { ["ko"] = "타올라라!\n식을 곳을 찾지 못하면 재가 되리라!", ["en"] = "Burn!\nThose who find no shade will turn to ash!", ["ru"] = "Горите!\nКто не найдёт прохлады, обратится в пепел!", ["de"] = "Brennt!\nWer keine Kühle findet, wird zu Asche!", ["pt_BR"] = "Queimem!\nQuem não achar abrigo virará cinzas!", ["zh-cn"] = "燃烧吧!\n找不到凉爽之地的人都将化为灰烬!", ["ja"] = "燃えろ!\n涼しい場所を見つけられぬ者は灰になる!", ["vi"] = "Hãy cháy đi!\nKẻ nào không tìm được chỗ mát sẽ hóa thành tro!", ["cz"] = "Hořte!\nKdo nenajde chládek, promění se v popel!" },
            [HeatWarn] = new Dictionary<string, string> { ["ko"] = "바닥이 달아오릅니다! 파란 식힘 구역 안으로 들어가세요", ["en"] = "The floor is overheating! Get inside a blue cooling zone", ["ru"] = "Пол раскаляется! Встаньте в синюю зону охлаждения", ["de"] = "Der Boden überhitzt! Geht in eine blaue Kühlzone", ["pt_BR"] = "O chão está superaquecendo! Entrem em uma zona de resfriamento azul", ["zh-cn"] = "地面正在过热!快进入蓝色的降温区", ["ja"] = "床が過熱します!青い冷却エリアの中に入ってください", ["vi"] = "Mặt đất đang quá nóng! Hãy vào vùng làm mát màu xanh", ["cz"] = "Podlaha se přehřívá! Vejděte do modré chladicí zóny" },
            [TauntSpiral] = new Dictionary<string, string> { ["ko"] = "지옥의 불길이 너희를 휘감으리라!", ["en"] = "The flames of hell will coil around you!", ["ru"] = "Адское пламя обовьёт вас!", ["de"] = "Die Flammen der Hölle werden euch umschlingen!", ["pt_BR"] = "As chamas do inferno envolverão vocês!", ["zh-cn"] = "地狱之火将缠绕你们!", ["ja"] = "地獄の炎がお前たちを包み込む!", ["vi"] = "Ngọn lửa địa ngục sẽ quấn lấy các ngươi!", ["cz"] = "Plameny pekla vás obemknou!" },
            [SpiralWarn] = new Dictionary<string, string> { ["ko"] = "불길 나선이 퍼집니다! 팔 사이 빈 곳으로 피하세요", ["en"] = "A fire spiral is spreading! Dodge into the gaps between the arms", ["ru"] = "Огненная спираль расходится! Прячьтесь в промежутках между рукавами", ["de"] = "Eine Feuerspirale breitet sich aus! Weicht in die Lücken zwischen den Armen aus", ["pt_BR"] = "Uma espiral de fogo se espalha! Fujam para os vãos entre os braços", ["zh-cn"] = "火焰螺旋正在扩散!躲到火臂之间的空隙里", ["ja"] = "炎の渦が広がります!腕と腕の間の空きへ避けてください", ["vi"] = "Xoáy lửa đang lan ra! Hãy né vào khoảng trống giữa các nhánh", ["cz"] = "Ohnivá spirála se šíří! Uhněte do mezer mezi rameny" },
            [TauntFracture] = new Dictionary<string, string> { ["ko"] = "왕좌가 갈라진다! 발밑을 조심하라!", ["en"] = "The throne is splitting! Watch your feet!", ["ru"] = "Трон раскалывается! Смотрите под ноги!", ["de"] = "Der Thron zerbricht! Achtet auf eure Füße!", ["pt_BR"] = "O trono está rachando! Cuidado onde pisam!", ["zh-cn"] = "王座裂开了!小心脚下!", ["ja"] = "玉座が割れる!足元に気をつけろ!", ["vi"] = "Ngai vàng đang nứt! Coi chừng dưới chân!", ["cz"] = "Trůn praská! Dávejte pozor pod nohy!" },
            [FractureWarn] = new Dictionary<string, string> { ["ko"] = "바닥이 갈라집니다! 붉게 빛나는 곳에서 벗어나세요", ["en"] = "The floor is cracking! Leave the glowing red spots", ["ru"] = "Пол трескается! Уйдите с красных светящихся мест", ["de"] = "Der Boden bricht auf! Verlasst die rot glühenden Stellen", ["pt_BR"] = "O chão está rachando! Saiam dos pontos vermelhos brilhantes", ["zh-cn"] = "地面正在裂开!离开发红光的地方", ["ja"] = "床が割れます!赤く光る場所から離れてください", ["vi"] = "Mặt đất đang nứt! Hãy rời khỏi các điểm đỏ rực", ["cz"] = "Podlaha praská! Opusťte červeně zářící místa" },
            [TauntRoar] = new Dictionary<string, string> { ["ko"] = "왕좌 앞에서 입을 다물어라!", ["en"] = "Be silent before the throne!", ["ru"] = "Молчать перед троном!", ["de"] = "Schweigt vor dem Thron!", ["pt_BR"] = "Silêncio diante do trono!", ["zh-cn"] = "在王座前闭上你们的嘴!", ["ja"] = "玉座の前で口を閉じろ!", ["vi"] = "Câm miệng trước ngai vàng!", ["cz"] = "Mlčte před trůnem!" },
            [RoarWarn] = new Dictionary<string, string> { ["ko"] = "페이더가 포효합니다! 보스를 보고 막거나, 앉거나 구르세요. 맞으면 밀려나고 잠시 침묵합니다", ["en"] = "Fader is about to roar! Face the boss and block, or crouch or roll to hold your ground. If hit you are pushed back and briefly silenced", ["ru"] = "Фейдер сейчас взревёт! Повернитесь к боссу и закройтесь щитом, пригнитесь или перекатитесь. Попадание оттолкнёт вас и ненадолго заставит замолчать", ["de"] = "Fader brüllt gleich! Blickt zum Boss und blockt, oder duckt euch oder rollt. Wer getroffen wird, wird zurückgestoßen und kurz zum Schweigen gebracht", ["pt_BR"] = "Fader vai rugir! Encare o chefe e bloqueie, ou agache-se ou role para resistir. Quem for atingido é empurrado e silenciado por um instante", ["zh-cn"] = "法德即将咆哮!面向首领格挡,或蹲下、翻滚硬扛。被击中会被击退并短暂沉默", ["ja"] = "フェーダーが咆哮します!ボスの方を向いて防御するか、しゃがむか回避ロールで耐えてください。受けると吹き飛ばされ、しばらく沈黙します", ["vi"] = "Fader sắp gầm lên! Hãy quay mặt về phía boss và đỡ đòn, hoặc ngồi xuống hay lăn để trụ vững. Nếu trúng đòn bạn sẽ bị đẩy lùi và bị câm lặng trong chốc lát", ["cz"] = "Fader se chystá zařvat! Obraťte se k bossovi a blokujte, nebo se skrčte či udělejte kotoul. Zásah vás odhodí a krátce umlčí" },
            [RoarSilenced] = new Dictionary<string, string> { ["ko"] = "침묵! 잠시 에이트르가 마르고 가호를 쓸 수 없습니다", ["en"] = "Silenced! Your eitr dries up and you cannot use your Forsaken power for a while", ["ru"] = "Немота! Эйтр иссяк, и на время вы не можете использовать дар", ["de"] = "Verstummt! Euer Eitr versiegt und ihr könnt eure Macht eine Weile nicht nutzen", ["pt_BR"] = "Silenciado! Seu eitr seca e você não pode usar seu poder por um tempo", ["zh-cn"] = "沉默!艾特尔枯竭,暂时无法使用祝福之力", ["ja"] = "沈黙!エイトルが枯れ、しばらく加護を使えません", ["vi"] = "Câm lặng! Eitr cạn kiệt và bạn tạm thời không dùng được quyền năng", ["cz"] = "Umlčení! Eitr vyschl a na chvíli nemůžete použít svou sílu" },
            [RoarGuarded] = new Dictionary<string, string> { ["ko"] = "포효를 막아 냈습니다!", ["en"] = "You blocked the roar!", ["ru"] = "Вы отразили рёв!", ["de"] = "Ihr habt das Brüllen abgewehrt!", ["pt_BR"] = "Você bloqueou o rugido!", ["zh-cn"] = "你挡住了咆哮!", ["ja"] = "咆哮を防ぎました!", ["vi"] = "Bạn đã đỡ được tiếng gầm!", ["cz"] = "Zablokovali jste řev!" },
            [RoarPowerBlocked] = new Dictionary<string, string> { ["ko"] = "침묵 중에는 가호를 쓸 수 없습니다", ["en"] = "You cannot use your Forsaken power while silenced", ["ru"] = "Во время немоты дар использовать нельзя", ["de"] = "Im Schweigen kann die Macht nicht genutzt werden", ["pt_BR"] = "Você não pode usar o poder enquanto silenciado", ["zh-cn"] = "沉默期间无法使用祝福之力", ["ja"] = "沈黙中は加護を使えません", ["vi"] = "Không thể dùng quyền năng khi đang bị câm lặng", ["cz"] = "Během umlčení nelze použít sílu" },
            [RoarSkillBlocked] = new Dictionary<string, string> { ["ko"] = "침묵 중에는 액티브 스킬을 쓸 수 없습니다", ["en"] = "You cannot use active skills while silenced", ["ru"] = "Во время немоты активные навыки недоступны", ["de"] = "Im Schweigen sind aktive Fähigkeiten gesperrt", ["pt_BR"] = "Habilidades ativas bloqueadas enquanto silenciado", ["zh-cn"] = "沉默期间无法使用主动技能", ["ja"] = "沈黙中はアクティブスキルを使えません", ["vi"] = "Không thể dùng kỹ năng chủ động khi đang bị câm lặng", ["cz"] = "Během umlčení nelze používat aktivní dovednosti" },
            [KnockWarn] = new Dictionary<string, string> { ["ko"] = "충격파로 모두 바깥 링으로 밀려납니다!", ["en"] = "A shockwave pushes everyone to the outer ring!", ["ru"] = "Ударная волна отбрасывает всех на внешнее кольцо!", ["de"] = "Eine Schockwelle stößt alle auf den äußeren Ring!", ["pt_BR"] = "Uma onda de choque empurra todos para o anel externo!", ["zh-cn"] = "冲击波将所有人推向外圈!", ["ja"] = "衝撃波で全員が外側のリングへ押し出されます!", ["vi"] = "Sóng xung kích đẩy mọi người ra vòng ngoài!", ["cz"] = "Rázová vlna odhodí všechny na vnější prstenec!" },
            [PathHint] = new Dictionary<string, string> { ["ko"] = "용암에 떨어졌습니다! 빛나는 계단으로 올라가세요", ["en"] = "You fell into the lava! Climb the glowing stairs", ["ru"] = "Вы упали в лаву! Поднимайтесь по светящимся ступеням", ["de"] = "Ihr seid in die Lava gefallen! Steigt die leuchtenden Stufen hinauf", ["pt_BR"] = "Você caiu na lava! Suba pelos degraus brilhantes", ["zh-cn"] = "你掉进了岩浆!沿着发光的台阶爬上去", ["ja"] = "溶岩に落ちました!光る階段で登ってください", ["vi"] = "Bạn đã rơi vào dung nham! Hãy leo lên bậc thang phát sáng", ["cz"] = "Spadli jste do lávy! Vylezte po zářících schodech" },
            [PathHintFloor] = new Dictionary<string, string> { ["ko"] = "용암에 떨어졌습니다! 가까운 외곽 계단으로 올라가세요", ["en"] = "You fell into the lava! Climb the nearest outer stairs", ["ru"] = "Вы упали в лаву! Поднимайтесь по ближайшей внешней лестнице", ["de"] = "Ihr seid in die Lava gefallen! Steigt die nächste Außentreppe hinauf", ["pt_BR"] = "Você caiu na lava! Suba pela escada externa mais próxima", ["zh-cn"] = "你掉进了岩浆!沿着最近的外圈台阶爬上去", ["ja"] = "溶岩に落ちました!近くの外周の階段を登ってください", ["vi"] = "Bạn đã rơi vào dung nham! Hãy leo lên cầu thang ngoài gần nhất", ["cz"] = "Spadli jste do lávy! Vylezte po nejbližších vnějších schodech" },
        };
    }
}
