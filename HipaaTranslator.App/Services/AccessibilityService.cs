/*
 * Exposes accessibility options as typed properties over AppSettingsService strings: flags are
 * stored through bool.ToString as "True" or "False", and the pulse style is stored by its enum
 * name. Nothing is cached; each getter reads preferences again, and each setter writes straight
 * through.
 */
namespace HipaaTranslator.App.Services;

/// <summary>
/// Accessibility options, read from settings on every access so a saved change reaches the next
/// screen that applies them.
/// </summary>
public sealed class AccessibilityService(AppSettingsService settings)
{
    public bool LargerControls
    {
        get => GetFlag(AppSettingsService.Keys.LargerControls);
        set => SetFlag(AppSettingsService.Keys.LargerControls, value);
    }

    public bool HighContrastPanels
    {
        get => GetFlag(AppSettingsService.Keys.HighContrastPanels);
        set => SetFlag(AppSettingsService.Keys.HighContrastPanels, value);
    }

    public bool ScreenReaderAnnouncements
    {
        get => GetFlag(AppSettingsService.Keys.ScreenReaderAnnouncements);
        set => SetFlag(AppSettingsService.Keys.ScreenReaderAnnouncements, value);
    }

    public bool HapticTurnAlerts
    {
        get => GetFlag(AppSettingsService.Keys.HapticTurnAlerts);
        set => SetFlag(AppSettingsService.Keys.HapticTurnAlerts, value);
    }

    public bool FlipPortraitSides
    {
        get => GetFlag(AppSettingsService.Keys.FlipPortraitSides);
        set => SetFlag(AppSettingsService.Keys.FlipPortraitSides, value);
    }

    public bool FlipLandscapeSides
    {
        get => GetFlag(AppSettingsService.Keys.FlipLandscapeSides);
        set => SetFlag(AppSettingsService.Keys.FlipLandscapeSides, value);
    }

    /// <summary>
    /// Subtle unless another style was saved.
    /// </summary>
    public PulseStyle PulseStyle
    {
        // A missing or unrecognised saved name falls back to Subtle.
        get => Enum.TryParse<PulseStyle>(settings.Get(AppSettingsService.Keys.PulseStyle), out var style) ? style : PulseStyle.Subtle;
        set => settings.Set(AppSettingsService.Keys.PulseStyle, value.ToString());
    }

    /// <summary>
    /// A missing or unparsable value reads as false, so null or "yes" give false, while "true"
    /// gives true because bool.TryParse ignores case.
    /// </summary>
    private bool GetFlag(string key) => bool.TryParse(settings.Get(key), out var value) && value;

    /// <summary>
    /// Writes "True" or "False", which GetFlag reads back.
    /// </summary>
    private void SetFlag(string key, bool value) => settings.Set(key, value.ToString());
}
