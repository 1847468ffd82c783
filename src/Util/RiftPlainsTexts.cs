/*
 * Maps message keys to localized boss-fight texts in nine language codes and formats them on
 * request. Get looks in the general Table first and then in ChainTable. It picks the string for
 * GameLanguage.CurrentCode, falls back to the "en" string when that code is absent, and runs
 * string.Format only when arguments are supplied. Both tables are private static dictionaries
 * built once by their initializers and read only by Get, so the key constants are the only link
 * callers have to them. FrostKeys gives some of those keys fixed integer positions, and
 * FrostIndexOf turns a key back into its position.
 */
using System;
using System.Collections.Generic;

namespace Rift.Util
{
    // 평원 보스 패턴 메시지 공용 문자열 표 (ko/en/ru/de/pt_BR/zh-cn/ja/vi/cz).
    // 현재 언어는 GameLanguage.CurrentCode로 고르고, 없으면 영어를 쓴다.
    internal static class RiftPlainsTexts
    {
        /// <summary>
        /// Key in ChainTable, which holds only the six keys from here through ChainsBeamHit. Its
        /// texts contain no placeholders. It is absent from FrostKeys, so FrostIndexOf returns -1
        /// for it. The name differs by one letter from TauntChain further down; that key sits in
        /// Table and leads to different texts.
        /// </summary>
        internal const string TauntChains = "rift_chains_taunt";
        /// <summary>
        /// ChainTable key whose texts take one argument, {0}, the limit in seconds. With
        /// CurrentCode "en", Get(ChainsGuideFree, 10) ends in "If not freed in 10 s, a fire beam
        /// will strike". Without arguments the literal "{0}" stays in the text. Position 27 in
        /// FrostKeys.
        /// </summary>
        internal const string ChainsGuideFree = "rift_chains_guide_free";   // 동료가 사슬 고리에 서면 풀림
        /// <summary>
        /// ChainTable key with no placeholders, at position 28 in FrostKeys. Every text is two
        /// lines split by "\n", so the display must allow line breaks.
        /// </summary>
        internal const string ChainsGuideBound = "rift_chains_guide_bound"; // 사슬에 묶인 플레이어용
        /// <summary>
        /// ChainTable key taking one argument {0}, seconds until the beam. Position 29 in
        /// FrostKeys. With CurrentCode "de" and argument 8, Get returns "...In 8 s trifft euch ein
        /// Feuerstrahl...".
        /// </summary>
        internal const string ChainsGuideSolo = "rift_chains_guide_solo";   // 화염 광선을 버틸 체력 안내
        /// <summary>
        /// ChainTable key without placeholders, at position 30 in FrostKeys.
        /// </summary>
        internal const string ChainsReleased = "rift_chains_released";
        /// <summary>
        /// ChainTable key without placeholders, at position 31, the last slot of FrostKeys. A key
        /// appended after it would get position 32 and leave every existing position unchanged.
        /// </summary>
        internal const string ChainsBeamHit = "rift_chains_beam_hit";
        /// <summary>
        /// First key of the general Table; every key from here on lives there. Boss taunts like
        /// this one take no arguments and are absent from FrostKeys, so FrostIndexOf returns -1.
        /// </summary>
        internal const string TauntMeteor = "rift_taunt_meteor";
        /// <summary>
        /// Table key without placeholders and absent from FrostKeys. Its texts are unrelated to
        /// PillarsWarn, the separate key that carries the instructions for the same flame pillars.
        /// </summary>
        internal const string TauntPillars = "rift_taunt_flame_pillars";
        /// <summary>
        /// Table key without placeholders; NovaWarn holds the matching instruction text. Absent
        /// from FrostKeys.
        /// </summary>
        internal const string TauntNova = "rift_taunt_nova";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntSeeker = "rift_taunt_seeker";
        /// <summary>
        /// Table taunt key paired with VolcanoWarn and VolcanoAnchor further down. None of the
        /// three take arguments, and none are in FrostKeys.
        /// </summary>
        internal const string TauntVolcano = "rift_taunt_volcano";
        /// <summary>
        /// Table key whose texts are short names rather than sentences, such as "Mini Volcano"
        /// under "en". No placeholders. Absent from FrostKeys.
        /// </summary>
        internal const string VolcanoBodyName = "rift_volcano_body_name";
        /// <summary>
        /// Table key with a single-line instruction and no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string VolcanoWarn = "rift_volcano_warn";
        /// <summary>
        /// Table key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string VolcanoAnchor = "rift_volcano_anchor";
        /// <summary>
        /// Table key whose texts are one line with no placeholders. Absent from FrostKeys, unlike
        /// FrostWaveHint, which covers a wave in the frost phase.
        /// </summary>
        internal const string NovaWarn = "rift_nova_warn";
        /// <summary>
        /// Table key with one-line instructions and no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string PillarsWarn = "rift_pillars_warn";
        /// <summary>
        /// Table taunt key for the ember mechanic that EmberCarrier through EmberFail describe.
        /// None of those keys are in FrostKeys.
        /// </summary>
        internal const string TauntEmber = "rift_taunt_ember";
        /// <summary>
        /// Table key for the flame chain taunt. It has nothing to do with TauntChains in
        /// ChainTable: a different key, with different texts and a different mechanic.
        /// </summary>
        internal const string TauntChain = "rift_taunt_chain";
        /// <summary>
        /// Table key taking one argument {0}, seconds. With CurrentCode "en", Get(EmberCarrier, 15)
        /// gives "You carry the ember! Light your partner's totem within 15 s!". Absent from
        /// FrostKeys.
        /// </summary>
        internal const string EmberCarrier = "rift_ember_carrier";
        /// <summary>
        /// Table key without placeholders, absent from FrostKeys.
        /// </summary>
        internal const string EmberPartner = "rift_ember_partner";
        /// <summary>
        /// Table key without placeholders, absent from FrostKeys.
        /// </summary>
        internal const string EmberSuccess = "rift_ember_success";
        /// <summary>
        /// Table key without placeholders, absent from FrostKeys.
        /// </summary>
        internal const string EmberFail = "rift_ember_fail";
        /// <summary>
        /// Table key taking one argument {0}, a distance in metres. With CurrentCode "en",
        /// Get(ChainStart, 12) yields a text containing "Stay within 12 m". Absent from FrostKeys.
        /// </summary>
        internal const string ChainStart = "rift_chain_start";
        /// <summary>
        /// Table key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string ChainSnap = "rift_chain_snap";
        /// <summary>
        /// Table key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string ChainSuccess = "rift_chain_success";
        /// <summary>
        /// Table key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string ChainFail = "rift_chain_fail";
        /// <summary>
        /// First of seven frost taunt keys in Table. None take arguments and none appear in
        /// FrostKeys; only the frost hint keys below are numbered there.
        /// </summary>
        internal const string TauntFrostStart = "rift_frost_taunt_start";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntFrostCcw = "rift_frost_taunt_ccw";
        /// <summary>
        /// Table taunt key. It is absent from FrostKeys, while FrostRepeatHint, which explains the
        /// same repeat, sits at position 11.
        /// </summary>
        internal const string TauntFrostRepeat = "rift_frost_taunt_repeat";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntFrostFull = "rift_frost_taunt_full";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntFrostLaunch = "rift_frost_taunt_launch";
        /// <summary>
        /// Table taunt key, no placeholders. FrostHintFreeze at position 7 holds the matching
        /// instruction.
        /// </summary>
        internal const string TauntFrostFreeze = "rift_frost_taunt_freeze";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntFrostThaw = "rift_frost_taunt_thaw";
        /// <summary>
        /// Table key at position 0 in FrostKeys, so FrostIndexOf(FrostHintPools) returns 0.
        /// Two-line texts, no placeholders.
        /// </summary>
        internal const string FrostHintPools = "rift_frost_hint_pools";
        /// <summary>
        /// Table key at position 1 in FrostKeys. Every one of its nine language entries is an empty
        /// string, so Get returns "" for it. Passing arguments changes nothing, since formatting ""
        /// yields "".
        /// </summary>
        internal const string FrostHintCells = "rift_frost_hint_cells";
        /// <summary>
        /// Table key at position 2 in FrostKeys, with a single-line text and no placeholders.
        /// </summary>
        internal const string FrostHintSectors = "rift_frost_hint_sectors";
        /// <summary>
        /// Table key at position 3 in FrostKeys. All its language entries are empty, so Get returns
        /// "".
        /// </summary>
        internal const string FrostHintPour = "rift_frost_hint_pour";
        /// <summary>
        /// Table key at position 4 in FrostKeys. All its language entries are empty, so Get returns
        /// "".
        /// </summary>
        internal const string FrostHintShare = "rift_frost_hint_share";
        /// <summary>
        /// Table key at position 5 in FrostKeys, taking one argument {0}, seconds. Position 6 after
        /// it is a blank entry, so FrostHintFreeze, the next key, sits at 7.
        /// </summary>
        internal const string FrostHintFull = "rift_frost_hint_full";
        /// <summary>
        /// Table key at position 7 in FrostKeys, taking one argument {0}. With CurrentCode "en",
        /// Get(FrostHintFreeze, 6) ends in "attack him for 6 s".
        /// </summary>
        internal const string FrostHintFreeze = "rift_frost_hint_freeze";
        /// <summary>
        /// Table key at position 8 in FrostKeys that needs two arguments. Get(FrostPoured, 3, 5)
        /// under "en" gives "Frost poured in 3/5". With only one argument, string.Format throws
        /// FormatException because {1} has no value. With none, the literal "{0}/{1}" is returned.
        /// </summary>
        internal const string FrostPoured = "rift_frost_poured";
        /// <summary>
        /// Table key at position 9 in FrostKeys, no placeholders. Position 10 after it is blank.
        /// </summary>
        internal const string FrostWaveHint = "rift_frost_wave_hint";
        /// <summary>
        /// Table key at position 11 in FrostKeys, with two-line texts and no placeholders. Position
        /// 12 after it is blank, so BerserkHint lands at 13.
        /// </summary>
        internal const string FrostRepeatHint = "rift_frost_repeat_hint";
        // 항아리가 사라진 뒤 2페이즈까지의 안내
        internal const string FrostHintJarGone = "rift_frost_hint_jar_gone";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntBerserk = "rift_berserk_taunt";
        /// <summary>
        /// Table key at position 13 in FrostKeys, with two-line texts and no placeholders.
        /// </summary>
        internal const string BerserkHint = "rift_berserk_hint";
        /// <summary>
        /// Table key at position 14 in FrostKeys, with two-line texts and no placeholders.
        /// </summary>
        internal const string Phase2EntryHint = "rift_phase2_entry_hint";
        /// <summary>
        /// Table key that takes two arguments, {0} and {1}, and is absent from FrostKeys.
        /// Get(MeteorHealProgress, 2, 4) under "en" gives "Heal meteors 2/4". A single argument
        /// makes string.Format throw FormatException.
        /// </summary>
        internal const string MeteorHealProgress = "rift_meteor_heal_progress";  // 힐 운석 진행도
        /// <summary>
        /// Table key at position 15 in FrostKeys, taking one argument {0}, stun seconds.
        /// Get(MeteorHealStun, 5) under "en" includes "stunned for 5 s".
        /// </summary>
        internal const string MeteorHealStun = "rift_meteor_heal_stun";
        /// <summary>
        /// Table key at position 16 in FrostKeys, two-line texts, no placeholders.
        /// </summary>
        internal const string MeteorHealEnd = "rift_meteor_heal_end";
        /// <summary>
        /// Table taunt key, no placeholders, absent from FrostKeys.
        /// </summary>
        internal const string TauntLavaFlood = "rift_lava_taunt";
        /// <summary>
        /// Table key at position 17 in FrostKeys, no placeholders.
        /// </summary>
        internal const string LavaHintFill = "rift_lava_hint_fill";
        /// <summary>
        /// Table key at position 18 in FrostKeys, no placeholders.
        /// </summary>
        internal const string LavaHintJump = "rift_lava_hint_jump";
        /// <summary>
        /// Table key at position 19 in FrostKeys, taking one argument {0}. Under "en",
        /// Get(LavaHintMove, 4) gives "Platforms vanish after 4 s, so hop to the new ones".
        /// </summary>
        internal const string LavaHintMove = "rift_lava_hint_move";      // args: 초 (발판 사라짐)
        /// <summary>
        /// Table key without placeholders and absent from FrostKeys, so FrostIndexOf returns -1 for
        /// it despite its hint-like text.
        /// </summary>
        internal const string LavaStepCrumble = "rift_lava_step_crumble"; // 발판이 사라지기 직전 안내
        /// <summary>
        /// Table key, no placeholders, absent from FrostKeys. FrostHintJarGone, declared above this
        /// group, sits at position 20, between LavaHintMove and LavaClimbHintStairs.
        /// </summary>
        internal const string LavaEnd = "rift_lava_end";
        // 계단 오르기
        internal const string TauntLavaClimb = "rift_lava_climb_taunt";
        /// <summary>
        /// Table key at position 21 in FrostKeys, two-line texts, no placeholders. TauntLavaClimb
        /// just above is absent from FrostKeys.
        /// </summary>
        internal const string LavaClimbHintStairs = "rift_lava_climb_hint_stairs";
        /// <summary>
        /// Table key at position 22 in FrostKeys, two-line texts, no placeholders.
        /// </summary>
        internal const string LavaClimbHintTogether = "rift_lava_climb_hint_together";
        /// <summary>
        /// Table key at position 23 in FrostKeys, taking one argument {0}, seconds before a touched
        /// step collapses.
        /// </summary>
        internal const string LavaClimbStepCrumble = "rift_lava_climb_step_crumble";  // args: 초 (밟은 발판이 무너지는 시간)
        /// <summary>
        /// Table key at position 24 in FrostKeys, taking one argument {0}. Get(LavaClimbSuccess, 7)
        /// under "en" gives "Success! Yagluth is stunned\nAttack for 7 s".
        /// </summary>
        internal const string LavaClimbSuccess = "rift_lava_climb_success"; // args: 초
        /// <summary>
        /// Table key at position 25 in FrostKeys, no placeholders. Phase1FloorInvuln, declared
        /// next, takes position 26, before the ChainTable keys from 27 on.
        /// </summary>
        internal const string LavaClimbFail = "rift_lava_climb_fail";
        // 회전판 무적 선언
        internal const string Phase1FloorInvuln = "rift_phase1_floor_invuln";

