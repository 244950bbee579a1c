/*
 * Contract for a titled notification, optionally tied to a session, with a deduplication key.
 */
namespace HipaaTranslator.App.Services;

public interface IAppNotificationService
{
    Task NotifyAsync(
        string title,
        string message,
        Guid? sessionId,
        string dedupeKey,
        CancellationToken ct);
}
