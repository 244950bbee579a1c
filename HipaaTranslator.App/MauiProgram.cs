/*
 * Builds the app: it reads optional Azure settings from a packaged JSON file, registers HTTP
 * clients, stores, services and pages with the container, and picks the Azure or stub speech and
 * translation services by whether those settings are complete. The choice is made once here, so a
 * changed settings file takes effect only on the next launch. Pages that take runtime arguments
 * are not registered here; callers build them with ActivatorUtilities against this container.
 */
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.Azure;
using HipaaTranslator.Core.Services;
using Microsoft.Extensions.Configuration;

namespace HipaaTranslator.App;

public static class MauiProgram
{
    /// <summary>
    /// The file must be packaged with the app; it is looked up by this name.
    /// </summary>
    public const string AzureSettingsFile = "appsettings.local.json";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Azure keys come from an optional app package file, section "Azure"; without it the
        // Stub services report the missing configuration.
        var azureOptions = new AzureServiceOptions();
        // CreateMauiApp is synchronous, so the async package file calls are waited on here.
        if (FileSystem.AppPackageFileExistsAsync(AzureSettingsFile).GetAwaiter().GetResult())
        {
            using var settings = FileSystem.OpenAppPackageFileAsync(AzureSettingsFile).GetAwaiter().GetResult();
            builder.Configuration.AddJsonStream(settings);
            // Only the "Azure" section is bound; any key the file leaves out keeps its
            // AzureServiceOptions default.
            builder.Configuration.GetSection("Azure").Bind(azureOptions);
        }

        var services = builder.Services;
        // The bound instance itself is registered, so every consumer sees the same values.
        services.AddSingleton(azureOptions);
        // A typed client for the session API; the two named clients are looked up by their class
        // names.
        services.AddHttpClient<SessionApiClient>();
        services.AddHttpClient(nameof(AppLogService));
        services.AddHttpClient(nameof(AzureTranslateService));

        services.AddSingleton<ApiSettings>();
        services.AddSingleton<DeepLinkService>();
        services.AddSingleton<SessionAuthStore>();
        services.AddSingleton<AppActivityState>();
        services.AddSingleton<SessionScreenState>();
        services.AddSingleton<SessionRosterStore>();
        services.AddSingleton<SessionFlowStore>();
        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<UserProfileService>();
        services.AddSingleton<AccessibilityService>();
        services.AddSingleton<DeviceAudioStatusService>();
        services.AddSingleton<IAppLogService, AppLogService>();
        services.AddSingleton<IUserMessageService, UserMessageService>();
        services.AddSingleton<IEncryptor, SessionEncryptor>();
        // Transient, so every resolve gets a new realtime client.
        services.AddTransient<SessionRealtimeClient>();
        services.AddTransient<DeviceRegistrationService>();

        // The stub is chosen when speech settings are incomplete.
        if (azureOptions.HasSpeechConfiguration())
            services.AddSingleton<ISpeechToTextService, AzureSpeechToTextService>();
        else
            services.AddSingleton<ISpeechToTextService, StubSpeechToTextService>();

        if (azureOptions.HasTranslatorConfiguration())
            services.AddSingleton<ITranslateService, AzureTranslateService>();
        else
            services.AddSingleton<ITranslateService, StubTranslateService>();

        services.AddSingleton<DeviceTextToSpeechService>();
        // Both engines are registered under their own types so they can be resolved directly
        // alongside the preferred service.
        services.AddSingleton<AzureTextToSpeechService>();
        services.AddSingleton<ITextToSpeechService, PreferredTextToSpeechService>();

        // Pages are transient, so each navigation gets a fresh instance.
        services.AddTransient<MainPage>();
        services.AddTransient<StartSessionPage>();
        services.AddTransient<SettingsPage>();

        return builder.Build();
    }
}
