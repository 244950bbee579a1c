/*
 * Tests the Azure speech and translation adapters, and the stubs used when Azure settings are
 * absent. Recognition reads a text file named by an environment variable, and speech output goes
 * to the console, so the tests set process-wide environment variables and console output and reset
 * them in finally blocks. Test parallelization is off for the assembly, so one test's settings
 * can't leak into another test that is running at the same time. The later tests start a full
 * device against the test server and check both which voice the user profile selects and how
 * failures are shown and logged.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.Azure;
using HipaaTranslator.Core.Services;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Maui.Controls;

namespace HipaaTranslator.Tests;

public sealed class AzureAdapterTests
{
    /// <summary>
    /// Options shared by the direct adapter tests; the adapters are built from these values alone,
    /// without a device or a settings file.
    /// </summary>
    private static readonly AzureServiceOptions Speech = new() { SpeechKey = "key", SpeechRegion = "local" };

    [Fact]
    public async Task Recognition_returns_the_spoken_line_blank_speech_as_empty_and_missing_microphone_is_unavailable()
    {
        // The microphone file holds one spoken line followed by a blank line, so two recognitions
        // can check a real phrase and silence in turn.
        var mic = Path.Combine(Device.NewFolder(), "microphone.txt");
        File.WriteAllText(mic, "Where does it hurt\n\n");
        var stt = new AzureSpeechToTextService(Speech);
        try
        {
            Environment.SetEnvironmentVariable(AudioConfig.MicrophoneFileVariable, mic);
            Assert.Equal("Where does it hurt", (await stt.RecognizeOnceAsync("en-US", default)).Text);
            // The second call meets the blank line and must return an empty string rather than
            // throw or repeat the first phrase.
            Assert.Equal(string.Empty, (await stt.RecognizeOnceAsync("en-US", default)).Text);

            // With no microphone file named, recognition must fail with the dedicated exception
            // rather than return empty text.
            Environment.SetEnvironmentVariable(AudioConfig.MicrophoneFileVariable, null);
            await Assert.ThrowsAsync<MicrophoneUnavailableException>(() => stt.RecognizeOnceAsync("en-US", default));
        }
        finally
        {
            // Cleared again here so a failed assertion above can't leave later tests with a
            // microphone file set.
            Environment.SetEnvironmentVariable(AudioConfig.MicrophoneFileVariable, null);
        }
    }

    [Fact]
    public async Task Azure_voice_speaks_with_the_locale_voice_and_fails_without_audio()
    {
        var output = new CapturedOutput();
        // Azure speech with no speaker setting is written to the console, so the console is
        // redirected into a buffer that the assertion can read.
        Console.SetOut(output);
        Environment.SetEnvironmentVariable(AudioConfig.SpeakerVariable, null);
        var tts = new AzureTextToSpeechService(Speech);

        await tts.SpeakAsync("Hola", "es-MX", default);
        Assert.Contains("[azure speech es-MX es-MX-DaliaNeural] Hola", output.ToString());

        try
        {
            // Setting the speaker variable to "off" makes synthesis fail; the error message must
            // mention that it was canceled.
            Environment.SetEnvironmentVariable(AudioConfig.SpeakerVariable, "off");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => tts.SpeakAsync("Hola", "es-MX", default));
            Assert.Contains("canceled", ex.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AudioConfig.SpeakerVariable, null);
        }
    }

    [Fact]
    public async Task Preferred_voice_follows_the_profile()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        var profiles = device.Service<UserProfileService>();
        var tts = device.Service<ITextToSpeechService>();

        // The Native preference must route speech to the device voice, and the Ai preference to
        // the Azure voice, within one running device.
        profiles.Save(new UserProfile("Ana", "es", TextToSpeechPreference.Native, null));
        await tts.SpeakAsync("Hola", "es-MX");
        profiles.Save(new UserProfile("Ana", "es", TextToSpeechPreference.Ai, null));
        await tts.SpeakAsync("Hola", "es-MX");

        var said = device.Output.ToString();
        Assert.Contains("[device speech es-MX] Hola", said);
        Assert.Contains("[azure speech es-MX es-MX-DaliaNeural] Hola", said);
    }

    [Fact]
    public async Task Without_azure_settings_the_stub_services_fail_with_the_logged_error_message()
    {
        await using var server = await TestServer.StartAsync();
        // With azure: false no settings file is written, so the container falls back to the stub
        // services checked below.
        using var device = await Device.StartAsync(server, azure: false);
        Assert.IsType<StubSpeechToTextService>(device.Service<ISpeechToTextService>());
        Assert.IsType<StubTranslateService>(device.Service<ITranslateService>());

        await device.StartSessionAsync(twoDevices: false);
        await device.DoAsync("== ConversationPage", "tap StartButton");
        await device.WaitUntilAsync(() => device.Element<Label>("StatusLabel").Text == "Ready");
        // The alert shows only the generic text; the configuration detail goes to the server log,
        // as the next two lines check.
        var alert = await device.DoAsync("ALERT: Error - Error occured and has been logged", "tap ProviderSpeakButton");
        Assert.DoesNotContain("not configured", alert);
        await Eventually.True(() => server.Logged("Provider speak failed"));

        // AI voice chosen with no speech settings is logged and thrown, never silently replaced.
        device.Service<UserProfileService>().Save(new UserProfile("", "en", TextToSpeechPreference.Ai, null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => device.Service<ITextToSpeechService>().SpeakAsync("Hello", "en-US"));
        await Eventually.True(() => server.Logged("Azure TTS selected but not configured"));
    }
}
