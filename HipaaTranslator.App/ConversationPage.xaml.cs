/*
 * Runs one side of an encrypted, translated conversation. It records speech for a role, translates
 * it through English, encrypts it and posts it as a session event, then pulls new events by
 * sequence number, decrypts them and sorts them into transcript rows, language-preference updates
 * or device-status updates. All three kinds are sent with event type "message" and are told apart
 * only by a Kind field inside the decrypted JSON. The first appearance connects the realtime
 * client and subscribes to events, and any navigation other than a push tears both down. Shared
 * state includes the last sequence number, per-role timestamps and the busy flag.
 */
using System.Net.Http.Json;
using System.Text.Json;
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.App.UI.Icons;
using Microsoft.Maui.Media;
using HipaaTranslator.Core.Services;

namespace HipaaTranslator.App;

public partial class ConversationPage : ContentPage
{
    /// <summary>
    /// Value of the Kind property that marks a decrypted payload as a language preference rather
    /// than an utterance; compared case-insensitively when parsing.
    /// </summary>
    private const string LanguagePreferenceEventKind = "language-preference";
    /// <summary>
    /// Kind value for device-status payloads, which carry microphone readiness and output volume
    /// for one role.
    /// </summary>
    private const string DeviceStatusEventKind = "device-status";

    /// <summary>
    /// Holds the identity with Host already rewritten to Provider, so every role check on this page
    /// sees Provider for a session host.
    /// </summary>
    private readonly SessionIdentity _identity;
    private readonly SessionApiClient _api;
    private readonly SessionRealtimeClient _realtime;
    private readonly IEncryptor _encryptor;
    private readonly ISpeechToTextService _stt;
    private readonly ITranslateService _translate;
    private readonly ITextToSpeechService _tts;
    private readonly UserProfileService _profileService;
    private readonly AccessibilityService _a11y;
    private readonly DeviceAudioStatusService _audioStatus;
    private readonly IAppLogService _log;
    private readonly IUserMessageService _messages;
    private readonly IServiceProvider _services;
    private readonly bool _sharedDeviceMode;
    /// <summary>
    /// Stays null unless the stored flow has its languages locked.
    /// </summary>
    private readonly string? _initialProviderLangCode;
    private readonly string? _initialPatientLangCode;
    /// <summary>
    /// Newest UpdatedUtc applied per role; an incoming language preference with an equal or older
    /// timestamp is ignored.
    /// </summary>
    private readonly Dictionary<SessionRole, DateTimeOffset> _latestLanguagePreferenceByRole = new();
    /// <summary>
    /// Last device status known for each role, whether it was published locally or received from
    /// the partner.
    /// </summary>
    private readonly Dictionary<SessionRole, DeviceStatusPayload> _deviceStatusByRole = new();
    /// <summary>
    /// Newest device-status timestamp per role, used the same way as the language-preference map so
    /// repeated or out-of-order status events are dropped.
    /// </summary>
    private readonly Dictionary<SessionRole, DateTimeOffset> _latestDeviceStatusByRole = new();

    /// <summary>
    /// Highest event sequence number seen so far; RefreshIncrementalAsync advances it for every
    /// returned event, including skipped and undecryptable ones.
    /// </summary>
    private long _lastSeq;
    /// <summary>
    /// Guards OnAppearing so returning from a pushed page does not subscribe or connect a second
    /// time; cleared again on teardown.
    /// </summary>
    private bool _started;
    private bool _isWorking;
    /// <summary>
    /// Ensures the key-mismatch banner and toast appear at most once for the page's lifetime,
    /// however many events fail to decrypt.
    /// </summary>
    private bool _keyWarningShown;
    /// <summary>
    /// While true, picker index changes made by code do not publish a language preference; the
    /// check happens synchronously at the start of the publish path.
    /// </summary>
    private bool _suppressLanguageSelectionEvents;
    private bool _microphoneReady;
    private bool _speakerReady;
    private bool _partnerConnected;
    private bool _authExpiredHandled;
    private bool _layoutStateInitialized;
    private bool _isLandscape;
    private bool? _lastTurnAvailable;
    private bool? _lastObservedMicReady;
    private int? _lastObservedVolumePercent;
    private string? _lastTurnAnnouncement;
    private string _partnerDisplayName = "Partner";
    private string _partnerLanguageTitle = "language not shared yet";
    private SessionRole? _recordingRole;
    private Guid? _activeParticipantId;
    private CancellationTokenSource? _recordingCts;
    private CancellationTokenSource? _pulseAnimationCts;
    private CancellationTokenSource? _deviceStatusMonitorCts;

