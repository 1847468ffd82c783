/*
 * Holds the localized announcements for the seal mechanic around a shielded boss, and returns the
 * one for the current game language through Get, falling back to English. Here Table is keyed by
 * the constants themselves, so a constant and its entry cannot be spelled differently.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    internal static class RiftSealTexts
    {
        /// <summary>
        /// Four keys, each with an entry in Table; passing any other string to Get returns that
        /// string unchanged.
        /// </summary>
        internal const string SealAppear = "rift_seal_appear";
        internal const string SealShieldHit = "rift_seal_shield_hit";
        internal const string SealSuccess = "rift_seal_success";
        internal const string SealFail = "rift_seal_fail";

        /// <summary>
        /// An unknown key returns the key itself, and a known key returns the CurrentCode string or
        /// else the English one. For example, Get(SealFail) under "de" gives the German line, and
        /// under a code not listed in the entry it gives the English line.
        /// </summary>
        internal static string Get(string key)
        {
            if (!Table.TryGetValue(key, out var langs)) return key;
            // If an entry ever omits "en", this indexer throws KeyNotFoundException for any
            // language that entry lacks, because there is no further fallback.
            return langs.TryGetValue(GameLanguage.CurrentCode, out var s) ? s : langs["en"];
        }

        /// <summary>
        /// Table is static readonly and is filled in before Get reads it, so a lookup sees the
        /// complete table. The inner dictionaries stay mutable, but nothing in this class changes
        /// them after construction. Every entry carries the same nine language codes.
        /// </summary>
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
                ["cz"] = "Objevily se pečeti! Každý z vás se postavte na jinou pečeť!"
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
                ["cz"] = "Boss je chráněn štítem! Splňte mechaniku pro dva – oba se postavte společně na pečeti!"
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
                ["cz"] = "Pečeti rozbity! Štít padl – útočte!"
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
                ["cz"] = "Pečeti explodovaly!"
            }
        };
    }
}
