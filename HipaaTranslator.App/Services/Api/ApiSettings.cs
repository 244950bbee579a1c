/*
 * Keeps the API base address in app preferences and normalizes every read and write: the value
 * must be absolute, must not use one of the listed local hosts, and must end in "/api". A missing
 * or rejected value falls back to the default. The URI builders read the address through
 * ApiBaseUrl, so a value set through the setter applies to the next URI they build.
 */
using Microsoft.Maui.Storage;

namespace HipaaTranslator.App.Services.Api;

public sealed class ApiSettings
{
    public const string ApiBaseUrlPreferenceKey = "api_base_url";
    public const string DefaultApiBaseUrl = "https://translator.example/api";

    public string ApiBaseUrl
    {
        get
        {
            var raw = Preferences.Get(ApiBaseUrlPreferenceKey, DefaultApiBaseUrl)?.Trim();
            var normalized = NormalizeOrDefault(raw);
            // Writes back only when normalization changed the text. For example, a saved base
            // ending in "/svc/" reads as ".../svc/api" and is stored that way from then on.
            if (!string.Equals(raw, normalized, StringComparison.Ordinal))
            {
                Preferences.Set(ApiBaseUrlPreferenceKey, normalized);
            }

            return normalized;
        }
        set
        {
            Preferences.Set(ApiBaseUrlPreferenceKey, NormalizeOrDefault(value));
        }
    }

    public Uri BuildApiUri(string relative)
    {
        var baseUrl = ApiBaseUrl.TrimEnd('/');
        var relativeNormalized = relative.TrimStart('/');
        return new Uri(baseUrl + "/" + relativeNormalized);
    }

    public Uri BuildHubUri(string accessToken)
    {
        var trimmedApi = ApiBaseUrl.TrimEnd('/');
        // Removes the four characters of a trailing "/api", so the hub path is built from the site
        // root instead of the API path.
        var trimmedRoot = trimmedApi.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
            ? trimmedApi[..^4]
            : trimmedApi;

        return new Uri(trimmedRoot + "/hubs/session?access_token=" + Uri.EscapeDataString(accessToken));
    }

    private static string NormalizeOrDefault(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultApiBaseUrl;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return DefaultApiBaseUrl;
        }

        // Any of these hosts makes the whole value fall back to the default.
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("10.0.2.2", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultApiBaseUrl;
        }

        var normalized = value.TrimEnd('/');
        if (!normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            normalized += "/api";
        }

        return normalized;
    }
}