        /// <summary>
        /// Returns the display text for key in the current language, formatted with args when any
        /// are given. Lookup goes Table, then ChainTable, then gives up and returns the key itself.
        /// Within the chosen entry it takes the GameLanguage.CurrentCode string, or the "en" string
        /// when that code has no entry. Nothing is cached, so a change to CurrentCode affects the
        /// very next call. Each call costs at most three dictionary lookups and one Format.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            // Declared before the condition so that whichever of the two TryGetValue calls
            // succeeds leaves its inner dictionary here.
            Dictionary<string, string> entry;
            // The || short-circuits, so ChainTable is searched only when Table misses, and a key
            // present in both would resolve to Table's texts. On a miss in both, the raw key, such
            // as "rift_lava_end", is returned and args are ignored. A null key makes
            // Dictionary.TryGetValue throw ArgumentNullException.
            if (!Table.TryGetValue(key, out entry) && !ChainTable.TryGetValue(key, out entry))
                return key;
            // Final unformatted text; it gets its value on the next line from either branch of the
            // conditional.
            string text;
            // Receives the language-specific string when CurrentCode has an entry.
            string hit;
            // The inner dictionaries use the default ordinal, case-sensitive string comparison. A
            // CurrentCode of "zh-CN" therefore misses "zh-cn" and falls back to English, and an
            // unknown code such as "fr" does the same. Every entry must keep an "en" value: if a
            // lookup needed the fallback and "en" were absent, the indexer would throw
            // KeyNotFoundException.
            text = entry.TryGetValue(GameLanguage.CurrentCode, out hit) ? hit : entry["en"];
            // Formats only when at least one argument is passed. A call without args returns
            // braces such as "{0}" literally. A call with args requires every placeholder index to
            // have a matching argument, or string.Format throws FormatException. Extra arguments
            // with no placeholder are ignored. Get(key, null) binds null to the params array
            // itself and takes the unformatted branch.
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }

