/*
 * Maps the message keys for entering or returning to a Rift to per-language strings, and resolves
 * one for the current game language. Callers pass one of the key constants to Get. Get finds that
 * key's language table in Table, then picks the entry for GameLanguage.CurrentCode, or the English
 * entry when that code has none. Table is built once by the static initializer and only read
 * afterwards. The constants and the Table keys are separate literals, so each pair has to be kept
 * spelled alike by hand.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// 복귀 거부·안내 문구 테이블. 현재 언어 문구가 없으면 en으로 폴백.
    /// </summary>
    internal static class RiftReturnTexts
    {
        /// <summary>
        /// Each constant here is a lookup key for Get, and its string must equal one of the literal
        /// keys in Table; otherwise Get returns the key itself instead of a message.
        /// </summary>
        internal const string ReenterHint = "rift_return_reenter_hint";                      // 포탈 재입장 안내
        internal const string RunStartedDenied = "rift_return_run_started";                  // 진행 중 입장 거부
        internal const string GroundWaitExpired = "rift_return_ground_expired";              // 재입장 대기 만료 → 종료
        internal const string SoloKeyPartyDenied = "rift_return_solo_key_party";            // 1인 열쇠+파티 → 입장 거부
        internal const string PartyNotEntered = "rift_return_party_not_entered";            // 2인 파티 미입장
        /// <summary>
        /// The strings under this key carry a {0} seconds placeholder that Get leaves in place, so
        /// the caller has to fill it, for example with string.Format, before showing it.
        /// </summary>
        internal const string ClearHold = "rift_return_clear_hold";                          // 파트너 재접속 대기 안내
        internal const string ClearedDenied = "rift_return_cleared_denied";                 // 클리어된 균열 — 입장 거부

        /// <summary>
        /// Resolves key in two steps. An unknown key comes back unchanged, so a missing entry shows
        /// up as the raw key text rather than as an exception. A known key then yields the current
        /// language's string, falling back to English. For example, Get(ClearedDenied) with code
        /// "ja" returns the Japanese sentence, with code "fr" it returns the English one, and
        /// Get("rift_return_x") returns "rift_return_x".
        /// </summary>
        internal static string Get(string key)
        {
            if (!Table.TryGetValue(key, out var langs)) return key;
            // The code lookup is an exact, case-sensitive match against keys such as "pt_BR" and
            // "zh-cn", so a code spelled differently gets English. The langs["en"] indexer throws
            // KeyNotFoundException if an entry lacks English; every entry below has one, and any
            // new entry needs one too.
            return langs.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : langs["en"];
        }

        /// <summary>
        /// Built with indexer initializers, which assign rather than call Add, so a duplicated key
        /// would silently keep the later dictionary instead of failing at startup. Every entry
        /// lists the same nine language codes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            ["rift_return_reenter_hint"] = new Dictionary<string, string>
            {
                ["ko"] = "균열 포탈로 다시 들어오세요",
                ["en"] = "Enter the Rift gateway again to return",
                ["ru"] = "Войдите в портал Разлома снова, чтобы вернуться",
                ["de"] = "Betritt das Riss-Portal erneut, um zurückzukehren",
                ["pt_BR"] = "Entre novamente no portal da Fenda para voltar",
                ["zh-cn"] = "请通过裂隙传送门重新进入",
                ["ja"] = "亀裂のゲートウェイから再び入ってください",
                ["vi"] = "Hãy vào lại cổng Khe nứt để quay lại",
                ["cz"] = "Vstup znovu do brány trhliny a vrať se zpět"
            },
            ["rift_return_run_started"] = new Dictionary<string, string>
            {
                ["ko"] = "이미 시작된 균열에는 들어갈 수 없습니다",
                ["en"] = "You cannot enter a Rift that has already started",
                ["ru"] = "Нельзя войти в Разлом, который уже начался",
                ["de"] = "In einen bereits gestarteten Riss kann man nicht eintreten",
                ["pt_BR"] = "Você não pode entrar em uma Fenda que já começou",
                ["zh-cn"] = "无法进入已经开始的裂隙",
                ["ja"] = "すでに始まっている亀裂には入れません",
                ["vi"] = "Không thể vào Khe nứt đã bắt đầu",
                ["cz"] = "Do trhliny, která už začala, nelze vstoupit"
            },
            ["rift_return_ground_expired"] = new Dictionary<string, string>
            {
                ["ko"] = "재입장 대기 시간이 지나 균열이 종료되었습니다",
                ["en"] = "The re-entry wait time has passed and the Rift has ended for you",
                ["ru"] = "Время ожидания повторного входа истекло, Разлом для вас завершён",
                ["de"] = "Die Wartezeit für den Wiedereintritt ist abgelaufen, der Riss ist für dich beendet",
                ["pt_BR"] = "O tempo de espera para reentrar acabou e a Fenda terminou para você",
                ["zh-cn"] = "重新进入的等待时间已过,裂隙已对你结束",
                ["ja"] = "再入場の待機時間が過ぎ、亀裂は終了しました",
                ["vi"] = "Đã hết thời gian chờ vào lại, Khe nứt đã kết thúc với bạn",
                ["cz"] = "Čekání na opětovný vstup vypršelo a trhlina pro tebe skončila"
            },
            ["rift_return_solo_key_party"] = new Dictionary<string, string>
            {
                ["ko"] = "1인 열쇠로 연 균열입니다. 파티를 해제하고 도전하세요.",
                ["en"] = "This Rift was opened with a solo key. Leave your party and try again.",
                ["ru"] = "Этот Разлом открыт одиночным ключом. Покиньте группу и попробуйте снова.",
                ["de"] = "Dieser Riss wurde mit einem Solo-Schlüssel geöffnet. Verlasse deine Gruppe und versuche es erneut.",
                ["pt_BR"] = "Esta Fenda foi aberta com uma chave solo. Saia do grupo e tente novamente.",
                ["zh-cn"] = "这是用单人钥匙开启的裂隙。请解散队伍后再挑战。",
                ["ja"] = "ソロ用の鍵で開いた亀裂です。パーティーを解散して挑戦してください。",
                ["vi"] = "Khe nứt này được mở bằng chìa khóa đơn. Hãy rời nhóm rồi thử lại.",
                ["cz"] = "Tato trhlina byla otevřena klíčem pro jednoho. Opusť družinu a zkus to znovu."
            },
            ["rift_return_clear_hold"] = new Dictionary<string, string>
            {
                ["ko"] = "파티원이 접속을 복구하길 기다리는 중입니다 ({0}초)",
                ["en"] = "Waiting for your partner to reconnect ({0}s)",
                ["ru"] = "Ожидание возвращения напарника ({0} с)",
                ["de"] = "Warte darauf, dass dein Partner zurückkehrt ({0} s)",
                ["pt_BR"] = "Aguardando o parceiro reconectar ({0}s)",
                ["zh-cn"] = "正在等待队友重新连接({0}秒)",
                ["ja"] = "パートナーの再接続を待っています({0}秒)",
                ["vi"] = "Đang chờ đồng đội kết nối lại ({0}s)",
                ["cz"] = "Čekání, až se spoluhráč znovu připojí ({0} s)"
            },
            ["rift_return_cleared_denied"] = new Dictionary<string, string>
            {
                ["ko"] = "이미 클리어된 균열에는 다시 들어갈 수 없습니다",
                ["en"] = "You cannot re-enter a Rift that has already been cleared",
                ["ru"] = "Нельзя снова войти в уже пройденный Разлом",
                ["de"] = "In einen bereits abgeschlossenen Riss kann man nicht erneut eintreten",
                ["pt_BR"] = "Você não pode reentrar em uma Fenda já concluída",
                ["zh-cn"] = "无法重新进入已经通关的裂隙",
                ["ja"] = "すでにクリアした亀裂には再び入れません",
                ["vi"] = "Không thể vào lại Khe nứt đã hoàn thành",
                ["cz"] = "Do již dokončené trhliny nelze znovu vstoupit"
            },
            ["rift_return_party_not_entered"] = new Dictionary<string, string>
            {
                ["ko"] = "2인 파티가 아레나에 들어오지 않았습니다.",
                ["en"] = "The 2-player party has not entered the arena.",
                ["ru"] = "Группа из двух игроков не вошла на арену.",
                ["de"] = "Die 2er-Gruppe hat die Arena nicht betreten.",
                ["pt_BR"] = "O grupo de 2 jogadores não entrou na arena.",
                ["zh-cn"] = "2人队伍尚未进入竞技场。",
                ["ja"] = "2人パーティーがアリーナに入っていません。",
                ["vi"] = "Nhóm 2 người chưa vào đấu trường.",
                ["cz"] = "Dvoučlenná družina nevstoupila na arénu."
            }
        };
    }
}
