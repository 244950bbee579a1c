namespace HipaaTranslator.Core.Services;

/// <summary>
/// Listens once in the given speech locale, e.g. "en-US", and returns what was said.
/// </summary>
public interface ISpeechToTextService
{
    Task<SpeechToTextResult> RecognizeOnceAsync(string speechLocale, CancellationToken ct);
}

public sealed record SpeechToTextResult(string Text);

/// <summary>
/// The microphone is missing, busy or heard nothing it could use.
/// </summary>
public sealed class MicrophoneUnavailableException(string message) : Exception(message);
