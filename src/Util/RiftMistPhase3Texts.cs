/*
 * Holds the chat lines for the third phase of the Mistlands rift encounter: five message keys,
 * each translated into nine language codes. Its one entry point gives the caller the whole
 * language map for a key. Choosing the current language, and any fallback, happens outside this
 * class. The table is filled once, when the class is first used, and nothing here changes it
 * afterwards.
 */
using System.Collections.Generic;

namespace Rift.Util {
    /// <summary>
    /// 안개지역 균열 3페이즈 채팅 대사 모음.
    /// </summary>
    internal static class RiftMistPhase3Texts {
        /// <summary>
        /// Returns the shared inner dictionary itself, not a copy, so a caller that adds or edits
        /// entries changes what every later lookup sees. An unknown key yields false and sets langs
        /// to null. A null key makes Dictionary.TryGetValue throw ArgumentNullException. Keys use
        /// the default case-sensitive comparer, so "rift_taunt_sweep" is found but
        /// "Rift_Taunt_Sweep" is not.
        /// </summary>
        internal static bool TryGet(string key, out Dictionary<string, string> langs) => Table.TryGetValue(key, out langs);

        /// <summary>
        /// Each inner map uses the codes ko, en, ru, de, pt_BR, zh-cn, ja, vi and cz exactly as
        /// written, with mixed separators and casing, so a caller must use the same spelling to get
        /// a hit. Every entry carries an en value, which gives callers a common fallback. Because
        /// the field is static readonly, it is assigned before the class is first used, even though
        /// it appears after TryGet in the text.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>> {
            ["rift_taunt_phase3_start"] = new Dictionary<string, string> {
                ["ko"]    = "이것이 마지막이다! 안개와 함께 모두 사라져라!",
                ["en"]    = "This is the end! Vanish into the mist, all of you!",
                ["ru"]    = "Это конец! Растворитесь в тумане, все до единого!",
                ["de"]    = "Das ist das Ende! Löst euch im Nebel auf, ihr alle!",
                ["pt_BR"] = "Este é o fim! Desapareçam na névoa, todos vocês!",
                ["zh-cn"] = "这是最后一击!随迷雾一起消失吧!",
                ["ja"]    = "これが最期だ!霧とともに消え失せよ!",
                ["vi"]    = "Đây là kết thúc! Hãy tan biến cùng sương mù, tất cả các ngươi!",
                ["cz"]    = "Tohle je konec! Rozplyňte se v mlze, všichni!"
            },
            ["rift_taunt_sweep"] = new Dictionary<string, string> {
                ["ko"]    = "내가 기를 모으는 동안 푸른 빛 위에 서면 내 힘이 깎인다! 허나 보랏빛 독 위에 서면 오히려 내가 되살아나리라!",
                ["en"]    = "Stand on the blue light while I gather power and I weaken! Stand on the purple poison and I recover instead!",
                ["ru"]    = "Пока я копю силу, встаньте на синий свет, и я ослабею! Встанете на пурпурный яд, и я исцелюсь!",
                ["de"]    = "Steht ihr im blauen Licht, während ich Kraft sammle, schwinde ich! Steht ihr im violetten Gift, heile ich mich!",
                ["pt_BR"] = "Enquanto junto poder, fiquem na luz azul e eu enfraqueço! Na toxina roxa, eu me curo!",
                ["zh-cn"] = "我蓄力时,站在蓝光上我的力量会被削弱!站在紫色毒雾上,我反而会恢复!",
                ["ja"]    = "我が力を溜める間、青い光の上に立てば我が力は削がれる!だが紫の毒の上に立てば、我は逆に癒える!",
                ["vi"]    = "Khi ta tích lực, đứng trên ánh sáng xanh thì sức ta suy giảm! Đứng trên độc tím thì ta lại hồi phục!",
                ["cz"]    = "Když sbírám sílu, stůjte na modrém světle a já slábnu! Na fialovém jedu se naopak léčím!"
            },
            ["rift_taunt_rings"] = new Dictionary<string, string> {
                ["ko"]    = "점프로 아래 링을, 앉거나 굴러서 위 링을 피해라! 그리고 푸른 빛 위에 서서 나를 깎아 보아라!",
                ["en"]    = "Jump over the low ring, crouch or roll under the high one! And stand on the blue light to wear me down!",
                ["ru"]    = "Прыгайте над нижним кольцом, приседайте или перекатывайтесь под верхним! И стойте на синем свете, чтобы ослабить меня!",
                ["de"]    = "Springt über den unteren Ring, duckt euch oder rollt unter dem oberen! Und steht im blauen Licht, um mich zu schwächen!",
                ["pt_BR"] = "Pulem o anel de baixo, agachem ou rolem sob o de cima! E fiquem na luz azul para me enfraquecer!",
                ["zh-cn"] = "跳起躲过下方的环,蹲下或翻滚躲过上方的环!还要站在蓝光上来削弱我!",
                ["ja"]    = "下の輪は跳んで、上の輪はしゃがむか転がってかわせ!そして青い光の上に立ち、我を削ってみせよ!",
                ["vi"]    = "Nhảy qua vòng thấp, cúi hoặc lăn qua vòng cao! Rồi đứng trên ánh sáng xanh để bào mòn ta!",
                ["cz"]    = "Přeskočte spodní kruh, pod horním se skrčte nebo přehoďte! A stůjte na modrém světle, abyste mě oslabili!"
            },
            ["rift_taunt_scream_start"] = new Dictionary<string, string> {
                ["ko"]    = "파동을 피하며 꺼진 불 세 개를 모두 밝혀라! 그러지 못하면 모두 쓰러지리라!",
                ["en"]    = "Dodge the waves and light all three dead flames! Fail, and you will all fall!",
                ["ru"]    = "Уворачивайтесь от волн и зажгите все три погасших огня! Не сумеете, и вы все падёте!",
                ["de"]    = "Weicht den Wellen aus und entzündet alle drei erloschenen Flammen! Gelingt es euch nicht, fallt ihr alle!",
                ["pt_BR"] = "Desviem das ondas e acendam as três chamas apagadas! Se falharem, todos vocês cairão!",
                ["zh-cn"] = "躲开冲击波,点亮全部三盏熄灭的火!做不到,你们全都得倒下!",
                ["ja"]    = "波をかわし、消えた三つの火をすべて灯せ!できなければ、全員倒れるだろう!",
                ["vi"]    = "Hãy né những đợt sóng và thắp sáng cả ba ngọn lửa đã tắt! Nếu không, tất cả các ngươi sẽ gục ngã!",
                ["cz"]    = "Uhýbejte vlnám a rozsviťte všechny tři zhasnuté plameny! Pokud ne, padnete všichni!"
            },
            ["rift_taunt_scream_broken"] = new Dictionary<string, string> {
                ["ko"]    = "내 힘이 흩어진다...",
                ["en"]    = "My power is scattering...",
                ["ru"]    = "Моя сила рассеивается...",
                ["de"]    = "Meine Kraft zerstreut sich...",
                ["pt_BR"] = "Meu poder está se dispersando...",
                ["zh-cn"] = "我的力量正在消散...",
                ["ja"]    = "我が力が散っていく...",
                ["vi"]    = "Sức mạnh của ta đang tan rã...",
                ["cz"]    = "Má síla se rozptyluje..."
            }
        };
    }
}
