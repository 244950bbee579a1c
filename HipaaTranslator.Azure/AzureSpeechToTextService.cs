/*
 * Captures one utterance from the default microphone and turns it into text through the Speech
 * SDK. RecognizeOnceAsync builds a config from the shared options, sets the recognition locale,
 * and waits for the result under both the caller's token and a timeout taken from the options. The
 * result reason then becomes text, empty text or an exception. When recognition is canceled, the
 * cancellation details are inspected so that microphone trouble surfaces as
 * MicrophoneUnavailableException rather than the generic failure.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using System.Text.RegularExpressions;
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.Azure;

public sealed class AzureSpeechToTextService : ISpeechToTextService
{
    private readonly AzureServiceOptions _options;

    public AzureSpeechToTextService(AzureServiceOptions options)
    {
        _options = options;
    }

    public async Task<SpeechToTextResult> RecognizeOnceAsync(string speechLocale, CancellationToken ct)
    {
        var speechConfig = CreateSpeechConfig();
        speechConfig.SpeechRecognitionLanguage = speechLocale;

        // The timeout starts counting when this source is created, so the microphone and
        // recognizer setup below use up part of the same budget.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(_options.SpeechRecognitionTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using var audioConfig = AudioConfig.FromDefaultMicrophoneInput();
        using var recognizer = new SpeechRecognizer(speechConfig, audioConfig);
        SpeechRecognitionResult result;
        try
        {
            // If either token fires first, the wait ends here with OperationCanceledException.
            result = await recognizer.RecognizeOnceAsync().WaitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Only a timeout that fired while the caller's token was still live becomes
            // TimeoutException; a caller cancel passes through as OperationCanceledException, so
            // callers can tell the two apart.
            throw new TimeoutException($"Speech recognition timed out after {_options.SpeechRecognitionTimeoutSeconds} seconds.");
        }

        // NoMatch (nothing recognised in the audio) comes back as empty text.
        return result.Reason switch
        {
            ResultReason.RecognizedSpeech => new SpeechToTextResult(result.Text),
            ResultReason.NoMatch => new SpeechToTextResult(string.Empty),
            ResultReason.Canceled => throw new InvalidOperationException(GetCancellationMessage(result)),
            _ => throw new InvalidOperationException($"Speech recognition failed: {result.Reason}")
        };
    }

    /// <summary>
    /// When a region is set it takes precedence and FromSubscription is used; the endpoint is used
    /// only when the region is blank, and a malformed endpoint string makes new Uri throw
    /// UriFormatException.
    /// </summary>
    private SpeechConfig CreateSpeechConfig()
    {
        if (!_options.HasSpeechConfiguration())
        {
            throw new InvalidOperationException("Azure Speech configuration is missing.");
        }

        if (!string.IsNullOrWhiteSpace(_options.SpeechRegion))
        {
            return SpeechConfig.FromSubscription(_options.SpeechKey!, _options.SpeechRegion!);
        }

        if (string.IsNullOrWhiteSpace(_options.SpeechEndpoint))
        {
            throw new InvalidOperationException("Azure Speech endpoint is missing.");
        }

        return SpeechConfig.FromEndpoint(new Uri(_options.SpeechEndpoint), _options.SpeechKey!);
    }

    /// <summary>
    /// Although it returns a message, an Error cancellation whose details look like microphone
    /// trouble makes it throw MicrophoneUnavailableException instead, and that exception propagates
    /// out of the switch arm in place of InvalidOperationException.
    /// </summary>
    private static string GetCancellationMessage(SpeechRecognitionResult result)
    {
        var details = CancellationDetails.FromResult(result);
        if (details.Reason == CancellationReason.Error &&
            !string.IsNullOrWhiteSpace(details.ErrorDetails) &&
            LooksLikeMicrophoneUnavailable(details.ErrorDetails))
        {
            throw new MicrophoneUnavailableException("Mic is in use.");
        }

        // Blank details give just the reason, for example "Speech recognition canceled: Error.";
        // otherwise the details are appended after it.
        return string.IsNullOrWhiteSpace(details.ErrorDetails)
            ? $"Speech recognition canceled: {details.Reason}."
            : $"Speech recognition canceled: {details.Reason}. {details.ErrorDetails}";
    }

    /// <summary>
    /// "mic" counts only as a whole word, so words like "microsoft" do not map to microphone
    /// trouble.
    /// </summary>
    private static bool LooksLikeMicrophoneUnavailable(string details)
    {
        // Lower-casing first makes every check case-insensitive, and any single match is enough;
        // for example "Device Busy" becomes "device busy" and matches.
        var normalized = details.ToLowerInvariant();
        return normalized.Contains("microphone", StringComparison.Ordinal)
            || Regex.IsMatch(normalized, @"\bmic\b")
            || normalized.Contains("in use", StringComparison.Ordinal)
            || normalized.Contains("device busy", StringComparison.Ordinal)
            || normalized.Contains("audio input", StringComparison.Ordinal)
            || normalized.Contains("spxerr_audio", StringComparison.Ordinal);
    }
}
