// Stand-in for the device OS services a MAUI app reaches through Essentials: storage in the
// device's data folder, clipboard, share sheet, voice, device and app info, network, haptics,
// screen reader, and a single main thread with its dispatcher.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace HipaaTranslator.Host;

/// <summary>
/// The device's main thread: one thread running posted work in order.
/// </summary>
public sealed class MainLoop : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly Action<Exception> _onError;
    private int _pendingWork;

    public MainLoop(Action<Exception> onError)
    {
        _onError = onError;
        Thread = new Thread(Run) { IsBackground = true, Name = "main" };
        Thread.Start();
    }

    public Thread Thread { get; }

    public bool IsCurrent => Thread.CurrentThread == Thread;

    /// <summary>
    /// Async void work started on this thread (event handlers, a page appearing) that has not ended.
    /// </summary>
    public bool IsBusy => Volatile.Read(ref _pendingWork) > 0;

    public override void OperationStarted() => Interlocked.Increment(ref _pendingWork);

    public override void OperationCompleted() => Interlocked.Decrement(ref _pendingWork);

    public override void Post(SendOrPostCallback d, object? state)
    {
        if (!_queue.IsAddingCompleted) _queue.Add((d, state));
    }

    public Task<T> InvokeAsync<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }

    public void Stop() => _queue.CompleteAdding();

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _queue.GetConsumingEnumerable())
        {
            try { callback(state); }
            catch (Exception ex) { _onError(ex); }
        }
    }
}

public sealed class HostDispatcher(MainLoop loop) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !loop.IsCurrent;

    public bool Dispatch(Action action)
    {
        loop.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostTimer(this);

    /// <summary>
    /// Returns this dispatcher on every thread; MAUI's provider returns null on a thread that has
    /// no dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    private sealed class HostTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>
/// Animation frames, fired on the main thread.
/// </summary>
public sealed class HostTicker(HostDispatcher dispatcher) : ITicker
{
    private Timer? _timer;

    public bool IsRunning => _timer is not null;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }

    public void Start() =>
        _timer ??= new Timer(_ => dispatcher.Dispatch(() => Fire?.Invoke()), null, 0, 1000 / MaxFps);

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}

/// <summary>
/// The window's native side: only a MauiContext, so animations find their manager.
/// </summary>
public sealed class HostWindowHandler(IMauiContext context) : IElementHandler
{
    public IMauiContext? MauiContext { get; private set; } = context;
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
}

/// <summary>
/// The app's services plus the animation manager a platform would add.
/// </summary>
public sealed class HostServices(IServiceProvider inner, IAnimationManager animations) : IServiceProvider
{
    public object? GetService(Type serviceType) =>
        serviceType == typeof(IAnimationManager) ? animations : inner.GetService(serviceType);
}

/// <summary>
/// String values in one JSON file, written on every change.
/// </summary>
public class JsonFileStore(string path)
{
    private readonly Dictionary<string, string> _values =
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    protected object Sync { get; } = new();

    protected string? Read(string key)
    {
        lock (Sync) return _values.GetValueOrDefault(key);
    }

    protected void Write(string key, string? value)
    {
        lock (Sync)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            File.WriteAllText(path, JsonSerializer.Serialize(_values));
        }
    }

    protected void RemoveWhere(Func<string, bool> match)
    {
        lock (Sync)
        {
            foreach (var key in _values.Keys.Where(match).ToList()) _values.Remove(key);
            File.WriteAllText(path, JsonSerializer.Serialize(_values));
        }
    }
}

public sealed class FilePreferences(string path) : JsonFileStore(path), IPreferences
{
    public bool ContainsKey(string key, string? sharedName = null) => Read(Key(key, sharedName)) is not null;

    public void Remove(string key, string? sharedName = null) => Write(Key(key, sharedName), null);

