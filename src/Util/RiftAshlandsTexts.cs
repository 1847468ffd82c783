/*
 * Maps a fixed set of string keys to the player-facing lines of the Ashlands rift, each line
 * stored under nine language codes, and resolves a key to the text for the current game language.
 * Callers name a line through one of the constants below. TryGet looks that key up in the nested
 * table, picks the entry for GameLanguage.CurrentCode and uses the "en" entry when that code has
 * none. Keys not in this table are passed on to RiftAshlandsP2Texts.TryGet, and its answer is
 * returned unchanged, so the two tables act as one lookup with this one checked first. The table
 * is built once, on first use of the class, and afterwards is only read.
 */
using System.Collections.Generic;
using Rift.Command;

namespace Rift.Util {
    // The Ashlands trial: every player-visible line it speaks, in each supported language.
    // Centralising them here means a translation is a single table edit.
    internal static class RiftAshlandsTexts {
        /// <summary>
        /// Hover prompt for the altar; the English line reads as one Fader trophy to open the rift.
        /// Like every constant here, the value is the dictionary key, not the text. Renaming the
        /// constant is harmless, but changing the string changes the key TryGet matches on, and a
        /// caller still passing the old literal finds no row here and falls through to
        /// RiftAshlandsP2Texts.
        /// </summary>
        internal const string AltarFaderHover = "rift_altar_fader_hover";
        /// <summary>
        /// Display name of this rift tier: a short label with no taunt or instruction wording,
        /// unlike most rows.
        /// </summary>
        internal const string TierAshlands = "rift_tier_ashlands";

        /// <summary>
        /// The four ascent keys form one sequence: the taunt that raises the walls, the warning to
        /// climb before the floor lava rises, the all-clear once everyone is up, and the timeout
        /// notice for anyone still below.
        /// </summary>
        internal const string TauntAscend1 = "rift_taunt_ash_ascend1";
        internal const string AscentWarn = "rift_ash_ascent_warn";
        internal const string AscentFight = "rift_ash_ascent_fight";
        /// <summary>
        /// Shown instead of AscentFight when the climb runs out of time, so it tells players the
        /// outcome rather than telling them to act.
        /// </summary>
        internal const string AscentTimeout = "rift_ash_ascent_timeout";

