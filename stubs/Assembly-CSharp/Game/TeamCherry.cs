/* Stand-in for the game: the TeamCherry.Localization and TeamCherry.SharedUtils pieces the mod uses. */
using System.Collections.Generic;

namespace TeamCherry.Localization
{
    public enum LanguageCode { EN, FR }

    /// <summary>The game's text sheets: keyed by sheet then key, filled by whoever loads them.</summary>
    public static class Language
    {
        public static LanguageCode Code = LanguageCode.EN;
        public static readonly Dictionary<string, Dictionary<string, string>> Sheets = new Dictionary<string, Dictionary<string, string>>();

        public static LanguageCode CurrentLanguage() => Code;

        public static string Get(string key, string sheet) =>
            Sheets.TryGetValue(sheet, out var s) && s.TryGetValue(key, out var text) ? text : "#!#" + key + "#!#";
    }
}

namespace TeamCherry.SharedUtils
{
    public class OverrideFloat { }
}
