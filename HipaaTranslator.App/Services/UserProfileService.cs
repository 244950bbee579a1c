/*
 * Stores the user profile as JSON under one settings key. Load returns an empty profile when the
 * stored value is missing, blank, deserializes to null or fails to parse. Save serializes and
 * stores the profile, then raises ProfileChanged with the saved instance.
 */
using System.Text.Json;

namespace HipaaTranslator.App.Services;

public class UserProfileService
{
    private readonly AppSettingsService _settingsService;

    public event EventHandler<UserProfile>? ProfileChanged;

    public UserProfileService(AppSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public UserProfile Load()
    {
        var raw = _settingsService.Get(AppSettingsService.Keys.UserProfile);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new UserProfile(string.Empty, string.Empty, null, null);
        }

        try
        {
            return JsonSerializer.Deserialize<UserProfile>(raw) ?? new UserProfile(string.Empty, string.Empty, null, null);
        }
        catch
        {
            return new UserProfile(string.Empty, string.Empty, null, null);
        }
    }

    public void Save(UserProfile profile)
    {
        var json = JsonSerializer.Serialize(profile);
        _settingsService.Set(AppSettingsService.Keys.UserProfile, json);
        // Raised only after the settings write returns, so handlers that call Load see the new
        // value.
        ProfileChanged?.Invoke(this, profile);
    }
}
