/*
 * Keeps session roster entries, one per session and participant pair, as a single JSON array under
 * one Preferences key. Every change loads the whole list, edits it in memory and saves it back,
 * keeping at most the last 300 entries. The active and history views split the list by end state
 * and expiry, using a 30-second margin.
 */
using System.Text.Json;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App.Services;

public sealed class SessionRosterStore
{
    private const string SessionRosterKey = "session_roster_v1";

    public IReadOnlyList<SessionRosterEntry> LoadAll()
    {
        try
        {
            var json = Preferences.Get(SessionRosterKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
                return Array.Empty<SessionRosterEntry>();
            return JsonSerializer.Deserialize<List<SessionRosterEntry>>(json) ?? new List<SessionRosterEntry>();
        }
        catch
        {
            return Array.Empty<SessionRosterEntry>();
        }
    }

    public IReadOnlyList<SessionRosterEntry> LoadActive()
    {
        // Shifting now forward by 30 seconds drops entries that expire soon. For example, one
        // expiring in 20 seconds is not active. The history filter is the negation of this one.
        var now = DateTimeOffset.UtcNow.AddSeconds(30);
        return LoadAll()
            .Where(x => x.EndedUtc == null && x.ExpiresAt > now)
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();
    }

    public IReadOnlyList<SessionRosterEntry> LoadHistory()
    {
        return LoadAll()
            .Where(x => x.EndedUtc != null || x.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
            .OrderByDescending(x => x.EndedUtc ?? x.ExpiresAt)
            .ToList();
    }

    public void UpsertActive(SessionIdentity identity, string title, SessionMode mode = SessionMode.SharedDevice)
    {
        var entries = LoadAll().ToList();
        // Matches on both session and participant, so one session can hold one entry per
        // participant.
        var idx = entries.FindIndex(x => x.SessionId == identity.SessionId && x.ParticipantId == identity.ParticipantId);
        var row = new SessionRosterEntry(
            identity.SessionId,
            identity.ParticipantId,
            identity.Role,
            identity.DisplayName,
            identity.AccessToken,
            identity.ExpiresAt,
            title,
            DateTimeOffset.UtcNow,
            null,
            mode);
        if (idx >= 0)
            entries[idx] = row with { CreatedUtc = entries[idx].CreatedUtc };
        else
            entries.Add(row);
        Save(entries);
    }

    public void MarkEnded(Guid sessionId)
    {
        // Ends every entry for this session, whatever its participant, and restamps entries that
        // were already ended.
        var entries = LoadAll().Select(x => x.SessionId == sessionId
            ? x with { EndedUtc = DateTimeOffset.UtcNow }
            : x).ToList();
        Save(entries);
    }

    private static void Save(List<SessionRosterEntry> entries)
    {
        try
        {
            // New rows are appended at the end, so the oldest entries are dropped first.
            var keep = entries.TakeLast(300).ToList();
            Preferences.Set(SessionRosterKey, JsonSerializer.Serialize(keep));
        }
        catch
        {
        }
    }
}
