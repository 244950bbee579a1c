namespace HipaaTranslator.App.Services.Api;

/// <summary>
/// One encrypted event body. Ciphertext and Nonce are Base64; Aad is the plain associated data the
/// ciphertext is bound to.
/// </summary>
public sealed record EncryptedPayload(string Ciphertext, string Nonce, string? Aad, string? KeyId, string Algorithm);

/// <summary>
/// The payload was not sealed with this device's key for the session, or was changed on the way.
/// </summary>
public sealed class SessionKeyMismatchException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The payload uses an older key scheme this app no longer reads.
/// </summary>
public sealed class LegacySessionPayloadException(string message) : Exception(message);
