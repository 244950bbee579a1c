using System.Buffers.Text;
using System.Security.Cryptography;
using HipaaTranslator.Core.Security;
using HipaaTranslator.App.Services;

namespace HipaaTranslator.App.Services.Api;

/// <summary>
/// One AES-256 key per session, kept in preferences wrapped (AES-GCM) with this device's secure
/// wrap key. The key is exported as a URL-safe secret for the invite link and imported from it on
/// the joining device; the server never sees it.
/// </summary>
public static class SessionKeyBootstrap
{
    private const string WrapKeyId = "session_key_wrap_v1";

    public static ISecureKeyStore KeyStore { get; set; } = new MauiSecureKeyStore();

    /// <summary>
    /// Creates the key the first time this device needs it; a device that joined without the
    /// secret therefore ends up with a key of its own that cannot read the others' events.
    /// </summary>
    public static async Task<byte[]> GetOrCreateSessionKeyAsync(Guid sessionId, CancellationToken ct = default)
    {
        var stored = await LoadSessionKeyAsync(sessionId, ct);
        if (stored is not null)
        {
            return stored;
        }

        var key = RandomNumberGenerator.GetBytes(32);
        await SaveSessionKeyAsync(sessionId, key, ct);
        return key;
    }

    public static async Task<string> ExportSharedSecretAsync(Guid sessionId)
    {
        var key = await GetOrCreateSessionKeyAsync(sessionId);
        return Base64Url.EncodeToString(key);
    }

    /// <summary>
    /// Replaces this device's key for the session with the one in the secret.
    /// </summary>
    public static async Task ImportSharedSecretAsync(Guid sessionId, string sharedSecret, CancellationToken ct = default)
    {
        byte[] key;
        try
        {
            key = Base64Url.DecodeFromChars(sharedSecret.Trim());
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("The shared secret is not valid.", nameof(sharedSecret), ex);
        }

        if (key.Length != 32)
        {
            throw new ArgumentException("The shared secret is not valid.", nameof(sharedSecret));
        }

        await SaveSessionKeyAsync(sessionId, key, ct);
    }

    private static async Task<byte[]?> LoadSessionKeyAsync(Guid sessionId, CancellationToken ct)
    {
        var raw = Preferences.Get(PreferenceKey(sessionId), string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var wrapped = Convert.FromBase64String(raw);
        var wrapKey = await KeyStore.GetOrCreateWrapKeyAsync(WrapKeyId, ct);
        var key = new byte[wrapped.Length - AesGcm.NonceByteSizes.MaxSize - AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(wrapKey, AesGcm.TagByteSizes.MaxSize);
        aes.Decrypt(
            wrapped.AsSpan(0, AesGcm.NonceByteSizes.MaxSize),
            wrapped.AsSpan(AesGcm.NonceByteSizes.MaxSize, key.Length),
            wrapped.AsSpan(AesGcm.NonceByteSizes.MaxSize + key.Length),
            key,
            sessionId.ToByteArray());
        return key;
    }

    private static async Task SaveSessionKeyAsync(Guid sessionId, byte[] key, CancellationToken ct)
    {
        var wrapKey = await KeyStore.GetOrCreateWrapKeyAsync(WrapKeyId, ct);
        // Stored as nonce | ciphertext | tag, bound to the session id.
        var wrapped = new byte[AesGcm.NonceByteSizes.MaxSize + key.Length + AesGcm.TagByteSizes.MaxSize];
        var nonce = wrapped.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(wrapKey, AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(
            nonce,
            key,
            wrapped.AsSpan(AesGcm.NonceByteSizes.MaxSize, key.Length),
            wrapped.AsSpan(AesGcm.NonceByteSizes.MaxSize + key.Length),
            sessionId.ToByteArray());
        Preferences.Set(PreferenceKey(sessionId), Convert.ToBase64String(wrapped));
    }

    private static string PreferenceKey(Guid sessionId) => $"session-key-{sessionId:D}";
}
