/*
 * Returns localized text for the rift guide stone and the prompts around it. A caller passes a
 * string key and gets back text in the current game language. Get asks RiftStartTexts first, then
 * looks in Table, which maps each text key to a dictionary of language code to text. If neither
 * source knows the key, Get returns the key itself. Has answers whether either source knows a key,
 * without fetching any text. Keys for the per-tier boss guides are not constants; TierKey builds
 * them from a tier id.
 */
using System.Collections.Generic;

namespace Rift.Util;

// 균열 공략 석판 텍스트 - 키로 등록하고 현재 게임 언어를 따른다. 낯선 언어는 영어로.
internal static class RiftGuideTexts
{
    /// <summary>
    /// Key for the stone's display name. The string value must match the outer key in Table
    /// exactly, character for character, because the dictionaries use the default ordinal,
    /// case-sensitive comparison. A constant and a table key that differ only in case or spacing
    /// would never meet, and Get would return the raw key instead of text. Its entry is a short
    /// noun phrase in each language, not a multi-line body.
    /// </summary>
    internal const string StoneName = "rift_guide_stone_name";

    /// <summary>
    /// Key for a two-line text: a bracketed heading, a newline, then one bullet about standing
    /// within 10 m. The heading line is the same string that DuoHeader returns in every language. A
    /// screen that shows both DuoHeader and this text will print the heading twice.
    /// </summary>
    internal const string DuoTips = "rift_guide_duo";
    /// <summary>
    /// Key for a single bullet line starting with "- ", with no heading and no trailing newline.
    /// Callers that stack it under another text must insert the line break themselves. Every
    /// language keeps the same numbers (two seals, 3 s), so if one changes, all nine strings need
    /// the same edit.
    /// </summary>
    internal const string DuoTwinSeals = "rift_guide_duo_twinseals";
    /// <summary>
    /// Key for one bullet line, in the same shape as DuoTwinSeals: a leading "- ", no heading, no
    /// trailing newline. Each translation keeps both role names (red for attack, blue for defence)
    /// and both prohibitions, so the lines stay matched across languages.
    /// </summary>
    internal const string DuoRoleSwap = "rift_guide_duo_roleswap";
    /// <summary>
    /// Key for the bracketed heading alone, with no newline. Code that appends bullet texts such as
    /// DuoTwinSeals or DuoChain after it must add a "\n" separator, or the first bullet runs onto
    /// the heading line.
    /// </summary>
    internal const string DuoHeader = "rift_guide_duo_header";
    /// <summary>
    /// Key for a single bullet line with no heading. The text describes passing the ember by
    /// lighting the partner's totem. Like the other duo bullets, it carries no line break of its
    /// own.
    /// </summary>
    internal const string DuoEmber = "rift_guide_duo_ember";
    /// <summary>
    /// Key for a single bullet line that names Yagluth, the same boss named in the heading of the
    /// rift_guide_plains entry. When a boss name is renamed, edit both entries in every language so
    /// the guide and the duo tip agree.
    /// </summary>
    internal const string DuoChain = "rift_guide_duo_chain";

    /// <summary>
    /// Key for a two-part text: a bracketed heading, a newline, then a paragraph. The paragraph
    /// names Shift + E for repair and plain E for reading. These key hints are text only; nothing
    /// in this class binds them to input. If the input handling changes, all nine strings must be
    /// edited by hand.
    /// </summary>
    internal const string Repair = "rift_guide_repair";
    /// <summary>
    /// Key for a short verb phrase in each language, suited to a hover or action label rather than
    /// a body text.
    /// </summary>
    internal const string RepairHover = "rift_guide_repair_hover";

    /// <summary>
    /// Key for a short label offering to give up or end the rift. Most translations join the two
    /// actions with " / ".
    /// </summary>
    internal const string AbandonHover = "rift_guide_abandon_hover";

    /// <summary>
    /// Key for the long spectating explanation: a heading that limits it to event and two-player
    /// rifts, a newline, then one paragraph. The paragraph covers the arrow and click controls,
    /// mouse and wheel, Alt+X to stop, respawning at the original bed, and no rewards or record
    /// while spectating.
    /// </summary>
    internal const string SpectateGuide = "rift_guide_spectate";
    /// <summary>
    /// Key for a one-line summary of the SpectateGuide rules. It repeats the rift types, the
    /// target-switch controls, the bed respawn and the reward exclusion, but not Alt+X. A change to
    /// those rules must be made in both entries to keep them consistent.
    /// </summary>
    internal const string SpectateHover = "rift_guide_spectate_hover";

    /// <summary>
    /// Key for the message after a repair, a full sentence with final punctuation in each language.
    /// It is the counterpart of RepairNone.
    /// </summary>
    internal const string RepairDone = "rift_guide_repair_done";
    /// <summary>
    /// Key for the message when nothing needs repair, a full sentence in each language, paired with
    /// RepairDone.
    /// </summary>
    internal const string RepairNone = "rift_guide_repair_none";
    /// <summary>
    /// This and the next two keys use the "rift_start_" prefix and have no entry in Table. Get
    /// therefore returns text for them only if RiftStartTexts.TryGet succeeds, and otherwise
    /// returns the key string itself. Has is true for them only when RiftStartTexts.Has is.
    /// </summary>
    internal const string StartWaitHint = "rift_start_wait_hint";
    /// <summary>
    /// Resolved only through RiftStartTexts, as described above. With no entry in either source,
    /// callers receive the literal "rift_start_monsters_left".
    /// </summary>
    internal const string StartMonstersLeft = "rift_start_monsters_left";
    /// <summary>
    /// Resolved only through RiftStartTexts, like the other "rift_start_" keys.
    /// </summary>
    internal const string StartHover = "rift_start_hover";

    /// <summary>
    /// The four "rift_force_" keys are absent from Table too. Get and Has reach them only through
    /// RiftStartTexts, and an unmatched lookup yields the key string itself rather than null.
    /// </summary>
    internal const string ForceWarn = "rift_force_warn";
    /// <summary>
    /// Absent from Table; Get resolves it only through RiftStartTexts, else it returns the key.
    /// </summary>
    internal const string ForceDone = "rift_force_done";
    /// <summary>
    /// Absent from Table; Get resolves it only through RiftStartTexts, else it returns the key.
    /// </summary>
    internal const string ForceWavesLeft = "rift_force_waves_left";
    /// <summary>
    /// Absent from Table; Get resolves it only through RiftStartTexts, else it returns the key.
    /// </summary>
    internal const string ForceBoss = "rift_force_boss";

    /// <summary>
    /// Builds a guide key by prefixing the tier id, with no validation or case change. For example,
    /// "swamp" gives "rift_guide_swamp", which Table holds. "Swamp" gives "rift_guide_Swamp", which
    /// it does not, because the comparison is case-sensitive. A null id concatenates as empty and
    /// gives "rift_guide_". The prefix is shared with the fixed keys, so "duo" gives the DuoTips
    /// key and "repair" the Repair key.
    /// </summary>
    internal static string TierKey(string tierId) => "rift_guide_" + tierId;

    /// <summary>
    /// True when Table has the key or RiftStartTexts reports it. Because this is a logical OR, the
    /// order of the two checks never changes the answer. It only means RiftStartTexts is not
    /// consulted when Table already matches. Dictionary.ContainsKey throws on a null key, so
    /// callers must not pass null. Use Has before Get to tell a real text from the key echoed back
    /// as a fallback.
    /// </summary>
    internal static bool Has(string key) => Table.ContainsKey(key) || RiftStartTexts.Has(key);

    /// <summary>
    /// Resolves a key in three steps: RiftStartTexts, then Table with the current language, then
    /// English within that entry. If the key is in neither source, the key itself comes back.
    /// Example: with CurrentCode "de", StoneName gives "Riss-Leitstein". With "fr", which no entry
    /// holds, it gives "Rift Guide Stone". An unknown key "abc" gives "abc".
    /// </summary>
    internal static string Get(string key)
    {
        // RiftStartTexts is asked first, so its text takes precedence over Table for any key both
        // sources hold. Has checks the sources in the opposite order, but that does not matter for
        // a yes/no answer.
        if (RiftStartTexts.TryGet(key, out var startText))
        {
            // The text from RiftStartTexts is returned as it stands. No language fallback from
            // this class applies to it, so any per-language choice for these keys is made inside
            // RiftStartTexts.
            return startText;
        }

        // A key missing from Table ends here. The outer lookup uses the same ordinal,
        // case-sensitive comparison as Has, so a key in the wrong case lands here even if an entry
        // with the right spelling exists.
        if (!Table.TryGetValue(key, out var t))
        {
            // The key is returned instead of null or an exception, so a lookup from this path
            // never yields null. A missing entry shows up on screen as its raw key, which makes it
            // easy to spot while testing.
            return key;
        }

        // The language code is matched exactly, and the codes mix styles: "zh-cn" uses a hyphen,
        // "pt_BR" an underscore and capitals. CurrentCode must produce these same spellings, and
        // must not be null, because TryGetValue throws on a null key. Any other code falls back to
        // t["en"]. That indexer throws KeyNotFoundException if an entry lacks "en", so every new
        // entry needs an English string.
        return t.TryGetValue(GameLanguage.CurrentCode, out var text) ? text : t["en"];
    }

