/*
 * Home screen that lists active and past sessions from the roster store each time it appears, and
 * opens the start, join, settings and per-session pages. History rows combine each roster entry
 * with start and end times and token estimates from the metrics store. Pages that need runtime
 * values, such as the typed join code or a session identity, are created through
 * ActivatorUtilities with the service container.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.App;

/// <summary>
/// A past session as the history list shows it.
/// </summary>
public sealed record SessionHistoryRow(string Title, string Period, string Tokens);

public partial class MainPage : ContentPage
{
    private readonly SessionRosterStore _roster;
    private readonly IAppLogService _log;
    private readonly IServiceProvider _services;

    public MainPage(SessionRosterStore roster, IAppLogService log, IServiceProvider services)
    {
        InitializeComponent();
        _roster = roster;
        _log = log;
        _services = services;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloading on every appearance makes a session joined or ended on a pushed page show up
        // when the user comes back.
        LoadSessions();
    }

    private void LoadSessions()
    {
        var active = _roster.LoadActive();
        ActiveSessionsList.ItemsSource = active;
        NoActiveSessionsLabel.IsVisible = active.Count == 0;

        // The end time falls back from the metrics store to the roster's EndedUtc and then to the
        // token expiry, so a session never marked ended shows its expiry time.
        var history = _roster.LoadHistory()
            .Select(x => new SessionHistoryRow(
                x.Title,
                $"{FormatTime(SessionMetricsStore.GetSessionStarted(x.SessionId))} - {FormatTime(SessionMetricsStore.GetSessionEnded(x.SessionId) ?? x.EndedUtc ?? x.ExpiresAt)}",
                $"Estimated tokens: {SessionMetricsStore.GetEstimatedTokens(x.SessionId)}"))
            .ToList();
        HistoryList.ItemsSource = history;
        NoHistoryLabel.IsVisible = history.Count == 0;
    }

    /// <summary>
    /// "g" is the culture's short date and time pattern; a missing time shows as "?".
    /// </summary>
    private static string FormatTime(DateTimeOffset? utc) => utc is null ? "?" : utc.Value.LocalDateTime.ToString("g");

    private async void StartSession_Clicked(object? sender, EventArgs e)
    {
        await _log.LogInfoAsync("MainPage", "Start session flow opened");
        await Navigation.PushAsync(_services.GetRequiredService<StartSessionPage>());
    }

    private async void Join_Clicked(object? sender, EventArgs e)
    {
        // The code is trimmed, and an empty or blank code does nothing.
        var code = JoinCodeEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        await _log.LogInfoAsync("MainPage", "Join flow opened", $"CodeLength={code.Length}");
        // Cleared so the field is empty when the user returns from the join page.
        JoinCodeEntry.Text = string.Empty;
        await Navigation.PushAsync(ActivatorUtilities.CreateInstance<JoinSessionPage>(_services, code));
    }

    private async void Settings_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(_services.GetRequiredService<SettingsPage>());
    }

    private async void OpenSession_Clicked(object? sender, EventArgs e)
    {
        // Each row's button carries its roster entry as binding context; taps from any other
        // sender are ignored.
        if (sender is not Button { BindingContext: SessionRosterEntry entry })
        {
            return;
        }

        var identity = new SessionIdentity(entry.SessionId, entry.ParticipantId, entry.Role, entry.DisplayName, entry.AccessToken, entry.ExpiresAt);
        // The code is derived locally from the id: the first six hex digits of its "N" form,
        // uppercased, so an id starting 3f2a9c41 gives "3F2A9C".
        var sessionCode = entry.SessionId.ToString("N")[..6].ToUpperInvariant();
        await Navigation.PushAsync(ActivatorUtilities.CreateInstance<SessionPage>(_services, identity, sessionCode));
    }
}
