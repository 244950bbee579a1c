/*
 * Thin string store over MAUI Preferences, holding the key names the app uses; callers such as
 * AccessibilityService convert the values to their own types.
 */
namespace HipaaTranslator.App.Services;

/// <summary>
/// Named app settings kept as strings in preferences.
/// </summary>
public sealed class AppSettingsService
{
    /// <summary>
    /// Renaming a key leaves the value saved under the old name unread.
    /// </summary>
    public static class Keys
    {
        public const string UserProfile = "user_profile_v1";
        public const string LargerControls = "a11y_larger_controls";
        public const string HighContrastPanels = "a11y_high_contrast_panels";
        public const string ScreenReaderAnnouncements = "a11y_screen_reader_announcements";
        public const string HapticTurnAlerts = "a11y_haptic_turn_alerts";
        public const string PulseStyle = "a11y_pulse_style";
        public const string FlipPortraitSides = "a11y_flip_portrait_sides";
        public const string FlipLandscapeSides = "a11y_flip_landscape_sides";
    }

    /// <summary>
    /// Returns null when nothing has been saved under the key.
    /// </summary>
    public string? Get(string key) => Preferences.Get(key, null);

    public void Set(string key, string value) => Preferences.Set(key, value);
}
