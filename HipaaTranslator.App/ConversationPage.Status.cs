/*
 * Drives the conversation screen's status feedback: microphone and speaker warnings, partner
 * presence, turn state, per-role volume bars, toasts, language and name labels, layout visual
 * states, and session-expiry handling. Realtime events can arrive off the UI thread, so each
 * handler marshals to the main thread before it touches controls or pulls new events. A background
 * monitor polls output volume and microphone readiness and republishes only when either changes.
 * Fields such as _microphoneReady, _partnerConnected, _activeParticipantId and the one-shot
 * _authExpiredHandled flag are shared across these methods. Several methods branch on
 * _sharedDeviceMode, where both roles use this one device, versus a per-role mode keyed by
 * EffectiveLocalRole.
 */
using System.Net;
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using Microsoft.Maui.ApplicationModel;
using System.Text.Json;

namespace HipaaTranslator.App;

public partial class ConversationPage : ContentPage
{
    /// <summary>
    /// Loops the button between the bright and base colors until ct is cancelled, and returns at
    /// once for targets that are not buttons. Strong pulses use 140 ms steps and others 200 ms, so
    /// one full cycle takes 280 or 400 ms. A cancellation during a delay is swallowed and leaves
    /// whichever color was set last.
    /// </summary>
    private static async Task RunPulseAnimationAsync(VisualElement target, PulseStyle pulseStyle, CancellationToken ct)
    {
        if (target is not Button button)
        {
            return;
        }

        var duration = pulseStyle == PulseStyle.Strong ? 140 : 200;
        var bright = pulseStyle == PulseStyle.Strong ? Color.FromArgb("#22C55E") : Color.FromArgb("#16A34A");
        var baseGreen = pulseStyle == PulseStyle.Strong ? Color.FromArgb("#15803D") : Color.FromArgb("#166534");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The loop resumes off the UI thread after each delay, so every color change is
                // marshalled back to the main thread.
                await MainThread.InvokeOnMainThreadAsync(() => button.BackgroundColor = bright);
                await Task.Delay(duration, ct);
                await MainThread.InvokeOnMainThreadAsync(() => button.BackgroundColor = baseGreen);
                await Task.Delay(duration, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Both readiness flags must be set before the warning and labels read them, and SetBusy is
    /// re-applied with the current _isWorking so the controls reflect the new readiness.
    /// </summary>
    private async Task CheckAudioCapabilitiesAsync()
    {
        _microphoneReady = await EnsureMicrophonePermissionAsync();
        _speakerReady = await CheckSpeakerAvailabilityAsync();
        UpdateDeviceWarning();
        RefreshDeviceStatusLabels();
        SetBusy(_isWorking);
    }

    /// <summary>
    /// Hides the banner only when both devices are ready; otherwise it shows one of three messages,
    /// depending on which device is missing.
    /// </summary>
    private void UpdateDeviceWarning()
    {
        if (_microphoneReady && _speakerReady)
        {
            DeviceWarningFrame.IsVisible = false;
            return;
        }

        DeviceWarningFrame.IsVisible = true;

        if (!_microphoneReady && !_speakerReady)
        {
            DeviceWarningLabel.Text = "Microphone and speaker are unavailable on this device. Speech interaction is disabled.";
            return;
        }

        DeviceWarningLabel.Text = !_microphoneReady
            ? "Microphone unavailable. This screen cannot capture speech."
            : "Speaker unavailable. Audio playback is disabled on this device.";
    }

    /// <summary>
    /// Only another participant's event updates partner state, but the local participant's own
    /// event still shows the toast and pulse. The toast uses the raw DisplayName, which may be
    /// blank, while the status label falls back to "Partner".
    /// </summary>
    private async void Realtime_OnParticipantConnected(object? sender, ParticipantPresence e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (e.ParticipantId != _identity.ParticipantId)
            {
                _partnerConnected = true;
                _partnerDisplayName = string.IsNullOrWhiteSpace(e.DisplayName) ? "Partner" : e.DisplayName;
                UpdatePartnerConnectionStatus();
            }

            await ShowToastAsync($"{e.DisplayName} connected.");
            await ActivePulseAsync();
        });
    }

