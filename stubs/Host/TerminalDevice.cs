// Stand-in for the phone or desktop OS that hosts the MAUI app: a terminal device. It sets MAUI's
// platform hooks (Platform.cs), answers alerts, action sheets and the microphone permission,
// starts the app through MauiProgram.CreateMauiApp() and its window, renders the current page as
// text and runs typed commands (see Run). MAUI keeps these hooks internal, hence reflection and
// Harmony here.
using System.Reflection;
using HarmonyLib;
using HipaaTranslator.App;
using HipaaTranslator.App.Services.Api;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.Host;

public sealed record HostOptions(
    string DataDirectory,
    bool HasMicrophone = true,
    bool HasSpeaker = true,
    IReadOnlyDictionary<string, string>? Preferences = null,
    string? PackageDirectory = null)
{
    public static HostOptions Parse(string[] args)
    {
        var data = Path.Combine(Path.GetTempPath(), "hipaa-translator-device");
        bool mic = true, speaker = true;
        var prefs = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": data = args[++i]; break;
                case "--no-mic": mic = false; break;
                case "--no-speaker": speaker = false; break;
                case "--pref":
                    var pair = args[++i].Split('=', 2);
                    prefs[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
                    break;
                default: throw new ArgumentException($"Unknown option {args[i]}. Options: --data DIR, --no-mic, --no-speaker, --pref KEY=VALUE");
            }
        }

        return new HostOptions(data, mic, speaker, prefs);
    }
}

public sealed class TerminalDevice
{
    private static readonly object PatchSync = new();
    private static bool _patched;
    private static TerminalDevice? _current;

    private readonly Queue<string> _answers = new();
    private readonly HostOptions _options;
    private readonly TextWriter _output;
    private Window _window = null!;
    private Page? _shownPage;

    private TerminalDevice(HostOptions options, TextWriter output)
    {
        _options = options;
        _output = output;
        Loop = new MainLoop(ex => output.WriteLine($"ERROR: {ex.GetType().Name}: {ex.Message}"));
        Dispatcher = new HostDispatcher(Loop);
    }

