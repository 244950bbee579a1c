/*
 * Shows the session code and mode and an invite or joined status, and prefills this device's
 * language and name from the saved profile. Continue maps the host to the provider role and stores
 * role, language and name in the session flow store. It then saves the language back to the
 * profile, logs, and pushes a conversation page.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// Each device of a two-device session picks its own language and name before the conversation.
/// </summary>
public partial class TwoDeviceSetupPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    private readonly IAppLogService _log;
    private readonly IServiceProvider _services;

    public TwoDeviceSetupPage(
        SessionIdentity identity,
        SessionMode mode,
        string sessionCode,
        bool isHost,
        SessionFlowStore flow,
        UserProfileService profileService,
        IAppLogService log,
        IServiceProvider services)
    {
        InitializeComponent();
        _identity = identity;
        _flow = flow;
        _profileService = profileService;
        _log = log;
        _services = services;

        var profile = _profileService.Load();
        SessionCodeLabel.Text = $"Session ID: {sessionCode} ({(mode == SessionMode.TwoDevice ? "2 devices" : "shared device")})";
        // The host sees the invite text; a joiner sees its role in lower case, e.g. Role Provider
        // gives "Joined as provider."
        InviteStatusLabel.Text = isHost
            ? "Invite shared. Your partner joins with the link or the code."
            : $"Joined as {identity.Role.ToString().ToLowerInvariant()}.";
        LanguagePicker.ItemsSource = LanguageCatalog.Options.Select(o => o.Title).ToList();
        LanguagePicker.SelectedIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
        // The profile's name is used unless it is blank, in which case the identity's name is
        // used.
        NameEntry.Text = string.IsNullOrWhiteSpace(profile.DisplayName) ? identity.DisplayName : profile.DisplayName;
    }

    private async void Continue_Clicked(object? sender, EventArgs e)
    {
        // The session's host speaks as the provider.
        var role = _identity.Role == SessionRole.Host ? SessionRole.Provider : _identity.Role;
        var language = LanguageCatalog.Options[Math.Max(0, LanguagePicker.SelectedIndex)].LangCode;
        var name = NameEntry.Text?.Trim() ?? string.Empty;
        _flow.SaveTwoDeviceSetup(_identity.SessionId, _identity.ParticipantId, role, language, name);
        // Only the preferred language and the timestamp change on the profile, so the next page
        // that loads the profile starts on this language.
        _profileService.Save(_profileService.Load() with { PreferredLanguageCode = language, UpdatedUtc = DateTimeOffset.UtcNow });
        await _log.LogInfoAsync("TwoDeviceSetupPage", "Two-device setup saved",
            $"SessionId={_identity.SessionId:D}; Role={role}; Lang={language}", _identity);

        // Only DisplayName changes on the identity copy; its Role is not replaced by the mapped
        // role, which goes to the flow store alone.
        var displayName = string.IsNullOrWhiteSpace(name) ? _identity.DisplayName : name;
        var conversation = ActivatorUtilities.CreateInstance<ConversationPage>(_services, _identity with { DisplayName = displayName });
        await Navigation.PushAsync(conversation);
    }
}
