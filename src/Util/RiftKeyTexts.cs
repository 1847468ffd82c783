/*
 * Builds localized names and descriptions for the region keys from a per-tier table of region
 * words. Name and Desc take the language code as a parameter instead of reading the current
 * language, so callers can build text for any listed language. Both go through Form, which falls
 * back to English for an unlisted code but throws for a tier id the table lacks. Call Has first
 * for ids that might be unknown. Only six tier ids are listed.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    // 균열 열쇠 이름·설명 크로스로켈. 9개 언어.
    // form = 지역명. 표 키는 GameLanguage.CurrentCode 와 동일.
    internal static class RiftKeyTexts
    {
        /// <summary>
        /// Keyed by tier id, and the default ordinal comparer makes the lookup case-sensitive. Each
        /// row stores the region word in the form its template inserts it. That is why pt_BR
        /// entries include their preposition ("da Floresta Negra") and the ru and cz entries are
        /// already inflected for the key sentences.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Biomes = new Dictionary<string, Dictionary<string, string>>
        {
            ["blackforest"] = new Dictionary<string, string>
            {
                ["ko"] = "검은숲", ["en"] = "Black Forest", ["ru"] = "Чёрного леса", ["de"] = "Schwarzwald",
                ["pt_BR"] = "da Floresta Negra", ["zh-cn"] = "黑森林", ["ja"] = "黒い森", ["vi"] = "Rừng Đen", ["cz"] = "Černého lesa",
            },
            ["swamp"] = new Dictionary<string, string>
            {
                ["ko"] = "늪", ["en"] = "Swamp", ["ru"] = "Болот", ["de"] = "Sumpf",
                ["pt_BR"] = "do Pântano", ["zh-cn"] = "沼泽", ["ja"] = "沼地", ["vi"] = "Đầm lầy", ["cz"] = "Bažiny",
            },
            ["mountain"] = new Dictionary<string, string>
            {
                ["ko"] = "설산", ["en"] = "Mountain", ["ru"] = "Гор", ["de"] = "Berg",
                ["pt_BR"] = "da Montanha", ["zh-cn"] = "山脉", ["ja"] = "山岳", ["vi"] = "Núi", ["cz"] = "Hor",
            },
            ["plains"] = new Dictionary<string, string>
            {
                ["ko"] = "평원", ["en"] = "Plains", ["ru"] = "Равнин", ["de"] = "Ebenen",
                ["pt_BR"] = "das Planícies", ["zh-cn"] = "平原", ["ja"] = "平原", ["vi"] = "Đồng bằng", ["cz"] = "Plání",
            },
            ["mistlands"] = new Dictionary<string, string>
            {
                ["ko"] = "안개지역", ["en"] = "Mistlands", ["ru"] = "Туманных земель", ["de"] = "Nebelland",
                ["pt_BR"] = "das Terras Nubladas", ["zh-cn"] = "迷雾之地", ["ja"] = "ミストランド", ["vi"] = "Vùng Sương mù", ["cz"] = "Mlžných zemí",
            },
            ["ashlands"] = new Dictionary<string, string>
            {
                ["ko"] = "잿빛 땅", ["en"] = "Ashlands", ["ru"] = "Пепельных земель", ["de"] = "Aschenland",
                ["pt_BR"] = "das Terras Cinzentas", ["zh-cn"] = "灰烬之地", ["ja"] = "アッシュランド", ["vi"] = "Vùng Tro tàn", ["cz"] = "Popelných zemí",
            },
        };

        /// <summary>
        /// The guard for Form, Name and Desc. Any id not listed here makes those methods throw.
        /// </summary>
        internal static bool Has(string tierId) => Biomes.ContainsKey(tierId);

        // 언어 코드가 매칭 안 되면 en 으로 폴백
        private static string Form(string tierId, string code)
        {
            // Direct indexing throws KeyNotFoundException for an unknown tierId. A null tierId
            // throws ArgumentNullException.
            Dictionary<string, string> row = Biomes[tierId];
            // Every row has an en entry, so this fallback cannot throw once the tier row exists.
            return row.TryGetValue(code, out string v) ? v : row["en"];
        }

        /// <summary>
        /// The template is chosen by exact code. Any unlisted code, en included, gets the English
        /// pattern, and Form also falls back to English, so an unknown code yields fully English
        /// text. Example: Name("swamp", true, "de") gives "Sumpf-Risschlüssel (Duo)". Name("swamp",
        /// false, "fr") gives "Swamp Rift Key (Solo)".
        /// </summary>
        internal static string Name(string tierId, bool duo, string code)
        {
            string form = Form(tierId, code);
            switch (code)
            {
                // Korean expresses solo or duo as a player count instead of a word. Example:
                // Name("swamp", true, "ko") gives "늪 2인 균열 열쇠".
                case "ko":    return string.Format("{0} {1}인 균열 열쇠", form, duo ? 2 : 1);
                case "ru":    return "Ключ разлома " + form + " (" + (duo ? "дуэт" : "соло") + ")";
                case "de":    return form + "-Risschlüssel (" + (duo ? "Duo" : "Solo") + ")";
                case "pt_BR": return "Chave da Fenda " + form + " (" + (duo ? "Dupla" : "Solo") + ")";
                case "zh-cn": return form + "裂隙钥匙(" + (duo ? "双人" : "单人") + ")";
                case "ja":    return form + "の亀裂の鍵(" + (duo ? "デュオ" : "ソロ") + ")";
                case "vi":    return "Chìa khóa Khe nứt " + form + " (" + (duo ? "Đôi" : "Đơn") + ")";
                case "cz":    return "Klíč trhliny " + form + " (" + (duo ? "duo" : "sólo") + ")";
                default:      return form + " Rift Key (" + (duo ? "Duo" : "Solo") + ")";
            }
        }

        /// <summary>
        /// trophies is inserted as-is, with no range check or plural handling, so 0 or a negative
        /// value appears literally. The argument order differs by language. The ko and ja branches
        /// pass (form, n), so {0} is the region. All other branches pass (n, form), so {0} is the
        /// count. An edited template must keep the order of its own branch. Example: Desc("plains",
        /// false, 3, "en") gives "A Rift key made from 3 Plains boss trophies. Use it on the altar
        /// to open the Rift. Consumes 1 key."
        /// </summary>
        internal static string Desc(string tierId, bool duo, int trophies, string code)
        {
            string form = Form(tierId, code);
            int n = trophies;
            switch (code)
            {
                case "ko":
                    return duo
                        ? string.Format("{0} 보스 트로피 {1}개로 만든 2인 균열 열쇠. 파티원 1명과 함께 제단에 사용하면 2인 균열이 열린다. 사용 시 1개 소모.", form, n)
                        : string.Format("{0} 보스 트로피 {1}개로 만든 균열 열쇠. 제단에 사용하면 균열이 열린다. 사용 시 1개 소모.", form, n);
                case "ru":
                    return duo
                        ? string.Format("Ключ разлома из {0} трофеев босса {1}. Используйте на алтаре с одним участником группы, чтобы открыть Разлом на двоих. Расходует 1 ключ.", n, form)
                        : string.Format("Ключ разлома из {0} трофеев босса {1}. Используйте на алтаре, чтобы открыть Разлом. Расходует 1 ключ.", n, form);
                case "de":
                    return duo
                        ? string.Format("Ein Risschlüssel aus {0} {1}-Boss-Trophäen. Mit genau einem Gruppenmitglied am Altar benutzen, um einen 2-Spieler-Riss zu öffnen. Verbraucht 1 Schlüssel.", n, form)
                        : string.Format("Ein Risschlüssel aus {0} {1}-Boss-Trophäen. Am Altar benutzen, um den Riss zu öffnen. Verbraucht 1 Schlüssel.", n, form);
                case "pt_BR":
                    return duo
                        ? string.Format("Uma chave da Fenda feita com {0} troféus do chefe {1}. Use no altar com exatamente um membro do grupo para abrir uma Fenda para 2 jogadores. Consome 1 chave.", n, form)
                        : string.Format("Uma chave da Fenda feita com {0} troféus do chefe {1}. Use no altar para abrir a Fenda. Consome 1 chave.", n, form);
                case "zh-cn":
                    return duo
                        ? string.Format("用{0}个{1}首领战利品制成的裂隙钥匙。与一名队友一起在祭坛上使用可开启双人裂隙。使用时消耗1把。", n, form)
                        : string.Format("用{0}个{1}首领战利品制成的裂隙钥匙。在祭坛上使用可开启裂隙。使用时消耗1把。", n, form);
                case "ja":
                    return duo
                        ? string.Format("{0}のボスのトロフィー{1}個で作った亀裂の鍵。パーティメンバー1人と祭壇で使うと2人用の亀裂が開く。使用時に1個消費。", form, n)
                        : string.Format("{0}のボスのトロフィー{1}個で作った亀裂の鍵。祭壇で使うと亀裂が開く。使用時に1個消費。", form, n);
                case "vi":
                    return duo
                        ? string.Format("Chìa khóa Khe nứt làm từ {0} chiến lợi phẩm trùm {1}. Dùng tại bàn thờ cùng đúng một thành viên nhóm để mở Khe nứt 2 người. Tiêu hao 1 chìa.", n, form)
                        : string.Format("Chìa khóa Khe nứt làm từ {0} chiến lợi phẩm trùm {1}. Dùng tại bàn thờ để mở Khe nứt. Tiêu hao 1 chìa.", n, form);
                case "cz":
                    return duo
                        ? string.Format("Klíč trhliny vyrobený ze {0} trofejí bosse {1}. Použijte na oltáři s přesně jedním členem party k otevření trhliny pro 2 hráče. Spotřebuje 1 klíč.", n, form)
                        : string.Format("Klíč trhliny vyrobený ze {0} trofejí bosse {1}. Použijte na oltáři k otevření trhliny. Spotřebuje 1 klíč.", n, form);
                // Reached for en and for any code without its own case. The region word comes from
                // Form's English fallback in that case.
                default:
                    return duo
                        ? string.Format("A Rift key made from {0} {1} boss trophies. Use it on the altar with exactly one party member to open a 2-player Rift. Consumes 1 key.", n, form)
                        : string.Format("A Rift key made from {0} {1} boss trophies. Use it on the altar to open the Rift. Consumes 1 key.", n, form);
            }
        }
    }
}
