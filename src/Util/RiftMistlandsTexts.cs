/*
 * Keeps the localized strings for the Mistlands rift altar: its piece name and description, the
 * hover prompt, the tier name and the messages that explain a refused placement. Each string is
 * reached through one of the constant keys declared below. A caller passes a constant to Get or
 * TryGet. TryGet finds that key's language map, picks the entry for GameLanguage.CurrentCode and
 * falls back to English when that code is absent. Get adds one more fallback and returns the key
 * itself when the key is not registered at all. The table is built once and is only read here.
 */
using System.Collections.Generic;

namespace Rift.Util {
    /// <summary>
    /// 안개지역 균열 제단 블럭에 쓰이는 텍스트 모음.
    ///
    /// 제단 건물 이름(piece name)과 호버 안내, 설치 거절 사유 메시지를
    /// 한 곳에 모아 다국어로 관리한다. 언어 코드별로 KO/EN/RU/DE/PT_BR/ZH-CN/JA/VI/CZ를 제공한다.
    /// </summary>
    internal static class RiftMistlandsTexts {
        /// <summary>
        /// Like every constant here, this is a lookup key into Table, not display text. Callers
        /// must go through Get or TryGet to turn it into words. Passing this string to anything
        /// that shows it directly would show the raw key.
        /// </summary>
        internal const string AltarQueenHover = "rift_altar_queen_hover";
        /// <summary>
        /// Key for the tier's display name. Its texts are plain names with no punctuation, so they
        /// can be placed inside longer labels.
        /// </summary>
        internal const string TierMistlands = "rift_tier_mistlands";

        // 엘더의 제단을 본뜬 제단을 여왕 트로피로 개방하는 블럭의 이름과 설명.
        internal const string PieceName = "rift_piece_altar_mistlands";
        /// <summary>
        /// The description texts tell the player that the altar must stand near the Queen's dungeon
        /// entrance and is opened with Queen trophies. If the placement checks or the offering cost
        /// change, the nine translations below must change too, or they will describe rules the
        /// game no longer keeps.
        /// </summary>
        internal const string PieceDescription = "rift_piece_altar_mistlands_desc";

        // 설치 거절 사유
        internal const string PlaceNotMistlands = "rift_altar_place_not_mistlands";
        /// <summary>
        /// Keys for placement refusals, one per reason. Only their text lives here; which check
        /// picks which key is decided by the callers. The texts of PlaceNotMistlands and
        /// PlaceNoEntrance tell the player where to build, so they fit a refusal caused by the
        /// biome or by the missing entrance.
        /// </summary>
        internal const string PlaceNoEntrance = "rift_altar_place_no_entrance";
        /// <summary>
        /// PlaceTooClose and PlaceTooFar are the two sides of a distance window around the dungeon
        /// entrance. Their texts tell the player to move away or move closer, so a caller must
        /// choose the one that matches the side of the limit it failed on.
        /// </summary>
        internal const string PlaceTooClose = "rift_altar_place_too_close";
        internal const string PlaceTooFar = "rift_altar_place_too_far";
        /// <summary>
        /// PlaceTooSteep is about the slope of the ground. PlaceUneven names the board and the
        /// return spot, so it fits a refusal where flat room for those is missing, not general
        /// steepness.
        /// </summary>
        internal const string PlaceTooSteep = "rift_altar_place_too_steep";
        internal const string PlaceUneven = "rift_altar_place_uneven";
        /// <summary>
        /// This text speaks of another rift altar nearby. It should be used only for a spacing
        /// check between altars.
        /// </summary>
        internal const string PlaceCrowded = "rift_altar_place_crowded";
        /// <summary>
        /// The PlaceError text says the materials were not touched, and the PlaceRolledBack text
        /// says the altar was removed and the materials returned. Each message therefore promises a
        /// particular outcome, and a caller should show it only on a path where that outcome really
        /// happened.
        /// </summary>
        internal const string PlaceError = "rift_altar_place_error";
        internal const string PlaceRolledBack = "rift_altar_place_rolled_back";