    /// <summary>
    /// Every key starts with the empty prefix, so Clear with no shared name removes all keys,
    /// shared ones included; MAUI then clears only the default container.
    /// </summary>
    public void Clear(string? sharedName = null) => RemoveWhere(k => k.StartsWith(Key(string.Empty, sharedName), StringComparison.Ordinal));

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Write(Key(key, sharedName), value switch
        {
            null => null,
            DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var raw = Read(Key(key, sharedName));
        if (raw is null) return defaultValue;
        object value = typeof(T) == typeof(DateTime) ? DateTime.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(raw, CultureInfo.InvariantCulture)
            : Convert.ChangeType(raw, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }

    private static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}/{key}";
}

public sealed class FileSecureStorage(string path) : JsonFileStore(path), ISecureStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(Read(key));

    public Task SetAsync(string key, string value)
    {
        Write(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = Read(key) is not null;
        Write(key, null);
        return had;
    }

    public void RemoveAll() => RemoveWhere(_ => true);
}

public sealed class HostFileSystem(string dataDirectory, string packageDirectory) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "appdata")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(packageDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(packageDirectory, filename)));
}

public sealed class HostClipboard(TextWriter output) : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    /// <summary>
    /// The text lives only in this object and is printed; it is not put on the system clipboard as
    /// MAUI does.
    /// </summary>
    public Task SetTextAsync(string? text)
    {
        _text = text;
        output.WriteLine($"CLIPBOARD: {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

public sealed class HostShare(TextWriter output) : IShare
{
    /// <summary>
    /// Each request is printed and completes at once, instead of opening the system share sheet.
    /// </summary>
    public Task RequestAsync(ShareTextRequest request)
    {
        output.WriteLine($"SHARE: {request.Title}\n{request.Text}{(request.Uri is null ? string.Empty : "\n" + request.Uri)}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        output.WriteLine($"SHARE FILE: {request.Title} {request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        output.WriteLine($"SHARE FILES: {request.Title} {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
        return Task.CompletedTask;
    }
}

/// <summary>
/// The device voice: prints what it says. Without a speaker it knows no locales and stays silent.
/// </summary>
public sealed class HostTextToSpeech(TextWriter output, bool hasSpeaker) : ITextToSpeech
{
    private static readonly string[] Voices = ["en-US", "es-MX", "fr-FR", "ru-RU", "ar-SA", "zh-CN"];

    public Task<IEnumerable<Locale>> GetLocalesAsync() =>
        Task.FromResult(hasSpeaker ? Voices.Select(CreateLocale).ToList() : Enumerable.Empty<Locale>());

    /// <summary>
    /// The task completes at once after printing; MAUI's completes when the utterance has finished.
    /// </summary>
    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        if (hasSpeaker) output.WriteLine($"[device speech {options?.Locale?.Language ?? "default"}] {text}");
        return Task.CompletedTask;
    }

    private static Locale CreateLocale(string tag)
    {
        var culture = CultureInfo.GetCultureInfo(tag);
        return (Locale)Activator.CreateInstance(typeof(Locale), BindingFlags.Instance | BindingFlags.NonPublic, null,
            [tag, tag[(tag.IndexOf('-') + 1)..], culture.EnglishName, tag], null)!;
    }
}

public sealed class HostDeviceInfo(string name) : IDeviceInfo
{
    public string Model => "Terminal";
    public string Manufacturer => "HIPAA Translator device host";
    public string Name => name;
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public DevicePlatform Platform { get; } = DevicePlatform.Create("Terminal");
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

public sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.hipaatranslator.app";
    public string Name => "HIPAA Translator";
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing here; MAUI opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() { }
}

public sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    /// <summary>
    /// Handlers are dropped, so the event never fires, and access always reads Internet over
    /// Ethernet, where MAUI reports the live network.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

public sealed class HostVibration(TextWriter output) : IVibration
{
    public bool IsSupported => true;
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));
    public void Vibrate(TimeSpan duration) => output.WriteLine($"VIBRATE: {duration.TotalMilliseconds:0} ms");
    /// <summary>
    /// Vibrate only prints its duration and Cancel does nothing; MAUI drives the device's vibrator.
    /// </summary>
    public void Cancel() { }
}

public sealed class HostScreenReader(TextWriter output) : ISemanticScreenReader
{
    public void Announce(string text) => output.WriteLine($"ANNOUNCE: {text}");
}
