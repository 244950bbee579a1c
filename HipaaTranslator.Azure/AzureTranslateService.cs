/*
 * Translates one string through the Translator v3 REST API using a named HttpClient.
 * TranslateAsync returns empty text for blank input, checks the options, and builds a /translate
 * URL with escaped from and to codes. It posts a one-element JSON array and reads the first
 * result's first translation together with any detected language. The caller's token and a timeout
 * from the options both govern sending and reading.
 */
using System.Net.Http.Json;
using System.Text.Json;
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.Azure;

public sealed class AzureTranslateService : ITranslateService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AzureServiceOptions _options;

    public AzureTranslateService(IHttpClientFactory httpClientFactory, AzureServiceOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public async Task<TranslateResult> TranslateAsync(string text, string fromLanguage, string toLanguage, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank input returns before the configuration check, so no request is sent and the
            // source language comes back unchanged.
            return new TranslateResult(string.Empty, fromLanguage);
        }

        if (!_options.HasTranslatorConfiguration())
        {
            throw new InvalidOperationException("Azure Translator configuration is missing.");
        }

        // Trimming keeps an endpoint that ends in "/" from producing ".../" followed by
        // "/translate".
        var endpoint = _options.TranslatorEndpoint.TrimEnd('/');
        var url = $"{endpoint}/translate?api-version=3.0&from={Uri.EscapeDataString(fromLanguage)}&to={Uri.EscapeDataString(toLanguage)}";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("Ocp-Apim-Subscription-Key", _options.TranslatorKey);
        if (!string.IsNullOrWhiteSpace(_options.TranslatorRegion))
        {
            // The region header is added only when a region is set.
            request.Headers.Add("Ocp-Apim-Subscription-Region", _options.TranslatorRegion);
        }

        // A fresh GUID is generated for each request.
        request.Headers.Add("X-ClientTraceId", Guid.NewGuid().ToString());
        // The anonymous object serializes to [{"text":"..."}], an array holding one item.
        request.Content = JsonContent.Create(new[] { new { text } });

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(_options.TranslatorTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        var client = _httpClientFactory.CreateClient(nameof(AzureTranslateService));
        using var response = await client.SendAsync(request, linkedCts.Token);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: linkedCts.Token);

        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Azure Translator returned an empty response.");
        }

        var first = root[0];
        // A missing translations array or text property throws from GetProperty or the indexer,
        // and a null text becomes an empty string.
        var translatedText = first.GetProperty("translations")[0].GetProperty("text").GetString() ?? string.Empty;
        // When the response has no detectedLanguage.language, the requested source language is
        // returned instead.
        var detectedLanguage = fromLanguage;

        if (first.TryGetProperty("detectedLanguage", out var detected) &&
            detected.TryGetProperty("language", out var language))
        {
            detectedLanguage = language.GetString() ?? fromLanguage;
        }

        return new TranslateResult(translatedText, detectedLanguage);
    }
}
