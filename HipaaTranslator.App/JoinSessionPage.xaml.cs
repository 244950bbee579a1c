/*
 * Joins a session with an invite token: it sends the token and the profile's display name to the
 * server, saves the returned identity, and records the session in the roster and flow stores as a
 * two-device session. When the link carried a secret, it becomes this device's key for the
 * session. Device registration follows, and if it fails the failure is logged and the join still
 * goes ahead. On success the two-device setup page is pushed; any other failure is logged and
 * shown to the user, and the busy flag blocks a second join while one runs.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// Joins with an invite token, from a link (with the session's shared secret when the link
/// carried one) or a typed code, then hands over to the language and name setup.
/// </summary>
public partial class JoinSessionPage : ContentPage
{
    private readonly SessionApiClient _api;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly SessionFlowStore _flow;
    private readonly UserProfileService _profileService;
    private readonly DeviceRegistrationService _deviceRegistration;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    private readonly string _token;
    private readonly string? _sharedSecret;
    /// <summary>
    /// Set only through SetBusy; while true, Join_Clicked returns at once, so repeated taps cannot
    /// start a second join.
    /// </summary>
    private bool _busy;

    public JoinSessionPage(
        SessionApiClient api,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        SessionFlowStore flow,
        UserProfileService profileService,
        DeviceRegistrationService deviceRegistration,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services,
        string token,
        string? sharedSecret = null)
    {
        InitializeComponent();
        _api = api;
        _authStore = authStore;
        _roster = roster;
        _flow = flow;
        _profileService = profileService;
        _deviceRegistration = deviceRegistration;
        _log = log;
        _messages = messages;
        _services = services;
        _token = token;
        _sharedSecret = sharedSecret;
        // Without a secret this device later creates its own session key on first use, and that
        // key cannot open the partner's events, hence the warning.
        SecretStatusLabel.Text = string.IsNullOrWhiteSpace(sharedSecret)
            ? "No encryption key came with this code; ask for the invite link if messages cannot be read."
            : "The invite link carried the session's encryption key.";
    }

    private async void Join_Clicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            var profile = _profileService.Load();
            // A blank profile name is sent as null; the identity built below uses the display name
            // the server returns, not this value.
            var preferredName = string.IsNullOrWhiteSpace(profile.DisplayName) ? null : profile.DisplayName.Trim();
            var joined = await _api.JoinSessionAsync(_token, preferredName, CancellationToken.None);
            var identity = new SessionIdentity(joined.SessionId, joined.ParticipantId, joined.Role, joined.DisplayName, joined.AccessToken, joined.ExpiresAt);
            await _authStore.SaveAsync(identity);
            SessionMetricsStore.SetSessionStarted(joined.SessionId, DateTimeOffset.UtcNow);
            _roster.UpsertActive(identity, $"Session {joined.SessionCode}", SessionMode.TwoDevice);
            _flow.UpsertMode(joined.SessionId, joined.ParticipantId, SessionMode.TwoDevice);

            // The import waits until after the join because the key is stored under the session id
            // that only the join response supplies.
            if (!string.IsNullOrWhiteSpace(_sharedSecret))
            {
                await _log.LogInfoAsync("JoinSessionPage", "Applying shared secret", $"SessionId={joined.SessionId:D}", identity);
                // This replaces any key already kept for the session. A secret that is not 32
                // bytes of URL-safe Base64 throws ArgumentException into the outer catch, so the
                // user sees an error although the server join has already succeeded.
                await SessionKeyBootstrap.ImportSharedSecretAsync(joined.SessionId, _sharedSecret);
            }

            await _log.LogInfoAsync("JoinSessionPage", "Session join completed",
                $"SessionId={joined.SessionId:D}; Role={joined.Role}", identity);
            // Registration failure is only logged, so the user still reaches the setup page.
            try
            {
                await _deviceRegistration.RegisterAsync(identity, enabled: true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("JoinSessionPage", "Device registration failed", ex, null, identity);
            }
            // ActivatorUtilities resolves the page's service parameters from the container and
            // fills the rest from these values.
            var setup = ActivatorUtilities.CreateInstance<TwoDeviceSetupPage>(
                _services, identity, SessionMode.TwoDevice, joined.SessionCode, false);
            await Navigation.PushAsync(setup);
        }
        catch (Exception ex)
        {
            // Only the token length is logged, never the token itself.
            await _log.LogErrorAsync("JoinSessionPage", "Session join failed", ex, $"TokenLength={_token.Length}");
            await _messages.ShowLoggedErrorAsync(this);
        }
        finally
        {
            // Runs after success or failure; this page stays on the stack under the setup page, so
            // going back finds the button enabled again.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Keeps the flag, the spinner and the button in step.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _busy = isBusy;
        BusyIndicator.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        JoinButton.IsEnabled = !isBusy;
    }
}
