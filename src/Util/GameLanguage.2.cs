/*
 * Turns the game's selected language name into a Korean flag and a short language code, giving
 * false or "en" when no localization instance exists or the name is not one listed.
 */
namespace Rift.Util;

internal static class GameLanguage
{
    /// <summary>
    /// The null check short-circuits, so GetSelectedLanguage is never called on a missing instance.
    /// </summary>
    internal static bool IsKorean =>
        Localization.instance != null
        && Localization.instance.GetSelectedLanguage() == "Korean";

    // Language code: en ko ru de pt_BR zh-cn ja vi cz.
    internal static string CurrentCode => Localization.instance == null ? "en"
        : Localization.instance.GetSelectedLanguage() switch
        {
            "Korean" => "ko",
            "Russian" => "ru",
            "German" => "de",
            "Portuguese_Brazilian" => "pt_BR",
            "Chinese" => "zh-cn",
            "Japanese" => "ja",
            "Vietnamese" => "vi",
            "Czech" => "cz",
            _ => "en",
        };
}