    public MainLoop Loop { get; }
    public HostDispatcher Dispatcher { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public NavigationPage Root => (NavigationPage)_window.Page!;
    public Page CurrentPage => Root.Navigation.ModalStack.LastOrDefault() ?? Root.CurrentPage;
    public string MicrophoneFile => Path.Combine(_options.DataDirectory, "microphone.txt");

    /// <summary>
    /// Sets the platform hooks for this device, then starts the app on its main thread.
    /// </summary>
    public static TerminalDevice Start(HostOptions options, TextWriter output)
    {
        var device = new TerminalDevice(options, output);
        _current = device;
        Console.SetOut(output);
        device.SetPlatformHooks();
        device.Loop.InvokeAsync(() => { device.StartApp(); return true; }).GetAwaiter().GetResult();
        device.Settle();
        return device;
    }

    /// <summary>
    /// Waits until the work the start or a command set off on the main thread has ended (a new
    /// page shown and loaded), or it waits for the microphone.
    /// </summary>
    private void Settle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Loop.IsBusy && !SpeechRecognizer.IsWaitingForSpeech && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }
    }

    private void SetPlatformHooks()
    {
        var data = Directory.CreateDirectory(_options.DataDirectory).FullName;
        DispatcherProvider.SetCurrent(Dispatcher);
        Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => Loop.IsCurrent), (Action<Action>)(a => Loop.Post(_ => a(), null)));
        Hook(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(data, "preferences.json")));
        Hook(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(data, "secure-storage.json")));
        Hook(typeof(FileSystem), "SetCurrent", new HostFileSystem(data, _options.PackageDirectory ?? AppContext.BaseDirectory));
        Hook(typeof(Clipboard), "SetDefault", new HostClipboard(_output));
        Hook(typeof(Share), "SetDefault", new HostShare(_output));
        Hook(typeof(TextToSpeech), "SetDefault", new HostTextToSpeech(_output, _options.HasSpeaker));
        Hook(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo(Path.GetFileName(data)));
        Hook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Hook(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Hook(typeof(Vibration), "SetDefault", new HostVibration(_output));
        Hook(typeof(SemanticScreenReader), "SetDefault", new HostScreenReader(_output));
        foreach (var (key, value) in _options.Preferences ?? new Dictionary<string, string>())
        {
            Preferences.Set(key, value);
        }

        // The Speech SDK stand-in reads the microphone file and knows whether a speaker exists.
        Environment.SetEnvironmentVariable(AudioConfig.MicrophoneFileVariable, _options.HasMicrophone ? MicrophoneFile : null);
        Environment.SetEnvironmentVariable(AudioConfig.SpeakerVariable, _options.HasSpeaker ? null : "off");
        PatchAlertsAndPermissions();
    }

    private void StartApp()
    {
        MauiApp = MauiProgram.CreateMauiApp();
        var app = (Microsoft.Maui.Controls.Application)MauiApp.Services.GetRequiredService<IApplication>();
        Microsoft.Maui.Controls.Application.Current = app;
        _window = (Window)((IApplication)app).CreateWindow(null);
        var animations = new AnimationManager(new HostTicker(Dispatcher));
        _window.Handler = new HostWindowHandler(new MauiContext(new HostServices(MauiApp.Services, animations)));
        Root.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NavigationPage.CurrentPage)) ReportPage();
        };
        ReportPage();
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
    }

    private void ReportPage()
    {
        var page = CurrentPage;
        if (ReferenceEquals(page, _shownPage)) return;
        _shownPage = page;
        _output.WriteLine($"== {page.GetType().Name}: {page.Title}");
    }

    /// <summary>
    /// Runs one command; returns when the work it started has ended or waits for the microphone.
    /// </summary>
    public bool Execute(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        var argument = parts.Length > 1 ? parts[1] : string.Empty;
        switch (parts[0].ToLowerInvariant())
        {
            case "quit":
                Loop.InvokeAsync(() => { ((IWindow)_window).Destroying(); return true; }).Wait();
                Loop.Stop();
                return false;
            case "wait":
                Thread.Sleep(int.Parse(argument));
                return true;
            case "say":
                // One line per utterance; a blank line is silence.
                using (var mic = OpenExclusive(MicrophoneFile)) mic.Write(System.Text.Encoding.UTF8.GetBytes(argument + "\n"));
                _output.WriteLine($"(microphone hears: \"{argument}\")");
                return true;
            case "answer":
                lock (_answers) _answers.Enqueue(argument);
                return true;
        }

        try
        {
            Loop.InvokeAsync(() => { RunOnMain(parts[0].ToLowerInvariant(), argument); return true; }).GetAwaiter().GetResult();
            Settle();
        }
        catch (Exception ex)
        {
            _output.WriteLine($"! {ex.Message}");
        }

        return true;
    }

    private void RunOnMain(string command, string argument)
    {
        var args = argument.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "show":
                Screen.Render(CurrentPage, _output);
                break;
            case "tap":
                Screen.Tap(Screen.Find(CurrentPage, argument));
                break;
            case "type":
                Screen.Find<InputView>(CurrentPage, args[0]).Text = argument.Length > args[0].Length ? argument[(args[0].Length + 1)..] : string.Empty;
                break;
            case "pick":
                Screen.Pick(Screen.Find<Picker>(CurrentPage, args[0]), argument[(args[0].Length + 1)..]);
                break;
            case "toggle":
                var toggle = Screen.Find<Switch>(CurrentPage, argument);
                toggle.IsToggled = !toggle.IsToggled;
                break;
            case "row":
                Screen.TapInRow(Screen.Find<ItemsView>(CurrentPage, args[0]), int.Parse(args[1]), args[2]);
                break;
            case "link":
                DeepLinkBridge.Handle(argument);
                break;
            case "sleep":
                ((IWindow)_window).Stopped();
                break;
            case "resume":
                ((IWindow)_window).Resumed();
                break;
            case "back":
                if (Root.Navigation.NavigationStack.Count > 1) _ = Root.PopAsync();
                break;
            default:
                throw new InvalidOperationException($"Unknown command '{command}'. Commands: show, tap, type, pick, toggle, row, say, link, answer, sleep, resume, back, wait, quit.");
        }

        ReportPage();
    }

    private static FileStream OpenExclusive(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
            }
            catch (IOException) when (attempt < 50)
            {
                Thread.Sleep(20);
            }
        }
    }

    private string NextAnswer(string fallback)
    {
        lock (_answers) return _answers.Count > 0 ? _answers.Dequeue() : fallback;
    }

    private static void Hook(Type type, string method, params object[] args)
    {
        var target = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name == method && m.GetParameters().Length == args.Length);
        target.Invoke(null, args);
    }

    private static void PatchAlertsAndPermissions()
    {
        lock (PatchSync)
        {
            if (_patched) return;
            _patched = true;
            var harmony = new Harmony("hipaatranslator.host");
            foreach (var method in typeof(Page).GetMethods().Where(m => m.Name is "DisplayAlertAsync" or "DisplayActionSheetAsync"))
            {
                var prefix = method.Name == "DisplayActionSheetAsync" ? nameof(ActionSheetPrefix)
                    : method.ReturnType == typeof(Task<bool>) ? nameof(QuestionPrefix) : nameof(AlertPrefix);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(TerminalDevice).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));
            }

            var permission = typeof(Permissions.BasePlatformPermission);
            var permissionPrefix = new HarmonyMethod(typeof(TerminalDevice).GetMethod(nameof(PermissionPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.CheckStatusAsync)), prefix: permissionPrefix);
            harmony.Patch(permission.GetMethod(nameof(Permissions.BasePlatformPermission.RequestAsync)), prefix: permissionPrefix);
        }
    }

    /// <summary>
    /// Prints the alert and consumes one queued answer, then returns a completed task and skips
    /// MAUI's own method, which would wait for the user to dismiss the alert.
    /// </summary>
    private static bool AlertPrefix(object[] __args, ref Task __result)
    {
        var device = _current!;
        device._output.WriteLine($"ALERT: {__args[0]} - {__args[1]} [{__args[2]}]");
        device.NextAnswer(string.Empty);
        __result = Task.CompletedTask;
        return false;
    }

    /// <summary>
    /// The next queued answer, or the accept text when none is queued, counts as accepted only when
    /// it equals the accept text, ignoring case. For example, a queued "cancel" against accept
    /// "Yes" gives false. MAUI would wait for a tap.
    /// </summary>
    private static bool QuestionPrefix(object[] __args, ref Task<bool> __result)
    {
        var device = _current!;
        var answer = device.NextAnswer((string)__args[2]);
        device._output.WriteLine(__args[2] is null
            ? $"ALERT: {__args[0]} - {__args[1]} [{__args[3]}]"
            : $"ALERT: {__args[0]} - {__args[1]} [{__args[2]}/{__args[3]}] -> {answer}");
        __result = Task.FromResult(string.Equals(answer, (string)__args[2], StringComparison.OrdinalIgnoreCase));
        return false;
    }

    /// <summary>
    /// Returns the queued answer as the choice without checking it against the buttons. With none
    /// queued it returns the first button, or the cancel text when no buttons are given. MAUI would
    /// wait for a choice.
    /// </summary>
    private static bool ActionSheetPrefix(object[] __args, ref Task<string> __result)
    {
        var device = _current!;
        var buttons = (string[])__args[^1];
        var answer = device.NextAnswer(buttons.FirstOrDefault() ?? (string)__args[1]);
        device._output.WriteLine($"ACTION SHEET: {__args[0]} [{string.Join(" | ", buttons)}] -> {answer}");
        __result = Task.FromResult(answer);
        return false;
    }

    /// <summary>
    /// Both check and request for the microphone are answered from the --no-mic option without any
    /// prompt. Returning true lets every other permission run MAUI's own code.
    /// </summary>
    private static bool PermissionPrefix(Permissions.BasePlatformPermission __instance, ref Task<PermissionStatus> __result)
    {
        if (__instance is not Permissions.Microphone) return true;
        __result = Task.FromResult(_current!._options.HasMicrophone ? PermissionStatus.Granted : PermissionStatus.Denied);
        return false;
    }

    /// <summary>
    /// Reads commands until quit or the end of the input.
    /// </summary>
    public void Run(TextReader input)
    {
        while (input.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            _output.WriteLine($"> {line}");
            if (!Execute(line)) return;
        }

        Execute("quit");
    }
}
