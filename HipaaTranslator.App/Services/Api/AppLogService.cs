/*
 * Sends app log entries to the API's "logs" endpoint and keeps the ones it cannot deliver in
 * device Preferences. Both public methods funnel into WriteAsync, which drops most Info entries
 * through ShouldWriteInfo, fills in session identity and a per-install device id, and then posts.
 * Before each new post it first tries to resend the stored backlog in order. A failed post or any
 * exception stores the entry as JSON under a single Preferences key, capped to the newest 200
 * entries, and no logging error reaches the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.App.Services.Api;

public sealed class AppLogService : IAppLogService
{
    private const string VerboseLoggingPreferenceKey = "logging_verbose";
    private const string BufferKey = "app_log_buffer_v1";
    private const int MaxBufferedItems = 200;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;

    public AppLogService(
        IHttpClientFactory httpClientFactory,
        ApiSettings settings,
        SessionAuthStore authStore)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _authStore = authStore;
    }

    public Task LogInfoAsync(
        string category,
        string message,
        string? details = null,
        SessionIdentity? identity = null,
        CancellationToken ct = default)
        => WriteAsync("Info", category, message, null, details, identity, ct);

    public Task LogErrorAsync(
        string category,
        string message,
        Exception? exception = null,
        string? details = null,
        SessionIdentity? identity = null,
        CancellationToken ct = default)
        => WriteAsync("Error", category, message, exception, details, identity, ct);

    private async Task WriteAsync(
        string level,
        string category,
        string message,
        Exception? exception,
        string? details,
        SessionIdentity? identity,
        CancellationToken ct)
    {
        // Only Info entries are filtered; Error entries always go on to be sent or buffered.
        if (string.Equals(level, "Info", StringComparison.OrdinalIgnoreCase) &&
            !ShouldWriteInfo(category, message))
        {
            return;
        }

        try
        {
            // A caller-supplied identity wins; otherwise the stored session is used. If this load
            // throws, the catch block below buffers the entry with identity still null.
            identity ??= await _authStore.LoadAsync();
            // The id is created once and persisted, so every entry from one install carries the
            // same device id.
            var deviceId = Preferences.Get("install_device_id", string.Empty);
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                deviceId = Guid.NewGuid().ToString("D");
                Preferences.Set("install_device_id", deviceId);
            }

            var request = new CreateLogRequest(
                level,
                category,
                message,
                details,
                exception?.ToString(),
                exception?.StackTrace,
                identity?.SessionId,
                identity?.ParticipantId,
                deviceId,
                AppInfo.Current.VersionString,
                DeviceInfo.Platform.ToString(),
                DateTimeOffset.UtcNow);

            var http = _httpClientFactory.CreateClient("AppLogService");
            // Each request made with this client, including every backlog resend, gets an 8-second
            // limit.
            http.Timeout = TimeSpan.FromSeconds(8);
            // Older buffered entries are sent before the new one so the server receives them in
            // the order they were logged. The flush catches its own failures, so the new entry is
            // still posted even if the backlog stays unsent.
            await FlushBufferedAsync(http, ct);

            var response = await http.PostAsJsonAsync(_settings.BuildApiUri("logs"), request, ct);
            // A non-success status throws nothing, so it is buffered here; network errors and
            // cancellation land in the catch below instead.
            if (!response.IsSuccessStatusCode)
            {
                Buffer(request);
            }
        }
        catch
        {
            try
            {
                Buffer(new CreateLogRequest(
                    level,
                    category,
                    message,
                    details,
                    exception?.ToString(),
                    exception?.StackTrace,
                    identity?.SessionId,
                    identity?.ParticipantId,
                    Preferences.Get("install_device_id", string.Empty),
                    AppInfo.Current.VersionString,
                    DeviceInfo.Platform.ToString(),
                    DateTimeOffset.UtcNow));
            }
            catch
            {
                // Never block user flow on logging failures.
            }
        }
    }

    /// <summary>
    /// Returns true for every Info entry when the verbose preference is on. Otherwise the
    /// Debug/Diag checks run before the per-category rules, so a message containing "debug" passes
    /// in any category. For example, category "NetDiag" passes, "SessionPage" with "Invite created
    /// for guest" passes, "SessionPage" with any other text fails, and an unlisted category fails.
    /// </summary>
    private static bool ShouldWriteInfo(string category, string message)
    {
        if (Preferences.Get(VerboseLoggingPreferenceKey, false))
        {
            return true;
        }

        if (category.Contains("Debug", StringComparison.OrdinalIgnoreCase) ||
            category.Contains("Diag", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("debug", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(category, "PreferredTTS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(category, "MainPage", StringComparison.OrdinalIgnoreCase))
        {
            return message.Contains("Session created", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Start session flow opened", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Join flow opened", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(category, "App", StringComparison.OrdinalIgnoreCase))
        {
            return message.Contains("App started", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(category, "StartSessionPage", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(category, "TwoDeviceSetupPage", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(category, "SharedLanguageSetupPage", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(category, "SessionPage", StringComparison.OrdinalIgnoreCase))
        {
            return message.Contains("Invite created", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(category, "JoinSessionPage", StringComparison.OrdinalIgnoreCase))
        {
            return message.Contains("Session join completed", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Applying shared secret", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(category, "ConversationPage", StringComparison.OrdinalIgnoreCase))
        {
            return message.Contains("Language preference broadcast", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Language preference applied from participant", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("TTS playback requested", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Transcript row TTS requested", StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(category, "Billing", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Appends to the stored list and trims from the front. With 200 entries stored, adding one
    /// gives 201, and TakeLast keeps the newest 200, dropping the oldest.
    /// </summary>
    private static void Buffer(CreateLogRequest request)
    {
        try
        {
            // If the stored JSON cannot be read, LoadBuffer returns empty and the write below
            // replaces it with just this entry.
            var items = LoadBuffer().ToList();
            items.Add(request);
            if (items.Count > MaxBufferedItems)
            {
                items = items.TakeLast(MaxBufferedItems).ToList();
            }

            Preferences.Set(BufferKey, JsonSerializer.Serialize(items));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns an empty list for a missing, blank or unreadable value, so callers never see an
    /// exception from a corrupt buffer.
    /// </summary>
    private static IReadOnlyList<CreateLogRequest> LoadBuffer()
    {
        try
        {
            var raw = Preferences.Get(BufferKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<CreateLogRequest>();
            }

            return JsonSerializer.Deserialize<List<CreateLogRequest>>(raw) ?? new List<CreateLogRequest>();
        }
        catch
        {
            return Array.Empty<CreateLogRequest>();
        }
    }

    private static void SaveBuffer(IReadOnlyList<CreateLogRequest> items)
    {
        try
        {
            Preferences.Set(BufferKey, JsonSerializer.Serialize(items));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resends entries oldest first and stops at the first failure so the backlog keeps its order.
    /// </summary>
    private async Task FlushBufferedAsync(HttpClient http, CancellationToken ct)
    {
        var buffered = LoadBuffer();
        if (buffered.Count == 0)
        {
            return;
        }

        // Example: with five entries where index 2 fails, remaining holds entries 2, 3 and 4,
        // while entries 0 and 1, already delivered, are left out.
        var remaining = new List<CreateLogRequest>();
        for (var index = 0; index < buffered.Count; index++)
        {
            var item = buffered[index];
            try
            {
                var response = await http.PostAsJsonAsync(_settings.BuildApiUri("logs"), item, ct);
                if (!response.IsSuccessStatusCode)
                {
                    remaining.Add(item);
                    remaining.AddRange(buffered.Skip(index + 1));
                    break;
                }
            }
            catch
            {
                remaining.Add(item);
                remaining.AddRange(buffered.Skip(index + 1));
                break;
            }
        }

        // Always rewrites the buffer, so entries sent before a failure are dropped; entries buffered
        // while this flush was sending are kept after the rest, and an empty list clears it.
        SaveBuffer([.. remaining, .. LoadBuffer().Skip(buffered.Count)]);
    }
}
