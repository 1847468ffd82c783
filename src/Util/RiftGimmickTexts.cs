/*
 * Turns each boss-gimmick text key into the text for the game's current language, with English
 * used when that language has no entry. Callers pass one of the key constants to Get, or a
 * position in Keys to GetByIndex. Get looks the key up in Table, picks the text for
 * GameLanguage.CurrentCode, and fills in placeholders only when arguments are given. Keys and
 * Table hold the same sixteen constants. The order of Keys sets the numbering that GetByIndex
 * depends on, so a new text needs an entry in both, plus each of the constants below.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    // Boss gimmick texts. Text is resolved at display time; the language code is
    // read fresh on every call.
    internal static class RiftGimmickTexts
    {
        /// <summary>
        /// Display names of the four gimmicks. Each constant's value is both its lookup key in
        /// Table and the text that Get returns if the key has no Table entry.
        /// </summary>
        internal const string NameMeteor  = "rift_gimmick_name_meteor";
        internal const string NameBrand   = "rift_gimmick_name_brand";
        internal const string NameAltar   = "rift_gimmick_name_altar";
        internal const string NameCrystal = "rift_gimmick_name_crystal";

        /// <summary>
        /// The boss lines for each gimmick: the per-gimmick call, the meteor's own success and fail
        /// lines, and the shared Success and Fail lines used by the other gimmicks.
        /// </summary>
        internal const string MeteorCall    = "rift_gimmick_meteor_call";
        internal const string MeteorSuccess = "rift_gimmick_meteor_success";
        internal const string MeteorFail    = "rift_gimmick_meteor_fail";
        internal const string BrandCall     = "rift_gimmick_brand_call";
        internal const string AltarCall     = "rift_gimmick_altar_call";
        internal const string CrystalCall   = "rift_gimmick_crystal_call";
        /// <summary>
        /// Success and Fail hold no gimmick name, so any gimmick can use them. MeteorSuccess and
        /// MeteorFail are separate keys with their own wording.
        /// </summary>
        internal const string Success       = "rift_gimmick_success";
        internal const string Fail          = "rift_gimmick_fail";

        /// <summary>
        /// Instructions telling players how to clear each gimmick. They follow the same Name, Call
        /// and Guide key pattern as the groups above.
        /// </summary>
        internal const string MeteorGuide  = "rift_gimmick_meteor_guide";
        internal const string BrandGuide   = "rift_gimmick_brand_guide";
        internal const string AltarGuide   = "rift_gimmick_altar_guide";
        internal const string CrystalGuide = "rift_gimmick_crystal_guide";

        /// <summary>
        /// The array's order is the numbering used by GetByIndex: 0 to 3 are the names, 4 is
        /// MeteorCall, 5 MeteorSuccess, 6 MeteorFail, 7 to 9 the brand, altar and crystal calls, 10
        /// Success, 11 Fail and 12 to 15 the guides. Inserting or reordering an entry moves every
        /// index after it, so callers that store numbers would then get a different text.
        /// </summary>
        internal static readonly string[] Keys = new string[]
        {
            NameMeteor, NameBrand, NameAltar, NameCrystal,
            MeteorCall, MeteorSuccess, MeteorFail, BrandCall, AltarCall, CrystalCall,
            Success, Fail, MeteorGuide, BrandGuide, AltarGuide, CrystalGuide
        };

        /// <summary>
        /// Looks up a text by its position in Keys instead of by key. It never throws for a bad
        /// position, for example one that comes from a stored or sent number.
        /// </summary>
        internal static string GetByIndex(int index)
        {
            // Any index outside 0 to 15 returns an empty string rather than throwing. For example,
            // GetByIndex(4) returns the MeteorCall text in the current language, while
            // GetByIndex(-1) and GetByIndex(16) both return "".
            return index < 0 || index >= Keys.Length ? "" : Get(Keys[index]);
        }

        /// <summary>
        /// Returns the text for key in the current language. An unknown key returns the key string
        /// itself, which shows up plainly on screen instead of failing. The args are optional, and
        /// with none given the text comes back as stored.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            // A key missing from Table falls through to this early return. Get("foo") returns
            // "foo", and Get(NameMeteor) would return "rift_gimmick_name_meteor" if its entry were
            // taken out.
            if (!Table.TryGetValue(key, out var byLang)) return key;
            // Language codes are matched by the dictionary's default comparer, which is
            // case-sensitive and ordinal, so "zh-CN" or "pt-BR" would not match "zh-cn" or "pt_BR"
            // and would get English. byLang["en"] throws KeyNotFoundException if an entry lacks
            // "en". Every entry shown has one, and any new entry must keep it.
            string fmt = byLang.TryGetValue(GameLanguage.CurrentCode, out var t) ? t : byLang["en"];
            // string.Format runs only when at least one argument is passed. Without arguments the
            // text is returned as stored, so a literal brace is fine there. With arguments, a
            // literal brace in a text would have to be doubled, and a placeholder number higher
            // than the number of arguments makes Format throw FormatException.
            return args != null && args.Length > 0 ? string.Format(fmt, args) : fmt;
        }

        // en is the fallback for languages without an entry
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
        {
            [NameMeteor] = new Dictionary<string, string>
            {
                ["ko"] = "희생의 운석", ["en"] = "Meteor of Sacrifice",
                ["ru"] = "Метеорит жертвы", ["de"] = "Meteor des Opfers",
                ["pt_BR"] = "Meteoro do Sacrifício", ["zh-cn"] = "献祭陨石",
                ["ja"] = "生贄の隕石", ["vi"] = "Thiên thạch hiến tế", ["cz"] = "Meteor oběti"
            },
            [NameBrand] = new Dictionary<string, string>
            {
                ["ko"] = "불의 낙인", ["en"] = "Brand of Fire",
                ["ru"] = "Клеймо огня", ["de"] = "Brandmal des Feuers",
                ["pt_BR"] = "Marca de Fogo", ["zh-cn"] = "烈火烙印",
                ["ja"] = "炎の烙印", ["vi"] = "Dấu ấn lửa", ["cz"] = "Znamení ohně"
            },
            [NameAltar] = new Dictionary<string, string>
            {
                ["ko"] = "화염 제단 정화", ["en"] = "Purify the Flame Altars",
                ["ru"] = "Очищение огненных алтарей", ["de"] = "Flammenaltäre läutern",
                ["pt_BR"] = "Purificar os Altares de Chamas", ["zh-cn"] = "净化火焰祭坛",
                ["ja"] = "炎の祭壇の浄化", ["vi"] = "Thanh tẩy bàn thờ lửa", ["cz"] = "Očista ohnivých oltářů"
            },
            [NameCrystal] = new Dictionary<string, string>
            {
                ["ko"] = "용암 수정 파괴", ["en"] = "Shatter the Lava Crystals",
                ["ru"] = "Разбейте лавовые кристаллы", ["de"] = "Lavakristalle zerschmettern",
                ["pt_BR"] = "Quebrar os Cristais de Lava", ["zh-cn"] = "粉碎熔岩水晶",
                ["ja"] = "溶岩水晶の破壊", ["vi"] = "Phá vỡ tinh thể dung nham", ["cz"] = "Rozbijte lávové krystaly"
            },
            [MeteorCall] = new Dictionary<string, string>
            {
                ["ko"] = "누가 희생을 할 것인가!", ["en"] = "Who will make the sacrifice!",
                ["ru"] = "Кто принесёт жертву?!", ["de"] = "Wer bringt das Opfer?!",
                ["pt_BR"] = "Quem fará o sacrifício?!", ["zh-cn"] = "谁来献祭?!",
                ["ja"] = "誰が生贄になる!", ["vi"] = "Ai sẽ hiến tế?!", ["cz"] = "Kdo přinese oběť?!"
            },
            [MeteorSuccess] = new Dictionary<string, string>
            {
                ["ko"] = "보스가 탱커들의 희생으로 공격할 기회를 주지",
                ["en"] = "The tanks' sacrifice gives you a chance to strike!",
                ["ru"] = "Жертва танков даёт вам шанс атаковать!",
                ["de"] = "Das Opfer der Tanks gibt euch die Chance zum Angriff!",
                ["pt_BR"] = "O sacrifício dos tanques dá a vocês uma chance de atacar!",
                ["zh-cn"] = "坦克们的牺牲给了你们出击的机会!",
                ["ja"] = "タンクたちの犠牲が、お前たちに攻撃の好機を与える!",
                ["vi"] = "Sự hy sinh của các tanker cho các ngươi cơ hội tấn công!",
                ["cz"] = "Oběť tanků vám dává šanci zaútočit!"
            },
            [MeteorFail] = new Dictionary<string, string>
            {
                ["ko"] = "희생 없는 자들에게 자비는 없다!", ["en"] = "No sacrifice, no mercy!",
                ["ru"] = "Нет жертвы — нет пощады!", ["de"] = "Kein Opfer, keine Gnade!",
                ["pt_BR"] = "Sem sacrifício, sem piedade!", ["zh-cn"] = "无人献祭,绝不留情!",
                ["ja"] = "生贄なき者に慈悲はない!", ["vi"] = "Không hiến tế, không khoan nhượng!",
                ["cz"] = "Žádná oběť, žádné slitování!"
            },
            [BrandCall] = new Dictionary<string, string>
            {
                ["ko"] = "불길이 너희를 낙인찍는다!", ["en"] = "The flames brand you!",
                ["ru"] = "Пламя клеймит вас!", ["de"] = "Die Flammen zeichnen euch!",
                ["pt_BR"] = "As chamas marcam vocês!", ["zh-cn"] = "烈焰为你们烙下印记!",
                ["ja"] = "炎がお前たちに烙印を刻む!", ["vi"] = "Ngọn lửa đóng dấu các ngươi!",
                ["cz"] = "Plameny vás znamenají!"
            },
            [AltarCall] = new Dictionary<string, string>
            {
                ["ko"] = "제단이 타오른다! 불을 꺼라!", ["en"] = "The altars burn! Put out the fire!",
                ["ru"] = "Алтари горят! Потушите огонь!", ["de"] = "Die Altäre brennen! Löscht das Feuer!",
                ["pt_BR"] = "Os altares ardem! Apaguem o fogo!", ["zh-cn"] = "祭坛燃起来了!快灭火!",
                ["ja"] = "祭壇が燃え上がる!火を消せ!", ["vi"] = "Bàn thờ bốc cháy! Dập lửa đi!",
                ["cz"] = "Oltáře hoří! Uhaste oheň!"
            },
            [CrystalCall] = new Dictionary<string, string>
            {
                ["ko"] = "용암 수정이 나를 지킨다!", ["en"] = "The lava crystals shield me!",
                ["ru"] = "Лавовые кристаллы защищают меня!", ["de"] = "Die Lavakristalle schützen mich!",
                ["pt_BR"] = "Os cristais de lava me protegem!", ["zh-cn"] = "熔岩水晶守护着我!",
                ["ja"] = "溶岩水晶が我を守る!", ["vi"] = "Tinh thể dung nham bảo vệ ta!",
                ["cz"] = "Lávové krystaly mě chrání!"
            },
            [Success] = new Dictionary<string, string>
            {
                ["ko"] = "해냈다!", ["en"] = "Well done!", ["ru"] = "Отлично!",
                ["de"] = "Gut gemacht!", ["pt_BR"] = "Muito bem!", ["zh-cn"] = "干得好!",
                ["ja"] = "見事だ!", ["vi"] = "Làm tốt lắm!", ["cz"] = "Dobrá práce!"
            },
            [Fail] = new Dictionary<string, string>
            {
                ["ko"] = "실패했다!", ["en"] = "You failed!", ["ru"] = "Провал!",
                ["de"] = "Gescheitert!", ["pt_BR"] = "Vocês falharam!", ["zh-cn"] = "失败了!",
                ["ja"] = "失敗だ!", ["vi"] = "Thất bại!", ["cz"] = "Selhali jste!"
            },
            [MeteorGuide] = new Dictionary<string, string>
            {
                ["ko"] = "희생자는 저주 원, 나머지는 방패 원으로!",
                ["en"] = "Sacrifices into the curse circle, everyone else into the shield circle!",
                ["ru"] = "Жертвы — в круг проклятия, остальные — в круг щита!",
                ["de"] = "Opfer in den Fluchkreis, alle anderen in den Schildkreis!",
                ["pt_BR"] = "Sacrifícios no círculo da maldição, os demais no círculo do escudo!",
                ["zh-cn"] = "献祭者进入诅咒圈,其余人进入护盾圈!",
                ["ja"] = "生贄は呪いの円へ、他は盾の円へ!",
                ["vi"] = "Người hiến tế vào vòng nguyền rủa, những người còn lại vào vòng khiên!",
                ["cz"] = "Oběti do kruhu prokletí, ostatní do kruhu štítu!"
            },
            [BrandGuide] = new Dictionary<string, string>
            {
                ["ko"] = "낙인 받은 자는 흩어지고, 나머지는 낙인 곁으로!",
                ["en"] = "Branded players spread out, the rest stand next to a brand!",
                ["ru"] = "Заклеймённые — врассыпную, остальные — к клейму!",
                ["de"] = "Gebrandmarkte verteilen sich, die anderen stellen sich zu einem Brandmal!",
                ["pt_BR"] = "Marcados se espalham, os demais ficam ao lado de uma marca!",
                ["zh-cn"] = "被烙印者散开,其余人站到烙印旁!",
                ["ja"] = "烙印を受けた者は散開、他は烙印のそばへ!",
                ["vi"] = "Người bị đóng dấu hãy tản ra, những người còn lại đứng cạnh dấu!",
                ["cz"] = "Označení se rozptýlí, ostatní stojí vedle znamení!"
            },
            [AltarGuide] = new Dictionary<string, string>
            {
                ["ko"] = "제단 곁에 서서 불을 꺼라!", ["en"] = "Stand by an altar to put out its fire!",
                ["ru"] = "Встаньте у алтаря, чтобы погасить огонь!",
                ["de"] = "Stellt euch an einen Altar, um das Feuer zu löschen!",
                ["pt_BR"] = "Fiquem junto a um altar para apagar o fogo!",
                ["zh-cn"] = "站在祭坛旁熄灭火焰!", ["ja"] = "祭壇のそばに立って火を消せ!",
                ["vi"] = "Đứng cạnh bàn thờ để dập lửa!", ["cz"] = "Postavte se k oltáři a uhaste oheň!"
            },
            [CrystalGuide] = new Dictionary<string, string>
            {
                ["ko"] = "수정을 모두 부숴라!", ["en"] = "Destroy every crystal!",
                ["ru"] = "Разбейте все кристаллы!", ["de"] = "Zerstört alle Kristalle!",
                ["pt_BR"] = "Destruam todos os cristais!", ["zh-cn"] = "打碎所有水晶!",
                ["ja"] = "水晶をすべて破壊しろ!", ["vi"] = "Phá hủy tất cả tinh thể!",
                ["cz"] = "Zničte všechny krystaly!"
            }
        };
    }
}
