/*
 * Stores the Queen's egg-field lines and the hatch warning in nine languages, in a static table
 * keyed by the six constants below. AllKeys lists those same six keys so callers can walk the
 * whole set. TryGet is the only way into the table and hands back the entire per-language
 * dictionary; this class itself picks no language, applies no fallback and formats nothing.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Queen of the Mist egg-field texts: the Queen's taunts while the eggs
    /// incubate and hatch, and the warning that tells players to break the
    /// eggs before they hatch.
    /// </summary>
    internal static class RiftMistEggFieldTexts
    {
        /// <summary>
        /// These values are the lookup keys into Table and must stay distinct, since a repeated key
        /// in the index initializer would overwrite the earlier entry without error.
        /// </summary>
        internal const string TauntStart = "rift_taunt_eggfield_start";
        internal const string TauntCheerA = "rift_taunt_eggfield_cheer_a";
        internal const string TauntCheerB = "rift_taunt_eggfield_cheer_b";
        internal const string Warn = "rift_eggfield_warn";
        internal const string TauntHatch = "rift_taunt_eggfield_hatch";
        internal const string TauntReward = "rift_taunt_eggfield_reward";

        /// <summary>
        /// Kept in step with Table by hand, in declaration order. A key added to Table but not here
        /// is skipped by anything that iterates AllKeys, and a key listed here without a Table
        /// entry makes TryGet return false for it.
        /// </summary>
        internal static readonly string[] AllKeys = new[]
        {
            TauntStart, TauntCheerA, TauntCheerB, Warn,
            TauntHatch, TauntReward,
        };

        internal static bool TryGet(string key, out Dictionary<string, string> langs)
        {
            // Returns false with langs set to null for an unknown key. On success the caller gets
            // the table's own inner dictionary rather than a copy, so writes to it change what
            // later lookups see.
            return Table.TryGetValue(key, out langs);
        }

        /// <summary>
        /// Every entry has all nine language codes, including "en". No template contains a format
        /// placeholder, so the texts can be shown as stored. Several contain "\n", which splits the
        /// speech into two lines wherever the text is rendered with line breaks honoured.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [TauntStart] = new Dictionary<string, string>
            {
                ["ko"] = "내 아이들아, 깨어나라!\n어둠 속에서 힘을 모아 주마!",
                ["en"] = "Awaken, my children!\nI gather my strength to wake you from the dark!",
                ["ru"] = "Проснитесь, дети мои!\nЯ собираю силы, чтобы пробудить вас из тьмы!",
                ["de"] = "Erwacht, meine Kinder!\nIch sammle meine Kraft, um euch aus der Dunkelheit zu wecken!",
                ["pt_BR"] = "Despertem, meus filhos!\nReúno minhas forças para despertá-los da escuridão!",
                ["zh-cn"] = "醒来吧,我的孩子们!\n我将聚集力量,把你们从黑暗中唤醒!",
                ["ja"] = "目覚めよ、我が子らよ!\n闇の中から呼び覚ますため、力を集めよう!",
                ["vi"] = "Hãy thức dậy, các con của ta!\nTa gom sức mạnh để đánh thức các con khỏi bóng tối!",
                ["cz"] = "Probuďte se, mé děti!\nShromažďuji sílu, abych vás vzbudila z temnoty!",
            },
            [TauntCheerA] = new Dictionary<string, string>
            {
                ["ko"] = "그래, 더 크게 울어라!\n곧 세상을 보게 될 거야!",
                ["en"] = "Yes, louder!\nSoon you will see the world!",
                ["ru"] = "Да, громче!\nСкоро вы увидите мир!",
                ["de"] = "Ja, lauter!\nBald seht ihr die Welt!",
                ["pt_BR"] = "Isso, mais alto!\nLogo vocês verão o mundo!",
                ["zh-cn"] = "对,再大声些!\n你们很快就能看到这个世界了!",
                ["ja"] = "そう、もっと大きく鳴け!\nもうすぐ世界が見えるぞ!",
                ["vi"] = "Đúng rồi, to hơn nữa!\nChẳng bao lâu nữa các con sẽ thấy thế giới!",
                ["cz"] = "Ano, hlasitěji!\nBrzy uvidíte svět!",
            },
            [TauntCheerB] = new Dictionary<string, string>
            {
                ["ko"] = "껍질이 갈라진다... 조금만 더!\n저 침입자들을 맞이하자꾸나!",
                ["en"] = "The shells are cracking... just a little more!\nLet us welcome the intruders!",
                ["ru"] = "Скорлупа трескается... ещё немного!\nВстретим незваных гостей!",
                ["de"] = "Die Schalen brechen auf... nur noch ein wenig!\nEmpfangen wir die Eindringlinge!",
                ["pt_BR"] = "As cascas estão rachando... só mais um pouco!\nVamos receber os invasores!",
                ["zh-cn"] = "蛋壳在裂开……再坚持一下!\n让我们迎接这些入侵者吧!",
                ["ja"] = "殻が割れていく……もう少しだ!\nあの侵入者どもを迎えてやろう!",
                ["vi"] = "Vỏ trứng đang nứt... thêm chút nữa thôi!\nHãy chào đón những kẻ xâm nhập!",
                ["cz"] = "Skořápky praskají... ještě chvilku!\nPřivítejme vetřelce!",
            },
            [Warn] = new Dictionary<string, string>
            {
                ["ko"] = "여왕이 기를 모아 알의 부화를 돕는다! 부화하기 전에 알을 부숴라!",
                ["en"] = "The Queen gathers her power to hatch the eggs! Break them before they hatch!",
                ["ru"] = "Королева копит силу, чтобы вылупить яйца! Разбейте их до того, как они вылупятся!",
                ["de"] = "Die Königin sammelt Kraft, um die Eier auszubrüten! Zerstört sie, bevor sie schlüpfen!",
                ["pt_BR"] = "A Rainha reúne poder para chocar os ovos! Quebre-os antes que eclodam!",
                ["zh-cn"] = "女王正在聚集力量孵化虫卵!在它们孵化前打碎它们!",
                ["ja"] = "女王が力を集めて卵の孵化を助けている!孵化する前に卵を壊せ!",
                ["vi"] = "Nữ hoàng đang gom sức mạnh để ấp trứng! Hãy phá trứng trước khi chúng nở!",
                ["cz"] = "Královna shromažďuje sílu, aby vylíhla vejce! Rozbijte je dřív, než se vylíhnou!",
            },
            [TauntHatch] = new Dictionary<string, string>
            {
                ["ko"] = "부화하라, 나의 알들아~!",
                ["en"] = "Hatch, my eggs~!",
                ["ru"] = "Вылупляйтесь, мои яйца~!",
                ["de"] = "Schlüpft, meine Eier~!",
                ["pt_BR"] = "Eclodam, meus ovos~!",
                ["zh-cn"] = "孵化吧,我的卵们~!",
                ["ja"] = "孵化せよ、我が卵たちよ~!",
                ["vi"] = "Hãy nở ra, những quả trứng của ta~!",
                ["cz"] = "Líhněte se, má vejce~!",
            },
            [TauntReward] = new Dictionary<string, string>
            {
                ["ko"] = "내 아이들을 모두 깨뜨렸다고?\n좋아, 그럼 이 아이가 상대해 주마!",
                ["en"] = "You broke all of my children?\nFine, then this one will face you!",
                ["ru"] = "Вы разбили всех моих детей?\nЧто ж, тогда с вами сразится этот!",
                ["de"] = "Ihr habt alle meine Kinder zerschlagen?\nGut, dann stellt sich euch dieses hier!",
                ["pt_BR"] = "Vocês quebraram todos os meus filhos?\nÓtimo, então este aqui vai enfrentá-los!",
                ["zh-cn"] = "你们把我的孩子全打碎了?\n好,那就让这个孩子来对付你们!",
                ["ja"] = "我が子らを全て砕いたと?\nよかろう、ならばこの子が相手になる!",
                ["vi"] = "Các ngươi đã đập vỡ tất cả con của ta ư?\nĐược, vậy đứa này sẽ đối đầu với các ngươi!",
                ["cz"] = "Rozbili jste všechny mé děti?\nDobrá, pak se vám postaví tohle!",
            },
        };
    }
}
