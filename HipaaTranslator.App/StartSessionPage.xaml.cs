/*
 * Starts a new translation session as host and sends the user on to the matching setup page. It
 * reads the saved profile and the typed session name, then creates the session through the API. It
 * stores the resulting identity, title, metrics start time, roster entry and flow mode before
 * branching. Shared-device sessions go straight to language setup. Two-device sessions first
 * create a patient invite, share a join link carrying the invite token and the exported shared
 * secret, then open a setup page. A busy flag is set before the flow and cleared in its finally
 * block, which blocks a second start and back navigation while it runs.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace HipaaTranslator.App;

public partial class StartSessionPage : ContentPage
{
    private readonly SessionApiClient _api;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Only SetBusy writes this, so every path out of StartAsync, including exceptions, clears it.
    /// </summary>
    private bool _busy;

    public StartSessionPage(
        SessionApiClient api,
        ApiSettings settings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        UserProfileService profileService,
        DeviceRegistrationService deviceRegistration,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        InitializeComponent();
        _api = api;
        _settings = settings;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _profileService = profileService;
        _deviceRegistration = deviceRegistration;
        _log = log;
        _messages = messages;
        _services = services;
        // Seeds a default title from the local date, such as "Mar 5 Session"; StartAsync falls
        // back to the same format if the entry is left blank.
        SessionNameEntry.Text = $"{DateTime.Now:MMM d} Session";
    }

    private async void Back_Clicked(object sender, EventArgs e)
    {
        // Ignores Back during a start so the page is not popped while the flow is still awaiting.
        if (_busy) return;
        await Navigation.PopAsync();
    }

    private async void ShareDevice_Clicked(object sender, EventArgs e)
    {
        await StartAsync(SessionMode.SharedDevice);
    }

    private async void TwoDevices_Clicked(object sender, EventArgs e)
    {
        await StartAsync(SessionMode.TwoDevice);
    }

    private async Task StartAsync(SessionMode mode)
    {
        // The check and SetBusy(true) run before the first await, so a second tap on either button
        // returns at once.
        if (_busy) return;
        SetBusy(true);
        try
        {
            var profile = _profileService.Load();
            // A blank or whitespace-only display name becomes "Provider"; otherwise it is trimmed,
            // so "  Dr A " becomes "Dr A".
            var hostDisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? "Provider" : profile.DisplayName.Trim();
            var title = string.IsNullOrWhiteSpace(SessionNameEntry.Text) ? $"{DateTime.Now:MMM d} Session" : SessionNameEntry.Text.Trim();
            var created = await _api.CreateSessionAsync(hostDisplayName, CancellationToken.None);
            var identity = new SessionIdentity(created.SessionId, created.ParticipantId, SessionRole.Host, hostDisplayName, created.AccessToken, created.ExpiresAt);
            await _authStore.SaveAsync(identity);
            // The key uses the GUID's "D" format: hyphenated, with no braces.
            Preferences.Set($"session-name-{created.SessionId:D}", title);
            SessionMetricsStore.SetSessionStarted(created.SessionId, DateTimeOffset.UtcNow);
            _roster.UpsertActive(identity, title, mode);
            _flow.UpsertMode(created.SessionId, created.ParticipantId, mode);
            SessionCodeLabel.Text = "Session ID: " + created.SessionCode;
            await _log.LogInfoAsync("StartSessionPage", "Session started",
                $"SessionId={created.SessionId:D}; Code={created.SessionCode}; Mode={mode}", identity);
            // A registration failure is logged and swallowed, so the session still continues to
            // setup.
            try
            {
                await _deviceRegistration.RegisterAsync(identity, enabled: true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("StartSessionPage", "Device registration failed", ex, null, identity);
            }

            if (mode == SessionMode.SharedDevice)
            {
                var sharedSetup = ActivatorUtilities.CreateInstance<SharedLanguageSetupPage>(_services, identity);
                await Navigation.PushAsync(sharedSetup);
                return;
            }

            var invite = await _api.CreateInviteAsync(created.SessionId, SessionRole.Patient, "Patient", 120, CancellationToken.None);
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            // A base ending in "/api/" first loses the trailing slash, then the case-insensitive
            // "/api" suffix, so the join page is addressed from the site root.
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                webBase = webBase[..^"/api".Length];
            var sharedSecret = await SessionKeyBootstrap.ExportSharedSecretAsync(created.SessionId);
            // Both values are escaped so characters such as "+", "/" or "=" cannot break the query
            // or fragment.
            var tokenSegment = Uri.EscapeDataString(invite.InviteToken);
            var secretSegment = Uri.EscapeDataString(sharedSecret);
            var inviteLink = $"{webBase}/join?token={tokenSegment}#secret={secretSegment}";
            // Only the bare invite token is copied to the clipboard; the link containing the
            // secret goes to the share sheet.
            await Clipboard.SetTextAsync(invite.InviteToken);
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Invite partner",
                Text = $"Join my HIPAA Translator session. Code: {invite.InviteToken}\n{inviteLink}"
            });
            await _log.LogInfoAsync("StartSessionPage", "Two-device invite created",
                $"SessionId={created.SessionId:D}", identity);

            // Identity, mode, session code and true are passed as explicit constructor arguments;
            // ActivatorUtilities resolves any remaining parameters from the service provider.
            var twoDeviceSetup = ActivatorUtilities.CreateInstance<TwoDeviceSetupPage>(
                _services,
                identity,
                mode,
                created.SessionCode,
                true);
            await Navigation.PushAsync(twoDeviceSetup);
        }
        catch (Exception ex)
        {
            // Any failure is logged and a generic message is shown, including failures after the
            // session was created and stored; the earlier saves are not undone.
            await _log.LogErrorAsync("StartSessionPage", "Start flow failed", ex);
            await _messages.ShowLoggedErrorAsync(this);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        // Disabling both start buttons and the name entry keeps the UI in step with the flag.
        _busy = isBusy;
        BusyIndicator.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        ShareDeviceButton.IsEnabled = !isBusy;
        TwoDevicesButton.IsEnabled = !isBusy;
        SessionNameEntry.IsEnabled = !isBusy;
    }
}
