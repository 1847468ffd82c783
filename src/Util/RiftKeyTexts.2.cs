/*
 * Builds the localized display name and description of a rift key from a biome tier id, a solo or
 * duo flag, a trophy count and a language code. Biomes maps each tier id to that biome's word in
 * each language. Form picks the word, falling back to English, and Name and Desc each switch on
 * the same code to wrap it in that language's template. Form indexes Biomes directly, so callers
 * use Has to check a tier id first. An unrecognized code gets both the English word and the
 * English template.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Item name/description translations keyed by tier id and players count.
    /// Unknown language codes fall back to English.
    /// </summary>
    internal static class RiftKeyTexts
    {
        // Biome form used in the key texts, per localization code.
        private static readonly Dictionary<string, Dictionary<string, string>> Biomes =
            new Dictionary<string, Dictionary<string, string>>
            {
                { "blackforest", new Dictionary<string, string>
                {
                    { "ko", "검은숲" }, { "en", "Black Forest" }, { "ru", "Чёрного леса" },
                    { "de", "Schwarzwald" }, { "pt_BR", "da Floresta Negra" }, { "zh-cn", "黑森林" },
                    { "ja", "黒い森" }, { "vi", "Rừng Đen" }, { "cz", "Černého lesa" },
                } },
                { "swamp", new Dictionary<string, string>
                {
                    { "ko", "늪" }, { "en", "Swamp" }, { "ru", "Болот" }, { "de", "Sumpf" },
                    { "pt_BR", "do Pântano" }, { "zh-cn", "沼泽" }, { "ja", "沼地" },
                    { "vi", "Đầm lầy" }, { "cz", "Bažiny" },
                } },
                { "mountain", new Dictionary<string, string>
                {
                    { "ko", "설산" }, { "en", "Mountain" }, { "ru", "Гор" }, { "de", "Berg" },
                    { "pt_BR", "da Montanha" }, { "zh-cn", "山脉" }, { "ja", "山岳" },
                    { "vi", "Núi" }, { "cz", "Hor" },
                } },
                { "plains", new Dictionary<string, string>
                {
                    { "ko", "평원" }, { "en", "Plains" }, { "ru", "Равнин" }, { "de", "Ebenen" },
                    { "pt_BR", "das Planícies" }, { "zh-cn", "平原" }, { "ja", "平原" },
                    { "vi", "Đồng bằng" }, { "cz", "Plání" },
                } },
                { "mistlands", new Dictionary<string, string>
                {
                    { "ko", "안개지역" }, { "en", "Mistlands" }, { "ru", "Туманных земель" },
                    { "de", "Nebelland" }, { "pt_BR", "das Terras Nubladas" }, { "zh-cn", "迷雾之地" },
                    { "ja", "ミストランド" }, { "vi", "Vùng Sương mù" }, { "cz", "Mlžných zemí" },
                } },
            };

        /// <summary>
        /// Check this before calling Name or Desc, which throw on a missing tier. Matching uses the
        /// dictionary's default comparer, so it is case-sensitive: "swamp" returns true and "Swamp"
        /// returns false.
        /// </summary>
        internal static bool Has(string tierId) => Biomes.ContainsKey(tierId);

        private static string Form(string tierId, string code)
        {
            // The indexer throws KeyNotFoundException for an unknown tierId and
            // ArgumentNullException for a null one, and both Name and Desc pass through here.
            Dictionary<string, string> t = Biomes[tierId];
            // Language fallback only works inside a known tier. For example, Form("swamp", "fr")
            // finds no "fr" entry and returns "Swamp". A null code throws from TryGetValue before
            // either switch is reached.
            return t.TryGetValue(code, out string value) ? value : t["en"];
        }

        internal static string Name(string tierId, bool duo, string code)
        {
            // Form runs before the switch, so an unknown tier or a null code fails before any
            // template is chosen.
            string form = Form(tierId, code);

            // Codes must match exactly. "zh-CN" or "pt-BR" falls to default and yields a fully
            // English name, because Form also fell back to "en".
            switch (code)
            {
                case "ko":
                    // Only Korean writes the player count as a digit rather than a word. With duo
                    // true and tier "plains" this gives "평원 2인 균열 열쇠".
                    return form + " " + (duo ? 2 : 1) + "인 균열 열쇠";
                case "ru":
                    return "Ключ разлома " + form + " (" + (duo ? "дуэт" : "соло") + ")";
                case "de":
                    return form + "-Risschlüssel (" + (duo ? "Duo" : "Solo") + ")";
                case "pt_BR":
                    // The pt_BR biome entries already carry their preposition ("da", "do", "das"),
                    // so the template appends the form directly.
                    return "Chave da Fenda " + form + " (" + (duo ? "Dupla" : "Solo") + ")";
                case "zh-cn":
                    return form + "裂隙钥匙(" + (duo ? "双人" : "单人") + ")";
                case "ja":
                    return form + "の亀裂の鍵(" + (duo ? "デュオ" : "ソロ") + ")";
                case "vi":
                    return "Chìa khóa Khe nứt " + form + " (" + (duo ? "Đôi" : "Đơn") + ")";
                case "cz":
                    return "Klíč trhliny " + form + " (" + (duo ? "duo" : "sólo") + ")";
                default:
                    // Used for "en" and every unrecognized code. For example, Name("blackforest",
                    // false, "en") returns "Black Forest Rift Key (Solo)".
                    return form + " Rift Key (" + (duo ? "Duo" : "Solo") + ")";
            }
        }

        internal static string Desc(string tierId, bool duo, int trophies, string code)
        {
            string form = Form(tierId, code);
            // trophies is inserted as given, with no range check, so zero or a negative count
            // appears literally in the text.
            int n = trophies;

            // Same dispatch as Name. In each language, duo selects the text that requires exactly
            // one party member at the altar and a two-player rift, and solo selects the shorter
            // text. Both variants end by stating that one key is consumed.
            switch (code)
            {
                case "ko":
                    return duo
                        ? form + " 보스 트로피 " + n + "개로 만든 2인 균열 열쇠. 파티원 1명과 함께 제단에 사용하면 2인 균열이 열린다. 사용 시 1개 소모."
                        : form + " 보스 트로피 " + n + "개로 만든 균열 열쇠. 제단에 사용하면 균열이 열린다. 사용 시 1개 소모.";
                case "ru":
                    return duo
                        ? "Ключ разлома из " + n + " трофеев босса " + form + ". Используйте на алтаре с одним участником группы, чтобы открыть Разлом на двоих. Расходует 1 ключ."
                        : "Ключ разлома из " + n + " трофеев босса " + form + ". Используйте на алтаре, чтобы открыть Разлом. Расходует 1 ключ.";
                case "de":
                    return duo
                        ? "Ein Risschlüssel aus " + n + " " + form + "-Boss-Trophäen. Mit genau einem Gruppenmitglied am Altar benutzen, um einen 2-Spieler-Riss zu öffnen. Verbraucht 1 Schlüssel."
                        : "Ein Risschlüssel aus " + n + " " + form + "-Boss-Trophäen. Am Altar benutzen, um den Riss zu öffnen. Verbraucht 1 Schlüssel.";
                case "pt_BR":
                    return duo
                        ? "Uma chave da Fenda feita com " + n + " troféus do chefe " + form + ". Use no altar com exatamente um membro do grupo para abrir uma Fenda para 2 jogadores. Consome 1 chave."
                        : "Uma chave da Fenda feita com " + n + " troféus do chefe " + form + ". Use no altar para abrir a Fenda. Consome 1 chave.";
                case "zh-cn":
                    return duo
                        ? "用" + n + "个" + form + "首领战利品制成的裂隙钥匙。与一名队友一起在祭坛上使用可开启双人裂隙。使用时消耗1把。"
                        : "用" + n + "个" + form + "首领战利品制成的裂隙钥匙。在祭坛上使用可开启裂隙。使用时消耗1把。";
                case "ja":
                    return duo
                        ? form + "のボスのトロフィー" + n + "個で作った亀裂の鍵。パーティメンバー1人と祭壇で使うと2人用の亀裂が開く。使用時に1個消費。"
                        : form + "のボスのトロフィー" + n + "個で作った亀裂の鍵。祭壇で使うと亀裂が開く。使用時に1個消費。";
                case "vi":
                    return duo
                        ? "Chìa khóa Khe nứt làm từ " + n + " chiến lợi phẩm trùm " + form + ". Dùng tại bàn thờ cùng đúng một thành viên nhóm để mở Khe nứt 2 người. Tiêu hao 1 chìa."
                        : "Chìa khóa Khe nứt làm từ " + n + " chiến lợi phẩm trùm " + form + ". Dùng tại bàn thờ để mở Khe nứt. Tiêu hao 1 chìa.";
                case "cz":
                    return duo
                        ? "Klíč trhliny vyrobený ze " + n + " trofejí bosse " + form + ". Použijte na oltáři s přesně jedním členem party k otevření trhliny pro 2 hráče. Spotřebuje 1 klíč."
                        : "Klíč trhliny vyrobený ze " + n + " trofejí bosse " + form + ". Použijte na oltáři k otevření trhliny. Spotřebuje 1 klíč.";
                default:
                    // Example: Desc("mountain", true, 3, "en") returns "A Rift key made from 3
                    // Mountain boss trophies. Use it on the altar with exactly one party member to
                    // open a 2-player Rift. Consumes 1 key."
                    return duo
                        ? "A Rift key made from " + n + " " + form + " boss trophies. Use it on the altar with exactly one party member to open a 2-player Rift. Consumes 1 key."
                        : "A Rift key made from " + n + " " + form + " boss trophies. Use it on the altar to open the Rift. Consumes 1 key.";
            }
        }
    }
}
