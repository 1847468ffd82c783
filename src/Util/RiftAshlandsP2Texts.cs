/*
 * Holds the boss taunts and warnings for the second Ashlands phase in every supported language,
 * and resolves a key to the text for the current game language. TryGet reads
 * GameLanguage.CurrentCode and falls back to English within a row. Keys not found here are handed
 * to RiftAshlandsP3Texts.TryGet, so one call covers both tables' keys. RiftAshlandsMazeTexts is a
 * separate lookup and is not part of this chain.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Uses the same row layout as RiftAshlandsMazeTexts: a constant key, then one text per
    /// language code.
    /// </summary>
    internal static class RiftAshlandsP2Texts
    {
        /// <summary>
        /// Keys with the rift_taunt_ prefix hold taunt lines, some with an embedded \n that splits
        /// them over two lines. The rift_ash_ keys hold instructions and outcome messages.
        /// </summary>
        internal const string TauntBridge = "rift_taunt_ash_bridge";
        internal const string BridgeWarn = "rift_ash_bridge_warn";
        internal const string TauntBreath = "rift_taunt_ash_breath";
        internal const string BreathWarn = "rift_ash_breath_warn";
        internal const string TauntCore = "rift_taunt_ash_core";
        internal const string CoreWarn = "rift_ash_core_warn";
        /// <summary>
        /// CoreSuccess and CoreFail are the two outcomes of the sealing task that CoreWarn
        /// describes. TauntCoreFail is a taunt worded for the failure case.
        /// </summary>
        internal const string CoreSuccess = "rift_ash_core_success";
        internal const string CoreFail = "rift_ash_core_fail";
        internal const string TauntCoreFail = "rift_taunt_ash_core_fail";
        /// <summary>
        /// The 15-second limit is written into every translation as literal text, not as a {0}
        /// placeholder. The figure can only be changed by editing all nine strings.
        /// </summary>
        internal const string CoreDrop = "rift_ash_core_drop";
        internal const string LavaReturn = "rift_ash_lava_return";
        internal const string CoreHeat = "rift_ash_core_heat";

        /// <summary>
        /// Same rule as the maze table: each row lists the nine codes CurrentCode can produce, and
        /// a row without "en" would make the fallback throw. Indexer-style initialization means a
        /// duplicated key replaces the earlier row without an error.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new()
        {
            [TauntBridge] = new() { ["ko"] = "다리를 태워 주마!\n어디로 도망칠 테냐!", ["en"] = "I will burn your bridges!\nWhere will you run?", ["ru"] = "Я сожгу ваши мосты!\nКуда вы побежите?", ["de"] = "Ich verbrenne eure Brücken!\nWohin wollt ihr fliehen?", ["pt_BR"] = "Vou queimar suas pontes!\nPara onde vão fugir?", ["zh-cn"] = "我要烧毁你们的桥!\n看你们往哪逃!", ["ja"] = "橋を焼き払ってやる!\nどこへ逃げる!", ["vi"] = "Ta sẽ thiêu cầu của các ngươi!\nChạy đi đâu đây?", ["cz"] = "Spálím vaše mosty!\nKam utečete?" },
            [BridgeWarn] = new() { ["ko"] = "다리가 불타 끊어집니다! 다리 위에서 벗어나세요", ["en"] = "A bridge is about to burn and break! Get off the bridge", ["ru"] = "Мост вот-вот сгорит и обрушится! Сойдите с моста", ["de"] = "Eine Brücke brennt gleich durch! Verlasst die Brücke", ["pt_BR"] = "Uma ponte vai queimar e quebrar! Saiam da ponte", ["zh-cn"] = "桥即将烧断!快离开桥面", ["ja"] = "橋が燃えて崩れます!橋の上から離れてください", ["vi"] = "Cầu sắp cháy và gãy! Hãy rời khỏi cầu", ["cz"] = "Most se chystá shořet a zlomit! Slezte z mostu" },
            [TauntBreath] = new() { ["ko"] = "불길에 휩싸여라!", ["en"] = "Be engulfed in flames!", ["ru"] = "Сгорите в пламени!", ["de"] = "Versinkt in den Flammen!", ["pt_BR"] = "Sejam engolidos pelas chamas!", ["zh-cn"] = "被烈焰吞没吧!", ["ja"] = "炎に呑まれろ!", ["vi"] = "Hãy chìm trong biển lửa!", ["cz"] = "Pohltí vás plameny!" },
            [BreathWarn] = new() { ["ko"] = "불 숨결! 석주 뒤로 숨거나 방패로 막으세요", ["en"] = "Flame breath! Hide behind a pillar or block with a shield", ["ru"] = "Огненное дыхание! Спрячьтесь за колонной или заблокируйте щитом", ["de"] = "Flammenatem! Versteckt euch hinter einer Säule oder blockt mit dem Schild", ["pt_BR"] = "Sopro de fogo! Escondam-se atrás de um pilar ou bloqueiem com o escudo", ["zh-cn"] = "火焰吐息!躲到石柱后面或用盾牌格挡", ["ja"] = "炎のブレス!石柱の陰に隠れるか、盾で防いでください", ["vi"] = "Hơi thở lửa! Hãy nấp sau cột đá hoặc đỡ bằng khiên", ["cz"] = "Ohnivý dech! Schovejte se za pilíř nebo blokujte štítem" },
            [TauntCore] = new() { ["ko"] = "용암의 심장이 깨어난다!\n이 불을 다룰 수 있겠느냐!", ["en"] = "The heart of lava awakens!\nCan you handle this fire?", ["ru"] = "Сердце лавы пробуждается!\nСовладаете ли вы с этим огнём?", ["de"] = "Das Herz der Lava erwacht!\nKönnt ihr dieses Feuer bändigen?", ["pt_BR"] = "O coração de lava desperta!\nConseguem dominar este fogo?", ["zh-cn"] = "熔岩之心苏醒了!\n你们能驾驭这团火吗!", ["ja"] = "溶岩の心臓が目覚める!\nこの炎を扱えるか!", ["vi"] = "Trái tim dung nham thức tỉnh!\nCác ngươi có chế ngự được ngọn lửa này không?", ["cz"] = "Srdce lávy se probouzí!\nZvládnete tento oheň?" },
            [CoreWarn] = new() { ["ko"] = "용암 코어를 집어 다리를 건너 봉인 석상에 올리세요! 식힘 샘에서 열기를 식힐 수 있습니다", ["en"] = "Pick up the lava cores, cross the bridge and place them on the sealing statue! Cooling springs stop the heat", ["ru"] = "Возьмите ядра лавы, перейдите мост и положите их на печатную статую! Охлаждающие источники гасят жар", ["de"] = "Hebt die Lavakerne auf, überquert die Brücke und legt sie auf die Siegelstatue! Kühlquellen stoppen die Hitze", ["pt_BR"] = "Peguem os núcleos de lava, atravessem a ponte e coloquem-nos na estátua de selo! As fontes de resfriamento param o calor", ["zh-cn"] = "拾起熔岩核心,过桥放到封印石像上!冷却之泉可以消除灼热", ["ja"] = "溶岩コアを拾い、橋を渡って封印の石像に置いてください!冷却の泉で熱を冷ませます", ["vi"] = "Nhặt lõi dung nham, băng qua cầu và đặt lên tượng phong ấn! Suối làm mát sẽ dập nhiệt", ["cz"] = "Seberte lávová jádra, přejděte most a položte je na pečetní sochu! Chladicí prameny zastaví žár" },
            [CoreSuccess] = new() { ["ko"] = "봉인 성공! 페이더가 잠시 움직이지 못합니다", ["en"] = "Sealed! Fader is stunned for a moment", ["ru"] = "Запечатано! Фейдер на время оглушён", ["de"] = "Versiegelt! Fader ist kurz betäubt", ["pt_BR"] = "Selado! Fader fica atordoado por um instante", ["zh-cn"] = "封印成功!法德暂时无法动弹", ["ja"] = "封印成功!フェーダーがしばらく動けません", ["vi"] = "Phong ấn thành công! Fader bị choáng trong chốc lát", ["cz"] = "Zapečetěno! Fader je na chvíli omráčen" },
            [CoreFail] = new() { ["ko"] = "봉인 실패! 열기가 모두를 태우고 페이더가 회복합니다", ["en"] = "Sealing failed! The heat burns everyone and Fader recovers", ["ru"] = "Печать не удалась! Жар обжигает всех, а Фейдер восстанавливается", ["de"] = "Versiegeln fehlgeschlagen! Die Hitze verbrennt alle und Fader erholt sich", ["pt_BR"] = "O selamento falhou! O calor queima todos e Fader se recupera", ["zh-cn"] = "封印失败!灼热灼伤了所有人,法德恢复了生命", ["ja"] = "封印に失敗しました!熱が全員を焼き、フェーダーが回復します", ["vi"] = "Phong ấn thất bại! Hơi nóng thiêu đốt tất cả và Fader hồi phục", ["cz"] = "Zapečetění selhalo! Žár popálí všechny a Fader se zotaví" },
            [TauntCoreFail] = new() { ["ko"] = "그 정도 불씨로 나를 막을 수 있을 것 같으냐!", ["en"] = "Did you think such a spark could stop me!", ["ru"] = "Вы думали, такая искра меня остановит!", ["de"] = "Dachtet ihr, so ein Funke könnte mich aufhalten!", ["pt_BR"] = "Acharam que uma fagulha dessas me deteria!", ["zh-cn"] = "凭这点火星就想拦住我吗!", ["ja"] = "そんな火種で我を止められると思ったか!", ["vi"] = "Các ngươi nghĩ một đốm lửa như vậy cản được ta sao!", ["cz"] = "Mysleli jste, že mě zastaví taková jiskra!" },
            [CoreDrop] = new() { ["ko"] = "코어를 놓쳤습니다! 15초 안에 다시 집으세요", ["en"] = "A core was dropped! Pick it up again within 15 seconds", ["ru"] = "Ядро упало! Поднимите его снова в течение 15 секунд", ["de"] = "Ein Kern wurde fallen gelassen! Hebt ihn innerhalb von 15 Sekunden wieder auf", ["pt_BR"] = "Um núcleo caiu! Peguem-no de novo em até 15 segundos", ["zh-cn"] = "核心掉落了!请在15秒内重新拾起", ["ja"] = "コアを落としました!15秒以内に拾い直してください", ["vi"] = "Lõi bị rơi! Hãy nhặt lại trong vòng 15 giây", ["cz"] = "Jádro upadlo! Zvedněte ho znovu do 15 sekund" },
            [LavaReturn] = new() { ["ko"] = "용암에서 끌려 올라왔습니다", ["en"] = "You were pulled out of the lava", ["ru"] = "Вас вытащило из лавы", ["de"] = "Ihr wurdet aus der Lava gezogen", ["pt_BR"] = "Você foi puxado para fora da lava", ["zh-cn"] = "你被拉出了岩浆", ["ja"] = "溶岩から引き上げられました", ["vi"] = "Bạn đã được kéo ra khỏi dung nham", ["cz"] = "Byli jste vytaženi z lávy" },
            [CoreHeat] = new() { ["ko"] = "코어의 열기로 체력이 줄어듭니다! 식힘 샘으로 가거나 석상에 내려놓으세요", ["en"] = "The core's heat drains your health! Go to a cooling spring or place it on the statue", ["ru"] = "Жар ядра сжигает ваше здоровье! Идите к охлаждающему источнику или положите ядро на статую", ["de"] = "Die Hitze des Kerns zehrt an eurer Gesundheit! Geht zu einer Kühlquelle oder legt ihn auf die Statue", ["pt_BR"] = "O calor do núcleo reduz sua vida! Vá a uma fonte de resfriamento ou coloque-o na estátua", ["zh-cn"] = "核心的灼热正在消耗你的生命!前往冷却之泉或把它放到石像上", ["ja"] = "コアの熱で体力が減ります!冷却の泉へ行くか、石像に置いてください", ["vi"] = "Hơi nóng của lõi đang làm giảm máu của bạn! Hãy đến suối làm mát hoặc đặt lên tượng", ["cz"] = "Žár jádra ubírá zdraví! Jděte k chladicímu prameni nebo jádro položte na sochu" }
        };

        /// <summary>
        /// Returns true if the key is found here; otherwise the return value and text come entirely
        /// from RiftAshlandsP3Texts.TryGet. Example: TryGet(CoreDrop, out t) with Japanese selected
        /// gives the ja row's text. For a key neither table knows, the result is whatever the P3
        /// lookup reports.
        /// </summary>
        internal static bool TryGet(string key, out string text)
        {
            // Assigned first to satisfy the out rule on every path. On the forwarded path the P3
            // call overwrites it.
            text = null;
            // Misses are forwarded instead of returning false, so the order matters. A key defined
            // in both tables resolves to this table's text and never reaches P3.
            if (!Table.TryGetValue(key, out var table)) return RiftAshlandsP3Texts.TryGet(key, out text);
            // The language is read on every call. A row missing the current code yields English,
            // and a row missing both throws KeyNotFoundException.
            text = table.TryGetValue(GameLanguage.CurrentCode, out var localized) ? localized : table["en"];
            return true;
        }
    }
}
