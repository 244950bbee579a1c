/*
 * Covers two-device sessions, session links, ending a session when secure storage fails, token
 * expiry, partner language updates and deep-link parsing. Most tests run one in-process device
 * against a fresh test server; the first also runs the patient as a separate device process, so
 * turns pass between the two through the server. Several tests call the session API, realtime
 * client and encryptor directly to create invites or publish events as a partner would, then wait
 * for the device's labels to react. The deep-link test needs no server and only records which link
 * events fire.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using HipaaTranslator.App;
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.Tests;

public sealed class TwoDeviceTests
{
    [Fact]
    public async Task Invited_device_joins_from_the_link_and_both_hear_each_others_turns()
    {
        await using var server = await TestServer.StartAsync();
        using var provider = await Device.StartAsync(server);
        using var patient = await DeviceProcess.StartAsync(server);

        // The start-session output contains the invite link; group 1 is the join token and group 2
        // the secret after the fragment marker.
        var invite = Regex.Match(await provider.StartSessionAsync(twoDevices: true), @"join\?token=(\w+)#secret=(\S+)");
        // The token must have been copied to the clipboard.
        Assert.Contains($"CLIPBOARD: {invite.Groups[1].Value}", provider.Output.ToString());
        await provider.DoAsync("== ConversationPage", "tap ContinueButton");
        await provider.WaitUntilAsync(() => provider.Element<Label>("TurnStatusLabel").Text == "Waiting for partner");

        // The patient process opens the same invite link the provider produced.
        await patient.DoAsync("== JoinSessionPage", $"link hipaatranslator://join?token={invite.Groups[1].Value}#secret={invite.Groups[2].Value}");
        await patient.DoAsync("== TwoDeviceSetupPage", "tap JoinButton");
        await patient.DoAsync("== ConversationPage", "pick LanguagePicker Spanish", "tap ContinueButton");
        // Each side's status names the partner's role and language with region.
        await provider.WaitUntilAsync(() => provider.Element<Label>("TurnStatusLabel").Text == "Patient is connected (Spanish (Mexico))");
        await patient.DoAsync("TurnStatusLabel: Provider is connected (English (US))", "wait 500", "show");
        // Server state is read under its lock; two distinct device ids show that both devices
        // registered separately.
        lock (server.State.Sync) Assert.Equal(2, server.State.Devices.Select(d => d.DeviceId).Distinct().Count());

        // While the provider listens, the patient's mic button is hidden.
        provider.Host.Execute("tap ProviderSpeakButton");
        // The dump is taken while the provider is still listening, because say has not yet ended
        // the turn.
        var during = await patient.DoAsync("list PatientTranscriptList", "wait 300", "show");
        Assert.DoesNotContain("PatientSpeakButton", during);
        // This phrase completes the provider turn started by the earlier tap.
        provider.Host.Execute("say How are you feeling");
        // The patient device speaks the provider's turn in Spanish without any tap of its own.
        await patient.Output.WaitForAsync("[azure speech es-MX es-MX-DaliaNeural] [es] How are you feeling");
        await patient.DoAsync("label: How are you feeling | label: [es] How are you feeling", "show");

        await patient.DoAsync("> tap", "say Me duele la rodilla", "tap PatientSpeakButton");
        // The reply goes the other way, and the provider hears it in the en-US voice.
        await provider.Output.WaitForAsync("[azure speech en-US en-US-JennyNeural] [en] Me duele la rodilla");
        // Both turns end up in the provider's list.
        await provider.WaitUntilAsync(() => provider.Element<CollectionView>("TranscriptList").ItemsSource is IList<TranscriptRow> { Count: 2 });

        // Leaving stops the patient's conversation; opened again from its session page, it connects anew.
        await patient.DoAsync("== TwoDeviceSetupPage", "tap BackButton");
        // The provider sees the partner go when the patient backs out.
        await provider.WaitUntilAsync(() => provider.Element<Label>("TurnStatusLabel").Text == "Waiting for partner");
        // Two back steps reach the main page, where the stored active session is opened again.
        await patient.DoAsync("== SessionPage", "back", "back", "row ActiveSessionsList 0 OpenSessionButton");
        await patient.DoAsync("== ConversationPage", "tap OpenConversationButton");
        // Opening the conversation again reconnects the patient, and the provider sees it.
        await provider.WaitUntilAsync(() => provider.Element<Label>("TurnStatusLabel").Text == "Patient is connected (Spanish (Mexico))");
        await patient.DoAsync("TurnStatusLabel: Provider is connected (English (US))", "wait 3000", "show");
    }

    [Fact]
    public async Task Session_link_opens_only_the_stored_session()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        await device.StartSessionAsync(twoDevices: true);
        // The stored identity supplies the real session id for the valid link.
        var identity = (await device.Service<SessionAuthStore>().LoadAsync())!;

        var mark = device.Output.Mark();
        // An unknown session id and a join link without a token should both be ignored.
        device.Host.Execute($"link hipaatranslator://session?sessionId={Guid.NewGuid()}");
        device.Host.Execute("link hipaatranslator://join");
        await device.DoAsync("== SessionPage", $"link hipaatranslator://session?sessionId={identity.SessionId}");
        // Exactly one page change after the mark shows that the first two links navigated nowhere.
        Assert.Single(Regex.Matches(device.Output.ToString()[mark..], "== "));
        await device.WaitUntilAsync(() => device.Element<Label>("ParticipantsStatusLabel").Text == "1 in the session");
        // The session code is six hexadecimal characters.
        Assert.Matches(@"label SessionCodeLabel: Session code: [0-9A-F]{6}\n", device.Show());
    }

    [Fact]
    public async Task Ending_a_session_leaves_it_on_the_server_and_moves_it_to_history()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        await device.StartSessionAsync(twoDevices: false);
        var store = device.Service<SessionAuthStore>();
        var identity = (await store.LoadAsync())!;

        // Once secure writes fail, a newer identity kept in the fallback wins over the older secure
        // copy; once secure storage fails altogether, ending still clears the fallback.
        var secure = new FailingSecureStorage(SecureStorage.Default);
        // Replaces the default secure storage through its non-public setter, so the app's later
        // storage calls go through the failing wrapper.
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [secure]);
        var newer = identity with { ParticipantId = Guid.NewGuid() };
        // This secure write throws, so the store has to keep the newer identity elsewhere.
        await store.SaveAsync(newer);
        Assert.Equal(newer, await store.LoadAsync());
        await store.SaveAsync(identity);
        secure.FailAll = true;

        device.Host.Execute("back");
        await device.DoAsync("== MainPage", "back");
        // The started session still shows as active on the main page.
        Assert.Contains("list ActiveSessionsList: 1 row(s)", device.Show());

        await device.DoAsync("== SessionPage", "row ActiveSessionsList 0 OpenSessionButton");
        await device.DoAsync("== MainPage", "tap EndSessionButton");
        var screen = device.Show();
        Assert.Contains("list ActiveSessionsList: 0 row(s)", screen);
        // The history row shows start and end times and a zero token estimate, since no turn was
        // translated.
        Assert.Matches(@"list HistoryList: 1 row\(s\)\n.*Session \| label: \S+ \S+ - \S+ \S+ \| label: Estimated tokens: 0", screen);
        // No identity remains stored after ending.
        Assert.Null(await store.LoadAsync());
        // The server keeps the session and marks the participant as left instead of deleting it.
        Assert.NotNull(server.State.FindSession(identity.SessionId)!.Participants.Single().LeftUtc);
    }

    /// <summary>
    /// Secure storage whose writes fail, and with <see cref="FailAll"/> its reads and removals too.
    /// </summary>
    private sealed class FailingSecureStorage(ISecureStorage inner) : ISecureStorage
    {
        /// <summary>
        /// Off at first, so reads and Remove pass through to the wrapped storage.
        /// </summary>
        public bool FailAll { get; set; }

        public Task<string?> GetAsync(string key) => FailAll ? throw new InvalidOperationException("No secure storage.") : inner.GetAsync(key);

        /// <summary>
        /// Writes throw whatever FailAll is set to.
        /// </summary>
        public Task SetAsync(string key, string value) => throw new InvalidOperationException("No secure storage.");

        public bool Remove(string key) => FailAll ? throw new InvalidOperationException("No secure storage.") : inner.Remove(key);

        public void RemoveAll() => throw new InvalidOperationException("No secure storage.");
    }

    [Fact]
    public async Task Joining_by_typed_code_without_the_secret_shows_the_key_warning()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        var api = device.Service<SessionApiClient>();
        // The session is created straight through the API, so the device never gets its key.
        var host = await api.CreateSessionAsync("Dr. Lee", default);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 5, default);
        // An event sealed with a key this device never received.
        await api.AddEventAsync(host.SessionId, host.AccessToken, new SessionEventRequest(
            Convert.ToBase64String(new byte[40]), Convert.ToBase64String(new byte[12]), "aad", "x:v2", "AES-256-GCM", "message", SessionRole.Provider), default);

        // A typed token carries no secret, so the page warns before going on.
        await device.DoAsync("== JoinSessionPage", $"type JoinCodeEntry {invite.InviteToken}", "tap JoinButton");
        Assert.Contains("No encryption key came with this code", device.Show());
        await device.DoAsync("== TwoDeviceSetupPage", "tap JoinButton");
        await device.DoAsync("== ConversationPage", "tap ContinueButton");
        // Decrypting the provider's event fails without the key, so the conversation shows the key
        // warning and the server logs the mismatch.
        await device.WaitUntilAsync(() => device.Element<Border>("KeyWarningFrame").IsVisible);
        await Eventually.True(() => server.Logged("Session key mismatch while decrypting event"));
    }

    [Fact]
    public async Task Expired_token_ends_in_session_expired_and_back_to_the_main_page()
    {
        // Tokens live 20 s; the page treats anything within 30 s of expiry as expired.
        await using var server = await TestServer.StartAsync(tokenLifetimeSeconds: 20);
        using var device = await Device.StartAsync(server);
        await device.StartSessionAsync(twoDevices: false);
        // With 20 s tokens and a 30 s margin, the token counts as expired as soon as the
        // conversation opens, so the session ends and the app returns to the main page.
        var ended = await device.DoAsync("== MainPage", "tap StartButton");
        Assert.Contains("ALERT: Session Expired - Your session token expired. Please join again. [OK]", ended);
    }

    [Fact]
    public async Task Partner_language_preference_is_last_writer_wins()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        await device.StartSessionAsync(twoDevices: true);
        await device.DoAsync("== ConversationPage", "tap ContinueButton");
        var host = (await device.Service<SessionAuthStore>().LoadAsync())!;
        var api = device.Service<SessionApiClient>();
        // Joins as the patient through the API, so the device sees a partner without a second
        // device.
        var patient = await api.JoinSessionAsync((await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Ana", 5, default)).InviteToken, null, default);
        var realtime = device.Service<SessionRealtimeClient>();
        // The realtime client, connected with the patient's token, is what tells the device about
        // each new event.
        await realtime.ConnectAsync(patient.AccessToken, default);
        var now = DateTimeOffset.UtcNow;

        // Publishes a language preference as the patient: the payload is encrypted with the
        // session key held on this device, stored through the API, then announced by its sequence
        // number.
        async Task PublishAsync(string lang, DateTimeOffset updated)
        {
            var json = JsonSerializer.Serialize(new LanguagePreferencePayload("language-preference", SessionRole.Patient, lang, lang, updated));
            var sealedEvent = await device.Service<IEncryptor>().EncryptAsync(host.SessionId, json, "aad", default);
            var seq = await api.AddEventAsync(host.SessionId, patient.AccessToken, new SessionEventRequest(
                sealedEvent.Ciphertext, sealedEvent.Nonce, sealedEvent.Aad, sealedEvent.KeyId, sealedEvent.Algorithm, "message", SessionRole.Patient), default);
            await realtime.NotifyNewEventAsync(seq, default);
        }

        await PublishAsync("fr", now);
        // Its timestamp is older than French, so it must lose even though it arrives later.
        await PublishAsync("ru", now.AddMinutes(-1));
        await device.WaitUntilAsync(() => device.Element<Label>("TurnStatusLabel").Text == "Ana is connected (French (France))");
        // The pause gives the late Russian update time to apply if it were going to.
        await Task.Delay(500);
        // The patient picker must still select French.
        Assert.Equal(LanguageCatalog.GetIndexByLangCode("fr"), await device.OnMain(() => device.Element<Picker>("PatientLangPicker").SelectedIndex));

        // A newer timestamp replaces the preference.
        await PublishAsync("ar", now.AddMinutes(1));
        await device.WaitUntilAsync(() => device.Element<Label>("TurnStatusLabel").Text == "Ana is connected (Arabic (Saudi))");
        await realtime.DisconnectAsync(default);
    }

    [Fact]
    public void Deep_links_accept_the_app_and_web_join_forms_and_drop_anything_else()
    {
        // Used without a server; only the raised events are checked.
        var links = new DeepLinkService();
        var seen = new List<string>();
        // A join without a secret is recorded with a dash.
        links.JoinLinkReceived += (_, e) => seen.Add($"join {e.Token} {e.SharedSecret ?? "-"}");
        links.SessionLinkReceived += (_, e) => seen.Add($"session {e.SessionId}");
        var id = Guid.NewGuid();

        foreach (var uri in new[]
        {
            "hipaatranslator://join?token=t1#secret=s1",
            "https://translator.example/join?token=t%202&key=k2",
            "hipaatranslator://join?token=t3",
            $"hipaatranslator://session?sessionId={id}",
            "https://elsewhere.example/join?token=t4#secret=s4",
            "http://[::1]:5080/join?token=t5#secret=s5",
            "hipaatranslator://join?secret=s6",
            "hipaatranslator://session?sessionId=not-a-guid",
            "hipaatranslator://other?token=t7",
            "not a link",
        })
        {
            links.HandleUri(uri);
        }

        // Only the first four inputs raise events: an app join with a secret, a web join whose
        // token is URL-decoded and whose key value serves as the secret, a join with only a token,
        // and a session link with a valid GUID. Another host, a loopback address, a missing token,
        // an id that is not a GUID, another path and plain text are all dropped.
        Assert.Equal(["join t1 s1", "join t 2 k2", "join t3 -", $"session {id}"], seen);
    }
}
