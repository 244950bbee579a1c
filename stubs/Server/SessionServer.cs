// Stand-in for the HIPAA Translator session server and for Azure Translator, in memory, on
// loopback only. REST under /api (sessions, invites, joins, participants, ordered events, device
// registration, a log sink), the SignalR hub /hubs/session (presence, speaking-turn lock, event
// notifications) and POST /translate answering the Translator v3 shape with the text marked by the
// target language, e.g. "[es] Hello". Settings: --urls (loopback), --TokenLifetimeSeconds.
using System.Net;
using Microsoft.AspNetCore.SignalR;

namespace HipaaTranslator.Server;

public sealed record CreateSessionRequest(string? HostDisplayName);
public sealed record InviteRequest(string? Role, string? DisplayName, int ExpiresMinutes);
public sealed record JoinRequest(string? InviteToken, string? DisplayName);
public sealed record LeaveRequest(Guid ParticipantId);
public sealed record EventRequest(string? Ciphertext, string? Nonce, string? Aad, string? KeyId, string? Algorithm, string? EventType, string? SenderRole);
public sealed record DeviceRequest(string? DeviceId, string? Platform, string? PushToken);
public sealed record LogRequest(string? Level, string? Category, string? Message, string? Details);
public sealed record TranslateItem(string? Text);

public static class SessionServer
{
    public const string DefaultUrl = "http://[::1]:5080";
    private static readonly string[] Roles = ["Host", "Provider", "Patient"];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var lifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenLifetimeSeconds", 8 * 3600));
        builder.Services.AddSingleton(new SessionState(lifetime));
        builder.Services.AddSignalR();

        var app = builder.Build();
        var urls = builder.Configuration["urls"];
        if (string.IsNullOrWhiteSpace(urls))
        {
            urls = DefaultUrl;
            app.Urls.Add(DefaultUrl);
        }

        foreach (var url in urls.Split(';'))
        {
            if (!IsLoopback(url)) throw new InvalidOperationException($"The stand-in server listens on loopback only, not '{url}'.");
        }

        var state = app.Services.GetRequiredService<SessionState>();

