/*
 * Fills two language pickers from the same catalog. The provider starts on the profile's preferred
 * language and the patient on a different one, and the provider name is prefilled from the session
 * identity. Start stores the locked pair and the provider name in the session flow store, logs
 * them, and pushes a conversation page built for this identity.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// Locks the provider's and the patient's language for a shared-device session.
/// </summary>
public partial class SharedLanguageSetupPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly SessionFlowStore _flow;
    private readonly IAppLogService _log;
    private readonly IServiceProvider _services;

    public SharedLanguageSetupPage(
        SessionIdentity identity,
        SessionFlowStore flow,
        UserProfileService profileService,
        IAppLogService log,
        IServiceProvider services)
    {
        InitializeComponent();
        _identity = identity;
        _flow = flow;
        _log = log;
        _services = services;

        var titles = LanguageCatalog.Options.Select(o => o.Title).ToList();
        ProviderLanguagePicker.ItemsSource = titles;
        PatientLanguagePicker.ItemsSource = titles.ToList();
        var providerIndex = LanguageCatalog.GetIndexByLangCode(profileService.Load().PreferredLanguageCode);
        ProviderLanguagePicker.SelectedIndex = providerIndex;
        // Gives the patient a different default from the provider: row 1 when the provider is on
        // row 0, otherwise row 0. For example, a provider on row 3 gives the patient row 0.
        PatientLanguagePicker.SelectedIndex = providerIndex == 0 ? 1 : 0;
        ProviderNameEntry.Text = identity.DisplayName;
    }

    private async void Start_Clicked(object? sender, EventArgs e)
    {
        var providerLanguage = LanguageCatalog.Options[Math.Max(0, ProviderLanguagePicker.SelectedIndex)].LangCode;
        var patientLanguage = LanguageCatalog.Options[Math.Max(0, PatientLanguagePicker.SelectedIndex)].LangCode;
        var providerName = ProviderNameEntry.Text?.Trim() ?? string.Empty;
        _flow.SaveSharedLanguageLock(_identity.SessionId, _identity.ParticipantId, providerLanguage, patientLanguage, providerName);
        await _log.LogInfoAsync("SharedLanguageSetupPage", "Shared languages locked",
            $"SessionId={_identity.SessionId:D}; Provider={providerLanguage}; Patient={patientLanguage}", _identity);

        // A blank name falls back to the identity's own. ActivatorUtilities takes the renamed
        // identity copy as given and resolves the page's other constructor arguments from the
        // service provider.
        var displayName = string.IsNullOrWhiteSpace(providerName) ? _identity.DisplayName : providerName;
        var conversation = ActivatorUtilities.CreateInstance<ConversationPage>(_services, _identity with { DisplayName = displayName });
        await Navigation.PushAsync(conversation);
    }
}