        /// <summary>
        /// The inner maps are keyed by the constants above. Those are compile-time consts, so using
        /// them inside this static initializer raises no ordering problem. Duplicate keys in a
        /// collection initializer would make Dictionary.Add throw when the type is initialized, so
        /// every constant must stay distinct. Get is a thin wrapper over TryGet. For example,
        /// Get("unknown_key") returns "unknown_key", while Get(PieceName) returns the altar name in
        /// the current language.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>> {
                [AltarQueenHover] = new Dictionary<string, string> {
                    ["ko"] = "여왕 트로피x2 균열오픈",
                    ["en"] = "The Queen Trophy x2 - Open Rift",
                    ["ru"] = "Трофей Королевы x2 - открыть Разлом",
                    ["de"] = "Trophäe der Königin x2 - Riss öffnen",
                    ["pt_BR"] = "Troféu da Rainha x2 - Abrir Fenda",
                    ["zh-cn"] = "女王战利品x2 - 开启裂隙",
                    ["ja"] = "女王のトロフィーx2 - 亀裂を開く",
                    ["vi"] = "Chiến lợi phẩm Nữ hoàng x2 - Mở Khe nứt",
                    ["cz"] = "Trofej Královny x2 - Otevřít trhlinu",
                },
                [TierMistlands] = new Dictionary<string, string> {
                    ["ko"] = "안개지역 균열",
                    ["en"] = "Mistlands Rift",
                    ["ru"] = "Разлом Туманных земель",
                    ["de"] = "Nebelland-Riss",
                    ["pt_BR"] = "Fenda das Terras Nebulosas",
                    ["zh-cn"] = "迷雾之地裂隙",
                    ["ja"] = "ミストランドの亀裂",
                    ["vi"] = "Khe nứt Vùng Sương mù",
                    ["cz"] = "Trhlina Mlžných zemí",
                },
                [PieceName] = new Dictionary<string, string> {
                    ["ko"] = "안개지역 균열 제단",
                    ["en"] = "Mistlands Rift Altar",
                    ["ru"] = "Алтарь Разлома Туманных земель",
                    ["de"] = "Nebelland-Rissaltar",
                    ["pt_BR"] = "Altar da Fenda das Terras Nebulosas",
                    ["zh-cn"] = "迷雾之地裂隙祭坛",
                    ["ja"] = "ミストランドの亀裂の祭壇",
                    ["vi"] = "Bàn thờ Khe nứt Vùng Sương mù",
                    ["cz"] = "Oltář trhliny Mlžných zemí",
                },
                [PieceDescription] = new Dictionary<string, string> {
                    ["ko"] = "엘더의 제단을 본뜬 제단. 여왕 트로피를 바쳐 안개지역 균열을 엽니다. 여왕 던전 입구 근처에 지어야 합니다.",
                    ["en"] = "An altar in the likeness of the Elder's. Offer Queen trophies to open the Mistlands Rift. It must be built near the Queen's dungeon entrance.",
                    ["ru"] = "Алтарь по образцу алтаря Древнего. Принесите трофеи Королевы, чтобы открыть Разлом Туманных земель. Строить нужно рядом со входом в подземелье Королевы.",
                    ["de"] = "Ein Altar nach dem Vorbild des Ältesten. Opfere Trophäen der Königin, um den Nebelland-Riss zu öffnen. Muss in der Nähe des Verlieseingangs der Königin gebaut werden.",
                    ["pt_BR"] = "Um altar à semelhança do Ancião. Ofereça troféus da Rainha para abrir a Fenda das Terras Nebulosas. Deve ser construído perto da entrada da masmorra da Rainha.",
                    ["zh-cn"] = "仿照古树长老祭坛建造的祭坛。献上女王战利品即可开启迷雾之地裂隙。必须建在女王地牢入口附近。",
                    ["ja"] = "長老の祭壇を模した祭壇。女王のトロフィーを捧げるとミストランドの亀裂が開く。女王のダンジョン入口の近くに建てる必要がある。",
                    ["vi"] = "Bàn thờ mô phỏng bàn thờ của Elder. Dâng chiến lợi phẩm Nữ hoàng để mở Khe nứt Vùng Sương mù. Phải xây gần lối vào hầm ngục của Nữ hoàng.",
                    ["cz"] = "Oltář podle vzoru Starší. Obětujte trofeje Královny a otevřete trhlinu Mlžných zemí. Musí stát poblíž vchodu do kobky Královny.",
                },
                [PlaceNotMistlands] = new Dictionary<string, string> {
                    ["ko"] = "안개 지대 안에서만 지을 수 있습니다.",
                    ["en"] = "This altar can only be built inside the Mistlands.",
                    ["ru"] = "Этот алтарь можно строить только в Туманных землях.",
                    ["de"] = "Dieser Altar kann nur im Nebelland gebaut werden.",
                    ["pt_BR"] = "Este altar só pode ser construído nas Terras Nebulosas.",
                    ["zh-cn"] = "该祭坛只能建在迷雾之地内。",
                    ["ja"] = "この祭壇はミストランド内でのみ建てられます。",
                    ["vi"] = "Bàn thờ này chỉ có thể xây trong Vùng Sương mù.",
                    ["cz"] = "Tento oltář lze postavit pouze v Mlžných zemích.",
                },
                [PlaceNoEntrance] = new Dictionary<string, string> {
                    ["ko"] = "근처에 여왕 던전 입구가 없습니다. 입구 가까이에서 지어 주세요.",
                    ["en"] = "No Queen dungeon entrance nearby. Build closer to the entrance.",
                    ["ru"] = "Рядом нет входа в подземелье Королевы. Стройте ближе ко входу.",
                    ["de"] = "Kein Verlieseingang der Königin in der Nähe. Baue näher am Eingang.",
                    ["pt_BR"] = "Nenhuma entrada da masmorra da Rainha por perto. Construa mais perto da entrada.",
                    ["zh-cn"] = "附近没有女王地牢入口,请在入口附近建造。",
                    ["ja"] = "近くに女王のダンジョン入口がありません。入口の近くで建ててください。",
                    ["vi"] = "Không có lối vào hầm ngục của Nữ hoàng gần đây. Hãy xây gần lối vào hơn.",
                    ["cz"] = "Poblíž není vchod do kobky Královny. Stavte blíž u vchodu.",
                },
                [PlaceTooClose] = new Dictionary<string, string> {
                    ["ko"] = "던전 입구에 너무 가깝습니다. 조금 더 떨어져 지어 주세요.",
                    ["en"] = "Too close to the dungeon entrance. Build a little further away.",
                    ["ru"] = "Слишком близко ко входу в подземелье. Стройте чуть дальше.",
                    ["de"] = "Zu nah am Verlieseingang. Baue etwas weiter entfernt.",
                    ["pt_BR"] = "Perto demais da entrada da masmorra. Construa um pouco mais longe.",
                    ["zh-cn"] = "离地牢入口太近,请再远一点建造。",
                    ["ja"] = "ダンジョン入口に近すぎます。もう少し離れて建ててください。",
                    ["vi"] = "Quá gần lối vào hầm ngục. Hãy xây xa hơn một chút.",
                    ["cz"] = "Příliš blízko vchodu do kobky. Stavte o kus dál.",
                },
                [PlaceTooFar] = new Dictionary<string, string> {
                    ["ko"] = "던전 입구에서 너무 멉니다. 입구 가까이에서 지어 주세요.",
                    ["en"] = "Too far from the dungeon entrance. Build closer to it.",
                    ["ru"] = "Слишком далеко от входа в подземелье. Стройте ближе.",
                    ["de"] = "Zu weit vom Verlieseingang entfernt. Baue näher daran.",
                    ["pt_BR"] = "Longe demais da entrada da masmorra. Construa mais perto dela.",
                    ["zh-cn"] = "离地牢入口太远,请靠近入口建造。",
                    ["ja"] = "ダンジョン入口から遠すぎます。入口の近くで建ててください。",
                    ["vi"] = "Quá xa lối vào hầm ngục. Hãy xây gần hơn.",
                    ["cz"] = "Příliš daleko od vchodu do kobky. Stavte blíž.",
                },
                [PlaceTooSteep] = new Dictionary<string, string> {
                    ["ko"] = "경사가 너무 가파릅니다. 평평한 곳에 지어 주세요.",
                    ["en"] = "The ground is too steep. Build on flatter ground.",
                    ["ru"] = "Склон слишком крутой. Стройте на ровной земле.",
                    ["de"] = "Der Boden ist zu steil. Baue auf ebenerem Boden.",
                    ["pt_BR"] = "O terreno é íngreme demais. Construa em terreno mais plano.",
                    ["zh-cn"] = "坡度太陡,请在平坦的地方建造。",
                    ["ja"] = "傾斜が急すぎます。平らな場所に建ててください。",
                    ["vi"] = "Địa hình quá dốc. Hãy xây ở nơi bằng phẳng hơn.",
                    ["cz"] = "Svah je příliš prudký. Stavte na rovnějším místě.",
                },
                [PlaceUneven] = new Dictionary<string, string> {
                    ["ko"] = "게시판과 귀환 자리를 둘 평평한 공간이 부족합니다.",
                    ["en"] = "Not enough flat space for the board and the return spot.",
                    ["ru"] = "Недостаточно ровного места для доски и точки возврата.",
                    ["de"] = "Nicht genug ebene Fläche für die Tafel und den Rückkehrpunkt.",
                    ["pt_BR"] = "Não há espaço plano suficiente para o quadro e o ponto de retorno.",
                    ["zh-cn"] = "没有足够的平地放置告示板和返回点。",
                    ["ja"] = "掲示板と帰還地点を置く平らな場所が足りません。",
                    ["vi"] = "Không đủ chỗ bằng phẳng cho bảng và điểm quay về.",
                    ["cz"] = "Není dost rovného místa pro tabuli a místo návratu.",
                },
                [PlaceCrowded] = new Dictionary<string, string> {
                    ["ko"] = "다른 균열 제단이 너무 가깝습니다.",
                    ["en"] = "Another Rift altar is too close.",
                    ["ru"] = "Другой алтарь Разлома слишком близко.",
                    ["de"] = "Ein anderer Rissaltar ist zu nah.",
                    ["pt_BR"] = "Outro altar da Fenda está perto demais.",
                    ["zh-cn"] = "附近已有另一个裂隙祭坛。",
                    ["ja"] = "別の亀裂の祭壇が近すぎます。",
                    ["vi"] = "Một bàn thờ Khe nứt khác ở quá gần.",
                    ["cz"] = "Jiný oltář trhliny je příliš blízko.",
                },
                [PlaceError] = new Dictionary<string, string> {
                    ["ko"] = "설치 검사 중 문제가 생겨 취소했습니다. 재료는 그대로입니다.",
                    ["en"] = "A problem occurred while checking the placement, so it was cancelled. Your materials are untouched.",
                    ["ru"] = "При проверке места возникла проблема, установка отменена. Материалы не потрачены.",
                    ["de"] = "Bei der Platzierungsprüfung ist ein Problem aufgetreten, daher wurde abgebrochen. Deine Materialien bleiben erhalten.",
                    ["pt_BR"] = "Ocorreu um problema ao verificar o local, então foi cancelado. Seus materiais não foram gastos.",
                    ["zh-cn"] = "检查位置时出现问题,已取消建造。材料未消耗。",
                    ["ja"] = "設置の確認中に問題が発生したためキャンセルしました。素材は消費されていません。",
                    ["vi"] = "Có sự cố khi kiểm tra vị trí nên đã hủy. Nguyên liệu không bị mất.",
                    ["cz"] = "Při kontrole umístění nastal problém, stavba byla zrušena. Materiály zůstaly nedotčeny.",
                },
                [PlaceRolledBack] = new Dictionary<string, string> {
                    ["ko"] = "제단이 정상적으로 만들어지지 않아 취소하고 재료를 돌려드렸습니다.",
                    ["en"] = "The altar was not created correctly, so it was removed and your materials were returned.",
                    ["ru"] = "Алтарь создан неправильно, поэтому он удалён, а материалы возвращены.",
                    ["de"] = "Der Altar wurde nicht korrekt erstellt, daher wurde er entfernt und deine Materialien zurückgegeben.",
                    ["pt_BR"] = "O altar não foi criado corretamente, então foi removido e seus materiais foram devolvidos.",
                    ["zh-cn"] = "祭坛未能正确生成,已移除并返还材料。",
                    ["ja"] = "祭壇が正しく作成されなかったため、撤去して素材を返却しました。",
                    ["vi"] = "Bàn thờ không được tạo đúng cách nên đã được gỡ bỏ và nguyên liệu được hoàn trả.",
                    ["cz"] = "Oltář nebyl vytvořen správně, proto byl odstraněn a materiály vráceny.",
                },
            };

