/*
 * Turns the game's selected language name into the short codes that the rift text tables use as
 * row keys. It falls back to "en" whenever the name is unknown.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Rift.Util
{
    internal static class GameLanguage
    {
        internal static bool IsKorean => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean";

        internal static string CurrentCode
        {
            get
            {
                // Before Localization exists, every lookup gets English.
                if (Localization.instance == null) return "en";
                // Names not listed here, such as "French", map to "en". The result is therefore
                // always one of nine values, and the text tables are keyed to exactly those nine.
                return Localization.instance.GetSelectedLanguage() switch
                {
                    "Korean" => "ko",
                    "Russian" => "ru",
                    "German" => "de",
                    "Portuguese_Brazilian" => "pt_BR",
                    "Chinese" => "zh-cn",
                    "Japanese" => "ja",
                    "Vietnamese" => "vi",
                    "Czech" => "cz",
                    _ => "en"
                };
            }
        }

    }
}
