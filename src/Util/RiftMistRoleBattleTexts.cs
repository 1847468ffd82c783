/*
 * Holds the player-facing texts of a role-based boss battle in nine languages, together with the
 * timing values that go with them. Each text has a string key, exposed as a constant, and the
 * private Table maps that key to a dictionary from language code to text. Get looks up a key and
 * language and falls back step by step, while TryGet hands back a key's whole language dictionary.
 * AllKeys lists the same eight keys the Table holds, so callers can walk every text.
 * MessageSeconds and AnnounceTimes are plain float values that nothing in this class reads.
 */
namespace Rift.Util;

/// <summary>
/// All members are static and nothing here changes after type initialization, so lookups read the
/// same shared Table. Static field initializers run in textual order, so AllKeys and AnnounceTimes
/// are built before Table; that is harmless because they only use compile-time constants.
/// </summary>
internal static class RiftMistRoleBattleTexts
{
    /// <summary>
    /// Each constant below is both a Table key and an entry in AllKeys. Its string value, not the
    /// constant's name, is what gets matched, so changing a value moves the lookup key for Table,
    /// AllKeys and any caller at once. This text announces that the Shield role won and describes
    /// its blue zone that moves every 15 seconds.
    /// </summary>
    internal const string TankChosen = "rift_role_tank_chosen";
    /// <summary>
    /// Key for the Attack-role announcement, which names the orange zone's 50% damage rise and the
    /// boss's 25% damage reduction.
    /// </summary>
    internal const string DealerChosen = "rift_role_dealer_chosen";
    /// <summary>
    /// Key for the Healing-role announcement: health-draining waves and a green healing zone that
    /// moves every 15 seconds.
    /// </summary>
    internal const string HealerChosen = "rift_role_healer_chosen";
    /// <summary>
    /// Key for the battle-start text, which names pulling waves every 2.5 seconds, an explosion
    /// near the boss, and the embers that must be touched to stop the waves.
    /// </summary>
    internal const string BattleStart = "rift_role_battle_start";
    /// <summary>
    /// Key for the text that says the waves stopped and the boss now attacks directly, while
    /// monsters keep coming.
    /// </summary>
    internal const string BattleClear = "rift_role_battle_clear";
    /// <summary>
    /// Key for the text that says the embers were not put out and that everyone takes damage per
    /// ember left.
    /// </summary>
    internal const string BattleFail = "rift_role_battle_fail";
    /// <summary>
    /// Key for the warning about the unavoidable wave that covers head height and ground, pointing
    /// players to the healing zone.
    /// </summary>
    internal const string HealerWave = "rift_role_healer_wave";
    /// <summary>
    /// Unlike the other keys, this value starts with "rift_guide_" rather than "rift_role_". It
    /// names the long multi-line guide for the fourth phase, whose lines are split by \n inside
    /// each translation.
    /// </summary>
    internal const string GuideP4 = "rift_guide_mistlands_p4";

    /// <summary>
    /// A float of 4. By its name it is a duration in seconds; this class itself never uses it.
    /// </summary>
    internal const float MessageSeconds = 4f;

    /// <summary>
    /// Gives the caller the inner language dictionary for a key, or false with langs set to null
    /// when the key is absent. The dictionary returned is the same instance the Table holds, not a
    /// copy, so any change a caller makes to it shows up in later Get calls. A null key makes
    /// Dictionary.TryGetValue throw ArgumentNullException rather than return false.
    /// </summary>
    internal static bool TryGet(string key, out System.Collections.Generic.Dictionary<string, string> langs) => Table.TryGetValue(key, out langs);

