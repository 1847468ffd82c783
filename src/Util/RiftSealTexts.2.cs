/*
 * Maps each of the four seal broadcast keys to one sentence per language and resolves a sentence
 * at call time through Get. Get reads the private static Table, which is built once when the class
 * is first used, and picks the entry for GameLanguage.CurrentCode. If that language has no entry
 * it falls back to English, and if the key itself is unknown it returns the raw key. No code in
 * the class changes the table after it is built.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// "봉인" 방송 문장 표 — 9개 언어(ko·en·ru·de·pt_BR·zh-cn·ja·vi·cz).
    /// </summary>
    internal static class RiftSealTexts
    {
        // 국지화 키 — '봉인' 방송 4종.
        // 봉인이 모습을 드러낼 때 / 보호막에 감싸인 보스를 공격할 때 / 봉인이 성공·실패로 갈릴 때.
        internal const string SealAppear = "rift_seal_appear";
        /// <summary>
        /// Each constant is both the Table key and the text returned when a lookup misses, so a
        /// caller passing a mistyped string such as "rift_seal_shieldhit" sees that string on
        /// screen instead of getting an exception.
        /// </summary>
        internal const string SealShieldHit = "rift_seal_shield_hit";
        /// <summary>
        /// Success and failure are separate keys; which one to broadcast is decided by the caller,
        /// since this class only supplies the text.
        /// </summary>
        internal const string SealSuccess = "rift_seal_success";
        /// <summary>
        /// Table is keyed by these constants rather than literals, so changing a value here keeps
        /// lookups and entries in step.
        /// </summary>
        internal const string SealFail = "rift_seal_fail";

        /// <summary>키와 현재 게임 언어로 문장을 돌려준다. 없는 언어는 영어로 대체, 키조차 없으면 키를 그대로 돌려준다.</summary>
        internal static string Get(string key)
        {
            // A key with no Table entry comes back unchanged rather than raising an error, so a
            // missing translation shows up as visible raw text.
            if (!Table.TryGetValue(key, out Dictionary<string, string> texts)) return key;
            // Codes are compared with the default ordinal comparer, so they must match exactly:
            // "pt_BR" finds the Brazilian sentence, while "pt-BR" or "PT_BR" would miss and fall
            // through to English.
            if (texts.TryGetValue(GameLanguage.CurrentCode, out var text)) return text;
            // This uses the indexer rather than TryGetValue, so every Table entry must include
            // "en". An entry without it throws KeyNotFoundException here whenever the current
            // language is also missing.
            return texts["en"];
        }

        // ── 번역 표 ──────────────────────────────────────────────────
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [SealAppear] = new Dictionary<string, string>
            {
                ["ko"] = "봉인이 나타났습니다! 두 사람이 각각 다른 봉인 위에 서세요!",
                ["en"] = "Seals appeared! Each of you stand on a different seal!",
                ["ru"] = "Появились печати! Встаньте на разные печати!",
                ["de"] = "Siegel sind erschienen! Stellt euch auf unterschiedliche Siegel!",
                ["pt_BR"] = "Selos apareceram! Cada um fique em um selo diferente!",
                ["zh-cn"] = "封印出现了!两人各站在不同的封印上!",
                ["ja"] = "封印が現れた!二人それぞれ別の封印の上に立て!",
                ["vi"] = "Phong ấn xuất hiện! Mỗi người đứng trên một phong ấn khác nhau!",
                ["cz"] = "Objevily se pečeti! Každý z vás se postavte na jinou pečeť!",
            },
            [SealShieldHit] = new Dictionary<string, string>
            {
                ["ko"] = "보스가 보호막에 감싸여 있습니다! 2인 기믹을 진행하세요 - 두 사람이 봉인 위에 함께 서세요!",
                ["en"] = "The boss is shielded! Do the 2-person gimmick - both of you stand on the seals together!",
                ["ru"] = "Босс под щитом! Выполните механику для двоих — оба встаньте на печати!",
                ["de"] = "Der Boss ist geschützt! Macht die 2er-Mechanik – steht beide gemeinsam auf den Siegeln!",
                ["pt_BR"] = "O chefe está protegido! Faça a mecânica de dupla - os dois fiquem nos selos juntos!",
                ["zh-cn"] = "首领被护盾保护!请完成双人机制——两人一起站在封印上!",
                ["ja"] = "ボスはシールドに守られている!二人ギミックを進めよ――二人同時に封印の上に立て!",
                ["vi"] = "Trùm đang được khiên bảo vệ! Hãy làm cơ chế 2 người - cả hai cùng đứng trên phong ấn!",
                ["cz"] = "Boss je chráněn štítem! Splňte mechaniku pro dva – oba se postavte společně na pečeti!",
            },
            [SealSuccess] = new Dictionary<string, string>
            {
                ["ko"] = "봉인 해제! 보호막이 깨졌습니다 - 지금 공격하세요!",
                ["en"] = "Seals broken! The shield is down - attack now!",
                ["ru"] = "Печати сняты! Щит разбит — атакуйте!",
                ["de"] = "Siegel gebrochen! Der Schild ist weg – jetzt angreifen!",
                ["pt_BR"] = "Selos quebrados! O escudo caiu - ataque agora!",
                ["zh-cn"] = "封印解除!护盾破碎——现在进攻!",
                ["ja"] = "封印解除!シールドが砕けた――今だ、攻撃せよ!",
                ["vi"] = "Phong ấn đã vỡ! Khiên đã tan - tấn công ngay!",
                ["cz"] = "Pečeti rozbity! Štít padl – útočte!",
            },
            [SealFail] = new Dictionary<string, string>
            {
                ["ko"] = "봉인이 폭발했습니다!",
                ["en"] = "The seals exploded!",
                ["ru"] = "Печати взорвались!",
                ["de"] = "Die Siegel sind explodiert!",
                ["pt_BR"] = "Os selos explodiram!",
                ["zh-cn"] = "封印爆炸了!",
                ["ja"] = "封印が爆発した!",
                ["vi"] = "Phong ấn đã phát nổ!",
                ["cz"] = "Pečeti explodovaly!",
            },
        };
    }
}
