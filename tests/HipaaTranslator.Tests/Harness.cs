/*
 * Provides the test harness: a session server on loopback, devices run in this process or as child
 * processes, and a thread-safe output buffer they all write to. Tests drive a device by sending
 * text commands and then waiting for the text those commands should produce. They mark the output
 * length first so that only newer text is searched. Conditions on UI elements are polled on the
 * device's main loop, while other conditions are polled on the test thread. Every wait polls every
 * 50 ms and throws a TimeoutException that includes the output or screen seen so far.
 */
using System.Diagnostics;
using System.Text;
using HipaaTranslator.Host;
using HipaaTranslator.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HipaaTranslator.Tests;

/// <summary>
/// The session server stand-in on a free loopback port.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestServer(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        // The shared state comes from the app's own container, so tests see the same sessions and
        // logs the endpoints update.
        State = app.Services.GetRequiredService<SessionState>();
    }

    public string Url { get; }
    public SessionState State { get; }

    /// <summary>
    /// Port 0 lets the operating system choose a free port; the token lifetime is passed as
    /// configuration so expiry tests can shorten it.
    /// </summary>
    public static async Task<TestServer> StartAsync(int tokenLifetimeSeconds = 3600, int port = 0)
    {
        var app = SessionServer.Build(["--urls", $"http://[::1]:{port}", "--TokenLifetimeSeconds", tokenLifetimeSeconds.ToString(), "--shutdownTimeoutSeconds", "3"]);
        await app.StartAsync();
        // Read after StartAsync, so the URL carries the port that was actually bound rather than
        // 0.
        return new TestServer(app, app.Urls.First());
    }

    public bool Logged(string message)
    {
        // Server requests add log entries under the same lock, so reads take it too.
        lock (State.Sync) return State.Logs.Any(l => l.Message == message);
    }

    /// <summary>
    /// Stops first, so hub connections still open are closed while the server's services live.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// Output that can be read while devices write to it.