        // 멸망의 사슬 전용 표.
        private static readonly Dictionary<string, Dictionary<string, string>> ChainTable =
            new Dictionary<string, Dictionary<string, string>>
        {
            [TauntChains] = new Dictionary<string, string>
            {
                ["ko"] = "멸망의 사슬이 너희를 붙잡는다!",
                ["en"] = "The chains of ruin bind you!",
                ["ru"] = "Цепи гибели сковывают вас!",
                ["de"] = "Die Ketten des Untergangs fesseln euch!",
                ["pt_BR"] = "As correntes da ruína prendem vocês!",
                ["zh-cn"] = "毁灭之链将你们锁住!",
                ["ja"] = "滅びの鎖がお前たちを縛る!",
                ["vi"] = "Xiềng xích hủy diệt trói chặt các ngươi!",
                ["cz"] = "Řetězy zkázy vás poutají!",
            },
            [ChainsGuideFree] = new Dictionary<string, string>    // {0}=제한 초
            {
                ["ko"] = "동료가 멸망의 사슬에 묶였습니다!\n땅에 박힌 청록색 사슬 고리에 몸으로 닿아 풀어 주세요\n{0}초 안에 못 풀면 화염 광선이 쏟아집니다",
                ["en"] = "An ally is bound by the chains of ruin!\nWalk into the glowing teal chain anchor on the ground and stay on it to free them\nIf not freed in {0} s, a fire beam will strike",
                ["ru"] = "Союзник скован цепями гибели!\nВстаньте на бирюзовый якорь цепи на земле и постойте на нём, чтобы освободить его\nЕсли не освободить за {0} с, ударит огненный луч",
                ["de"] = "Ein Verbündeter ist von den Ketten des Untergangs gefesselt!\nBetretet den türkisen Kettenanker am Boden und bleibt darauf stehen, um ihn zu befreien\nWird er nicht in {0} s befreit, trifft ihn ein Feuerstrahl",
                ["pt_BR"] = "Um aliado está preso pelas correntes da ruína!\nEntre na âncora de corrente azul-turquesa no chão e permaneça nela para libertá-lo\nSe não for libertado em {0} s, um raio de fogo o atingirá",
                ["zh-cn"] = "队友被毁灭之链束缚!\n走到地面上的青色锁链锚点并停留即可解救他\n若 {0} 秒内未解救,火焰光束将落下",
                ["ja"] = "仲間が滅びの鎖に縛られた!\n地面の青緑色の鎖の錨に体で触れ、そのまま立って解放しよう\n{0}秒以内に解けないと火炎光線が降り注ぐ",
                ["vi"] = "Đồng đội bị xiềng xích hủy diệt trói!\nHãy bước vào mỏ neo xích màu lục lam dưới đất và đứng yên để giải thoát\nNếu không giải thoát trong {0} giây, tia lửa sẽ giáng xuống",
                ["cz"] = "Spojenec je spoután řetězy zkázy!\nVstupte na tyrkysovou kotvu řetězu v zemi a chvíli na ní stůjte, abyste ho osvobodili\nPokud ho neosvobodíte za {0} s, zasáhne ho ohnivý paprsek",
            },
            [ChainsGuideBound] = new Dictionary<string, string>
            {
                ["ko"] = "멸망의 사슬에 묶였습니다! 거의 움직일 수 없습니다\n동료가 사슬 고리에 몸으로 닿으면 풀려납니다",
                ["en"] = "You are bound by the chains of ruin! You can barely move\nAn ally can free you by standing on your chain anchor",
                ["ru"] = "Вы скованы цепями гибели! Вы почти не можете двигаться\nСоюзник освободит вас, встав на ваш якорь цепи",
                ["de"] = "Ihr seid von den Ketten des Untergangs gefesselt! Ihr könnt euch kaum bewegen\nEin Verbündeter kann euch befreien, indem er auf eurem Kettenanker steht",
                ["pt_BR"] = "Você está preso pelas correntes da ruína! Mal consegue se mover\nUm aliado pode libertá-lo ficando sobre a âncora da sua corrente",
                ["zh-cn"] = "你被毁灭之链束缚了!几乎无法移动\n队友站在你的锁链锚点上即可解救你",
                ["ja"] = "滅びの鎖に縛られた!ほとんど動けない\n仲間が鎖の錨に体で触れると解放される",
                ["vi"] = "Bạn bị xiềng xích hủy diệt trói! Gần như không thể di chuyển\nĐồng đội có thể giải thoát bạn bằng cách đứng lên mỏ neo xích của bạn",
                ["cz"] = "Jste spoutáni řetězy zkázy! Sotva se můžete hýbat\nSpojenec vás osvobodí tím, že se postaví na kotvu vašeho řetězu",
            },
            [ChainsGuideSolo] = new Dictionary<string, string>    // {0}=제한 초
            {
                ["ko"] = "멸망의 사슬에 묶였습니다!\n{0}초 뒤 화염 광선이 날아옵니다 - 체력을 채워 두세요",
                ["en"] = "You are bound by the chains of ruin!\nA fire beam strikes in {0} s - keep your health up",
                ["ru"] = "Вы скованы цепями гибели!\nЧерез {0} с ударит огненный луч - держите здоровье полным",
                ["de"] = "Ihr seid von den Ketten des Untergangs gefesselt!\nIn {0} s trifft euch ein Feuerstrahl - haltet eure Gesundheit hoch",
                ["pt_BR"] = "Você está preso pelas correntes da ruína!\nUm raio de fogo atinge em {0} s - mantenha sua vida alta",
                ["zh-cn"] = "你被毁灭之链束缚了!\n{0} 秒后火焰光束将击中你 - 请保持生命值",
                ["ja"] = "滅びの鎖に縛られた!\n{0}秒後に火炎光線が飛んでくる - 体力を満たしておこう",
                ["vi"] = "Bạn bị xiềng xích hủy diệt trói!\nTia lửa giáng xuống sau {0} giây - hãy giữ máu đầy",
                ["cz"] = "Jste spoutáni řetězy zkázy!\nOhnivý paprsek zasáhne za {0} s - udržujte si zdraví",
            },
            [ChainsReleased] = new Dictionary<string, string>
            {
                ["ko"] = "사슬이 풀렸습니다!",
                ["en"] = "The chains are broken!",
                ["ru"] = "Цепи разбиты!",
                ["de"] = "Die Ketten sind gebrochen!",
                ["pt_BR"] = "As correntes foram quebradas!",
                ["zh-cn"] = "锁链已被打碎!",
                ["ja"] = "鎖が解けた!",
                ["vi"] = "Xiềng xích đã bị phá vỡ!",
                ["cz"] = "Řetězy jsou rozbity!",
            },
            [ChainsBeamHit] = new Dictionary<string, string>
            {
                ["ko"] = "화염 광선에 맞았습니다!",
                ["en"] = "Struck by the fire beam!",
                ["ru"] = "Вас поразил огненный луч!",
                ["de"] = "Vom Feuerstrahl getroffen!",
                ["pt_BR"] = "Atingido pelo raio de fogo!",
                ["zh-cn"] = "被火焰光束击中了!",
                ["ja"] = "火炎光線に撃たれた!",
                ["vi"] = "Bị tia lửa bắn trúng!",
                ["cz"] = "Zasažen ohnivým paprskem!",
            },
        };