        /// <summary>
        /// Most of the remaining keys pair a boss taunt (the Taunt prefix) with a warning that
        /// tells players how to answer the mechanic. The prologue, horn and ascent taunts contain a
        /// "\n" and so break into two lines in every language; the other taunts are single lines.
        /// </summary>
        internal const string TauntPrologue = "rift_taunt_ash_prologue";
        /// <summary>
        /// The ember taunt is the boss's line; EmberWarn gives the instruction: leave the markers
        /// and keep off the burning patches left behind.
        /// </summary>
        internal const string TauntEmber = "rift_taunt_ash_ember";
        internal const string EmberWarn = "rift_ash_ember_warn";
        /// <summary>
        /// ChainWarn tells players that the fire pillars turn and that the direction reverses once,
        /// and ChainReverse announces that moment. Together the two rows describe a single
        /// reversal, so their wording must stay in step with each other.
        /// </summary>
        internal const string TauntChain = "rift_taunt_ash_chain";
        internal const string ChainWarn = "rift_ash_chain_warn";
        internal const string ChainReverse = "rift_ash_chain_reverse";
        /// <summary>
        /// The horn taunt opens the beacon mechanic. The beacon keys that follow cover the warning,
        /// the success outcome and the failure outcome.
        /// </summary>
        internal const string TauntHorn = "rift_taunt_ash_horn";
        internal const string BeaconWarn = "rift_ash_beacon_warn";
        internal const string BeaconSuccess = "rift_ash_beacon_success";
        /// <summary>
        /// Failure has two separate rows: BeaconFail is the plain notice that everyone is burned
        /// and Fader heals, and TauntBeaconFail is the boss's spoken line. Either can be shown
        /// without the other.
        /// </summary>
        internal const string BeaconFail = "rift_ash_beacon_fail";
        internal const string TauntBeaconFail = "rift_taunt_ash_beacon_fail";
        /// <summary>
        /// The charge keys split by audience: ChargeWarn explains the line, blocking and wall
        /// stagger to everyone, ChargeTargeted speaks to the chosen player, and ChargeWall marks
        /// the opening after a wall hit.
        /// </summary>
        internal const string TauntCharge = "rift_taunt_ash_charge";
        internal const string ChargeWarn = "rift_ash_charge_warn";
        /// <summary>
        /// Worded for a single player: the German row uses "Du", and the English row says "You have
        /// been targeted".
        /// </summary>
        internal const string ChargeTargeted = "rift_ash_charge_targeted";
        internal const string ChargeWall = "rift_ash_charge_wall";
        /// <summary>
        /// This key breaks the naming pattern of its neighbours: it ends in "_ashlands" instead of
        /// starting with "rift_ash_", so a search by that prefix misses it. Its row also comes
        /// first in Table, which has no effect on lookup.
        /// </summary>
        internal const string BackShake = "rift_back_shake_ashlands";
        /// <summary>
        /// Outer key is one of the constants above; the inner dictionary maps a language code to
        /// the line. Every row holds the same nine codes: ko, en, ru, de, pt_BR, zh-cn, ja, vi and
        /// cz. Because the initializer uses indexer assignment, a repeated key replaces the earlier
        /// row without an error, so two constants sharing a value would leave only the later row.
        /// Both levels use the default ordinal, case-sensitive comparer, so "pt-BR" or "zh-CN"
        /// would not match and would get English. readonly fixes only the reference; the
        /// dictionaries themselves stay mutable.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>> {
            // An ally clinging to the leader's back is shaken off.
            [BackShake] = new Dictionary<string, string> {
                ["ko"]    = "페이더가 등에 오른 자를 떨쳐냅니다!",
                ["en"]    = "Fader shakes you off his back!",
                ["ru"]    = "Фейдер сбрасывает вас со спины!",
                ["de"]    = "Fader schüttelt dich von seinem Rücken!",
                ["pt_BR"] = "Fader te sacode das costas!",
                ["zh-cn"] = "法德把你从背上甩了下去!",
                ["ja"]    = "フェーダーが背中から振り落とした!",
                ["vi"]    = "Fader hất bạn khỏi lưng!",
                ["cz"]    = "Fader vás setřásá ze zad!",
            },
            [AltarFaderHover] = new Dictionary<string, string> {
                ["ko"]    = "페이더 트로피x1 균열오픈",
                ["en"]    = "The Fader Trophy x1 - Open Rift",
                ["ru"]    = "Трофей Фейдера x1 - открыть Разлом",
                ["de"]    = "Trophäe von Fader x1 - Riss öffnen",
                ["pt_BR"] = "Troféu de Fader x1 - Abrir Fenda",
                ["zh-cn"] = "法德战利品x1 - 开启裂隙",
                ["ja"]    = "フェーダーのトロフィーx1 - 亀裂を開く",
                ["vi"]    = "Chiến lợi phẩm Fader x1 - Mở Khe nứt",
                ["cz"]    = "Trofej Fader x1 - Otevřít trhlinu",
            },
            [TierAshlands] = new Dictionary<string, string> {
                ["ko"]    = "애쉬랜드 균열",
                ["en"]    = "Ashlands Rift",
                ["ru"]    = "Разлом Пепельных земель",
                ["de"]    = "Aschlande-Riss",
                ["pt_BR"] = "Fenda das Terras de Cinzas",
                ["zh-cn"] = "灰烬之地裂隙",
                ["ja"]    = "アッシュランドの亀裂",
                ["vi"]    = "Khe nứt Vùng Tro tàn",
                ["cz"]    = "Trhlina Popelných zemí",
            },

