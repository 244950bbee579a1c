/*
 * Contract for writing info and error log entries, each with a category, message, optional details
 * and session identity.
 */
namespace HipaaTranslator.App.Services.Api;

public interface IAppLogService
{
    Task LogInfoAsync(string category, string message, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default);

    Task LogErrorAsync(string category, string message, Exception? exception = null, string? details = null, SessionIdentity? identity = null, CancellationToken ct = default);
}
