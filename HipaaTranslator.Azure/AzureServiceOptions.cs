/*
 * Holds the keys, regions, endpoints and per-call timeouts (in seconds) for the Speech and
 * Translator services. It also holds the two readiness checks that the speech, synthesis and
 * translation services run before building a client.
 */
namespace HipaaTranslator.Azure;

public sealed class AzureServiceOptions
{
    public string? SpeechKey { get; set; }
    public string? SpeechRegion { get; set; }
    public string? SpeechEndpoint { get; set; }
    public string? TranslatorKey { get; set; }
    public string? TranslatorRegion { get; set; }
    public string TranslatorEndpoint { get; set; } = "https://api.cognitive.microsofttranslator.com/";
    public int SpeechRecognitionTimeoutSeconds { get; set; } = 20;
    public int TranslatorTimeoutSeconds { get; set; } = 15;
    public int TextToSpeechTimeoutSeconds { get; set; } = 20;
    public bool UseAzureTextToSpeech { get; set; }

    /// <summary>
    /// Speech counts as configured with a key plus either a region or an endpoint, so a key with
    /// only an endpoint passes.
    /// </summary>
    public bool HasSpeechConfiguration() =>
        !string.IsNullOrWhiteSpace(SpeechKey) &&
        (!string.IsNullOrWhiteSpace(SpeechRegion) || !string.IsNullOrWhiteSpace(SpeechEndpoint));

    public bool HasTranslatorConfiguration() =>
        !string.IsNullOrWhiteSpace(TranslatorKey) &&
        !string.IsNullOrWhiteSpace(TranslatorEndpoint);
}