            // Start of the ash-wall ascent.
            [TauntAscend1] = new Dictionary<string, string> {
                ["ko"]    = "성벽이여, 솟아올라라!\n불길 위로 기어오를 수 있겠느냐!",
                ["en"]    = "Rise, walls of ash!\nClimb above the flames, if you can!",
                ["ru"]    = "Поднимитесь, стены!\nВзберитесь над пламенем, если сможете!",
                ["de"]    = "Erhebt euch, Mauern!\nKlettert über die Flammen, wenn ihr könnt!",
                ["pt_BR"] = "Ergam-se, muralhas!\nSubam acima das chamas, se puderem!",
                ["zh-cn"] = "城墙,升起吧!\n有本事就爬到火焰之上!",
                ["ja"]    = "城壁よ、せり上がれ!\n炎の上まで登ってみせよ!",
                ["vi"]    = "Hỡi tường thành, hãy trỗi dậy!\nHãy leo lên trên ngọn lửa, nếu ngươi làm được!",
                ["cz"]    = "Povstaňte, hradby!\nVyšplhejte nad plameny, jestli to dokážete!",
            },
            // Before the lava floor comes up.
            [AscentWarn] = new Dictionary<string, string> {
                ["ko"]    = "바닥 용암이 곧 차오릅니다! 계단으로 링 위에 올라가세요",
                ["en"]    = "The floor lava will rise soon! Climb the stairs onto the ring",
                ["ru"]    = "Лава на полу скоро поднимется! Поднимайтесь по ступеням на кольцо",
                ["de"]    = "Die Lava am Boden steigt bald an! Steigt die Treppe zum Ring hinauf",
                ["pt_BR"] = "A lava do chão vai subir em breve! Subam as escadas até o anel",
                ["zh-cn"] = "地面岩浆即将上涨!踩着台阶爬上圆环",
                ["ja"]    = "床の溶岩がまもなく上昇します!階段を登ってリングの上へ",
                ["vi"]    = "Dung nham dưới sàn sắp dâng lên! Hãy leo cầu thang lên vòng",
                ["cz"]    = "Láva na podlaze brzy stoupne! Vyšplhejte po schodech na prstenec",
            },
            [AscentFight] = new Dictionary<string, string> {
                ["ko"]    = "모두 올라왔습니다. 페이더와 싸우세요",
                ["en"]    = "Everyone is up. Fight Fader",
                ["ru"]    = "Все наверху. Сражайтесь с Фейдером",
                ["de"]    = "Alle sind oben. Bekämpft Fader",
                ["pt_BR"] = "Todos estão em cima. Lutem contra Fader",
                ["zh-cn"] = "所有人都上来了。与法德战斗吧",
                ["ja"]    = "全員が登りました。フェーダーと戦え",
                ["vi"]    = "Mọi người đã lên. Hãy chiến đấu với Fader",
                ["cz"]    = "Všichni jsou nahoře. Bojujte s Faderem",
            },
            // The ascent ran out with someone still on the floor.
            [AscentTimeout] = new Dictionary<string, string> {
                ["ko"]    = "시간이 다 됐습니다. 아래에 남은 사람은 용암에 휩쓸립니다",
                ["en"]    = "Time is up. Anyone left below will be swallowed by lava",
                ["ru"]    = "Время вышло. Кто остался внизу, будет поглощён лавой",
                ["de"]    = "Die Zeit ist um. Wer unten bleibt, wird von der Lava verschlungen",
                ["pt_BR"] = "O tempo acabou. Quem ficar embaixo será engolido pela lava",
                ["zh-cn"] = "时间到了。留在下面的人会被岩浆吞没",
                ["ja"]    = "時間切れです。下に残った者は溶岩に呑まれます",
                ["vi"]    = "Hết giờ. Ai còn ở dưới sẽ bị dung nham nuốt chửng",
                ["cz"]    = "Čas vypršel. Kdo zůstane dole, pohltí ho láva",
            },

