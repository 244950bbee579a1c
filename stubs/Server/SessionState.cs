// Stand-in session server: in-memory state of sessions, invites, tokens, events and log lines.
using System.Security.Cryptography;

namespace HipaaTranslator.Server;

public sealed class Participant
{
    public required Guid Id { get; init; }
    public required Session Session { get; init; }
    public required string Role { get; init; }
    public required string DisplayName { get; init; }
    public required string Token { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset JoinedUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LeftUtc { get; set; }
}

public sealed record Invite(Guid SessionId, string Role, string DisplayName, DateTimeOffset ExpiresAt);

public sealed record StoredEvent(
    long Seq,
    string EventType,
    string? Ciphertext,
    string? Nonce,
    string? Aad,
    string? KeyId,
    string? Algorithm,
    string SenderRole,
    DateTimeOffset CreatedUtc);

public sealed record DeviceRegistration(Guid ParticipantId, string DeviceId, string Platform, string? PushToken);

public sealed record LogLine(string Level, string Category, string Message, string? Details);

public sealed class Session(Guid id)
{
    public Guid Id { get; } = id;
    // Six uppercase hex characters of the id, the code the app shows for a stored session.
    public string Code { get; } = id.ToString("N")[..6].ToUpperInvariant();
    public List<Participant> Participants { get; } = [];
    public List<StoredEvent> Events { get; } = [];
    public Guid? TurnHolder { get; set; }
}

/// <summary>
/// Everything the server knows; one lock guards it all.
/// </summary>
public sealed class SessionState(TimeSpan tokenLifetime)
{
    private readonly Dictionary<Guid, Session> _sessions = [];
    private readonly Dictionary<string, Participant> _tokens = [];
    private readonly Dictionary<string, Invite> _invites = [];

    public object Sync { get; } = new();
    public TimeSpan TokenLifetime { get; } = tokenLifetime;
    public List<DeviceRegistration> Devices { get; } = [];
    // Hub connection id -> the participant it speaks for.
    public Dictionary<string, Participant> Connections { get; } = [];
    public List<LogLine> Logs { get; } = [];

    public Participant CreateSession(string? hostDisplayName)
    {
        lock (Sync)
        {
            var session = new Session(Guid.NewGuid());
            _sessions[session.Id] = session;
            return AddParticipant(session, "Host", string.IsNullOrWhiteSpace(hostDisplayName) ? "Provider" : hostDisplayName.Trim());
        }
    }

    public Session? FindSession(Guid id)
    {
        lock (Sync) return _sessions.GetValueOrDefault(id);
    }

    public string CreateInvite(Session session, string role, string displayName, int expiresMinutes, out DateTimeOffset expiresAt)
    {
        lock (Sync)
        {
            var token = NewToken();
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(expiresMinutes);
            _invites[token] = new Invite(session.Id, role, displayName, expiresAt);
            return token;
        }
    }

    /// <summary>
    /// Null when the invite is unknown or expired.
    /// </summary>
    public Participant? Join(string inviteToken, string? displayName)
    {
        lock (Sync)
        {
            if (!_invites.TryGetValue(inviteToken, out var invite) || invite.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return null;
            }

            var name = string.IsNullOrWhiteSpace(displayName) ? invite.DisplayName : displayName.Trim();
            return AddParticipant(_sessions[invite.SessionId], invite.Role, name);
        }
    }

    /// <summary>
    /// The participant holding a live token, or null for a missing, unknown, expired or left one.
    /// </summary>
    public Participant? Authenticate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        lock (Sync)
        {
            return _tokens.TryGetValue(token, out var p) && p.ExpiresAt > DateTimeOffset.UtcNow && p.LeftUtc is null ? p : null;
        }
    }

    public long AddEvent(Session session, Func<long, StoredEvent> create)
    {
        lock (Sync)
        {
            var stored = create(session.Events.Count + 1);
            session.Events.Add(stored);
            return stored.Seq;
        }
    }

    private Participant AddParticipant(Session session, string role, string displayName)
    {
        var participant = new Participant
        {
            Id = Guid.NewGuid(),
            Session = session,
            Role = role,
            DisplayName = displayName,
            Token = NewToken(),
            ExpiresAt = DateTimeOffset.UtcNow + TokenLifetime,
        };
        session.Participants.Add(participant);
        _tokens[participant.Token] = participant;
        return participant;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