    /// <summary>
    /// Resolves a text in two steps: first the key, then the language within that key. Keys and
    /// language codes are compared with the default ordinal, case-sensitive string comparer, so the
    /// caller must pass codes exactly as the Table spells them, for example "pt_BR" with an
    /// underscore and "zh-cn" in lower case with a hyphen. A null key or null lang throws
    /// ArgumentNullException from the dictionary lookup.
    /// </summary>
    internal static string Get(string key, string lang)
    {
        // An unknown key comes back unchanged as the result, so Get("missing_key", "en") returns
        // "missing_key" instead of throwing. The caller then sees the raw key as visible text.
        if (!Table.TryGetValue(key, out var langs)) return key;
        // A known key with an unlisted language falls back to English. For example,
        // Get(BattleClear, "zh-CN") misses because of the upper-case letters and returns the "en"
        // text, while Get(BattleClear, "zh-cn") returns the Chinese one. The indexer throws
        // KeyNotFoundException if an entry has no "en". Every entry in the Table has one, and any
        // new entry must keep one for this fallback to stay safe.
        return langs.TryGetValue(lang, out var text) ? text : langs["en"];
    }

    /// <summary>
    /// Lists all eight keys in the same order as the Table entries. A key added to the Table is not
    /// included here on its own, so both places need the same edit for callers that walk this array
    /// to see it. The array is readonly only as a reference; its elements can still be overwritten.
    /// </summary>
    internal static readonly string[] AllKeys =
    {
        TankChosen, DealerChosen, HealerChosen, BattleStart, BattleClear,
        BattleFail, HealerWave, GuideP4
    };