    /// <summary>
    /// Mirrors the connect handler but keeps _partnerDisplayName, so a later reconnect without a
    /// name would still show the old one.
    /// </summary>
    private async void Realtime_OnParticipantDisconnected(object? sender, ParticipantPresence e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (e.ParticipantId != _identity.ParticipantId)
            {
                _partnerConnected = false;
                UpdatePartnerConnectionStatus();
            }

            await ShowToastAsync($"{e.DisplayName} disconnected.");
            await ActivePulseAsync();
        });
    }

    /// <summary>
    /// Pulls up to 500 events after _lastSeq; the pushed seq is used only as log context. An error
    /// whose message contains "401" starts expiry handling once, and any other error is only
    /// logged.
    /// </summary>
    private async void Realtime_OnEventNew(object? sender, long seq)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await RefreshIncrementalAsync(_lastSeq, 500, CancellationToken.None, autoPlayIncoming: true);
            }
            catch (Exception ex)
            {
                if (!_authExpiredHandled && ex.Message.Contains("401", StringComparison.Ordinal))
                {
                    await HandleAuthorizationExpiredAsync("Realtime event pull returned unauthorized.", ex);
                    return;
                }

                await _log.LogErrorAsync("ConversationPage", "Realtime event pull failed", ex, $"Seq={seq}", _identity);
            }
        });
    }

    /// <summary>
    /// The field is set on the raising thread, and only the UI refresh is queued to the main
    /// thread, without waiting for it.
    /// </summary>
    private void Realtime_OnTurnChanged(object? sender, Guid? activeParticipantId)
    {
        _activeParticipantId = activeParticipantId;
        MainThread.BeginInvokeOnMainThread(UpdateTurnAvailability);
    }

    /// <summary>
    /// Stays visible for about 1520 ms (140 fade-in, 1200 hold, 180 fade-out). Overlapping calls
    /// share one frame, so a later call replaces the text.
    /// </summary>
    private async Task ShowToastAsync(string text)
    {
        ToastLabel.Text = text;
        ToastFrame.IsVisible = true;
        await ToastFrame.FadeTo(1, 140);
        await Task.Delay(1200);
        await ToastFrame.FadeTo(0, 180);
        ToastFrame.IsVisible = false;
    }

    /// <summary>
    /// Uses the same pattern as the toast but fades to 0.88 opacity, for about 1100 ms in all.
    /// </summary>
    private async Task ShowPlaybackIndicatorAsync(string text)
    {
        PlaybackIndicatorLabel.Text = text;
        PlaybackIndicatorFrame.IsVisible = true;
        await PlaybackIndicatorFrame.FadeTo(0.88, 120);
        await Task.Delay(800);
        await PlaybackIndicatorFrame.FadeTo(0, 180);
        PlaybackIndicatorFrame.IsVisible = false;
    }

    /// <summary>
    /// A count of zero or less returns early, so ScrollTo is never called with index -1. Both lists
    /// scroll to the same index, so the count must be valid for each list.
    /// </summary>
    private void ScrollTranscriptListsToBottom(int itemCount)
    {
        if (itemCount <= 0)
        {
            return;
        }

        var last = itemCount - 1;
        TranscriptList.ScrollTo(last, position: ScrollToPosition.End, animate: true);
        PatientTranscriptList.ScrollTo(last, position: ScrollToPosition.End, animate: true);
    }

    /// <summary>
    /// Each bar stands for 12.5 percent, rounded up: 50 gives exactly 4 bars, 51 gives 4.08 rounded
    /// up to 5, 1 gives 1, and 100 gives 8. A null volume leaves all bars empty, and the clamp
    /// keeps out-of-range input within 0 to 8 bars.
    /// </summary>
    private void ApplyVolumeBarsForSide(
        int? volumePercent,
        BoxView bar1,
        BoxView bar2,
        BoxView bar3,
        BoxView bar4,
        BoxView bar5,
        BoxView bar6,
        BoxView bar7,
        BoxView bar8)
    {
        var fill = Color.FromArgb("#16A34A");
        var empty = Color.FromArgb("#D1D5DB");
        var activeBars = volumePercent.HasValue
            ? Math.Clamp((int)Math.Ceiling(volumePercent.Value / 12.5d), 0, 8)
            : 0;

        SetBarColor(bar1, activeBars >= 1 ? fill : empty);
        SetBarColor(bar2, activeBars >= 2 ? fill : empty);
        SetBarColor(bar3, activeBars >= 3 ? fill : empty);
        SetBarColor(bar4, activeBars >= 4 ? fill : empty);
        SetBarColor(bar5, activeBars >= 5 ? fill : empty);
        SetBarColor(bar6, activeBars >= 6 ? fill : empty);
        SetBarColor(bar7, activeBars >= 7 ? fill : empty);
        SetBarColor(bar8, activeBars >= 8 ? fill : empty);
    }

    private static void SetBarColor(BoxView bar, Color color)
    {
        bar.BackgroundColor = color;
    }

    /// <summary>
    /// In shared mode both roles are on this device, so local readings answer for either role.
    /// Otherwise the local role gets local readings and the other role gets its last reported
    /// status, or (false, null) if none has arrived.
    /// </summary>
    private (bool MicReady, int? VolumePercent) ResolveRoleDeviceStatus(SessionRole role)
    {
        if (_sharedDeviceMode)
        {
            return (_microphoneReady, _audioStatus.GetOutputVolumePercent());
        }

        var localRole = EffectiveLocalRole();
        if (localRole == role)
        {
            return (_microphoneReady, _audioStatus.GetOutputVolumePercent());
        }

        if (_deviceStatusByRole.TryGetValue(role, out var remote))
        {
            return (remote.MicReady, remote.VolumePercent);
        }

        return (false, null);
    }

    /// <summary>
    /// Stops any earlier monitor so only one loop runs. Resetting the last observed values to null
    /// makes the first poll count as a change, which forces an initial label refresh and publish.
    /// </summary>
    private void StartDeviceStatusMonitor()
    {
        StopDeviceStatusMonitor();

        _deviceStatusMonitorCts = new CancellationTokenSource();
        _lastObservedMicReady = null;
        _lastObservedVolumePercent = null;
        _ = RunDeviceStatusMonitorAsync(_deviceStatusMonitorCts.Token);
    }

    /// <summary>
    /// Cancels before disposing so the running loop sees cancellation; clearing the field lets the
    /// monitor start again.
    /// </summary>
    private void StopDeviceStatusMonitor()
    {
        _deviceStatusMonitorCts?.Cancel();
        _deviceStatusMonitorCts?.Dispose();
        _deviceStatusMonitorCts = null;
    }

    /// <summary>
    /// Polls every 700 ms. Only a change in volume or microphone readiness refreshes the labels (on
    /// the main thread) and publishes; unchanged readings publish nothing.
    /// </summary>
    private async Task RunDeviceStatusMonitorAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var currentVolume = _audioStatus.GetOutputVolumePercent();
                var currentMicReady = _microphoneReady;

                if (currentVolume != _lastObservedVolumePercent || currentMicReady != _lastObservedMicReady)
                {
                    _lastObservedVolumePercent = currentVolume;
                    _lastObservedMicReady = currentMicReady;

                    await MainThread.InvokeOnMainThreadAsync(RefreshDeviceStatusLabels);
                    await SafePublishDeviceStatusAsync(ct);
                }

                await Task.Delay(700, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Scales the role title up to 1.03 and back over about 220 ms to draw attention.
    /// </summary>
    private async Task ActivePulseAsync()
    {
        await RoleTitleLabel.ScaleTo(1.03, 100);
        await RoleTitleLabel.ScaleTo(1.0, 120);
    }

    /// <summary>
    /// The provider index comes from the initial code if one is given, otherwise from the profile
    /// preference. The patient index comes from its initial code, otherwise 0, or 1 when the
    /// provider is 0. In shared mode the patient is forced to differ from the provider (both 2
    /// gives a patient of 0). In per-role mode only the local role's picker is set, from the
    /// profile preference. The suppression flag keeps selection handlers from reacting to these
    /// programmatic changes, and the finally block clears it even if a setter throws.
    /// </summary>
    private void ApplyPreferredLanguageDefaults()
    {
        var profile = _profileService.Load();
        var preferredIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);

        var providerLangIndex = _initialProviderLangCode is null
            ? preferredIndex
            : LanguageCatalog.GetIndexByLangCode(_initialProviderLangCode);
        var patientLangIndex = _initialPatientLangCode is null
            ? (providerLangIndex == 0 ? 1 : 0)
            : LanguageCatalog.GetIndexByLangCode(_initialPatientLangCode);

        _suppressLanguageSelectionEvents = true;
        try
        {
            if (_sharedDeviceMode)
            {
                ProviderLangPicker.SelectedIndex = providerLangIndex;
                PatientLangPicker.SelectedIndex = patientLangIndex == providerLangIndex
                    ? (providerLangIndex == 0 ? 1 : 0)
                    : patientLangIndex;
            }
            else
            {
                var localRole = EffectiveLocalRole();
                if (localRole == SessionRole.Provider)
                {
                    ProviderLangPicker.SelectedIndex = preferredIndex;
                }
                else if (localRole == SessionRole.Patient)
                {
                    PatientLangPicker.SelectedIndex = preferredIndex;
                }
            }
        }
        finally
        {
            _suppressLanguageSelectionEvents = false;
        }
    }

    private void UpdateLanguageValueLabels()
    {
        // An unselected picker reports -1; clamping it to 0 keeps the Options lookup in range.
        var providerIdx = Math.Max(0, ProviderLangPicker.SelectedIndex);
        var patientIdx = Math.Max(0, PatientLangPicker.SelectedIndex);

        ProviderLanguageValueLabel.Text = LanguageCatalog.Options[providerIdx].Title;
        PatientLanguageValueLabel.Text = LanguageCatalog.Options[patientIdx].Title;
    }

    /// <summary>
    /// Zero sizes, seen before layout, are ignored. Landscape needs width strictly greater than
    /// height, so a square counts as portrait, and the accessibility flags pick the flipped
    /// variants. The state is applied on every call; the first call and orientation changes also
    /// record _isLandscape.
    /// </summary>
    private void ApplyLayoutState(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var landscape = width > height;
        var state = landscape
            ? (_a11y.FlipLandscapeSides ? "LandscapeFlipped" : "Landscape")
            : (_a11y.FlipPortraitSides ? "PortraitFlipped" : "Portrait");

        if (_layoutStateInitialized && _isLandscape == landscape)
        {
            VisualStateManager.GoToState(ConversationLayout, state);
            return;
        }

        _layoutStateInitialized = true;
        _isLandscape = landscape;

        VisualStateManager.GoToState(ConversationLayout, state);
    }

    /// <summary>
    /// The shown name is the trimmed profile name, else the identity name, else the role word.
    /// Shared and provider modes put it on the doctor label, and patient mode puts it on the
    /// patient label.
    /// </summary>
    private void ApplyParticipantNames()
    {
        var profile = _profileService.Load();
        var localName = (profile.DisplayName ?? string.Empty).Trim();
        var fallbackName = string.IsNullOrWhiteSpace(localName)
            ? _identity.DisplayName
            : localName;

        if (string.IsNullOrWhiteSpace(fallbackName))
        {
            fallbackName = EffectiveLocalRole() == SessionRole.Patient ? "Patient" : "Provider";
        }

        if (_sharedDeviceMode)
        {
            DoctorNameLabel.Text = fallbackName;
            PatientNameLabel.Text = "Patient";
            return;
        }

        if (EffectiveLocalRole() == SessionRole.Provider)
        {
            DoctorNameLabel.Text = fallbackName;
            PatientNameLabel.Text = "Patient";
            return;
        }

        if (EffectiveLocalRole() == SessionRole.Patient)
        {
            DoctorNameLabel.Text = "Provider";
            PatientNameLabel.Text = fallbackName;
            return;
        }

        DoctorNameLabel.Text = "Provider";
        PatientNameLabel.Text = "Patient";
    }

    /// <summary>
    /// Only visible buttons change. While a role is recording the background is left alone so the
    /// recording styling is kept, but opacity still follows microphone readiness.
    /// </summary>
    private void ApplyMicAvailabilityVisualState()
    {
        var disabled = Color.FromArgb("#9CA3AF");
        var enabled = Color.FromArgb("#111827");

        if (ProviderSpeakButton.IsVisible)
        {
            ProviderSpeakButton.Opacity = _microphoneReady ? 1.0 : 0.62;
            if (_recordingRole is null)
            {
                ProviderSpeakButton.BackgroundColor = _microphoneReady ? enabled : disabled;
            }
        }

        if (PatientSpeakButton.IsVisible)
        {
            PatientSpeakButton.Opacity = _microphoneReady ? 1.0 : 0.62;
            if (_recordingRole is null)
            {
                PatientSpeakButton.BackgroundColor = _microphoneReady ? enabled : disabled;
            }
        }
    }

    /// <summary>
    /// Shared mode has no remote partner, so the turn label is left as it is.
    /// </summary>
    private void UpdatePartnerConnectionStatus()
    {
        if (_sharedDeviceMode)
        {
            return;
        }

        if (_partnerConnected)
        {
            TurnStatusLabel.Text = $"{_partnerDisplayName} is connected ({_partnerLanguageTitle})";
            TurnStatusLabel.TextColor = Color.FromArgb("#22C55E");
        }
        else
        {
            TurnStatusLabel.Text = "Waiting for partner";
            TurnStatusLabel.TextColor = Color.FromArgb("#FACC15");
        }
    }

    /// <summary>
    /// An Unknown role is treated as Provider everywhere on this page.
    /// </summary>
    private SessionRole EffectiveLocalRole()
    {
        return _identity.Role == SessionRole.Unknown ? SessionRole.Provider : _identity.Role;
    }

    /// <summary>
    /// Checks the HTTP status code first, then the message for "401" or "Unauthorized", then
    /// recurses through InnerException, so a wrapped request failure is found at any depth.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        if (ex is HttpRequestException httpEx)
        {
            if (httpEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                return true;
            }

            if (httpEx.Message.Contains("401", StringComparison.Ordinal) ||
                httpEx.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return ex.InnerException is not null && IsUnauthorized(ex.InnerException);
    }

    private bool IsTokenExpired()
    {
        // Uses a 30-second margin, so a token that expires in 20 seconds already counts as
        // expired.
        return _identity.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30);
    }

    /// <summary>
    /// The flag is set before any await, so re-entrant calls, such as a realtime failure during the
    /// disconnect, return at once. The steps run in order: mark the status red, disconnect
    /// realtime, log, then alert and pop to root on the main thread.
    /// </summary>
    private async Task HandleAuthorizationExpiredAsync(string reason, Exception? ex = null)
    {
        if (_authExpiredHandled)
        {
            return;
        }

        _authExpiredHandled = true;

        StatusLabel.Text = "Session authorization expired. Rejoin session.";
        ConversationStatusDot.BackgroundColor = Color.FromArgb("#DC2626");
        ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#DC2626");

        await _realtime.DisconnectAsync(CancellationToken.None);

        if (ex is null)
        {
            await _log.LogErrorAsync("ConversationPage", "Realtime connection failed (authorization expired)", null, reason, _identity);
        }
        else
        {
            await _log.LogErrorAsync("ConversationPage", "Realtime connection failed (authorization expired)", ex, reason, _identity);
        }

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await DisplayAlert("Session Expired", "Your session token expired. Please join again.", "OK");
            await Navigation.PopToRootAsync();
        });
    }
}
