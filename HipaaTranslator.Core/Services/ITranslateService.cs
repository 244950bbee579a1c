namespace HipaaTranslator.Core.Services;

/// <summary>
/// Translates one text between two language codes, e.g. "es" to "en".
/// </summary>
public interface ITranslateService
{
    Task<TranslateResult> TranslateAsync(string text, string fromLanguage, string toLanguage, CancellationToken ct);
}

public sealed record TranslateResult(string TranslatedText, string DetectedLanguage);
