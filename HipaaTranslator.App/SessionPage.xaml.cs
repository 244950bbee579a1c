/*
 * Shows one session this device is in: its code and role, the participants still present, and
 * actions to invite a patient, open the conversation and end the session. Invite and end both go
 * through RunBusyAsync, which lets only one run at a time, logs failures and shows the user an
 * error. Participants reload each time the page appears, and a failed load only changes the status
 * label.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// One stored session: its code and participants, a new invite, the conversation, and ending it.
/// </summary>
public partial class SessionPage : ContentPage
{
    private readonly SessionIdentity _identity;
    private readonly SessionApiClient _api;
    private readonly ApiSettings _settings;
    private readonly SessionAuthStore _authStore;
    private readonly SessionRosterStore _roster;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Shared by invite and end; while either runs, taps on both are ignored.
    /// </summary>
    private bool _busy;

    public SessionPage(
        SessionIdentity identity,
        string sessionCode,
        SessionApiClient api,
        ApiSettings settings,
        SessionAuthStore authStore,
        SessionRosterStore roster,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        InitializeComponent();
        _identity = identity;
        _api = api;
        _settings = settings;
        _authStore = authStore;
        _roster = roster;
        _log = log;
        _messages = messages;
        _services = services;
        SessionCodeLabel.Text = "Session code: " + sessionCode;
        RoleLabel.Text = $"You are {identity.DisplayName} ({identity.Role})";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var participants = await _api.GetParticipantsAsync(_identity.SessionId, _identity.AccessToken, CancellationToken.None);
            // Participants who have left are filtered out, so the count covers only those present.
            var present = participants.Where(p => p.LeftUtc is null).ToList();
            ParticipantsList.ItemsSource = present;
            ParticipantsStatusLabel.Text = $"{present.Count} in the session";
        }
        catch (Exception ex)
        {
            ParticipantsStatusLabel.Text = "Participants unavailable";
            await _log.LogErrorAsync("SessionPage", "Participants load failed", ex, null, _identity);
        }
    }

    private async void Invite_Clicked(object? sender, EventArgs e)
    {
        await RunBusyAsync("Invite failed", async () =>
        {
            var invite = await _api.CreateInviteAsync(_identity.SessionId, SessionRole.Patient, "Patient", 120, CancellationToken.None);
            // A base ending in "/api/" loses the trailing slash and then "/api", so the join link
            // points at the site root rather than the API.
            var webBase = _settings.ApiBaseUrl.TrimEnd('/');
            if (webBase.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                webBase = webBase[..^"/api".Length];
            // Exports the stored key, or creates one first if this device has none.
            var secret = await SessionKeyBootstrap.ExportSharedSecretAsync(_identity.SessionId);
            // As on the start page: the secret stays after "#", the raw token goes to the clipboard.
            var inviteLink = $"{webBase}/join?token={Uri.EscapeDataString(invite.InviteToken)}#secret={Uri.EscapeDataString(secret)}";
            // The clipboard holds only the token, so joining by pasting it as a code brings no
            // key, and the join page warns about that.
            await Clipboard.SetTextAsync(invite.InviteToken);
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Invite partner",
                Text = $"Join my HIPAA Translator session. Code: {invite.InviteToken}\n{inviteLink}"
            });
            await _log.LogInfoAsync("SessionPage", "Invite created", $"SessionId={_identity.SessionId:D}", _identity);
        });
    }

    private async void OpenConversation_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(ActivatorUtilities.CreateInstance<ConversationPage>(_services, _identity));
    }

    private async void EndSession_Clicked(object? sender, EventArgs e)
    {
        await RunBusyAsync("End session failed", async () =>
        {
            // The server leave runs first; if it throws, the local stores stay untouched and the
            // page remains open.
            await _api.LeaveSessionAsync(_identity.SessionId, _identity.ParticipantId, _identity.AccessToken, CancellationToken.None);
            // Marking the entry ended moves it to history, and the metrics end time fills that
            // history row.
            _roster.MarkEnded(_identity.SessionId);
            SessionMetricsStore.SetSessionEnded(_identity.SessionId, DateTimeOffset.UtcNow);
            await _authStore.ClearAsync();
            await _log.LogInfoAsync("SessionPage", "Session ended", $"SessionId={_identity.SessionId:D}", _identity);
            // Returns to the main page, which reloads its lists when it appears.
            await Navigation.PopToRootAsync();
        });
    }

    /// <summary>
    /// Runs one action at a time; while _busy is set, a call returns without running its action.
    /// </summary>
    private async Task RunBusyAsync(string failure, Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        BusyIndicator.IsVisible = BusyIndicator.IsRunning = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("SessionPage", failure, ex, null, _identity);
            await _messages.ShowLoggedErrorAsync(this);
        }
        finally
        {
            // Reset in finally, so a failed action still frees the page for the next tap.
            _busy = false;
            BusyIndicator.IsVisible = BusyIndicator.IsRunning = false;
        }
    }
}
