/*
 * Speaks text aloud on the default speaker through the Speech SDK. SpeakAsync skips blank text and
 * builds a config from the shared options, using the region when set and otherwise the endpoint.
 * It picks a fixed neural voice when the locale is in the table, and otherwise sets only the
 * synthesis language. It then waits under the caller's token plus a timeout from the options. A
 * canceled result, or a completion with no audio bytes, becomes an exception, so a normal return
 * means audio was produced.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.Azure;

public sealed class AzureTextToSpeechService : ITextToSpeechService
{
    /// <summary>
    /// Keys match case-insensitively, so "es-mx" finds the es-MX voice; for a locale not listed, no
    /// voice name is set.
    /// </summary>
    private static readonly Dictionary<string, string> VoiceByLocale = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-US"] = "en-US-JennyNeural",
        ["es-MX"] = "es-MX-DaliaNeural",
        ["fr-FR"] = "fr-FR-DeniseNeural",
        ["ru-RU"] = "ru-RU-SvetlanaNeural",
        ["ar-SA"] = "ar-SA-ZariyahNeural",
        ["zh-CN"] = "zh-CN-XiaoxiaoNeural"
    };

    private readonly AzureServiceOptions _options;

    public AzureTextToSpeechService(AzureServiceOptions options)
    {
        _options = options;
    }

    public async Task SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        // Blank or whitespace text returns before configuration is checked, so a missing Speech
        // setup is not reported for empty input.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var speechConfig = CreateSpeechConfig();
        speechConfig.SpeechSynthesisLanguage = speechLocale;
        if (VoiceByLocale.TryGetValue(speechLocale, out var voiceName))
        {
            speechConfig.SpeechSynthesisVoiceName = voiceName;
        }

        // The timeout counts from here, covering speaker and synthesizer setup as well as the
        // synthesis itself.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(_options.TextToSpeechTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using var speakerOutput = AudioConfig.FromDefaultSpeakerOutput();
        using var synthesizer = new SpeechSynthesizer(speechConfig, speakerOutput);
        SpeechSynthesisResult result;
        try
        {
            result = await synthesizer.SpeakTextAsync(text).WaitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // As in recognition, only the local timeout maps to TimeoutException; a caller cancel
            // stays an OperationCanceledException.
            throw new TimeoutException($"Text-to-speech timed out after {_options.TextToSpeechTimeoutSeconds} seconds.");
        }

        if (result.Reason == ResultReason.Canceled)
        {
            var details = SpeechSynthesisCancellationDetails.FromResult(result);
            throw new InvalidOperationException($"Speech synthesis canceled: {details.Reason}. {details.ErrorDetails}");
        }

        // Any other reason, or AudioData that is null or zero-length, is also treated as failure.
        if (result.Reason != ResultReason.SynthesizingAudioCompleted || result.AudioData is not { Length: > 0 })
        {
            throw new InvalidOperationException("Speech synthesis completed but no playable audio was produced.");
        }
    }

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
}
