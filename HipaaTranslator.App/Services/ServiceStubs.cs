/*
 * Placeholder implementations of the translation, speech recognition and text-to-speech service
 * interfaces. Each method does no work and throws InvalidOperationException with a setup message,
 * so any use of these services fails at once instead of returning a result.
 */
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.App.Services;

public sealed class StubTranslateService : ITranslateService
{
    public Task<TranslateResult> TranslateAsync(
        string text,
        string fromLanguage,
        string toLanguage,
        CancellationToken ct)
    {
        // The exception is thrown directly rather than through a faulted Task, so it reaches the
        // caller during the call itself, before any Task exists.
        throw new InvalidOperationException(
            "Azure Translator is not configured. Set values in appsettings.local.json under Azure.");
    }
}

public sealed class StubSpeechToTextService : ISpeechToTextService
{
    public Task<SpeechToTextResult> RecognizeOnceAsync(string speechLocale, CancellationToken ct)
    {
        throw new InvalidOperationException(
            "Azure Speech STT is not configured. Set values in appsettings.local.json under Azure.");
    }
}

public sealed class StubTextToSpeechService : ITextToSpeechService
{
    public Task SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        throw new InvalidOperationException(
            "Text-to-speech is not configured. Enable Azure TTS or configure a real provider.");
    }
}
