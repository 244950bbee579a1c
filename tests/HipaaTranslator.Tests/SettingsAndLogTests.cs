/*
 * Checks two device behaviours end to end. Settings saved during an open conversation update that
 * conversation's labels, are stored in the profile and accessibility services, and cause a new
 * session event to be posted. The app log filters entries, keeps the newest 200 entries while the
 * server can't be reached, and delivers that backlog in order once the server is up. Both tests
 * read the server's shared state under its lock.
 */
using System.Net;
using System.Net.Sockets;
using HipaaTranslator.App.Services;
using HipaaTranslator.App.Services.Api;
using Microsoft.Maui.Controls;

namespace HipaaTranslator.Tests;

public sealed class SettingsAndLogTests
{
    [Fact]
    public async Task Saved_settings_reach_the_open_conversation_which_broadcasts_the_new_language()
    {
        await using var server = await TestServer.StartAsync();
        using var device = await Device.StartAsync(server);
        await device.StartSessionAsync(twoDevices: true);
        await device.DoAsync("== ConversationPage", "tap ContinueButton");
        await device.WaitUntilAsync(() => device.Element<Label>("StatusLabel").Text == "Ready");
        // The session is found through the device's stored login, so the event count below belongs
        // to this conversation.
        var session = server.State.FindSession((await device.Service<SessionAuthStore>().LoadAsync())!.SessionId)!;
        int EventCount() { lock (server.State.Sync) return session.Events.Count; }
        // A baseline count, so the broadcast can be detected as an increase rather than as a fixed
        // number.
        var before = EventCount();

        await device.DoAsync("== SettingsPage", "tap SettingsButton");
        await device.DoAsync("== ConversationPage",
            "type DisplayNameEntry Dr. Ortiz", "pick LanguagePicker French", "pick VoicePicker Device voice",
            "toggle LargerControlsSwitch", "tap SaveButton");

        await device.WaitUntilAsync(() => device.Element<Label>("DoctorNameLabel").Text == "Dr. Ortiz");
        // The language code "fr" is shown with its region name on the conversation page.
        Assert.Equal("French (France)", await device.Text("ProviderLanguageValueLabel"));
        await Eventually.True(() => EventCount() > before);
        var profile = device.Service<UserProfileService>().Load();
        Assert.Equal(("Dr. Ortiz", "fr", TextToSpeechPreference.Native), (profile.DisplayName, profile.PreferredLanguageCode, profile.TextToSpeechPreference));
        Assert.True(device.Service<AccessibilityService>().LargerControls);
    }

    [Fact]
    public async Task Logs_are_filtered_kept_while_the_server_is_down_and_sent_in_order_later()
    {
        var port = FreePort();
        // The device points at a port where nothing is listening yet, so every log entry has to be
        // held on the device.
        using var device = await Device.StartAsync($"http://[::1]:{port}");
        var log = device.Service<IAppLogService>();
        // This info entry must not be delivered at all; the expected list below leaves it out.
        await log.LogInfoAsync("SignalR", "Connected to session hub");
        // 205 errors against a limit of 200 drop the five oldest, so E5 through E204 remain.
        for (var i = 0; i < 205; i++)
        {
            await log.LogErrorAsync("Test", $"E{i}");
        }

        await using var server = await TestServer.StartAsync(port: port);
        // The server log is read straight after this call, which the test expects to have sent the
        // backlog and then this entry.
        await log.LogInfoAsync("MainPage", "Join flow opened");

        // Only the newest 200 were kept, and they arrive before the new entry.
        List<string> received;
        lock (server.State.Sync) received = server.State.Logs.Where(l => l.Category is "Test" or "MainPage" or "SignalR").Select(l => l.Message).ToList();
        Assert.Equal(Enumerable.Range(5, 200).Select(i => $"E{i}").Append("Join flow opened"), received);
    }

    private static int FreePort()
    {
        // Binding to port 0 picks a free port; it is released at once so the server can later bind
        // to it.
        var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
