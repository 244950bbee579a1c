/*
 * Chooses either the device engine or Azure for each speech request and logs the choice and its
 * outcome. Native speech is used when the saved profile prefers it or when running on an iOS
 * virtual device. Otherwise Azure must be enabled and configured; if it is not, the call logs an
 * error and throws. Azure failures are logged with configuration flags and then rethrown to the
 * caller.
 */
using HipaaTranslator.Azure;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.Core.Services;
using Microsoft.Maui.Devices;

namespace HipaaTranslator.App.Services;

public sealed class PreferredTextToSpeechService : ITextToSpeechService
{
    private readonly DeviceTextToSpeechService _nativeTextToSpeech;
    private readonly AzureTextToSpeechService _azureTextToSpeech;
    private readonly AzureServiceOptions _azureOptions;
    private readonly UserProfileService _profileService;
    private readonly IAppLogService _log;

    public PreferredTextToSpeechService(
        DeviceTextToSpeechService nativeTextToSpeech,
        AzureTextToSpeechService azureTextToSpeech,
        AzureServiceOptions azureOptions,
        UserProfileService profileService,
        IAppLogService log)
    {
        _nativeTextToSpeech = nativeTextToSpeech;
        _azureTextToSpeech = azureTextToSpeech;
        _azureOptions = azureOptions;
        _profileService = profileService;
        _log = log;
    }

    public async Task SpeakAsync(string text, string speechLocale, CancellationToken ct)
    {
        // The profile is loaded on every call, so a changed preference takes effect on the next
        // request.
        var profile = _profileService.Load();
        var useNative = profile.TextToSpeechPreference == TextToSpeechPreference.Native ||
                        ShouldUseNativeTtsOnThisDevice();

        if (useNative)
        {
            // The log label separates an explicit Native choice from a forced fallback. For
            // example, an AI preference on an iOS simulator logs "NativeFallback".
            var preference = profile.TextToSpeechPreference == TextToSpeechPreference.Native
                ? "Native"
                : "NativeFallback";

            await _log.LogInfoAsync(
                "PreferredTTS",
                "Using native TTS engine",
                $"Preference={preference}; Locale={speechLocale}; TextLength={text.Length}",
                null,
                ct);

            // Exceptions from the native engine propagate directly, without an error log entry and
            // without trying Azure.
            await _nativeTextToSpeech.SpeakAsync(text, speechLocale, ct);
            await _log.LogInfoAsync(
                "PreferredTTS",
                "Native TTS completed",
                $"Preference={preference}; Locale={speechLocale}; TextLength={text.Length}",
                null,
                ct);
            return;
        }

        // The call throws instead of falling back to native speech when Azure is not enabled or
        // not configured.
        if (!_azureOptions.UseAzureTextToSpeech || !_azureOptions.HasSpeechConfiguration())
        {
            var details = $"Preference=AI; UseAzureTextToSpeech={_azureOptions.UseAzureTextToSpeech}; HasSpeechConfiguration={_azureOptions.HasSpeechConfiguration()}; Locale={speechLocale}";
            await _log.LogErrorAsync(
                "PreferredTTS",
                "Azure TTS selected but not configured",
                null,
                details,
                null,
                ct);
            throw new InvalidOperationException("AI TTS is selected, but Azure Speech Text-to-Speech is not configured.");
        }

        try
        {
            await _log.LogInfoAsync(
                "PreferredTTS",
                "Using Azure TTS engine",
                $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}",
                null,
                ct);

            await _azureTextToSpeech.SpeakAsync(text, speechLocale, ct);
            await _log.LogInfoAsync(
                "PreferredTTS",
                "Azure TTS completed",
                $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}",
                null,
                ct);
        }
        catch (Exception ex)
        {
            // The context records only whether region and endpoint are set, not their values,
            // alongside the locale and text length.
            var context = $"Preference=AI; Locale={speechLocale}; TextLength={text.Length}; RegionSet={!string.IsNullOrWhiteSpace(_azureOptions.SpeechRegion)}; EndpointSet={!string.IsNullOrWhiteSpace(_azureOptions.SpeechEndpoint)}";
            await _log.LogErrorAsync(
                "PreferredTTS",
                "Azure TTS failed",
                ex,
                context,
                null,
                ct);
            // A bare throw rethrows the original exception with its stack trace after it has been
            // logged.
            throw;
        }
    }

    /// <summary>
    /// Returns true only for an iOS simulator or other virtual iOS device. Physical iOS devices and
    /// all other platforms use the profile preference.
    /// </summary>
    private static bool ShouldUseNativeTtsOnThisDevice()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.iOS &&
               DeviceInfo.Current.DeviceType == DeviceType.Virtual;
    }
}
