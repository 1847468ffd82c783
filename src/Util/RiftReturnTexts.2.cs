/*
 * Supplies the messages shown around re-entering a Rift: a hint to go back through the gateway, a
 * refusal once a run has started, and a notice that the re-entry wait ran out. Get resolves a key
 * against this one table for the current language code, falls back to English, and returns unknown
 * keys unchanged.
 */
using System.Collections.Generic;

namespace Rift.Util;

/// <summary>
/// Return-to-portal localization for re-entering a Rift.
/// Keys use the rift_* prefix.
/// </summary>
internal static class RiftReturnTexts
{
    internal const string ReenterHint = "rift_return_reenter_hint";
    internal const string RunStartedDenied = "rift_return_run_started";
    internal const string GroundWaitExpired = "rift_return_ground_expired";

    /// <summary>
    /// Same shape as the other rift_* tables: three keys with nine language codes each, and every
    /// row has an "en" entry. Indexer initialization means a repeated key would replace the earlier
    /// row silently.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table =
        new Dictionary<string, Dictionary<string, string>>
        {
            [ReenterHint] = new Dictionary<string, string>
            {
                ["ko"] = "균열 포탈로 다시 들어오세요",
                ["en"] = "Enter the Rift gateway again to return",
                ["ru"] = "Войдите в портал Разлома снова, чтобы вернуться",
                ["de"] = "Betritt das Riss-Portal erneut, um zurückzukehren",
                ["pt_BR"] = "Entre novamente no portal da Fenda para voltar",
                ["zh-cn"] = "请通过裂隙传送门重新进入",
                ["ja"] = "亀裂のゲートウェイから再び入ってください",
                ["vi"] = "Hãy vào lại cổng Khe nứt để quay lại",
                ["cz"] = "Vstup znovu do brány trhliny a vrať se zpět",
            },
            [RunStartedDenied] = new Dictionary<string, string>
            {
                ["ko"] = "이미 시작된 균열에는 들어갈 수 없습니다",
                ["en"] = "You cannot enter a Rift that has already started",
                ["ru"] = "Нельзя войти в Разлом, который уже начался",
                ["de"] = "In einen bereits gestarteten Riss kann man nicht eintreten",
                ["pt_BR"] = "Você não pode entrar em uma Fenda que já começou",
                ["zh-cn"] = "无法进入已经开始的裂隙",
                ["ja"] = "すでに始まっている亀裂には入れません",
                ["vi"] = "Không thể vào Khe nứt đã bắt đầu",
                ["cz"] = "Do trhliny, která už začala, nelze vstoupit",
            },
            [GroundWaitExpired] = new Dictionary<string, string>
            {
                ["ko"] = "재입장 대기 시간이 지나 균열이 종료되었습니다",
                ["en"] = "The re-entry wait time has passed and the Rift has ended for you",
                ["ru"] = "Время ожидания повторного входа истекло, Разлом для вас завершён",
                ["de"] = "Die Wartezeit für den Wiedereintritt ist abgelaufen, der Riss ist für dich beendet",
                ["pt_BR"] = "O tempo de espera para reentrar acabou e a Fenda terminou para você",
                ["zh-cn"] = "重新进入的等待时间已过,裂隙已对你结束",
                ["ja"] = "再入場の待機時間が過ぎ、亀裂は終了しました",
                ["vi"] = "Đã hết thời gian chờ vào lại, Khe nứt đã kết thúc với bạn",
                ["cz"] = "Čekání na opětovný vstup vypršelo a trhlina pro tebe skončila",
            },
        };

    /// <summary>
    /// Formats no arguments into the text. A null key throws ArgumentNullException from TryGetValue
    /// instead of falling back.
    /// </summary>
    internal static string Get(string key)
    {
        if (!Table.TryGetValue(key, out Dictionary<string, string> row))
        {
            // An unknown key is shown as its raw text, for example "rift_unknown" comes back as
            // "rift_unknown".
            return key;
        }
        // Language codes match exactly and with case, so a code differing only in case from
        // "pt_BR" gets the English text.
        return row.TryGetValue(GameLanguage.CurrentCode, out string s) ? s : row["en"];
    }
}
