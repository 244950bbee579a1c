/*
 * Speaks a text in a given speech locale, with optional cancellation.
 */
namespace HipaaTranslator.Core.Services;

public interface ITextToSpeechService
{
    Task SpeakAsync(string text, string speechLocale, CancellationToken ct = default);
}
