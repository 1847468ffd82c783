/*
 * Maps the mod's message keys to text in nine languages, held in one static nested dictionary
 * keyed first by message key and then by language code. Get looks up a key for the language
 * reported by GameLanguage.CurrentCode and falls back to that entry's English text when the
 * language is absent. For a key not in the table, Get tries RiftMistlandsTexts and then
 * RiftAshlandsTexts before returning the key itself. GetFor does the same table lookup for a code
 * the caller passes, so text can be built for a language other than the local one, but it never
 * consults those two other sources. The params overload of Get runs the resolved text through
 * string.Format, so the argument count must match the placeholders of the chosen entry.
 */
using System.Collections.Generic;

namespace Rift.Util;

/// <summary>
/// 모드(Rift) 전용 로컬라이제이션. Valheim $key / Jotunn LocalizationManager 에 의존하지 않습니다.
/// 게임 언어는 GameLanguage.CurrentCode 로 판별합니다. 키는 "rift_*" 형태를 사용합니다.
/// </summary>
internal static class RiftLocalization
{
    // 본 모드에서 정의한 메시지 키 상수들
    internal const string AltarEikthyrHover = "rift_altar_eikthyr_hover";
    /// <summary>
    /// Like the Eikthyr key above, each altar hover key (Elder, Bonemass, Moder, Yagluth) maps to a
    /// plain string with no placeholders, so the one-argument Get is enough. The trophy count "x2"
    /// is written into every translation rather than passed in, so a changed cost means editing all
    /// nine strings of that entry.
    /// </summary>
    internal const string AltarElderHover = "rift_altar_elder_hover";
    internal const string AltarBonemassHover = "rift_altar_bonemass_hover";
    /// <summary>
    /// The party size of 2 in this message is literal text in each language, not a placeholder, so
    /// it stays the same whatever limit the calling code enforces.
    /// </summary>
    internal const string PartyLimit = "rift_party_limit";
    /// <summary>
    /// No placeholders; Get(AltarBusy) returns the sentence as stored, for example "Someone else is
    /// already in a Rift here" when the current code is "en".
    /// </summary>
    internal const string AltarBusy = "rift_altar_busy";
    /// <summary>
    /// A single sentence covering both building and crafting, with no format arguments.
    /// </summary>
    internal const string RiftRestricted = "rift_restricted";
    /// <summary>
    /// The solo and duo board titles differ only in their suffix and have no placeholders.
    /// </summary>
    internal const string BoardTitleSolo = "rift_board_title_solo";
    internal const string BoardTitleDuo = "rift_board_title_duo";
    /// <summary>
    /// The value is one string whose fields are separated by '|', and every language holds exactly
    /// four fields in the order rank, name, job, time. A caller that splits on '|' therefore gets
    /// the same column order whatever the language; adding a column means adding a field to all
    /// nine strings.
    /// </summary>
    internal const string BoardColumns = "rift_board_columns";
    /// <summary>
    /// Needs two format arguments, {0} then {1}, read as the low and high ends of a level range.
    /// Get(BoardLevelRange, 5, 10) with code "ru" gives "Ур. 5~10"; with one argument string.Format
    /// throws FormatException because {1} has nothing to fill it.
    /// </summary>
    internal const string BoardLevelRange = "rift_board_level_range";
    /// <summary>
    /// Plain text with no placeholders; it tells the player that only the opener and their party
    /// member may enter.
    /// </summary>
    internal const string GateDenied = "rift_gate_denied";
    /// <summary>
    /// GateFull and GateWait below both say a rift is in progress but are separate entries with
    /// different wording, so each can be changed on its own.
    /// </summary>
    internal const string GateFull = "rift_gate_full";
    /// <summary>
    /// GateLimit and AltarLimit share identical text in every language, yet they are two separate
    /// table entries, so editing one leaves the other as it is.
    /// </summary>
    internal const string GateLimit = "rift_gate_limit";
    internal const string GateWait = "rift_gate_wait";
    /// <summary>
    /// Same sentence as GateLimit; see that key for why both exist as separate entries.
    /// </summary>
    internal const string AltarLimit = "rift_altar_limit";
    /// <summary>
    /// The server file name adminlist.txt is written literally in every translation and is not a
    /// format argument.
    /// </summary>
    internal const string AdminNotRecognized = "rift_admin_not_recognized";
    /// <summary>
    /// The 5-second window in this hint is fixed text in all nine strings, so it does not follow
    /// any timer value the calling code uses.
    /// </summary>
    internal const string RejoinHint = "rift_rejoin_hint";
    /// <summary>
    /// The taunt keys (Mire, Spike, Storm, Vine, Orb and those further down) are plain lines
    /// without placeholders, so the one-argument Get returns them unchanged.
    /// </summary>
    internal const string TauntMire = "rift_taunt_mire";
    internal const string TauntSpike = "rift_taunt_spike";
    internal const string TauntStorm = "rift_taunt_storm";
    internal const string TauntVine = "rift_taunt_vine";
    internal const string TauntOrb = "rift_taunt_orb";
    /// <summary>
    /// Moder and Yagluth hover keys follow the same "trophy x2 - Open Rift" pattern as the other
    /// altar keys.
    /// </summary>
    internal const string AltarModerHover = "rift_altar_moder_hover";
    internal const string AltarYagluthHover = "rift_altar_yagluth_hover";
    /// <summary>
    /// No placeholders; the text does not name the boss, so the same string serves every altar.
    /// </summary>
    internal const string AltarNeedKill = "rift_altar_need_kill";
    /// <summary>
    /// These frost taunts have no format arguments; like every other table key they fall back to
    /// English when the current language has no entry.
    /// </summary>
    internal const string TauntFrostCeiling = "rift_taunt_frost_ceiling";
    internal const string TauntQuake = "rift_taunt_quake";
    internal const string TauntBlizzard = "rift_taunt_blizzard";
    internal const string TauntSeeker = "rift_taunt_seeker";
    internal const string TauntPlatform = "rift_taunt_platform";
    /// <summary>
    /// QuakeWarn names Moder in its text, while FrostFloorWarn further down gives a similar warning
    /// without naming a boss; both are fixed strings.
    /// </summary>
    internal const string QuakeWarn = "rift_quake_warn";
    /// <summary>
    /// Takes one argument, the coin count, in {0}. Get(ClearCoinReward, 3) with code "en" gives
    /// "Clear reward: 3 coins received"; the no-argument call would return the text with "{0}"
    /// still in it.
    /// </summary>
    internal const string ClearCoinReward = "rift_clear_coin_reward";
    /// <summary>
    /// Fixed text with no placeholders, worded close to QuakeWarn above but stored as its own
    /// entry.
    /// </summary>
    internal const string FrostFloorWarn = "rift_frost_floor_warn";
    /// <summary>
    /// The constant's name does not mirror its key: FrozenMsg resolves through the key
    /// "rift_frozen".
    /// </summary>
    internal const string FrozenMsg = "rift_frozen";
    /// <summary>
    /// BackShake names Moder and BackShakePlains below names Yagluth; both are plain strings, so
    /// the boss name is part of the text rather than an argument.
    /// </summary>
    internal const string BackShake = "rift_back_shake";
    internal const string BackShakePlains = "rift_back_shake_plains";
    /// <summary>
    /// RoyaltyBlocked is worded as a refusal to enter and RoyaltyKicked as a removal after gaining
    /// the buff; neither takes arguments.
    /// </summary>
    internal const string RoyaltyBlocked = "rift_royalty_blocked";
    internal const string RoyaltyKicked = "rift_royalty_kicked";
    /// <summary>
    /// PartyFailed speaks of a two-person party while RiftFailed below is the general failure text;
    /// neither has placeholders.
    /// </summary>
    internal const string PartyFailed = "rift_party_failed";
    internal const string RiftFailed = "rift_failed";
    /// <summary>
    /// Takes one argument, the seconds left, in {0}. Get(ReturnCountdown, 5) with code "de" gives
    /// "Rückkehr zum Riss-Ort in 5 s".
    /// </summary>
    internal const string ReturnCountdown = "rift_return_countdown";
    /// <summary>
    /// Fixed success message with no format arguments.
    /// </summary>
    internal const string ClearReturned = "rift_clear_returned";
    /// <summary>
    /// Fixed hint text; the pickup it refers to is named only in the string, not passed in.
    /// </summary>
    internal const string ReturnCoinHint = "rift_return_coin_hint";
    /// <summary>
    /// Each translation holds two "\n" escapes, so the message always shows as three lines. The key
    /// combination Alt + X is literal text in every language, so a change to the actual binding
    /// must be copied into all nine strings.
    /// </summary>
    internal const string AbandonGuide = "rift_abandon_guide";
    /// <summary>
    /// Both FloorWave and Ground taunts are plain strings with no placeholders.
    /// </summary>
    internal const string TauntFloorWave = "rift_taunt_floor_wave";
    internal const string TauntGround = "rift_taunt_ground";
    /// <summary>
    /// Takes one argument, the floor number, in {0}. Get(NextFloor, 2) with code "ko" gives "2층 다음
    /// 웨이브~!".
    /// </summary>
    internal const string NextFloor = "rift_next_floor";
    /// <summary>
    /// Takes one argument, the seconds until the next wave, in {0}. Get(NextWaveTimer, 10) with
    /// code "en" gives "Next wave: 10s".
    /// </summary>
    internal const string NextWaveTimer = "rift_next_wave_timer";
    /// <summary>
    /// Needs two format arguments: {0} is a distance in meters and {1} a time in seconds.
    /// Get(FriendshipStart, 8, 3) with code "en" reads "...at least 8 m away... for 3 s...";
    /// passing only the distance makes string.Format throw FormatException.
    /// </summary>
    internal const string FriendshipStart = "rift_friendship_start";
    /// <summary>
    /// Fixed text with no placeholders, sent when the proximity rule has been broken.
    /// </summary>
    internal const string FriendshipStun = "rift_friendship_stun";
    /// <summary>
    /// Takes one argument in {0}, the remaining count before the stun, for example
    /// Get(FriendshipCount, 2) gives "Stun in 2" in English.
    /// </summary>
    internal const string FriendshipCount = "rift_friendship_count";
    /// <summary>
    /// Needs two format arguments, the shortest and longest swap interval in seconds, in that
    /// order. Get(RoleSwapStart, 20, 40) with code "en" ends with "you trade roles every 20-40 s".
    /// </summary>
    internal const string RoleSwapStart = "rift_role_swap_start";
    /// <summary>
    /// RoleRed and RoleBlue are the full explanations for each side; the short labels RoleLabelRed
    /// and RoleLabelBlue follow further down. None take arguments.
    /// </summary>
    internal const string RoleRed = "rift_role_red";
    internal const string RoleBlue = "rift_role_blue";
    /// <summary>
    /// Short fixed notice with no placeholders.
    /// </summary>
    internal const string RoleSwapped = "rift_role_swapped";
    /// <summary>
    /// Short labels of the form "COLOR: role", distinct from the longer RoleRed and RoleBlue
    /// sentences above.
    /// </summary>
    internal const string RoleLabelRed = "rift_role_label_red";
    internal const string RoleLabelBlue = "rift_role_label_blue";
    /// <summary>
    /// Fixed text; it states that the duo key needs exactly one party member, a number written into
    /// the string rather than passed in.
    /// </summary>
    internal const string KeyNeedPartner = "rift_key_need_partner";
    /// <summary>
    /// The solo and duo key names and their descriptions are plain strings. The trophy counts (2
    /// for solo, 3 for duo) appear only inside the description texts, so they do not follow any
    /// recipe defined elsewhere.
    /// </summary>
    internal const string KeyMeadows1PName = "rift_key_meadows_1p";
    internal const string KeyMeadows1PDesc = "rift_key_meadows_1p_desc";
    internal const string KeyMeadows2PName = "rift_key_meadows_2p";
    internal const string KeyMeadows2PDesc = "rift_key_meadows_2p_desc";

