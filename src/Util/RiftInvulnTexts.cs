/*
 * Serves localized text for the boss invulnerability phase: four key constants index a nested
 * table (message key, then language code, then text). TryGet hands back the whole language row for
 * a key, so the caller picks the entry itself.
 */
namespace Rift.Util
{
    // 보스 교체 기술 무적 UI·채팅 문구. 언어 코드는 RiftEventTexts(pt_BR/zh-cn) 규약.
    // GameLanguage.CurrentCode 미매칭 시 en 으로 폴백하는 것은 호출부 몫.
    internal static class RiftInvulnTexts
    {
        /// <summary>
        /// The constant values are both the outer table keys and what callers pass to TryGet. All
        /// four rows carry the same nine language codes, so a caller falling back to en always
        /// finds an entry.
        /// </summary>
        internal const string Taunt = "rift_invuln_taunt";   // 보스 도발 채팅
        internal const string Banner = "rift_invuln_banner";  // 쉴드바 하단 안내 문구
        /// <summary>
        /// Label and Open are short single-word or exclamation texts, kept on one line per row.
        /// Their language set still matches the two longer rows exactly.
        /// </summary>
        internal const string Label = "rift_invuln_label";    // 쉴드바 악센트 (무적/숫자 뒤)
        internal const string Open = "rift_invuln_open";      // 보스 교체형 무적 해제

        // 하드코드 번역표. 딕셔너리 조회만 사용. 표 키는 GameLanguage.CurrentCode 와 동일.
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Table
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
        {
            [Taunt] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["ko"] = "나의 기술을 볼 때까지 나는 무적이다",
                ["en"] = "Until you have seen my techniques, I cannot be harmed!",
                ["ru"] = "Пока не увидите мои приёмы, меня не одолеть!",
                ["de"] = "Bis ihr meine Techniken gesehen habt, bin ich unverwundbar!",
                ["pt_BR"] = "Até verem minhas técnicas, sou invencível!",
                ["zh-cn"] = "在你们见识我的技艺之前，我是无敌的！",
                ["ja"] = "我が技をすべて見届けるまで、我は無敵だ！",
                ["vi"] = "Chừng nào các ngươi chưa thấy hết chiêu thức của ta, ta là bất khả xâm phạm!",
                ["cz"] = "Dokud neuvidíte mé techniky, nic mi neublíží!",
            },
            [Banner] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["ko"] = "보스 무적: 머리 위 숫자만큼 기술을 버텨라",
                ["en"] = "Boss invulnerable: survive the number of skills shown above its head",
                ["ru"] = "Босс неуязвим: переживите столько приёмов, сколько указано над его головой",
                ["de"] = "Boss unverwundbar: Übersteht so viele Techniken, wie über seinem Kopf stehen",
                ["pt_BR"] = "Chefe invencível: resista ao número de técnicas mostrado acima da cabeça",
                ["zh-cn"] = "首领无敌：撑过其头顶数字次数的技能",
                ["ja"] = "ボス無敵：頭上の数だけ技を耐え抜け",
                ["vi"] = "Trùm bất khả xâm phạm: hãy chịu đựng số chiêu hiện trên đầu nó",
                ["cz"] = "Boss je nezranitelný: přežijte tolik technik, kolik ukazuje číslo nad hlavou",
            },
            [Label] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["ko"] = "무적", ["en"] = "Invulnerable", ["ru"] = "Неуязвимость", ["de"] = "Unverwundbar",
                ["pt_BR"] = "Invencível", ["zh-cn"] = "无敌", ["ja"] = "無敵", ["vi"] = "Bất khả xâm phạm", ["cz"] = "Nezranitelnost",
            },
            [Open] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["ko"] = "공격 가능!", ["en"] = "Attack now!", ["ru"] = "Атакуйте!", ["de"] = "Jetzt angreifen!",
                ["pt_BR"] = "Ataquem agora!", ["zh-cn"] = "现在可以攻击！", ["ja"] = "今だ、攻撃せよ！", ["vi"] = "Tấn công ngay!", ["cz"] = "Útočte!",
            },
        };

        /// <summary>
        /// An unknown key returns false with langs set to null, without throwing. A null key makes
        /// Dictionary.TryGetValue throw ArgumentNullException. On success, langs is the shared
        /// static row itself and not a copy, so a caller that modifies it changes the text for
        /// every later lookup.
        /// </summary>
        internal static bool TryGet(string key, out System.Collections.Generic.Dictionary<string, string> langs)
            => Table.TryGetValue(key, out langs);
    }
}
