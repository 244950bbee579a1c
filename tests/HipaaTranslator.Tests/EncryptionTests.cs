/*
 * Checks session-level encryption of events. Two devices share one session key only after the
 * secret exported on the first device has been imported on the second. Tampering with the
 * associated data or the ciphertext, using a legacy key id, or importing a malformed secret is
 * each rejected with its own exception. A second test shows that the key outlives a device restart
 * without the exported secret appearing in plain form in the preferences file.
 */
using HipaaTranslator.App.Services.Api;

namespace HipaaTranslator.Tests;

public sealed class EncryptionTests
{
    [Fact]
    public async Task Event_sealed_on_one_device_opens_only_where_the_exported_secret_was_imported()
    {
        await using var server = await TestServer.StartAsync();
        var sessionId = Guid.NewGuid();
        // Associated data is bound into the seal, so changing it later must make decryption fail
        // even with the right key.
        const string aad = "session=s|role=Provider|utc=t";
        string secret;
        EncryptedPayload sealedEvent;
        // The first device is disposed before the second starts, so the secret string is the only
        // thing carried between them.
        using (var provider = await Device.StartAsync(server))
        {
            secret = await SessionKeyBootstrap.ExportSharedSecretAsync(sessionId);
            sealedEvent = await provider.Service<IEncryptor>().EncryptAsync(sessionId, "{\"Canonical\":\"Hello\"}", aad, default);
            Assert.Equal(("AES-256-GCM", aad), (sealedEvent.Algorithm, sealedEvent.Aad));
            Assert.DoesNotContain("Hello", sealedEvent.Ciphertext);
            var again = await provider.Service<IEncryptor>().EncryptAsync(sessionId, "{\"Canonical\":\"Hello\"}", aad, default);
            // Sealing identical input twice must use a fresh nonce each time.
            Assert.NotEqual(sealedEvent.Nonce, again.Nonce);
        }

        using var patient = await Device.StartAsync(server);
        var decryptor = patient.Service<IEncryptor>();
        // Before the import this device has a key of its own.
        await Assert.ThrowsAsync<SessionKeyMismatchException>(() => decryptor.DecryptAsync(sessionId, sealedEvent, default));
        await SessionKeyBootstrap.ImportSharedSecretAsync(sessionId, secret);
        Assert.Equal("{\"Canonical\":\"Hello\"}", await decryptor.DecryptAsync(sessionId, sealedEvent, default));

        // Changing only the role in the associated data is enough to fail authentication, and it
        // is reported as a key mismatch.
        await Assert.ThrowsAsync<SessionKeyMismatchException>(() => decryptor.DecryptAsync(sessionId, sealedEvent with { Aad = aad.Replace("Provider", "Patient") }, default));
        var flipped = Convert.FromBase64String(sealedEvent.Ciphertext);
        // Flipping the lowest bit of the first ciphertext byte must also fail authentication.
        flipped[0] ^= 1;
        await Assert.ThrowsAsync<SessionKeyMismatchException>(() => decryptor.DecryptAsync(sessionId, sealedEvent with { Ciphertext = Convert.ToBase64String(flipped) }, default));
        // A key id ending in ":v1" is rejected as a legacy payload rather than as a key mismatch.
        await Assert.ThrowsAsync<LegacySessionPayloadException>(() => decryptor.DecryptAsync(sessionId, sealedEvent with { KeyId = "abc:v1" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => SessionKeyBootstrap.ImportSharedSecretAsync(sessionId, "too-short"));
    }

    [Fact]
    public async Task Session_key_survives_a_restart_and_is_stored_wrapped()
    {
        await using var server = await TestServer.StartAsync();
        var sessionId = Guid.NewGuid();
        var data = Device.NewFolder();
        EncryptedPayload sealedEvent;
        string secret;
        using (var device = await Device.StartAsync(server, data: data))
        {
            secret = await SessionKeyBootstrap.ExportSharedSecretAsync(sessionId);
            sealedEvent = await device.Service<IEncryptor>().EncryptAsync(sessionId, "kept", "aad", default);
        }

        // The exported secret string must not appear verbatim in the saved preferences.
        Assert.DoesNotContain(secret, File.ReadAllText(Path.Combine(data, "preferences.json")));
        // Restarting on the same data folder must reload the key and open the event sealed before
        // the restart.
        using var restarted = await Device.StartAsync(server, data: data);
        Assert.Equal("kept", await restarted.Service<IEncryptor>().DecryptAsync(sessionId, sealedEvent, default));
    }
}