/// </summary>
public sealed class CapturedOutput : TextWriter
{
    /// <summary>
    /// The builder doubles as the lock object because device threads write while tests read.
    /// </summary>
    private readonly StringBuilder _text = new();

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        lock (_text) _text.Append(value);
    }

    public override void Write(string? value)
    {
        lock (_text) _text.Append(value);
    }

    public override string ToString()
    {
        lock (_text) return _text.ToString();
    }

    /// <summary>
    /// The current length serves as an offset; passing it to WaitForAsync skips everything written
    /// before, such as an earlier copy of the same page header.
    /// </summary>
    public int Mark() => ToString().Length;

    /// <summary>
    /// Waits until the text appears after the mark and returns everything after the mark.
    /// </summary>
    public async Task<string> WaitForAsync(string text, int from = 0, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            // The search starts at the given offset, and the whole text after that offset is
            // returned, not just the text up to the match.
            var seen = ToString()[from..];
            if (seen.Contains(text, StringComparison.Ordinal)) return seen;
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException($"'{text}' did not appear. Output:\n{seen}");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// A device run in this process through the host's own setup.
/// </summary>
public sealed class Device : IDisposable
{
    private Device(TerminalDevice host, CapturedOutput output, string data)
    {
        Host = host;
        Output = output;
        DataDirectory = data;
    }

    public TerminalDevice Host { get; }
    public CapturedOutput Output { get; }
    public string DataDirectory { get; }

    public static Task<Device> StartAsync(TestServer server, bool azure = true, bool mic = true, bool speaker = true, string? data = null) =>
        StartAsync(server.Url, azure ? server : null, mic, speaker, data);

    public static async Task<Device> StartAsync(string serverUrl, TestServer? azure = null, bool mic = true, bool speaker = true, string? data = null)
    {
        // Each device gets its own data folder unless one is passed in, which is how the restart
        // test reuses stored state.
        data ??= NewFolder();
        var package = NewFolder();
        // The settings file goes into a separate package folder, and only when an Azure server is
        // given; without it the host registers its stub services.
        if (azure is not null) WriteAzureSettings(package, azure);
        var output = new CapturedOutput();
        // The only preference supplied is the API base URL, which points the device at the given
        // server.
        var prefs = new Dictionary<string, string> { ["api_base_url"] = serverUrl };
        var host = TerminalDevice.Start(new HostOptions(data, mic, speaker, prefs, package), output);
        var device = new Device(host, output, data);
        // The device isn't returned until its first page has been written, so commands sent
        // afterwards reach a running app.
        await output.WaitForAsync("== MainPage");
        return device;
    }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hipaa-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The translator endpoint gets a trailing slash, and speech uses the region "local"; the key
    /// values are what the test server expects.
    /// </summary>
    public static void WriteAzureSettings(string folder, TestServer server) =>
        File.WriteAllText(Path.Combine(folder, "appsettings.local.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Azure = new
                {
                    TranslatorEndpoint = server.Url + "/",
                    TranslatorKey = "test-key",
                    SpeechKey = "test-key",
                    SpeechRegion = "local",
                    UseAzureTextToSpeech = true,
                },
            }));

    /// <summary>
    /// Services are resolved from the host's app container, so tests act on the same instances the
    /// pages use.
    /// </summary>
    public T Service<T>() where T : notnull => Host.MauiApp.Services.GetRequiredService<T>();

    /// <summary>
    /// Runs commands and waits for the text they should lead to; returns the output since.
    /// </summary>
    public Task<string> DoAsync(string expect, params string[] commands)
    {
        // The mark is taken before any command runs, so output caused by these commands is never
        // missed.
        var mark = Output.Mark();
        foreach (var command in commands) Host.Execute(command);
        return Output.WaitForAsync(expect, mark);
    }

    public string Show()
    {
        var mark = Output.Mark();
        Host.Execute("show");
        return Output.ToString()[mark..];
    }

    /// <summary>
    /// Page elements are read on the host's main loop rather than on the test thread.
    /// </summary>
    public Task<T> OnMain<T>(Func<T> work) => Host.Loop.InvokeAsync(work);

    public async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        // The condition runs on the main loop on each poll; on timeout the current screen is
        // dumped to help diagnose the failure.
        while (!await OnMain(condition))
        {
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Condition not met. Screen:\n" + Show());
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Start Session, then shared device or two devices, up to the setup page.
    /// </summary>
    public async Task<string> StartSessionAsync(bool twoDevices)
    {
        await DoAsync("== StartSessionPage", "tap StartSessionButton");
        return await DoAsync(twoDevices ? "== TwoDeviceSetupPage" : "== SharedLanguageSetupPage",
            twoDevices ? "tap TwoDevicesButton" : "tap ShareDeviceButton");
    }

    /// <summary>
    /// The text of a label on the current page.
    /// </summary>
    public Task<string?> Text(string name) => OnMain(() => (Host.CurrentPage.FindByName(name) as Label)?.Text);

    /// <summary>
    /// A missing element yields null; an element of another type throws an InvalidCastException.
    /// </summary>
    public T Element<T>(string name) where T : class => (T)Host.CurrentPage.FindByName(name);

    /// <summary>
    /// Disposal sends the quit command instead of stopping the host directly.
    /// </summary>
    public void Dispose() => Host.Execute("quit");
}

public static class Eventually
{
    /// <summary>
    /// Unlike WaitUntilAsync, the condition runs on the caller's thread, so it must not touch UI
    /// elements.
    /// </summary>
    public static async Task True(Func<bool> condition, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Condition not met.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// A device run as its own host process, as a second phone would be.
/// </summary>
public sealed class DeviceProcess : IDisposable
{
    private readonly Process _process;

    private DeviceProcess(Process process)
    {
        _process = process;
        // Standard output and standard error merge into one buffer line by line; null data marks
        // the end of a stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Output.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Output.WriteLine(e.Data); };
        // Asynchronous reading must start here, or the child could block on a full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public CapturedOutput Output { get; } = new();

    public static async Task<DeviceProcess> StartAsync(TestServer server)
    {
        // The settings file is written into the test's own base directory, which is also the
        // child's working directory.
        Device.WriteAzureSettings(AppContext.BaseDirectory, server);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // The host runs with this test assembly's runtime settings, which hold every library it needs.
        foreach (var arg in new[] { "exec", "--runtimeconfig", "HipaaTranslator.Tests.runtimeconfig.json", "--depsfile", "HipaaTranslator.Tests.deps.json", "HipaaTranslator.Host.dll", "--data", Device.NewFolder(), "--pref", $"api_base_url={server.Url}" })
        {
            start.ArgumentList.Add(arg);
        }

        var device = new DeviceProcess(Process.Start(start)!);
        // A separate process starts more slowly, so the first page gets a longer timeout.
        await device.Output.WaitForAsync("== MainPage", timeoutMs: 30000);
        return device;
    }

    public Task<string> DoAsync(string expect, params string[] commands)
    {
        var mark = Output.Mark();
        // Commands reach the child through its redirected standard input, one per line.
        foreach (var command in commands) _process.StandardInput.WriteLine(command);
        return Output.WaitForAsync(expect, mark);
    }

    public void Dispose()
    {
        // The whole process tree is killed only if it is still running, and the process handle is
        // released either way.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
