/*
 * Wraps the session REST endpoints on one HttpClient. Each call builds its URI from ApiSettings,
 * sends or requests JSON, and passes the response through a single status check that throws on
 * failure before any body is parsed. Creating a session, creating an invite and joining add no
 * Authorization header of their own. Leaving, listing participants, reading or adding events and
 * registering a device attach the caller's access token as a Bearer header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace HipaaTranslator.App.Services.Api;

public sealed class SessionApiClient
{
    private readonly HttpClient _http;
    private readonly ApiSettings _settings;

    public SessionApiClient(HttpClient http, ApiSettings settings)
    {
        _http = http;
        _settings = settings;
        // Sets the timeout on the injected client itself, so the 25-second limit applies to every
        // request made through that client.
        _http.Timeout = TimeSpan.FromSeconds(25);
    }

    public async Task<CreateSessionResponse> CreateSessionAsync(string? hostDisplayName, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(_settings.BuildApiUri("sessions/create"), new
        {
            hostDisplayName
        }, ct);

        // The status check runs before deserialization, so an error body never reaches the JSON
        // reader.
        await EnsureSuccessOrThrowAsync(response, "sessions/create", ct);
        var parsed = await response.Content.ReadFromJsonAsync<CreateSessionResponse>(cancellationToken: ct);
        return parsed!;
    }

    public async Task<CreateInviteResponse> CreateInviteAsync(Guid sessionId, SessionRole role, string? displayName, int expiresMinutes, CancellationToken ct)
    {
        // The role is sent as the name of its enum member, not as its numeric value.
        var body = new
        {
            role = role.ToString(),
            displayName,
            expiresMinutes
        };

        var response = await _http.PostAsJsonAsync(_settings.BuildApiUri($"sessions/{sessionId:D}/invite"), body, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/invite", ct);
        return (await response.Content.ReadFromJsonAsync<CreateInviteResponse>(cancellationToken: ct))!;
    }

    public async Task<JoinSessionResponse> JoinSessionAsync(string inviteToken, string? preferredDisplayName, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(_settings.BuildApiUri("sessions/join"), new
        {
            inviteToken,
            displayName = preferredDisplayName
        }, ct);

        await EnsureSuccessOrThrowAsync(response, "sessions/join", ct);
        return (await response.Content.ReadFromJsonAsync<JoinSessionResponse>(cancellationToken: ct))!;
    }

    public async Task LeaveSessionAsync(Guid sessionId, Guid participantId, string accessToken, CancellationToken ct)
    {
        // The request and the response are disposed when the call ends, and the JSON content
        // belongs to the request and is disposed with it.
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/leave"));
        // The token is set on this request only, not on the client's default headers, so each call
        // uses only the token passed in.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new { participantId });
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/leave", ct);
    }

    public async Task<List<ParticipantResponse>> GetParticipantsAsync(Guid sessionId, string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _settings.BuildApiUri($"sessions/{sessionId:D}/participants"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/participants", ct);
        // A JSON null body gives an empty list instead of null.
        return (await response.Content.ReadFromJsonAsync<List<ParticipantResponse>>(cancellationToken: ct)) ?? [];
    }

    public async Task<List<SessionEventResponse>> GetEventsAsync(Guid sessionId, string accessToken, long afterSeq, int take, CancellationToken ct)
    {
        // The paging values go into the query string, but the route label used in error messages
        // leaves them out.
        var url = _settings.BuildApiUri($"sessions/{sessionId:D}/events?afterSeq={afterSeq}&take={take}");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/events", ct);
        return (await response.Content.ReadFromJsonAsync<List<SessionEventResponse>>(cancellationToken: ct)) ?? [];
    }

    public async Task<long> AddEventAsync(Guid sessionId, string accessToken, SessionEventRequest requestPayload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri($"sessions/{sessionId:D}/events"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(requestPayload);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, $"sessions/{sessionId:D}/events", ct);
        var parsed = await response.Content.ReadFromJsonAsync<AddEventResponse>(cancellationToken: ct);
        // Returns the sequence number the server reports, or 0 when the body deserializes to null.
        return parsed?.Seq ?? 0;
    }

    public async Task RegisterDeviceTokenAsync(string accessToken, DeviceRegisterRequest register, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _settings.BuildApiUri("devices/register"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(register);
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, "devices/register", ct);
    }

    /// <summary>
    /// Lets 2xx responses pass unchanged. Any other status reads the body as text and throws an
    /// HttpRequestException that carries the status code. For example, a 404 from the join route
    /// gives "Request to 'sessions/join' failed with 404 (NotFound). Body: ...", and callers can
    /// read StatusCode from the exception.
    /// </summary>
    private static async Task EnsureSuccessOrThrowAsync(HttpResponseMessage response, string route, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        throw new HttpRequestException(
            $"Request to '{route}' failed with {(int)response.StatusCode} ({response.StatusCode}). Body: {body}",
            null,
            response.StatusCode);
    }
}
