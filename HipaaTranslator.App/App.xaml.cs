/*
 * Sets up the application: a light theme, handlers for deep-link events, logging of unhandled and
 * unobserved task exceptions, and one navigation root that opens on a splash page. Join links push
 * a join page built through dependency injection. Session links push a session page only when the
 * stored identity belongs to the linked session. The lifecycle overrides keep the shared
 * foreground flag current and pass app-link requests to the same link service.
 */
using System;
using System.Threading.Tasks;
using HipaaTranslator.App.Services.Api;
using HipaaTranslator.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace HipaaTranslator.App;

public partial class App : Microsoft.Maui.Controls.Application
{
    private readonly IServiceProvider _services;
    private readonly DeepLinkService _deepLinks;
    private readonly IAppLogService _log;
    private readonly SessionAuthStore _authStore;
    private readonly AppActivityState _activityState;
    private readonly ApiSettings _apiSettings;
    /// <summary>
    /// The one navigation stack that every deep-link page is pushed onto; windows created later
    /// reuse it.
    /// </summary>
    private readonly NavigationPage _rootNavigationPage;

    public App(
        IServiceProvider services,
        DeepLinkService deepLinks,
        ApiSettings apiSettings,
        IAppLogService log,
        SessionAuthStore authStore,
        AppActivityState activityState,
        MainPage mainPage)
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Light;

        _services = services;
        _deepLinks = deepLinks;
        _apiSettings = apiSettings;
        _log = log;
        _authStore = authStore;
        _activityState = activityState;
        _deepLinks.JoinLinkReceived += DeepLinks_JoinLinkReceived;
        _deepLinks.SessionLinkReceived += DeepLinks_SessionLinkReceived;
        // Platform code hands raw URIs to this callback, so they reach the same HandleUri as
        // OnAppLinkRequestReceived.
        DeepLinkBridge.RegisterReceiver(uri => _deepLinks.HandleUri(uri));

        // The handler only logs; it does not stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += async (_, args) =>
        {
            await _log.LogErrorAsync("AppDomain", "Unhandled exception", args.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += async (_, args) =>
        {
            // Marks the exception observed before the first await, while the runtime still waits
            // on this handler, so it does not escalate it.
            args.SetObserved();
            await _log.LogErrorAsync("TaskScheduler", "Unobserved task exception", args.Exception);
        };

        _rootNavigationPage = new NavigationPage(new SplashPage(mainPage))
        {
            BarBackgroundColor = Color.FromArgb("#F9FAFB"),
            BarTextColor = Color.FromArgb("#111827")
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // A window the platform creates again in the same process takes the root over from the
        // previous one.
        if (_rootNavigationPage.Parent is Window previous) previous.Page = null;
        return new Window(_rootNavigationPage);
    }
		
    /// <summary>
    /// Runs as async void, so every failure is caught inside and logged rather than escaping to the
    /// event raiser.
    /// </summary>
    private async void DeepLinks_JoinLinkReceived(object? sender, JoinLinkData e)
    {
        // Navigation touches the UI, and the event may be raised off the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // A null, empty or whitespace secret picks the token-only constructor, and the
                // other arguments come from the service provider.
                JoinSessionPage page = string.IsNullOrWhiteSpace(e.SharedSecret)
                    ? ActivatorUtilities.CreateInstance<JoinSessionPage>(_services, e.Token)
                    : ActivatorUtilities.CreateInstance<JoinSessionPage>(_services, e.Token, e.SharedSecret);

                await _rootNavigationPage.Navigation.PushAsync(page);
                // Logs only the token's length, never the token itself.
                await _log.LogInfoAsync("App", "Deep link handled", $"TokenLength={e.Token.Length}");
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "Deep link handling failed", ex);
            }
        });
    }

    private async void DeepLinks_SessionLinkReceived(object? sender, SessionLinkData e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                SessionIdentity? identity = await _authStore.LoadAsync();
                // Links arrive without their own credentials, so they are ignored when nothing is
                // stored or the stored session differs.
                if (identity is null || identity.SessionId != e.SessionId)
                {
                    return;
                }

                // The "N" format gives 32 hex digits with no dashes; for a session id starting
                // 3f2a9c, the code is "3F2A9C".
                string sessionCode = identity.SessionId.ToString("N")[..6].ToUpperInvariant();
                SessionPage page = ActivatorUtilities.CreateInstance<SessionPage>(_services, identity, sessionCode);
                await _rootNavigationPage.Navigation.PushAsync(page);
            }
            catch (Exception ex)
            {
                await _log.LogErrorAsync("App", "Session deep link handling failed", ex,
                    $"SessionId={e.SessionId:D}");
            }
        });
    }
		
    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        // Converts to a string so this path matches the bridge route.
        _deepLinks.HandleUri(uri.ToString());
    }

    protected override void OnStart()
    {
        base.OnStart();
        // OnStart and OnResume both mark the app foreground, and OnSleep clears the flag.
        _activityState.SetForeground(isForeground: true);
        // The logging task is discarded, so startup does not wait for it.
        _ = _log.LogInfoAsync("App", "App started", "ApiBaseUrl=" + _apiSettings.ApiBaseUrl);
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        _activityState.SetForeground(isForeground: false);
    }

    protected override void OnResume()
    {
        base.OnResume();
        _activityState.SetForeground(isForeground: true);
    }
}