            [TauntPrologue] = new Dictionary<string, string> {
                ["ko"]    = "성문을 닫아라!\n이 재의 안뜰에서 살아 나갈 자는 없다!",
                ["en"]    = "Close the gates!\nNo one leaves this courtyard of ash alive!",
                ["ru"]    = "Закройте ворота!\nНикто не уйдёт живым из этого двора пепла!",
                ["de"]    = "Schließt die Tore!\nNiemand verlässt diesen Aschehof lebend!",
                ["pt_BR"] = "Fechem os portões!\nNinguém sai vivo deste pátio de cinzas!",
                ["zh-cn"] = "关上城门!\n没有人能活着离开这座灰烬庭院!",
                ["ja"]    = "城門を閉ざせ!\nこの灰の中庭から生きて出られる者はいない!",
                ["vi"]    = "Đóng cổng lại!\nKhông ai sống sót rời khỏi sân tro tàn này!",
                ["cz"]    = "Zavřete brány!\nNikdo neopustí toto popelné nádvoří živý!",
            },
            [TauntEmber] = new Dictionary<string, string> {
                ["ko"]    = "불똥이 비처럼 쏟아질 것이다!",
                ["en"]    = "Embers will fall like rain!",
                ["ru"]    = "Искры посыплются дождём!",
                ["de"]    = "Glut wird wie Regen niederprasseln!",
                ["pt_BR"] = "Brasas cairão como chuva!",
                ["zh-cn"] = "火星将如雨点般落下!",
                ["ja"]    = "火の粉が雨のように降り注ぐ!",
                ["vi"]    = "Tàn lửa sẽ rơi xuống như mưa!",
                ["cz"]    = "Jiskry budou pršet jako déšť!",
            },
            [EmberWarn] = new Dictionary<string, string> {
                ["ko"]    = "불똥이 떨어집니다! 표식 밖으로 피하고, 남은 숯불 장판은 밟지 마세요",
                ["en"]    = "Embers are falling! Get out of the markers and avoid the burning fields left behind",
                ["ru"]    = "Падают искры! Выйдите из меток и не наступайте на оставшиеся угли",
                ["de"]    = "Glut fällt! Verlasst die Markierungen und meidet die brennenden Felder",
                ["pt_BR"] = "Brasas estão caindo! Saiam das marcas e evitem os campos em brasa",
                ["zh-cn"] = "火星正在坠落!离开标记,并避开残留的炭火地面",
                ["ja"]    = "火の粉が降ります!印の外へ逃げ、残った燃え跡を踏まないでください",
                ["vi"]    = "Tàn lửa đang rơi! Hãy tránh khỏi các dấu hiệu và đừng bước vào vùng than hồng còn lại",
                ["cz"]    = "Padají jiskry! Vyjděte ze značek a vyhněte se zbylým žhavým polím",
            },
            [TauntChain] = new Dictionary<string, string> {
                ["ko"]    = "불사슬이여, 모조리 휘감아라!",
                ["en"]    = "Chains of fire, bind them all!",
                ["ru"]    = "Цепи огня, опутайте всех!",
                ["de"]    = "Feuerketten, umschlingt sie alle!",
                ["pt_BR"] = "Correntes de fogo, prendam todos!",
                ["zh-cn"] = "火焰锁链,缠住他们所有人!",
                ["ja"]    = "炎の鎖よ、すべてを絡め取れ!",
                ["vi"]    = "Xích lửa, hãy trói tất cả bọn chúng!",
                ["cz"]    = "Ohnivé řetězy, spoutejte je všechny!",
            },
            [ChainWarn] = new Dictionary<string, string> {
                ["ko"]    = "불기둥이 회전합니다! 불기둥 사이 빈 칸에 서세요. 방향이 한 번 바뀝니다",
                ["en"]    = "The pillars of fire are turning! Stand in the gaps between them. The direction will reverse once",
                ["ru"]    = "Огненные столбы вращаются! Стойте в промежутках между ними. Направление изменится один раз",
                ["de"]    = "Die Feuersäulen drehen sich! Steht in den Lücken dazwischen. Die Richtung wechselt einmal",
                ["pt_BR"] = "Os pilares de fogo estão girando! Fiquem nas lacunas entre eles. A direção mudará uma vez",
                ["zh-cn"] = "火柱正在旋转!站在火柱之间的空隙里。方向会改变一次",
                ["ja"]    = "炎の柱が回転します!柱の間の空きに立ってください。向きは一度だけ変わります",
                ["vi"]    = "Các cột lửa đang xoay! Hãy đứng ở khoảng trống giữa chúng. Hướng quay sẽ đổi một lần",
                ["cz"]    = "Ohnivé sloupy se otáčejí! Stůjte v mezerách mezi nimi. Směr se jednou obrátí",
            },
            [ChainReverse] = new Dictionary<string, string> {
                ["ko"]    = "방향이 바뀝니다!",
                ["en"]    = "The direction is reversing!",
                ["ru"]    = "Направление меняется!",
                ["de"]    = "Die Richtung wechselt!",
                ["pt_BR"] = "A direção está mudando!",
                ["zh-cn"] = "方向正在改变!",
                ["ja"]    = "向きが変わります!",
                ["vi"]    = "Hướng quay đang đổi!",
                ["cz"]    = "Směr se obrací!",
            },
            [TauntHorn] = new Dictionary<string, string> {
                ["ko"]    = "소집 나팔이다!\n숯불의 병사들이여, 일어나라!",
                ["en"]    = "Sound the muster horn!\nRise, soldiers of embers!",
                ["ru"]    = "Трубите сбор!\nВосстаньте, воины углей!",
                ["de"]    = "Bläst das Sammelhorn!\nErhebt euch, Soldaten der Glut!",
                ["pt_BR"] = "Soem a trompa de reunião!\nLevantem-se, soldados das brasas!",
                ["zh-cn"] = "吹响集结号角!\n炭火的士兵们,起来!",
                ["ja"]    = "召集の角笛を吹け!\n燃え殻の兵士たちよ、立ち上がれ!",
                ["vi"]    = "Thổi kèn tập hợp!\nHãy trỗi dậy, những binh lính than hồng!",
                ["cz"]    = "Zatrubte svolávací roh!\nPovstaňte, vojáci žhavého popela!",
            },
            [BeaconWarn] = new Dictionary<string, string> {
                ["ko"]    = "불 보호막이 둘러졌습니다! 꺼진 봉화에 서로 다른 사람이 동시에 서서 불을 붙이세요",
                ["en"]    = "A fire shield surrounds the boss! Different players must stand on the unlit beacons at the same time to ignite them",
                ["ru"]    = "Босса окружил огненный щит! Разные игроки должны одновременно встать на погасшие маяки, чтобы зажечь их",
                ["de"]    = "Ein Feuerschild umgibt den Boss! Verschiedene Spieler müssen gleichzeitig auf den erloschenen Leuchtfeuern stehen, um sie zu entzünden",
                ["pt_BR"] = "Um escudo de fogo cerca o chefe! Jogadores diferentes devem ficar nos faróis apagados ao mesmo tempo para acendê-los",
                ["zh-cn"] = "火焰护盾包围了首领!不同的玩家必须同时站在熄灭的烽火台上才能点燃它们",
                ["ja"]    = "炎の盾がボスを覆いました!別々のプレイヤーが同時に消えた烽火の上に立って火を灯してください",
                ["vi"]    = "Khiên lửa bao quanh trùm! Những người chơi khác nhau phải cùng lúc đứng trên các ngọn đèn hiệu đã tắt để thắp lửa",
                ["cz"]    = "Ohnivý štít obklopil bosse! Různí hráči musí stát na zhasnutých majácích současně, aby je zapálili",
            },
            [BeaconSuccess] = new Dictionary<string, string> {
                ["ko"]    = "봉화가 타올랐습니다! 보호막이 깨지고 페이더가 비틀거립니다",
                ["en"]    = "The beacons are lit! The shield shatters and Fader staggers",
                ["ru"]    = "Маяки зажжены! Щит разбит, Фейдер пошатнулся",
                ["de"]    = "Die Leuchtfeuer brennen! Der Schild zerbricht und Fader taumelt",
                ["pt_BR"] = "Os faróis foram acesos! O escudo se quebra e Fader cambaleia",
                ["zh-cn"] = "烽火台点燃了!护盾破碎,法德踉跄了",
                ["ja"]    = "烽火が灯りました!盾が砕け、フェーダーがよろめきます",
                ["vi"]    = "Các đèn hiệu đã sáng! Khiên vỡ tan và Fader loạng choạng",
                ["cz"]    = "Majáky jsou zapáleny! Štít se roztříštil a Fader se zapotácel",
            },
            // The cast failed: the fire burns everyone and Fader recovers.
            [BeaconFail] = new Dictionary<string, string> {
                ["ko"]    = "점화에 실패했습니다! 불길이 모두를 태우고 페이더가 체력을 회복합니다",
                ["en"]    = "Ignition failed! The flames burn everyone and Fader recovers health",
                ["ru"]    = "Поджечь не удалось! Пламя обжигает всех, а Фейдер восстанавливает здоровье",
                ["de"]    = "Entzünden fehlgeschlagen! Die Flammen verbrennen alle und Fader erholt sich",
                ["pt_BR"] = "A ignição falhou! As chamas queimam todos e Fader recupera vida",
                ["zh-cn"] = "点燃失败!火焰灼伤了所有人,法德恢复了生命",
                ["ja"]    = "点火に失敗しました!炎が全員を焼き、フェーダーが体力を回復します",
                ["vi"]    = "Thắp lửa thất bại! Ngọn lửa thiêu đốt tất cả và Fader hồi máu",
                ["cz"]    = "Zapálení selhalo! Plameny popálí všechny a Fader si obnoví zdraví",
            },
            [TauntBeaconFail] = new Dictionary<string, string> {
                ["ko"]    = "타올라라, 모두 재가 되어라!",
                ["en"]    = "Burn! Turn to ash, every one of you!",
                ["ru"]    = "Горите! Обратитесь в пепел!",
                ["de"]    = "Brennt! Werdet zu Asche, ihr alle!",
                ["pt_BR"] = "Queimem! Virem cinzas, todos vocês!",
                ["zh-cn"] = "燃烧吧!统统化为灰烬!",
                ["ja"]    = "燃え上がれ、全員灰になれ!",
                ["vi"]    = "Hãy cháy đi! Tất cả hóa thành tro!",
                ["cz"]    = "Hořte! Změňte se všichni v popel!",
            },

