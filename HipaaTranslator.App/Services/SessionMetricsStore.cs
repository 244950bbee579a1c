/*
 * Keeps per-session metrics in the platform Preferences store, each under its own key built from
 * the session id. These are the start and end times, an estimated token count, the highest
 * processed event sequence, and a capped transcript. Times are written as round-trip strings and
 * read back as null when they are absent or unparseable. The transcript is one JSON array that is
 * read, extended and rewritten on every append.
 */
using System.Text.Json;

namespace HipaaTranslator.App.Services;

public static class SessionMetricsStore
{
    /// <summary>
    /// Maximum number of transcript rows kept. Appending a 301st row drops the oldest one, so the
    /// 300 newest remain.
    /// </summary>
    private const int MaxTranscriptRows = 300;

    public static void SetSessionStarted(Guid sessionId, DateTimeOffset startedUtc)
    {
        Preferences.Set(Key(sessionId, "started_utc"), startedUtc.ToString("O"));
    }

    public static DateTimeOffset? GetSessionStarted(Guid sessionId)
    {
        return ParseUtc(Preferences.Get(Key(sessionId, "started_utc"), string.Empty));
    }

    public static void SetSessionEnded(Guid sessionId, DateTimeOffset endedUtc)
    {
        Preferences.Set(Key(sessionId, "ended_utc"), endedUtc.ToString("O"));
    }

    public static DateTimeOffset? GetSessionEnded(Guid sessionId)
    {
        return ParseUtc(Preferences.Get(Key(sessionId, "ended_utc"), string.Empty));
    }

    public static int GetEstimatedTokens(Guid sessionId)
    {
        return Preferences.Get(Key(sessionId, "estimated_tokens"), 0);
    }

    public static void AddEstimatedTokens(Guid sessionId, int delta)
    {
        // Zero or negative deltas are ignored, so the stored count can only grow.
        if (delta <= 0)
            return;
        var current = GetEstimatedTokens(sessionId);
        Preferences.Set(Key(sessionId, "estimated_tokens"), current + delta);
    }

    public static bool TryMarkProcessedEvent(Guid sessionId, long seq)
    {
        // Non-positive sequences are always rejected, and nothing is stored for them.
        if (seq <= 0)
            return false;
        var key = Key(sessionId, "processed_seq_max");
        var max = Preferences.Get(key, 0L);
        // Accepts an event only if its sequence is above the stored maximum. For example, with a
        // maximum of 5, seq 6 returns true and stores 6, and then a repeated 6 or a late 4 returns
        // false.
        if (seq <= max)
            return false;
        Preferences.Set(key, seq);
        return true;
    }

    public static IReadOnlyList<SessionTranscriptSnapshot> GetTranscript(Guid sessionId)
    {
        try
        {
            var json = Preferences.Get(Key(sessionId, "transcript_json"), string.Empty);
            if (string.IsNullOrWhiteSpace(json))
                return Array.Empty<SessionTranscriptSnapshot>();
            return JsonSerializer.Deserialize<List<SessionTranscriptSnapshot>>(json) ?? new List<SessionTranscriptSnapshot>();
        }
        catch
        {
            // Malformed or incompatible JSON gives an empty transcript instead of an exception.
            return Array.Empty<SessionTranscriptSnapshot>();
        }
    }

    public static void AppendTranscript(Guid sessionId, SessionTranscriptSnapshot row)
    {
        try
        {
            var rows = GetTranscript(sessionId).ToList();
            rows.Add(row);
            // Trims from the front. With 301 rows, Skip(1) drops the oldest row and keeps the
            // latest 300.
            if (rows.Count > MaxTranscriptRows)
                rows = rows.Skip(rows.Count - MaxTranscriptRows).ToList();
            Preferences.Set(Key(sessionId, "transcript_json"), JsonSerializer.Serialize(rows));
        }
        catch
        {
        }
    }

    private static DateTimeOffset? ParseUtc(string value)
    {
        // Empty or unparseable text gives null. Values written with the "O" format parse back with
        // their offset.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    private static string Key(Guid sessionId, string suffix) => $"session-metrics-{sessionId:D}-{suffix}";
}
