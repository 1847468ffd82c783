/*
 * Holds the player-facing messages for the Ashlands maze and ring phase in every supported
 * language, and returns one of them in the player's current game language. Callers pass one of the
 * string constants to TryGet. TryGet finds that constant's row in a static table, which is built
 * once on first use of the class, and picks the entry for GameLanguage.CurrentCode, falling back
 * to the row's English text. An unknown key gives false and a null text. No other table is
 * consulted.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Static, and read-only after initialization. All lookups share one table, and nothing in the
    /// class changes it after construction.
    /// </summary>
    internal static class RiftAshlandsMazeTexts
    {
        /// <summary>
        /// Each constant is both the name callers pass in and the outer key of Table. A constant
        /// with no matching Table entry makes TryGet return false rather than throw.
        /// </summary>
        internal const string MazeWarn = "rift_ash_maze_warn";
        internal const string MazeGroup = "rift_ash_maze_group";
        internal const string MazeStuck = "rift_ash_maze_stuck";
        /// <summary>
        /// MazeStuck, MazeTimeout and RingRescue are worded as reports that the player has already
        /// been moved. Their texts fit only after such a move, not as advance warnings.
        /// </summary>
        internal const string MazeTimeout = "rift_ash_maze_timeout";
        internal const string RingExpand = "rift_ash_ring_expand";
        internal const string RingRescue = "rift_ash_ring_rescue";
        internal const string MazeTraps = "rift_ash_maze_traps";
        internal const string MazeTrapHit = "rift_ash_maze_trap_hit";
        /// <summary>
        /// MazeLiftWait states the condition for the lift to rise, and MazeLiftUp is worded for the
        /// moment it rises. Showing them in the other order would contradict their wording.
        /// </summary>
        internal const string MazeLiftWait = "rift_ash_maze_lift_wait";
        internal const string MazeLiftUp = "rift_ash_maze_lift_up";
        internal const string MazeTimeLeft = "rift_ash_maze_time_left";
        /// <summary>
        /// This is the only entry here with a {0} placeholder, and its position differs between
        /// languages, for example before the unit in Korean and inside the sentence in English.
        /// TryGet returns the raw template, so the caller must substitute the seconds. With 30 the
        /// English text reads "within 30 seconds"; shown unformatted, the braces appear as is.
        /// </summary>
        internal const string MazeDeadline = "rift_ash_maze_deadline";

        /// <summary>
        /// The outer key is a message constant and the inner key is a language code as produced by
        /// GameLanguage.CurrentCode. Every row carries all nine codes that CurrentCode can return,
        /// so TryGet's English fallback is not reached with these rows, and any new row must at
        /// least include "en". The initializer uses indexer assignments, so a repeated key silently
        /// replaces the earlier row instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new()
        {
            [MazeWarn] = new() { ["ko"] = "성채 아래가 미로로 바뀝니다! 조별로 바깥 입구에 섭니다. 중앙 홀의 승강대에 모두 모이면 보스에게 올라갑니다", ["en"] = "The ground beneath the citadel turns into a maze! Each group stands at an outer entrance. When everyone gathers on the lift in the central hall, you rise to the boss", ["ru"] = "Под цитаделью возникает лабиринт! Каждая группа встаёт у внешнего входа. Когда все соберутся на подъёмнике в центральном зале, вы подниметесь к боссу", ["de"] = "Unter der Zitadelle entsteht ein Labyrinth! Jede Gruppe steht an einem äußeren Eingang. Sobald alle auf dem Aufzug in der zentralen Halle versammelt sind, fahrt ihr zum Boss hinauf", ["pt_BR"] = "O chão sob a cidadela se transforma em um labirinto! Cada grupo fica em uma entrada externa. Quando todos se reunirem no elevador do salão central, vocês sobem até o chefe", ["zh-cn"] = "城堡下方变成了迷宫!各小组站到外侧入口。所有人在中央大厅的升降台上集合后,就会升向首领", ["ja"] = "城塞の下が迷路に変わります!各組は外側の入口に立ってください。中央ホールの昇降台に全員が集まると、ボスのもとへ上がります", ["vi"] = "Bên dưới thành trì biến thành mê cung! Mỗi nhóm đứng ở lối vào phía ngoài. Khi mọi người tập trung trên bệ nâng ở sảnh trung tâm, cả đội sẽ được nâng lên chỗ trùm", ["cz"] = "Pod citadelou vzniká bludiště! Každá skupina se postaví u vnějšího vchodu. Jakmile se všichni shromáždí na výtahu v centrální hale, vyjedete k bossovi" },
            [MazeGroup] = new() { ["ko"] = "같은 조와 함께 중앙으로 가세요. 제한 시간 안에 승강대에 도착해야 하며, 함정을 조심하세요", ["en"] = "Head to the center together with your group. You must reach the lift in time, and watch out for traps", ["ru"] = "Идите к центру вместе со своей группой. Нужно успеть добраться до подъёмника вовремя, и остерегайтесь ловушек", ["de"] = "Geht gemeinsam mit eurer Gruppe zur Mitte. Ihr müsst den Aufzug rechtzeitig erreichen, und nehmt euch vor den Fallen in Acht", ["pt_BR"] = "Vão ao centro junto com seu grupo. É preciso chegar ao elevador a tempo, e cuidado com as armadilhas", ["zh-cn"] = "和同组队友一起前往中央。必须在限时内到达升降台,并小心陷阱", ["ja"] = "同じ組の仲間と一緒に中央へ向かってください。制限時間内に昇降台へ着く必要があります。罠にも注意してください", ["vi"] = "Hãy cùng nhóm đi vào trung tâm. Phải đến bệ nâng trong thời gian quy định, và coi chừng bẫy", ["cz"] = "Jděte do středu společně se svou skupinou. K výtahu musíte dorazit včas a dávejte pozor na pasti" },
            [MazeStuck] = new() { ["ko"] = "벽에 끼어 조의 입구로 옮겼습니다", ["en"] = "You were stuck in a wall and moved to your group's entrance", ["ru"] = "Вы застряли в стене и перенесены ко входу своей группы", ["de"] = "Ihr steckt in einer Mauer fest und wurdet zum Eingang eurer Gruppe versetzt", ["pt_BR"] = "Você ficou preso na parede e foi levado à entrada do seu grupo", ["zh-cn"] = "你卡在墙里了,已被送回小组的入口", ["ja"] = "壁に挟まったため、組の入口へ移動しました", ["vi"] = "Bạn bị kẹt trong tường và đã được chuyển về lối vào của nhóm", ["cz"] = "Uvízli jste ve zdi a byli jste přesunuti ke vchodu své skupiny" },
            [MazeTimeout] = new() { ["ko"] = "시간이 다 됐습니다! 큰 피해를 입고 승강대로 옮겨졌습니다. 곧 승강대가 떠납니다", ["en"] = "Time is up! You took heavy damage and were moved onto the lift. The lift is about to leave", ["ru"] = "Время вышло! Вы получили тяжёлый урон и перенесены на подъёмник. Он скоро отправится", ["de"] = "Die Zeit ist um! Ihr habt schweren Schaden erlitten und wurdet auf den Aufzug versetzt. Er fährt gleich ab", ["pt_BR"] = "O tempo acabou! Você sofreu dano pesado e foi levado ao elevador. Ele partirá em breve", ["zh-cn"] = "时间到了!你受到重创并被送到了升降台上。升降台即将出发", ["ja"] = "時間切れです!大ダメージを受けて昇降台へ移されました。まもなく昇降台が出発します", ["vi"] = "Hết giờ! Bạn đã chịu sát thương lớn và được chuyển lên bệ nâng. Bệ nâng sắp xuất phát", ["cz"] = "Čas vypršel! Utrpěli jste těžké zranění a byli jste přesunuti na výtah. Brzy odjede" },
            [RingExpand] = new() { ["ko"] = "성채가 굳습니다! 섬 위에 머무르세요", ["en"] = "The citadel is solidifying! Stay on the island", ["ru"] = "Цитадель твердеет! Оставайтесь на острове", ["de"] = "Die Zitadelle erstarrt! Bleibt auf der Insel", ["pt_BR"] = "A cidadela está se solidificando! Fiquem sobre a ilha", ["zh-cn"] = "城堡正在凝固!请留在岛上", ["ja"] = "城塞が固まります!島の上にとどまってください", ["vi"] = "Thành trì đang đông cứng lại! Hãy ở lại trên đảo", ["cz"] = "Citadela tuhne! Zůstaňte na ostrově" },
            [RingRescue] = new() { ["ko"] = "링이 넓어지기 전에 링 위로 옮겼습니다", ["en"] = "You were moved onto the ring before it widened", ["ru"] = "Вы перенесены на кольцо до того, как оно расширилось", ["de"] = "Ihr wurdet auf den Ring versetzt, bevor er breiter wurde", ["pt_BR"] = "Você foi levado para o anel antes de ele se alargar", ["zh-cn"] = "在圆环变宽之前,你已被送到圆环上", ["ja"] = "リングが広がる前に、リングの上へ移動しました", ["vi"] = "Bạn đã được chuyển lên vòng trước khi nó mở rộng", ["cz"] = "Byli jste přesunuti na prstenec dřív, než se rozšířil" },
            [MazeTraps] = new() { ["ko"] = "미로에 함정이 깔려 있습니다! 바닥 경고가 차오르면 멈추고, 꺼지는 순간 지나가세요", ["en"] = "The maze is trapped! Stop when the floor warning fills, and pass the moment it fades", ["ru"] = "Лабиринт полон ловушек! Остановитесь, когда предупреждение на полу заполнится, и проходите в тот момент, когда оно погаснет", ["de"] = "Das Labyrinth ist voller Fallen! Bleibt stehen, wenn sich die Bodenwarnung füllt, und geht durch, sobald sie erlischt", ["pt_BR"] = "O labirinto está cheio de armadilhas! Pare quando o aviso no chão encher e passe no instante em que ele apagar", ["zh-cn"] = "迷宫里布满了陷阱!地面警示充满时请停下,熄灭的瞬间再通过", ["ja"] = "迷路には罠が仕掛けられています!床の警告が満ちたら止まり、消えた瞬間に通り抜けてください", ["vi"] = "Mê cung có bẫy! Hãy dừng lại khi cảnh báo trên sàn đầy lên, và đi qua ngay khi nó tắt", ["cz"] = "Bludiště je plné pastí! Zastavte, když se varování na podlaze naplní, a projděte ve chvíli, kdy zhasne" },
            [MazeTrapHit] = new() { ["ko"] = "함정은 막을 수 없습니다. 구르기로 피하거나 경고가 꺼졌을 때 지나가세요", ["en"] = "Traps cannot be blocked. Roll through them or pass when the warning fades", ["ru"] = "Ловушки нельзя заблокировать. Перекатитесь сквозь них или проходите, когда предупреждение погаснет", ["de"] = "Fallen lassen sich nicht blocken. Rollt hindurch oder geht durch, wenn die Warnung erlischt", ["pt_BR"] = "As armadilhas não podem ser bloqueadas. Role para desviar ou passe quando o aviso apagar", ["zh-cn"] = "陷阱无法格挡。请翻滚躲避,或在警示熄灭时通过", ["ja"] = "罠は防げません。ローリングで避けるか、警告が消えたときに通り抜けてください", ["vi"] = "Không thể đỡ bẫy. Hãy lăn để né hoặc đi qua khi cảnh báo tắt", ["cz"] = "Pasti nelze zablokovat. Vykulte se jim z cesty, nebo projděte, když varování zhasne" },
            [MazeLiftWait] = new() { ["ko"] = "승강대에 모두 모이면 올라갑니다", ["en"] = "The lift rises when everyone has gathered on it", ["ru"] = "Подъёмник поднимется, когда все соберутся на нём", ["de"] = "Der Aufzug fährt hinauf, sobald alle darauf versammelt sind", ["pt_BR"] = "O elevador sobe quando todos estiverem reunidos nele", ["zh-cn"] = "所有人在升降台上集合后就会上升", ["ja"] = "全員が昇降台に集まると上がります", ["vi"] = "Bệ nâng sẽ đi lên khi mọi người đã tập trung trên đó", ["cz"] = "Výtah vyjede, jakmile se na něm všichni shromáždí" },
            [MazeLiftUp] = new() { ["ko"] = "승강대가 오릅니다! 가장자리에서 떨어지지 마세요", ["en"] = "The lift is rising! Do not fall off the edge", ["ru"] = "Подъёмник поднимается! Не упадите с края", ["de"] = "Der Aufzug fährt hinauf! Fallt nicht über den Rand", ["pt_BR"] = "O elevador está subindo! Não caiam pela borda", ["zh-cn"] = "升降台正在上升!小心不要从边缘掉下去", ["ja"] = "昇降台が上がります!縁から落ちないでください", ["vi"] = "Bệ nâng đang đi lên! Đừng để rơi khỏi mép", ["cz"] = "Výtah stoupá! Nespadněte přes okraj" },
            [MazeTimeLeft] = new() { ["ko"] = "미로 시간이 얼마 남지 않았습니다! 승강대에 도착하지 못하면 큰 피해를 입습니다", ["en"] = "Little time is left in the maze! If you do not reach the lift, you take heavy damage", ["ru"] = "В лабиринте осталось мало времени! Кто не доберётся до подъёмника, получит тяжёлый урон", ["de"] = "Im Labyrinth bleibt nur noch wenig Zeit! Wer den Aufzug nicht erreicht, erleidet schweren Schaden", ["pt_BR"] = "Resta pouco tempo no labirinto! Quem não chegar ao elevador sofrerá dano pesado", ["zh-cn"] = "迷宫的剩余时间不多了!没有到达升降台的人会受到重创", ["ja"] = "迷路の残り時間がわずかです!昇降台に着けない人は大ダメージを受けます", ["vi"] = "Thời gian trong mê cung sắp hết! Ai không đến được bệ nâng sẽ chịu sát thương lớn", ["cz"] = "V bludišti zbývá málo času! Kdo nedorazí k výtahu, utrpí těžké zranění" },
            [MazeDeadline] = new() { ["ko"] = "{0}초 안에 중앙 승강대에 도착하지 못하면 죽을 수 있습니다!", ["en"] = "If you do not reach the central lift within {0} seconds, you may die!", ["ru"] = "Если вы не доберётесь до центрального подъёмника за {0} с, вы можете погибнуть!", ["de"] = "Erreicht ihr den zentralen Aufzug nicht innerhalb von {0} Sekunden, könnt ihr sterben!", ["pt_BR"] = "Se você não chegar ao elevador central em {0} segundos, poderá morrer!", ["zh-cn"] = "如果在{0}秒内没有到达中央升降台,你可能会死亡!", ["ja"] = "{0}秒以内に中央の昇降台に着かないと、死ぬことがあります!", ["vi"] = "Nếu không đến được bệ nâng trung tâm trong {0} giây, bạn có thể chết!", ["cz"] = "Pokud nedorazíte k centrálnímu výtahu do {0} sekund, můžete zemřít!" }
        };

        /// <summary>
        /// Returns true whenever the key exists, even if the current language is missing from its
        /// row, because English is substituted. Example: with Localization not yet created,
        /// CurrentCode is "en", so TryGet(MazeLiftUp, out t) yields the English lift warning.
        /// Unlike RiftAshlandsP2Texts.TryGet, a miss here is final and is not forwarded to another
        /// table.
        /// </summary>
        internal static bool TryGet(string key, out string text)
        {
            // Set before the lookup because an out parameter must be assigned on every path,
            // including the false return.
            text = null;
            // A null key throws ArgumentNullException from Dictionary.TryGetValue rather than
            // returning false.
            if (!Table.TryGetValue(key, out var table)) return false;
            // CurrentCode is read on each call, so a language switch during play takes effect on
            // the next lookup with nothing cached. table["en"] throws KeyNotFoundException if a
            // row lacks both the current code and English.
            text = table.TryGetValue(GameLanguage.CurrentCode, out var localized) ? localized : table["en"];
            return true;
        }
    }
}
