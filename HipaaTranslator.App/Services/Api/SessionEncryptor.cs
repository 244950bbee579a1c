/*
 * Seals and opens event bodies for one session with AES-GCM, using the session key from
 * SessionKeyBootstrap. Encryption returns the ciphertext with its tag and the nonce as Base64,
 * along with the aad, a versioned key id and the algorithm name. Decryption checks the scheme,
 * splits the tag off the end and verifies it against the aad, so both sides must pass the same aad
 * string.
 */
using System.Security.Cryptography;
using System.Text;

namespace HipaaTranslator.App.Services.Api;

/// <summary>
/// AES-256-GCM with the session's key, a fresh 12-byte nonce per event and the aad string bound as
/// associated data.
/// </summary>
public sealed class SessionEncryptor : IEncryptor
{
    /// <summary>
    /// Compared without regard to case on decryption.
    /// </summary>
    public const string AlgorithmName = "AES-256-GCM";

    public async Task<EncryptedPayload> EncryptAsync(Guid sessionId, string plaintext, string aad, CancellationToken ct)
    {
        // A device holding no key yet gets a new one here, so events it seals before importing a
        // secret can only be opened by itself.
        var key = await SessionKeyBootstrap.GetOrCreateSessionKeyAsync(sessionId, ct);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // NonceByteSizes.MaxSize is 12 bytes, drawn fresh on every call.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        // The tag is appended to the ciphertext.
        var sealedBytes = new byte[plain.Length + AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
        // For a 5-byte plaintext the output is 5 + 16 = 21 bytes, with the tag in the last 16.
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), Encoding.UTF8.GetBytes(aad));
        return new EncryptedPayload(
            Convert.ToBase64String(sealedBytes),
            Convert.ToBase64String(nonce),
            aad,
            KeyId(sessionId),
            AlgorithmName);
    }

    public async Task<string> DecryptAsync(Guid sessionId, EncryptedPayload payload, CancellationToken ct)
    {
        // Key ids ending in ":v1", or any other algorithm name, are rejected as legacy before a
        // key is loaded.
        if (payload.KeyId?.EndsWith(":v1", StringComparison.OrdinalIgnoreCase) == true ||
            !string.Equals(payload.Algorithm, AlgorithmName, StringComparison.OrdinalIgnoreCase))
        {
            throw new LegacySessionPayloadException($"Unsupported payload scheme {payload.Algorithm} ({payload.KeyId}).");
        }

        var key = await SessionKeyBootstrap.GetOrCreateSessionKeyAsync(sessionId, ct);
        try
        {
            var sealedBytes = Convert.FromBase64String(payload.Ciphertext);
            var nonce = Convert.FromBase64String(payload.Nonce);
            // A 21-byte blob gives tagStart 5; a blob shorter than 16 bytes makes it negative, and
            // allocating the array then throws OverflowException, which the filter below catches.
            var tagStart = sealedBytes.Length - AesGcm.TagByteSizes.MaxSize;
            var plain = new byte[tagStart];
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // A null aad is treated as an empty string.
            aes.Decrypt(nonce, sealedBytes.AsSpan(0, tagStart), sealedBytes.AsSpan(tagStart), plain, Encoding.UTF8.GetBytes(payload.Aad ?? string.Empty));
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException or OverflowException)
        {
            throw new SessionKeyMismatchException("The event cannot be opened with this device's session key.", ex);
        }
    }

    /// <summary>
    /// The "N" form is 32 hex digits without dashes, followed by ":v2".
    /// </summary>
    private static string KeyId(Guid sessionId) => $"{sessionId:N}:v2";
}