    /// <summary>
    /// Mode and the locked languages come from what the setup page stored for this session.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ConversationPage(
        SessionIdentity identity,
        SessionFlowStore flowStore,
        SessionApiClient api,
        SessionRealtimeClient realtime,
        IEncryptor encryptor,
        ISpeechToTextService stt,
        ITranslateService translate,
        ITextToSpeechService tts,
        UserProfileService profileService,
        AccessibilityService a11y,
        DeviceAudioStatusService audioStatus,
        IAppLogService log,
        IUserMessageService messages,
        IServiceProvider services)
    {
        // Must run first, because every later step touches pickers and labels created by the XAML.
        InitializeComponent();
        // The session's host speaks as the provider.
        _identity = identity.Role == SessionRole.Host ? identity with { Role = SessionRole.Provider } : identity;
        _api = api;
        _realtime = realtime;
        _encryptor = encryptor;
        _stt = stt;
        _translate = translate;
        _tts = tts;
        _profileService = profileService;
        _a11y = a11y;
        _audioStatus = audioStatus;
        _log = log;
        _messages = messages;
        _services = services;

        // The original identity is passed here; the role rewrite does not change SessionId or
        // ParticipantId, so the lookup is the same either way.
        var flow = flowStore.Load(identity.SessionId, identity.ParticipantId, SessionMode.TwoDevice);
        _sharedDeviceMode = flow.Mode == SessionMode.SharedDevice;
        if (flow.LanguageLocked)
        {
            _initialProviderLangCode = flow.ProviderLanguage;
            _initialPatientLangCode = flow.PatientLanguage;
        }

        // Picker indexes line up with LanguageCatalog.Options, so GetProvider and GetPatient can
        // map a selected index straight back to an option.
        var titles = LanguageCatalog.Options.Select(o => o.Title).ToList();
        ProviderLangPicker.ItemsSource = titles;
        // The patient picker gets its own copy of the list rather than sharing the provider
        // picker's instance.
        PatientLangPicker.ItemsSource = titles.ToList();

        // Order matters: role configuration and preferred-language defaults must run before the
        // value labels are built from the pickers, and SetBusy(false) then brings every
        // busy-dependent control to its idle state.
        ApplyConversationIcons();
        ApplyAccessibilityPreferences();
        ConfigureScreenByRole();
        ApplyPreferredLanguageDefaults();
        UpdateLanguageValueLabels();
        SetBusy(false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started)
        {
            return;
        }

        _started = true;
        // Handlers are attached before connecting so that nothing raised during ConnectAsync or
        // the first fetch is missed.
        _realtime.OnParticipantConnected += Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected += Realtime_OnParticipantDisconnected;
        _realtime.OnEventNew += Realtime_OnEventNew;
        _realtime.OnTurnChanged += Realtime_OnTurnChanged;
        _profileService.ProfileChanged += ProfileService_ProfileChanged;

        await CheckAudioCapabilitiesAsync();
        // Checked before any network call so an already expired token goes straight to the expiry
        // handling instead of failing inside ConnectAsync.
        if (IsTokenExpired())
        {
            await HandleAuthorizationExpiredAsync("Access token expired before the conversation opened.");
            return;
        }

        try
        {
            await _realtime.ConnectAsync(_identity.AccessToken, CancellationToken.None);
            // First load reads from _lastSeq, which is 0 on a fresh page, taking at most 500
            // events without auto-playing them.
            await RefreshIncrementalAsync(_lastSeq, 500, CancellationToken.None);
            // Announces this device's language only after the backlog is applied, so the partner
            // learns it even when the partner joined first.
            await PublishDefaultLanguagePreferenceAsync(CancellationToken.None);
            StartDeviceStatusMonitor();
            StatusLabel.Text = "Ready";
        }
        catch (Exception ex) when (IsUnauthorized(ex))
        {
            await HandleAuthorizationExpiredAsync("Conversation start returned unauthorized.", ex);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Offline";
            await _log.LogErrorAsync("ConversationPage", "Conversation start failed", ex, null, _identity);
        }
    }

    /// <summary>
    /// A page pushed on top (settings) keeps the conversation running; leaving it stops everything.
    /// </summary>
    protected override async void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);
        // A push, such as opening settings, leaves the connection and handlers in place; a pop or
        // any other navigation continues into full teardown.
        if (args.NavigationType == NavigationType.Push || !_started)
        {
            return;
        }

        // Resetting the flag lets OnAppearing reconnect if this same page instance is shown again
        // later.
        _started = false;
        StopDeviceStatusMonitor();
        StopPulseAnimation();
        // Cancels an in-flight recognition, translation or upload; CaptureAndProcessAsync's
        // finally block then releases the turn and disposes the token source.
        _recordingCts?.Cancel();
        // Each unsubscription mirrors a subscription made in OnAppearing, so the singleton-style
        // clients stop calling into a page that is gone.
        _realtime.OnParticipantConnected -= Realtime_OnParticipantConnected;
        _realtime.OnParticipantDisconnected -= Realtime_OnParticipantDisconnected;
        _realtime.OnEventNew -= Realtime_OnEventNew;
        _realtime.OnTurnChanged -= Realtime_OnTurnChanged;
        _profileService.ProfileChanged -= ProfileService_ProfileChanged;
        try
        {
            await _realtime.DisconnectAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Realtime disconnect failed", ex, null, _identity);
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Runs on every size change; the landscape or portrait layout is chosen from the new width
        // and height.
        ApplyLayoutState(width, height);
    }

    private async void SettingsButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(_services.GetRequiredService<SettingsPage>());
    }

    /// <summary>
    /// Fetches events after afterSeq, decrypts each "message" event and routes it by payload kind.
    /// Language-preference and device-status payloads update state and produce no row; anything
    /// else is read as an utterance and appended to _rows. Per-event failures are logged and
    /// skipped so one bad event does not stop the batch.
    /// </summary>
    private async Task RefreshIncrementalAsync(long afterSeq, int take, CancellationToken ct, bool autoPlayIncoming = false)
    {
        // Remembered so the list scrolls to the bottom only when this call actually added a
        // transcript row.
        var initialRowCount = _rows.Count;
        var events = await _api.GetEventsAsync(_identity.SessionId, _identity.AccessToken, afterSeq, take, ct);
        if (events.Count == 0)
        {
            return;
        }

        foreach (var evt in events)
        {
            // Advanced before any filtering, so skipped, legacy or undecryptable events are never
            // fetched again on the next incremental call.
            _lastSeq = Math.Max(_lastSeq, evt.Seq);

            if (!string.Equals(evt.EventType, "message", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Key ids ending in ":v1" are logged and skipped without attempting decryption.
            if (evt.KeyId?.EndsWith(":v1", StringComparison.OrdinalIgnoreCase) == true)
            {
                await _log.LogInfoAsync("ConversationPage", "Skipped legacy encrypted event", $"Seq={evt.Seq}; KeyId={evt.KeyId}", _identity, ct);
                continue;
            }

            try
            {
                // Events missing any of the three required crypto fields are logged and skipped
                // rather than passed to the encryptor.
                if (string.IsNullOrWhiteSpace(evt.Ciphertext) || string.IsNullOrWhiteSpace(evt.Nonce) || string.IsNullOrWhiteSpace(evt.Algorithm))
                {
                    await _log.LogInfoAsync("ConversationPage", "Skipped malformed encrypted event", $"Seq={evt.Seq}; Missing ciphertext/nonce/algorithm", _identity, ct);
                    continue;
                }

                var plain = await _encryptor.DecryptAsync(
                    _identity.SessionId,
                    new EncryptedPayload(evt.Ciphertext, evt.Nonce, evt.Aad, evt.KeyId, evt.Algorithm),
                    ct);

                // Preference and status payloads are checked before the utterance fallback,
                // because all three share the "message" event type.
                if (TryGetLanguagePreferencePayload(plain, out var languagePreference))
                {
                    await ApplyLanguagePreferenceFromEventAsync(languagePreference, ct);
                    continue;
                }

                if (TryGetDeviceStatusPayload(plain, out var deviceStatus))
                {
                    await ApplyDeviceStatusFromEventAsync(deviceStatus, ct);
                    continue;
                }

                var payload = JsonSerializer.Deserialize<UtterancePayload>(plain);
                if (payload is null)
                {
                    continue;
                }

                // Header reads like "Provider - 3:45 PM"; the "t" format takes the short time from
                // the device culture after converting SpokeUtc to local time.
                var header = $"{payload.SpeakerRole} - {payload.SpokeUtc.LocalDateTime:t}";
                var (playbackText, playbackLocale) = ResolveRowPlayback(payload);
                var row = new TranscriptRow(
                    header,
                    payload.Canonical,
                    payload.Translated,
                    payload.Source,
                    playbackText,
                    playbackLocale);
                _rows.Add(row);
                // Metrics are recorded per utterance together with its sequence number, not for
                // preference or status events.
                PersistSessionMetrics(evt.Seq, payload);

                // Speaking happens inline, so later events in the batch wait until playback
                // finishes.
                if (autoPlayIncoming && ShouldAutoPlayIncoming(payload))
                {
                    await _tts.SpeakAsync(playbackText, playbackLocale, ct);
                }
            }
            catch (SessionKeyMismatchException ex)
            {
                // The diagnostic records only lengths and identifiers, never ciphertext, nonce or
                // AAD content.
                var diagnostic =
                    $"Seq={evt.Seq}; EventType={evt.EventType}; Algorithm={evt.Algorithm}; KeyId={evt.KeyId ?? "<null>"}; AadLength={evt.Aad?.Length ?? 0}; CiphertextLength={evt.Ciphertext?.Length ?? 0}; NonceLength={evt.Nonce?.Length ?? 0}";
                await _log.LogErrorAsync(
                    "ConversationPage",
                    "Session key mismatch while decrypting event",
                    ex,
                    diagnostic,
                    _identity);

                if (!_keyWarningShown)
                {
                    _keyWarningShown = true;
                    KeyWarningFrame.IsVisible = true;
                    await ShowToastAsync("Unable to decrypt one or more messages.");
                }
            }
            catch (LegacySessionPayloadException)
            {
                await _log.LogInfoAsync("ConversationPage", "Skipped legacy encrypted event", $"Seq={evt.Seq}; KeyId={evt.KeyId}", _identity, ct);
            }
        }

        // The lists are cleared and then given a fresh snapshot in a second queued action, which
        // forces both to rebind; the snapshot copy keeps later changes to _rows from altering what
        // is bound.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TranscriptList.ItemsSource = null;
            PatientTranscriptList.ItemsSource = null;
        });

        MainThread.BeginInvokeOnMainThread(() =>
        {
            var snapshot = _rows.ToList();
            TranscriptList.ItemsSource = snapshot;
            PatientTranscriptList.ItemsSource = snapshot;

            // The count check uses _rows as it stands when the queued action runs, compared with
            // the count captured at the start.
            if (_rows.Count > initialRowCount)
            {
                ScrollTranscriptListsToBottom(snapshot.Count);
            }
        });
    }

    private (string locale, string lang) GetProvider()
    {
        // SelectedIndex is -1 when nothing is selected; clamping to 0 falls back to the first
        // catalog option instead of failing the index lookup.
        var index = Math.Max(0, ProviderLangPicker.SelectedIndex);
        var option = LanguageCatalog.Options[index];
        return (option.SpeechLocale, option.LangCode);
    }

    private (string locale, string lang) GetPatient()
    {
        var index = Math.Max(0, PatientLangPicker.SelectedIndex);
        var option = LanguageCatalog.Options[index];
        return (option.SpeechLocale, option.LangCode);
    }

    private void ProviderLangPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        UpdateLanguageValueLabels();
        // Fire-and-forget: the safe wrapper catches and logs failures, so nothing escapes into the
        // event handler.
        _ = SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole.Provider, CancellationToken.None);
    }

    private void PatientLangPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        UpdateLanguageValueLabels();
        _ = SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole.Patient, CancellationToken.None);
    }

    private void ProfileService_ProfileChanged(object? sender, UserProfile profile)
    {
        // Profile change events may come from any thread, so all picker and label work is
        // marshalled to the main thread.
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ApplyParticipantNames();
            // In shared-device mode both pickers belong to this device, so a profile change only
            // refreshes names and never moves a language.
            if (_sharedDeviceMode)
            {
                return;
            }

            var preferredIndex = LanguageCatalog.GetIndexByLangCode(profile.PreferredLanguageCode);
            var localRole = EffectiveLocalRole();
            // Suppressing the picker events avoids a second, duplicate publish from the
            // SelectedIndexChanged handlers; the explicit publish below sends exactly one
            // preference update.
            _suppressLanguageSelectionEvents = true;
            try
            {
                if (localRole == SessionRole.Provider)
                {
                    ProviderLangPicker.SelectedIndex = preferredIndex;
                }
                else if (localRole == SessionRole.Patient)
                {
                    PatientLangPicker.SelectedIndex = preferredIndex;
                }
            }
            finally
            {
                _suppressLanguageSelectionEvents = false;
            }

            // Roles other than Provider and Patient have no picker of their own, so nothing is
            // published for them.
            if (localRole is SessionRole.Provider or SessionRole.Patient)
            {
                await PublishRoleLanguagePreferenceAsync(localRole, CancellationToken.None);
            }
        });
    }

    private async void ProviderSpeak_Clicked(object? sender, EventArgs e)
    {
        await SpeakClickedAsync(SessionRole.Provider, "Provider");
    }

    private async void PatientSpeak_Clicked(object? sender, EventArgs e)
    {
        await SpeakClickedAsync(SessionRole.Patient, "Patient");
    }

    private async void ProviderLanguageButton_Clicked(object? sender, EventArgs e)
    {
        // In two-device mode only the local role's button works; in shared-device mode, both do.
        // Both are blocked while busy.
        if (_isWorking || (!_sharedDeviceMode && EffectiveLocalRole() != SessionRole.Provider))
        {
            return;
        }

        var choice = await DisplayActionSheet(
            "Select Doctor Language",
            "Cancel",
            null,
            LanguageCatalog.Options.Select(o => o.Title).ToArray());

        if (choice is null or "Cancel")
        {
            return;
        }

        // Maps the chosen title back to its catalog index, taking the first match; -1 means no
        // title matched and the selection is left unchanged.
        var idx = LanguageCatalog.Options.Select((o, i) => new { o.Title, Index = i }).FirstOrDefault(x => x.Title == choice)?.Index ?? -1;
        if (idx >= 0)
        {
            // Setting the index raises SelectedIndexChanged, which refreshes the labels and
            // publishes the preference when this is the local role.
            ProviderLangPicker.SelectedIndex = idx;
        }
    }

    private async void PatientLanguageButton_Clicked(object? sender, EventArgs e)
    {
        if (_isWorking || (!_sharedDeviceMode && EffectiveLocalRole() != SessionRole.Patient))
        {
            return;
        }

        var choice = await DisplayActionSheet(
            "Select Patient Language",
            "Cancel",
            null,
            LanguageCatalog.Options.Select(o => o.Title).ToArray());

        if (choice is null or "Cancel")
        {
            return;
        }

        var idx = LanguageCatalog.Options.Select((o, i) => new { o.Title, Index = i }).FirstOrDefault(x => x.Title == choice)?.Index ?? -1;
        if (idx >= 0)
        {
            PatientLangPicker.SelectedIndex = idx;
        }
    }

    private void ApplyConversationIcons()
    {
        AppIconProvider.Apply(ProviderSpeakButton, AppIcon.Microphone, AppIconVariant.Filled);
        AppIconProvider.Apply(PatientSpeakButton, AppIcon.Microphone, AppIconVariant.Filled);
        AppIconProvider.Apply(ProviderLanguageButton, AppIcon.Language, AppIconVariant.Regular);
        AppIconProvider.Apply(PatientLanguageButton, AppIcon.Language, AppIconVariant.Regular);
    }

    private async Task<bool> EnsureMicrophonePermissionAsync()
    {
        // Asks the user only when the current status is not already granted.
        var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
        if (status == PermissionStatus.Granted)
        {
            return true;
        }

        status = await Permissions.RequestAsync<Permissions.Microphone>();
        return status == PermissionStatus.Granted;
    }

    private async Task<bool> CheckSpeakerAvailabilityAsync()
    {
        try
        {
            // Speaker readiness counts as available when the platform reports at least one speech
            // locale; any exception is treated as unavailable.
            var locales = await TextToSpeech.Default.GetLocalesAsync();
            return locales.Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Busy is always cleared in finally, so an exception from action still re-enables the controls
    /// before it propagates to the caller.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        SetBusy(true);
        try
        {
            await action();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isWorking = isBusy;
        // The indicators stay in the layout and are hidden through opacity, so their space does
        // not change between busy and idle.
        WorkingIndicator.IsVisible = true;
        WorkingIndicator.IsRunning = isBusy;
        WorkingIndicator.Opacity = isBusy ? 1 : 0;
        WorkingIndicatorLandscape.IsVisible = true;
        WorkingIndicatorLandscape.IsRunning = isBusy;
        WorkingIndicatorLandscape.Opacity = isBusy ? 1 : 0;
        // Amber while busy and green when idle, applied to both the portrait and landscape status
        // dots.
        ConversationStatusDot.BackgroundColor = isBusy ? Color.FromArgb("#F59E0B") : Color.FromArgb("#16A34A");
        ConversationStatusDotLandscape.BackgroundColor = isBusy ? Color.FromArgb("#F59E0B") : Color.FromArgb("#16A34A");
        ProviderSpeakOutToggle.IsEnabled = !isBusy;
        PatientSpeakOutToggle.IsEnabled = !isBusy;
        // Every busy change also refreshes picker availability, turn availability and device
        // status labels, so these stay in step with _isWorking.
        UpdateLanguagePickerAvailability();
        UpdateTurnAvailability();
        RefreshDeviceStatusLabels();
    }

    private void UpdateLanguagePickerAvailability()
    {
        // Keep participant-facing language selectors effectively read-only in all modes.
        // Use profile settings to change your own default language.
        ProviderLangPicker.IsEnabled = false;
        // Both pickers stay disabled whatever the mode or busy state; the language buttons are the
        // way to change the selection.
        PatientLangPicker.IsEnabled = false;
        ProviderLangPicker.Opacity = 0.72;
        PatientLangPicker.Opacity = 0.72;
    }

    /// <summary>
    /// Records one utterance for the given role inside a busy scope. It takes the shared speaking
    /// turn, recognizes speech, translates it to English as the canonical text and from there to
    /// the other side's language, encrypts the JSON, posts it, notifies the partner and refreshes
    /// the transcript. Errors such as empty speech propagate out of RunBusyAsync to the caller.
    /// </summary>
    private async Task CaptureAndProcessAsync(SessionRole role)
    {
        await RunBusyAsync(async () =>
        {
            if (!_sharedDeviceMode && EffectiveLocalRole() != role)
            {
                StatusLabel.Text = "You can only speak using your assigned role.";
                return;
            }

            // The early returns above and here happen before the try block, so EndSpeakingAsync is
            // only called once the turn was actually granted.
            var canSpeak = await _realtime.BeginSpeakingAsync(CancellationToken.None);
            if (!canSpeak)
            {
                StatusLabel.Text = "Other participant is speaking. Wait for your turn.";
                return;
            }

            // Stored in a field so OnNavigatingFrom can cancel the recording; disposed and cleared
            // in the finally block.
            _recordingCts = new CancellationTokenSource();
            _recordingRole = role;
            SetRecordingVisualState(role, true);
            UpdateTurnAvailability();

            try
            {
                var (myLocale, myLang, otherLang, otherLocale, speakOut) = ResolveRoute(role);
                StatusLabel.Text = $"Listening to {role.ToString().ToLowerInvariant()}...";

                var sttResult = await _stt.RecognizeOnceAsync(myLocale, _recordingCts.Token);
                var sourceText = sttResult.Text.Trim();
                if (string.IsNullOrWhiteSpace(sourceText))
                {
                    throw new InvalidOperationException("No speech was captured. Please try again.");
                }

                // English is the pivot: a Spanish speaker's text is translated es to en here, and
                // when the listener is English the second step is skipped. An English-to-English
                // exchange makes no translation calls at all.
                string canonical = myLang.Equals("en", StringComparison.OrdinalIgnoreCase)
                    ? sourceText
                    : (await _translate.TranslateAsync(sourceText, myLang, "en", _recordingCts.Token)).TranslatedText;

                // An empty translation falls back to the previous stage's text, so the payload
                // never carries an empty canonical or translated string.
                canonical = string.IsNullOrWhiteSpace(canonical) ? sourceText : canonical;

                string translated = otherLang.Equals("en", StringComparison.OrdinalIgnoreCase)
                    ? canonical
                    : (await _translate.TranslateAsync(canonical, "en", otherLang, _recordingCts.Token)).TranslatedText;

                translated = string.IsNullOrWhiteSpace(translated) ? canonical : translated;

                // The estimate counts the source once and the canonical and translated texts once
                // each; it only feeds the billing log below.
                var sourceTokens = EstimateTokens(sourceText);
                var translatedTokens = EstimateTokens(canonical) + EstimateTokens(translated);
                var estimatedTotal = sourceTokens + translatedTokens;

                var payload = new UtterancePayload(canonical, translated, sourceText, myLang, otherLang, myLocale, role, DateTimeOffset.UtcNow);
                var plainJson = JsonSerializer.Serialize(payload);
                // The AAD binds the ciphertext to the session, role and send time; the encryptor's
                // returned Aad is what is posted, and RefreshIncrementalAsync hands it back to
                // DecryptAsync.
                var aad = $"session={_identity.SessionId:D}|role={role}|utc={DateTimeOffset.UtcNow:O}";

                var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, plainJson, aad, _recordingCts.Token);
                var seq = await _api.AddEventAsync(
                    _identity.SessionId,
                    _identity.AccessToken,
                    new SessionEventRequest(
                        encrypted.Ciphertext,
                        encrypted.Nonce,
                        encrypted.Aad,
                        encrypted.KeyId,
                        encrypted.Algorithm,
                        "message",
                        role),
                    _recordingCts.Token);

                // Sends the new sequence number over realtime so the partner device fetches it
                // without polling.
                await _realtime.NotifyNewEventAsync(seq, _recordingCts.Token);

                // Pulls the just-posted event back through the normal decrypt path, so the
                // speaker's own row appears exactly the way the partner sees it.
                await RefreshIncrementalAsync(_lastSeq, 500, _recordingCts.Token);

                await _log.LogInfoAsync(
                    "Billing",
                    "AI usage estimate",
                    $"SessionId={_identity.SessionId:D}; ParticipantId={_identity.ParticipantId:D}; Role={role}; SourceChars={sourceText.Length}; CanonicalChars={canonical.Length}; TranslatedChars={translated.Length}; EstimatedTokens={estimatedTotal}; Seq={seq}",
                    _identity,
                    _recordingCts.Token);

                // Local playback happens only in shared-device mode, where both people hear the
                // same device; in two-device mode the translated text reaches the partner as an
                // event.
                if (_sharedDeviceMode && speakOut)
                {
                    var profile = _profileService.Load();
                    await _log.LogInfoAsync("ConversationPage", "TTS playback requested", $"Preference={profile.TextToSpeechPreference}; Role={role}; Locale={otherLocale}; TextLength={translated.Length}", _identity, _recordingCts.Token);
                    await _tts.SpeakAsync(translated, otherLocale, _recordingCts.Token);
                }

                StatusLabel.Text = "Ready";
            }
            finally
            {
                // Runs on success, failure and cancellation alike, releasing the turn and the
                // recording visuals; it uses CancellationToken.None so a cancelled recording still
                // gives the turn back.
                await _realtime.EndSpeakingAsync(CancellationToken.None);
                _recordingRole = null;
                SetRecordingVisualState(role, false);
                _recordingCts?.Dispose();
                _recordingCts = null;
                UpdateTurnAvailability();
            }
        });
    }

    private async Task PublishDefaultLanguagePreferenceAsync(CancellationToken ct)
    {
        // Shared-device mode has no partner device to inform, so nothing is published.
        if (_sharedDeviceMode)
        {
            return;
        }

        var role = EffectiveLocalRole();
        if (role is SessionRole.Provider or SessionRole.Patient)
        {
            await PublishRoleLanguagePreferenceAsync(EffectiveLocalRole(), ct);
        }
    }

    private async Task PublishRoleLanguagePreferenceIfApplicableAsync(SessionRole role, CancellationToken ct)
    {
        // Skips publishing while code, not the user, is setting the picker, and in shared-device
        // mode.
        if (_suppressLanguageSelectionEvents || _sharedDeviceMode)
        {
            return;
        }

        // A device only announces its own role's language; a picker change for the partner's role
        // is never sent back out.
        if (EffectiveLocalRole() != role)
        {
            return;
        }

        await PublishRoleLanguagePreferenceAsync(role, ct);
    }

    /// <summary>
    /// Catches every failure so fire-and-forget callers never raise an unobserved exception; the
    /// user only sees a short status message.
    /// </summary>
    private async Task SafePublishRoleLanguagePreferenceIfApplicableAsync(SessionRole role, CancellationToken ct)
    {
        try
        {
            await PublishRoleLanguagePreferenceIfApplicableAsync(role, ct);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Language preference publish failed", ex, $"Role={role}", _identity, ct);
            StatusLabel.Text = "Language update failed.";
        }
    }

    private async Task PublishRoleLanguagePreferenceAsync(SessionRole role, CancellationToken ct)
    {
        // Reads the current picker selection, so the picker must already hold the new index before
        // this is called.
        var selected = role == SessionRole.Provider ? GetProvider() : GetPatient();
        var payload = new LanguagePreferencePayload(
            LanguagePreferenceEventKind,
            role,
            selected.lang,
            selected.locale,
            DateTimeOffset.UtcNow);

        var plainJson = JsonSerializer.Serialize(payload);
        // The AAD adds the payload type to the session, role and time, keeping preference
        // ciphertext distinct from utterance AAD.
        var aad = $"session={_identity.SessionId:D}|type={LanguagePreferenceEventKind}|role={role}|utc={DateTimeOffset.UtcNow:O}";
        var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, plainJson, aad, ct);

        var seq = await _api.AddEventAsync(
            _identity.SessionId,
            _identity.AccessToken,
            new SessionEventRequest(
                encrypted.Ciphertext,
                encrypted.Nonce,
                encrypted.Aad,
                encrypted.KeyId,
                encrypted.Algorithm,
                "message",
                role),
            ct);

        await _realtime.NotifyNewEventAsync(seq, ct);
        await _log.LogInfoAsync(
            "ConversationPage",
            "Language preference broadcast",
            $"Role={role}; Lang={selected.lang}; Locale={selected.locale}; Seq={seq}",
            _identity,
            ct);
    }

    /// <summary>
    /// Applies a partner's or echoed language choice to the matching picker with publishing
    /// suppressed, so receiving a preference never triggers a new broadcast. Updates with an equal
    /// or older timestamp than the last one applied for that role are ignored.
    /// </summary>
    private async Task ApplyLanguagePreferenceFromEventAsync(LanguagePreferencePayload payload, CancellationToken ct)
    {
        if (payload.Role is not (SessionRole.Provider or SessionRole.Patient))
        {
            return;
        }

        // Equal timestamps count as already applied; for example, a stored 10:00:05 makes an
        // incoming 10:00:05 a no-op.
        if (_latestLanguagePreferenceByRole.TryGetValue(payload.Role, out var latest) && latest >= payload.UpdatedUtc)
        {
            return;
        }

        var index = LanguageCatalog.GetIndexByLangCode(payload.LanguageCode);
        _suppressLanguageSelectionEvents = true;
        try
        {
            if (payload.Role == SessionRole.Provider)
            {
                ProviderLangPicker.SelectedIndex = index;
            }
            else
            {
                PatientLangPicker.SelectedIndex = index;
            }
        }
        finally
        {
            _suppressLanguageSelectionEvents = false;
        }

        // Recorded only after the picker update, so the timestamp marks what the picker actually
        // shows.
        _latestLanguagePreferenceByRole[payload.Role] = payload.UpdatedUtc;
        UpdateLanguageValueLabels();

        // In two-device mode, a preference for the other role also becomes the partner language
        // text in the connection status.
        if (!_sharedDeviceMode && payload.Role != EffectiveLocalRole())
        {
            _partnerLanguageTitle = LanguageCatalog.Options[index].Title;
            UpdatePartnerConnectionStatus();
        }

        await _log.LogInfoAsync(
            "ConversationPage",
            "Language preference applied from participant",
            $"Role={payload.Role}; Lang={payload.LanguageCode}; Locale={payload.SpeechLocale}; UpdatedUtc={payload.UpdatedUtc:O}",
            _identity,
            ct);
    }

    /// <summary>
    /// Returns true only when the JSON has a Kind property equal to the language-preference kind,
    /// ignoring case, and deserializes with a non-blank LanguageCode. Invalid JSON, a non-string
    /// Kind or a failed deserialization return false, so the caller falls through to its other
    /// checks.
    /// </summary>
    private static bool TryGetLanguagePreferencePayload(string payloadJson, out LanguagePreferencePayload payload)
    {
        payload = null!;

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            // The property name lookup is case-sensitive; only the Kind value is compared ignoring
            // case.
            if (!document.RootElement.TryGetProperty("Kind", out var kindElement))
            {
                return false;
            }

            if (!string.Equals(kindElement.GetString(), LanguagePreferenceEventKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var parsed = JsonSerializer.Deserialize<LanguagePreferencePayload>(payloadJson);
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.LanguageCode))
            {
                return false;
            }

            payload = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Swallows and logs publish failures so a periodic or fire-and-forget caller is never
    /// interrupted by one failed send.
    /// </summary>
    private async Task SafePublishDeviceStatusAsync(CancellationToken ct)
    {
        try
        {
            await PublishDeviceStatusAsync(ct);
        }
        catch (Exception ex)
        {
            await _log.LogErrorAsync("ConversationPage", "Device status publish failed", ex, null, _identity, ct);
        }
    }

    /// <summary>
    /// Sends this device's microphone readiness and output volume for its own role. The status is
    /// stored locally before the network calls, so the local labels update even if the send fails.
    /// </summary>
    private async Task PublishDeviceStatusAsync(CancellationToken ct)
    {
        if (_sharedDeviceMode)
        {
            return;
        }

        var localRole = EffectiveLocalRole();
        if (localRole is not (SessionRole.Provider or SessionRole.Patient))
        {
            return;
        }

        var outputVolume = _audioStatus.GetOutputVolumePercent();
        var payload = new DeviceStatusPayload(
            DeviceStatusEventKind,
            EffectiveLocalRole(),
            _microphoneReady,
            outputVolume,
            DateTimeOffset.UtcNow);

        _deviceStatusByRole[payload.Role] = payload;
        // Stamping the timestamp here means this device's own event, once fetched back with the
        // same UpdatedUtc, is dropped by ApplyDeviceStatusFromEventAsync.
        _latestDeviceStatusByRole[payload.Role] = payload.UpdatedUtc;
        RefreshDeviceStatusLabels();

        var plainJson = JsonSerializer.Serialize(payload);
        var aad = $"session={_identity.SessionId:D}|type={DeviceStatusEventKind}|role={payload.Role}|utc={DateTimeOffset.UtcNow:O}";
        var encrypted = await _encryptor.EncryptAsync(_identity.SessionId, plainJson, aad, ct);

        var seq = await _api.AddEventAsync(
            _identity.SessionId,
            _identity.AccessToken,
            new SessionEventRequest(
                encrypted.Ciphertext,
                encrypted.Nonce,
                encrypted.Aad,
                encrypted.KeyId,
                encrypted.Algorithm,
                "message",
                payload.Role),
            ct);

        await _realtime.NotifyNewEventAsync(seq, ct);
    }

    /// <summary>
    /// Keeps the newest status per role and refreshes the labels; stale or repeated events are
    /// ignored. It finishes synchronously and returns a completed task to fit the awaited call in
    /// RefreshIncrementalAsync.
    /// </summary>
    private Task ApplyDeviceStatusFromEventAsync(DeviceStatusPayload payload, CancellationToken ct)
    {
        if (payload.Role is not (SessionRole.Provider or SessionRole.Patient))
        {
            return Task.CompletedTask;
        }

        // Uses the same rule as language preferences: a timestamp equal to or older than the
        // stored one is treated as already seen.
        if (_latestDeviceStatusByRole.TryGetValue(payload.Role, out var latest) && latest >= payload.UpdatedUtc)
        {
            return Task.CompletedTask;
        }

        _latestDeviceStatusByRole[payload.Role] = payload.UpdatedUtc;
        _deviceStatusByRole[payload.Role] = payload;
        RefreshDeviceStatusLabels();
        return Task.CompletedTask;
    }
}
