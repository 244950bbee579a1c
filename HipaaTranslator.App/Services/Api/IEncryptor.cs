/*
 * Contract for encrypting and decrypting text per session, taking additional authenticated data on
 * encryption.
 */
namespace HipaaTranslator.App.Services.Api;

public interface IEncryptor
{
    Task<EncryptedPayload> EncryptAsync(Guid sessionId, string plaintext, string aad, CancellationToken ct);

    Task<string> DecryptAsync(Guid sessionId, EncryptedPayload payload, CancellationToken ct);
}