        /// <summary>현재 언어로 텍스트를 가져온다. 없으면 영어, 그것도 없으면 키를 그대로 반환한다.</summary>
        internal static string Get(string key) =>
            TryGet(key, out string text) ? text : key;

        /// <summary>현재 언어로 텍스트를 가져온다. 등록되지 않은 키면 false.</summary>
        internal static bool TryGet(string key, out string text) {
            // The language requires an out parameter to be assigned on every path. Setting it to
            // null first covers the early false return, so a caller that ignores the result gets
            // null and never a stale value.
            text = null;
            // An unregistered key stops here with false. This is the case where Get returns the
            // key itself. The lookup is case-sensitive, and a null key makes
            // Dictionary.TryGetValue throw ArgumentNullException instead of returning false.
            if (!Table.TryGetValue(key, out var langs)) return false;
            // The code is read on every call rather than cached, so a language change takes effect
            // on the next lookup. It must match one of the table's spellings, such as pt_BR or
            // zh-cn, or the English fallback below is used.
            string current = GameLanguage.CurrentCode;
            // If the current code is "ja", PlaceTooSteep gives the Japanese line. If the code is
            // "fr", which no entry lists, the en text is returned. The fallback uses the indexer,
            // which throws KeyNotFoundException when en is absent. Every entry here has en, and
            // any new entry must keep one for this line to stay valid.
            text = langs.TryGetValue(current, out string t) ? t : langs["en"];
            // True means the key was registered. It does not mean the current language was found,
            // because an English fallback also returns true.
            return true;
        }
    }
}
