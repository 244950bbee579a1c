/*
 * Stores flow state per session and participant as a single JSON list in app Preferences. Each
 * public method loads the matching record, or a fresh default, and changes it with a
 * with-expression. Save then replaces or appends that record and keeps only the 500 most recently
 * updated entries. Failures are swallowed: an unreadable stored value reads as an empty list, and
 * a failed write is dropped.
 */
using System.Text.Json;
using HipaaTranslator.App.Services.Api;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.App.Services;

public sealed class SessionFlowStore
{
    private const string SessionFlowKey = "session_flow_v2";

    public SessionFlowState Load(Guid sessionId, Guid participantId, SessionMode fallbackMode)
    {
        var all = LoadAll();
        var found = all.FirstOrDefault(x => x.SessionId == sessionId && x.ParticipantId == participantId);
        if (found is not null)
        {
            return found;
        }

        // The default is unlocked, with provider "en", patient "es" and an empty name. It is not
        // stored until a Save runs.
        return new SessionFlowState(sessionId, participantId, fallbackMode, false, "en", "es", string.Empty, DateTimeOffset.UtcNow);
    }

    public void UpsertMode(Guid sessionId, Guid participantId, SessionMode mode)
    {
        // The mode is passed both as the fallback and as the override, so the saved mode is always
        // the one given.
        var current = Load(sessionId, participantId, mode) with { Mode = mode, UpdatedUtc = DateTimeOffset.UtcNow };
        Save(current);
    }

    public void SaveSharedLanguageLock(Guid sessionId, Guid participantId, string providerLanguage, string patientLanguage, string providerName)
    {
        var current = Load(sessionId, participantId, SessionMode.SharedDevice);
        Save(current with
        {
            Mode = SessionMode.SharedDevice,
            LanguageLocked = true,
            ProviderLanguage = string.IsNullOrWhiteSpace(providerLanguage) ? "en" : providerLanguage.Trim(),
            PatientLanguage = string.IsNullOrWhiteSpace(patientLanguage) ? "es" : patientLanguage.Trim(),
            LocalDisplayName = string.IsNullOrWhiteSpace(providerName) ? "Provider" : providerName.Trim(),
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    public void SaveTwoDeviceSetup(Guid sessionId, Guid participantId, SessionRole role, string ownLanguage, string ownDisplayName)
    {
        var current = Load(sessionId, participantId, SessionMode.TwoDevice);
        var lang = string.IsNullOrWhiteSpace(ownLanguage) ? "en" : ownLanguage.Trim();
        // A blank display name becomes "Provider" for the provider role and "Patient" for any
        // other role.
        var name = string.IsNullOrWhiteSpace(ownDisplayName)
            ? role == SessionRole.Provider ? "Provider" : "Patient"
            : ownDisplayName.Trim();

        // Only the language for the caller's own role is changed. The other side keeps its stored
        // value or the Load default.
        Save(current with
        {
            Mode = SessionMode.TwoDevice,
            LanguageLocked = true,
            ProviderLanguage = role == SessionRole.Provider ? lang : current.ProviderLanguage,
            PatientLanguage = role == SessionRole.Patient ? lang : current.PatientLanguage,
            LocalDisplayName = name,
            UpdatedUtc = DateTimeOffset.UtcNow
        });
    }

    private void Save(SessionFlowState state)
    {
        var all = LoadAll();
        var index = all.FindIndex(x => x.SessionId == state.SessionId && x.ParticipantId == state.ParticipantId);
        if (index >= 0) all[index] = state;
        else all.Add(state);

        try
        {
            // Sorting by UpdatedUtc ascending and taking the last 500 keeps the newest entries.
            // For example, with 501 entries the oldest one is dropped.
            var trimmed = all.OrderBy(x => x.UpdatedUtc).TakeLast(500).ToList();
            Preferences.Set(SessionFlowKey, JsonSerializer.Serialize(trimmed));
        }
        catch
        {
            // non-fatal
        }
    }

    private static List<SessionFlowState> LoadAll()
    {
        try
        {
            var raw = Preferences.Get(SessionFlowKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw)) return [];
            // Deserializing the JSON literal null gives an empty list here rather than null.
            return JsonSerializer.Deserialize<List<SessionFlowState>>(raw) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
