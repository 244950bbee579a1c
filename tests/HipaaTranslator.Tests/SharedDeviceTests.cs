/*
 * Drives one in-process device through shared-device conversations against a fresh test server,
 * checking transcripts, spoken output and stored session data. Each test first calls
 * OpenSharedConversationAsync, which starts the device, begins a single-device session with an
 * English provider and a Spanish patient, and returns once the conversation page reports Ready.
 * The tests then send host commands such as say, tap, toggle and row, and read results either from
 * the device's output text or from its screen dump. The server and each device are disposed when
 * their test or using block ends.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using Microsoft.Maui.Controls;

namespace HipaaTranslator.Tests;

public sealed class SharedDeviceTests
{
    [Fact]
    public async Task Turn_shows_both_languages_in_both_lists_speaks_to_the_listener_and_is_stored()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await OpenSharedConversationAsync(server);

        // The phrase given to say is what the microphone recognises for the provider turn that the
        // tap on the next line starts.
        device.Host.Execute("say Where does it hurt");
        // Returns the device output up to the speech-completion line, so the line spoken to the
        // patient can be checked.
        var said = await device.DoAsync("Azure TTS completed", "tap ProviderSpeakButton");
        // The translated text carries the target code prefix and is spoken in the patient's es-MX
        // voice, not the provider's.
        Assert.Contains("[azure speech es-MX es-MX-DaliaNeural] [es] Where does it hurt", said);
        // A row shows the source, then the translation; the same row text is expected once in each
        // of the two lists.
        var row = "label: Where does it hurt | label: [es] Where does it hurt";
        // Waits for the patient-side list to hold exactly one row before the screen is read.
        await device.WaitUntilAsync(() => device.Element<CollectionView>("PatientTranscriptList").ItemsSource is IList<App.TranscriptRow> { Count: 1 });
        var screen = device.Show();
        Assert.Contains("list TranscriptList: 1 row(s)", screen);
        // Splitting on the row text gives one more piece than there are occurrences, so 3 pieces
        // means the row appears exactly twice, once per list.
        Assert.Equal(2, screen.Split(row).Length - 1);

        // Metrics are keyed by the session id from the identity saved at session start.
        var sessionId = (await device.Service<SessionAuthStore>().LoadAsync())!.SessionId;
        // A translated turn must add a positive token estimate.
        Assert.True(SessionMetricsStore.GetEstimatedTokens(sessionId) > 0);
        // Exactly one stored turn, under the provider role, with source and translation.
        Assert.Equal(("Provider", "Where does it hurt", "[es] Where does it hurt"),
            SessionMetricsStore.GetTranscript(sessionId).Select(t => (t.SpeakerRole, t.SourceText, t.TranslatedText)).Single());

        // The patient answers; the provider's speak-out switch is off, so nothing is said.
        device.Host.Execute("toggle ProviderSpeakOutToggle");
        device.Host.Execute("say Me duele la rodilla");
        // Text written before this point is ignored by the speech check below.
        var mark = device.Output.Mark();
        // The usage-estimate line marks the end of the turn; no speech completion is awaited
        // because none should come.
        await device.DoAsync("AI usage estimate", "tap PatientSpeakButton");
        await device.WaitUntilAsync(() => device.Element<CollectionView>("TranscriptList").ItemsSource is IList<App.TranscriptRow> { Count: 2 });
        // The reply is translated back with the [en] prefix.
        Assert.Contains("label: Me duele la rodilla | label: [en] Me duele la rodilla", device.Show());
        // Slicing from the mark skips the speech output of the provider's earlier turn.
        Assert.DoesNotContain("azure speech", device.Output.ToString()[mark..]);
    }

    [Fact]
    public async Task Row_speak_buttons_replay_in_each_sides_locale()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await OpenSharedConversationAsync(server);
        // With the patient's speak-out off, the provider's turn is not spoken automatically, so
        // the speech checked below comes only from the row buttons.
        device.Host.Execute("toggle PatientSpeakOutToggle");
        device.Host.Execute("say Take this twice a day");
        await device.DoAsync("AI usage estimate", "tap ProviderSpeakButton");
        await device.WaitUntilAsync(() => device.Element<CollectionView>("TranscriptList").ItemsSource is IList<App.TranscriptRow> { Count: 1 });

        // The doctor button on the provider list replays the source text in the en-US voice,
        // without the translation prefix.
        var doctor = await device.DoAsync("Azure TTS completed", "row TranscriptList 0 RowSpeakDoctorButton");
        Assert.Contains("[azure speech en-US en-US-JennyNeural] Take this twice a day", doctor);
        // The patient button on the patient list replays the translated text in the es-MX voice.
        var patient = await device.DoAsync("Azure TTS completed", "row PatientTranscriptList 0 RowSpeakPatientButton");
        Assert.Contains("[azure speech es-MX es-MX-DaliaNeural] [es] Take this twice a day", patient);
    }

    [Fact]
    public async Task Blank_speech_missing_microphone_and_missing_speaker_show_the_pages_messages()
    {
        await using var server = await TestServer.StartAsync();
        using (var device = await OpenSharedConversationAsync(server))
        {
            // say with no phrase gives blank recognised speech, which the page reports as a logged
            // error and a Failed status.
            device.Host.Execute("say");
            await device.DoAsync("ALERT: Error - Error occured and has been logged", "tap ProviderSpeakButton");
            Assert.Equal("Failed", await device.Text("StatusLabel"));
        }

        // Without a microphone, the page warns as soon as it opens, and a speak tap raises the
        // busy-mic alert instead of capturing.
        using (var device = await OpenSharedConversationAsync(server, mic: false))
        {
            Assert.Equal("Microphone unavailable. This screen cannot capture speech.", await device.Text("DeviceWarningLabel"));
            await device.DoAsync("ALERT: Microphone - Mic is busy.", "tap PatientSpeakButton");
        }

        using (var device = await OpenSharedConversationAsync(server, speaker: false))
        {
            Assert.Equal("Speaker unavailable. Audio playback is disabled on this device.", await device.Text("DeviceWarningLabel"));
            // Speak-out to the patient is off so that the only playback attempt is the row
            // button's.
            device.Host.Execute("toggle PatientSpeakOutToggle");
            device.Host.Execute("say Hello");
            await device.DoAsync("AI usage estimate", "tap ProviderSpeakButton");
            await device.WaitUntilAsync(() => device.Element<CollectionView>("TranscriptList").ItemsSource is IList<App.TranscriptRow> { Count: 1 });
            // The turn is still translated without a speaker; only the replay raises the speaker
            // alert.
            await device.DoAsync("ALERT: Speaker Unavailable", "row TranscriptList 0 RowSpeakPatientButton");
        }
    }

    /// <summary>
    /// Start Session -> Share Device -> English provider, Spanish patient -> the conversation, ready.
    /// </summary>
    private static async Task<Device> OpenSharedConversationAsync(TestServer server, bool mic = true, bool speaker = true)
    {
        // mic and speaker pass through to the device so a test can start one that lacks either.
        var device = await Device.StartAsync(server, mic: mic, speaker: speaker);
        await device.StartSessionAsync(twoDevices: false);
        device.Host.Execute("pick ProviderLanguagePicker English");
        device.Host.Execute("pick PatientLanguagePicker Spanish");
        await device.DoAsync("== ConversationPage", "tap StartButton");
        // Speak taps are only sent once the status reads Ready.
        await device.WaitUntilAsync(() => device.Element<Label>("StatusLabel").Text == "Ready");
        // Confirms the single-device role title rather than a two-device one.
        Assert.Contains("label RoleTitleLabel: Shared Device Session", device.Show());
        return device;
    }
}