        // (key → 9개 언어 문자열).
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
            [EmberCarrier] = new Dictionary<string, string>    // {0}=제한 초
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
            [ChainStart] = new Dictionary<string, string>    // {0}=최대 거리(m)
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
            [TauntFrostStart] = new Dictionary<string, string>
            {
                ["ko"] = "차갑게 얼려주마!",
                ["en"] = "I will freeze you all!",
                ["ru"] = "Я вас всех заморожу!",
                ["de"] = "Ich friere euch alle ein!",
                ["pt_BR"] = "Vou congelar todos vocês!",
                ["zh-cn"] = "我要把你们全部冻住!",
                ["ja"] = "全員凍らせてやる!",
                ["vi"] = "Ta sẽ đóng băng tất cả các ngươi!",
                ["cz"] = "Všechny vás zmrazím!",
            },
            [TauntFrostCcw] = new Dictionary<string, string>
            {
                ["ko"] = "반대로 돈다!",
                ["en"] = "Now it turns back!",
                ["ru"] = "Теперь в другую сторону!",
                ["de"] = "Jetzt dreht es zurück!",
                ["pt_BR"] = "Agora gira ao contrário!",
                ["zh-cn"] = "反向旋转!",
                ["ja"] = "逆回転だ!",
                ["vi"] = "Giờ quay ngược lại!",
                ["cz"] = "Teď se točí zpátky!",
            },
            [TauntFrostRepeat] = new Dictionary<string, string>
            {
                ["ko"] = "냉기가 모자라다! 다시 돈다!",
                ["en"] = "Not enough frost! Again!",
                ["ru"] = "Холода мало! Ещё раз!",
                ["de"] = "Zu wenig Frost! Nochmal!",
                ["pt_BR"] = "Frio insuficiente! De novo!",
                ["zh-cn"] = "寒气不够!再来一次!",
                ["ja"] = "冷気が足りない!もう一度だ!",
                ["vi"] = "Chưa đủ băng giá! Lại nào!",
                ["cz"] = "Málo mrazu! Znovu!",
            },
            [TauntFrostFull] = new Dictionary<string, string>
            {
                ["ko"] = "안 돼... 항아리가 차오른다!",
                ["en"] = "No... the jar is filling!",
                ["ru"] = "Нет... кувшин наполняется!",
                ["de"] = "Nein... der Krug füllt sich!",
                ["pt_BR"] = "Não... o jarro está enchendo!",
                ["zh-cn"] = "不...罐子满了!",
                ["ja"] = "まさか...壺が満ちる!",
                ["vi"] = "Không... chiếc hũ đang đầy!",
                ["cz"] = "Ne... džbán se plní!",
            },
            [TauntFrostLaunch] = new Dictionary<string, string>
            {
                ["ko"] = "그 항아리를 내게 던지지 마라!",
                ["en"] = "Do not throw that jar at me!",
                ["ru"] = "Не бросайте в меня этот кувшин!",
                ["de"] = "Werft den Krug nicht auf mich!",
                ["pt_BR"] = "Não joguem esse jarro em mim!",
                ["zh-cn"] = "别把那罐子扔向我!",
                ["ja"] = "その壺を投げるな!",
                ["vi"] = "Đừng ném chiếc hũ đó vào ta!",
                ["cz"] = "Nehážte ten džbán na mě!",
            },
            [TauntFrostFreeze] = new Dictionary<string, string>
            {
                ["ko"] = "몸이... 얼어붙는다!",
                ["en"] = "My body... is freezing!",
                ["ru"] = "Моё тело... леденеет!",
                ["de"] = "Mein Körper... gefriert!",
                ["pt_BR"] = "Meu corpo... está congelando!",
                ["zh-cn"] = "我的身体...被冻住了!",
                ["ja"] = "体が...凍っていく!",
                ["vi"] = "Cơ thể ta... đang đóng băng!",
                ["cz"] = "Mé tělo... mrzne!",
            },
            [TauntFrostThaw] = new Dictionary<string, string>
            {
                ["ko"] = "얼음이 깨졌다! 각오해라!",
                ["en"] = "The ice breaks! Brace yourselves!",
                ["ru"] = "Лёд разбит! Готовьтесь!",
                ["de"] = "Das Eis bricht! Macht euch bereit!",
                ["pt_BR"] = "O gelo quebrou! Preparem-se!",
                ["zh-cn"] = "冰碎了!做好准备!",
                ["ja"] = "氷が砕けた!覚悟しろ!",
                ["vi"] = "Băng đã vỡ! Chuẩn bị đi!",
                ["cz"] = "Led praskl! Připravte se!",
            },
            [FrostHintPools] = new Dictionary<string, string>
            {
                ["ko"] = "파란 구역의 얼음 기둥을 밟으면\n항아리가 찹니다",
                ["en"] = "Step on the ice pillars in the blue sectors\nto fill the jar",
                ["ru"] = "Наступайте на ледяные столбы в синих секторах,\nчтобы наполнить кувшин",
                ["de"] = "Tretet auf die Eissäulen in den blauen Sektoren,\num den Krug zu füllen",
                ["pt_BR"] = "Pise nos pilares de gelo dos setores azuis\npara encher o jarro",
                ["zh-cn"] = "踩上蓝色扇区里的冰柱\n即可填满罐子",
                ["ja"] = "青い区画の氷の柱を踏むと\n壺が満ちます",
                ["vi"] = "Giẫm lên cột băng ở cung xanh\nđể làm đầy hũ",
                ["cz"] = "Šlápněte na ledové sloupy v modrých výsecích\na naplníte džbán",
            },
            [FrostHintCells] = new Dictionary<string, string>
            {
                ["ko"] = "",
                ["en"] = "",
                ["ru"] = "",
                ["de"] = "",
                ["pt_BR"] = "",
                ["zh-cn"] = "",
                ["ja"] = "",
                ["vi"] = "",
                ["cz"] = "",
            },
            [FrostHintSectors] = new Dictionary<string, string>
            {
                ["ko"] = "붉은 구역은 피하세요",
                ["en"] = "Avoid the red sectors",
                ["ru"] = "Избегайте красных секторов",
                ["de"] = "Meidet die roten Sektoren",
                ["pt_BR"] = "Evite os setores vermelhos",
                ["zh-cn"] = "请避开红色扇区",
                ["ja"] = "赤い区画は避けてください",
                ["vi"] = "Hãy tránh cung đỏ",
                ["cz"] = "Vyhýbejte se červeným výsekům",
            },
            [FrostHintPour] = new Dictionary<string, string>
            {
                ["ko"] = "",
                ["en"] = "",
                ["ru"] = "",
                ["de"] = "",
                ["pt_BR"] = "",
                ["zh-cn"] = "",
                ["ja"] = "",
                ["vi"] = "",
                ["cz"] = "",
            },
            [FrostHintShare] = new Dictionary<string, string>
            {
                ["ko"] = "",
                ["en"] = "",
                ["ru"] = "",
                ["de"] = "",
                ["pt_BR"] = "",
                ["zh-cn"] = "",
                ["ja"] = "",
                ["vi"] = "",
                ["cz"] = "",
            },
            [FrostHintFull] = new Dictionary<string, string>    // {0}=야글루스 피해 시간 창 초
            {
                ["ko"] = "항아리가 가득 차면 자동으로 발사됩니다!\n야글루스가 기절하면 {0}초 동안 공격하세요",
                ["en"] = "The jar fires automatically once it is full!\nWhen Yagluth is stunned, attack him for {0} s",
                ["ru"] = "Когда кувшин полон, он запускается сам!\nПока Яглут оглушён, атакуйте его {0} с",
                ["de"] = "Ist der Krug voll, wird er automatisch abgefeuert!\nSolange Yagluth betäubt ist, greift ihn {0} s lang an",
                ["pt_BR"] = "O jarro dispara sozinho quando enche!\nQuando Yagluth ficar atordoado, ataque por {0} s",
                ["zh-cn"] = "罐子装满后会自动发射!\n亚古鲁斯被击晕后,请在{0}秒内攻击",
                ["ja"] = "壺が満ちると自動で発射されます!\nヤグルースが気絶したら{0}秒間攻撃してください",
                ["vi"] = "Hũ đầy sẽ tự động được bắn!\nKhi Yagluth bị choáng, hãy tấn công trong {0} giây",
                ["cz"] = "Když je džbán plný, vystřelí sám!\nAž bude Yagluth omráčen, útočte na něj {0} s",
            },
            [FrostHintFreeze] = new Dictionary<string, string>    // {0}=야글루스 피해 시간 창 초
            {
                ["ko"] = "야글루스가 얼면\n{0}초 동안 공격하세요",
                ["en"] = "While Yagluth is frozen,\nattack him for {0} s",
                ["ru"] = "Пока Яглут заморожен,\nатакуйте его {0} с",
                ["de"] = "Solange Yagluth gefroren ist,\ngreift ihn {0} s lang an",
                ["pt_BR"] = "Enquanto Yagluth estiver congelado,\nataque por {0} s",
                ["zh-cn"] = "亚古鲁斯被冻住后,\n请在{0}秒内攻击",
                ["ja"] = "ヤグルースが凍ったら\n{0}秒間攻撃してください",
                ["vi"] = "Khi Yagluth bị đóng băng,\nhãy tấn công trong {0} giây",
                ["cz"] = "Dokud je Yagluth zmrzlý,\nútočte na něj {0} s",
            },
            [FrostPoured] = new Dictionary<string, string>
            {
                ["ko"] = "냉기를 부었습니다 {0}/{1}",
                ["en"] = "Frost poured in {0}/{1}",
                ["ru"] = "Холод влит {0}/{1}",
                ["de"] = "Frost eingefüllt {0}/{1}",
                ["pt_BR"] = "Frio despejado {0}/{1}",
                ["zh-cn"] = "已倒入寒气 {0}/{1}",
                ["ja"] = "冷気を注いだ {0}/{1}",
                ["vi"] = "Đã đổ băng giá {0}/{1}",
                ["cz"] = "Mráz nalit {0}/{1}",
            },
            [FrostWaveHint] = new Dictionary<string, string>
            {
                ["ko"] = "점프로 파동을 피하세요!",
                ["en"] = "Jump over the wave!",
                ["ru"] = "Перепрыгните волну!",
                ["de"] = "Springt über die Welle!",
                ["pt_BR"] = "Pule a onda!",
                ["zh-cn"] = "跳起躲避冲击波!",
                ["ja"] = "ジャンプで波動を避けろ!",
                ["vi"] = "Nhảy để né sóng!",
                ["cz"] = "Přeskočte vlnu!",
            },
            [FrostRepeatHint] = new Dictionary<string, string>
            {
                ["ko"] = "냉기가 부족합니다\n항아리는 유지된 채 화염 기둥이 다시 시작됩니다",
                ["en"] = "Not enough frost\nThe jar keeps its fill, flame pillars restart",
                ["ru"] = "Холода не хватает\nКувшин сохранён, огненные столбы начнутся снова",
                ["de"] = "Zu wenig Frost\nKrug behält Stand, Feuersäulen beginnen erneut",
                ["pt_BR"] = "Falta frio\nO jarro se mantém; os pilares recomeçam",
                ["zh-cn"] = "寒气不足\n罐子保持原样,火柱再次出现",
                ["ja"] = "冷気が足りません\n壺はそのままで炎の柱がもう一度始まります",
                ["vi"] = "Chưa đủ băng giá\nHũ giữ nguyên, cột lửa bắt đầu lại",
                ["cz"] = "Málo mrazu\nDžbán si drží stav, ohnivé sloupy začnou znovu",
            },
            [TauntBerserk] = new Dictionary<string, string>
            {
                ["ko"] = "모조리 불태워주마!",
                ["en"] = "I will burn it all!",
                ["ru"] = "Я сожгу всё дотла!",
                ["de"] = "Ich verbrenne alles!",
                ["pt_BR"] = "Vou queimar tudo!",
                ["zh-cn"] = "全都烧成灰烬!",
                ["ja"] = "すべて焼き尽くしてやる!",
                ["vi"] = "Ta sẽ thiêu rụi tất cả!",
                ["cz"] = "Spálím všechno!",
            },
            [BerserkHint] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 광폭화했습니다!\n받는 피해가 줄고, 화염 기둥이 계속 회전합니다",
                ["en"] = "Yagluth is enraged!\nHe takes less damage and the flame pillars keep turning",
                ["ru"] = "Яглут в ярости!\nОн получает меньше урона, а огненные столбы вращаются непрерывно",
                ["de"] = "Yagluth tobt!\nEr erleidet weniger Schaden, die Feuersäulen drehen sich unaufhörlich",
                ["pt_BR"] = "Yagluth enfureceu!\nEle recebe menos dano e os pilares de fogo giram sem parar",
                ["zh-cn"] = "亚格卢斯狂暴了!\n他受到的伤害减少,火柱持续旋转",
                ["ja"] = "ヤグルスが狂暴化した!\n受けるダメージが減り、炎の柱が回り続けます",
                ["vi"] = "Yagluth đã nổi cuồng!\nNó chịu ít sát thương hơn và các cột lửa xoay liên tục",
                ["cz"] = "Yagluth zuří!\nUtrží méně zranění a ohnivé sloupy se neustále otáčejí",
            },
            [Phase2EntryHint] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 2페이즈에 돌입했습니다!\n회전 파동이 모두를 멀리 밀어냅니다",
                ["en"] = "Yagluth enters phase 2!\nThe rotary wave knocks everyone back",
                ["ru"] = "Яглут переходит во 2-ю фазу!\nВращающаяся волна отбрасывает всех назад",
                ["de"] = "Yagluth tritt in Phase 2 ein!\nDie Rotationswelle schleudert alle zurück",
                ["pt_BR"] = "Yagluth entra na fase 2!\nA onda giratória empurra todos para trás",
                ["zh-cn"] = "亚古鲁斯进入第二阶段!\n旋转冲击波会把所有人击退",
                ["ja"] = "ヤグルースがフェーズ2に突入!\n回転する波動が全員を吹き飛ばします",
                ["vi"] = "Yagluth bước vào giai đoạn 2!\nSóng xoay đẩy lùi tất cả mọi người",
                ["cz"] = "Yagluth vstupuje do fáze 2!\nRotující vlna všechny odhodí zpět",
            },
            [MeteorHealProgress] = new Dictionary<string, string>
            {
                ["ko"] = "힐 운석 {0}/{1}",
                ["en"] = "Heal meteors {0}/{1}",
                ["ru"] = "Лечащие метеориты {0}/{1}",
                ["de"] = "Heil-Meteore {0}/{1}",
                ["pt_BR"] = "Meteoros de cura {0}/{1}",
                ["zh-cn"] = "治疗陨石 {0}/{1}",
                ["ja"] = "回復隕石 {0}/{1}",
                ["vi"] = "Thiên thạch hồi máu {0}/{1}",
                ["cz"] = "Léčivé meteority {0}/{1}",
            },
            [MeteorHealStun] = new Dictionary<string, string>    // {0}=기절 초
            {
                ["ko"] = "모두가 힐 운석을 밟았습니다!\n야글루스가 {0}초 동안 기절합니다. 공격하세요",
                ["en"] = "Everyone reached the heal meteors!\nYagluth is stunned for {0} s. Attack!",
                ["ru"] = "Все дошли до лечащих метеоритов!\nЯглут оглушён на {0} с. Атакуйте!",
                ["de"] = "Alle haben die Heil-Meteore erreicht!\nYagluth ist {0} s betäubt. Angriff!",
                ["pt_BR"] = "Todos alcançaram os meteoros de cura!\nYagluth fica atordoado por {0} s. Ataquem!",
                ["zh-cn"] = "所有人都踩到了治疗陨石!\n亚古鲁斯被击晕{0}秒,快攻击!",
                ["ja"] = "全員が回復隕石を踏んだ!\nヤグルースが{0}秒間気絶します。攻撃を!",
                ["vi"] = "Mọi người đã giẫm lên thiên thạch hồi máu!\nYagluth bị choáng {0} giây. Hãy tấn công!",
                ["cz"] = "Všichni došlápli na léčivé meteority!\nYagluth je omráčen na {0} s. Útočte!",
            },
            [MeteorHealEnd] = new Dictionary<string, string>
            {
                ["ko"] = "야글루스가 깨어났습니다!\n힐 운석을 다시 밟아 기절시키세요",
                ["en"] = "Yagluth recovers!\nStep on heal meteors again to stun him",
                ["ru"] = "Яглут пришёл в себя!\nСнова наступайте на лечащие метеориты, чтобы оглушить его",
                ["de"] = "Yagluth erholt sich!\nTretet erneut auf Heil-Meteore, um ihn zu betäuben",
                ["pt_BR"] = "Yagluth se recuperou!\nPise nos meteoros de cura de novo para atordoá-lo",
                ["zh-cn"] = "亚古鲁斯恢复了!\n再次踩治疗陨石即可将其击晕",
                ["ja"] = "ヤグルースが回復した!\nもう一度回復隕石を踏めば気絶させられます",
                ["vi"] = "Yagluth đã hồi phục!\nHãy giẫm lên thiên thạch hồi máu lần nữa để làm hắn choáng",
                ["cz"] = "Yagluth se vzpamatoval!\nZnovu došlápněte na léčivé meteority a omráčíte ho",
            },
            [TauntLavaFlood] = new Dictionary<string, string>
            {
                ["ko"] = "대지를 용암으로 덮어주마!",
                ["en"] = "I will drown the ground in lava!",
                ["ru"] = "Я затоплю землю лавой!",
                ["de"] = "Ich ertränke den Boden in Lava!",
                ["pt_BR"] = "Vou afogar o chão em lava!",
                ["zh-cn"] = "用熔岩淹没大地!",
                ["ja"] = "大地を溶岩で覆ってやる!",
                ["vi"] = "Ta sẽ nhấn chìm mặt đất trong dung nham!",
                ["cz"] = "Zaplavím zem lávou!",
            },
            [LavaHintFill] = new Dictionary<string, string>
            {
                ["ko"] = "용암이 아레나를 채웁니다",
                ["en"] = "Lava is filling the arena",
                ["ru"] = "Лава заполняет арену",
                ["de"] = "Lava füllt die Arena",
                ["pt_BR"] = "A lava está enchendo a arena",
                ["zh-cn"] = "熔岩正在淹没竞技场",
                ["ja"] = "溶岩がアリーナを満たしていきます",
                ["vi"] = "Dung nham đang lấp đầy đấu trường",
                ["cz"] = "Láva zaplavuje arénu",
            },
            [LavaHintJump] = new Dictionary<string, string>
            {
                ["ko"] = "솟아오른 발판 위로 점프해 이동하세요",
                ["en"] = "Jump onto the risen platforms and move across them",
                ["ru"] = "Прыгайте на поднявшиеся платформы и перемещайтесь по ним",
                ["de"] = "Springt auf die aufgestiegenen Plattformen und bewegt euch darüber",
                ["pt_BR"] = "Pule nas plataformas que surgiram e se mova por elas",
                ["zh-cn"] = "跳上升起的平台并在其间移动",
                ["ja"] = "せり上がった足場にジャンプして移動してください",
                ["vi"] = "Hãy nhảy lên các bệ vừa trồi lên và di chuyển qua chúng",
                ["cz"] = "Skákejte na vyrostlé plošiny a přesouvejte se po nich",
            },
            [LavaHintMove] = new Dictionary<string, string>    // {0}=발판 사라짐까지 초
            {
                ["ko"] = "발판은 {0}초 뒤 사라지니 새 발판으로 옮겨 타세요",
                ["en"] = "Platforms vanish after {0} s, so hop to the new ones",
                ["ru"] = "Платформы исчезают через {0} с, перебирайтесь на новые",
                ["de"] = "Plattformen verschwinden nach {0} s, wechselt auf die neuen",
                ["pt_BR"] = "As plataformas somem após {0} s; passe para as novas",
                ["zh-cn"] = "平台{0}秒后消失,请换到新的平台上",
                ["ja"] = "足場は{0}秒後に消えるので、新しい足場に乗り換えてください",
                ["vi"] = "Bệ biến mất sau {0} giây, hãy chuyển sang bệ mới",
                ["cz"] = "Plošiny zmizí po {0} s, přeskočte na nové",
            },
            [LavaStepCrumble] = new Dictionary<string, string>
            {
                ["ko"] = "발판이 곧 사라집니다, 새 발판으로 이동하세요",
                ["en"] = "This platform is about to vanish, move to a new one",
                ["ru"] = "Платформа скоро исчезнет, перейдите на новую",
                ["de"] = "Die Plattform verschwindet gleich, wechselt auf eine neue",
                ["pt_BR"] = "A plataforma vai sumir, vá para uma nova",
                ["zh-cn"] = "平台即将消失,请移动到新平台",
                ["ja"] = "足場がまもなく消えます、新しい足場へ移動してください",
                ["vi"] = "Bệ sắp biến mất, hãy chuyển sang bệ mới",
                ["cz"] = "Plošina brzy zmizí, přesuňte se na novou",
            },
            [FrostHintJarGone] = new Dictionary<string, string>
            {
                ["ko"] = "이제 항아리는 사라졌습니다\n2페이즈까지 회전 기둥과 파동을 피하며 야글루스를 공격하세요",
                ["en"] = "The jar is gone now\nDodge the turning pillars and waves and keep attacking Yagluth until phase 2",
                ["ru"] = "Кувшин исчез\nУклоняйтесь от вращающихся столбов и волн и атакуйте Яглута до 2-й фазы",
                ["de"] = "Der Krug ist verschwunden\nWeicht den drehenden Säulen und Wellen aus und greift Yagluth bis Phase 2 an",
                ["pt_BR"] = "O jarro sumiu\nDesvie dos pilares giratórios e das ondas e ataque Yagluth até a fase 2",
                ["zh-cn"] = "罐子已经消失\n躲开旋转火柱和冲击波,持续攻击亚古鲁斯直到第二阶段",
                ["ja"] = "壺は消えました\n回る柱と波動を避けながら、フェーズ2までヤグルースを攻撃してください",
                ["vi"] = "Hũ đã biến mất\nHãy né cột xoay và sóng, tấn công Yagluth cho đến giai đoạn 2",
                ["cz"] = "Džbán zmizel\nVyhýbejte se otáčejícím se sloupům a vlnám a útočte na Yaglutha až do fáze 2",
            },
            [LavaEnd] = new Dictionary<string, string>
            {
                ["ko"] = "용암이 물러갑니다",
                ["en"] = "The lava recedes",
                ["ru"] = "Лава отступает",
                ["de"] = "Die Lava zieht sich zurück",
                ["pt_BR"] = "A lava recua",
                ["zh-cn"] = "熔岩退去了",
                ["ja"] = "溶岩が引いていきます",
                ["vi"] = "Dung nham đang rút đi",
                ["cz"] = "Láva ustupuje",
            },
            [TauntLavaClimb] = new Dictionary<string, string>
            {
                ["ko"] = "용암이 차오른다! 높은 곳으로 올라가라!",
                ["en"] = "The lava is rising! Climb to higher ground!",
                ["ru"] = "Лава поднимается! Взбирайтесь выше!",
                ["de"] = "Die Lava steigt! Klettert nach oben!",
                ["pt_BR"] = "A lava está subindo! Subam para o alto!",
                ["zh-cn"] = "熔岩涨起来了!爬到高处去!",
                ["ja"] = "溶岩が迫る!高い所へ登れ!",
                ["vi"] = "Dung nham đang dâng lên! Leo lên chỗ cao!",
                ["cz"] = "Láva stoupá! Vyšplhejte nahoru!",
            },
            [LavaClimbHintStairs] = new Dictionary<string, string>
            {
                ["ko"] = "계단을 점프로 올라\n정상 빛기둥에 서세요(인원마다 하나)",
                ["en"] = "Jump up the stairs and stand\nin a summit light pillar (one per player)",
                ["ru"] = "Поднимайтесь по ступеням прыжками и встаньте\nв столб света на вершине (по одному на игрока)",
                ["de"] = "Springt die Stufen hinauf und stellt euch\nin eine Lichtsäule am Gipfel (eine pro Spieler)",
                ["pt_BR"] = "Suba a escada pulando e fique\nem um pilar de luz no topo (um por jogador)",
                ["zh-cn"] = "跳上台阶,站到\n顶端光柱中(每人一根)",
                ["ja"] = "階段をジャンプで登り\n頂上の光の柱に立ってください(1人に1本)",
                ["vi"] = "Nhảy lên cầu thang và đứng\ntrong cột sáng trên đỉnh (mỗi người một cột)",
                ["cz"] = "Vyskákejte po schodech a postavte se\ndo světelného sloupu na vrcholu (každý jeden)",
            },
            [LavaClimbHintTogether] = new Dictionary<string, string>
            {
                ["ko"] = "전원이 서로 다른 빛기둥에 서면\n야글루스가 기절합니다",
                ["en"] = "When everyone stands in a different pillar,\nYagluth is stunned",
                ["ru"] = "Когда все встанут в разные столбы,\nЯглут будет оглушён",
                ["de"] = "Stehen alle in verschiedenen Säulen,\nwird Yagluth betäubt",
                ["pt_BR"] = "Quando todos estiverem em pilares diferentes,\nYagluth ficará atordoado",
                ["zh-cn"] = "全员站在不同的光柱中,\n亚古鲁斯就会被击晕",
                ["ja"] = "全員が別々の光の柱に立つと\nヤグルースが気絶します",
                ["vi"] = "Khi mọi người đứng ở các cột sáng khác nhau,\nYagluth sẽ bị choáng",
                ["cz"] = "Když všichni stojí v různých sloupech,\nYagluth bude omráčen",
            },
            [LavaClimbStepCrumble] = new Dictionary<string, string>    // {0}=밟은 발판이 무너지는 초
            {
                ["ko"] = "밟은 발판은 {0}초 뒤 무너지고\n잠시 뒤 다시 솟습니다",
                ["en"] = "Steps you touch crumble after {0} s\nand rise again shortly after",
                ["ru"] = "Ступени, на которые вы встали, рушатся через {0} с\nи вскоре поднимаются снова",
                ["de"] = "Betretene Stufen brechen nach {0} s ein\nund steigen kurz darauf wieder auf",
                ["pt_BR"] = "Degraus pisados desabam após {0} s\ne voltam a surgir pouco depois",
                ["zh-cn"] = "踩过的台阶会在{0}秒后塌陷,\n不久后重新升起",
                ["ja"] = "踏んだ足場は{0}秒後に崩れ\nしばらくすると再びせり上がります",
                ["vi"] = "Bậc đã giẫm sẽ sập sau {0} giây\nvà trồi lên lại sau đó ít lâu",
                ["cz"] = "Šlápnutý schod se po {0} s zhroutí\na krátce poté znovu vyroste",
            },
            [LavaClimbSuccess] = new Dictionary<string, string>    // {0}=야글루스 피해 시간 창 초
            {
                ["ko"] = "성공! 야글루스가 기절했습니다\n{0}초 동안 공격하세요",
                ["en"] = "Success! Yagluth is stunned\nAttack for {0} s",
                ["ru"] = "Успех! Яглут оглушён\nАтакуйте {0} с",
                ["de"] = "Geschafft! Yagluth ist betäubt\nGreift {0} s lang an",
                ["pt_BR"] = "Sucesso! Yagluth está atordoado\nAtaque por {0} s",
                ["zh-cn"] = "成功!亚古鲁斯被击晕了\n请在{0}秒内攻击",
                ["ja"] = "成功!ヤグルースが気絶しました\n{0}秒間攻撃してください",
                ["vi"] = "Thành công! Yagluth bị choáng\nHãy tấn công trong {0} giây",
                ["cz"] = "Úspěch! Yagluth je omráčen\nÚtočte {0} s",
            },
            [LavaClimbFail] = new Dictionary<string, string>
            {
                ["ko"] = "시간 초과! 용암이 물러납니다",
                ["en"] = "Time's up! The lava recedes",
                ["ru"] = "Время вышло! Лава отступает",
                ["de"] = "Zeit abgelaufen! Die Lava zieht sich zurück",
                ["pt_BR"] = "Tempo esgotado! A lava recua",
                ["zh-cn"] = "时间到!熔岩退去了",
                ["ja"] = "時間切れ!溶岩が引いていきます",
                ["vi"] = "Hết giờ! Dung nham đang rút đi",
                ["cz"] = "Čas vypršel! Láva ustupuje",
            },
            [Phase1FloorInvuln] = new Dictionary<string, string>
            {
                ["ko"] = "회전판이 끝날 때까지 나는 무적이다!",
                ["en"] = "I am invincible until the wheel ends!",
                ["ru"] = "Я неуязвим, пока вращение не закончится!",
                ["de"] = "Ich bin unbesiegbar, bis die Scheibe endet!",
                ["pt_BR"] = "Sou invencível até a roda terminar!",
                ["zh-cn"] = "转盘结束前,我是无敌的!",
                ["ja"] = "回転板が終わるまで俺は無敵だ!",
                ["vi"] = "Ta bất bại cho đến khi vòng xoay kết thúc!",
                ["cz"] = "Dokud se kruh neotočí, jsem nezranitelný!",
            },
        };
        /// <summary>
        /// Assigns each listed key a number equal to its position: 32 slots, 0 through 31, mixing
        /// Table keys with the ChainTable keys at 27 to 31. The empty strings at positions 6, 10
        /// and 12 match no key constant. Removing them, or inserting anywhere but the end, would
        /// shift every later number and change what FrostIndexOf returns. Keys left out, such as
        /// the taunts, MeteorHealProgress, LavaStepCrumble and LavaEnd, have no number.
        /// </summary>
        internal static readonly string[] FrostKeys = new string[]
        {
            FrostHintPools, FrostHintCells, FrostHintSectors, FrostHintPour, FrostHintShare,
            FrostHintFull, "", FrostHintFreeze, FrostPoured, FrostWaveHint,
            "", FrostRepeatHint, "", BerserkHint, Phase2EntryHint,
            MeteorHealStun, MeteorHealEnd, LavaHintFill, LavaHintJump, LavaHintMove,
            FrostHintJarGone, LavaClimbHintStairs, LavaClimbHintTogether, LavaClimbStepCrumble, LavaClimbSuccess,
            LavaClimbFail, Phase1FloorInvuln,
            ChainsGuideFree, ChainsGuideBound, ChainsGuideSolo, ChainsReleased, ChainsBeamHit,
        };
        /// <summary>
        /// Linear search using string equality, returning the first matching position or -1 when
        /// the key is absent. FrostIndexOf(LavaHintMove) gives 19, FrostKeys[19] gives LavaHintMove
        /// back, and FrostIndexOf(TauntMeteor) gives -1. Because the first match wins,
        /// FrostIndexOf("") returns 6, the earliest blank slot. A null key finds no element and
        /// returns -1.
        /// </summary>
        internal static int FrostIndexOf(string key) => Array.IndexOf(FrostKeys, key);
    }
}
