using System.Text.Json;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.App.Services.Api;

/// <summary>
/// Persists the current session identity, preferring secure storage and falling back to plain
/// preferences when secure storage throws.
/// </summary>
public sealed class SessionAuthStore
{
    private const string CurrentSessionKey = "current_session_identity";
    private const string CurrentSessionFallbackKey = "current_session_identity_fallback";

    public async Task SaveAsync(SessionIdentity identity)
    {
        var json = JsonSerializer.Serialize(identity);
        try
        {
            await SecureStorage.SetAsync(CurrentSessionKey, json);
            // The fallback copy is removed after a successful secure write so an older plaintext
            // identity cannot outlive it.
            Preferences.Remove(CurrentSessionFallbackKey);
        }
        catch
        {
            // Some desktop targets do not expose reliable secure storage; keep a fallback, and drop
            // an older secure copy so that it cannot win over this identity.
            RemoveSecureCopy();
            Preferences.Set(CurrentSessionFallbackKey, json);
        }

        // The ids are also kept in plain preferences whichever store held the JSON.
        Preferences.Set("current_session_id", identity.SessionId.ToString("D"));
        Preferences.Set("current_participant_id", identity.ParticipantId.ToString("D"));
    }

    public async Task<SessionIdentity?> LoadAsync()
    {
        string? json;
        try
        {
            json = await SecureStorage.GetAsync(CurrentSessionKey);
        }
        catch
        {
            // An empty secure value falls through to the fallback as well, covering identities
            // saved while secure storage was failing.
            json = Preferences.Get(CurrentSessionFallbackKey, null);
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            json = Preferences.Get(CurrentSessionFallbackKey, null);
        }

        return string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<SessionIdentity>(json);
    }

    public async Task ClearAsync()
    {
        // Like the reads and writes, this removal is wrapped, so secure storage that throws still
        // lets the preference keys be cleared.
        RemoveSecureCopy();
        Preferences.Remove(CurrentSessionFallbackKey);
        Preferences.Remove("current_session_id");
        Preferences.Remove("current_participant_id");
        await Task.CompletedTask;
    }

    private static void RemoveSecureCopy()
    {
        try
        {
            SecureStorage.Remove(CurrentSessionKey);
        }
        catch
        {
        }
    }
}
