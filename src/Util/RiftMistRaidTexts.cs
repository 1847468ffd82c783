/*
 * Holds the raid's player-facing texts as a two-level lookup: a text id selects an inner table,
 * and that table maps a language code to the text in that language. The ids are exposed as
 * constants, so callers pass a constant to TryGet instead of spelling the id out. WindowKey turns
 * a small integer into one of the three attack-window ids, which then goes through the same TryGet
 * lookup. The table is built once, before the class is first used, and has 39 entries, one for
 * each constant. Every entry carries the same nine language codes: ko, en, ru, de, pt_BR, zh-cn,
 * ja, vi and cz. Five of the texts are format strings with a single {0} slot, and the rest contain
 * no braces at all.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Telegraph strings for the mist raid, keyed by text id and language code.
    /// </summary>
    internal static class RiftMistRaidTexts
    {
        // Role announce.
        internal const string RoleTank = "rift_role_tank";
        /// <summary>
        /// RoleTank above, this key and RoleHealer hold bare role names of a word or two (English
        /// Tank, DPS, Healer), unlike the RoleYou keys below, which hold whole sentences. The
        /// sentences spell the role names out literally instead of reusing these entries, so
        /// renaming a role means editing both sets in all nine languages.
        /// </summary>
        internal const string RoleDps = "rift_role_dps";
        /// <summary>
        /// Heal-role name, a bare noun with no slot like the other two. The vi entries call the
        /// role Hồi máu both here and inside RoleYouHealer and RolesWarn, so when one of them is
        /// edited the names and sentences must be kept matched in each language.
        /// </summary>
        internal const string RoleHealer = "rift_role_healer";
        /// <summary>
        /// Sentence for the player given the tank role: face the Queen and block her pincers and
        /// waves with the shield to protect allies. It has no placeholder, so it can be shown
        /// without formatting.
        /// </summary>
        internal const string RoleYouTank = "rift_role_you_tank";
        /// <summary>
        /// Tells the damage role to pour damage in while the Queen is defenseless or staggered, and
        /// to break her crown. Those two states are the ones WindowScream and WindowCrown announce
        /// below, so a wording change there should be mirrored here to keep the terms consistent.
        /// </summary>
        internal const string RoleYouDps = "rift_role_you_dps";
        /// <summary>
        /// Tells the healer to carry the healing lantern and keep the tank up first.
        /// LanternFloorHint below covers the case where nobody holds this role and the lantern lies
        /// on the floor instead.
        /// </summary>
        internal const string RoleYouHealer = "rift_role_you_healer";
        /// <summary>
        /// Text for a circle that already has its holder. It promises that a player who stays put
        /// becomes DPS; that outcome is stated only in these strings, so if the rule changes, all
        /// nine texts have to be reworded by hand.
        /// </summary>
        internal const string RolesFull = "rift_roles_full";

        // Pincer resolution.
        internal const string FxBlocked = "rift_fx_blocked";
        /// <summary>
        /// FxBlocked above, this key and FxWindow are one- or two-word exclamations (Blocked!,
        /// Protected, Weak point!) rather than sentences, and none of them has a placeholder.
        /// </summary>
        internal const string FxProtected = "rift_fx_protected";
        /// <summary>
        /// English reads Weak point!. Unlike the three attack-window texts further down, it carries
        /// no seconds count and needs no formatting.
        /// </summary>
        internal const string FxWindow = "rift_fx_window";

        // Health verdict.
        internal const string TauntVerdict = "rift_taunt_verdict";
        /// <summary>
        /// TauntVerdict above is the boss line announcing the halving. This key is a format string
        /// whose {0} receives the seconds left before everyone's health drops to half: formatting
        /// the en text with 5 gives In 5 seconds everyone's health drops to half. If it is shown
        /// without formatting, the braces appear literally.
        /// </summary>
        internal const string VerdictWarn = "rift_verdict_warn";
        /// <summary>
        /// Follow-up once the halving has happened, sending players to a healing lantern. It has no
        /// slot, so it can be displayed as it is.
        /// </summary>
        internal const string VerdictAfter = "rift_verdict_after";
        /// <summary>
        /// Covers the no-healer case: the lantern lies on the floor and anyone can pick it up. It
        /// is the counterpart of RoleYouHealer, which assumes a healer carries the lantern.
        /// </summary>
        internal const string LanternFloorHint = "rift_lantern_floor_hint";

        // Role self-assignment (stand on a seat).
        internal const string TauntRoles = "rift_taunt_roles";
        /// <summary>
        /// TauntRoles above is the boss taunt for picking seats. This text writes the 15-second
        /// limit and the seat counts Tank 1, DPS 3, Healer 2 (six seats in all) straight into each
        /// of the nine strings instead of taking them as arguments. Changing the time or the counts
        /// therefore means editing every language by hand.
        /// </summary>
        internal const string RolesWarn = "rift_roles_warn";
        /// <summary>
        /// First of three single-player lines: one player alternates between the tank, healer and
        /// DPS roles. The three solo keys are separate entries, so each needs its own lookup;
        /// nothing in this class ties them into one message.
        /// </summary>
        internal const string RoleSolo = "rift_role_solo";
        /// <summary>
        /// Second solo line, fixing the on-screen colour code: blue for tank, green for healer,
        /// orange for DPS. The colours are named in words in every language, so changing a colour
        /// means changing all nine strings.
        /// </summary>
        internal const string RoleSolo2 = "rift_role_solo_2";
        /// <summary>
        /// Third solo line: act on the shown role and, while there are no role skills yet, just
        /// avoid the existing patterns.
        /// </summary>
        internal const string RoleSolo3 = "rift_role_solo_3";

        // Learning mode: coaching one-liners and demonstration banners.
        internal const string CoachJudge = "rift_solo_coach_judge";
        /// <summary>
        /// CoachJudge above tells the player to pick up a lantern to recover health. This key tells
        /// them to step on all three lights and to block when pulled; the count 3 is written
        /// literally into each string.
        /// </summary>
        internal const string CoachScream = "rift_solo_coach_scream";
        /// <summary>
        /// Blue tiles are where to stand and purple tiles deal damage. As with the solo colour
        /// code, the colours exist only as words in the nine texts.
        /// </summary>
        internal const string CoachSweep = "rift_solo_coach_sweep";
        /// <summary>
        /// Face the boss and block with the shield, the short coaching form of what PincerYou says
        /// below.
        /// </summary>
        internal const string CoachPincer = "rift_solo_coach_pincer";
        /// <summary>
        /// Keep blocking and stand in the shade behind the shield.
        /// </summary>
        internal const string CoachRings = "rift_solo_coach_rings";
        /// <summary>
        /// Stay inside the lantern aura; a bare instruction with no slot.
        /// </summary>
        internal const string CoachToxic = "rift_solo_coach_toxic";
        /// <summary>
        /// Deal damage within 10 seconds to break the crown. The 10 is literal in every language;
        /// InterruptWarn below gives the same advice without any time.
        /// </summary>
        internal const string CoachCrown = "rift_solo_coach_crown";
        /// <summary>
        /// Boss line opening the demonstration: she is invincible until she has shown all her
        /// skills.
        /// </summary>
        internal const string TauntDemoStart = "rift_taunt_demo_start";
        /// <summary>
        /// Banner counterpart of the taunt above. It states that the Queen's health will not drop
        /// until she has shown every skill and asks the player to learn the patterns.
        /// </summary>
        internal const string DemoBanner = "rift_demo_banner";
        /// <summary>
        /// Boss line closing the demonstration: now the real fight begins.
        /// </summary>
        internal const string TauntDemoEnd = "rift_taunt_demo_end";
        /// <summary>
        /// Banner counterpart of the closing taunt: the demonstration is over and damage now goes
        /// through. The start and end texts come in taunt-and-banner pairs, and each member of a
        /// pair is a separate id needing its own TryGet call.
        /// </summary>
        internal const string DemoEndBanner = "rift_demo_end_banner";

        // Pincer warning + attack windows.
        internal const string TauntPincer = "rift_taunt_pincer";
        /// <summary>
        /// TauntPincer above is the boss line. This text is for the pincer's target: face the boss
        /// and block, because if they run, everyone gets hit. Unlike PincerOther it has no slot for
        /// a name.
        /// </summary>
        internal const string PincerYou = "rift_pincer_you";
        /// <summary>
        /// Text for everyone except the target. {0} takes the target's name: formatting the en text
        /// with Player2 gives Player2 is the target of the pincer. Help them block it. The ko and
        /// ja texts attach an honorific suffix directly after {0}, so only the bare name should be
        /// passed, with no title of its own.
        /// </summary>
        internal const string PincerOther = "rift_pincer_other";
        /// <summary>
        /// One of the three attack-window format strings reached through WindowKey; {0} takes the
        /// seconds remaining. It also states a +25% damage-taken bonus literally in every language,
        /// so the figure shown is not read from any argument. Formatting the en text with 8 ends in
        /// Attack now (8s).
        /// </summary>
        internal const string WindowScream = "rift_window_scream";
        /// <summary>
        /// Interrupt-success text: the Queen is staggered. {0} is again the seconds left, written
        /// as ({0}s) in en and ({0} с) in ru, so a bare number without a unit should be passed.
        /// </summary>
        internal const string WindowCrown = "rift_window_crown";
        /// <summary>
        /// Plainest of the three windows: Blocked! Attack now ({0}s). It is declared last here, but
        /// WindowKey returns it for cause 1.
        /// </summary>
        internal const string WindowPincer = "rift_window_pincer";

        // Crown interrupt.
        internal const string TauntInterrupt = "rift_taunt_interrupt";
        /// <summary>
        /// TauntInterrupt above is the boss line threatening the mist crown. This warning asks for
        /// damage before the crown is complete and says that attacks from the DPS role count more;
        /// the text only describes that weighting and does not set it.
        /// </summary>
        internal const string InterruptWarn = "rift_interrupt_warn";
        /// <summary>
        /// Outcome text for the crown completing, The crown exploded, with no slot.
        /// </summary>
        internal const string InterruptFail = "rift_interrupt_fail";

        /// <summary>
        /// Maps a cause code to the id of its attack-window text, or to null when the code has no
        /// window. The mapping does not follow the declaration order above: 1 gives WindowPincer, 2
        /// WindowCrown and 3 WindowScream.
        /// </summary>
        internal static string WindowKey(int cause)
        {
            // Plain integer switch rather than a lookup table, so a fourth window needs a new case
            // here, a new constant and a new Table entry. Without the entry, TryGet would return
            // false for the new id.
            switch (cause)
            {
                // Cause 1 yields rift_window_pincer, whose en text is Blocked! Attack now ({0}s).
                case 1: return WindowPincer;
                // Cause 2 yields the staggered text announced after an interrupt.
                case 2: return WindowCrown;
                // Cause 3 yields the text that carries the literal +25% bonus.
                case 3: return WindowScream;
                // Every other value, including 0, negatives and anything above 3, gives null. That
                // null must not reach TryGet, because Dictionary.TryGetValue throws
                // ArgumentNullException for a null key instead of returning false.
                default: return null;
            }
        }

        /// <summary>
        /// Fetches the per-language table for a text id. For an id not in Table it returns false
        /// and sets langs to null; that cannot happen for the constants above, since each has an
        /// entry. Choosing a language code and handling a missing one is left to the caller.
        /// </summary>
        internal static bool TryGet(string key, out Dictionary<string, string> langs)
        {
            // The inner dictionary is returned by reference, not copied, so anything added or
            // changed through langs is seen by every later lookup. Language keys use the default
            // case-sensitive ordinal comparer, so zh-cn and pt_BR must be spelled exactly, and
            // zh-CN or pt-BR would miss.
            return Table.TryGetValue(key, out langs);
        }

        /// <summary>
        /// Built by the static initializer before the class is first used. Because it is readonly
        /// it cannot be reassigned, but the dictionaries themselves stay mutable. The entries use
        /// indexer syntax, which assigns rather than adds, so two entries under the same id would
        /// not throw: the later one would silently replace the earlier. Each inner table lists its
        /// languages in the same order, from ko to cz.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
            {
                [RoleTank] = new Dictionary<string, string>
                {
                    ["ko"]    = "탱커", ["en"]    = "Tank", ["ru"]    = "Танк", ["de"]    = "Tank",
                    ["pt_BR"] = "Tanque", ["zh-cn"] = "坦克", ["ja"]    = "タンク", ["vi"]    = "Tanker", ["cz"]    = "Tank"
                },
                [RoleDps] = new Dictionary<string, string>
                {
                    ["ko"]    = "딜러", ["en"]    = "DPS", ["ru"]    = "Урон", ["de"]    = "Schaden",
                    ["pt_BR"] = "Dano", ["zh-cn"] = "输出", ["ja"]    = "アタッカー", ["vi"]    = "Sát thương", ["cz"]    = "Útočník"
                },
                [RoleHealer] = new Dictionary<string, string>
                {
                    ["ko"]    = "힐러", ["en"]    = "Healer", ["ru"]    = "Целитель", ["de"]    = "Heiler",
                    ["pt_BR"] = "Curandeiro", ["zh-cn"] = "治疗", ["ja"]    = "ヒーラー", ["vi"]    = "Hồi máu", ["cz"]    = "Léčitel"
                },
                [RoleYouTank] = new Dictionary<string, string>
                {
                    ["ko"]    = "당신은 탱커입니다. 여왕을 바라보고 방패로 집게와 파동을 막아 동료를 지키세요",
                    ["en"]    = "You are the Tank. Face the Queen and block her pincers and waves to protect your allies",
                    ["ru"]    = "Вы танк. Повернитесь к Королеве и блокируйте её клешни и волны, чтобы защитить союзников",
                    ["de"]    = "Du bist der Tank. Stell dich der Königin zugewandt auf und blocke ihre Zangen und Wellen, um deine Verbündeten zu schützen",
                    ["pt_BR"] = "Você é o Tanque. Encare a Rainha e bloqueie suas pinças e ondas para proteger seus aliados",
                    ["zh-cn"] = "你是坦克。面向女王,用盾牌挡住她的钳击和冲击波来保护队友",
                    ["ja"]    = "あなたはタンクです。女王に向き合い、盾でハサミと衝撃波を防いで仲間を守ってください",
                    ["vi"]    = "Bạn là Tanker. Hãy đối mặt Nữ Hoàng và dùng khiên chặn kẹp và sóng để bảo vệ đồng đội",
                    ["cz"]    = "Jste tank. Stůjte čelem ke Královně a štítem blokujte její kleště a vlny, abyste ochránili spojence"
                },
                [RoleYouDps] = new Dictionary<string, string>
                {
                    ["ko"]    = "당신은 딜러입니다. 무방비와 경직 때 피해를 몰아넣고 왕관을 차단하세요",
                    ["en"]    = "You are DPS. Pour damage in when she is defenseless or staggered, and break her crown",
                    ["ru"]    = "Вы наносите урон. Обрушивайте урон, когда она беззащитна или оглушена, и разбейте её корону",
                    ["de"]    = "Du bist Schadensausteiler. Teile Schaden aus, wenn sie schutzlos oder benommen ist, und zerbrich ihre Krone",
                    ["pt_BR"] = "Você é o DPS. Concentre o dano quando ela estiver indefesa ou atordoada e quebre a coroa dela",
                    ["zh-cn"] = "你是输出。趁她无防备或被击晕时倾泻伤害,并打断她的王冠",
                    ["ja"]    = "あなたはアタッカーです。無防備や怯みの間にダメージを叩き込み、王冠を阻止してください",
                    ["vi"]    = "Bạn là DPS. Hãy dồn sát thương khi cô ta không phòng bị hoặc choáng, và phá vương miện của cô ta",
                    ["cz"]    = "Jste útočník. Soustřeďte poškození, když je bezbranná nebo omráčená, a zlomte její korunu"
                },
                [RoleYouHealer] = new Dictionary<string, string>
                {
                    ["ko"]    = "당신은 힐러입니다. 치유의 등불을 들고 탱커부터 채우세요",
                    ["en"]    = "You are the Healer. Carry the healing lantern and keep the Tank up first",
                    ["ru"]    = "Вы целитель. Несите целебный фонарь и в первую очередь поддерживайте танка",
                    ["de"]    = "Du bist der Heiler. Trag die Heillaterne und halte zuerst den Tank am Leben",
                    ["pt_BR"] = "Você é o Curandeiro. Carregue a lanterna de cura e mantenha o Tanque de pé primeiro",
                    ["zh-cn"] = "你是治疗。提着治愈灯笼,优先治疗坦克",
                    ["ja"]    = "あなたはヒーラーです。癒しのランタンを持ち、まずタンクを回復してください",
                    ["vi"]    = "Bạn là Hồi máu. Hãy mang đèn lồng chữa lành và hồi máu cho Tanker trước",
                    ["cz"]    = "Jste léčitel. Noste léčivou lucernu a nejdřív udržujte tanka při životě"
                },
                [RolesFull] = new Dictionary<string, string>
                {
                    ["ko"]    = "이 자리는 이미 찼습니다. 다른 자리로 옮기세요. 그대로 있으면 딜러가 됩니다",
                    ["en"]    = "This circle is already taken. Move to another one, or you will be DPS",
                    ["ru"]    = "Этот круг уже занят. Перейдите в другой, иначе станете бойцом урона",
                    ["de"]    = "Dieser Kreis ist bereits besetzt. Geh in einen anderen, sonst wirst du Schadensausteiler",
                    ["pt_BR"] = "Este círculo já está ocupado. Vá para outro, ou você será DPS",
                    ["zh-cn"] = "这个圈已被占用。请换到别的圈,否则你将成为输出",
                    ["ja"]    = "この円はすでに埋まっています。別の円へ移ってください。そのままだとアタッカーになります",
                    ["vi"]    = "Vòng này đã có người. Hãy sang vòng khác, nếu không bạn sẽ là DPS",
                    ["cz"]    = "Tento kruh je už obsazen. Přejděte do jiného, jinak budete útočník"
                },
                [FxBlocked] = new Dictionary<string, string>
                {
                    ["ko"]    = "막음!", ["en"]    = "Blocked!", ["ru"]    = "Заблокировано!", ["de"]    = "Geblockt!",
                    ["pt_BR"] = "Bloqueado!", ["zh-cn"] = "格挡!", ["ja"]    = "防いだ!", ["vi"]    = "Đã chặn!", ["cz"]    = "Zablokováno!"
                },
                [FxProtected] = new Dictionary<string, string>
                {
                    ["ko"]    = "보호됨", ["en"]    = "Protected", ["ru"]    = "Защищён", ["de"]    = "Geschützt",
                    ["pt_BR"] = "Protegido", ["zh-cn"] = "受保护", ["ja"]    = "保護", ["vi"]    = "Được bảo vệ", ["cz"]    = "Chráněn"
                },
                [FxWindow] = new Dictionary<string, string>
                {
                    ["ko"]    = "약점 노출!", ["en"]    = "Weak point!", ["ru"]    = "Уязвимость!", ["de"]    = "Schwachstelle!",
                    ["pt_BR"] = "Ponto fraco!", ["zh-cn"] = "弱点暴露!", ["ja"]    = "弱点露出!", ["vi"]    = "Lộ điểm yếu!", ["cz"]    = "Slabé místo!"
                },
                [TauntRoles] = new Dictionary<string, string>
                {
                    ["ko"]    = "자리를 골라라, 너희의 운명을 정해 주마~!",
                    ["en"]    = "Pick your seats, and I shall decide your fates~!",
                    ["ru"]    = "Выбирайте места, и я решу вашу судьбу~!",
                    ["de"]    = "Wählt eure Plätze, dann bestimme ich euer Schicksal~!",
                    ["pt_BR"] = "Escolham seus lugares, e eu decidirei seus destinos~!",
                    ["zh-cn"] = "选好位置吧,我来决定你们的命运~!",
                    ["ja"]    = "席を選ぶがいい、お前たちの運命を決めてやろう~!",
                    ["vi"]    = "Chọn chỗ đi, ta sẽ định đoạt số phận của các ngươi~!",
                    ["cz"]    = "Vyberte si místa a já rozhodnu o vašem osudu~!"
                },
                [RolesWarn] = new Dictionary<string, string>
                {
                    ["ko"]    = "15초 안에 원하는 자리에 서세요. 탱커 1 / 딜러 3 / 힐러 2",
                    ["en"]    = "Stand on a seat of your choice within 15 seconds. Tank 1 / DPS 3 / Healer 2",
                    ["ru"]    = "Встаньте на выбранное место в течение 15 секунд. Танк 1 / Урон 3 / Целитель 2",
                    ["de"]    = "Stell dich innerhalb von 15 Sekunden auf einen Platz deiner Wahl. Tank 1 / Schaden 3 / Heiler 2",
                    ["pt_BR"] = "Fique em um lugar à sua escolha em até 15 segundos. Tanque 1 / Dano 3 / Curandeiro 2",
                    ["zh-cn"] = "请在15秒内站到你想要的位置。坦克1 / 输出3 / 治疗2",
                    ["ja"]    = "15秒以内に好きな席に立ってください。タンク1 / アタッカー3 / ヒーラー2",
                    ["vi"]    = "Hãy đứng vào chỗ bạn muốn trong 15 giây. Tanker 1 / Sát thương 3 / Hồi máu 2",
                    ["cz"]    = "Do 15 sekund se postavte na vybrané místo. Tank 1 / Útočník 3 / Léčitel 2"
                },
                [RoleSolo] = new Dictionary<string, string>
                {
                    ["ko"]    = "혼자서는 한 명이 탱커, 힐러, 딜러를 번갈아 맡습니다.",
                    ["en"]    = "Alone, you take turns playing Tank, Healer and DPS.",
                    ["ru"]    = "В одиночку вы по очереди выполняете роли танка, целителя и урона.",
                    ["de"]    = "Allein übernimmst du abwechselnd Tank, Heiler und Schaden.",
                    ["pt_BR"] = "Sozinho, você alterna entre Tanque, Curandeiro e Dano.",
                    ["zh-cn"] = "单人时,由你轮流担任坦克、治疗和输出。",
                    ["ja"]    = "一人のときは、タンク、ヒーラー、アタッカーを交代で担当します。",
                    ["vi"]    = "Khi chơi một mình, bạn lần lượt đảm nhận Tanker, Hồi máu và Sát thương.",
                    ["cz"]    = "Když hrajete sami, střídavě plníte roli tanka, léčitele a útočníka."
                },
                [RoleSolo2] = new Dictionary<string, string>
                {
                    ["ko"]    = "스킬마다 지금 맡은 역할이 화면에 표시됩니다. 파랑 = 탱커, 녹색 = 힐러, 주황 = 딜러.",
                    ["en"]    = "The role you hold for each skill is shown on screen. Blue = Tank, Green = Healer, Orange = DPS.",
                    ["ru"]    = "Роль на каждое умение показывается на экране. Синий = танк, зелёный = целитель, оранжевый = урон.",
                    ["de"]    = "Deine aktuelle Rolle wird bei jeder Fähigkeit angezeigt. Blau = Tank, Grün = Heiler, Orange = Schaden.",
                    ["pt_BR"] = "O papel atual de cada habilidade aparece na tela. Azul = Tanque, Verde = Curandeiro, Laranja = Dano.",
                    ["zh-cn"] = "每个技能当前担任的职责会显示在屏幕上。蓝色 = 坦克,绿色 = 治疗,橙色 = 输出。",
                    ["ja"]    = "スキルごとに今担当する役割が画面に表示されます。青 = タンク、緑 = ヒーラー、オレンジ = アタッカー。",
                    ["vi"]    = "Vai trò hiện tại cho mỗi kỹ năng được hiển thị trên màn hình. Xanh dương = Tanker, xanh lá = Hồi máu, cam = Sát thương.",
                    ["cz"]    = "Aktuální role pro každou schopnost se zobrazí na obrazovce. Modrá = tank, zelená = léčitel, oranžová = útočník."
                },
                [RoleSolo3] = new Dictionary<string, string>
                {
                    ["ko"]    = "표시된 역할대로 행동하세요. 아직 역할 스킬이 없는 동안은 기존 패턴을 피하면 됩니다.",
                    ["en"]    = "Act according to the shown role. While there are no role skills yet, just avoid the existing patterns.",
                    ["ru"]    = "Действуйте согласно показанной роли. Пока ролевых умений нет, просто уклоняйтесь от прежних атак.",
                    ["de"]    = "Handle gemäß der angezeigten Rolle. Solange es noch keine Rollenfähigkeiten gibt, weiche einfach den bisherigen Mustern aus.",
                    ["pt_BR"] = "Aja conforme o papel mostrado. Enquanto ainda não há habilidades de papel, basta evitar os padrões existentes.",
                    ["zh-cn"] = "请按显示的职责行动。在尚无职责技能时,躲开原有招式即可。",
                    ["ja"]    = "表示された役割どおりに行動してください。役割スキルがまだない間は、従来のパターンを避ければ大丈夫です。",
                    ["vi"]    = "Hãy hành động theo vai trò được hiển thị. Khi chưa có kỹ năng vai trò, chỉ cần tránh các chiêu cũ.",
                    ["cz"]    = "Jednejte podle zobrazené role. Dokud ještě nejsou rolové schopnosti, stačí se vyhýbat dosavadním vzorům."
                },
                [TauntVerdict] = new Dictionary<string, string>
                {
                    ["ko"]    = "너희의 체력을 절반으로 만들어 주마~!",
                    ["en"]    = "I shall cut your health in half~!",
                    ["ru"]    = "Я урежу ваше здоровье вдвое~!",
                    ["de"]    = "Ich halbiere euer Leben~!",
                    ["pt_BR"] = "Vou reduzir a vida de vocês pela metade~!",
                    ["zh-cn"] = "我要把你们的生命减半~!",
                    ["ja"]    = "お前たちの体力を半分にしてやろう~!",
                    ["vi"]    = "Ta sẽ chia đôi sinh lực của các ngươi~!",
                    ["cz"]    = "Rozpůlím vaše zdraví~!"
                },
                [VerdictWarn] = new Dictionary<string, string>
                {
                    ["ko"]    = "{0}초 후 전원의 체력이 절반이 됩니다",
                    ["en"]    = "In {0} seconds everyone's health drops to half",
                    ["ru"]    = "Через {0} с здоровье всех упадёт вдвое",
                    ["de"]    = "In {0} Sekunden sinkt das Leben aller auf die Hälfte",
                    ["pt_BR"] = "Em {0} segundos a vida de todos cairá pela metade",
                    ["zh-cn"] = "{0}秒后所有人的生命将减半",
                    ["ja"]    = "{0}秒後に全員の体力が半分になります",
                    ["vi"]    = "Sau {0} giây sinh lực của mọi người sẽ giảm một nửa",
                    ["cz"]    = "Za {0} s klesne zdraví všech na polovinu"
                },
                [VerdictAfter] = new Dictionary<string, string>
                {
                    ["ko"]    = "체력이 절반이 되었습니다. 치유의 등불을 집어 회복하세요",
                    ["en"]    = "Health is halved. Pick up a healing lantern to recover",
                    ["ru"]    = "Здоровье уменьшено вдвое. Подберите целебный фонарь, чтобы восстановиться",
                    ["de"]    = "Das Leben ist halbiert. Nimm eine Heillaterne auf, um dich zu erholen",
                    ["pt_BR"] = "A vida foi reduzida pela metade. Pegue uma lanterna de cura para se recuperar",
                    ["zh-cn"] = "生命已减半。拾起治愈灯笼来恢复",
                    ["ja"]    = "体力が半分になりました。癒しのランタンを拾って回復してください",
                    ["vi"]    = "Sinh lực đã giảm một nửa. Hãy nhặt đèn lồng chữa lành để hồi phục",
                    ["cz"]    = "Zdraví je poloviční. Seberte léčivou lucernu a obnovte se"
                },
                [LanternFloorHint] = new Dictionary<string, string>
                {
                    ["ko"]    = "힐러가 없어 등불이 바닥에 놓였습니다. 누구나 집을 수 있습니다",
                    ["en"]    = "There is no healer, so the lantern lies on the floor. Anyone can pick it up",
                    ["ru"]    = "Целителя нет, поэтому фонарь лежит на полу. Его может подобрать любой",
                    ["de"]    = "Es gibt keinen Heiler, die Laterne liegt auf dem Boden. Jeder kann sie aufheben",
                    ["pt_BR"] = "Não há curandeiro, então a lanterna está no chão. Qualquer um pode pegá-la",
                    ["zh-cn"] = "没有治疗,灯笼放在地上。任何人都可以拾起",
                    ["ja"]    = "ヒーラーがいないため、ランタンは床に置かれています。誰でも拾えます",
                    ["vi"]    = "Không có Hồi máu nên đèn lồng nằm trên sàn. Ai cũng có thể nhặt",
                    ["cz"]    = "Není tu léčitel, lucerna leží na zemi. Může ji sebrat kdokoli"
                },
                [CoachJudge] = new Dictionary<string, string>
                {
                    ["ko"]    = "등불을 집어 체력을 회복하세요",
                    ["en"]    = "Pick up a lantern to recover health",
                    ["ru"]    = "Подберите фонарь, чтобы восстановить здоровье",
                    ["de"]    = "Nimm eine Laterne auf, um Leben zu regenerieren",
                    ["pt_BR"] = "Pegue uma lanterna para recuperar vida",
                    ["zh-cn"] = "拾起灯笼来恢复生命",
                    ["ja"]    = "ランタンを拾って体力を回復してください",
                    ["vi"]    = "Nhặt đèn lồng để hồi máu",
                    ["cz"]    = "Seberte lucernu a obnovte zdraví"
                },
                [CoachScream] = new Dictionary<string, string>
                {
                    ["ko"]    = "불빛 3개를 모두 밟으세요. 끌려갈 때는 막으세요",
                    ["en"]    = "Step on all 3 lights. Block when you are pulled",
                    ["ru"]    = "Наступите на все 3 огня. Блокируйте, когда вас тянет",
                    ["de"]    = "Tritt auf alle 3 Lichter. Blocke, wenn du gezogen wirst",
                    ["pt_BR"] = "Pise em todas as 3 luzes. Bloqueie quando for puxado",
                    ["zh-cn"] = "踩中全部3个光点。被拉扯时请格挡",
                    ["ja"]    = "光を3つすべて踏んでください。引き寄せられるときは防いでください",
                    ["vi"]    = "Giẫm lên cả 3 ánh sáng. Hãy chặn khi bị kéo",
                    ["cz"]    = "Šlápněte na všechna 3 světla. Při přitahování blokujte"
                },
                [CoachSweep] = new Dictionary<string, string>
                {
                    ["ko"]    = "푸른 칸에 서세요. 보라 칸은 피해를 줍니다",
                    ["en"]    = "Stand on the blue tiles. Purple tiles deal damage",
                    ["ru"]    = "Встаньте на синие клетки. Фиолетовые клетки наносят урон",
                    ["de"]    = "Steh auf den blauen Feldern. Violette Felder verursachen Schaden",
                    ["pt_BR"] = "Fique nos quadrados azuis. Os roxos causam dano",
                    ["zh-cn"] = "站在蓝色格子上。紫色格子会造成伤害",
                    ["ja"]    = "青いマスに立ってください。紫のマスはダメージを受けます",
                    ["vi"]    = "Hãy đứng trên ô xanh. Ô tím gây sát thương",
                    ["cz"]    = "Stůjte na modrých polích. Fialová pole způsobují poškození"
                },
                [CoachPincer] = new Dictionary<string, string>
                {
                    ["ko"]    = "보스를 보고 방패로 막으세요",
                    ["en"]    = "Face the boss and block with your shield",
                    ["ru"]    = "Повернитесь к боссу и блокируйте щитом",
                    ["de"]    = "Sieh den Boss an und blocke mit dem Schild",
                    ["pt_BR"] = "Encare o chefe e bloqueie com o escudo",
                    ["zh-cn"] = "面向首领,用盾牌格挡",
                    ["ja"]    = "ボスに向かい、盾で防いでください",
                    ["vi"]    = "Đối mặt boss và dùng khiên chặn",
                    ["cz"]    = "Stůjte čelem k bossovi a blokujte štítem"
                },
                [CoachRings] = new Dictionary<string, string>
                {
                    ["ko"]    = "막은 채 방패 뒤 그늘에 서세요",
                    ["en"]    = "Keep blocking and stand in the shade behind your shield",
                    ["ru"]    = "Продолжайте блокировать и стойте в тени за щитом",
                    ["de"]    = "Blocke weiter und steh im Schatten hinter dem Schild",
                    ["pt_BR"] = "Continue bloqueando e fique na sombra atrás do escudo",
                    ["zh-cn"] = "保持格挡,并站在盾牌后的阴影里",
                    ["ja"]    = "防いだまま、盾の後ろの影に立ってください",
                    ["vi"]    = "Giữ chặn và đứng trong bóng râm sau khiên",
                    ["cz"]    = "Stále blokujte a stůjte ve stínu za štítem"
                },
                [CoachToxic] = new Dictionary<string, string>
                {
                    ["ko"]    = "등불 오라 안에 머무르세요",
                    ["en"]    = "Stay inside the lantern aura",
                    ["ru"]    = "Оставайтесь внутри ауры фонаря",
                    ["de"]    = "Bleib innerhalb der Laternenaura",
                    ["pt_BR"] = "Permaneça dentro da aura da lanterna",
                    ["zh-cn"] = "留在灯笼光环内",
                    ["ja"]    = "ランタンのオーラの中にいてください",
                    ["vi"]    = "Ở trong vầng sáng của đèn lồng",
                    ["cz"]    = "Zůstaňte uvnitř aury lucerny"
                },
                [CoachCrown] = new Dictionary<string, string>
                {
                    ["ko"]    = "10초 안에 피해를 몰아넣어 왕관을 부수세요",
                    ["en"]    = "Pour in damage within 10 seconds to break the crown",
                    ["ru"]    = "Нанесите много урона за 10 секунд, чтобы разбить корону",
                    ["de"]    = "Verursache binnen 10 Sekunden viel Schaden, um die Krone zu zerbrechen",
                    ["pt_BR"] = "Concentre dano em 10 segundos para quebrar a coroa",
                    ["zh-cn"] = "在10秒内倾泻伤害,打碎王冠",
                    ["ja"]    = "10秒以内にダメージを叩き込んで王冠を壊してください",
                    ["vi"]    = "Dồn sát thương trong 10 giây để phá vương miện",
                    ["cz"]    = "Do 10 sekund soustřeďte poškození a rozbijte korunu"
                },
                [TauntDemoStart] = new Dictionary<string, string>
                {
                    ["ko"]    = "나의 스킬을 모두 보여줄 때까지 난 무적이야~!",
                    ["en"]    = "Until I have shown you all my skills, I am invincible~!",
                    ["ru"]    = "Пока я не покажу все свои умения, я неуязвима~!",
                    ["de"]    = "Bis ich dir alle meine Fähigkeiten gezeigt habe, bin ich unbesiegbar~!",
                    ["pt_BR"] = "Até eu mostrar todas as minhas habilidades, sou invencível~!",
                    ["zh-cn"] = "在我展示完所有技能之前,我是无敌的~!",
                    ["ja"]    = "私のスキルを全部見せ終わるまで、私は無敵よ~!",
                    ["vi"]    = "Cho đến khi ta trình diễn hết mọi kỹ năng, ta là bất khả chiến bại~!",
                    ["cz"]    = "Dokud vám neukážu všechny své schopnosti, jsem neporazitelná~!"
                },
                [DemoBanner] = new Dictionary<string, string>
                {
                    ["ko"]    = "여왕이 스킬을 모두 보여줄 때까지 체력이 줄지 않습니다. 패턴을 익히세요",
                    ["en"]    = "The Queen's health will not drop until she has shown all her skills. Learn the patterns",
                    ["ru"]    = "Здоровье королевы не уменьшается, пока она не покажет все умения. Изучайте приемы",
                    ["de"]    = "Die Gesundheit der Königin sinkt nicht, bis sie alle Fähigkeiten gezeigt hat. Lerne die Muster",
                    ["pt_BR"] = "A vida da Rainha não diminui até ela mostrar todas as habilidades. Aprenda os padrões",
                    ["zh-cn"] = "女王展示完所有技能之前,生命值不会减少. 请熟悉招式",
                    ["ja"]    = "女王がスキルをすべて見せ終わるまで、体力は減りません。パターンを覚えてください",
                    ["vi"]    = "Máu của Nữ hoàng sẽ không giảm cho đến khi bà trình diễn hết kỹ năng. Hãy làm quen với các chiêu thức",
                    ["cz"]    = "Zdraví královny neklesne, dokud neukáže všechny své schopnosti. Naučte se její vzorce"
                },
                [TauntDemoEnd] = new Dictionary<string, string>
                {
                    ["ko"]    = "이제부터 진짜 승부다!",
                    ["en"]    = "Now the real fight begins!",
                    ["ru"]    = "Теперь начинается настоящий бой!",
                    ["de"]    = "Jetzt beginnt der echte Kampf!",
                    ["pt_BR"] = "Agora começa a luta de verdade!",
                    ["zh-cn"] = "现在才是真正的对决!",
                    ["ja"]    = "ここからが本当の勝負よ!",
                    ["vi"]    = "Giờ mới là trận đấu thực sự!",
                    ["cz"]    = "Teď začíná skutečný souboj!"
                },
                [DemoEndBanner] = new Dictionary<string, string>
                {
                    ["ko"]    = "시연이 끝났습니다. 이제 피해가 들어갑니다",
                    ["en"]    = "The demonstration is over. Damage now goes through",
                    ["ru"]    = "Показ окончен. Теперь урон проходит",
                    ["de"]    = "Die Vorführung ist vorbei. Jetzt wird Schaden verursacht",
                    ["pt_BR"] = "A demonstração acabou. Agora o dano passa",
                    ["zh-cn"] = "展示结束了. 现在伤害生效",
                    ["ja"]    = "披露は終わりました。これからダメージが入ります",
                    ["vi"]    = "Phần trình diễn đã kết thúc. Giờ sát thương sẽ có tác dụng",
                    ["cz"]    = "Ukázka skončila. Nyní už poškození projde"
                },
                [TauntPincer] = new Dictionary<string, string>
                {
                    ["ko"]    = "집게로 눌러 주마~! 막아 보시지!",
                    ["en"]    = "I'll squeeze you with my pincers~! Try to block it!",
                    ["ru"]    = "Сдавлю вас клешнями~! Попробуйте заблокировать!",
                    ["de"]    = "Ich zerquetsche euch mit meinen Zangen~! Versucht zu blocken!",
                    ["pt_BR"] = "Vou esmagar vocês com as pinças~! Tentem bloquear!",
                    ["zh-cn"] = "我要用钳子夹扁你们~!有本事就挡住吧!",
                    ["ja"]    = "ハサミで押しつぶしてあげる~! 防げるものなら防いでみなさい!",
                    ["vi"]    = "Ta sẽ kẹp nát các ngươi bằng càng~! Thử chặn xem nào!",
                    ["cz"]    = "Rozmáčknu vás svými kleštěmi~! Zkuste to zablokovat!"
                },
                [PincerYou] = new Dictionary<string, string>
                {
                    ["ko"]    = "보스를 보고 막으세요. 도망치면 모두가 맞습니다",
                    ["en"]    = "Face the boss and block. If you run, everyone gets hit",
                    ["ru"]    = "Повернитесь к боссу и блокируйте. Если убежите, получат урон все",
                    ["de"]    = "Sieh den Boss an und blocke. Wenn du wegläufst, werden alle getroffen",
                    ["pt_BR"] = "Encare o chefe e bloqueie. Se fugir, todos levam dano",
                    ["zh-cn"] = "面向首领并格挡. 如果逃跑,所有人都会受伤",
                    ["ja"]    = "ボスに向かって防いでください。逃げると全員が被弾します",
                    ["vi"]    = "Đối mặt boss và chặn. Nếu bỏ chạy, tất cả đều bị đánh",
                    ["cz"]    = "Stůjte čelem k bossovi a blokujte. Když utečete, zasáhne to všechny"
                },
                [PincerOther] = new Dictionary<string, string>
                {
                    ["ko"]    = "{0}님이 집게의 표적입니다. 표적이 막을 수 있게 도우세요",
                    ["en"]    = "{0} is the target of the pincer. Help them block it",
                    ["ru"]    = "{0} - цель клешней. Помогите заблокировать удар",
                    ["de"]    = "{0} ist das Ziel der Zange. Helft beim Blocken",
                    ["pt_BR"] = "{0} é o alvo da pinça. Ajude a bloquear",
                    ["zh-cn"] = "{0}是钳子的目标. 帮助他格挡",
                    ["ja"]    = "{0}さんがハサミの標的です。防げるよう手伝ってください",
                    ["vi"]    = "{0} là mục tiêu của càng. Hãy giúp họ chặn",
                    ["cz"]    = "{0} je cílem kleští. Pomozte mu blokovat"
                },
                [WindowPincer] = new Dictionary<string, string>
                {
                    ["ko"]    = "막기 성공! 지금 공격하세요({0}초)",
                    ["en"]    = "Blocked! Attack now ({0}s)",
                    ["ru"]    = "Блок удался! Атакуйте сейчас ({0} с)",
                    ["de"]    = "Geblockt! Jetzt angreifen ({0} s)",
                    ["pt_BR"] = "Bloqueou! Ataque agora ({0}s)",
                    ["zh-cn"] = "格挡成功! 现在攻击({0}秒)",
                    ["ja"]    = "ガード成功! 今すぐ攻撃({0}秒)",
                    ["vi"]    = "Chặn thành công! Tấn công ngay ({0}s)",
                    ["cz"]    = "Zablokováno! Útočte hned ({0} s)"
                },
                [WindowScream] = new Dictionary<string, string>
                {
                    ["ko"]    = "막기 성공! 여왕이 무방비입니다. 받는 피해 +25%, 지금 공격하세요({0}초)",
                    ["en"]    = "Blocked! The Queen is defenseless: +25% damage taken. Attack now ({0}s)",
                    ["ru"]    = "Блок удался! Королева беззащитна: +25% урона. Атакуйте сейчас ({0} с)",
                    ["de"]    = "Geblockt! Die Königin ist schutzlos: +25% Schaden. Jetzt angreifen ({0} s)",
                    ["pt_BR"] = "Bloqueou! A Rainha está indefesa: +25% de dano. Ataque agora ({0}s)",
                    ["zh-cn"] = "格挡成功! 女王毫无防备, 受到伤害+25%, 现在攻击({0}秒)",
                    ["ja"]    = "ガード成功! 女王は無防備です。被ダメージ+25%、今すぐ攻撃({0}秒)",
                    ["vi"]    = "Chặn thành công! Nữ hoàng không phòng bị: nhận thêm 25% sát thương. Tấn công ngay ({0}s)",
                    ["cz"]    = "Zablokováno! Královna je bezbranná: +25% poškození. Útočte hned ({0} s)"
                },
                [WindowCrown] = new Dictionary<string, string>
                {
                    ["ko"]    = "차단 성공! 여왕이 멈췄습니다. 지금 공격하세요({0}초)",
                    ["en"]    = "Interrupted! The Queen is staggered. Attack now ({0}s)",
                    ["ru"]    = "Прервано! Королева оглушена. Атакуйте сейчас ({0} с)",
                    ["de"]    = "Unterbrochen! Die Königin ist benommen. Jetzt angreifen ({0} s)",
                    ["pt_BR"] = "Interrompido! A Rainha está atordoada. Ataque agora ({0}s)",
                    ["zh-cn"] = "打断成功! 女王被击晕, 现在攻击({0}秒)",
                    ["ja"]    = "中断成功! 女王がひるみました。今すぐ攻撃({0}秒)",
                    ["vi"]    = "Ngắt thành công! Nữ hoàng bị choáng. Tấn công ngay ({0}s)",
                    ["cz"]    = "Přerušeno! Královna je omráčena. Útočte hned ({0} s)"
                },
                [TauntInterrupt] = new Dictionary<string, string>
                {
                    ["ko"]    = "안개 왕관이 완성되면 모두 끝이다~!",
                    ["en"]    = "When the mist crown is complete, you are finished~!",
                    ["ru"]    = "Когда туманная корона будет готова, вам конец~!",
                    ["de"]    = "Ist die Nebelkrone vollendet, seid ihr verloren~!",
                    ["pt_BR"] = "Quando a coroa de névoa estiver completa, é o seu fim~!",
                    ["zh-cn"] = "雾冠一旦完成, 你们就完了~!",
                    ["ja"]    = "霧の冠が完成すれば、お前たちは終わりだ~!",
                    ["vi"]    = "Khi vương miện sương mù hoàn thành, các ngươi hết đời~!",
                    ["cz"]    = "Až bude mlžná koruna hotová, je s vámi konec~!"
                },
                [InterruptWarn] = new Dictionary<string, string>
                {
                    ["ko"]    = "왕관이 완성되기 전에 피해를 몰아넣으세요. 딜러의 공격이 더 크게 들어갑니다",
                    ["en"]    = "Pour damage in before the crown is complete. DPS attacks count more",
                    ["ru"]    = "Нанесите урон, пока корона не готова. Урон бойцов засчитывается больше",
                    ["de"]    = "Verursacht Schaden, bevor die Krone vollendet ist. Angriffe der Schadensverursacher zählen mehr",
                    ["pt_BR"] = "Cause dano antes que a coroa esteja completa. Os ataques dos atacantes contam mais",
                    ["zh-cn"] = "在王冠完成前集中输出. 输出职业的攻击计算更高",
                    ["ja"]    = "冠が完成する前にダメージを集中させてください。ダメージ役の攻撃はより大きく数えられます",
                    ["vi"]    = "Hãy dồn sát thương trước khi vương miện hoàn thành. Đòn của sát thương được tính nhiều hơn",
                    ["cz"]    = "Nasypte poškození, než bude koruna hotová. Útoky zabijáků se počítají víc"
                },
                [InterruptFail] = new Dictionary<string, string>
                {
                    ["ko"]    = "왕관이 터졌습니다",
                    ["en"]    = "The crown exploded",
                    ["ru"]    = "Корона взорвалась",
                    ["de"]    = "Die Krone ist explodiert",
                    ["pt_BR"] = "A coroa explodiu",
                    ["zh-cn"] = "王冠爆炸了",
                    ["ja"]    = "冠が爆発しました",
                    ["vi"]    = "Vương miện đã nổ tung",
                    ["cz"]    = "Koruna explodovala"
                }
            };
    }
}
