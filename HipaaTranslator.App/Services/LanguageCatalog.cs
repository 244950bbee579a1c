/*
 * Holds the fixed list of selectable languages and finds a language's position in it by code.
 * Blank or unknown codes fall back to index 0, the first entry.
 */
namespace HipaaTranslator.App.Services;

public static class LanguageCatalog
{
    public static readonly IReadOnlyList<LanguageOption> Options =
    [
        new("English (US)", "en-US", "en"),
        new("Spanish (Mexico)", "es-MX", "es"),
        new("French (France)", "fr-FR", "fr"),
        new("Russian (Russia)", "ru-RU", "ru"),
        new("Arabic (Saudi)", "ar-SA", "ar"),
        new("Chinese (Mandarin)", "zh-CN", "zh-Hans")
    ];

    public static int GetIndexByLangCode(string? langCode)
    {
        if (string.IsNullOrWhiteSpace(langCode))
        {
            return 0;
        }

        var list = Options.ToList();
        // The match is case-insensitive on LangCode, and FindIndex returns the first matching
        // entry.
        var index = list.FindIndex(x =>
            x.LangCode.Equals(langCode, StringComparison.OrdinalIgnoreCase));

        return index >= 0 ? index : 0;
    }
}