            [TauntCharge] = new Dictionary<string, string> {
                ["ko"]    = "도망쳐 봐라, 재가 될 때까지!",
                ["en"]    = "Run all you like, until you turn to ash!",
                ["ru"]    = "Бегите сколько хотите, пока не обратитесь в пепел!",
                ["de"]    = "Lauft nur, bis ihr zu Asche werdet!",
                ["pt_BR"] = "Corram à vontade, até virarem cinzas!",
                ["zh-cn"] = "尽管逃吧,直到化为灰烬!",
                ["ja"]    = "逃げてみろ、灰になるまでな!",
                ["vi"]    = "Cứ chạy đi, cho đến khi hóa thành tro!",
                ["cz"]    = "Utíkejte, jak chcete, dokud se nezměníte v popel!",
            },
            [ChargeWarn] = new Dictionary<string, string> {
                ["ko"]    = "페이더가 돌진합니다! 바닥의 선에서 옆으로 벗어나세요. 막으면 피해가 줄고, 벽에 부딪히면 비틀거립니다",
                ["en"]    = "Fader is charging! Step sideways out of the line on the floor. Blocking reduces the damage, and hitting a wall staggers him",
                ["ru"]    = "Фейдер бросается в атаку! Отойдите в сторону от линии на полу. Блок снижает урон, а удар о стену оглушает его",
                ["de"]    = "Fader stürmt los! Weicht seitlich aus der Linie am Boden aus. Blocken verringert den Schaden, und ein Aufprall an der Wand lässt ihn taumeln",
                ["pt_BR"] = "Fader está avançando! Saiam para o lado da linha no chão. Bloquear reduz o dano, e bater na parede o faz cambalear",
                ["zh-cn"] = "法德正在冲锋!从地面的线上向旁边躲开。格挡可减少伤害,撞到墙上会让他踉跄",
                ["ja"]    = "フェーダーが突進します!床の線から横へ避けてください。ガードでダメージが減り、壁にぶつかるとよろめきます",
                ["vi"]    = "Fader đang lao tới! Hãy tránh sang bên khỏi đường kẻ trên sàn. Đỡ đòn giảm sát thương, và nếu đâm vào tường nó sẽ loạng choạng",
                ["cz"]    = "Fader se řítí vpřed! Uhněte stranou z čáry na zemi. Blokování zmírní zranění a náraz do zdi ho omráčí",
            },
            [ChargeTargeted] = new Dictionary<string, string> {
                ["ko"]    = "당신이 지목되었습니다! 벽을 등지고 옆으로 피하세요",
                ["en"]    = "You have been targeted! Stand with your back to the wall and dodge sideways",
                ["ru"]    = "Вы выбраны целью! Встаньте спиной к стене и уклонитесь в сторону",
                ["de"]    = "Du wurdest anvisiert! Stell dich mit dem Rücken zur Wand und weiche seitlich aus",
                ["pt_BR"] = "Você foi escolhido como alvo! Fique de costas para a parede e desvie para o lado",
                ["zh-cn"] = "你被盯上了!背靠墙壁,向旁边闪避",
                ["ja"]    = "あなたが狙われました!壁を背にして横へ避けてください",
                ["vi"]    = "Bạn bị nhắm tới! Hãy đứng quay lưng vào tường và né sang bên",
                ["cz"]    = "Jste cílem! Postavte se zády ke zdi a uhněte stranou",
            },
            [ChargeWall] = new Dictionary<string, string> {
                ["ko"]    = "페이더가 벽에 부딪혀 비틀거립니다! 지금 공격하세요",
                ["en"]    = "Fader slammed into the wall and is staggering! Attack now",
                ["ru"]    = "Фейдер врезался в стену и пошатнулся! Атакуйте сейчас",
                ["de"]    = "Fader ist gegen die Wand geprallt und taumelt! Greift jetzt an",
                ["pt_BR"] = "Fader bateu na parede e está cambaleando! Ataquem agora",
                ["zh-cn"] = "法德撞到了墙上,正在踉跄!现在进攻",
                ["ja"]    = "フェーダーが壁にぶつかってよろめいています!今すぐ攻撃してください",
                ["vi"]    = "Fader đâm vào tường và đang loạng choạng! Hãy tấn công ngay",
                ["cz"]    = "Fader narazil do zdi a vrávorá! Útočte teď",
            },
        };

        /// <summary>
        /// Returns true with the localized line for any key in this table; for any other key, the
        /// result and the text come entirely from RiftAshlandsP2Texts.TryGet. Example:
        /// TryGet(ChainReverse, out t) with CurrentCode "de" gives "Die Richtung wechselt!", and
        /// with "fr", which no row holds, gives "The direction is reversing!". A null key makes
        /// Dictionary.TryGetValue throw ArgumentNullException before any fallback is tried.
        /// </summary>
        internal static bool TryGet(string key, out string text) {
            text = null;
            // This table is checked first, so a key present here and in the phase-two table always
            // resolves here, and the phase-two row is never reached.
            if (!Table.TryGetValue(key, out Dictionary<string, string> row)) return RiftAshlandsP2Texts.TryGet(key, out text);
            // A game language with no translation gets the English line, never a key.
            text = row.TryGetValue(GameLanguage.CurrentCode, out string localized)
                ? localized : row["en"];
            // On this path the result is always true. Every row shown holds "en", so the fallback
            // indexer cannot throw. A new row without "en" would throw KeyNotFoundException
            // whenever the current language is missing from that row.
            return true;
        }
    }
}
