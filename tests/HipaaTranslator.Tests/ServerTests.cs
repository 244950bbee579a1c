/*
 * Drives the session server through the app's own HTTP and realtime clients, resolved from a
 * running device. The tests cover the session lifecycle: creating a session, inviting and joining,
 * posting and paging events, listing participants and leaving. They also cover the hub's presence,
 * turn and event notifications, the 401 and 404 answers for bad tokens and invites, and the
 * translator endpoint, whose response shape the Azure translation adapter reads. Hub events are
 * recorded as short strings in concurrent queues, which the tests poll until the expected entries
 * appear.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.Azure;
using Microsoft.Extensions.DependencyInjection;

namespace HipaaTranslator.Tests;

/// <summary>
/// The session server stand-in, driven through the app's own clients.
/// </summary>
public sealed class ServerTests
{
    [Fact]
    public async Task Create_invite_join_post_page_list_and_leave()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        var api = device.Service<SessionApiClient>();

        var host = await api.CreateSessionAsync("Dr. Lee", default);
        // The session code is the first six hex digits of the session id in upper case; for an id
        // starting 3fa85f64 it would be "3FA85F".
        Assert.Equal(host.SessionId.ToString("N")[..6].ToUpperInvariant(), host.SessionCode);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Patient", 5, default);
        var patient = await api.JoinSessionAsync(invite.InviteToken, "Ana", default);
        Assert.Equal((host.SessionId, SessionRole.Patient, "Ana"), (patient.SessionId, patient.Role, patient.DisplayName));

        for (var i = 1; i <= 3; i++)
        {
            var request = new SessionEventRequest($"c{i}", "n", "aad", "k:v2", "AES-256-GCM", "message", SessionRole.Patient);
            // Each posted event gets the next sequence number, so the three events are numbered 1,
            // 2 and 3 in posting order.
            Assert.Equal(i, await api.AddEventAsync(host.SessionId, patient.AccessToken, request, default));
        }

        // afterSeq is exclusive and take limits the page: after 1 with take 1 gives only event 2,
        // and take 10 gives events 2 and 3.
        var page = await api.GetEventsAsync(host.SessionId, host.AccessToken, afterSeq: 1, take: 1, default);
        Assert.Equal((2L, "c2", SessionRole.Patient), (Assert.Single(page).Seq, page[0].Ciphertext, page[0].SenderRole));
        Assert.Equal([2L, 3L], (await api.GetEventsAsync(host.SessionId, host.AccessToken, 1, 10, default)).Select(e => e.Seq));

        var participants = await api.GetParticipantsAsync(host.SessionId, host.AccessToken, default);
        // Participants are listed in join order, host first.
        Assert.Equal(["Dr. Lee", "Ana"], participants.Select(p => p.DisplayName));

        await api.LeaveSessionAsync(host.SessionId, patient.ParticipantId, patient.AccessToken, default);
        participants = await api.GetParticipantsAsync(host.SessionId, host.AccessToken, default);
        // A participant who left is still listed, but with a leave time set.
        Assert.NotNull(participants.Single(p => p.ParticipantId == patient.ParticipantId).LeftUtc);
        // After leaving, the patient's token no longer authorizes reads and the server answers
        // 401.
        var left = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetEventsAsync(host.SessionId, patient.AccessToken, 0, 10, default));
        Assert.Equal(HttpStatusCode.Unauthorized, left.StatusCode);
    }

    [Fact]
    public async Task Hub_relays_presence_holds_the_turn_for_one_speaker_and_notifies_others_of_events()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        var api = device.Service<SessionApiClient>();
        var host = await api.CreateSessionAsync("Dr. Lee", default);
        var invite = await api.CreateInviteAsync(host.SessionId, SessionRole.Patient, "Ana", 5, default);
        var patient = await api.JoinSessionAsync(invite.InviteToken, null, default);

        var hostClient = device.Service<SessionRealtimeClient>();
        // Two resolves provide the host's and the patient's connections from one device.
        var patientClient = device.Service<SessionRealtimeClient>();
        // Handlers are attached before connecting so the first presence messages are recorded.
        var hostSaw = Watch(hostClient);
        var patientSaw = Watch(patientClient);
        await hostClient.ConnectAsync(host.AccessToken, default);
        await patientClient.ConnectAsync(patient.AccessToken, default);
        // The newcomer also learns who was already there.
        await Eventually.True(() => hostSaw.Contains("connected Ana Patient") && patientSaw.Contains("connected Dr. Lee Host"));

        Assert.True(await hostClient.BeginSpeakingAsync(default));
        // Only one participant can hold the turn; while the host speaks, the patient's request is
        // refused.
        Assert.False(await patientClient.BeginSpeakingAsync(default));
        await Eventually.True(() => patientSaw.Contains($"turn {host.ParticipantId}"));
        await hostClient.EndSpeakingAsync(default);
        await Eventually.True(() => patientSaw.Contains("turn "));
        Assert.True(await patientClient.BeginSpeakingAsync(default));

        await patientClient.NotifyNewEventAsync(7, default);
        await Eventually.True(() => hostSaw.Contains("event 7"));
        // The sender isn't told about its own event; only the other participants are.
        Assert.DoesNotContain("event 7", patientSaw);

        // Leaving releases the turn the patient held.
        hostSaw.Clear();
        await patientClient.DisconnectAsync(default);
        await Eventually.True(() => hostSaw.Contains("disconnected Ana") && hostSaw.Contains("turn "));
        await hostClient.DisconnectAsync(default);
    }

    [Fact]
    public async Task Missing_unknown_and_expired_tokens_are_reported_as_401()
    {
        // A two-second token lifetime lets the test wait out expiry below.
        await using var server = await TestServer.StartAsync(tokenLifetimeSeconds: 2);
        using var device = await Device.StartAsync(server);
        var api = device.Service<SessionApiClient>();
        var host = await api.CreateSessionAsync(null, default);
        Assert.Empty(await api.GetEventsAsync(host.SessionId, host.AccessToken, 0, 10, default));

        // An empty token and an unknown token are both answered with 401.
        foreach (var token in new[] { string.Empty, "not-a-token" })
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetParticipantsAsync(host.SessionId, token, default));
            Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        }

        var unknownInvite = await Assert.ThrowsAsync<HttpRequestException>(() => api.JoinSessionAsync("no-such-invite", null, default));
        // An unknown invite is answered with 404, not 401.
        Assert.Equal(HttpStatusCode.NotFound, unknownInvite.StatusCode);

        // Slightly more than the two-second lifetime, so the token has expired for both the REST
        // and hub calls.
        await Task.Delay(2200);
        var expired = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetEventsAsync(host.SessionId, host.AccessToken, 0, 10, default));
        // The conversation page recognises expiry by "401" in the message.
        Assert.Contains("401", expired.Message);
        var hub = await Assert.ThrowsAsync<HttpRequestException>(() => device.Service<SessionRealtimeClient>().ConnectAsync(host.AccessToken, default));
        Assert.Equal(HttpStatusCode.Unauthorized, hub.StatusCode);
    }

    [Fact]
    public async Task Translator_endpoint_answers_the_v3_shape_and_needs_the_key()
    {
        await using var server = await TestServer.StartAsync();
        // A minimal container built only to provide the IHttpClientFactory the adapter needs.
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var translator = new AzureTranslateService(factory, new AzureServiceOptions { TranslatorEndpoint = server.Url + "/", TranslatorKey = "key" });

        var result = await translator.TranslateAsync("Hello", "en", "es", default);

        // The server answers by prefixing the target language in brackets and reporting the source
        // language as detected.
        Assert.Equal(("[es] Hello", "en"), (result.TranslatedText, result.DetectedLanguage));
        using var http = new HttpClient();
        // A raw request without the key header must be refused with 401.
        var withoutKey = await http.PostAsync($"{server.Url}/translate?api-version=3.0&from=en&to=es", JsonContent.Create(new[] { new { text = "Hi" } }));
        Assert.Equal(HttpStatusCode.Unauthorized, withoutKey.StatusCode);
    }

    /// <summary>
    /// Handlers run on connection threads while the test reads, so events are recorded as strings
    /// in a concurrent queue.
    /// </summary>
    private static ConcurrentQueue<string> Watch(SessionRealtimeClient client)
    {
        var seen = new ConcurrentQueue<string>();
        client.OnParticipantConnected += (_, p) => seen.Enqueue($"connected {p.DisplayName} {p.Role}");
        client.OnParticipantDisconnected += (_, p) => seen.Enqueue($"disconnected {p.DisplayName}");
        client.OnTurnChanged += (_, id) => seen.Enqueue($"turn {id}");
        client.OnEventNew += (_, seq) => seen.Enqueue($"event {seq}");
        return seen;
    }
}
