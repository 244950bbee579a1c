/*
 * Parses link text that uses the app's custom scheme, or an http(s) link to one fixed host, and
 * raises a typed event for the two routes it knows. The "session" route carries a parsed session
 * id, and the "join" route carries an invite token plus an optional secret. A link that is
 * malformed, points to another host, uses another route or lacks its required value is dropped and
 * raises no event.
 */
using System;

namespace HipaaTranslator.App.Services.Api;

public sealed class DeepLinkService
{
    public event EventHandler<JoinLinkData>? JoinLinkReceived;
    public event EventHandler<SessionLinkData>? SessionLinkReceived;

    public void HandleUri(string? uriText)
    {
        if (string.IsNullOrWhiteSpace(uriText))
        {
            return;
        }

        if (!Uri.TryCreate(uriText, UriKind.Absolute, out var uri))
        {
            return;
        }

        var customSchemeMatch = string.Equals(uri.Scheme, "hipaatranslator", StringComparison.OrdinalIgnoreCase);
        var httpsMatch = (string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase)) &&
                         string.Equals(uri.Host, "translator.example", StringComparison.OrdinalIgnoreCase);
        if (!customSchemeMatch && !httpsMatch)
        {
            return;
        }

        var route = customSchemeMatch ? uri.Host : uri.AbsolutePath.Trim('/');
        if (string.Equals(route, "session", StringComparison.OrdinalIgnoreCase))
        {
            var sessionIdRaw = GetQueryParam(uri.Query, "sessionId");
            // A sessionId that is missing or is not a valid GUID ends the method without raising
            // an event.
            if (Guid.TryParse(sessionIdRaw, out var linkedSessionId))
            {
                SessionLinkReceived?.Invoke(this, new SessionLinkData(linkedSessionId));
            }

            return;
        }

        if (!string.Equals(route, "join", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var token = GetQueryParam(uri.Query, "token");
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var secret = GetQueryParam(uri.Query, "secret") ?? GetQueryParam(uri.Query, "key");
        if (string.IsNullOrWhiteSpace(secret))
        {
            var fragment = uri.Fragment?.TrimStart('#');
            if (!string.IsNullOrWhiteSpace(fragment))
            {
                // A fragment such as "#secret=abc" is rewritten as "?secret=abc" so the same query
                // parser can read it. The secret can still be null, and it is passed on unchanged.
                var asQuery = fragment.StartsWith("?") ? fragment : "?" + fragment;
                secret = GetQueryParam(asQuery, "secret") ?? GetQueryParam(asQuery, "key");
            }
        }

        JoinLinkReceived?.Invoke(this, new JoinLinkData(token, secret));
    }

    private static string? GetQueryParam(string? query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        var raw = query!.TrimStart('?');
        var parts = raw.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var idx = part.IndexOf('=');
            // Skips parts that have no '=' or an empty name. The first part whose unescaped name
            // matches the key, ignoring case, wins: "?x&token=a%20b" yields "a b".
            if (idx <= 0)
            {
                continue;
            }

            var name = Uri.UnescapeDataString(part[..idx]);
            if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return Uri.UnescapeDataString(part[(idx + 1)..]);
        }

        return null;
    }
}
