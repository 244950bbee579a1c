/*
 * Data shapes exchanged with the session server and passed around the app: the device's session
 * identity, server responses, request bodies, and the data carried by realtime presence and links.
 * These records hold no behaviour. An event request carries the same encrypted fields as
 * EncryptedPayload plus the event type and sender role, so the server stores bodies it cannot
 * read.
 */
namespace HipaaTranslator.App.Services.Api;

// ---------- Identity ----------
/// <summary>
/// Who this device is in a session, with the bearer token the server issued for it.
/// </summary>
public sealed record SessionIdentity(
    Guid SessionId,
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt);

// ---------- Responses ----------
public sealed record CreateSessionResponse(
    Guid SessionId,
    Guid ParticipantId,
    string SessionCode,
    string AccessToken,
    DateTimeOffset ExpiresAt);

/// <summary>
/// The invite token serves as the typed join code and as the token in the join link.
/// </summary>
public sealed record CreateInviteResponse(string InviteToken, DateTimeOffset ExpiresAt);

/// <summary>
/// Role and display name come from the server; JoinSessionPage builds the SessionIdentity from
/// these fields.
/// </summary>
public sealed record JoinSessionResponse(
    Guid SessionId,
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    string SessionCode,
    string AccessToken,
    DateTimeOffset ExpiresAt);

/// <summary>
/// A null LeftUtc means the participant is still present; SessionPage lists only those.
/// </summary>
public sealed record ParticipantResponse(
    Guid ParticipantId,
    SessionRole Role,
    string DisplayName,
    DateTimeOffset JoinedUtc,
    DateTimeOffset? LeftUtc);

/// <summary>
/// A stored event; the server only ever sees the encrypted fields.
/// </summary>
public sealed record SessionEventResponse(
    long Seq,
    string EventType,
    string? Ciphertext,
    string? Nonce,
    string? Aad,
    string? KeyId,
    string? Algorithm,
    SessionRole SenderRole,
    DateTimeOffset CreatedUtc);

/// <summary>
/// Seq is the number the server gives the stored event.
/// </summary>
public sealed record AddEventResponse(long Seq);

// ---------- Requests ----------
public sealed record SessionEventRequest(
    string Ciphertext,
    string Nonce,
    string? Aad,
    string? KeyId,
    string Algorithm,
    string EventType,
    SessionRole SenderRole);

public sealed record DeviceRegisterRequest(string DeviceId, string Platform, string? PushToken);

public sealed record CreateLogRequest(
    string Level,
    string Category,
    string Message,
    string? Details,
    string? Exception,
    string? StackTrace,
    Guid? SessionId,
    Guid? ParticipantId,
    string DeviceId,
    string AppVersion,
    string Platform,
    DateTimeOffset CreatedUtc);

// ---------- Realtime and links ----------
public sealed record ParticipantPresence(Guid ParticipantId, SessionRole Role, string DisplayName);

/// <summary>
/// SharedSecret is null when the link had no secret, and JoinSessionPage then warns the user.
/// </summary>
public sealed record JoinLinkData(string Token, string? SharedSecret);

public sealed record SessionLinkData(Guid SessionId);
