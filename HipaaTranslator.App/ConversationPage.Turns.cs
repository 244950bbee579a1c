using System.Text;
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.App;
using HipaaTranslator.App.UI.Icons;
using HipaaTranslator.Core.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Text.Json;
#if ANDROID
using Android.App;
using Android.Media;
using Android.OS;
using HipaaTranslator.App.Platforms.Android;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Android.Runtime;
using System.Threading.Tasks;

#endif

namespace HipaaTranslator.App;

/// <summary>
/// Main Conversation Page -
///
/// Voice-based translation experience between provider and patient.
/// Manages audio capture, turn-taking and speech playback.
/// </summary>
public partial class ConversationPage : ContentPage
{
    private static bool TryGetDeviceStatusPayload(string payloadJson, out DeviceStatusPayload? payload)
    {
        payload = null;
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            if (!doc.RootElement.TryGetProperty("Kind", out var kindElement))
            {
                return false;
            }

            var kind = kindElement.GetString();
            if (!string.Equals(kind, DeviceStatusEventKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var decoded = JsonSerializer.Deserialize<DeviceStatusPayload>(payloadJson);
            if (decoded is null)
            {
                return false;
            }

            payload = decoded;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private (string SourceLocale, string SourceLang, string TargetLang, string TargetLocale, bool SpeakOut) ResolveRoute(SessionRole role)
    {
        var provider = GetProvider();
        var patient = GetPatient();

        return role switch
        {
            SessionRole.Provider => (provider.locale, provider.lang, patient.lang, patient.locale, PatientSpeakOutToggle.IsToggled),
            SessionRole.Patient => (patient.locale, patient.lang, provider.lang, provider.locale, ProviderSpeakOutToggle.IsToggled),
            _ => (provider.locale, provider.lang, patient.lang, patient.locale, false)
        };
    }

    private (string SpeakText, string SpeakLocale) ResolveRowPlayback(UtterancePayload payload)
    {
        var isLocalSpeakerRow = !_sharedDeviceMode && payload.SpeakerRole == EffectiveLocalRole();
        if (isLocalSpeakerRow)
        {
            var sourceText = string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source;
            var sourceLocale = string.IsNullOrWhiteSpace(payload.SpeechLocale) ? MapLanguageToSpeechLocale(payload.SourceLang) : payload.SpeechLocale;
            return (sourceText, sourceLocale);
        }

        var translatedText = string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated;
        var translatedLocale = MapLanguageToSpeechLocale(payload.TargetLang);
        return (translatedText, translatedLocale);
    }

    private bool ShouldAutoPlayIncoming(UtterancePayload payload)
    {
        if (_sharedDeviceMode)
        {
            return false;
        }

        var localRole = EffectiveLocalRole();
        if (localRole != SessionRole.Provider && localRole != SessionRole.Patient)
        {
            return false;
        }

        return payload.SpeakerRole != EffectiveLocalRole();
    }

    private void PersistSessionMetrics(long seq, UtterancePayload payload)
    {
        var shouldCount = SessionMetricsStore.TryMarkProcessedEvent(_identity.SessionId, seq);
        if (!shouldCount)
        {
            return;
        }

        var tokenEstimate = EstimateTokens(payload.Canonical) + EstimateTokens(payload.Translated);
        SessionMetricsStore.AddEstimatedTokens(_identity.SessionId, tokenEstimate);
        SessionMetricsStore.AppendTranscript(_identity.SessionId, new SessionTranscriptSnapshot(
            Seq: seq,
            SpokeUtc: payload.SpokeUtc,
            SpeakerRole: payload.SpeakerRole.ToString(),
            SourceText: string.IsNullOrWhiteSpace(payload.Source) ? payload.Canonical : payload.Source,
            TranslatedText: string.IsNullOrWhiteSpace(payload.Translated) ? payload.Canonical : payload.Translated,
            SourceLanguage: payload.SourceLang,
            TargetLanguage: payload.TargetLang));
    }

    private void RefreshDeviceStatusLabels()
    {
        var (providerReady, providerLevel) = ResolveRoleDeviceStatus(SessionRole.Provider);
        var (patientReady, patientLevel) = ResolveRoleDeviceStatus(SessionRole.Patient);

        ProviderMicReadyIcon.Text = providerReady ? "mic" : "mic_off";
        ProviderMicReadyIcon.TextColor = providerReady ? Color.FromArgb("#16A34A") : Color.FromArgb("#9CA3AF");
        PatientMicReadyIcon.Text = patientReady ? "mic" : "mic_off";
        PatientMicReadyIcon.TextColor = patientReady ? Color.FromArgb("#16A34A") : Color.FromArgb("#9CA3AF");

        ApplyVolumeBarsForSide(
            providerLevel,
            ProviderVolBar1,
            ProviderVolBar2,
            ProviderVolBar3,
            ProviderVolBar4,
            ProviderVolBar5,
            ProviderVolBar6,
            ProviderVolBar7,
            ProviderVolBar8);

        ApplyVolumeBarsForSide(
            patientLevel,
            PatientVolBar1,
            PatientVolBar2,
            PatientVolBar3,
            PatientVolBar4,
            PatientVolBar5,
            PatientVolBar6,
            PatientVolBar7,
            PatientVolBar8);
    }

    private static int EstimateTokens(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return Math.Max(1, text.Trim().Length / 4);
    }

    private void ApplyAccessibilityPreferences()
    {
        SharedInfoPanel.HeightRequest = 34;
        SharedInfoPanel.MinimumHeightRequest = 34;
        RoleTitleLabel.FontSize = 10;
        TurnStatusLabel.FontSize = 9;
        StatusLabel.FontSize = 9;

        if (_a11y.LargerControls)
        {
            ProviderSpeakButton.WidthRequest = 64;
            ProviderSpeakButton.HeightRequest = 64;
            PatientSpeakButton.WidthRequest = 64;
            PatientSpeakButton.HeightRequest = 64;
            ProviderLanguageButton.WidthRequest = 40;
            ProviderLanguageButton.HeightRequest = 40;
            PatientLanguageButton.WidthRequest = 40;
            PatientLanguageButton.HeightRequest = 40;
        }

        if (_a11y.HighContrastPanels)
        {
            PatientConversationPanel.Background = Color.FromArgb("#EAF4FF");
            PatientConversationPanel.Stroke = Color.FromArgb("#8BBCE1");
            DoctorConversationPanel.Background = Color.FromArgb("#EAF8EE");
            DoctorConversationPanel.Stroke = Color.FromArgb("#8FC7A0");
        }
    }

    private void NotifyTurnAccessibility(bool turnAvailableNow)
    {
        if (_lastTurnAvailable.HasValue && _lastTurnAvailable.Value == turnAvailableNow)
        {
            return;
        }

        _lastTurnAvailable = turnAvailableNow;

        if (_a11y.ScreenReaderAnnouncements)
        {
            var announcement = TurnStatusLabel.Text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(announcement) && !string.Equals(_lastTurnAnnouncement, announcement, StringComparison.Ordinal))
            {
                _lastTurnAnnouncement = announcement;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Microsoft.Maui.Accessibility.SemanticScreenReader.Announce(announcement);
                });
            }
        }

        if (_a11y.HapticTurnAlerts)
        {
            try
            {
                Microsoft.Maui.Devices.Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(turnAvailableNow ? 55 : 35));
            }
            catch
            {
                // Haptics may be unavailable on some devices/simulators.
            }
        }
    }

    private void SetRecordingVisualState(SessionRole role, bool isRecording)
    {
        var icon = AppIcon.Microphone;
        if (role == SessionRole.Provider)
        {
            AppIconProvider.Apply(ProviderSpeakButton, icon, AppIconVariant.Filled);
            ProviderSpeakButton.BackgroundColor = isRecording ? Color.FromArgb("#16A34A") : Color.FromArgb("#111827");
        }
        else
        {
            AppIconProvider.Apply(PatientSpeakButton, icon, AppIconVariant.Filled);
            PatientSpeakButton.BackgroundColor = isRecording ? Color.FromArgb("#16A34A") : Color.FromArgb("#111827");
        }

        if (isRecording)
        {
            StartPulseAnimation(role);
        }
        else
        {
            StopPulseAnimation();
        }
    }

    private static string MapLanguageToSpeechLocale(string languageCode)
    {
        var match = LanguageCatalog.Options.FirstOrDefault(x => x.LangCode.Equals(languageCode, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match.SpeechLocale;
        }

        return languageCode.ToLowerInvariant() switch
        {
            "en" => "en-US",
            "es" => "es-MX",
            "fr" => "fr-FR",
            "ru" => "ru-RU",
            "ar" => "ar-SA",
            "zh-hans" => "zh-CN",
            _ => "en-US"
        };
    }

    private async void RowSpeakDoctor_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: TranscriptRow row })
        {
            return;
        }

        var (sourceLocale, _) = GetProvider();
        var text = string.IsNullOrWhiteSpace(row.Canonical) ? row.SpeakText : row.Canonical;
        _ = ShowPlaybackIndicatorAsync("Doctor playback");
        await SpeakRowAsync(text, sourceLocale);
    }

    private async void RowSpeakPatient_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: TranscriptRow row })
        {
            return;
        }

        var (targetLocale, _) = GetPatient();
        var text = string.IsNullOrWhiteSpace(row.Translated) ? row.Canonical : row.Translated;
        _ = ShowPlaybackIndicatorAsync("Patient playback");
        await SpeakRowAsync(text, targetLocale);
    }

    private async Task SpeakRowAsync(string text, string locale)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!_speakerReady)
        {
            await DisplayAlert("Speaker Unavailable", "No audio output is available on this device.", "OK");
            return;
        }

        try
        {
            var selectedTts = _profileService.Load().TextToSpeechPreference.ToString();
            await _log.LogInfoAsync(
                "ConversationPage",
                "Transcript row TTS requested",
                $"Preference={selectedTts}; Locale={locale}; TextLength={text.Length}",
                _identity);
            await _tts.SpeakAsync(text, locale);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Row TTS failed", ex, null, _identity);
            await _messages.ShowLoggedErrorAsync(this);
        }
    }

    private async void BackButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async Task SpeakClickedAsync(SessionRole role, string title)
    {
        if (!_microphoneReady)
        {
            await DisplayAlert("Microphone", "Mic is busy.", "OK");
            return;
        }

        if (_recordingRole == role)
        {
            StatusLabel.Text = $"Stopping {title.ToLowerInvariant()} recording...";
            _recordingCts?.Cancel();
            return;
        }

        if (_isWorking)
        {
            return;
        }

        try
        {
            var permissionGranted = await EnsureMicrophonePermissionAsync();
            if (!permissionGranted)
            {
                _microphoneReady = false;
                UpdateDeviceWarning();
                await DisplayAlert("Microphone Permission", "Microphone access is required and unavailable on this device.", "OK");
                return;
            }

            _microphoneReady = true;
            UpdateDeviceWarning();
            RefreshDeviceStatusLabels();
            await CaptureAndProcessAsync(role);
        }
        catch (OperationCanceledException)
        {
            StatusLabel.Text = $"{title} recording stopped.";
        }
        catch (MicrophoneUnavailableException ex)
        {
            StatusLabel.Text = "Mic unavailable";
            ConversationStatusDot.BackgroundColor = Color.FromArgb("#F59E0B");
            ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#F59E0B");
            await _log.LogErrorAsync("ConversationPage", $"{title} microphone unavailable", ex, $"Role={role}", _identity);
            await DisplayAlert("Microphone", "Mic is in use.", "OK");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed";
            ConversationStatusDot.BackgroundColor = Color.FromArgb("#DC2626");
            ConversationStatusDotLandscape.BackgroundColor = Color.FromArgb("#DC2626");
            await _log.LogErrorAsync("ConversationPage", $"{title} speak failed", ex, $"Role={role}", _identity);
            await _messages.ShowLoggedErrorAsync(this);
        }
    }

    private void ConfigureScreenByRole()
    {
        ApplyParticipantNames();
        var role = EffectiveLocalRole();
        ProviderLanguageButton.IsVisible = false;
        PatientLanguageButton.IsVisible = false;

        if (_sharedDeviceMode)
        {
            RoleTitleLabel.Text = "Shared Device Session";
            TurnStatusLabel.Text = "Provider and patient can speak one at a time.";
            ProviderSpeakButton.IsVisible = true;
            PatientSpeakButton.IsVisible = true;
            SourceLangLabel.Text = "Provider Source Language";
            TargetLangLabel.Text = "Patient Source Language";
            ProviderSpeakOutToggle.IsVisible = true;
            PatientSpeakOutToggle.IsVisible = true;
            ProviderSpeakOutLabel.IsVisible = false;
            PatientSpeakOutLabel.IsVisible = false;
            UpdateLanguagePickerAvailability();
            return;
        }

        RoleTitleLabel.Text = "2 Device Session";
        ProviderSpeakButton.IsVisible = role == SessionRole.Provider;
        PatientSpeakButton.IsVisible = role == SessionRole.Patient;
        SourceLangLabel.Text = "Your Source Language";
        TargetLangLabel.Text = "Listener Language";
        ProviderSpeakOutToggle.IsVisible = false;
        PatientSpeakOutToggle.IsVisible = false;
        ProviderSpeakOutLabel.IsVisible = false;
        PatientSpeakOutLabel.IsVisible = false;
        PatientContentRoot.Rotation = 0;

        if (role == SessionRole.Provider)
        {
            PatientConversationPanel.IsVisible = false;
            DoctorConversationPanel.IsVisible = true;
            Grid.SetRow(DoctorConversationPanel, 0);
            Grid.SetRowSpan(DoctorConversationPanel, 3);
            Grid.SetColumnSpan(DoctorConversationPanel, 3);
        }
        else
        {
            DoctorConversationPanel.IsVisible = false;
            PatientConversationPanel.IsVisible = true;
            Grid.SetRow(PatientConversationPanel, 0);
            Grid.SetRowSpan(PatientConversationPanel, 3);
            Grid.SetColumnSpan(PatientConversationPanel, 3);
        }

        UpdatePartnerConnectionStatus();
        UpdateLanguagePickerAvailability();
    }

    private void UpdateTurnAvailability()
    {
        if (_sharedDeviceMode)
        {
            if (_recordingRole.HasValue)
            {
                ProviderSpeakButton.IsVisible = true;
                PatientSpeakButton.IsVisible = true;
                ProviderSpeakButton.IsEnabled = _recordingRole == SessionRole.Provider;
                PatientSpeakButton.IsEnabled = _recordingRole == SessionRole.Patient;
                TurnStatusLabel.Text = "Participant is speaking.";
                NotifyTurnAccessibility(false);
                ApplyParticipantDimming(_recordingRole);
                RefreshDeviceStatusLabels();
                return;
            }

            ProviderSpeakButton.IsVisible = true;
            PatientSpeakButton.IsVisible = true;
            ProviderSpeakButton.IsEnabled = !_isWorking;
            PatientSpeakButton.IsEnabled = !_isWorking;
            TurnStatusLabel.Text = "Turn is available.";
            NotifyTurnAccessibility(true);
            ApplyParticipantDimming(null);
            ApplyMicAvailabilityVisualState();
            RefreshDeviceStatusLabels();
            return;
        }

        var localRole = EffectiveLocalRole();
        var speakerLock = _activeParticipantId.HasValue && _activeParticipantId.Value != _identity.ParticipantId;

        if (_recordingRole.HasValue)
        {
            ProviderSpeakButton.IsVisible = _sharedDeviceMode || EffectiveLocalRole() == SessionRole.Provider;
            PatientSpeakButton.IsVisible = _sharedDeviceMode || EffectiveLocalRole() == SessionRole.Patient;
            if (_sharedDeviceMode)
            {
                ProviderSpeakButton.IsVisible = _recordingRole == SessionRole.Provider;
                PatientSpeakButton.IsVisible = _recordingRole == SessionRole.Patient;
            }
            ProviderSpeakButton.IsEnabled = _recordingRole == SessionRole.Provider;
            PatientSpeakButton.IsEnabled = _recordingRole == SessionRole.Patient;
            TurnStatusLabel.Text = "Participant is speaking.";
            NotifyTurnAccessibility(false);
            ApplyParticipantDimming(_recordingRole);
            RefreshDeviceStatusLabels();
            return;
        }

        if (localRole == SessionRole.Provider)
        {
            ProviderSpeakButton.IsVisible = !speakerLock;
            ProviderSpeakButton.IsEnabled = !_isWorking && !speakerLock;
            PatientSpeakButton.IsVisible = false;
            PatientSpeakButton.IsEnabled = false;
        }
        else
        {
            ProviderSpeakButton.IsVisible = false;
            ProviderSpeakButton.IsEnabled = false;
            PatientSpeakButton.IsVisible = !speakerLock;
            PatientSpeakButton.IsEnabled = !_isWorking && !speakerLock;
        }

        TurnStatusLabel.Text = speakerLock ? "Participant is speaking." : "Your turn is available.";
        NotifyTurnAccessibility(!speakerLock);
        ApplyParticipantDimming(speakerLock ? (localRole == SessionRole.Provider ? SessionRole.Patient : SessionRole.Provider) : null);
        ApplyMicAvailabilityVisualState();
        UpdatePartnerConnectionStatus();
        RefreshDeviceStatusLabels();
    }

    private void ApplyParticipantDimming(SessionRole? activeRole)
    {
        // The resting panel colours follow the high-contrast preference.
        var highContrast = _a11y.HighContrastPanels;
        var patientBackground = Color.FromArgb(highContrast ? "#EAF4FF" : "#EAF5FF");
        var doctorStroke = Color.FromArgb(highContrast ? "#8FC7A0" : "#9DCFB0");
        var patientStroke = Color.FromArgb(highContrast ? "#8BBCE1" : "#9BC8E6");
        if (activeRole is null)
        {
            DoctorConversationPanel.Opacity = 1;
            PatientConversationPanel.Opacity = 1;
            DoctorControlsPanel.Opacity = 1;
            PatientControlsPanel.Opacity = 1;
            DoctorConversationPanel.Background = Color.FromArgb("#EAF8EE");
            PatientConversationPanel.Background = patientBackground;
            DoctorConversationPanel.Stroke = doctorStroke;
            PatientConversationPanel.Stroke = patientStroke;
            return;
        }

        var isProvider = activeRole.Value == SessionRole.Provider;
        DoctorConversationPanel.Opacity = isProvider ? 1.0 : 0.94;
        PatientConversationPanel.Opacity = isProvider ? 0.94 : 1.0;
        DoctorControlsPanel.Opacity = isProvider ? 1.0 : 0.58;
        PatientControlsPanel.Opacity = isProvider ? 0.58 : 1.0;
        DoctorConversationPanel.Background = Color.FromArgb("#EAF8EE");
        PatientConversationPanel.Background = patientBackground;
        DoctorConversationPanel.Stroke = isProvider ? Color.FromArgb("#62B98A") : doctorStroke;
        PatientConversationPanel.Stroke = isProvider ? patientStroke : Color.FromArgb("#5BA3D4");
    }

    private void StartPulseAnimation(SessionRole role)
    {
        if (_a11y.PulseStyle == PulseStyle.Off)
        {
            return;
        }

        StopPulseAnimation();
        _pulseAnimationCts = new CancellationTokenSource();
        _ = RunPulseAnimationAsync(role == SessionRole.Provider ? ProviderSpeakButton : PatientSpeakButton, _a11y.PulseStyle, _pulseAnimationCts.Token);
    }

    private void StopPulseAnimation()
    {
        _pulseAnimationCts?.Cancel();
        _pulseAnimationCts?.Dispose();
        _pulseAnimationCts = null;

        ProviderSpeakButton.Scale = 1.0;
        ProviderSpeakButton.Opacity = 1.0;
        ProviderSpeakButton.BackgroundColor = Color.FromArgb("#111827");

        PatientSpeakButton.Scale = 1.0;
        PatientSpeakButton.Opacity = 1.0;
        PatientSpeakButton.BackgroundColor = Color.FromArgb("#111827");
    }
}
