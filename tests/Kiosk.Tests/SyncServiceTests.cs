using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Elmevik.Models;
using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

/// <summary>SyncService as the main window uses it, against the management server stand-in.</summary>
public sealed class SyncServiceTests : IClassFixture<StandInServer>, IDisposable
{
    private readonly StandInServer _server;
    private readonly SyncService _sync = new();
    private readonly BlockingCollection<(string Command, JsonElement? Payload)> _commands = new();

    public SyncServiceTests(StandInServer server)
    {
        _server = server;
        TestSetup.FreshSettings();
        SettingsService.Current.CloudServerUrl = server.Url;
        // The event can fire on another thread; the BlockingCollection lets NextCommand wait up to
        // ten seconds for it.
        _sync.CommandReceived += (command, payload) => _commands.Add((command, payload));
    }

    /// <summary>
    /// Read on each use, because device_paired can replace the ID during a test.
    /// </summary>
    private static string DeviceId => SettingsService.Current.DeviceId;

    /// <summary>Starts the client and waits until the stand-in has its registration.</summary>
    private string Connect()
    {
        // Clearing earlier output first keeps a registration line from a previous test from
        // satisfying the wait.
        _server.Skip();
        _sync.Start();
        return _server.WaitFor("register_device", $"\"deviceId\":\"{DeviceId}\"");
    }

    private (string Command, JsonElement? Payload) NextCommand()
    {
        Assert.True(_commands.TryTake(out var command, TimeSpan.FromSeconds(10)), "no command arrived");
        return command;
    }

    [Fact]
    public void StartRegistersThenSendsHeartbeatAndLogs()
    {
        var registration = Connect();
        // The name is "Windows Kiosk " plus the last six chars of the upper-cased ID:
        // "win_1a2b3c4d" becomes "WIN_1A2B3C4D", giving "2B3C4D".
        Assert.Contains($"\"name\":\"Windows Kiosk {DeviceId.ToUpperInvariant()[^6..]}\"", registration);
        Assert.Contains("\"isScreensaverActive\":false", _server.WaitFor("device_heartbeat", DeviceId));
        _server.WaitFor("device_logs_dump", DeviceId);
        Assert.True(_sync.IsConnected);
    }

    [Fact]
    public void RemoteCommandsReachThisDeviceOnlyAndGetLogsIsAnsweredByTheClient()
    {
        Connect();

        // remote_command names no device, so the client raises it with its payload object.
        _server.Send("remote_command {\"command\":\"RELOAD\",\"payload\":{\"hard\":true}}");
        var (command, payload) = NextCommand();
        Assert.Equal("RELOAD", command);
        Assert.True(payload!.Value.GetProperty("hard").GetBoolean());

        // The command for another ID is sent first. Since the next raised command is RELOAD, the
        // SCREENSHOT was never raised here.
        _server.Send("device_remote_command {\"deviceId\":\"win_ffffffff\",\"command\":\"SCREENSHOT\"}");
        _server.Send($"device_remote_command {{\"deviceId\":\"{DeviceId}\",\"command\":\"RELOAD\"}}");
        Assert.Equal("RELOAD", NextCommand().Command);

        _server.Skip();
        _server.Send("remote_command {\"command\":\"GET_LOGS\"}");
        _server.WaitFor("device_logs_dump", DeviceId);
        Assert.Empty(_commands);
    }

    [Fact]
    public void ServerEventsBecomeCommandsForThisDevice()
    {
        Connect();

        _server.Send("settings_updated {\"kioskLocked\":false}");
        var (command, payload) = NextCommand();
        Assert.Equal(("UPDATE_SETTINGS", false), (command, payload!.Value.GetProperty("kioskLocked").GetBoolean()));

        // Events with a deviceId are filtered the same way, and the raised payload is the inner
        // settings object.
        _server.Send("device_settings_changed {\"deviceId\":\"win_ffffffff\",\"settings\":{\"navbarTitle\":\"Other\"}}");
        _server.Send($"device_settings_changed {{\"deviceId\":\"{DeviceId}\",\"settings\":{{\"navbarTitle\":\"Lobby\"}}}}");
        (command, payload) = NextCommand();
        Assert.Equal(("UPDATE_SETTINGS", "Lobby"), (command, payload!.Value.GetProperty("navbarTitle").GetString()));

        _server.Send("preload_profiles {\"profiles\":[{\"id\":\"p1\"}]}");
        Assert.Equal("PRELOAD_PROFILES", NextCommand().Command);
        _server.Send("activate_profile {\"profileId\":\"p1\"}");
        (command, payload) = NextCommand();
        Assert.Equal(("ACTIVATE_PROFILE", "p1"), (command, payload!.Value.GetProperty("profileId").GetString()));
    }

    [Fact]
    public void RegisteredPairsTheDeviceAndKeepsACustomUrl()
    {
        SettingsService.Current.TargetUrl = "https://example.org/custom";
        Connect();

        var staleDefault = new KioskSettings().TargetUrl;
        // The registered event carries the default target URL, while this device already holds a
        // custom one.
        _server.Send($"registered {{\"isPaired\":true,\"settings\":{{\"targetUrl\":\"{staleDefault}\",\"screensaverEnabled\":true}}}}");

        // DEVICE_PAIRED arrives first. The following UPDATE_SETTINGS has targetUrl removed, so
        // applying it enables the screensaver and keeps the custom URL.
        Assert.Equal("DEVICE_PAIRED", NextCommand().Command);
        Assert.True(SettingsService.Current.IsPaired);

        var (command, settings) = NextCommand();
        Assert.Equal("UPDATE_SETTINGS", command);
        Assert.False(settings!.Value.TryGetProperty("targetUrl", out _));
        SettingsService.ApplySettings(settings.Value);
        Assert.True(SettingsService.Current.ScreensaverEnabled);
        Assert.Equal("https://example.org/custom", SettingsService.Current.TargetUrl);
    }

    [Fact]
    public void DevicePairedUnderANewIdAdoptsItAndRegistersAgain()
    {
        Connect();
        var original = DeviceId;

        // device_paired names the current ID as originalDeviceId. The client takes the new ID,
        // marks itself paired and registers again under it.
        _server.Send($"device_paired {{\"deviceId\":\"kiosk-lobby-1\",\"originalDeviceId\":\"{original}\"}}");

        Assert.Equal("DEVICE_PAIRED", NextCommand().Command);
        Assert.Equal("kiosk-lobby-1", SettingsService.Current.DeviceId);
        Assert.True(SettingsService.Current.IsPaired);
        _server.WaitFor("register_device", "\"deviceId\":\"kiosk-lobby-1\"");
    }

    public void Dispose() => _sync.Dispose();
}
