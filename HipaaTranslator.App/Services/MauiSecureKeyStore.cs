/*
 * Keeps a 32-byte random wrapping key for each id in platform secure storage, base64-encoded.
 * GetOrCreateWrapKeyAsync returns the stored key or creates and stores a new one. After
 * DeleteWrapKeyAsync, the next get creates a different key.
 */
using System.Security.Cryptography;
using HipaaTranslator.Core.Security;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.App.Services;

public sealed class MauiSecureKeyStore : ISecureKeyStore
{
    public async Task<byte[]> GetOrCreateWrapKeyAsync(
        string wrapKeyId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var existing = await SecureStorage.GetAsync(wrapKeyId).ConfigureAwait(false);

        // An empty or whitespace value is treated as missing, so a new key is generated and
        // overwrites it.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return Convert.FromBase64String(existing);
        }

        var key = RandomNumberGenerator.GetBytes(32);

        await SecureStorage.SetAsync(
                wrapKeyId,
                Convert.ToBase64String(key))
            .ConfigureAwait(false);

        return key;
    }

    public Task DeleteWrapKeyAsync(
        string wrapKeyId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        SecureStorage.Remove(wrapKeyId);

        return Task.CompletedTask;
    }
}
