/*
 * Registers this installation with the API under a stable id kept in preferences. It checks a
 * feature flag first and logs the outcome either way.
 */
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;

namespace HipaaTranslator.App.Services.Api;

public sealed class DeviceRegistrationService(SessionApiClient api, IAppLogService log)
{
    public string GetOrCreateDeviceId()
    {
        var existing = Preferences.Get("install_device_id", string.Empty);
        // A blank stored value counts as missing, so a new 36-character hyphenated GUID is
        // generated and saved. Later calls return that same id.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing;
        }

        var id = Guid.NewGuid().ToString("D");
        Preferences.Set("install_device_id", id);
        return id;
    }

    public Task<string?> GetPushTokenStubAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Best effort no-op for macOS/Desktop and mobile apps without notification integration.
        return Task.FromResult<string?>(null);
    }

    public async Task RegisterAsync(SessionIdentity identity, bool enabled, CancellationToken ct)
    {
        // When the feature is disabled, no device id is created and no request is sent.
        if (!enabled)
        {
            await log.LogInfoAsync("DeviceRegistration", "Device registration skipped (feature disabled)", null, identity, ct);
            return;
        }

        var deviceId = GetOrCreateDeviceId();
        // This method returns a null push token, so the request carries only the device id and the
        // platform name.
        var pushToken = await GetPushTokenStubAsync(ct);

        // If this call throws, the "submitted" log entry is not written.
        await api.RegisterDeviceTokenAsync(
            identity.AccessToken,
            new DeviceRegisterRequest(deviceId, DeviceInfo.Platform.ToString(), pushToken),
            ct);

        await log.LogInfoAsync(
            "DeviceRegistration",
            "Device registration submitted",
            $"DeviceId={deviceId}; Platform={DeviceInfo.Platform}",
            identity,
            ct);
    }
}
