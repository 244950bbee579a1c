/*
 * Starts one device against the test server and checks the first screen, that startup and the
 * opening of the start-session flow reach the server log, and that sleep and resume flip the app's
 * foreground flag. Server log entries may arrive after the action, so those checks poll with
 * Eventually.True.
 */
using HipaaTranslator.App;

namespace HipaaTranslator.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task Host_starts_the_app_on_the_main_page_and_app_started_reaches_the_server()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);

        var screen = device.Show();
        Assert.Contains("[MainPage]", screen);
        Assert.Contains("button StartSessionButton: Start Session", screen);
        Assert.Contains("button JoinButton: Join", screen);
        Assert.Contains("button SettingsButton: Settings", screen);
        await Eventually.True(() => server.Logged("App started"));

        await device.DoAsync("== StartSessionPage", "tap StartSessionButton");
        await Eventually.True(() => server.Logged("Start session flow opened"));

        var activity = device.Service<AppActivityState>();
        device.Host.Execute("sleep");
        Assert.False(activity.IsForeground);
        device.Host.Execute("resume");
        Assert.True(activity.IsForeground);
    }
}
