using HipaaTranslator.App.Models;

namespace HipaaTranslator.App.Services;

/// <summary>
/// Session messages for the earlier single-list view: the transcript stored for the current
/// session.
/// </summary>
public static class SessionStore
{
    public static Guid CurrentSessionId =>
        Guid.TryParse(Preferences.Get("current_session_id", string.Empty), out var id) ? id : Guid.Empty;

    public static IReadOnlyList<SessionMessage> GetOrCreateMessages(Guid sessionId) =>
        SessionMetricsStore.GetTranscript(sessionId)
            .Select(t => new SessionMessage(
                t.Seq.ToString(),
                $"{t.SpeakerRole} - {t.SpokeUtc.LocalDateTime:t}",
                t.SourceText,
                t.TranslatedText))
            .ToList();
}
