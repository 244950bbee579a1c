namespace HipaaTranslator.Core.Security;

/// <summary>
/// Keeps device-bound wrap keys that protect other key material at rest.
/// </summary>
public interface ISecureKeyStore
{
    Task<byte[]> GetOrCreateWrapKeyAsync(string wrapKeyId, CancellationToken ct);

    Task DeleteWrapKeyAsync(string wrapKeyId, CancellationToken ct);
}
