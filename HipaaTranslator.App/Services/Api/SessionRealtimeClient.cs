/*
 * Wraps a single SignalR hub connection for a live session, turning incoming hub messages into
 * .NET events and forwarding speaking and event notifications to the hub. ConnectAsync builds the
 * connection with automatic reconnect, attaches four message handlers that parse loosely typed
 * JSON payloads through ParseString, then starts it. The outgoing calls work only while the shared
 * connection is in the Connected state, and otherwise return without contacting the hub.
 * DisconnectAsync stops, disposes and clears that connection so the next ConnectAsync starts
 * fresh.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace HipaaTranslator.App.Services.Api;

public sealed class SessionRealtimeClient(ApiSettings settings, IAppLogService log)
{
    private readonly ApiSettings _settings = settings;
    private readonly IAppLogService _log = log;
    /// <summary>
    /// Null until ConnectAsync runs and again after DisconnectAsync; every other member reads its
    /// State.
    /// </summary>
    private HubConnection? _connection;

    public event EventHandler<ParticipantPresence>? OnParticipantConnected;
    public event EventHandler<ParticipantPresence>? OnParticipantDisconnected;
    public event EventHandler<long>? OnEventNew;
    public event EventHandler<Guid?>? OnTurnChanged;

    public bool IsConnected =>
        _connection is { State: HubConnectionState.Connected };

    public async Task ConnectAsync(string accessToken, CancellationToken ct)
    {
        // Returns early only when fully connected; a connection that is still connecting or
        // reconnecting is disposed, which stops it, and replaced by a new one.
        if (_connection is { State: HubConnectionState.Connected })
            return;
        if (_connection is not null)
            await _connection.DisposeAsync();

        var uri = _settings.BuildHubUri(accessToken);
        _connection = new HubConnectionBuilder()
            .WithUrl(uri)
            .WithAutomaticReconnect()
            .Build();

        // Handlers are attached before StartAsync at the end of this method.
        _connection.On<JsonElement>("participant:connected", payload =>
        {
            var presence = ParsePresence(payload);
            if (presence is not null)
                OnParticipantConnected?.Invoke(this, presence);
        });

        _connection.On<JsonElement>("participant:disconnected", payload =>
        {
            var presence = ParsePresence(payload);
            if (presence is not null)
                OnParticipantDisconnected?.Invoke(this, presence);
        });

        _connection.On<JsonElement>("event:new", payload =>
        {
            // ParseLong yields 0 for a missing or unparsable seq, so the check drops it; "seq":
            // "abc" raises nothing, while 42 as a number or "42" raises 42.
            var seq = ParseLong(payload, "seq");
            if (seq > 0) OnEventNew?.Invoke(this, seq);
        });

        _connection.On<JsonElement>("turn:changed", payload =>
        {
            // Raised even when the id is null, meaning the property is absent, null or not a Guid.
            var id = ParseGuidNullable(payload, "activeParticipantId");
            OnTurnChanged?.Invoke(this, id);
        });

        await _connection.StartAsync(ct);

        // GetLeftPart(UriPartial.Path) keeps scheme, host and path and drops any query string or
        // fragment from the logged details.
        await _log.LogInfoAsync(
            "SignalR",
            "Connected to session hub",
            _settings.BuildHubUri(accessToken).GetLeftPart(UriPartial.Path),
            null,
            ct);
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        if (_connection is null) return;
        await _connection.StopAsync(ct);
        await _connection.DisposeAsync();
        await _log.LogInfoAsync("SignalR", "Disconnected from session hub", null, null, ct);
        // Cleared only after dispose, so IsConnected reports false and ConnectAsync builds a new
        // connection.
        _connection = null;
    }

    public async Task<bool> BeginSpeakingAsync(CancellationToken ct)
    {
        // False here means no hub call was made; when connected, the hub's own bool result is
        // returned.
        if (_connection is not { State: HubConnectionState.Connected })
            return false;

        return await _connection.InvokeAsync<bool>("BeginSpeaking", ct);
    }

    public async Task EndSpeakingAsync(CancellationToken ct)
    {
        if (_connection is not { State: HubConnectionState.Connected })
            return;

        await _connection.InvokeAsync("EndSpeaking", ct);
    }

    public async Task NotifyNewEventAsync(long seq, CancellationToken ct)
    {
        if (_connection is not { State: HubConnectionState.Connected })
            return;

        await _connection.InvokeAsync("NotifyNewEvent", seq, ct);
    }

    private static ParticipantPresence? ParsePresence(JsonElement payload)
    {
        var participantId = ParseGuidNullable(payload, "participantId");
        if (participantId is null) return null;

        // Matching is case-insensitive and a missing role counts as Provider; an unrecognised
        // string such as "nurse" fails TryParse, leaving role at default(SessionRole), which is
        // Host.
        Enum.TryParse<SessionRole>(ParseString(payload, "role") ?? "Provider", true, out var role);
        // Falls back to the role's name, so a participant with no displayName shows as "Provider".
        var displayName = ParseString(payload, "displayName") ?? role.ToString();
        return new ParticipantPresence(participantId.Value, role, displayName);
    }

    private static long ParseLong(JsonElement payload, string key) =>
        long.TryParse(ParseString(payload, key), out var value) ? value : 0;

    private static Guid? ParseGuidNullable(JsonElement payload, string key) =>
        Guid.TryParse(ParseString(payload, key), out var value) ? value : null;

    /// <summary>
    /// Strings are returned as is, JSON null and missing keys give null, and other kinds give their
    /// raw JSON text, so the number 42 becomes "42".
    /// </summary>
    private static string? ParseString(JsonElement payload, string key) =>
        payload.TryGetProperty(key, out var prop)
            ? prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString(),
                JsonValueKind.Null => null,
                _ => prop.ToString(),
            }
            : null;
}