    /// <summary> 현재 게임 언어 기준 문자열. 서식 인자가 있으면 string.Format 적용. </summary>
    internal static string Get(string key, params object[] args)
    {
        // With one argument, this call binds to the Get(string) overload rather than back to this
        // method, because C# prefers a method used in its normal form over a params method used in
        // its expanded form. The text is therefore fully resolved, including the other text
        // sources and the English fallback, before any formatting.
        var text = Get(key);
        // When args is null or empty, the stored text is returned as is, so placeholders such as
        // "{0}" stay visible and literal braces need no escaping. Otherwise string.Format fills
        // the placeholders: extra arguments are ignored, but fewer arguments than the highest
        // placeholder index throws FormatException. A key that came back unresolved and contains
        // no braces is returned unchanged by string.Format.
        return args == null || args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary> 특정 언어 코드(예: "ko", "en") 기준 문자열. 언어별 서버 방송에서 사용. </summary>
    internal static string GetFor(string key, string code)
    {
        // An unknown key returns the key string itself, so a missing entry shows up as raw key
        // text instead of an exception. Unlike Get, this path never asks RiftMistlandsTexts or
        // RiftAshlandsTexts, so a key that only those sources hold comes back as the bare key.
        if (!Table.TryGetValue(key, out var langs)) return key;
        // The code must match a stored code exactly, because the inner dictionaries use the
        // default case-sensitive comparer and the spellings mix "pt_BR" with "zh-cn". A null code
        // makes TryGetValue throw ArgumentNullException, as does a null key in the line above.
        if (langs.TryGetValue(code, out var s)) return s;
        // Any code the entry lacks falls back to English, so GetFor(RiftFailed, "fr") gives "The
        // Rift has failed". The indexer throws KeyNotFoundException if an entry has no "en" value,
        // so every new entry needs one; each entry in the table has it.
        return langs["en"];
    }

    /// <summary>
    /// Core resolver used directly and by the params overload; it never formats, so any
    /// placeholders are returned untouched.
    /// </summary>
    internal static string Get(string key)
    {
        // 테이블에 없는 키는 RiftMistlandsTexts 에서 조회하고, 없으면 키를 그대로 반환한다.
        if (!Table.TryGetValue(key, out var langs))
        {
            // The table is checked first, so a key present there hides the same key in the other
            // sources. Because of the short-circuiting ||, RiftAshlandsTexts is asked only when
            // RiftMistlandsTexts reports no match, and both calls write to the same asset
            // variable. The value returned on a match is passed back as is, without this method's
            // English fallback step.
            if (RiftMistlandsTexts.TryGet(key, out var asset) || RiftAshlandsTexts.TryGet(key, out asset)) return asset;
            // A key found nowhere is returned unchanged, and the params overload then passes it to
            // string.Format.
            return key;
        }

        // The language is read again on every call and nothing is cached, so a language change
        // shows up on the next lookup. The value must use the same spelling as the table's codes
        // to match.
        var code = GameLanguage.CurrentCode;
        // Exact, case-sensitive match against the nine stored codes; with "ja" current,
        // Get(FrozenMsg) returns "凍りついた!".
        if (langs.TryGetValue(code, out var s)) return s;
        // Any other code, for example "fr", falls back to the English text, so Get(FrozenMsg)
        // gives "You are frozen!". As in GetFor, this indexer relies on every entry having an "en"
        // value.
        return langs["en"];
    }

    // 언어 코드: en, ko, ru, de, pt_BR, zh-cn, ja, vi, cz
    private static readonly Dictionary<string, Dictionary<string, string>> Table = new()
    {
        ["rift_role_swap_start"] = new Dictionary<string, string>
        {
            ["ko"] = "역할 전환! 빨강=공격 / 파랑=방어 — {0}~{1}초마다 서로 바뀝니다",
            ["en"] = "Role swap! Red = attack / Blue = defend — you trade roles every {0}-{1} s",
            ["ru"] = "Смена ролей! Красный = атака / Синий = защита — роли меняются каждые {0}-{1} с",
            ["de"] = "Rollentausch! Rot = Angriff / Blau = Verteidigung — alle {0}-{1} s werden die Rollen getauscht",
            ["pt_BR"] = "Troca de papéis! Vermelho = ataque / Azul = defesa — os papéis trocam a cada {0}-{1} s",
            ["zh-cn"] = "角色互换!红色=进攻 / 蓝色=防御 — 每{0}-{1}秒互换一次",
            ["ja"] = "役割交代!赤=攻撃 / 青=防御 — {0}~{1}秒ごとに入れ替わる",
            ["vi"] = "Hoán đổi vai trò! Đỏ = tấn công / Xanh = phòng thủ — đổi vai mỗi {0}-{1} giây",
            ["cz"] = "Výměna rolí! Červená = útok / Modrá = obrana — role se mění každých {0}-{1} s",
        },
        ["rift_role_red"] = new Dictionary<string, string>
        {
            ["ko"] = "당신은 빨강(공격): 막으면 둘 다 피해!",
            ["en"] = "You are RED (attack): blocking hurts both of you!",
            ["ru"] = "Вы КРАСНЫЙ (атака): блок ранит вас обоих!",
            ["de"] = "Du bist ROT (Angriff): Blocken verletzt euch beide!",
            ["pt_BR"] = "Você é VERMELHO (ataque): bloquear fere vocês dois!",
            ["zh-cn"] = "你是红色(进攻):格挡会让你们两人都受伤!",
            ["ja"] = "あなたは赤(攻撃):ガードすると二人ともダメージ!",
            ["vi"] = "Bạn là ĐỎ (tấn công): đỡ đòn sẽ làm cả hai bị thương!",
            ["cz"] = "Jste ČERVENÝ (útok): blokování zraní vás oba!",
        },
        ["rift_role_blue"] = new Dictionary<string, string>
        {
            ["ko"] = "당신은 파랑(방어): 막으면 둘 다 회복, 공격이 맞으면 둘 다 피해!",
            ["en"] = "You are BLUE (defend): blocking heals both, but landing a hit hurts both!",
            ["ru"] = "Вы СИНИЙ (защита): блок лечит обоих, но попадание ранит обоих!",
            ["de"] = "Du bist BLAU (Verteidigung): Blocken heilt beide, aber ein Treffer verletzt beide!",
            ["pt_BR"] = "Você é AZUL (defesa): bloquear cura os dois, mas acertar um golpe fere os dois!",
            ["zh-cn"] = "你是蓝色(防御):格挡会治疗两人,命中攻击则两人都受伤!",
            ["ja"] = "あなたは青(防御):ガードで二人とも回復、攻撃が当たると二人ともダメージ!",
            ["vi"] = "Bạn là XANH (phòng thủ): đỡ đòn hồi máu cho cả hai, nhưng đánh trúng sẽ làm cả hai bị thương!",
            ["cz"] = "Jste MODRÝ (obrana): blok vyléčí oba, ale zásah zraní oba!",
        },
        ["rift_role_swapped"] = new Dictionary<string, string>
        {
            ["ko"] = "역할 교체!",
            ["en"] = "Roles swapped!",
            ["ru"] = "Роли поменялись!",
            ["de"] = "Rollen getauscht!",
            ["pt_BR"] = "Papéis trocados!",
            ["zh-cn"] = "角色互换!",
            ["ja"] = "役割が入れ替わった!",
            ["vi"] = "Đã đổi vai trò!",
            ["cz"] = "Role se vyměnily!",
        },
        ["rift_role_label_red"] = new Dictionary<string, string>
        {
            ["ko"] = "빨강: 공격",
            ["en"] = "RED: attack",
            ["ru"] = "КРАСНЫЙ: атака",
            ["de"] = "ROT: Angriff",
            ["pt_BR"] = "VERMELHO: ataque",
            ["zh-cn"] = "红:进攻",
            ["ja"] = "赤:攻撃",
            ["vi"] = "ĐỎ: tấn công",
            ["cz"] = "ČERVENÁ: útok",
        },
        ["rift_role_label_blue"] = new Dictionary<string, string>
        {
            ["ko"] = "파랑: 방어",
            ["en"] = "BLUE: defend",
            ["ru"] = "СИНИЙ: защита",
            ["de"] = "BLAU: Verteidigung",
            ["pt_BR"] = "AZUL: defesa",
            ["zh-cn"] = "蓝:防御",
            ["ja"] = "青:防御",
            ["vi"] = "XANH: phòng thủ",
            ["cz"] = "MODRÁ: obrana",
        },
        ["rift_friendship_start"] = new Dictionary<string, string>
        {
            ["ko"] = "멀리한 우정: 동료와 {0}m 이상 떨어져 싸우세요! {1}초 이상 붙어 있으면 스턴과 피해를 입습니다",
            ["en"] = "Distant Friendship: fight at least {0} m away from your partner! Stay closer than that for {1} s and you are stunned and hurt",
            ["ru"] = "Далёкая дружба: сражайтесь не ближе {0} м от напарника! Если быть ближе {1} с, вы получите оглушение и урон",
            ["de"] = "Ferne Freundschaft: Kämpft mindestens {0} m voneinander entfernt! Bleibt ihr {1} s näher beieinander, werdet ihr betäubt und verletzt",
            ["pt_BR"] = "Amizade Distante: lute a pelo menos {0} m do parceiro! Ficar mais perto por {1} s causa atordoamento e dano",
            ["zh-cn"] = "疏远的友谊:请与队友保持至少{0}米距离作战!靠近超过{1}秒会被眩晕并受到伤害",
            ["ja"] = "遠い友情:仲間から{0}m以上離れて戦おう!{1}秒以上近づくとスタンしダメージを受ける",
            ["vi"] = "Tình bạn xa cách: hãy chiến đấu cách đồng đội ít nhất {0} m! Đứng gần hơn trong {1} giây sẽ bị choáng và chịu sát thương",
            ["cz"] = "Vzdálené přátelství: bojujte alespoň {0} m od parťáka! Při delším pobytu blíž než {1} s budete omráčeni a zraněni",
        },
        ["rift_friendship_count"] = new Dictionary<string, string>
        {
            ["ko"] = "스턴까지 {0}",
            ["en"] = "Stun in {0}",
            ["ru"] = "Оглушение через {0}",
            ["de"] = "Betäubung in {0}",
            ["pt_BR"] = "Atordoamento em {0}",
            ["zh-cn"] = "距离眩晕 {0}",
            ["ja"] = "スタンまで {0}",
            ["vi"] = "Choáng sau {0}",
            ["cz"] = "Omráčení za {0}",
        },
        ["rift_friendship_stun"] = new Dictionary<string, string>
        {
            ["ko"] = "멀리한 우정: 너무 가까이 붙어 있었습니다!",
            ["en"] = "Distant Friendship: you stayed too close together!",
            ["ru"] = "Далёкая дружба: вы были слишком близко друг к другу!",
            ["de"] = "Ferne Freundschaft: Ihr wart zu nah beieinander!",
            ["pt_BR"] = "Amizade Distante: vocês ficaram perto demais!",
            ["zh-cn"] = "疏远的友谊:你们靠得太近了!",
            ["ja"] = "遠い友情:近づきすぎました!",
            ["vi"] = "Tình bạn xa cách: hai người đã đứng quá gần nhau!",
            ["cz"] = "Vzdálené přátelství: byli jste příliš blízko sebe!",
        },
        ["rift_altar_eikthyr_hover"] = new Dictionary<string, string>
        {
            ["ko"] = "에이크쉬르 트로피x2 균열오픈",
            ["en"] = "Eikthyr Trophy x2 - Open Rift",
            ["ru"] = "Трофей Айктюра x2 - открыть Разлом",
            ["de"] = "Eikthyr-Trophäe x2 - Riss öffnen",
            ["pt_BR"] = "Troféu de Eikthyr x2 - Abrir Fenda",
            ["zh-cn"] = "艾克特尔战利品x2 - 开启裂隙",
            ["ja"] = "エイクスュルのトロフィーx2 - 亀裂を開く",
            ["vi"] = "Chiến lợi phẩm Eikthyr x2 - Mở Khe nứt",
            ["cz"] = "Trofej Eikthyra x2 - Otevřít trhlinu",
        },
        ["rift_altar_elder_hover"] = new Dictionary<string, string>
        {
            ["ko"] = "엘더 트로피x2 균열오픈",
            ["en"] = "The Elder Trophy x2 - Open Rift",
            ["ru"] = "Трофей Старейшины x2 - открыть Разлом",
            ["de"] = "Trophäe des Ältesten x2 - Riss öffnen",
            ["pt_BR"] = "Troféu do Ancião x2 - Abrir Fenda",
            ["zh-cn"] = "古树战利品x2 - 开启裂隙",
            ["ja"] = "エルダーのトロフィーx2 - 亀裂を開く",
            ["vi"] = "Chiến lợi phẩm Trưởng Lão x2 - Mở Khe nứt",
            ["cz"] = "Trofej Staršího x2 - Otevřít trhlinu",
        },
        ["rift_altar_bonemass_hover"] = new Dictionary<string, string>
        {
            ["ko"] = "본매스 트로피x2 균열오픈",
            ["en"] = "The Bonemass Trophy x2 - Open Rift",
            ["ru"] = "Трофей Костемаса x2 - открыть Разлом",
            ["de"] = "Trophäe von Bonemass x2 - Riss öffnen",
            ["pt_BR"] = "Troféu de Bonemass x2 - Abrir Fenda",
            ["zh-cn"] = "骨块战利品x2 - 开启裂隙",
            ["ja"] = "ボーンマスのトロフィーx2 - 亀裂を開く",
            ["vi"] = "Chiến lợi phẩm Bonemass x2 - Mở Khe nứt",
            ["cz"] = "Trofej Bonemasse x2 - Otevřít trhlinu",
        },
        ["rift_party_limit"] = new Dictionary<string, string>
        {
            ["ko"] = "파티원 2인 까지만 균열을 열 수 있습니다",
            ["en"] = "A Rift can only be opened by a party of up to 2",
            ["ru"] = "Открыть Разлом может группа не более чем из 2 игроков",
            ["de"] = "Ein Riss kann nur von einer Gruppe mit höchstens 2 Mitgliedern geöffnet werden",
            ["pt_BR"] = "A Fenda só pode ser aberta por um grupo de até 2 jogadores",
            ["zh-cn"] = "最多只能由2人队伍开启裂隙",
            ["ja"] = "亀裂を開けるのはパーティー2人までです",
            ["vi"] = "Chỉ nhóm tối đa 2 người mới có thể mở Khe nứt",
            ["cz"] = "Trhlinu mohou otevřít nejvýše 2 členové skupiny",
        },
        ["rift_altar_busy"] = new Dictionary<string, string>
        {
            ["ko"] = "이미 다른 사람이 균열 진행중입니다",
            ["en"] = "Someone else is already in a Rift here",
            ["ru"] = "Здесь уже кто-то проходит Разлом",
            ["de"] = "Hier ist bereits jemand in einem Riss",
            ["pt_BR"] = "Outra pessoa já está em uma Fenda aqui",
            ["zh-cn"] = "已有其他人正在进行裂隙",
            ["ja"] = "すでに他の人が亀裂を進行中です",
            ["vi"] = "Đã có người khác đang trong Khe nứt tại đây",
            ["cz"] = "Někdo jiný už zde prochází trhlinou",
        },
        ["rift_restricted"] = new Dictionary<string, string>
        {
            ["ko"] = "균열 안에서는 건축과 제작을 할 수 없습니다",
            ["en"] = "You cannot build or craft inside a Rift",
            ["ru"] = "В Разломе нельзя строить и создавать предметы",
            ["de"] = "Im Riss kann nicht gebaut oder hergestellt werden",
            ["pt_BR"] = "Não é possível construir ou fabricar dentro da Fenda",
            ["zh-cn"] = "裂隙内无法建造或制作",
            ["ja"] = "亀裂の中では建築や製作ができません",
            ["vi"] = "Không thể xây dựng hoặc chế tạo trong Khe nứt",
            ["cz"] = "V trhlině nelze stavět ani vyrábět",
        },
        ["rift_tier_meadows"] = new Dictionary<string, string>
        {
            ["ko"] = "목초지 균열",
            ["en"] = "Meadows Rift",
            ["ru"] = "Разлом Лугов",
            ["de"] = "Wiesen-Riss",
            ["pt_BR"] = "Fenda dos Prados",
            ["zh-cn"] = "草地裂隙",
            ["ja"] = "平原の亀裂",
            ["vi"] = "Khe nứt Đồng cỏ",
            ["cz"] = "Trhlina luk",
        },
        ["rift_altar_moder_hover"] = new Dictionary<string, string>
        {
            ["ko"] = "모더 트로피x2 균열오픈",
            ["en"] = "The Moder Trophy x2 - Open Rift",
            ["ru"] = "Трофей Модер x2 - открыть Разлом",
            ["de"] = "Trophäe von Moder x2 - Riss öffnen",
            ["pt_BR"] = "Troféu de Moder x2 - Abrir Fenda",
            ["zh-cn"] = "莫德战利品x2 - 开启裂隙",
            ["ja"] = "モーダーのトロフィーx2 - 亀裂を開く",
            ["vi"] = "Chiến lợi phẩm Moder x2 - Mở Khe nứt",
            ["cz"] = "Trofej Moder x2 - Otevřít trhlinu",
        },
        ["rift_altar_yagluth_hover"] = new Dictionary<string, string>
        {
            ["ko"] = "야글루스 트로피x2 균열오픈",
            ["en"] = "The Yagluth Trophy x2 - Open Rift",
            ["ru"] = "Трофей Яглута x2 - открыть Разлом",
            ["de"] = "Trophäe von Yagluth x2 - Riss öffnen",
            ["pt_BR"] = "Troféu de Yagluth x2 - Abrir Fenda",
            ["zh-cn"] = "雅戈鲁斯战利品x2 - 开启裂隙",
            ["ja"] = "ヤグルスのトロフィーx2 - 亀裂を開く",
            ["vi"] = "Chiến lợi phẩm Yagluth x2 - Mở Khe nứt",
            ["cz"] = "Trofej Yagluth x2 - Otevřít trhlinu",
        },
        ["rift_altar_need_kill"] = new Dictionary<string, string>
        {
            ["ko"] = "먼저 이 보스를 처치해야 균열을 열 수 있습니다.",
            ["en"] = "Defeat this boss first to open the Rift.",
            ["ru"] = "Сначала победите этого босса, чтобы открыть Разлом.",
            ["de"] = "Besiege zuerst diesen Boss, um den Riss zu öffnen.",
            ["pt_BR"] = "Derrote este chefe primeiro para abrir a Fenda.",
            ["zh-cn"] = "请先击败这个首领才能开启裂隙。",
            ["ja"] = "先にこのボスを倒さないと亀裂を開けません。",
            ["vi"] = "Hãy đánh bại trùm này trước để mở Khe nứt.",
            ["cz"] = "Nejprve porazte tohoto bosse, abyste otevřeli trhlinu.",
        },
        ["rift_key_need_partner"] = new Dictionary<string, string>
        {
            ["ko"] = "파티를 먼저 맺어주세요. 2인 열쇠는 파티원 1명이 필요합니다.",
            ["en"] = "Form a party first. The Duo key needs exactly one party member.",
            ["ru"] = "Сначала создайте группу. Для ключа на двоих нужен ровно один участник группы.",
            ["de"] = "Bilde zuerst eine Gruppe. Der Duo-Schlüssel benötigt genau ein Gruppenmitglied.",
            ["pt_BR"] = "Forme um grupo primeiro. A chave Dupla precisa de exatamente um membro no grupo.",
            ["zh-cn"] = "请先组队。双人钥匙需要恰好一名队友。",
            ["ja"] = "先にパーティを組んでください。デュオの鍵にはパーティメンバーが1人必要です。",
            ["vi"] = "Hãy lập nhóm trước. Chìa khóa Đôi cần đúng một thành viên trong nhóm.",
            ["cz"] = "Nejprve vytvořte partu. Klíč pro dva vyžaduje přesně jednoho člena party.",
        },
        ["rift_key_meadows_1p"] = new Dictionary<string, string>
        {
            ["ko"] = "목초지 1인 균열 열쇠",
            ["en"] = "Meadows Rift Key (Solo)",
            ["ru"] = "Ключ разлома Лугов (соло)",
            ["de"] = "Wiesen-Risschlüssel (Solo)",
            ["pt_BR"] = "Chave da Fenda dos Prados (Solo)",
            ["zh-cn"] = "草地裂隙钥匙(单人)",
            ["ja"] = "草原の亀裂の鍵(ソロ)",
            ["vi"] = "Chìa khóa Khe nứt Đồng cỏ (Đơn)",
            ["cz"] = "Klíč trhliny Luk (sólo)",
        },
        ["rift_key_meadows_1p_desc"] = new Dictionary<string, string>
        {
            ["ko"] = "목초지 보스 트로피 2개로 만든 균열 열쇠. 제단에 사용하면 균열이 열린다. 사용 시 1개 소모.",
            ["en"] = "A Rift key made from 2 Meadows boss trophies. Use it on the altar to open the Rift. Consumes 1 key.",
            ["ru"] = "Ключ разлома из 2 трофеев босса Лугов. Используйте на алтаре, чтобы открыть Разлом. Расходует 1 ключ.",
            ["de"] = "Ein Risschlüssel aus 2 Wiesen-Boss-Trophäen. Am Altar benutzen, um den Riss zu öffnen. Verbraucht 1 Schlüssel.",
            ["pt_BR"] = "Uma chave da Fenda feita com 2 troféus do chefe dos Prados. Use no altar para abrir a Fenda. Consome 1 chave.",
            ["zh-cn"] = "用2个草地首领战利品制成的裂隙钥匙。在祭坛上使用可开启裂隙。使用时消耗1把。",
            ["ja"] = "草原のボスのトロフィー2個で作った亀裂の鍵。祭壇で使うと亀裂が開く。使用時に1個消費。",
            ["vi"] = "Chìa khóa Khe nứt làm từ 2 chiến lợi phẩm trùm Đồng cỏ. Dùng tại bàn thờ để mở Khe nứt. Tiêu hao 1 chìa.",
            ["cz"] = "Klíč trhliny vyrobený ze 2 trofejí bosse Luk. Použijte na oltáři k otevření trhliny. Spotřebuje 1 klíč.",
        },
        ["rift_key_meadows_2p"] = new Dictionary<string, string>
        {
            ["ko"] = "목초지 2인 균열 열쇠",
            ["en"] = "Meadows Rift Key (Duo)",
            ["ru"] = "Ключ разлома Лугов (дуэт)",
            ["de"] = "Wiesen-Risschlüssel (Duo)",
            ["pt_BR"] = "Chave da Fenda dos Prados (Dupla)",
            ["zh-cn"] = "草地裂隙钥匙(双人)",
            ["ja"] = "草原の亀裂の鍵(デュオ)",
            ["vi"] = "Chìa khóa Khe nứt Đồng cỏ (Đôi)",
            ["cz"] = "Klíč trhliny Luk (duo)",
        },
        ["rift_key_meadows_2p_desc"] = new Dictionary<string, string>
        {
            ["ko"] = "목초지 보스 트로피 3개로 만든 2인 균열 열쇠. 파티원 1명과 함께 제단에 사용하면 2인 균열이 열린다. 사용 시 1개 소모.",
            ["en"] = "A Rift key made from 3 Meadows boss trophies. Use it on the altar with exactly one party member to open a 2-player Rift. Consumes 1 key.",
            ["ru"] = "Ключ разлома из 3 трофеев босса Лугов. Используйте на алтаре с одним участником группы, чтобы открыть Разлом на двоих. Расходует 1 ключ.",
            ["de"] = "Ein Risschlüssel aus 3 Wiesen-Boss-Trophäen. Mit genau einem Gruppenmitglied am Altar benutzen, um einen 2-Spieler-Riss zu öffnen. Verbraucht 1 Schlüssel.",
            ["pt_BR"] = "Uma chave da Fenda feita com 3 troféus do chefe dos Prados. Use no altar com exatamente um membro do grupo para abrir uma Fenda para 2 jogadores. Consome 1 chave.",
            ["zh-cn"] = "用3个草地首领战利品制成的裂隙钥匙。与一名队友一起在祭坛上使用可开启双人裂隙。使用时消耗1把。",
            ["ja"] = "草原のボスのトロフィー3個で作った亀裂の鍵。パーティメンバー1人と祭壇で使うと2人用の亀裂が開く。使用時に1個消費。",
            ["vi"] = "Chìa khóa Khe nứt làm từ 3 chiến lợi phẩm trùm Đồng cỏ. Dùng tại bàn thờ cùng đúng một thành viên nhóm để mở Khe nứt 2 người. Tiêu hao 1 chìa.",
            ["cz"] = "Klíč trhliny vyrobený ze 3 trofejí bosse Luk. Použijte na oltáři s přesně jedním členem party k otevření trhliny pro 2 hráče. Spotřebuje 1 klíč.",
        },
        ["rift_tier_plains"] = new Dictionary<string, string>
        {
            ["ko"] = "평원 균열",
            ["en"] = "Plains Rift",
            ["ru"] = "Разлом Равнин",
            ["de"] = "Ebenen-Riss",
            ["pt_BR"] = "Fenda das Planícies",
            ["zh-cn"] = "平原裂隙",
            ["ja"] = "平原の亀裂",
            ["vi"] = "Khe nứt Đồng bằng",
            ["cz"] = "Trhlina Planin",
        },
        ["rift_tier_mountain"] = new Dictionary<string, string>
        {
            ["ko"] = "설산 균열",
            ["en"] = "Mountain Rift",
            ["ru"] = "Разлом Гор",
            ["de"] = "Berg-Riss",
            ["pt_BR"] = "Fenda da Montanha",
            ["zh-cn"] = "雪山裂隙",
            ["ja"] = "山岳の亀裂",
            ["vi"] = "Khe nứt Núi tuyết",
            ["cz"] = "Trhlina Hor",
        },
        ["rift_taunt_frost_ceiling"] = new Dictionary<string, string>
        {
            ["ko"] = "하늘이 얼어붙는다!",
            ["en"] = "The sky freezes over you!",
            ["ru"] = "Небо замерзает над вами!",
            ["de"] = "Der Himmel gefriert über euch!",
            ["pt_BR"] = "O céu congela sobre vocês!",
            ["zh-cn"] = "天空在你们头顶冻结!",
            ["ja"] = "頭上の空が凍りつく!",
            ["vi"] = "Bầu trời đóng băng trên đầu các ngươi!",
            ["cz"] = "Nebe nad vámi zamrzá!",
        },
        ["rift_taunt_quake"] = new Dictionary<string, string>
        {
            ["ko"] = "대지여, 얼어 갈라져라!",
            ["en"] = "Earth, freeze and shatter!",
            ["ru"] = "Земля, замёрзни и треснь!",
            ["de"] = "Erde, gefriere und zerbrich!",
            ["pt_BR"] = "Terra, congele e se parta!",
            ["zh-cn"] = "大地啊,冻结并碎裂吧!",
            ["ja"] = "大地よ、凍てつき砕けよ!",
            ["vi"] = "Mặt đất, hãy đóng băng và vỡ vụn!",
            ["cz"] = "Země, zamrzni a roztříštěj se!",
        },
        ["rift_taunt_blizzard"] = new Dictionary<string, string>
        {
            ["ko"] = "눈보라여, 모든 것을 덮어라!",
            ["en"] = "Blizzard, bury them all!",
            ["ru"] = "Буран, погреби их всех!",
            ["de"] = "Schneesturm, begrabe sie alle!",
            ["pt_BR"] = "Nevasca, soterre todos!",
            ["zh-cn"] = "暴风雪啊,掩埋一切!",
            ["ja"] = "吹雪よ、すべてを埋め尽くせ!",
            ["vi"] = "Bão tuyết, hãy chôn vùi tất cả!",
            ["cz"] = "Vánice, pohřbi je všechny!",
        },
        ["rift_taunt_seeker"] = new Dictionary<string, string>
        {
            ["ko"] = "서리여, 도망치는 자를 쫓아라!",
            ["en"] = "Frost, hunt down those who flee!",
            ["ru"] = "Мороз, догони беглецов!",
            ["de"] = "Frost, jage die Fliehenden!",
            ["pt_BR"] = "Geada, cace os que fogem!",
            ["zh-cn"] = "寒霜啊,追猎逃跑之人!",
            ["ja"] = "霜よ、逃げる者を追え!",
            ["vi"] = "Băng giá, hãy truy đuổi kẻ chạy trốn!",
            ["cz"] = "Mráz, pronásleduj ty, kdo prchají!",
        },
        ["rift_taunt_platform"] = new Dictionary<string, string>
        {
            ["ko"] = "얼음 바위가 솟아오른다! 올라타라!",
            ["en"] = "Ice rocks rise! Climb up!",
            ["ru"] = "Поднимаются ледяные скалы! Забирайтесь!",
            ["de"] = "Eisfelsen erheben sich! Klettert hinauf!",
            ["pt_BR"] = "Rochas de gelo se erguem! Suba!",
            ["zh-cn"] = "冰岩升起!爬上去!",
            ["ja"] = "氷岩がせり上がる!登れ!",
            ["vi"] = "Đá băng trồi lên! Hãy leo lên!",
            ["cz"] = "Ledové skály se zvedají! Vylezte nahoru!",
        },
        ["rift_quake_warn"] = new Dictionary<string, string>
        {
            ["ko"] = "모더가 대지를 얼립니다! 솟은 얼음 바위 위로 피하세요!",
            ["en"] = "Moder is freezing the ground! Get up on the ice rocks!",
            ["ru"] = "Модер замораживает землю! Забирайтесь на ледяные скалы!",
            ["de"] = "Moder lässt den Boden gefrieren! Rauf auf die Eisfelsen!",
            ["pt_BR"] = "Moder está congelando o chão! Suba nas rochas de gelo!",
            ["zh-cn"] = "莫德正在冻结大地!快爬上升起的冰岩!",
            ["ja"] = "モーダーが大地を凍らせる!せり上がった氷岩の上へ避難せよ!",
            ["vi"] = "Moder đang đóng băng mặt đất! Hãy leo lên đá băng!",
            ["cz"] = "Moder zmrazuje zem! Vylezte na ledové skály!",
        },
        ["rift_frost_floor_warn"] = new Dictionary<string, string>
        {
            ["ko"] = "바닥이 얼어붙습니다! 얼음 바위 위로 올라가세요!",
            ["en"] = "The floor is freezing! Climb onto the ice rocks!",
            ["ru"] = "Пол замерзает! Забирайтесь на ледяные скалы!",
            ["de"] = "Der Boden gefriert! Klettert auf die Eisfelsen!",
            ["pt_BR"] = "O chão está congelando! Suba nas rochas de gelo!",
            ["zh-cn"] = "地面正在冻结!爬上冰岩!",
            ["ja"] = "床が凍りつく!氷岩の上に登れ!",
            ["vi"] = "Mặt đất đang đóng băng! Hãy leo lên đá băng!",
            ["cz"] = "Podlaha zamrzá! Vylezte na ledové skály!",
        },
        ["rift_frozen"] = new Dictionary<string, string>
        {
            ["ko"] = "얼어붙었습니다!",
            ["en"] = "You are frozen!",
            ["ru"] = "Вы заморожены!",
            ["de"] = "Du bist eingefroren!",
            ["pt_BR"] = "Você foi congelado!",
            ["zh-cn"] = "你被冻住了!",
            ["ja"] = "凍りついた!",
            ["vi"] = "Bạn đã bị đóng băng!",
            ["cz"] = "Jste zmrazeni!",
        },
        ["rift_back_shake"] = new Dictionary<string, string>
        {
            ["ko"] = "모더가 등에 오른 자를 떨쳐냅니다!",
            ["en"] = "Moder shakes you off her back!",
            ["ru"] = "Модер сбрасывает вас со спины!",
            ["de"] = "Moder schüttelt dich von ihrem Rücken!",
            ["pt_BR"] = "Moder te sacode das costas!",
            ["zh-cn"] = "莫德把你从背上甩了下去!",
            ["ja"] = "モーダーが背中から振り落とした!",
            ["vi"] = "Moder hất bạn khỏi lưng!",
            ["cz"] = "Moder vás setřásá ze zad!",
        },
        ["rift_back_shake_plains"] = new Dictionary<string, string>
        {
            ["ko"] = "야글루스가 몸에 오른 자를 떨쳐냅니다!",
            ["en"] = "Yagluth shakes you off his body!",
            ["ru"] = "Яглут сбрасывает вас с себя!",
            ["de"] = "Yagluth schüttelt dich von seinem Körper!",
            ["pt_BR"] = "Yagluth te sacode do corpo dele!",
            ["zh-cn"] = "雅戈路斯把你从身上甩了下去!",
            ["ja"] = "ヤグルスが体から振り落とした!",
            ["vi"] = "Yagluth hất bạn khỏi người!",
            ["cz"] = "Yagluth vás setřásá ze svého těla!",
        },
        ["rift_clear_coin_reward"] = new Dictionary<string, string>
        {
            ["ko"] = "클리어 보상: 금화 {0}개를 받았습니다",
            ["en"] = "Clear reward: {0} coins received",
            ["ru"] = "Награда за прохождение: получено монет: {0}",
            ["de"] = "Abschlussbelohnung: {0} Münzen erhalten",
            ["pt_BR"] = "Recompensa de conclusão: {0} moedas recebidas",
            ["zh-cn"] = "通关奖励:获得 {0} 枚金币",
            ["ja"] = "クリア報酬:コインを{0}枚獲得",
            ["vi"] = "Phần thưởng hoàn thành: nhận {0} xu",
            ["cz"] = "Odměna za dokončení: získáno {0} mincí",
        },
        ["rift_tier_swamp"] = new Dictionary<string, string>
        {
            ["ko"] = "늪 균열",
            ["en"] = "Swamp Rift",
            ["ru"] = "Разлом Болот",
            ["de"] = "Sumpf-Riss",
            ["pt_BR"] = "Fenda do Pântano",
            ["zh-cn"] = "沼泽裂隙",
            ["ja"] = "沼地の亀裂",
            ["vi"] = "Khe nứt Đầm lầy",
            ["cz"] = "Trhlina Bažin",
        },
        ["rift_tier_blackforest"] = new Dictionary<string, string>
        {
            ["ko"] = "검은숲 균열",
            ["en"] = "Black Forest Rift",
            ["ru"] = "Разлом Чёрного леса",
            ["de"] = "Schwarzwald-Riss",
            ["pt_BR"] = "Fenda da Floresta Negra",
            ["zh-cn"] = "黑森林裂隙",
            ["ja"] = "黒い森の亀裂",
            ["vi"] = "Khe nứt Rừng Đen",
            ["cz"] = "Trhlina Černého lesa",
        },
        ["rift_tier_deepnorth"] = new Dictionary<string, string>
        {
            ["ko"] = "북부 균열",
            ["en"] = "Deep North Rift",
            ["ru"] = "Разлом Дальнего севера",
            ["de"] = "Hoher-Norden-Riss",
            ["pt_BR"] = "Fenda do Extremo Norte",
            ["zh-cn"] = "极北裂隙",
            ["ja"] = "極北の亀裂",
            ["vi"] = "Khe nứt Cực Bắc",
            ["cz"] = "Trhlina Hlubokého severu",
        },
        ["rift_board_title_solo"] = new Dictionary<string, string>
        {
            ["ko"] = "도전자 기록 - 1인",
            ["en"] = "Challenger Records - Solo",
            ["ru"] = "Рекорды - один игрок",
            ["de"] = "Bestenliste - Solo",
            ["pt_BR"] = "Recordes - Solo",
            ["zh-cn"] = "挑战者记录 - 单人",
            ["ja"] = "挑戦者記録 - ソロ",
            ["vi"] = "Kỷ lục thử thách - Một người",
            ["cz"] = "Rekordy - sólo",
        },
        ["rift_board_title_duo"] = new Dictionary<string, string>
        {
            ["ko"] = "도전자 기록 - 2인",
            ["en"] = "Challenger Records - Duo",
            ["ru"] = "Рекорды - два игрока",
            ["de"] = "Bestenliste - Duo",
            ["pt_BR"] = "Recordes - Dupla",
            ["zh-cn"] = "挑战者记录 - 双人",
            ["ja"] = "挑戦者記録 - ペア",
            ["vi"] = "Kỷ lục thử thách - Hai người",
            ["cz"] = "Rekordy - dvojice",
        },
        ["rift_board_columns"] = new Dictionary<string, string>
        {
            ["ko"] = "순위|이름|직업|공략 시간",
            ["en"] = "Rank|Name|Job|Time",
            ["ru"] = "Место|Имя|Класс|Время",
            ["de"] = "Rang|Name|Beruf|Zeit",
            ["pt_BR"] = "Pos.|Nome|Classe|Tempo",
            ["zh-cn"] = "排名|名称|职业|用时",
            ["ja"] = "順位|名前|職業|タイム",
            ["vi"] = "Hạng|Tên|Nghề|Thời gian",
            ["cz"] = "Pořadí|Jméno|Povolání|Čas",
        },
        ["rift_board_level_range"] = new Dictionary<string, string>
        {
            ["ko"] = "Lv {0}~{1}",
            ["en"] = "Lv {0}~{1}",
            ["ru"] = "Ур. {0}~{1}",
            ["de"] = "Lv {0}~{1}",
            ["pt_BR"] = "Nv {0}~{1}",
            ["zh-cn"] = "Lv {0}~{1}",
            ["ja"] = "Lv {0}~{1}",
            ["vi"] = "Lv {0}~{1}",
            ["cz"] = "Lv {0}~{1}",
        },
        ["rift_gate_denied"] = new Dictionary<string, string>
        {
            ["ko"] = "이 균열은 연 사람과 그 파티원만 입장할 수 있습니다.",
            ["en"] = "Only the opener and their party member can enter this Rift.",
            ["ru"] = "В этот разлом могут войти только открывший его игрок и его напарник.",
            ["de"] = "Nur der Öffner und sein Gruppenmitglied können diesen Riss betreten.",
            ["pt_BR"] = "Somente quem abriu a Fenda e seu parceiro de grupo podem entrar.",
            ["zh-cn"] = "只有开启者及其队友可以进入此裂隙。",
            ["ja"] = "この亀裂には開いた人とそのパーティーメンバーだけが入れます。",
            ["vi"] = "Chỉ người mở và đồng đội trong nhóm mới có thể vào Khe nứt này.",
            ["cz"] = "Do této trhliny může vstoupit jen ten, kdo ji otevřel, a jeho spoluhráč.",
        },
        ["rift_gate_full"] = new Dictionary<string, string>
        {
            ["ko"] = "이미 진행 중인 균열입니다.",
            ["en"] = "This Rift is already in progress.",
            ["ru"] = "Этот разлом уже занят.",
            ["de"] = "Dieser Riss ist bereits im Gange.",
            ["pt_BR"] = "Esta Fenda já está em andamento.",
            ["zh-cn"] = "此裂隙已在进行中。",
            ["ja"] = "この亀裂はすでに進行中です。",
            ["vi"] = "Khe nứt này đang được tiến hành.",
            ["cz"] = "Tato trhlina už probíhá.",
        },
        ["rift_gate_limit"] = new Dictionary<string, string>
        {
            ["ko"] = "오늘은 이미 이 균열을 사용했습니다. 내일 다시 시도하세요.",
            ["en"] = "You've already used this Rift today. Try again tomorrow.",
            ["ru"] = "Вы уже использовали этот разлом сегодня. Попробуйте завтра.",
            ["de"] = "Du hast diesen Riss heute bereits genutzt. Versuche es morgen wieder.",
            ["pt_BR"] = "Você já usou esta Fenda hoje. Tente novamente amanhã.",
            ["zh-cn"] = "你今天已经使用过此裂隙，请明天再试。",
            ["ja"] = "今日はすでにこの亀裂を利用しました。また明日お試しください。",
            ["vi"] = "Hôm nay bạn đã dùng Khe nứt này. Hãy thử lại vào ngày mai.",
            ["cz"] = "Tuto trhlinu jsi dnes už použil. Zkus to znovu zítra.",
        },
        ["rift_gate_wait"] = new Dictionary<string, string>
        {
            ["ko"] = "균열이 진행 중입니다. 잠시 기다려 주세요.",
            ["en"] = "A rift is already in progress. Please wait.",
            ["ru"] = "Разлом уже идёт. Пожалуйста, подождите.",
            ["de"] = "Ein Riss ist bereits im Gange. Bitte warte.",
            ["pt_BR"] = "Uma Fenda já está em andamento. Aguarde um momento.",
            ["zh-cn"] = "裂隙正在进行中，请稍候。",
            ["ja"] = "亀裂が進行中です。しばらくお待ちください。",
            ["vi"] = "Một Khe nứt đang diễn ra. Vui lòng chờ.",
            ["cz"] = "Trhlina už probíhá. Chvíli počkej.",
        },
        ["rift_altar_limit"] = new Dictionary<string, string>
        {
            ["ko"] = "오늘은 이미 이 균열을 사용했습니다. 내일 다시 시도하세요.",
            ["en"] = "You've already used this Rift today. Try again tomorrow.",
            ["ru"] = "Вы уже использовали этот разлом сегодня. Попробуйте завтра.",
            ["de"] = "Du hast diesen Riss heute bereits genutzt. Versuche es morgen wieder.",
            ["pt_BR"] = "Você já usou esta Fenda hoje. Tente novamente amanhã.",
            ["zh-cn"] = "你今天已经使用过此裂隙，请明天再试。",
            ["ja"] = "今日はすでにこの亀裂を利用しました。また明日お試しください。",
            ["vi"] = "Hôm nay bạn đã dùng Khe nứt này. Hãy thử lại vào ngày mai.",
            ["cz"] = "Tuto trhlinu jsi dnes už použil. Zkus to znovu zítra.",
        },
        ["rift_royalty_blocked"] = new Dictionary<string, string>
        {
            ["ko"] = "왕족 버프가 있는 동안에는 균열에 들어갈 수 없습니다",
            ["en"] = "You cannot enter a Rift while you have the Royalty buff",
            ["ru"] = "Пока у вас есть бафф «Королевская особа», входить в Разлом нельзя",
            ["de"] = "Mit dem Königtum-Buff kannst du keinen Riss betreten",
            ["pt_BR"] = "Você não pode entrar em uma Fenda com o buff de Realeza",
            ["zh-cn"] = "拥有王权增益时无法进入裂隙",
            ["ja"] = "王族バフがある間は亀裂に入れません",
            ["vi"] = "Không thể vào Khe nứt khi đang có hiệu ứng Hoàng tộc",
            ["cz"] = "S bufem Královský původ nelze vstoupit do trhliny",
        },
        ["rift_royalty_kicked"] = new Dictionary<string, string>
        {
            ["ko"] = "왕족 버프를 얻어 균열에서 퇴출되었습니다",
            ["en"] = "You gained the Royalty buff and were removed from the Rift",
            ["ru"] = "Вы получили бафф «Королевская особа» и были изгнаны из Разлома",
            ["de"] = "Du hast den Königtum-Buff erhalten und wurdest aus dem Riss entfernt",
            ["pt_BR"] = "Você obteve o buff de Realeza e foi removido da Fenda",
            ["zh-cn"] = "你获得了王权增益,已被移出裂隙",
            ["ja"] = "王族バフを得たため亀裂から退出させられました",
            ["vi"] = "Bạn nhận hiệu ứng Hoàng tộc nên đã bị đưa ra khỏi Khe nứt",
            ["cz"] = "Získal jsi buf Královský původ a byl jsi odveden z trhliny",
        },
        ["rift_party_failed"] = new Dictionary<string, string>
        {
            ["ko"] = "2인 파티 균열이 실패하였습니다",
            ["en"] = "The 2-person party Rift has failed",
            ["ru"] = "Разлом для группы из 2 человек провален",
            ["de"] = "Der Riss für das 2er-Team ist gescheitert",
            ["pt_BR"] = "A Fenda da dupla falhou",
            ["zh-cn"] = "双人组队裂隙挑战失败",
            ["ja"] = "2人パーティの亀裂は失敗しました",
            ["vi"] = "Khe nứt nhóm 2 người đã thất bại",
            ["cz"] = "Trhlina pro dvoučlennou skupinu selhala",
        },
        ["rift_failed"] = new Dictionary<string, string>
        {
            ["ko"] = "균열이 실패하였습니다",
            ["en"] = "The Rift has failed",
            ["ru"] = "Разлом провален",
            ["de"] = "Der Riss ist gescheitert",
            ["pt_BR"] = "A Fenda falhou",
            ["zh-cn"] = "裂隙挑战失败",
            ["ja"] = "亀裂は失敗しました",
            ["vi"] = "Khe nứt đã thất bại",
            ["cz"] = "Trhlina selhala",
        },
        ["rift_rejoin_hint"] = new Dictionary<string, string>
        {
            ["ko"] = "균열 밖으로 나갔습니다. 지상에 도착한 뒤 5초 안에 포탈로 다시 들어가면 균열을 이어갈 수 있습니다",
            ["en"] = "You left the Rift. Re-enter the gateway within 5 seconds of landing to continue",
            ["ru"] = "Вы покинули Разлом. Войдите в портал снова в течение 5 секунд после приземления, чтобы продолжить",
            ["de"] = "Du hast den Riss verlassen. Betritt das Portal innerhalb von 5 Sekunden nach der Landung erneut, um weiterzumachen",
            ["pt_BR"] = "Você saiu da Fenda. Entre no portal novamente em até 5 segundos após pousar para continuar",
            ["zh-cn"] = "你离开了裂隙。落地后5秒内重新进入传送门即可继续",
            ["ja"] = "亀裂の外に出ました。着地後5秒以内にゲートウェイへ再び入ると続行できます",
            ["vi"] = "Bạn đã rời khỏi Khe nứt. Hãy vào lại cổng trong 5 giây sau khi hạ cánh để tiếp tục",
            ["cz"] = "Opustil jsi trhlinu. Do 5 sekund po dopadu znovu vstup do brány a pokračuj",
        },
        ["rift_taunt_mire"] = new Dictionary<string, string>
        {
            ["ko"] = "썩은 늪에 잠겨라!",
            ["en"] = "Sink into the rotten mire!",
            ["ru"] = "Утони в гнилой трясине!",
            ["de"] = "Versinkt im faulen Morast!",
            ["pt_BR"] = "Afundem no pântano podre!",
            ["zh-cn"] = "沉入腐败的沼泽吧!",
            ["ja"] = "腐った沼に沈め!",
            ["vi"] = "Hãy chìm vào đầm lầy mục nát!",
            ["cz"] = "Utoňte v prohnilé bažině!",
        },
        ["rift_taunt_vine"] = new Dictionary<string, string>
        {
            ["ko"] = "뿌리여, 침입자를 휘감아라!",
            ["en"] = "Roots, seize the intruders!",
            ["ru"] = "Корни, схватите чужаков!",
            ["de"] = "Wurzeln, ergreift die Eindringlinge!",
            ["pt_BR"] = "Raízes, agarrem os invasores!",
            ["zh-cn"] = "树根啊,缠住入侵者!",
            ["ja"] = "根よ、侵入者に絡みつけ!",
            ["vi"] = "Rễ cây, hãy siết chặt kẻ xâm nhập!",
            ["cz"] = "Kořeny, uchvaťte vetřelce!",
        },
        ["rift_taunt_storm"] = new Dictionary<string, string>
        {
            ["ko"] = "폭풍이여, 번개를 내려라!",
            ["en"] = "Storm, rain down lightning!",
            ["ru"] = "Буря, обрушь молнии!",
            ["de"] = "Sturm, schleudere Blitze herab!",
            ["pt_BR"] = "Tempestade, desça os raios!",
            ["zh-cn"] = "风暴啊,降下雷霆吧!",
            ["ja"] = "嵐よ、雷を落とせ!",
            ["vi"] = "Bão tố, hãy giáng sấm sét!",
            ["cz"] = "Bouře, sešli blesky!",
        },
        ["rift_taunt_spike"] = new Dictionary<string, string>
        {
            ["ko"] = "뼈가 너희를 꿰뚫으리라!",
            ["en"] = "My bones shall pierce you!",
            ["ru"] = "Мои кости пронзят вас!",
            ["de"] = "Meine Knochen werden euch durchbohren!",
            ["pt_BR"] = "Meus ossos irão perfurá-los!",
            ["zh-cn"] = "骨刺将贯穿你们!",
            ["ja"] = "骨が貴様らを貫く!",
            ["vi"] = "Xương của ta sẽ xuyên thủng các ngươi!",
            ["cz"] = "Mé kosti vás probodnou!",
        },
        ["rift_taunt_orb"] = new Dictionary<string, string>
        {
            ["ko"] = "부패의 포자를 받아라!",
            ["en"] = "Take my rotting spores!",
            ["ru"] = "Примите мои гнилые споры!",
            ["de"] = "Nehmt meine faulenden Sporen!",
            ["pt_BR"] = "Recebam meus esporos podres!",
            ["zh-cn"] = "接受腐败孢子吧!",
            ["ja"] = "腐敗の胞子を受けよ!",
            ["vi"] = "Hãy nhận bào tử thối rữa của ta!",
            ["cz"] = "Přijměte mé hnijící spóry!",
        },
        ["rift_admin_not_recognized"] = new Dictionary<string, string>
        {
            ["ko"] = "Admin 우회가 켜져 있지만 서버 어드민으로 인식되지 않았습니다. 서버 adminlist.txt에 내 ID를 추가하세요.",
            ["en"] = "Admin bypass is on, but you are not recognized as a server admin. Add your ID to the server's adminlist.txt.",
            ["ru"] = "Обход для админа включён, но вы не распознаны как админ сервера. Добавьте свой ID в adminlist.txt сервера.",
            ["de"] = "Admin-Bypass ist aktiv, aber du wirst nicht als Server-Admin erkannt. Trage deine ID in die adminlist.txt des Servers ein.",
            ["pt_BR"] = "O bypass de admin está ativo, mas você não foi reconhecido como admin do servidor. Adicione seu ID ao adminlist.txt do servidor.",
            ["zh-cn"] = "已开启管理员绕过,但你未被识别为服务器管理员。请将你的ID添加到服务器的adminlist.txt。",
            ["ja"] = "管理者バイパスは有効ですが、サーバー管理者として認識されていません。サーバーのadminlist.txtに自分のIDを追加してください。",
            ["vi"] = "Đã bật bỏ qua điều kiện cho admin nhưng bạn chưa được nhận là admin máy chủ. Hãy thêm ID của bạn vào adminlist.txt của máy chủ.",
            ["cz"] = "Admin bypass je zapnutý, ale nejsi rozpoznán jako admin serveru. Přidej své ID do souboru adminlist.txt na serveru.",
        },
        ["rift_return_countdown"] = new Dictionary<string, string>
        {
            ["ko"] = "{0}초 후 리프트 위치로 이동합니다",
            ["en"] = "Returning to the Rift location in {0}s",
            ["ru"] = "Возвращение к месту разлома через {0} с",
            ["de"] = "Rückkehr zum Riss-Ort in {0} s",
            ["pt_BR"] = "Retornando ao local da Fenda em {0}s",
            ["zh-cn"] = "{0}秒后返回裂隙位置",
            ["ja"] = "{0}秒後に亀裂の場所へ戻ります",
            ["vi"] = "Quay về vị trí Khe nứt sau {0} giây",
            ["cz"] = "Návrat na místo trhliny za {0} s",
        },
        ["rift_clear_returned"] = new Dictionary<string, string>
        {
            ["ko"] = "균열을 클리어하고 귀환했습니다",
            ["en"] = "Rift cleared - you have returned",
            ["ru"] = "Разлом пройден — вы вернулись",
            ["de"] = "Riss gemeistert — du bist zurückgekehrt",
            ["pt_BR"] = "Fenda concluída — você retornou",
            ["zh-cn"] = "裂隙通关,已返回",
            ["ja"] = "亀裂をクリアして帰還しました",
            ["vi"] = "Đã vượt Khe nứt và quay về",
            ["cz"] = "Trhlina dokončena — vrátil ses",
        },
        ["rift_return_coin_hint"] = new Dictionary<string, string>
        {
            ["ko"] = "스킬포인트 코인을 획득하면 귀환합니다",
            ["en"] = "Pick up the Skill Point coin to return",
            ["ru"] = "Подберите монету очков навыков, чтобы вернуться",
            ["de"] = "Sammle die Fertigkeitspunkt-Münze ein, um zurückzukehren",
            ["pt_BR"] = "Pegue a moeda de pontos de habilidade para retornar",
            ["zh-cn"] = "拾取技能点硬币后即可返回",
            ["ja"] = "スキルポイントコインを拾うと戻ります",
            ["vi"] = "Nhặt đồng xu điểm kỹ năng để quay về",
            ["cz"] = "Seber minci dovednostních bodů a vrátíš se",
        },
        ["rift_abandon_guide"] = new Dictionary<string, string>
        {
            ["ko"] = "균열을 중도 포기하려면 Alt + X 키를 누르세요.\n포탈을 탔던 위치로 돌아갑니다.\n(클리어 후에는 성공 귀환)",
            ["en"] = "Press Alt + X to abandon this rift.\nYou will return to where you entered the portal.\n(After clearing, it counts as a successful return.)",
            ["ru"] = "Нажмите Alt + X, чтобы покинуть разлом.\nВы вернётесь туда, где вошли в портал.\n(После прохождения это считается успешным возвращением.)",
            ["de"] = "Drücke Alt + X, um den Riss aufzugeben.\nDu kehrst dorthin zurück, wo du das Portal betreten hast.\n(Nach dem Abschluss zählt es als erfolgreiche Rückkehr.)",
            ["pt_BR"] = "Pressione Alt + X para abandonar esta fenda.\nVocê voltará ao local onde entrou no portal.\n(Após concluir, conta como retorno bem-sucedido.)",
            ["zh-cn"] = "按 Alt + X 可中途放弃裂隙。\n你将回到进入传送门的位置。\n(通关后视为成功返回。)",
            ["ja"] = "Alt + X キーで亀裂を放棄できます。\nポータルに入った場所へ戻ります。\n(クリア後は成功帰還として扱われます。)",
            ["vi"] = "Nhấn Alt + X để bỏ cuộc Khe nứt này.\nBạn sẽ quay về nơi đã vào cổng.\n(Sau khi vượt Khe nứt, đây là lần quay về thành công.)",
            ["cz"] = "Stiskni Alt + X pro opuštění trhliny.\nVrátíš se na místo, kde jsi vstoupil do portálu.\n(Po dokončení se počítá jako úspěšný návrat.)",
        },
        ["rift_taunt_floor_wave"] = new Dictionary<string, string>
        {
            ["ko"] = "누가 잘뛰나 보자~!",
            ["en"] = "Let's see who runs best!",
            ["ru"] = "Посмотрим, кто быстрее бегает!",
            ["de"] = "Mal sehen, wer am besten rennt!",
            ["pt_BR"] = "Vamos ver quem corre melhor!",
            ["zh-cn"] = "看看谁跑得快！",
            ["ja"] = "誰が速く走れるか見せてもらおう！",
            ["vi"] = "Xem ai chạy giỏi nào!",
            ["cz"] = "Uvidíme, kdo líp uteče!",
        },
        ["rift_taunt_ground"] = new Dictionary<string, string>
        {
            ["ko"] = "대지가 끓어오른다!",
            ["en"] = "The ground boils!",
            ["ru"] = "Земля закипает!",
            ["de"] = "Der Boden kocht!",
            ["pt_BR"] = "O chão ferve!",
            ["zh-cn"] = "大地沸腾了！",
            ["ja"] = "大地が煮えたぎる！",
            ["vi"] = "Mặt đất sôi sục!",
            ["cz"] = "Země se vaří!",
        },
        ["rift_next_floor"] = new Dictionary<string, string>
        {
            ["ko"] = "{0}층 다음 웨이브~!",
            ["en"] = "{0}F Next Wave~!",
            ["ru"] = "{0}-й этаж, следующая волна!",
            ["de"] = "Etage {0}: nächste Welle!",
            ["pt_BR"] = "Andar {0}: próxima onda!",
            ["zh-cn"] = "第{0}层 下一波！",
            ["ja"] = "{0}階 次のウェーブ！",
            ["vi"] = "Tầng {0}: đợt tiếp theo!",
            ["cz"] = "Patro {0}: další vlna!",
        },
        ["rift_next_wave_timer"] = new Dictionary<string, string>
        {
            ["ko"] = "다음 웨이브: {0}초",
            ["en"] = "Next wave: {0}s",
            ["ru"] = "Следующая волна: {0} с",
            ["de"] = "Nächste Welle: {0} s",
            ["pt_BR"] = "Próxima onda: {0}s",
            ["zh-cn"] = "下一波：{0}秒",
            ["ja"] = "次のウェーブ：{0}秒",
            ["vi"] = "Đợt tiếp theo: {0} giây",
            ["cz"] = "Další vlna: {0} s",
        },
    };
}
