/*
 * Holds six messages for a mechanic in which players gather in a circle while avoiding lava, and a
 * shield either blocks a meteor or fails. Each key constant maps to a row of nine language
 * variants written out as literal dictionaries. Get looks up the row, picks the variant for
 * GameLanguage.CurrentCode or falls back to English, and formats the text only when arguments are
 * given.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    // 분담의 방패(용암·운석) 기믹 문구 테이블 — 9개 언어.
    // 선택된 언어는 GameLanguage 기준이며, 표에 해당 언어가 없으면 영어를 쓴다.
    internal static class RiftYagluthShieldTexts
    {
        /// <summary>
        /// Only Gather contains placeholders. The other five keys are fixed text, and string.Format
        /// ignores any arguments passed with them.
        /// </summary>
        internal const string ShieldStart = "rift_shield_start";
        internal const string LavaWarn = "rift_shield_lava_warn";
        internal const string Gather = "rift_shield_gather";
        internal const string ShieldSuccess = "rift_shield_success";
        internal const string ShieldFail = "rift_shield_fail";
        internal const string ShieldDone = "rift_shield_done";

        /// <summary>
        /// An unknown key is returned unchanged. A known key whose row lacks the current code uses
        /// the row's "en" entry, which every row in this table defines. The default comparer
        /// matches codes with exact case, so "zh-CN" would fall back to English.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            if (!Table.TryGetValue(key, out var row))
                return key;
            string text = row.TryGetValue(GameLanguage.CurrentCode, out var t) ? t : row["en"];
            // Formatting happens only when arguments are present, and no FormatException is caught
            // here. A call for Gather must therefore supply both values: Get(Gather, 3, 5) yields
            // "3/5 gathered" in English, while a single argument leaves {1} unmatched and
            // string.Format throws. A call with no arguments returns the template with its
            // placeholders visible.
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }

        // 코드: ko, en, ru, de, pt_BR(브라질), zh-cn, ja, vi(베트남), cz
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [ShieldStart] = new Dictionary<string, string>
            {
                ["ko"] = "분담의 방패! 마법진 안으로 모두 모이세요!", ["en"] = "Shield of Sharing! Everyone gather in the circle!",
                ["ru"] = "Щит единства! Все в круг!", ["de"] = "Schild der Teilung! Alle in den Kreis!",
                ["pt_BR"] = "Escudo da Partilha! Todos para dentro do círculo!", ["zh-cn"] = "分担之盾!全员进入魔法阵!",
                ["ja"] = "分担の盾!全員が魔法陣の中へ集まれ!", ["vi"] = "Khiên Chia Sẻ! Mọi người tập trung vào vòng phép!",
                ["cz"] = "Štít sdílení! Všichni do kruhu!",
            },
            [LavaWarn] = new Dictionary<string, string>
            {
                ["ko"] = "용암 웅덩이를 피해 안전한 길을 찾아 이동하세요!", ["en"] = "Avoid the lava pools and find a safe path!",
                ["ru"] = "Избегайте лавы и найдите безопасный путь!", ["de"] = "Meidet die Lavapfützen und findet einen sicheren Weg!",
                ["pt_BR"] = "Evitem as poças de lava e encontrem um caminho seguro!", ["zh-cn"] = "避开熔岩池,寻找安全的道路前进!",
                ["ja"] = "溶岩だまりを避け、安全な道を探して進め!", ["vi"] = "Tránh các vũng dung nham và tìm đường an toàn để di chuyển!",
                ["cz"] = "Vyhněte se lávovým jezírkům a najděte bezpečnou cestu!",
            },
            [Gather] = new Dictionary<string, string>
            {
                ["ko"] = "{0}/{1}명 집결", ["en"] = "{0}/{1} gathered", ["ru"] = "Собрались: {0}/{1}", ["de"] = "{0}/{1} versammelt",
                ["pt_BR"] = "{0}/{1} reunidos", ["zh-cn"] = "已集结 {0}/{1}", ["ja"] = "集合 {0}/{1}", ["vi"] = "Đã tập trung {0}/{1}",
                ["cz"] = "Shromážděno {0}/{1}",
            },
            [ShieldSuccess] = new Dictionary<string, string>
            {
                ["ko"] = "방패 발동! 운석을 막아냈다!", ["en"] = "Shield activated! The meteor is blocked!",
                ["ru"] = "Щит активирован! Метеорит отражён!", ["de"] = "Schild aktiviert! Der Meteor wurde abgewehrt!",
                ["pt_BR"] = "Escudo ativado! O meteoro foi bloqueado!", ["zh-cn"] = "护盾发动!陨石被挡下了!",
                ["ja"] = "盾が発動!隕石を防いだ!", ["vi"] = "Khiên kích hoạt! Đã chặn được thiên thạch!",
                ["cz"] = "Štít aktivován! Meteorit byl zastaven!",
            },
            [ShieldFail] = new Dictionary<string, string>
            {
                ["ko"] = "방패가 발동하지 못했다! 운석 직격!", ["en"] = "The shield failed! Direct meteor hit!",
                ["ru"] = "Щит не сработал! Прямое попадание метеорита!", ["de"] = "Der Schild versagt! Direkter Meteortreffer!",
                ["pt_BR"] = "O escudo falhou! Impacto direto do meteoro!", ["zh-cn"] = "护盾未能发动!陨石直接命中!",
                ["ja"] = "盾が発動しなかった!隕石が直撃!", ["vi"] = "Khiên không kích hoạt! Thiên thạch đã đánh trúng!",
                ["cz"] = "Štít selhal! Přímý zásah meteoritu!",
            },
            [ShieldDone] = new Dictionary<string, string>
            {
                ["ko"] = "용암이 식어간다.", ["en"] = "The lava is cooling down.", ["ru"] = "Лава остывает.",
                ["de"] = "Die Lava kühlt ab.", ["pt_BR"] = "A lava está esfriando.", ["zh-cn"] = "熔岩正在冷却.",
                ["ja"] = "溶岩が冷めていく.", ["vi"] = "Dung nham đang nguội dần.", ["cz"] = "Láva chladne.",
            },
        };
    }
}