    /// <summary>
    /// Each outer key is a text key, and its value maps language codes (ko, en, ru, de, pt_BR,
    /// zh-cn, ja, vi, cz) to text; every entry shown has all nine. The entries use indexer
    /// initializers, so a repeated outer or inner key overwrites the earlier value silently instead
    /// of throwing. The outer keys repeat the constants' values as literals, so renaming a
    /// constant's value means editing its literal here too. Five entries are reached only through
    /// TierKey: meadows, blackforest, swamp, mountain and plains.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table = new()
    {
        ["rift_guide_stone_name"] = new()
        {
            ["ko"] = "균열 공략 비석",
            ["en"] = "Rift Guide Stone",
            ["ru"] = "Камень-подсказка Разлома",
            ["de"] = "Riss-Leitstein",
            ["pt_BR"] = "Pedra-guia da Fenda",
            ["zh-cn"] = "裂隙攻略石碑",
            ["ja"] = "亀裂の攻略碑",
            ["vi"] = "Bia hướng dẫn Khe nứt",
            ["cz"] = "Průvodní kámen trhliny",
        },
        ["rift_guide_meadows"] = new()
        {
            ["ko"] = "[에이크쉬르 공략]\n" +
                     "- 75% 붉은 바닥 파동: 파동이 발밑을 지날 때 점프하세요.\n" +
                     "- 50% 위아래 파동: 붉은 바닥 파동은 점프, 머리 높이의 푸른 파동은 앉기 또는 구르기로 피하세요(점프하면 맞습니다).\n" +
                     "- 25% 뇌우: 발밑과 주변에 룬 원이 차오르면 번개가 떨어지기 전에 원 밖으로 나가세요.\n" +
                     "- 보스에게 가까이 붙어 있을수록 스킬 피해가 줄어듭니다.",

            ["en"] = "[Eikthyr Guide]\n" +
                     "- 75% red floor wave: jump as the wave passes under you.\n" +
                     "- 50% up/down waves: jump over the red floor wave; crouch or roll under the blue head-height wave (jumping gets you hit).\n" +
                     "- 25% thunderstorm: when rune circles fill under and around you, step out before the lightning strikes.\n" +
                     "- Skill damage is lower the closer you stay to the boss.",

            ["ru"] = "[Тактика: Эйктюр]\n" +
                     "- 75% красная волна по земле: прыгайте, когда она проходит под вами.\n" +
                     "- 50% верхние/нижние волны: красную волну по земле перепрыгивайте, синюю на уровне головы пропускайте приседанием или перекатом (прыжок — попадание).\n" +
                     "- 25% гроза: когда под вами и рядом заполняются рунные круги, выйдите из них до удара молнии.\n" +
                     "- Чем ближе вы к боссу, тем меньше урон от умений.",

            ["de"] = "[Eikthyr-Taktik]\n" +
                     "- 75% rote Bodenwelle: Springe, wenn die Welle unter dir durchläuft.\n" +
                     "- 50% obere/untere Wellen: Über die rote Bodenwelle springen, unter der blauen Welle auf Kopfhöhe ducken oder rollen (Springen = Treffer).\n" +
                     "- 25% Gewitter: Wenn sich Runenkreise unter und um dich füllen, verlasse sie vor dem Blitzeinschlag.\n" +
                     "- Je näher du am Boss bleibst, desto weniger Fähigkeitsschaden.",

            ["pt_BR"] = "[Guia: Eikthyr]\n" +
                        "- 75% onda vermelha no chão: pule quando a onda passar por baixo de você.\n" +
                        "- 50% ondas alta/baixa: pule a onda vermelha do chão; agache ou role sob a onda azul na altura da cabeça (pular faz você ser atingido).\n" +
                        "- 25% tempestade: quando círculos rúnicos se encherem sob você e ao redor, saia antes do raio cair.\n" +
                        "- Quanto mais perto do chefe, menor o dano das habilidades.",

            ["zh-cn"] = "[艾克休尔攻略]\n" +
                        "- 75% 红色地面波:波经过脚下时跳跃。\n" +
                        "- 50% 上下波:红色地面波用跳跃躲避,头部高度的蓝色波用蹲下或翻滚躲避(跳跃会被击中)。\n" +
                        "- 25% 雷暴:脚下和周围的符文圈充满时,在雷击落下前离开圆圈。\n" +
                        "- 离首领越近,技能伤害越低。",

            ["ja"] = "[エイクスュル攻略]\n" +
                     "- 75% 赤い床の波動:足元を通る瞬間にジャンプ。\n" +
                     "- 50% 上下の波動:赤い床の波動はジャンプ、頭の高さの青い波動はしゃがむかローリングで回避(ジャンプすると当たります)。\n" +
                     "- 25% 雷雨:足元や周囲のルーン円が満ちたら、落雷の前に円の外へ。\n" +
                     "- ボスに近いほどスキルのダメージが減ります。",

            ["vi"] = "[Hướng dẫn Eikthyr]\n" +
                     "- 75% sóng đỏ mặt đất: nhảy khi sóng đi qua chân.\n" +
                     "- 50% sóng trên/dưới: nhảy qua sóng đỏ mặt đất; ngồi hoặc lăn dưới sóng xanh ngang đầu (nhảy sẽ bị trúng).\n" +
                     "- 25% giông sét: khi vòng rune dưới chân và xung quanh đầy lên, ra khỏi vòng trước khi sét đánh.\n" +
                     "- Càng đứng gần trùm, sát thương kỹ năng càng giảm.",

            ["cz"] = "[Taktika: Eikthyr]\n" +
                     "- 75 % rudá vlna po zemi: skoč, když pod tebou projde.\n" +
                     "- 50 % horní/dolní vlny: rudou vlnu po zemi přeskoč, pod modrou vlnou ve výšce hlavy se skrč nebo se odkul (skok = zásah).\n" +
                     "- 25 % bouře: když se pod tebou a kolem naplní runové kruhy, vyjdi z nich před úderem blesku.\n" +
                     "- Čím blíže jsi u bosse, tím menší poškození schopností.",
        },
        ["rift_guide_blackforest"] = new()
        {
            ["ko"] = "[엘더 공략]\n" +
                     "- 75%/50% 땅 폭발: 엘더와 각 플레이어 발밑에 원이 생깁니다. 원이 다 차오르기 전에 밖으로 나가세요.\n" +
                     "- 가시 덩굴 추격: 엘더에게서 8m 이상 떨어져 있으면 뿌리 덩굴이 쫓아옵니다. 계속 움직이다가 발밑에 원이 생기면 바로 벗어나세요. 엘더 곁에 붙어 있으면 덩굴이 오지 않습니다.\n" +
                     "- 보스에게 가까이 붙어 있을수록 스킬 피해가 줄어듭니다.",

            ["en"] = "[The Elder Guide]\n" +
                     "- 75%/50% ground eruption: circles appear under the Elder and each player. Get out before they fill up.\n" +
                     "- Thorn vines: if you are 8 m or more from the Elder, root vines chase you. Keep moving and step out as soon as a circle appears under you. Staying next to the Elder stops the vines.\n" +
                     "- Skill damage is lower the closer you stay to the boss.",

            ["ru"] = "[Тактика: Древний]\n" +
                     "- 75%/50% извержение земли: под Древним и каждым игроком появляются круги. Выйдите до того, как они заполнятся.\n" +
                     "- Терновые лозы: если вы в 8 м и дальше от Древнего, корни преследуют вас. Двигайтесь и сразу выходите, когда под вами появится круг. Рядом с Древним лозы не нападают.\n" +
                     "- Чем ближе вы к боссу, тем меньше урон от умений.",

            ["de"] = "[Der Älteste – Taktik]\n" +
                     "- 75%/50% Erdausbruch: Unter dem Ältesten und jedem Spieler erscheinen Kreise. Verlasse sie, bevor sie sich füllen.\n" +
                     "- Dornenranken: Bist du 8 m oder weiter vom Ältesten entfernt, jagen dich Wurzelranken. Bleib in Bewegung und verlasse sofort den Kreis unter dir. Nah am Ältesten kommen keine Ranken.\n" +
                     "- Je näher du am Boss bleibst, desto weniger Fähigkeitsschaden.",

            ["pt_BR"] = "[Guia: O Ancião]\n" +
                        "- 75%/50% erupção do solo: círculos surgem sob o Ancião e cada jogador. Saia antes de encherem.\n" +
                        "- Vinhas de espinhos: a 8 m ou mais do Ancião, vinhas de raízes perseguem você. Continue se movendo e saia assim que um círculo surgir sob você. Perto do Ancião as vinhas não vêm.\n" +
                        "- Quanto mais perto do chefe, menor o dano das habilidades.",

            ["zh-cn"] = "[古树攻略]\n" +
                        "- 75%/50% 地面爆发:古树和每名玩家脚下出现圆圈,在充满前离开。\n" +
                        "- 荆棘藤蔓追击:距离古树8米以上时,根藤会追击你。保持移动,脚下出现圆圈时立刻离开。贴近古树则不会出现藤蔓。\n" +
                        "- 离首领越近,技能伤害越低。",

            ["ja"] = "[エルダー攻略]\n" +
                     "- 75%/50% 大地の噴出:エルダーと各プレイヤーの足元に円が出ます。満ちる前に外へ。\n" +
                     "- 茨のつる追跡:エルダーから8m以上離れると根のつるが追ってきます。動き続け、足元に円が出たらすぐ離れてください。エルダーのそばにいればつるは来ません。\n" +
                     "- ボスに近いほどスキルのダメージが減ります。",

            ["vi"] = "[Hướng dẫn Trưởng Lão]\n" +
                     "- 75%/50% đất phun trào: vòng tròn xuất hiện dưới Trưởng Lão và mỗi người chơi. Ra ngoài trước khi vòng đầy.\n" +
                     "- Dây gai truy đuổi: cách Trưởng Lão từ 8 m trở lên thì rễ gai sẽ đuổi theo. Cứ di chuyển và rời ngay khi vòng xuất hiện dưới chân. Đứng sát Trưởng Lão thì dây gai không đến.\n" +
                     "- Càng đứng gần trùm, sát thương kỹ năng càng giảm.",

            ["cz"] = "[Taktika: Starší]\n" +
                     "- 75 %/50 % výbuch země: pod Starším a každým hráčem se objeví kruhy. Opusť je, než se naplní.\n" +
                     "- Trnité šlahouny: jsi-li 8 m a dál od Staršího, pronásledují tě kořeny. Pohybuj se a hned vyjdi z kruhu, který se pod tebou objeví. U Staršího šlahouny nepřijdou.\n" +
                     "- Čím blíže jsi u bosse, tím menší poškození schopností.",
        },
        ["rift_guide_swamp"] = new()
        {
            ["ko"] = "[본매스 공략]\n" +
                     "- 80~60% 독 항아리 의식: 본매스가 보호막(피해 80% 감소)을 두르고 머리 위에 항아리를 설치합니다. 보라 웅덩이에 2초 서 있으면 차오르고, 화살표를 따라 거대 항아리에 부으세요. 다 채우면 둘레 발판을 모두 동시에 밟아 항아리를 날리면 보호막이 깨지고 본매스가 25초 기절합니다. 첫 의식에서만, 남은 10초가 되면 항아리가 독 폭탄으로 변하고, 동료와 닿으면 폭탄이 옮겨붙습니다(같은 시간). 터질 때 보유자가 많을수록 각자 받는 피해가 줄어듭니다(혼자 50%, 전원이면 10%). 원래 항아리를 비우면 폭탄은 모두 해제됩니다.\n" +
                     "- 초록 독 웅덩이는 독 피해와 감속을 줍니다.\n" +
                     "- 59% 이하 3페이즈: 세 가지 패턴을 한 바퀴 돌고 나면 본매스가 15초 동안 지쳐 공격을 멈춥니다(지금 공격). 25% 이하에서는 패턴이 거세지고 휴식이 10초로 줄어듭니다.\n" +
                     "  · 독 숨결: 솟아오른 뼈 바위 뒤(본매스 반대편, 바닥의 청록 그림자)에 숨으세요. 세 번 터집니다.\n" +
                     "  · 독 늪 범람: 바닥이 독 늪으로 차오릅니다. 뼈 계단 위로 뛰어오르세요(광폭이면 꼭대기 2칸).\n" +
                     "  · 뼈 줄넘기: 회전하는 뼈 막대가 발밑을 지날 때 점프하세요(딸깍 소리가 신호). 막대가 멈추면 뼈 가시 띠 사이로 피하세요.\n" +
                     "- 3페이즈부터는 3패턴을 한 바퀴 마칠 때마다 독 항아리 의식이 다시 시작되고, 의식이 끝나면 다시 3패턴 한 바퀴를 돌며 보스가 쓰러질 때까지 번갈아 반복됩니다. 반복 의식 중에는 보스 체력이 2% 아래로 내려가지 않으니 의식을 끝내야 합니다.\n" +
                     "- 포자 구체: 본매스에게서 8m 이상 떨어져 있으면 구체가 날아옵니다. 바닥의 착탄 표시 밖으로 나가거나 본매스 곁에 붙으세요.\n" +
                     "- 보스에게 가까이 붙어 있을수록 스킬 피해가 줄어듭니다.\n" +
                     "- 1페이즈: 30초마다 늪 하수인(블롭 엘리트)이 소환됩니다.\n" +
                     "- 2페이즈: 의식이 시작될 때 흉물(Abomination) 1마리가 소환되며, 파티 인원이 늘수록 더 강해집니다.",

            ["en"] = "[Bonemass Guide]\n" +
                     "- 80-60% Poison Jar Ritual: Bonemass raises a shield (80% less damage) and places a jar above a player's head. Stand in a purple pool for 2 s to fill it, then follow the arrow and pour it into the giant jar. Once it is full, everyone must step on the plates around it at the same time to launch the jar: the shield breaks and Bonemass is stunned for 25 s. Only in the first ritual, with 10 s left a jar turns into a poison bomb that spreads to allies on touch (same timer). When it bursts, the more carriers there are, the less each takes (50% alone, 10% when everyone carries it). Emptying the original jar defuses every bomb.\n" +
                     "- Green poison pools poison and slow you.\n" +
                     "- Phase 3 (59% and below): after each round of three patterns Bonemass is exhausted and stops attacking for 15 s (attack now). Below 25% the patterns get fiercer and the rest shrinks to 10 s.\n" +
                     "  · Poison breath: hide behind a risen bone rock (opposite side from Bonemass, in the teal shadow on the floor). It blasts three times.\n" +
                     "  · Poison flood: the floor fills with poison. Jump onto a bone stair (the top 2nd step when enraged).\n" +
                     "  · Bone rope: jump when the spinning bone bar passes your feet (the click is the cue). When it stops, dodge between the bone spike lanes.\n" +
                     "- From phase 3 on, after every full round of three patterns the Poison Jar Ritual starts again, then another round of three patterns, alternating until the boss dies. During a repeated ritual Bonemass cannot drop below 2% HP, so the ritual must be completed.\n" +
                     "- Spore orbs: if you are 8 m or more from Bonemass, orbs are lobbed at you. Leave the impact marker on the ground or stay close to Bonemass.\n" +
                     "- Skill damage is lower the closer you stay to the boss.\n" +
                     "- Phase 1: a swamp minion (Blob Elite) is summoned every 30 s.\n" +
                     "- Phase 2: one Abomination is summoned when the ritual begins, and it grows stronger with every extra party member.",

            ["ru"] = "[Тактика: Костемас]\n" +
                     "- 80–60% ритуал ядовитых кувшинов: Костемас накрывает себя щитом (урон снижен на 80%) и ставит кувшин над головой игрока. Постойте 2 с в фиолетовой луже, чтобы наполнить его, и по стрелке вылейте в гигантский кувшин. Когда он полон, все одновременно встаньте на плиты вокруг него, чтобы запустить кувшин: щит разобьётся, а Костемас будет оглушён на 25 с. Только в первом ритуале: за 10 с до конца кувшин становится ядовитой бомбой, которая переходит на союзников при касании (общий таймер). При взрыве чем больше носителей, тем меньше урон каждому (в одиночку 50%, если несут все — 10%). Если опустошить исходный кувшин, все бомбы обезвреживаются.\n" +
                     "- Зелёные ядовитые лужи отравляют и замедляют.\n" +
                     "- Фаза 3 (59% и ниже): после каждого круга из трёх атак Костемас выдыхается и на 15 с прекращает атаки (атакуйте!). Ниже 25% атаки яростнее, отдых сокращается до 10 с.\n" +
                     "  · Ядовитое дыхание: спрячьтесь за выросшей костяной скалой (с противоположной от Костемаса стороны, в бирюзовой тени на полу). Три выброса.\n" +
                     "  · Ядовитый потоп: пол заполняется ядом. Запрыгните на костяную лестницу (при ярости — на верхнюю 2-ю ступень).\n" +
                     "  · Костяная скакалка: прыгайте, когда вращающаяся кость проходит под ногами (сигнал — щелчок). Когда она остановится, уходите между полосами шипов.\n" +
                     "- С фазы 3 после каждого круга из трёх атак ритуал кувшинов начинается снова, затем снова круг из трёх атак — так по очереди до смерти босса. Во время повторного ритуала здоровье Костемаса не опускается ниже 2%, поэтому ритуал нужно завершить.\n" +
                     "- Споровые сферы: если вы в 8 м и дальше от Костемаса, в вас летят сферы. Выйдите из метки падения или держитесь рядом с Костемасом.\n" +
                     "- Чем ближе вы к боссу, тем меньше урон от умений.\n" +
                     "- Фаза 1: каждые 30 с призывается болотный слуга (Элитный слизень).\n" +
                     "- Фаза 2: когда начинается ритуал, призывается один Мерзость (Abomination); чем больше игроков в группе, тем он сильнее.",

            ["de"] = "[Bonemass-Taktik]\n" +
                     "- 80–60% Giftkrug-Ritual: Bonemass legt einen Schild an (80% weniger Schaden) und setzt einen Krug über den Kopf eines Spielers. Steh 2 s in einer lila Pfütze, um ihn zu füllen, und gieße ihn dem Pfeil folgend in den Riesenkrug. Ist er voll, müssen alle gleichzeitig auf die Platten um ihn herum treten, um den Krug zu schleudern: Der Schild zerbricht und Bonemass ist 25 s betäubt. Nur im ersten Ritual: Bei noch 10 s wird ein Krug zur Giftbombe, die bei Berührung auf Verbündete überspringt (gleiche Zeit). Beim Platzen nimmt jeder Träger umso weniger Schaden, je mehr Träger es gibt (allein 50%, bei allen 10%). Leert man den ursprünglichen Krug, werden alle Bomben entschärft.\n" +
                     "- Grüne Giftpfützen vergiften und verlangsamen.\n" +
                     "- Phase 3 (ab 59% abwärts): nach jeder Runde aus drei Mustern ist Bonemass erschöpft und greift 15 s lang nicht an (jetzt angreifen). Unter 25% werden die Muster heftiger, die Pause schrumpft auf 10 s.\n" +
                     "  · Giftatem: versteck dich hinter einem aufgetauchten Knochenfelsen (abgewandt von Bonemass, im türkisen Schatten am Boden). Er kommt dreimal.\n" +
                     "  · Giftflut: der Boden füllt sich mit Gift. Spring auf eine Knochentreppe (bei Wut auf die oberste 2. Stufe).\n" +
                     "  · Knochenseil: spring, wenn der rotierende Knochenbalken unter deinen Füßen durchläuft (das Klicken ist das Signal). Steht er still, weiche zwischen den Knochenstachel-Bahnen aus.\n" +
                     "- Ab Phase 3 beginnt nach jeder Runde aus drei Mustern das Giftkrug-Ritual erneut, danach wieder eine Runde aus drei Mustern – abwechselnd, bis der Boss fällt. Während eines wiederholten Rituals fällt Bonemass nicht unter 2% HP, das Ritual muss also abgeschlossen werden.\n" +
                     "- Sporenkugeln: Bist du 8 m oder weiter von Bonemass entfernt, fliegen Kugeln auf dich zu. Verlasse die Einschlagsmarkierung oder bleib nah an Bonemass.\n" +
                     "- Je näher du am Boss bleibst, desto weniger Fähigkeitsschaden.\n" +
                     "- Phase 1: Alle 30 s wird ein Sumpfdiener (Elite-Blob) beschworen.\n" +
                     "- Phase 2: Wenn das Ritual beginnt, wird eine Abscheulichkeit (Abomination) beschworen; sie wird mit jedem weiteren Gruppenmitglied stärker.",

            ["pt_BR"] = "[Guia: Bonemass]\n" +
                        "- 80–60% Ritual dos Jarros de Veneno: Bonemass ergue um escudo (80% menos dano) e coloca um jarro sobre a cabeça de um jogador. Fique 2 s em uma poça roxa para enchê-lo e despeje no jarro gigante seguindo a seta. Quando estiver cheio, todos devem pisar ao mesmo tempo nas placas ao redor para lançar o jarro: o escudo quebra e Bonemass fica atordoado por 25 s. Só no primeiro ritual: com 10 s restantes, o jarro vira uma bomba de veneno que passa para aliados ao toque (mesmo tempo). Ao explodir, quanto mais portadores, menos dano cada um recebe (50% sozinho, 10% se todos carregam). Esvaziar o jarro original desarma todas as bombas.\n" +
                        "- Poças verdes de veneno envenenam e deixam lento.\n" +
                        "- Fase 3 (59% ou menos): ao fim de cada rodada de três padrões, Bonemass se cansa e para de atacar por 15 s (ataque agora). Abaixo de 25% os padrões ficam mais ferozes e o descanso cai para 10 s.\n" +
                        "  · Sopro venenoso: esconda-se atrás de uma rocha de ossos que surgiu (lado oposto a Bonemass, na sombra azul-turquesa do chão). Ele estoura três vezes.\n" +
                        "  · Enchente venenosa: o chão se enche de veneno. Pule numa escada de ossos (enfurecido, até o 2º degrau do topo).\n" +
                        "  · Corda de ossos: pule quando a barra de ossos giratória passar pelos seus pés (o clique é o sinal). Quando parar, desvie entre as faixas de espinhos.\n" +
                        "- A partir da fase 3, depois de cada rodada de três padrões o Ritual dos Jarros de Veneno recomeça, seguido de outra rodada de três padrões, alternando até o chefe cair. Durante um ritual repetido, Bonemass não cai abaixo de 2% de vida, então é preciso concluir o ritual.\n" +
                        "- Orbes de esporos: a 8 m ou mais de Bonemass, orbes são lançados em você. Saia da marca de impacto ou fique perto de Bonemass.\n" +
                        "- Quanto mais perto do chefe, menor o dano das habilidades.\n" +
                        "- Fase 1: um servo do pântano (Blob Elite) é invocado a cada 30 s.\n" +
                        "- Fase 2: quando o ritual começa, uma Abominação (Abomination) é invocada e fica mais forte a cada membro extra do grupo.",

            ["zh-cn"] = "[骨块攻略]\n" +
                        "- 80~60% 毒罐仪式:骨块会披上护盾(受到的伤害降低80%),并在玩家头顶放置罐子。在紫色水洼里站2秒就会装满,然后跟着箭头倒进巨型毒罐。装满后,所有人同时踩上罐子周围的踏板把罐子发射出去,护盾就会破碎,骨块眩晕25秒。仅在第一次仪式中,剩余10秒时罐子会变成毒炸弹,接触队友就会传给对方(时间共用)。爆炸时携带者越多,每人受到的伤害越少(单人50%,全员携带则为10%)。倒空原来的罐子,所有炸弹都会解除。\n" +
                        "- 绿色毒池会造成中毒并减速。\n" +
                        "- 59%以下第三阶段:每打完一轮三种招式,骨块会精疲力尽并停止攻击15秒(趁机攻击)。25%以下招式更猛烈,休息缩短为10秒。\n" +
                        "  · 毒息:躲到升起的骨岩后面(骨块的另一侧,地面青色阴影内)。会连续喷发三次。\n" +
                        "  · 毒沼泛滥:地面会被毒沼淹没。跳上骨阶梯(狂暴时要到顶端第2级)。\n" +
                        "  · 骨绳:旋转的骨棒扫过脚下时跳起(咔哒声是信号)。骨棒停下后,躲进骨刺带之间的空隙。\n" +
                        "- 从第三阶段起,每打完一轮三种招式,毒罐仪式会重新开始,仪式结束后再打一轮三种招式,如此交替直到首领倒下。重复的仪式期间骨块的生命值不会低于2%,必须完成仪式。\n" +
                        "- 孢子球:距离骨块8米以上时会被孢子球攻击。离开地面的落点标记,或贴近骨块。\n" +
                        "- 离首领越近,技能伤害越低。\n" +
                        "- 第一阶段:每30秒召唤一只沼泽仆从(精英软泥怪)。\n" +
                        "- 第二阶段:仪式开始时召唤一只憎恶(Abomination),队伍每多一人它就更强。",

            ["ja"] = "[ボーンマス攻略]\n" +
                     "- 80~60% 毒壺の儀式:ボーンマスが盾(ダメージ80%減少)をまとい、頭上に壺を設置します。紫の水たまりに2秒立つと満たされるので、矢印に従って巨大壺に注いでください。満タンになったら、壺の周りの足場を全員で同時に踏んで壺を発射すると盾が砕け、ボーンマスが25秒気絶します。最初の儀式のみ、残り10秒になると壺は毒爆弾に変わり、仲間に触れると移ります(同じ時間)。爆発時は所持者が多いほど各自のダメージが減ります(1人なら50%、全員なら10%)。元の壺を空にすると爆弾はすべて解除されます。\n" +
                     "- 緑の毒だまりは毒と減速を受けます。\n" +
                     "- 59%以下のフェーズ3:3つのパターンを一巡するとボーンマスが疲れ果てて15秒間攻撃を止めます(今が攻撃の好機)。25%以下ではパターンが激しくなり、休息は10秒に縮みます。\n" +
                     "  · 毒の息:せり上がった骨の岩の陰(ボーンマスの反対側、床の青緑の影)に隠れてください。3回噴き出します。\n" +
                     "  · 毒沼の氾濫:床が毒沼で満たされます。骨の階段に飛び乗ってください(狂暴化中は頂上の2段目)。\n" +
                     "  · 骨の縄跳び:回転する骨の棒が足元を通る時にジャンプ(カチッという音が合図)。棒が止まったら骨の棘の帯の隙間に避けてください。\n" +
                     "- フェーズ3以降は、3つのパターンを一巡するたびに毒壺の儀式が再び始まり、終わるとまた3つのパターンを一巡し、ボスが倒れるまで交互に繰り返します。繰り返しの儀式中はボーンマスのHPが2%を下回らないため、儀式を終わらせる必要があります。\n" +
                     "- 胞子球:ボーンマスから8m以上離れると球が飛んできます。地面の着弾表示から出るか、ボーンマスのそばへ。\n" +
                     "- ボスに近いほどスキルのダメージが減ります。\n" +
                     "- フェーズ1:30秒ごとに沼の手下(ブロブエリート)が召喚されます。\n" +
                     "- フェーズ2:儀式が始まると深淵の怪物(Abomination)が1体召喚され、パーティ人数が増えるほど強くなります。",

            ["vi"] = "[Hướng dẫn Bonemass]\n" +
                     "- 80~60% nghi lễ bình độc: Bonemass khoác khiên (giảm 80% sát thương) và đặt một bình trên đầu người chơi. Đứng 2 giây trong vũng màu tím để bình đầy, rồi đi theo mũi tên và rót vào bình khổng lồ. Khi đầy, mọi người phải cùng lúc giẫm lên các bệ xung quanh để phóng bình: khiên vỡ và Bonemass choáng 25 giây. Chỉ ở nghi lễ đầu tiên, khi còn 10 giây, bình biến thành bom độc và lan sang đồng đội khi chạm (cùng thời gian). Khi nổ, càng nhiều người mang thì mỗi người chịu càng ít sát thương (một mình 50%, tất cả cùng mang 10%). Đổ bình gốc sẽ vô hiệu hóa mọi quả bom.\n" +
                     "- Vũng độc màu xanh gây trúng độc và làm chậm.\n" +
                     "- Giai đoạn 3 (từ 59% trở xuống): sau mỗi vòng ba chiêu, Bonemass kiệt sức và ngừng tấn công 15 giây (hãy tấn công). Dưới 25% chiêu thức dữ dội hơn và thời gian nghỉ còn 10 giây.\n" +
                     "  · Hơi thở độc: nấp sau tảng đá xương vừa trồi lên (phía đối diện Bonemass, trong bóng màu lam lục trên sàn). Nó phun ba lần.\n" +
                     "  · Lũ độc: sàn bị đầm độc dâng đầy. Hãy nhảy lên bậc thang xương (khi cuồng nộ phải lên bậc 2 trên cùng).\n" +
                     "  · Nhảy dây xương: nhảy khi thanh xương xoay đi qua chân (tiếng tách là tín hiệu). Khi nó dừng, hãy tránh vào khoảng trống giữa các dải gai xương.\n" +
                     "- Từ giai đoạn 3, sau mỗi vòng ba chiêu nghi lễ bình độc lại bắt đầu, rồi lại một vòng ba chiêu, luân phiên cho đến khi trùm gục ngã. Trong nghi lễ lặp lại, máu Bonemass không xuống dưới 2%, nên phải hoàn thành nghi lễ.\n" +
                     "- Quả cầu bào tử: cách Bonemass từ 8 m trở lên sẽ bị ném cầu. Ra khỏi dấu rơi trên mặt đất hoặc đứng sát Bonemass.\n" +
                     "- Càng đứng gần trùm, sát thương kỹ năng càng giảm.\n" +
                     "- Giai đoạn 1: cứ 30 giây một tay sai đầm lầy (Blob Elite) được triệu hồi.\n" +
                     "- Giai đoạn 2: khi nghi lễ bắt đầu, 1 Abomination được triệu hồi và mạnh hơn khi đội có thêm người.",

            ["cz"] = "[Taktika: Bonemass]\n" +
                     "- 80–60 % rituál jedových džbánů: Bonemass se obalí štítem (o 80 % méně poškození) a umístí džbán nad hlavu hráče. Postav se na 2 s do fialové kaluže, aby se naplnil, a podle šipky ho vylij do obřího džbánu. Když je plný, všichni musí naráz šlápnout na desky kolem něj a džbán vystřelit: štít se rozbije a Bonemass je omráčen na 25 s. Jen v prvním rituálu se při zbývajících 10 s džbán změní v jedovou bombu, která se dotykem přenese na spojence (stejný čas). Při výbuchu platí, že čím víc nosičů, tím menší poškození každý dostane (sám 50 %, když ji nesou všichni, 10 %). Vylitím původního džbánu se všechny bomby zneškodní.\n" +
                     "- Zelené jedové kaluže otráví a zpomalí.\n" +
                     "- Fáze 3 (59 % a méně): po každém kole tří vzorů je Bonemass vyčerpaný a 15 s neútočí (útočte teď). Pod 25 % jsou vzory divočejší a odpočinek se zkrátí na 10 s.\n" +
                     "  · Jedový dech: schovej se za vyrostlý kostěný balvan (na opačné straně od Bonemasse, v tyrkysovém stínu na zemi). Vybuchne třikrát.\n" +
                     "  · Jedová záplava: podlaha se zalije jedem. Naskoč na kostěné schody (při zuřivosti na horní 2. stupeň).\n" +
                     "  · Kostěné švihadlo: skoč, když otáčivá kostěná tyč projde pod nohama (cvaknutí je signál). Když se zastaví, uhni mezi pásy kostěných bodců.\n" +
                     "- Od fáze 3 se po každém kole tří vzorů znovu spustí rituál jedových džbánů, pak další kolo tří vzorů, střídavě až do pádu bosse. Při opakovaném rituálu Bonemass neklesne pod 2 % zdraví, rituál je tedy nutné dokončit.\n" +
                     "- Sporové koule: jsi-li 8 m a dál od Bonemasse, létají na tebe koule. Vyjdi ze značky dopadu nebo zůstaň u Bonemasse.\n" +
                     "- Čím blíže jsi u bosse, tím menší poškození schopností.\n" +
                     "- Fáze 1: každých 30 s je přivolán bažinný přisluhovač (Elitní blob).\n" +
                     "- Fáze 2: když začne rituál, je přivolána jedna Hnusoba (Abomination); s každým dalším členem družiny je silnější.",
        },
        ["rift_guide_mountain"] = new()
        {
            ["ko"] = "[모더 공략]\n" +
                     "- 얼음 바위 / 바닥 얼어붙음(전 페이즈): 바위가 솟으면 4초 안에 올라가세요. 바닥에 남아 있으면 2초간 얼어붙습니다.\n" +
                     "- 75% 서리 천장: 머리 위 얼음 원판이 따라오다 멈추면 그 아래에서 벗어나세요.\n" +
                     "- 50% 착지 충격파: 모더가 착지하면 근처에 솟은 얼음 바위 위로 올라가세요. 바닥에 있으면 얼어붙고 충격파에 맞습니다.\n" +
                     "- 25% 눈보라: 하늘의 원판들 사이 빈 곳으로 피하세요.\n" +
                     "- 서리 결정체: 모더가 착지해 있을 때 8m 이상 떨어져 있으면 쫓아옵니다. 모더 곁에 붙거나 따돌리세요.\n" +
                     "- 모더 등 위에 올라타면 떨쳐냅니다. 드레이크 2마리가 함께 나오며, 쓰러뜨려도 한 마리씩 15초 뒤 다시 나옵니다.",

            ["en"] = "[Moder Guide]\n" +
                     "- Ice rocks / freezing floor (all phases): when rocks rise, climb one within 4 s. Anyone left on the floor is frozen for 2 s.\n" +
                     "- 75% frost ceiling: an ice disc follows above your head; when it stops, move out from under it.\n" +
                     "- 50% landing quake: when Moder lands, climb the ice rocks that rise nearby. Staying on the floor gets you frozen and hit by the shockwave.\n" +
                     "- 25% blizzard: dodge into the gaps between the discs in the sky.\n" +
                     "- Frost seekers: while Moder is landed, orbs chase anyone 8 m or more away. Stay close to her or outrun them.\n" +
                     "- Standing on Moder's back gets you thrown off. Two Drakes join the fight; each one that falls returns 15 s later.",

            ["ru"] = "[Тактика: Модер]\n" +
                     "- Ледяные скалы / замерзающий пол (все фазы): когда скалы поднимаются, заберитесь на одну за 4 с. Оставшиеся на полу замерзают на 2 с.\n" +
                     "- 75% морозный свод: ледяной диск следует над головой; когда он остановится, выйдите из-под него.\n" +
                     "- 50% удар при приземлении: когда Модер садится, заберитесь на поднявшиеся рядом ледяные скалы. На полу вас заморозит и накроет ударной волной.\n" +
                     "- 25% буран: уходите в промежутки между дисками в небе.\n" +
                     "- Морозные искатели: пока Модер на земле, сферы преследуют тех, кто в 8 м и дальше. Держитесь рядом или уходите от них.\n" +
                     "- Стоящего на спине Модер сбрасывает. Два дрейка вступают в бой; каждый павший возвращается через 15 с.",

            ["de"] = "[Moder-Taktik]\n" +
                     "- Eisfelsen / gefrierender Boden (alle Phasen): Wenn Felsen aufsteigen, klettere innerhalb von 4 s hinauf. Wer am Boden bleibt, friert 2 s ein.\n" +
                     "- 75% Frostdecke: Eine Eisscheibe folgt über deinem Kopf; wenn sie stoppt, geh darunter weg.\n" +
                     "- 50% Landebeben: Wenn Moder landet, klettere auf die nahen Eisfelsen. Am Boden frierst du ein und wirst von der Schockwelle getroffen.\n" +
                     "- 25% Schneesturm: Weiche in die Lücken zwischen den Scheiben am Himmel aus.\n" +
                     "- Frostsucher: Solange Moder gelandet ist, jagen Kugeln jeden, der 8 m oder weiter weg ist. Bleib nah bei ihr oder lauf ihnen davon.\n" +
                     "- Wer auf Moders Rücken steht, wird abgeworfen. Zwei Drachen kämpfen mit; jeder gefallene kehrt nach 15 s zurück.",

            ["pt_BR"] = "[Guia: Moder]\n" +
                        "- Rochas de gelo / chão congelante (todas as fases): quando as rochas subirem, suba em uma em até 4 s. Quem ficar no chão congela por 2 s.\n" +
                        "- 75% teto de gelo: um disco de gelo segue acima da sua cabeça; quando parar, saia de baixo dele.\n" +
                        "- 50% impacto de pouso: quando Moder pousar, suba nas rochas de gelo que surgem por perto. No chão você congela e é atingido pela onda de choque.\n" +
                        "- 25% nevasca: desvie para os espaços entre os discos no céu.\n" +
                        "- Buscadores de gelo: com Moder pousada, orbes perseguem quem estiver a 8 m ou mais. Fique perto dela ou fuja deles.\n" +
                        "- Quem subir nas costas de Moder é arremessado. Dois Dragões entram na luta; cada um que cai volta após 15 s.",

            ["zh-cn"] = "[莫德攻略]\n" +
                        "- 冰岩 / 地面冻结(全阶段):冰岩升起后4秒内爬上去,留在地面会被冻住2秒。\n" +
                        "- 75% 寒霜天顶:头顶的冰盘会跟随你,停下后立刻离开其下方。\n" +
                        "- 50% 落地冲击:莫德落地时爬上附近升起的冰岩。留在地面会被冻住并被冲击波击中。\n" +
                        "- 25% 暴风雪:躲进空中冰盘之间的空隙。\n" +
                        "- 寒霜追踪体:莫德落地时,会追击距离8米以上的人。贴近莫德或甩开它们。\n" +
                        "- 站在莫德背上会被甩下。会有两只幼龙加入战斗,每只倒下后15秒再次出现。",

            ["ja"] = "[モーダー攻略]\n" +
                     "- 氷岩 / 床の凍結(全フェーズ):岩がせり上がったら4秒以内に登ってください。床に残ると2秒凍りつきます。\n" +
                     "- 75% 霜の天蓋:頭上の氷の円盤が追ってきます。止まったら下から抜けてください。\n" +
                     "- 50% 着地衝撃波:モーダーが着地したら近くにせり上がる氷岩へ。床にいると凍りつき衝撃波を受けます。\n" +
                     "- 25% 吹雪:空の円盤同士の隙間へ避けてください。\n" +
                     "- 霜の追跡体:モーダーの着地中、8m以上離れた人を追います。そばに寄るか振り切ってください。\n" +
                     "- モーダーの背中に乗ると振り落とされます。ドレイクが2匹加わり、倒しても1匹ずつ15秒後に再び現れます。",

            ["vi"] = "[Hướng dẫn Moder]\n" +
                     "- Đá băng / mặt đất đóng băng (mọi giai đoạn): khi đá trồi lên, leo lên trong 4 giây. Ai còn ở mặt đất sẽ bị đóng băng 2 giây.\n" +
                     "- 75% trần băng giá: đĩa băng bám theo trên đầu; khi nó dừng, hãy ra khỏi bên dưới.\n" +
                     "- 50% chấn động khi đáp: khi Moder đáp xuống, leo lên đá băng trồi gần đó. Ở mặt đất sẽ bị đóng băng và trúng sóng chấn động.\n" +
                     "- 25% bão tuyết: né vào khoảng trống giữa các đĩa trên trời.\n" +
                     "- Cầu băng truy đuổi: khi Moder đang đáp, cầu đuổi theo người ở xa từ 8 m. Đứng sát Moder hoặc chạy thoát.\n" +
                     "- Đứng trên lưng Moder sẽ bị hất văng. Hai con rồng con tham chiến; mỗi con bị hạ sẽ xuất hiện lại sau 15 giây.",

            ["cz"] = "[Taktika: Moder]\n" +
                     "- Ledové skály / zamrzající podlaha (všechny fáze): když skály vyrostou, vylez na jednu do 4 s. Kdo zůstane na zemi, na 2 s zamrzne.\n" +
                     "- 75 % mrazivý strop: nad hlavou tě sleduje ledový disk; až se zastaví, vyjdi zpod něj.\n" +
                     "- 50 % otřes při přistání: když Moder přistane, vylez na ledové skály, které vyrostou poblíž. Na zemi zamrzneš a zasáhne tě rázová vlna.\n" +
                     "- 25 % vánice: uhni do mezer mezi disky na obloze.\n" +
                     "- Mrazivé hledače: když Moder stojí na zemi, koule pronásledují každého 8 m a dál. Drž se u ní nebo jim uteč.\n" +
                     "- Kdo stojí na Moderiných zádech, bude shozen. Zapojí se dva dráčci; každý, který padne, se vrátí po 15 s.",
        },
        ["rift_guide_plains"] = new()
        {
            ["ko"] = "[야글루스 공략]\n" +
                     "- 추적 운석: 야글루스에게서 8m 이상 떨어져 있으면 떠다니는 불덩이가 따라붙습니다. 멈추면 바닥에 경고 원이 뜨고, 계속 움직여도 8초 뒤에는 따라오기를 멈추고 폭발하니 원 밖으로 달려 피하세요. 운석이 사라지면 15초 뒤에 다시 나옵니다.\n" +
                     "- 미니 화산: 아레나에 화산 3개가 솟아 운석을 던집니다. 떨어질 자리에 붉은 원이 차오르니 가득 차기 전에 벗어나세요. 화산은 공격해서 부술 수 있고, 부순 화산 자리는 30초 동안 다시 나오지 않습니다.\n" +
                     "- 화산 지대: 땅이 갈라지고 용암이 흐릅니다. 용암 위 바닥은 점프로 피할 수 없으니 안전한 길로만 다니세요. 용암이 끓는 동안 야글루스는 잠시 움직이지 못하니 그 틈에 공격하세요.\n" +
                     "- 75% 운석: 발밑에 생기는 원에서 벗어나세요. 꽂힌 운석 둘레에 구역이 생기는데, 푸른 구역은 체력을 회복시키고 붉은 구역은 지속 피해를 줍니다. 색을 보고 푸른 구역만 이용하세요.\n" +
                     "- 야글루스는 스킬을 쓰는 동안과 끝난 뒤 한동안 손으로 내려치는 범위 공격(노바)을 하지 않으니, 그 틈에 공격하세요.\n" +
                     "- 50% 화염 기둥: 보스 밑 8등분 마법진에서 기를 모은 뒤 빨강 구역에서 불기둥이 솟고, 구역 전체가 반시계 180도 -> 시계 180도로 돕니다. 파랑 구역은 안전하니 돌아가는 파랑 구역을 따라가세요.\n" +
                     "- 35% 회전 파동: 보스 밑 마법진이 돌다가 딱 멈추고, 그 색대로 빨강 구역 방향으로 화염 파동을 쏩니다. 멈추는 순간 파랑 구역에 서세요(쏠 때마다 색이 바뀝니다). 이후 화염 기둥과 번갈아 나옵니다.\n" +
                     "- 용암 분출 / 파란 보호 마법진: 화산 지대가 끝나기 5초 전, 내 근처에 푸른 보호 원이 생기고 화면 중앙에 5초 카운트가 셉니다. 0이 되면 아레나 전역에서 용암이 치솟고, 푸른 원 밖에 있으면 최대 체력의 35% 피해를 받습니다. 원 안에 서면 피해가 무효이고 체력이 초당 4%씩 회복됩니다(점프로는 피할 수 없습니다).\n" +
                     "- 보스에게 가까이 붙어 있을수록 스킬 피해가 줄어듭니다.",

            ["en"] = "[Yagluth Guide]\n" +
                     "- Seeking meteor: if you are 8 m or more from Yagluth, a floating fireball follows you. A warning circle appears when you stand still, and after 8 seconds it stops chasing and explodes anyway, so run out of the circle. Once the meteor is gone, the next one comes 15 seconds later.\n" +
                     "- Mini volcanoes: three volcanoes rise in the arena and hurl meteors. A red circle fills up where each one will land, so leave before it is full. You can attack and break a volcano, and its spot does not come back for 30 seconds.\n" +
                     "- Volcano field: the ground cracks and lava flows. You cannot jump over burning ground, so stay on the safe paths. While the lava boils Yagluth cannot move for a while, so use the chance to strike.\n" +
                     "- 75% meteors: leave the circle under your feet. Each stuck meteor leaves a zone around it: a blue zone heals you, a red zone deals damage over time. Check the colour and use only the blue ones.\n" +
                     "- Yagluth does not use his hand-slam Nova while a skill runs and for a while after it, so use that window to attack.\n" +
                     "- 50% flame pillars: after charging on the 8-sector circle under the boss, flame pillars rise in the red sectors and the whole layout turns 180 degrees counter-clockwise, then 180 degrees clockwise. Blue sectors are safe, so follow a blue sector as it turns.\n" +
                     "- 35% rotary wave: the circle under the boss spins, then stops dead and fires fire waves along its red sectors. Stand on a blue sector the moment it stops (the colours swap every shot). It then alternates with the flame pillars.\n" +
                     "- Lava eruption / blue protection circle: 5 seconds before the volcano field ends, a blue protection circle appears near you and a 5-second countdown runs in the middle of the screen. At 0 lava erupts across the whole arena and anyone outside a blue circle takes 35% of max health. Standing inside the circle blocks all damage and heals you 4% of max health per second (jumping does not avoid it).\n" +
                     "- Skill damage is lower the closer you stay to the boss.",

            ["ru"] = "[Тактика: Яглут]\n" +
                     "- Преследующий метеорит: если вы в 8 м и дальше от Яглута, за вами плывёт огненный шар. Когда вы стоите на месте, появляется круг предупреждения, а через 8 секунд шар перестаёт преследовать и всё равно взрывается, поэтому выбегите из круга. После исчезновения метеорита следующий появляется через 15 секунд.\n" +
                     "- Мини-вулканы: на арене поднимаются три вулкана и бросают метеориты. Красный круг на месте падения заполняется — уйдите до того, как он заполнится. Вулкан можно атаковать и разрушить; на его месте новый не появится 30 секунд.\n" +
                     "- Вулканическое поле: земля трескается, течёт лава. Над горящей землёй не допрыгнуть, поэтому держитесь безопасных путей. Пока кипит лава, Яглут какое-то время не может двигаться, так что используйте момент для атаки.\n" +
                     "- 75% метеориты: уйдите из круга под ногами. Вокруг вонзившегося метеорита остаётся зона: синяя лечит, красная наносит урон со временем. Смотрите на цвет и используйте только синие.\n" +
                     "- Пока идёт умение и ещё некоторое время после него Яглут не использует удар руками по площади (нова) — пользуйтесь этим, чтобы атаковать.\n" +
                     "- 50% огненные столбы: после зарядки на круге из 8 секторов под боссом в красных секторах поднимаются столбы, а вся схема поворачивается на 180 градусов против часовой стрелки, затем на 180 градусов по часовой. Синие секторы безопасны, поэтому следуйте за синим сектором, пока он вращается.\n" +
                     "- 35% вращающаяся волна: круг под боссом вращается, затем резко замирает и выпускает огненные волны по красным секторам. Встаньте в синий сектор в момент остановки (цвета меняются после каждого выстрела). Далее чередуется с огненными столбами.\n" +
                     "- Извержение лавы / синий защитный круг: за 5 секунд до конца вулканического поля рядом с вами появляется синий защитный круг, а в центре экрана идёт отсчёт 5 секунд. На нуле лава извергается по всей арене, и тот, кто вне синего круга, получает 35% от максимального здоровья. Внутри круга весь урон блокируется, а здоровье восстанавливается на 4% от максимума в секунду (прыжок не спасает).\n" +
                     "- Чем ближе вы к боссу, тем меньше урон от умений.",

            ["de"] = "[Yagluth-Taktik]\n" +
                     "- Verfolgender Meteor: Bist du 8 m oder weiter von Yagluth entfernt, folgt dir ein schwebender Feuerball. Bleibst du stehen, erscheint ein Warnkreis; nach 8 Sekunden hört er auf zu verfolgen und explodiert trotzdem, also lauf aus dem Kreis. Ist der Meteor verschwunden, kommt der nächste nach 15 Sekunden.\n" +
                     "- Mini-Vulkane: In der Arena steigen drei Vulkane auf und schleudern Meteore. Ein roter Kreis füllt sich an der Einschlagstelle – verlasse ihn, bevor er voll ist. Ein Vulkan kann angegriffen und zerstört werden; sein Platz bleibt 30 Sekunden leer.\n" +
                     "- Vulkanfeld: Der Boden reißt auf und Lava fließt. Über brennenden Boden kannst du nicht springen – bleib auf den sicheren Wegen. Solange die Lava kocht, kann sich Yagluth eine Weile nicht bewegen – nutze die Gelegenheit zum Angriff.\n" +
                     "- 75% Meteore: Verlasse den Kreis unter deinen Füßen. Um jeden steckenden Meteor bleibt eine Zone: Blau heilt dich, Rot verursacht Schaden über Zeit. Achte auf die Farbe und nutze nur die blauen.\n" +
                     "- Während eine Fähigkeit läuft und noch eine Weile danach setzt Yagluth seine Flächenattacke mit den Händen (Nova) nicht ein – nutze diese Zeit zum Angriff.\n" +
                     "- 50% Flammensäulen: Nach dem Aufladen auf dem 8-teiligen Kreis unter dem Boss steigen in den roten Sektoren Flammensäulen auf, und die ganze Anordnung dreht sich um 180 Grad gegen den Uhrzeigersinn, dann um 180 Grad im Uhrzeigersinn. Blaue Sektoren sind sicher – folge einem blauen Sektor, während er sich dreht.\n" +
                     "- 35% Rotationswelle: Der Kreis unter dem Boss dreht sich, bleibt dann abrupt stehen und schickt Feuerwellen entlang der roten Sektoren. Steh im Moment des Stillstands auf einem blauen Sektor (die Farben wechseln nach jedem Schuss). Danach wechselt sie sich mit den Flammensäulen ab.\n" +
                     "- Lavaausbruch / blauer Schutzkreis: 5 Sekunden vor dem Ende des Vulkanfelds erscheint ein blauer Schutzkreis in deiner Nähe, und in der Bildschirmmitte läuft ein 5-Sekunden-Countdown. Bei 0 bricht in der ganzen Arena Lava aus; wer außerhalb eines blauen Kreises steht, erleidet 35% der maximalen Gesundheit. Im Kreis wird jeglicher Schaden blockiert und du heilst pro Sekunde 4% der maximalen Gesundheit (Springen hilft nicht).\n" +
                     "- Je näher du am Boss bleibst, desto weniger Fähigkeitsschaden.",

            ["pt_BR"] = "[Guia: Yagluth]\n" +
                        "- Meteoro perseguidor: a 8 m ou mais de Yagluth, uma bola de fogo flutuante segue você. Um círculo de aviso aparece quando você para e, após 8 segundos, ela para de perseguir e explode mesmo assim; corra para fora do círculo. Depois que o meteoro some, o próximo vem 15 segundos depois.\n" +
                        "- Minivulcões: três vulcões surgem na arena e lançam meteoros. Um círculo vermelho se enche onde cada um vai cair; saia antes de ele encher. Dá para atacar e quebrar um vulcão, e o lugar dele não volta por 30 segundos.\n" +
                        "- Campo vulcânico: o chão racha e a lava corre. Não dá para pular sobre o chão em chamas; fique nos caminhos seguros. Enquanto a lava ferve, Yagluth fica preso por um tempo; aproveite para atacar.\n" +
                        "- 75% meteoros: saia do círculo sob seus pés. Cada meteoro cravado deixa uma zona ao redor: a azul cura você, a vermelha causa dano contínuo. Veja a cor e use só as azuis.\n" +
                        "- Yagluth não usa o ataque de área com as mãos (nova) enquanto uma habilidade está ativa e por um tempo depois; aproveite para atacar.\n" +
                        "- 50% pilares de chamas: após carregar no círculo de 8 setores sob o chefe, pilares de chamas surgem nos setores vermelhos e todo o conjunto gira 180 graus no sentido anti-horário, depois 180 graus no sentido horário. Os setores azuis são seguros; acompanhe um setor azul enquanto ele gira.\n" +
                        "- 35% onda giratória: o círculo sob o chefe gira, para de repente e dispara ondas de fogo pelos setores vermelhos. Fique em um setor azul no instante da parada (as cores trocam a cada disparo). Depois alterna com os pilares de chamas.\n" +
                        "- Erupção de lava / círculo azul de proteção: 5 segundos antes do fim do campo vulcânico, surge um círculo azul de proteção perto de você e uma contagem de 5 segundos aparece no meio da tela. Em 0, a lava irrompe por toda a arena e quem estiver fora de um círculo azul sofre 35% da vida máxima. Dentro do círculo todo dano é bloqueado e você recupera 4% da vida máxima por segundo (pular não adianta).\n" +
                        "- Quanto mais perto do chefe, menor o dano das habilidades.",

            ["zh-cn"] = "[亚古鲁斯攻略]\n" +
                        "- 追踪陨石:距离亚古鲁斯8米以上时,会有悬浮的火球跟随你。你停下时地面会出现警告圈,持续移动的话8秒后火球也会停止追踪并照常爆炸,请跑出圈外。陨石消失后15秒会再次出现。\n" +
                        "- 迷你火山:竞技场中会升起3座火山并投掷陨石。落点处的红色圆圈会逐渐充满,请在充满前离开。火山可以被攻击并击毁,被击毁的火山位置30秒内不会再出现。\n" +
                        "- 火山地带:地面裂开,熔岩流淌。无法跳过燃烧的地面,请走安全的路径。熔岩沸腾期间亚古鲁斯会暂时无法移动,请抓住机会发起攻击。\n" +
                        "- 75% 陨石:离开脚下出现的圆圈。插在地上的每颗陨石周围会出现一个区域:蓝色区域会治疗你,红色区域会持续造成伤害。请看清颜色,只使用蓝色区域。\n" +
                        "- 技能进行期间以及结束后的一段时间内,亚古鲁斯不会使用双手拍击的范围攻击(新星),请趁这段时间进攻。\n" +
                        "- 50% 火焰之柱:在首领脚下8等分魔法阵蓄力后,红色扇区升起火柱,整个阵列先逆时针旋转180度,再顺时针旋转180度。蓝色扇区是安全的,请随旋转跟着蓝色扇区移动。\n" +
                        "- 35% 旋转冲击波:首领脚下的魔法阵旋转后会突然停住,并沿红色扇区发射火焰冲击波。停住的瞬间请站在蓝色扇区(每次发射后颜色互换)。之后会与火焰之柱交替出现。\n" +
                        "- 熔岩喷发 / 蓝色保护魔法阵:火山地带结束前5秒,你附近会出现蓝色保护圆阵,屏幕中央开始5秒倒计时。倒计时归零时整个竞技场喷发熔岩,不在蓝圈内的人会受到最大生命值35%的伤害。站在圆阵内可免疫一切伤害,并且每秒恢复最大生命值的4%(跳跃无法躲避)。\n" +
                        "- 离首领越近,技能伤害越低。",

            ["ja"] = "[ヤグルース攻略]\n" +
                     "- 追尾する隕石:ヤグルースから8m以上離れると、浮遊する火の玉が追ってきます。止まると地面に警告円が出て、動き続けても8秒後には追尾をやめて爆発するので、円の外へ走ってください。隕石が消えて15秒後に次が出ます。\n" +
                     "- ミニ火山:アリーナに火山が3つ現れて隕石を投げます。落下地点の赤い円が満ちていくので、満ちる前に離れてください。火山は攻撃して壊せ、壊した火山の位置は30秒間再び現れません。\n" +
                     "- 火山地帯:地面が割れて溶岩が流れます。燃える地面はジャンプでは避けられないので、安全な道を進んでください。溶岩が煮えたぎる間ヤグルースはしばらく動けないので、その隙に攻撃してください。\n" +
                     "- 75% 隕石:足元に出る円から離れてください。刺さった隕石の周りに区域ができ、青い区域は体力を回復し、赤い区域は継続ダメージを与えます。色を確認して青い区域だけ使ってください。\n" +
                     "- ヤグルースはスキル中とその後しばらくの間、手で叩きつける範囲攻撃(ノヴァ)を使わないので、その隙に攻撃してください。\n" +
                     "- 50% 炎の柱:ボスの足元の8分割魔法陣で力を溜めた後、赤い区画から炎の柱が立ち上がり、全体が反時計回りに180度、続いて時計回りに180度回ります。青い区画は安全なので、回る青い区画についていってください。\n" +
                     "- 35% 回転する波動:ボスの足元の魔法陣が回り、ぴたりと止まって赤い区画の方向へ炎の波を放ちます。止まる瞬間に青い区画に立ってください(放つたびに色が入れ替わります)。以降は炎の柱と交互に出ます。\n" +
                     "- 溶岩の噴出 / 青い保護魔法陣:火山地帯が終わる5秒前に近くへ青い保護円が現れ、画面中央で5秒のカウントが始まります。0になるとアリーナ全体で溶岩が噴き出し、青い円の外にいると最大体力の35%のダメージを受けます。円の中ではすべてのダメージを無効化し、毎秒最大体力の4%回復します(ジャンプでは避けられません)。\n" +
                     "- ボスに近いほどスキルのダメージが減ります。",

            ["vi"] = "[Hướng dẫn Yagluth]\n" +
                     "- Thiên thạch truy đuổi: cách Yagluth từ 8 m trở lên sẽ có quả cầu lửa lơ lửng bám theo. Khi bạn đứng yên vòng cảnh báo hiện ra, còn nếu cứ di chuyển thì sau 8 giây nó cũng ngừng đuổi và vẫn nổ, hãy chạy ra khỏi vòng. Khi thiên thạch biến mất, 15 giây sau quả tiếp theo sẽ xuất hiện.\n" +
                     "- Núi lửa mini: ba ngọn núi lửa trồi lên trong đấu trường và ném thiên thạch. Vòng đỏ ở điểm rơi sẽ đầy dần, hãy rời đi trước khi nó đầy. Có thể tấn công và phá núi lửa; vị trí đó sẽ không xuất hiện lại trong 30 giây.\n" +
                     "- Vùng núi lửa: mặt đất nứt ra và dung nham chảy. Không thể nhảy qua mặt đất đang cháy, hãy đi theo lối an toàn. Trong lúc dung nham sôi, Yagluth tạm thời không di chuyển được, hãy tận dụng cơ hội để tấn công.\n" +
                     "- 75% thiên thạch: rời khỏi vòng tròn dưới chân. Quanh mỗi thiên thạch cắm xuống có một vùng: vùng xanh hồi máu, vùng đỏ gây sát thương liên tục. Hãy xem màu và chỉ dùng vùng xanh.\n" +
                     "- Yagluth không dùng đòn đập tay diện rộng (nova) khi đang dùng kỹ năng và một lúc sau đó, hãy tận dụng để tấn công.\n" +
                     "- 50% cột lửa: sau khi tích lực trên vòng phép 8 cung dưới chân trùm, cột lửa trồi lên ở các cung đỏ và cả vòng xoay 180 độ ngược chiều kim đồng hồ, rồi 180 độ theo chiều kim đồng hồ. Cung xanh là an toàn, hãy bám theo cung xanh khi nó xoay.\n" +
                     "- 35% sóng xoay: vòng phép dưới chân trùm quay rồi dừng khựng lại và bắn sóng lửa theo các cung đỏ. Hãy đứng vào cung xanh ngay khi nó dừng (màu đổi chỗ sau mỗi lần bắn). Sau đó xen kẽ với cột lửa.\n" +
                     "- Dung nham phun trào / vòng phép bảo vệ xanh: 5 giây trước khi vùng núi lửa kết thúc, vòng bảo vệ xanh xuất hiện gần bạn và giữa màn hình đếm ngược 5 giây. Khi về 0, dung nham phun trào khắp đấu trường; ai đứng ngoài vòng xanh sẽ chịu 35% máu tối đa. Đứng trong vòng sẽ miễn nhiễm mọi sát thương và hồi 4% máu tối đa mỗi giây (nhảy không tránh được).\n" +
                     "- Càng đứng gần trùm, sát thương kỹ năng càng giảm.",

            ["cz"] = "[Taktika: Yagluth]\n" +
                     "- Pronásledující meteorit: jsi-li 8 m a dál od Yagluthe, sleduje tě vznášející se ohnivá koule. Když se zastavíš, objeví se varovný kruh; i když se pořád hýbeš, po 8 sekundách přestane pronásledovat a stejně exploduje, takže vyběhni z kruhu. Jakmile meteorit zmizí, další přijde za 15 sekund.\n" +
                     "- Mini sopky: v aréně vyrostou tři sopky a hází meteority. Červený kruh v místě dopadu se plní, opusť ho dřív, než se naplní. Sopku lze napadnout a zničit; její místo se 30 sekund neobnoví.\n" +
                     "- Sopečné pole: země praská a teče láva. Přes hořící zem se přeskočit nedá, drž se bezpečných cest. Dokud láva vře, Yagluth se na chvíli nemůže hýbat, využij příležitost k útoku.\n" +
                     "- 75 % meteority: opusť kruh pod nohama. Kolem každého zaraženého meteoritu zůstane zóna: modrá léčí, červená působí trvalé poškození. Podívej se na barvu a využívej jen modré.\n" +
                     "- Yagluth nepoužívá plošný úder rukama (nova), dokud běží schopnost a ještě chvíli po ní, využij to k útoku.\n" +
                     "- 50 % plamenné sloupy: po nabití na kruhu o 8 výsecích pod bossem vyrostou v červených výsecích plamenné sloupy a celý obrazec se otočí o 180 stupňů proti směru hodinových ručiček a pak o 180 stupňů po směru. Modré výseky jsou bezpečné, sleduj modrý výsek, jak se otáčí.\n" +
                     "- 35 % rotující vlna: kruh pod bossem se otáčí, pak prudce zastaví a vystřelí ohnivé vlny po červených výsecích. Ve chvíli zastavení stůj v modrém výseku (barvy se po každém výstřelu vymění). Poté se střídá s plamennými sloupy.\n" +
                     "- Lávová erupce / modrý ochranný kruh: 5 sekund před koncem sopečného pole se u tebe objeví modrý ochranný kruh a uprostřed obrazovky odpočítává 5 sekund. Na nule láva vybuchne po celé aréně a kdo stojí mimo modrý kruh, utrpí 35 % maximálního zdraví. Uvnitř kruhu je veškeré poškození zablokováno a každou sekundu se léčíš o 4 % maximálního zdraví (skok nepomůže).\n" +
                     "- Čím blíže jsi u bosse, tím menší poškození schopností.",
        },

        ["rift_guide_duo"] = new()
        {
            ["ko"] = "[2인 파티]\n- 두 사람이 10m 안에 오래 붙어 있으면 둘 다 기절합니다(머리 위 카운트다운).",
            ["en"] = "[2-Person Party]\n- Staying within 10 m of each other too long stuns you both (countdown over your heads).",
            ["ru"] = "[Группа из 2 человек]\n- Если долго стоять ближе 10 м друг к другу, оба будут оглушены (отсчёт над головой).",
            ["de"] = "[2er-Gruppe]\n- Bleibt ihr zu lange innerhalb von 10 m zusammen, werdet ihr beide betäubt (Countdown über den Köpfen).",
            ["pt_BR"] = "[Grupo de 2]\n- Ficar a menos de 10 m um do outro por muito tempo atordoa os dois (contagem sobre as cabeças).",
            ["zh-cn"] = "[2人队伍]\n- 两人在10米内停留太久会一起眩晕(头顶会显示倒计时)。",
            ["ja"] = "[2人パーティ]\n- 2人が10m以内に長くいると両方気絶します(頭上にカウントダウン)。",
            ["vi"] = "[Nhóm 2 người]\n- Hai người đứng trong 10 m quá lâu sẽ cùng bị choáng (đếm ngược trên đầu).",
            ["cz"] = "[Dvojčlenná skupina]\n- Když zůstanete příliš dlouho do 10 m od sebe, oba budete omráčeni (odpočet nad hlavami).",
        },
        ["rift_guide_duo_twinseals"] = new()
        {
            ["ko"] = "- 쌍둥이 봉인: 보스가 보호막(무적)을 두르고 봉인 2개가 생깁니다. 두 사람이 서로 다른 봉인에 3초 함께 서 있으면 보호막이 깨지고 보스가 경직·약해집니다. 제한 시간 안에 못 하면 봉인이 폭발합니다.",
            ["en"] = "- Twin Seals: the boss gets an invulnerable shield and two seals appear. Stand on different seals together for 3 s to break it and stagger and weaken the boss. If time runs out the seals explode.",
            ["ru"] = "- Двойные печати: босс получает неуязвимый щит, появляются две печати. Встаньте на разные печати вместе на 3 с — щит разобьётся, босс будет оглушён и ослаблен. Не успеете — печати взорвутся.",
            ["de"] = "- Zwillingssiegel: Der Boss bekommt einen unverwundbaren Schild, zwei Siegel erscheinen. Steht 3 s gemeinsam auf verschiedenen Siegeln, um ihn zu brechen und den Boss zu betäuben und zu schwächen. Läuft die Zeit ab, explodieren die Siegel.",
            ["pt_BR"] = "- Selos Gêmeos: o chefe ganha um escudo invulnerável e dois selos aparecem. Fiquem juntos em selos diferentes por 3 s para quebrá-lo e atordoar e enfraquecer o chefe. Se o tempo acabar, os selos explodem.",
            ["zh-cn"] = "- 双生封印:首领获得无敌护盾并出现两个封印。两人一起站在不同的封印上3秒即可打碎护盾,使首领硬直并变弱。超时封印会爆炸。",
            ["ja"] = "- ツインシール:ボスが無敵シールドをまとい、封印が2つ現れます。二人が別々の封印に3秒間一緒に立つとシールドが砕け、ボスは怯んで弱体化します。時間切れで封印が爆発します。",
            ["vi"] = "- Phong ấn song sinh: trùm có khiên bất khả xâm phạm và hai phong ấn xuất hiện. Cả hai đứng trên hai phong ấn khác nhau cùng 3 giây để phá khiên, làm trùm choáng và yếu đi. Hết giờ phong ấn sẽ nổ.",
            ["cz"] = "- Dvojčata pečeti: boss získá nezranitelný štít a objeví se dvě pečeti. Postavte se společně na různé pečeti na 3 s, štít praskne a boss se omráčí a oslabí. Vyprší-li čas, pečeti explodují.",
        },
        ["rift_guide_duo_roleswap"] = new()
        {
            ["ko"] = "- 보스전 빨강(공격)/파랑(방어) 역할이 번갈아 바뀝니다. 빨강은 막지 말고, 파랑은 공격하지 마세요.",
            ["en"] = "- In boss fights you swap Red (attack) / Blue (defend) roles. Red: don't block. Blue: don't attack.",
            ["ru"] = "- В бою с боссом роли Красный (атака) / Синий (защита) чередуются. Красный — не блокируйте, Синий — не атакуйте.",
            ["de"] = "- Im Bosskampf wechseln die Rollen Rot (Angriff) / Blau (Verteidigung). Rot: nicht blocken. Blau: nicht angreifen.",
            ["pt_BR"] = "- Nas lutas de chefe vocês alternam Vermelho (ataque) / Azul (defesa). Vermelho: não bloqueie. Azul: não ataque.",
            ["zh-cn"] = "- 首领战中红色(进攻)/蓝色(防御)角色会轮换。红色不要格挡,蓝色不要攻击。",
            ["ja"] = "- ボス戦では赤(攻撃)/青(防御)の役割が入れ替わります。赤はガードしない、青は攻撃しないでください。",
            ["vi"] = "- Khi đánh trùm, vai Đỏ (tấn công) / Xanh (phòng thủ) luân phiên. Đỏ: đừng đỡ đòn. Xanh: đừng tấn công.",
            ["cz"] = "- V boji s bossem se střídají role Červená (útok) / Modrá (obrana). Červená: neblokuj. Modrá: neútoč.",
        },
        ["rift_guide_duo_header"] = new()
        {
            ["ko"] = "[2인 파티]",
            ["en"] = "[2-Person Party]",
            ["ru"] = "[Группа из 2 человек]",
            ["de"] = "[2er-Gruppe]",
            ["pt_BR"] = "[Grupo de 2]",
            ["zh-cn"] = "[2人队伍]",
            ["ja"] = "[2人パーティ]",
            ["vi"] = "[Nhóm 2 người]",
            ["cz"] = "[Dvojčlenná skupina]",
        },
        ["rift_guide_duo_ember"] = new()
        {
            ["ko"] = "- 불씨 릴레이: 불씨가 붙은 사람은 파트너 쪽 토템에 서서 불을 붙이면 불씨가 넘어갑니다. 시간 안에 두 토템을 모두 밝히세요.",
            ["en"] = "- Ember Relay: whoever carries the ember stands on the partner's totem to light it, and the ember passes on. Light both totems in time.",
            ["ru"] = "- Эстафета уголька: у кого уголёк, тот встаёт у тотема напарника и зажигает его, после чего уголёк переходит дальше. Зажгите оба тотема вовремя.",
            ["de"] = "- Glutstafette: Wer die Glut trägt, stellt sich ans Totem des Partners und entzündet es, dann wandert die Glut weiter. Entzündet beide Totems rechtzeitig.",
            ["pt_BR"] = "- Revezamento da Brasa: quem leva a brasa fica no totem do parceiro para acendê-lo, e a brasa passa adiante. Acendam os dois totens a tempo.",
            ["zh-cn"] = "- 余烬接力:带着余烬的人站到搭档的图腾旁将其点燃,余烬便会传递下去。请在时限内点亮两个图腾。",
            ["ja"] = "- 熾火リレー:熾火を持つ人は相棒のトーテムに立って火を灯すと熾火が渡ります。時間内に両方のトーテムを灯してください。",
            ["vi"] = "- Tiếp lửa: người mang tàn lửa đứng bên tô-tem của đồng đội để thắp sáng, tàn lửa sẽ được chuyển đi. Hãy thắp cả hai tô-tem kịp giờ.",
            ["cz"] = "- Štafeta uhlíku: kdo nese uhlík, stoupne si k totemu parťáka a zapálí ho, pak uhlík putuje dál. Zapalte oba totemy včas.",
        },
        ["rift_guide_duo_chain"] = new()
        {
            ["ko"] = "- 묶인 사슬: 너무 멀어지면 끊어집니다. 야글루스를 사이에 두고 마주 서면 사슬이 보스를 태웁니다.",
            ["en"] = "- Bound Chain: it snaps if you drift too far apart. Stand on opposite sides of Yagluth and the chain burns him.",
            ["ru"] = "- Скованные цепью: если разойтись слишком далеко, цепь порвётся. Встаньте по разные стороны от Яглута, и цепь будет жечь его.",
            ["de"] = "- Gebundene Kette: Entfernt ihr euch zu weit, reißt sie. Stellt euch auf gegenüberliegende Seiten von Yagluth, dann verbrennt die Kette ihn.",
            ["pt_BR"] = "- Corrente Presa: ela se rompe se vocês se afastarem demais. Fiquem em lados opostos de Yagluth e a corrente o queimará.",
            ["zh-cn"] = "- 束缚锁链:相距太远会断裂。站在亚古鲁斯两侧,锁链就会灼烧他。",
            ["ja"] = "- 繋がれた鎖:離れすぎると切れます。ヤグルースを挟んで向かい合って立つと、鎖がボスを焼きます。",
            ["vi"] = "- Xích ràng buộc: đứng quá xa nhau xích sẽ đứt. Đứng hai bên Yagluth, sợi xích sẽ thiêu đốt hắn.",
            ["cz"] = "- Spoutaný řetěz: když se příliš vzdálíte, praskne. Stůjte na opačných stranách Yagluthe a řetěz ho spálí.",
        },
        ["rift_guide_repair"] = new()
        {
            ["ko"] = "[장비 수리]\n비석을 바라보고 Shift + E 키를 누르면 가진 장비를 모두 무료로 수리합니다(그냥 E는 읽기). 횟수 제한은 없으니 전투 중간에도 비석으로 돌아와 쓰세요.",
            ["en"] = "[Repair Gear]\nLook at this stone and press Shift + E to repair all your equipment for free (plain E reads it). There is no limit, so come back to the stone and use it mid-fight.",
            ["ru"] = "[Починка снаряжения]\nНаведите взгляд на камень и нажмите Shift + E, чтобы бесплатно починить всё снаряжение (просто E — читать). Ограничений нет — возвращайтесь к камню прямо посреди боя.",
            ["de"] = "[Ausrüstung reparieren]\nSieh den Stein an und drücke Shift + E, um deine gesamte Ausrüstung kostenlos zu reparieren (nur E liest ihn). Es gibt keine Begrenzung – komm mitten im Kampf zum Stein zurück.",
            ["pt_BR"] = "[Reparar equipamento]\nOlhe para esta pedra e pressione Shift + E para reparar todo o seu equipamento de graça (só E lê a pedra). Não há limite, então volte à pedra no meio da luta.",
            ["zh-cn"] = "[修理装备]\n看向石碑并按 Shift + E 可免费修理全部装备(只按 E 是阅读),次数不限,战斗途中也可以回来使用。",
            ["ja"] = "[装備の修理]\n碑を見て Shift + E キーを押すと、所持装備をすべて無料で修理します(E だけなら読む)。回数制限はないので、戦闘の途中でも碑に戻って使えます。",
            ["vi"] = "[Sửa trang bị]\nNhìn vào bia rồi nhấn Shift + E để sửa toàn bộ trang bị miễn phí (chỉ nhấn E là đọc). Không giới hạn số lần, nên có thể quay lại bia ngay giữa trận.",
            ["cz"] = "[Oprava výbavy]\nPodívej se na kámen a stiskni Shift + E, čímž zdarma opravíš veškerou výbavu (samotné E kámen přečte). Počet použití není omezen, takže se ke kameni můžeš vrátit i uprostřed boje.",
        },
        ["rift_guide_repair_hover"] = new()
        {
            ["ko"] = "장비 수리",
            ["en"] = "Repair gear",
            ["ru"] = "Починить снаряжение",
            ["de"] = "Ausrüstung reparieren",
            ["pt_BR"] = "Reparar equipamento",
            ["zh-cn"] = "修理装备",
            ["ja"] = "装備を修理",
            ["vi"] = "Sửa trang bị",
            ["cz"] = "Opravit výbavu",
        },
        ["rift_guide_abandon_hover"] = new()
        {
            ["ko"] = "균열 포기 / 강제 종료",
            ["en"] = "Abandon / end Rift",
            ["ru"] = "Покинуть / завершить Разлом",
            ["de"] = "Riss aufgeben / beenden",
            ["pt_BR"] = "Abandonar / encerrar a Fenda",
            ["zh-cn"] = "放弃 / 强制结束裂隙",
            ["ja"] = "亀裂を放棄 / 強制終了",
            ["vi"] = "Bỏ cuộc / kết thúc Khe nứt",
            ["cz"] = "Opustit / ukončit trhlinu",
        },
        ["rift_guide_spectate"] = new()
        {
            ["ko"] = "[관전 - 이벤트/2인 균열 한정]\n이벤트 균열과 2인 파티 균열에서 목숨을 모두 잃어도 동료가 남아 있으면 쫓겨나지 않고 관전합니다. 방향키 좌/우 또는 마우스 좌/우 클릭으로 보는 사람을 바꾸고, 마우스로 시점을, 휠로 거리를 조절합니다. Alt+X로 관전을 끝내면 원래 침대에서 부활하며, 관전 중에는 클리어 보상과 기록에서 제외됩니다.",
            ["en"] = "[Spectating - event / 2-player Rifts only]\nIn event Rifts and 2-player party Rifts, if you run out of lives while a teammate is still inside, you spectate instead of being kicked out. Switch the watched player with the Left/Right arrows or left/right mouse click, look around with the mouse and zoom with the wheel. Press Alt+X to stop spectating and respawn at your original bed. Spectators are excluded from the clear rewards and record.",
            ["ru"] = "[Наблюдение - только события / Разломы на двоих]\nВ событийных Разломах и Разломах для двоих, если у вас кончились жизни, а союзник ещё в бою, вы наблюдаете, а не вылетаете. Стрелки влево/вправо или клик левой/правой кнопкой мыши меняют цель, мышь вращает камеру, колесо — масштаб. Alt+X завершает наблюдение, и вы возрождаетесь у своей кровати. Наблюдатели не получают награду и запись за прохождение.",
            ["de"] = "[Zuschauen - nur Event- / 2-Spieler-Risse]\nIn Event-Rissen und 2-Spieler-Rissen schaust du zu, statt hinausgeworfen zu werden, wenn deine Leben aufgebraucht sind und ein Mitspieler noch drin ist. Pfeil links/rechts oder Linksklick/Rechtsklick wechselt das Ziel, die Maus dreht die Sicht, das Mausrad zoomt. Mit Alt+X beendest du das Zuschauen und erwachst an deinem ursprünglichen Bett. Zuschauer sind von Belohnung und Eintrag des Abschlusses ausgeschlossen.",
            ["pt_BR"] = "[Assistir - só Fendas de evento / de 2 jogadores]\nNas Fendas de evento e de 2 jogadores, se suas vidas acabarem com um companheiro ainda dentro, você assiste em vez de ser expulso. Seta esquerda/direita ou clique esquerdo/direito do mouse troca o alvo; o mouse gira a câmera e a roda dá zoom. Alt+X encerra e você renasce na sua cama original. Quem assiste fica fora das recompensas e do registro da conclusão.",
            ["zh-cn"] = "[观战 - 仅限活动/双人裂隙]\n在活动裂隙和双人组队裂隙中,生命耗尽但队友仍在时,不会被踢出,而是进入观战。用左/右方向键或鼠标左/右键切换观战对象,鼠标转动视角,滚轮缩放。按 Alt+X 结束观战并在原来的床上复活。观战期间不参与通关奖励和记录。",
            ["ja"] = "[観戦 - イベント/2人亀裂のみ]\nイベント亀裂と2人パーティ亀裂で、仲間が残っている状態でライフを使い切ると、追い出されずに観戦します。左右キーまたはマウス左/右クリックで見る相手を変え、マウスで視点、ホイールで距離を調整します。Alt+Xで観戦を終えると元のベッドで復活します。観戦中はクリア報酬と記録の対象外です。",
            ["vi"] = "[Xem - chỉ Khe nứt sự kiện / 2 người]\nTrong Khe nứt sự kiện và Khe nứt 2 người, nếu hết mạng khi đồng đội vẫn còn bên trong, bạn sẽ xem thay vì bị đuổi ra. Phím mũi tên trái/phải hoặc click chuột trái/phải để đổi người xem, chuột để xoay góc nhìn, con lăn để phóng to/thu nhỏ. Nhấn Alt+X để thoát và hồi sinh ở giường gốc. Người xem không nhận thưởng và không được ghi nhận lần hoàn thành.",
            ["cz"] = "[Sledování - jen událostní / 2hráčové trhliny]\nV událostních trhlinách a trhlinách pro dva, když ti dojdou životy a spoluhráč je stále uvnitř, nebudeš vyhozen, ale budeš sledovat. Šipky vlevo/vpravo nebo levé/pravé kliknutí myší mění cíl, myš otáčí pohled, kolečko zoomuje. Alt+X sledování ukončí a obživneš u své původní postele. Sledující jsou vyloučeni z odměn a záznamu dokončení.",
        },
        ["rift_guide_spectate_hover"] = new()
        {
            ["ko"] = "관전(이벤트/2인 균열): 방향키·클릭으로 대상 변경, 종료 시 원래 침대 부활, 보상/기록 제외",
            ["en"] = "Spectate (event/2-player Rifts): arrows/click switch target, ends at original bed, no rewards/record",
            ["ru"] = "Наблюдение (событие/на двоих): стрелки/клик — смена цели, возрождение у кровати, без наград/записи",
            ["de"] = "Zuschauen (Event/2 Spieler): Pfeile/Klick wechseln Ziel, Ende am alten Bett, keine Belohnung/Eintrag",
            ["pt_BR"] = "Assistir (evento/2 jogadores): setas/clique trocam alvo, termina na cama original, sem recompensa/registro",
            ["zh-cn"] = "观战(活动/双人裂隙):方向键/点击切换对象,结束后原床复活,无奖励/记录",
            ["ja"] = "観戦(イベント/2人亀裂):矢印/クリックで対象変更、終了で元のベッドで復活、報酬/記録なし",
            ["vi"] = "Xem (sự kiện/2 người): phím mũi tên/click đổi mục tiêu, kết thúc về giường gốc, không thưởng/ghi nhận",
            ["cz"] = "Sledování (událost/2 hráči): šipky/klik mění cíl, konec u původní postele, bez odměn/záznamu",
        },
        ["rift_guide_repair_done"] = new()
        {
            ["ko"] = "장비를 모두 수리했습니다.",
            ["en"] = "All equipment repaired.",
            ["ru"] = "Всё снаряжение починено.",
            ["de"] = "Alle Ausrüstung repariert.",
            ["pt_BR"] = "Todo o equipamento foi reparado.",
            ["zh-cn"] = "已修理全部装备。",
            ["ja"] = "装備をすべて修理しました。",
            ["vi"] = "Đã sửa toàn bộ trang bị.",
            ["cz"] = "Veškerá výbava je opravena.",
        },
        ["rift_guide_repair_none"] = new()
        {
            ["ko"] = "수리할 장비가 없습니다.",
            ["en"] = "Nothing needs repair.",
            ["ru"] = "Ничего чинить не нужно.",
            ["de"] = "Nichts muss repariert werden.",
            ["pt_BR"] = "Nada precisa de reparo.",
            ["zh-cn"] = "没有需要修理的装备。",
            ["ja"] = "修理が必要な装備はありません。",
            ["vi"] = "Không có trang bị nào cần sửa.",
            ["cz"] = "Nic nepotřebuje opravu.",
        },
    };
}
