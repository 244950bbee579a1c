/*
 * Fills the page's controls from the saved profile, the accessibility service and the API settings
 * when the page is built, and writes them all back when Save is tapped. Accessibility and server
 * values are set one property at a time on those shared services. The profile is replaced by one
 * new UserProfile stamped with the current UTC time, and the page then pops itself.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// Profile (name, language, voice), accessibility options and the server address.
/// </summary>
public partial class SettingsPage : ContentPage
{
    private readonly UserProfileService _profileService;
    private readonly AccessibilityService _a11y;
    private readonly ApiSettings _apiSettings;

    public SettingsPage(UserProfileService profileService, AccessibilityService a11y, ApiSettings apiSettings)
    {
        InitializeComponent();
        _profileService = profileService;
        _a11y = a11y;
        _apiSettings = apiSettings;

        var profile = _profileService.Load();
        DisplayNameEntry.Text = profile.DisplayName;
        LanguagePicker.ItemsSource = LanguageCatalog.Options.Select(o => o.Title).ToList();
        LanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
        // Row 1 of the voice picker stands for the native voice and row 0 for Ai; Save_Clicked
        // maps them back the same way.
        VoicePicker.SelectedIndex = profile.TextToSpeechPreference == TextToSpeechPreference.Native ? 1 : 0;
        LargerControlsSwitch.IsToggled = _a11y.LargerControls;
        HighContrastSwitch.IsToggled = _a11y.HighContrastPanels;
        AnnouncementsSwitch.IsToggled = _a11y.ScreenReaderAnnouncements;
        HapticSwitch.IsToggled = _a11y.HapticTurnAlerts;
        FlipPortraitSwitch.IsToggled = _a11y.FlipPortraitSides;
        FlipLandscapeSwitch.IsToggled = _a11y.FlipLandscapeSides;
        PulseStylePicker.ItemsSource = Enum.GetNames<PulseStyle>();
        // Enum.GetNames lists names in order of their values, so casting the setting to int gives
        // its row only while PulseStyle values run 0, 1, 2 and so on without gaps.
        PulseStylePicker.SelectedIndex = (int)_a11y.PulseStyle;
        ServerUrlEntry.Text = _apiSettings.ApiBaseUrl;
    }

    private async void Save_Clicked(object? sender, EventArgs e)
    {
        _a11y.LargerControls = LargerControlsSwitch.IsToggled;
        _a11y.HighContrastPanels = HighContrastSwitch.IsToggled;
        _a11y.ScreenReaderAnnouncements = AnnouncementsSwitch.IsToggled;
        _a11y.HapticTurnAlerts = HapticSwitch.IsToggled;
        _a11y.FlipPortraitSides = FlipPortraitSwitch.IsToggled;
        _a11y.FlipLandscapeSides = FlipLandscapeSwitch.IsToggled;
        // SelectedIndex is -1 when nothing is chosen; Math.Max maps that to row 0, and the
        // language picker below is guarded the same way.
        _a11y.PulseStyle = (PulseStyle)Math.Max(0, PulseStylePicker.SelectedIndex);
        _apiSettings.ApiBaseUrl = ServerUrlEntry.Text ?? string.Empty;

        // Saved last: ProfileChanged lets an open conversation apply the new name and language.
        _profileService.Save(new UserProfile(
            DisplayNameEntry.Text?.Trim() ?? string.Empty,
            LanguageCatalog.Options[Math.Max(0, LanguagePicker.SelectedIndex)].LangCode,
            VoicePicker.SelectedIndex == 1 ? TextToSpeechPreference.Native : TextToSpeechPreference.Ai,
            DateTimeOffset.UtcNow));
        await Navigation.PopAsync();
    }
}