        // The hub takes its bearer token from the access_token query, for negotiate and connect alike.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hubs/session") &&
                state.Authenticate(context.Request.Query["access_token"]) is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next();
        });
        app.MapHub<SessionHub>("/hubs/session");

        var api = app.MapGroup("/api");

        api.MapPost("/sessions/create", (CreateSessionRequest body) =>
        {
            var host = state.CreateSession(body.HostDisplayName);
            return Results.Ok(new
            {
                sessionId = host.Session.Id,
                participantId = host.Id,
                sessionCode = host.Session.Code,
                accessToken = host.Token,
                expiresAt = host.ExpiresAt,
            });
        });

        api.MapPost("/sessions/{sessionId:guid}/invite", (Guid sessionId, InviteRequest body) =>
        {
            var session = state.FindSession(sessionId);
            if (session is null) return Results.NotFound();
            var role = Roles.FirstOrDefault(r => string.Equals(r, body.Role, StringComparison.OrdinalIgnoreCase));
            if (role is null || body.ExpiresMinutes <= 0) return Results.BadRequest("A known role and a positive expiresMinutes are required.");
            var token = state.CreateInvite(session, role, string.IsNullOrWhiteSpace(body.DisplayName) ? role : body.DisplayName.Trim(), body.ExpiresMinutes, out var expiresAt);
            return Results.Ok(new { inviteToken = token, expiresAt });
        });

        api.MapPost("/sessions/join", (JoinRequest body) =>
        {
            var joined = string.IsNullOrWhiteSpace(body.InviteToken) ? null : state.Join(body.InviteToken.Trim(), body.DisplayName);
            if (joined is null) return Results.NotFound("The invite is unknown or expired.");
            return Results.Ok(new
            {
                sessionId = joined.Session.Id,
                participantId = joined.Id,
                role = joined.Role,
                displayName = joined.DisplayName,
                sessionCode = joined.Session.Code,
                accessToken = joined.Token,
                expiresAt = joined.ExpiresAt,
            });
        });

        api.MapPost("/sessions/{sessionId:guid}/leave", (HttpContext context, Guid sessionId, LeaveRequest body) =>
        {
            var caller = Authorize(context, state, sessionId);
            if (caller is null) return Results.Unauthorized();
            if (body.ParticipantId != caller.Id) return Results.StatusCode(StatusCodes.Status403Forbidden);
            lock (state.Sync)
            {
                caller.LeftUtc = DateTimeOffset.UtcNow;
                if (caller.Session.TurnHolder == caller.Id) caller.Session.TurnHolder = null;
            }

            return Results.NoContent();
        });

        api.MapGet("/sessions/{sessionId:guid}/participants", (HttpContext context, Guid sessionId) =>
        {
            var caller = Authorize(context, state, sessionId);
            if (caller is null) return Results.Unauthorized();
            lock (state.Sync)
            {
                return Results.Ok(caller.Session.Participants.Select(p => new
                {
                    participantId = p.Id,
                    role = p.Role,
                    displayName = p.DisplayName,
                    joinedUtc = p.JoinedUtc,
                    leftUtc = p.LeftUtc,
                }).ToList());
            }
        });

        api.MapGet("/sessions/{sessionId:guid}/events", (HttpContext context, Guid sessionId, long? afterSeq, int? take) =>
        {
            var caller = Authorize(context, state, sessionId);
            if (caller is null) return Results.Unauthorized();
            var count = Math.Clamp(take ?? 100, 1, 500);
            lock (state.Sync)
            {
                return Results.Ok(caller.Session.Events
                    .Where(e => e.Seq > (afterSeq ?? 0))
                    .OrderBy(e => e.Seq)
                    .Take(count)
                    .ToList());
            }
        });

        api.MapPost("/sessions/{sessionId:guid}/events", (HttpContext context, Guid sessionId, EventRequest body) =>
        {
            var caller = Authorize(context, state, sessionId);
            if (caller is null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(body.EventType)) return Results.BadRequest("eventType is required.");
            var seq = state.AddEvent(caller.Session, next => new StoredEvent(
                next, body.EventType, body.Ciphertext, body.Nonce, body.Aad, body.KeyId, body.Algorithm,
                body.SenderRole ?? caller.Role, DateTimeOffset.UtcNow));
            return Results.Ok(new { seq });
        });

        api.MapPost("/devices/register", (HttpContext context, DeviceRequest body) =>
        {
            var caller = state.Authenticate(BearerToken(context));
            if (caller is null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(body.DeviceId)) return Results.BadRequest("deviceId is required.");
            lock (state.Sync) state.Devices.Add(new DeviceRegistration(caller.Id, body.DeviceId, body.Platform ?? string.Empty, body.PushToken));
            return Results.Ok();
        });

        api.MapPost("/logs", (LogRequest body) =>
        {
            var line = new LogLine(body.Level ?? "Info", body.Category ?? string.Empty, body.Message ?? string.Empty, body.Details);
            lock (state.Sync) state.Logs.Add(line);
            Console.WriteLine($"[log] {line.Level} {line.Category}: {line.Message}");
            return Results.Ok();
        });

        // Unlike Azure Translator, this stub accepts any non-blank subscription key and does not
        // check the required api-version query parameter. It takes a single 'to' language and
        // returns no detectedLanguage. Each item gets one translation whose text is only prefixed
        // with the target language.
        app.MapPost("/translate", (HttpContext context, string? to, TranslateItem[] items) =>
        {
            if (string.IsNullOrWhiteSpace(context.Request.Headers["Ocp-Apim-Subscription-Key"])) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(to)) return Results.BadRequest("The target language 'to' is required.");
            return Results.Ok(items.Select(item => new
            {
                translations = new[] { new { text = $"[{to}] {item.Text}", to } },
            }));
        });

        return app;
    }

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    private static Participant? Authorize(HttpContext context, SessionState state, Guid sessionId)
    {
        var caller = state.Authenticate(BearerToken(context));
        return caller?.Session.Id == sessionId ? caller : null;
    }

    private static bool IsLoopback(string url)
    {
        if (!Uri.TryCreate(url.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0"), UriKind.Absolute, out var uri)) return false;
        return uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
    }
}

/// <summary>
/// Presence, the speaking-turn lock and new-event notices for the participants of one session.
/// </summary>
public sealed class SessionHub(SessionState state) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var me = state.Authenticate(Context.GetHttpContext()?.Request.Query["access_token"]);
        if (me is null)
        {
            Context.Abort();
            return;
        }

        List<Participant> present;
        lock (state.Sync)
        {
            present = state.Connections.Values.Where(p => p.Session == me.Session && p.Id != me.Id).Distinct().ToList();
            state.Connections[Context.ConnectionId] = me;
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(me));
        foreach (var other in present)
        {
            await Clients.Caller.SendAsync("participant:connected", Presence(other));
        }

        await Clients.OthersInGroup(GroupOf(me)).SendAsync("participant:connected", Presence(me));
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        Participant? me;
        var released = false;
        lock (state.Sync)
        {
            if (!state.Connections.Remove(Context.ConnectionId, out me)) return;
            if (me.Session.TurnHolder == me.Id && !state.Connections.ContainsValue(me))
            {
                me.Session.TurnHolder = null;
                released = true;
            }
        }

        if (released)
        {
            await Clients.Group(GroupOf(me)).SendAsync("turn:changed", new { activeParticipantId = (Guid?)null });
        }

        await Clients.OthersInGroup(GroupOf(me)).SendAsync("participant:disconnected", Presence(me));
    }

    /// <summary>
    /// True when the turn was free or already the caller's.
    /// </summary>
    public async Task<bool> BeginSpeaking()
    {
        var me = Me();
        lock (state.Sync)
        {
            if (me.Session.TurnHolder is { } holder && holder != me.Id) return false;
            me.Session.TurnHolder = me.Id;
        }

        await Clients.Group(GroupOf(me)).SendAsync("turn:changed", new { activeParticipantId = me.Id });
        return true;
    }

    public async Task EndSpeaking()
    {
        var me = Me();
        lock (state.Sync)
        {
            if (me.Session.TurnHolder != me.Id) return;
            me.Session.TurnHolder = null;
        }

        await Clients.Group(GroupOf(me)).SendAsync("turn:changed", new { activeParticipantId = (Guid?)null });
    }

    public Task NotifyNewEvent(long seq) =>
        Clients.OthersInGroup(GroupOf(Me())).SendAsync("event:new", new { seq });

    private Participant Me()
    {
        lock (state.Sync) return state.Connections[Context.ConnectionId];
    }

    private static string GroupOf(Participant p) => p.Session.Id.ToString("D");

    private static object Presence(Participant p) => new { participantId = p.Id, role = p.Role, displayName = p.DisplayName };
}