    /// <summary>
    /// Four ascending values, 0, 3, 9 and 12, with gaps of 3, 6 and 3. Like MessageSeconds, it is
    /// only stored here; this class reads none of its values. The array reference is readonly, but
    /// its elements can be changed by any code in the assembly.
    /// </summary>
    internal static readonly float[] AnnounceTimes = { 0f, 3f, 9f, 12f };

    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Table = new()
    {
        [TankChosen] = new()
        {
            ["ko"] = "방패가 선택되었다! 방패 구역(푸른 마법진) 안에 서면 끌어오는 파동과 폭발을 막을 수 있다. 구역은 15초마다 옮겨 간다.",
            ["en"] = "The Shield was chosen! Stand inside a shield zone (blue circle) to block the pulling waves and the explosion. The zone moves every 15 seconds.",
            ["ru"] = "Выбран Щит! Встаньте в зону щита (синий круг), чтобы заблокировать притягивающие волны и взрыв. Зона перемещается каждые 15 секунд.",
            ["de"] = "Der Schild wurde gew\u00e4hlt! Steht in einer Schildzone (blauer Kreis), um die Zugwellen und die Explosion abzuwehren. Die Zone wechselt alle 15 Sekunden.",
            ["pt_BR"] = "O Escudo foi escolhido! Fique dentro de uma zona de escudo (c\u00edrculo azul) para bloquear as ondas de atra\u00e7\u00e3o e a explos\u00e3o. A zona muda a cada 15 segundos.",
            ["zh-cn"] = "已选择盾牌!站在护盾区(蓝色魔法阵)内可挡住牵引冲击波和爆炸。护盾区每15秒移动一次。",
            ["ja"] = "盾が選ばれた!盾の領域(青い魔法陣)の中に立てば、引き寄せる波動と爆発を防げる。領域は15秒ごとに移動する。",
            ["vi"] = "Đã chọn Khiên! Đứng trong vùng khiên (vòng phép xanh) để chặn sóng kéo và vụ nổ. Vùng này đổi chỗ mỗi 15 giây.",
            ["cz"] = "Byl vybrán Štít! Stůj uvnitř zóny štítu (modrý kruh), abys zablokoval přitahující vlny a výbuch. Zóna se přesouvá každých 15 sekund."
        },
        [DealerChosen] = new()
        {
            ["ko"] = "공격이 선택되었다! 공격 구역(주황 마법진) 안에서는 공격력이 50% 오르고, 전투 동안 보스가 받는 피해는 25% 줄어든다. 구역은 15초마다 옮겨 간다.",
            ["en"] = "The Attack was chosen! Inside an attack zone (orange circle) your damage rises 50%, and the boss takes 25% less damage during the battle. The zone moves every 15 seconds.",
            ["ru"] = "Выбрана Атака! В зоне атаки (оранжевый круг) ваш урон растёт на 50%, а босс во время боя получает на 25% меньше урона. Зона перемещается каждые 15 секунд.",
            ["de"] = "Der Angriff wurde gew\u00e4hlt! In einer Angriffszone (oranger Kreis) steigt dein Schaden um 50%, und der Boss erleidet w\u00e4hrend des Kampfes 25% weniger Schaden. Die Zone wechselt alle 15 Sekunden.",
            ["pt_BR"] = "O Ataque foi escolhido! Dentro de uma zona de ataque (c\u00edrculo laranja) seu dano sobe 50%, e o chefe sofre 25% menos dano durante a batalha. A zona muda a cada 15 segundos.",
            ["zh-cn"] = "已选择攻击!站在攻击区(橙色魔法阵)内攻击力提高50%,战斗期间首领受到的伤害降低25%。攻击区每15秒移动一次。",
            ["ja"] = "攻撃が選ばれた!攻撃の領域(オレンジの魔法陣)の中では攻撃力が50%上がり、戦闘中ボスが受けるダメージは25%減る。領域は15秒ごとに移動する。",
            ["vi"] = "Đã chọn Tấn công! Trong vùng tấn công (vòng phép cam) sát thương của bạn tăng 50%, và trùm nhận ít hơn 25% sát thương trong trận. Vùng này đổi chỗ mỗi 15 giây.",
            ["cz"] = "Byl vybrán Útok! V zóně útoku (oranžový kruh) tvé poškození stoupne o 50 % a boss během boje dostává o 25 % méně poškození. Zóna se přesouvá každých 15 sekund."
        },
        [HealerChosen] = new()
        {
            ["ko"] = "치유가 선택되었다! 체력을 깎는 파동이 몰려온다. 초록 치유 구역에 들어가 회복하라. 구역은 15초마다 옮겨 간다.",
            ["en"] = "Healing was chosen! Waves that drain your health are coming. Step into the green healing zone to recover. The zone moves every 15 seconds.",
            ["ru"] = "Выбрано Исцеление! Надвигаются волны, отнимающие здоровье. Войдите в зелёную зону исцеления, чтобы восстановиться. Зона перемещается каждые 15 секунд.",
            ["de"] = "Die Heilung wurde gew\u00e4hlt! Wellen, die Gesundheit rauben, rollen heran. Tritt in die gr\u00fcne Heilzone, um dich zu erholen. Die Zone wechselt alle 15 Sekunden.",
            ["pt_BR"] = "A Cura foi escolhida! Ondas que drenam sua vida est\u00e3o chegando. Entre na zona de cura verde para se recuperar. A zona muda a cada 15 segundos.",
            ["zh-cn"] = "已选择治疗!会削减生命的冲击波正在袭来。进入绿色治疗区即可恢复。治疗区每15秒移动一次。",
            ["ja"] = "治癒が選ばれた!体力を削る波動が押し寄せる。緑の治癒の領域に入って回復せよ。領域は15秒ごとに移動する。",
            ["vi"] = "Đã chọn Chữa lành! Những đợt sóng rút máu đang ập tới. Bước vào vùng chữa lành màu xanh để hồi phục. Vùng này đổi chỗ mỗi 15 giây.",
            ["cz"] = "Bylo vybráno Léčení! Přicházejí vlny, které ubírají zdraví. Vstup do zelené léčivé zóny a zotav se. Zóna se přesouvá každých 15 sekund."
        },
        [BattleStart] = new()
        {
            ["ko"] = "끌어오는 파동이 2.5초마다 몰려오고 보스 근처는 폭발한다! 모든 불씨를 건드려 파동을 멈춰라. 몬스터는 멈추지 않고 계속 몰려온다.",
            ["en"] = "Pulling waves come every 2.5 seconds and the area around the boss explodes! Touch every ember to stop the waves. The monsters never stop coming.",
            ["ru"] = "Притягивающие волны накатывают каждые 2,5 секунды, а возле босса происходит взрыв! Коснитесь всех огоньков, чтобы остановить волны. Монстры не прекращают прибывать.",
            ["de"] = "Alle 2,5 Sekunden rollen Zugwellen heran und der Bereich um den Boss explodiert! Ber\u00fchrt jede Glut, um die Wellen zu stoppen. Die Monster h\u00f6ren nie auf zu kommen.",
            ["pt_BR"] = "Ondas de atra\u00e7\u00e3o chegam a cada 2,5 segundos e a \u00e1rea ao redor do chefe explode! Toque em todas as brasas para parar as ondas. Os monstros n\u00e3o param de vir.",
            ["zh-cn"] = "牵引冲击波每2.5秒袭来一次,首领周围会发生爆炸!触碰所有火种即可停下冲击波。怪物不会停止涌来。",
            ["ja"] = "引き寄せる波動が2.5秒ごとに押し寄せ、ボスの周囲は爆発する!すべての火種に触れて波動を止めろ。モンスターは止まることなく押し寄せ続ける。",
            ["vi"] = "Sóng kéo ập tới mỗi 2,5 giây và quanh trùm sẽ nổ tung! Chạm vào mọi đốm lửa để dừng sóng. Quái vật không ngừng kéo đến.",
            ["cz"] = "Přitahující vlny přicházejí každých 2,5 sekundy a okolí bosse exploduje! Dotkni se všech uhlíků, aby se vlny zastavily. Příšery nepřestávají přicházet."
        },
        [BattleClear] = new()
        {
            ["ko"] = "파동이 멈췄다! 이제 보스가 직접 공격해 온다. 몬스터는 계속 몰려오니 방심하지 마라.",
            ["en"] = "The waves have stopped! Now the boss attacks you directly. The monsters keep coming, so stay alert.",
            ["ru"] = "Волны прекратились! Теперь босс атакует вас напрямую. Монстры продолжают прибывать, не расслабляйтесь.",
            ["de"] = "Die Wellen haben aufgeh\u00f6rt! Jetzt greift der Boss direkt an. Die Monster kommen weiter, bleibt wachsam.",
            ["pt_BR"] = "As ondas pararam! Agora o chefe ataca diretamente. Os monstros continuam vindo, fique alerta.",
            ["zh-cn"] = "冲击波停下了!首领现在会直接攻击你们。怪物仍在涌来,千万别大意。",
            ["ja"] = "波動が止まった!これからはボスが直接攻撃してくる。モンスターは来続けるので油断するな。",
            ["vi"] = "Sóng đã dừng! Giờ trùm sẽ trực tiếp tấn công. Quái vật vẫn kéo đến, đừng lơ là.",
            ["cz"] = "Vlny se zastavily! Teď na vás boss útočí přímo. Příšery stále přicházejí, buďte ve střehu."
        },
        [BattleFail] = new()
        {
            ["ko"] = "불씨를 끄지 못했다! 남은 불씨만큼 모두가 피해를 입는다.",
            ["en"] = "The embers were not put out! Everyone takes damage for each ember left.",
            ["ru"] = "Огоньки не погашены! Все получают урон за каждый оставшийся огонёк.",
            ["de"] = "Die Glut wurde nicht gel\u00f6scht! Alle erleiden Schaden f\u00fcr jede verbliebene Glut.",
            ["pt_BR"] = "As brasas n\u00e3o foram apagadas! Todos sofrem dano por cada brasa restante.",
            ["zh-cn"] = "没能熄灭火种!剩余的每个火种都会对所有人造成伤害。",
            ["ja"] = "火種を消せなかった!残った火種の数だけ全員がダメージを受ける。",
            ["vi"] = "Không dập được đốm lửa! Mọi người chịu sát thương theo số đốm lửa còn lại.",
            ["cz"] = "Uhlíky nebyly uhašeny! Všichni dostanou poškození za každý zbylý uhlík."
        },
        [HealerWave] = new()
        {
            ["ko"] = "피할 수 없는 파동이 온다! 머리와 바닥을 동시에 덮는다. 치유 구역에서 체력을 채워라.",
            ["en"] = "An unavoidable wave is coming! It covers both head height and the ground at once. Refill your health in the healing zone.",
            ["ru"] = "Надвигается неотвратимая волна! Она накрывает и уровень головы, и землю одновременно. Восполните здоровье в зоне исцеления.",
            ["de"] = "Eine unausweichliche Welle kommt! Sie deckt Kopfh\u00f6he und Boden gleichzeitig ab. F\u00fcllt eure Gesundheit in der Heilzone auf.",
            ["pt_BR"] = "Uma onda inevit\u00e1vel est\u00e1 chegando! Ela cobre a altura da cabe\u00e7a e o ch\u00e3o ao mesmo tempo. Recupere sua vida na zona de cura.",
            ["zh-cn"] = "无法躲避的冲击波来了!它同时覆盖头部高度和地面。请在治疗区补满生命。",
            ["ja"] = "避けられない波動が来る!頭の高さと地面を同時に覆う。治癒の領域で体力を回復せよ。",
            ["vi"] = "Một đợt sóng không thể né đang tới! Nó phủ cả tầm đầu lẫn mặt đất cùng lúc. Hãy hồi máu trong vùng chữa lành.",
            ["cz"] = "Přichází neodvratná vlna! Pokrývá výšku hlavy i zem najednou. Doplň si zdraví v léčivé zóně."
        },
        [GuideP4] = new()
        {
            ["ko"] = "[4페이즈 역할 전투]\n- 데크가 무너져 1층으로 내려오면 바닥의 방패/공격/치유 자리 중 하나에 서서 역할을 투표합니다. 가장 많이 선 역할이 선택되고 동률은 무작위입니다.\n- 끌어오는 파동이 2.5초마다 몰려오고 보스 근처(6m)에서 최대 체력 20% 폭발이 터집니다. 모든 불씨(1인 6개, 2인부터 6 + 인원x2개)를 60초 안에 건드리면 파동이 멈추고 보스가 일반 공격을 합니다. 몬스터 웨이브(추적자/추적자 병사/걀)는 멈추지 않습니다.\n- 방패: 15초마다 보스에서 8~15m에 생기는 방패 구역 안에서는 파동과 폭발을 막습니다. 대신 보스와 웨이브 몬스터의 공격력이 50% 오릅니다.\n- 공격: 15초마다 보스에서 3~15m에 생기는 공격 구역 안에서 공격력이 50% 오르고, 전투 동안 보스가 받는 피해가 25% 줄어듭니다. 몬스터가 두 배로 나옵니다.\n- 치유: 시작 때 보스가 보내는 피할 수 없는 파동(머리와 바닥 동시)으로 체력이 50%가 되고 20초마다 15%씩 깎입니다. 15초마다 옮겨 가는 초록 치유 구역에 들어가면 10%가 즉시 회복되고 10초간 초당 2%가 회복됩니다.\n- 보스 체력은 자동으로 줄지 않습니다. 페이즈 시작 후 스킬 3회 동안은 무적이며 1회마다 구간의 33%씩(마지막 34%) 풀립니다. 보스 발밑 바닥의 진행 원판(첫 칸 녹색, 이후 붉은색)으로 사이클 진행을 볼 수 있습니다.",
            ["en"] = "[Phase 4 Role Battle]\n- When the deck collapses and you drop to floor 1, stand on one of the Shield / Attack / Healing spots on the floor to vote for a role. The role with the most players wins; ties are random.\n- Pulling waves come every 2.5 s and a 20% max-health explosion goes off near the boss (6 m). Touch every ember (6 for one player, 6 + players x 2 from two players) within 60 s to stop the waves; the boss then attacks normally. The monster waves (Seekers / Seeker Soldiers / Gjall) never stop.\n- Shield: inside the shield zone that appears 8-15 m from the boss every 15 s you block the waves and the explosion. In return the boss and wave monsters hit 50% harder.\n- Attack: inside the attack zone that appears 3-15 m from the boss every 15 s your damage rises 50%, and the boss takes 25% less damage during the battle. Twice as many monsters appear.\n- Healing: at the start the boss sends an unavoidable wave (head height and ground at once) that drops everyone to 50% health, then 15% more every 20 s. Entering the green healing zone that moves every 15 s heals 10% at once and 2% per second for 10 s.\n- The boss health no longer drops on its own. After the phase starts she is invulnerable for 3 casts; each cast unlocks 33% of the phase span (the last one 34%). The progress disc on the floor under the boss (first wedge green, then red) shows how far the cycle is.",
            ["ru"] = "[Ролевой бой 4 фазы]\n- Когда настил рушится и вы падаете на 1 этаж, встаньте на одну из отметок Щит / Атака / Исцеление на полу, чтобы проголосовать за роль. Побеждает роль, за которую встало больше игроков; при ничьей выбор случаен.\n- Притягивающие волны накатывают каждые 2,5 с, а рядом с боссом (6 м) происходит взрыв на 20% максимального здоровья. Коснитесь всех огоньков (1 игрок — 6, со 2 игроков — 6 + игроки x 2) за 60 с, чтобы остановить волны; затем босс атакует как обычно. Волны монстров (искатели / солдаты-искатели / Гьялл) не прекращаются.\n- Щит: в зоне щита, появляющейся каждые 15 с в 8–15 м от босса, вы блокируете волны и взрыв. Взамен босс и монстры волн бьют на 50% сильнее.\n- Атака: в зоне атаки, появляющейся каждые 15 с в 3–15 м от босса, ваш урон растёт на 50%, а босс в бою получает на 25% меньше урона. Монстров вдвое больше.\n- Исцеление: в начале босс посылает неотвратимую волну (на уровне головы и по земле одновременно), опускающую здоровье всех до 50%, затем ещё 15% каждые 20 с. Вход в зелёную зону исцеления, меняющую место каждые 15 с, сразу лечит 10% и затем по 2% в секунду 10 с.\n- Здоровье босса само не убывает. После начала фазы босс неуязвим 3 применения; каждое открывает 33% диапазона (последнее — 34%). Диск прогресса на полу под боссом (первый сектор зелёный, дальше красные) показывает ход цикла.",
            ["de"] = "[Phase-4-Rollenkampf]\n- Wenn das Deck einst\u00fcrzt und ihr auf Etage 1 fallt, stellt euch auf eines der Felder Schild / Angriff / Heilung am Boden, um f\u00fcr eine Rolle abzustimmen. Die Rolle mit den meisten Spielern gewinnt; bei Gleichstand entscheidet der Zufall.\n- Zugwellen kommen alle 2,5 s und nahe dem Boss (6 m) detoniert eine Explosion mit 20% der maximalen Gesundheit. Ber\u00fchrt jede Glut (1 Spieler 6, ab 2 Spielern 6 + Spieler x 2) innerhalb von 60 s, um die Wellen zu stoppen; danach greift der Boss normal an. Die Monsterwellen (Sucher / Sucher-Soldaten / Gjall) h\u00f6ren nie auf.\n- Schild: In der Schildzone, die alle 15 s 8-15 m vom Boss entfernt erscheint, blockt ihr Wellen und Explosion. Daf\u00fcr schlagen Boss und Wellenmonster 50% h\u00e4rter zu.\n- Angriff: In der Angriffszone, die alle 15 s 3-15 m vom Boss entfernt erscheint, steigt dein Schaden um 50%, und der Boss erleidet w\u00e4hrend des Kampfes 25% weniger Schaden. Es erscheinen doppelt so viele Monster.\n- Heilung: Zu Beginn schickt der Boss eine unausweichliche Welle (Kopfh\u00f6he und Boden gleichzeitig), die alle auf 50% Gesundheit senkt, danach alle 20 s weitere 15%. Die gr\u00fcne Heilzone, die alle 15 s wechselt, heilt sofort 10% und dann 10 s lang 2% pro Sekunde.\n- Die Boss-Gesundheit sinkt nicht mehr von selbst. Nach Phasenbeginn ist der Boss 3 Eins\u00e4tze lang unverwundbar; jeder Einsatz gibt 33% des Bereichs frei (der letzte 34%). Die Fortschrittsscheibe am Boden unter dem Boss (erster Sektor gr\u00fcn, danach rot) zeigt den Zyklusfortschritt.",
            ["pt_BR"] = "[Batalha de Pap\u00e9is da Fase 4]\n- Quando o conv\u00e9s desaba e voc\u00ea cai no andar 1, fique em um dos pontos Escudo / Ataque / Cura no ch\u00e3o para votar em um papel. O papel com mais jogadores vence; empates s\u00e3o aleat\u00f3rios.\n- Ondas de atra\u00e7\u00e3o v\u00eam a cada 2,5 s e uma explos\u00e3o de 20% da vida m\u00e1xima estoura perto do chefe (6 m). Toque em todas as brasas (1 jogador: 6; a partir de 2: 6 + jogadores x 2) em 60 s para parar as ondas; ent\u00e3o o chefe ataca normalmente. As ondas de monstros (Seekers / Soldados Seeker / Gjall) nunca param.\n- Escudo: dentro da zona de escudo que surge a cada 15 s a 8-15 m do chefe voc\u00ea bloqueia as ondas e a explos\u00e3o. Em troca, o chefe e os monstros das ondas batem 50% mais forte.\n- Ataque: dentro da zona de ataque que surge a cada 15 s a 3-15 m do chefe seu dano sobe 50%, e o chefe sofre 25% menos dano durante a batalha. Surge o dobro de monstros.\n- Cura: no in\u00edcio o chefe envia uma onda inevit\u00e1vel (altura da cabe\u00e7a e ch\u00e3o ao mesmo tempo) que leva todos a 50% de vida, depois mais 15% a cada 20 s. Entrar na zona de cura verde, que muda a cada 15 s, cura 10% na hora e 2% por segundo por 10 s.\n- A vida do chefe n\u00e3o cai mais sozinha. Ap\u00f3s o in\u00edcio da fase, ele fica invulner\u00e1vel por 3 usos; cada uso libera 33% da faixa (o \u00faltimo, 34%). O disco de progresso no ch\u00e3o sob o chefe (primeiro setor verde, depois vermelho) mostra o andamento do ciclo.",
            ["zh-cn"] = "[第4阶段职责战]\n- 平台崩塌坠落到1层后,站在地面上的盾牌/攻击/治疗标记之一来投票选择职责。站的人最多的职责获胜,平票则随机。\n- 牵引冲击波每2.5秒袭来一次,首领附近(6米)会发生相当于最大生命值20%的爆炸。在60秒内触碰所有火种(1人6个,2人起6+人数x2个)即可停下冲击波,之后首领会进行普通攻击。怪物波次(探索者/探索者士兵/吉亚尔)不会停止。\n- 盾牌:每15秒在距首领8~15米处出现的护盾区内,可挡住冲击波和爆炸。代价是首领和波次怪物的攻击力提高50%。\n- 攻击:每15秒在距首领3~15米处出现的攻击区内,攻击力提高50%,战斗期间首领受到的伤害降低25%。怪物数量翻倍。\n- 治疗:开始时首领会发出无法躲避的冲击波(头部高度与地面同时),使所有人生命降到50%,之后每20秒再削减15%。进入每15秒移动一次的绿色治疗区会立刻回复10%,并在10秒内每秒回复2%。\n- 首领生命不再自动下降。阶段开始后施放3次技能期间无敌,每次解锁区间的33%(最后一次34%)。首领脚下地面的进度圆盘(第一格绿色,之后红色)显示循环进度。",
            ["ja"] = "[フェーズ4 役割戦]\n- 足場が崩れて1階に降りたら、床の盾/攻撃/治癒の印のどれかに立って役割に投票します。最も多く立った役割が選ばれ、同数ならランダムです。\n- 引き寄せる波動が2.5秒ごとに押し寄せ、ボス付近(6m)で最大体力の20%の爆発が起きます。60秒以内にすべての火種(1人6個、2人からは6+人数x2個)に触れれば波動が止まり、ボスは通常攻撃をします。モンスターのウェーブ(シーカー/シーカー兵/ギャル)は止まりません。\n- 盾:15秒ごとにボスから8~15mに現れる盾の領域の中では、波動と爆発を防げます。代わりにボスとウェーブのモンスターの攻撃力が50%上がります。\n- 攻撃:15秒ごとにボスから3~15mに現れる攻撃の領域の中では攻撃力が50%上がり、戦闘中ボスが受けるダメージが25%減ります。モンスターは2倍出ます。\n- 治癒:開始時にボスが避けられない波動(頭の高さと地面を同時に)を放ち、全員の体力が50%になり、その後20秒ごとに15%ずつ減ります。15秒ごとに移動する緑の治癒の領域に入ると10%が即座に回復し、10秒間毎秒2%回復します。\n- ボスの体力は自動では減りません。フェーズ開始後スキル3回の間は無敵で、1回ごとに区間の33%(最後は34%)ずつ解放されます。ボスの足元の床にある進行円盤(最初の区画は緑、以降は赤)でサイクルの進み具合が分かります。",
            ["vi"] = "[Trận Vai Trò Giai đoạn 4]\n- Khi sàn sập và bạn rơi xuống tầng 1, hãy đứng lên một trong các điểm Khiên / Tấn công / Chữa lành trên sàn để bình chọn vai trò. Vai trò có nhiều người đứng nhất sẽ thắng; hòa thì chọn ngẫu nhiên.\n- Sóng kéo ập tới mỗi 2,5 giây và gần trùm (6 m) có vụ nổ bằng 20% máu tối đa. Chạm mọi đốm lửa (1 người: 6, từ 2 người: 6 + số người x 2) trong 60 giây để dừng sóng; sau đó trùm tấn công bình thường. Các đợt quái (Seeker / Lính Seeker / Gjall) không bao giờ dừng.\n- Khiên: trong vùng khiên xuất hiện mỗi 15 giây cách trùm 8-15 m, bạn chặn được sóng và vụ nổ. Đổi lại trùm và quái đợt đánh mạnh hơn 50%.\n- Tấn công: trong vùng tấn công xuất hiện mỗi 15 giây cách trùm 3-15 m, sát thương của bạn tăng 50%, và trùm nhận ít hơn 25% sát thương trong trận. Quái xuất hiện gấp đôi.\n- Chữa lành: lúc đầu trùm gửi một đợt sóng không thể né (cả tầm đầu và mặt đất) đưa mọi người xuống 50% máu, rồi cứ 20 giây mất thêm 15%. Bước vào vùng chữa lành xanh đổi chỗ mỗi 15 giây sẽ hồi ngay 10% và 2% mỗi giây trong 10 giây.\n- Máu trùm không còn tự giảm. Sau khi giai đoạn bắt đầu, trùm bất tử trong 3 lần dùng chiêu; mỗi lần mở 33% khoảng máu (lần cuối 34%). Đĩa tiến trình trên sàn dưới chân trùm (cung đầu xanh lá, sau đó đỏ) cho biết chu kỳ đã đến đâu.",
            ["cz"] = "[Rolový boj 4. fáze]\n- Když se paluba zřítí a spadneš do patra 1, postav se na jedno z míst Štít / Útok / Léčení na podlaze a hlasuj pro roli. Vyhrává role s nejvíce hráči; při shodě rozhoduje náhoda.\n- Přitahující vlny přicházejí každých 2,5 s a poblíž bosse (6 m) exploduje výbuch za 20 % maximálního zdraví. Dotkni se všech uhlíků (1 hráč 6, od 2 hráčů 6 + hráči x 2) do 60 s, aby se vlny zastavily; boss pak útočí normálně. Vlny příšer (hledači / vojáci hledačů / Gjall) se nikdy nezastaví.\n- Štít: uvnitř zóny štítu, která se každých 15 s objeví 8-15 m od bosse, zablokuješ vlny i výbuch. Za to boss a příšery z vln tlučou o 50 % silněji.\n- Útok: uvnitř zóny útoku, která se každých 15 s objeví 3-15 m od bosse, tvé poškození stoupne o 50 % a boss během boje dostává o 25 % méně poškození. Příšer je dvakrát tolik.\n- Léčení: na začátku boss vyšle neodvratnou vlnu (výška hlavy i zem najednou), která sníží zdraví všech na 50 %, poté každých 20 s o dalších 15 %. Vstup do zelené léčivé zóny, která se každých 15 s přesune, okamžitě vyléčí 10 % a pak 10 s po 2 % za sekundu.\n- Zdraví bosse už samo neklesá. Po začátku fáze je boss 3 použití nezranitelný; každé uvolní 33 % rozsahu (poslední 34 %). Disk postupu na podlaze pod bossem (první výseč zelená, pak červené) ukazuje, jak daleko je cyklus."
        }
    };
}
