/*
 * Speaks text through the platform text-to-speech engine after picking an installed voice locale
 * for the requested language. SpeakAsync does nothing for blank text. Otherwise it asks
 * ResolveLocaleAsync for a locale and keeps the engine's default voice whenever that returns null.
 * Resolution first looks for an exact case-insensitive match on Language, then for a locale
 * sharing the culture's two-letter ISO code.
 */
using System.Globalization;
using HipaaTranslator.Core.Services;
using Microsoft.Maui.Media;

namespace HipaaTranslator.App.Services;

public sealed class DeviceTextToSpeechService : ITextToSpeechService
{
    public async Task SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var options = new SpeechOptions();
        var locale = await ResolveLocaleAsync(speechLocale, ct);

        if (locale is not null)
            options.Locale = locale;

        await TextToSpeech.Default.SpeakAsync(text, options, ct);
    }

    private static async Task<Microsoft.Maui.Media.Locale?> ResolveLocaleAsync(
        string speechLocale,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(speechLocale))
            return null;

        List<Microsoft.Maui.Media.Locale> locales;

        try
        {
            // If listing the installed locales fails, null is returned, so speaking still goes
            // ahead with the default voice instead of throwing.
            locales = (await TextToSpeech.Default.GetLocalesAsync()).ToList();
        }
        catch
        {
            return null;
        }

        if (locales.Count == 0)
            return null;

        var exact = locales.FirstOrDefault(l =>
            string.Equals(
                l.Language,
                speechLocale,
                StringComparison.OrdinalIgnoreCase));

        if (exact is not null)
            return exact;

        try
        {
            // This is the fallback when no exact match exists: a request for "es-MX" would accept
            // the first locale whose Language starts with "es". An unknown culture name throws
            // here and yields null.
            var culture = CultureInfo.GetCultureInfo(speechLocale);
            var twoLetter = culture.TwoLetterISOLanguageName;

            return locales.FirstOrDefault(l =>
                l.Language.StartsWith(twoLetter, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }
}
