/*
 * Keeps a Socket.IO connection to the configured cloud server over a raw WebSocket and reconnects
 * after each drop until disposed. The connect loop opens a new socket, and the receive loop
 * reassembles text frames into packets. HandleMessage answers the handshake and pings; when the
 * namespace connects, it registers the device, starts heartbeats and streams logs. Event packets
 * are parsed in HandleEvent, which either updates shared settings directly or raises
 * CommandReceived with a command name and an optional JSON object. All outbound packets pass
 * through SendRawAsync, which sends one at a time on whatever socket is current.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Elmevik.Models;

namespace Elmevik.Services;

/// <summary>
/// Minimal Socket.IO v4 client implementation using ClientWebSocket (ws:// / wss://).
/// Handles the Engine.IO/Socket.IO handshake (0, 40) and ping/pong (2, 3).
/// </summary>
public sealed class SyncService : IDisposable
{
    /// <summary>
    /// Replaced on every connection attempt. Senders take a local copy of the reference instead of
    /// using the field directly.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Serializes sends, since a ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly System.Timers.Timer _heartbeatTimer = new(10_000);
    /// <summary>
    /// The pause between connection attempts. A successful namespace connect resets it to 5000 ms.
    /// </summary>
    private int _reconnectDelayMs = 5000;

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<string, JsonElement?>? CommandReceived;

    public string ActivePageUrl { get; set; } = "";
    public bool ScreensaverActive { get; set; } = false;
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Each call adds its own Elapsed handler and its own connect loop. One call per instance gives
    /// one heartbeat and one connection.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        // Elapsed fires on a thread-pool thread every 10 s, but heartbeats go out only while
        // connected.
        _heartbeatTimer.Elapsed += (_, _) => { if (IsConnected) SendHeartbeat(); };
        _ = Task.Run(() => ConnectLoopAsync(_cts.Token));
    }

    public void ReconnectNow()
    {
        // Closing the socket ends the receive loop, and the connect loop then waits the usual
        // delay before reconnecting. The close task isn't awaited; only a synchronous throw is
        // caught.
        try { _ws?.CloseAsync(WebSocketCloseStatus.NormalClosure, "Reconnecting", CancellationToken.None); } catch {}
    }

    // ---------- Socket.IO Connectivity Loop ----------

    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A ClientWebSocket can connect only once, so every attempt disposes the old
                // socket and builds a new one.
                _ws?.Dispose();
                _ws = new ClientWebSocket();
                // WebSocket-level keep-alive, separate from the Engine.IO ping and pong handled in
                // HandleMessage.
                _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                
                // The URL is read afresh on every attempt, so a changed server setting takes
                // effect at the next reconnect.
                var serverUrl = SettingsService.Current.CloudServerUrl;
                var url = BuildWsUrl(serverUrl);
                KioskLog.d("Sync", "Connecting to WebSocket: " + url);
                
                await _ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);

                await ReceiveLoopAsync(_ws, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token stops it. Other cancellations are
                // logged and retried like any error.
                break;
            }
            catch (Exception ex)
            {
                KioskLog.w("Sync", "WebSocket error: " + ex.Message);
            }
            finally
            {
                // Runs after every attempt, including one that never connected, so Disconnected
                // can fire without a prior Connected.
                IsConnected = false;
                try { _heartbeatTimer.Stop(); } catch {}
                try { Disconnected?.Invoke(); } catch {}
            }

            try { await Task.Delay(_reconnectDelayMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static string BuildWsUrl(string serverUrl)
    {
        var ws = serverUrl.Replace("http://", "ws://").Replace("https://", "wss://");
        return ws + "/socket.io/?EIO=4&transport=websocket";
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        // Sized for the most characters 16 KB of UTF-8 can yield, so GetChars never runs out of
        // room.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var message = new StringBuilder();

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var segment = new ArraySegment<byte>(buffer);
            var result = await ws.ReceiveAsync(segment, ct).ConfigureAwait(false);

            // Returning ends this connection, and the connect loop schedules a retry.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                KioskLog.d("Sync", $"WebSocket closed by peer: {result.CloseStatus} {result.CloseStatusDescription}");
                return;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                // The decoder holds back a multi-byte UTF-8 character split across 16 KB reads
                // until its last byte arrives.
                message.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                // A packet may span several frames. It is handled only once the final frame
                // arrives, and binary frames are ignored.
                if (result.EndOfMessage)
                {
                    var text = message.ToString();
                    message.Clear();
                    // Handlers run on the receive loop, so nothing more is read until each packet
                    // has been handled.
                    HandleMessage(text);
                }
            }
        }
    }

    /// <summary>Handles a single Socket.IO / Engine.IO packet string.</summary>
    private void HandleMessage(string text)
    {
        try
        {
            // Prefixes are tested in this order: "0" for the Engine.IO open, "2" as an exact ping,
            // "40" for the namespace connect and "42" for an event. Packets of any other kind are
            // ignored.
            if (text.StartsWith("0", StringComparison.Ordinal))
            {
                // Handshake received: reply with Socket.IO connect to namespace (40)
                KioskLog.d("Sync", "Engine.IO handshake received, sending Socket.IO connect (40)");
                // Sends aren't awaited; SendRawAsync logs its own failures.
                _ = SendRawAsync("40");
            }
            else if (text == "2")
            {
                // Ping received: reply with Pong (3)
                _ = SendRawAsync("3");
            }
            else if (text.StartsWith("40", StringComparison.Ordinal))
            {
                // Namespace connection successful
                KioskLog.i("Sync", "Socket.IO connected to namespace /");
                // IsConnected must be true before the calls below, because SendLogsDump and the
                // log handler do nothing while it is false.
                IsConnected = true;
                _reconnectDelayMs = 5000;

                SendRegistration();
                StartHeartbeatTimer();
                AttachLogStreaming();
                SendLogsDump();

                try { Connected?.Invoke(); } catch {}
            }
            else if (text.StartsWith("42", StringComparison.Ordinal))
            {
                // Socket.IO event packet detected ("42[ ... ]")
                var eventJson = text.Substring(2);
                HandleEvent(eventJson);
            }
        }
        catch (Exception ex)
        {
            KioskLog.e("Sync", "Error handling socket message: " + ex.Message, ex);
        }
    }

    private void HandleEvent(string jsonArrayText)
    {
        // The second element is cloned because its JsonElement would become invalid once the
        // document is disposed.
        using var doc = JsonDocument.Parse(jsonArrayText);
        var root = doc.RootElement;

        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() < 1)
            return;

        // The first element must be a string, otherwise GetString throws and HandleMessage logs
        // the error. A second element that isn't an object leaves data null, and every case then
        // drops the event.
        string eventName = root[0].GetString() ?? "";
        JsonElement? data = (root.GetArrayLength() > 1 && root[1].ValueKind == JsonValueKind.Object)
            ? root[1].Clone() : null;

        switch (eventName)
        {
            case "remote_command":
                if (data.HasValue)
                    DispatchCommand(data.Value);
                break;

            case "device_remote_command":
                if (data.HasValue)
                {
                    // Without a deviceId the command applies to this device. With one, it must
                    // match the local ID according to IdsMatch.
                    string? cmdDeviceId = data.Value.TryGetProperty("deviceId", out var cDid) ? cDid.GetString() : null;
                    if (cmdDeviceId != null && !IdsMatch(cmdDeviceId, SettingsService.Current.DeviceId))
                        break;
                    DispatchCommand(data.Value);
                }
                break;

            case "settings_updated":
                if (data.HasValue)
                    CommandReceived?.Invoke("UPDATE_SETTINGS", data);
                break;

            case "device_settings_changed":
                if (data.HasValue)
                {
                    var changed = data.Value;
                    string? changedDeviceId = changed.TryGetProperty("deviceId", out var chDid) ? chDid.GetString() : null;
                    if (changedDeviceId != null && !IdsMatch(changedDeviceId, SettingsService.Current.DeviceId))
                        break;
                    // Only the inner settings object is forwarded, unlike settings_updated, which
                    // forwards the whole payload.
                    if (!changed.TryGetProperty("settings", out var changedSettings) || changedSettings.ValueKind != JsonValueKind.Object)
                        break;
                    CommandReceived?.Invoke("UPDATE_SETTINGS", changedSettings.Clone());
                }
                break;

            case "registered":
                if (data.HasValue)
                    HandleRegistered(data.Value);
                break;

            case "fleet_settings_updated":
                if (data.HasValue)
                    CommandReceived?.Invoke("UPDATE_SETTINGS", data);
                break;

            case "preload_profiles":
                if (data.HasValue)
                    CommandReceived?.Invoke("PRELOAD_PROFILES", data);
                break;

            case "activate_profile":
                if (data.HasValue)
                    CommandReceived?.Invoke("ACTIVATE_PROFILE", data);
                break;

            case "device_paired":
                if (data.HasValue)
                    HandleDevicePaired(data.Value);
                break;
        }
    }

    /// <summary>
    /// Two IDs match when either ends with the other. For example, "win_1a2b3c4d" matches
    /// "1a2b3c4d". An empty string matches every ID.
    /// </summary>
    private static bool IdsMatch(string a, string b) =>
        b.EndsWith(a, StringComparison.Ordinal) || a.EndsWith(b, StringComparison.Ordinal);

    private void DispatchCommand(JsonElement data)
    {
        // Any command other than GET_LOGS is forwarded with its original spelling.
        string? cmd = data.TryGetProperty("command", out var cProp) ? cProp.GetString() : null;
        if (string.IsNullOrEmpty(cmd)) return;

        if (cmd.Equals("GET_LOGS", StringComparison.OrdinalIgnoreCase))
        {
            SendLogsDump();
            return;
        }

        // A payload that is missing or isn't an object is passed on as null.
        JsonElement? payload = (data.TryGetProperty("payload", out var pProp) && pProp.ValueKind == JsonValueKind.Object)
            ? pProp.Clone() : null;

        CommandReceived?.Invoke(cmd, payload);
    }

    private void HandleRegistered(JsonElement data)
    {
        // The settings are saved and DEVICE_PAIRED is raised only when the device changes from
        // unpaired to paired. A repeated registered event changes nothing.
        if (data.TryGetProperty("isPaired", out var pProp) && pProp.ValueKind == JsonValueKind.True)
        {
            bool wasPaired = SettingsService.Current.IsPaired;
            SettingsService.Current.IsPaired = true;
            if (!wasPaired)
            {
                SettingsService.Save();
                CommandReceived?.Invoke("DEVICE_PAIRED", data);
            }
        }

        if (data.TryGetProperty("profiles", out var profs) && profs.ValueKind == JsonValueKind.Array)
        {
            // The whole registered payload is forwarded, not just the profiles array.
            CommandReceived?.Invoke("PRELOAD_PROFILES", data);
        }

        if (data.TryGetProperty("activeProfileId", out var aProf))
        {
            // The active profile is updated here without raising any event. GetString throws if
            // the value isn't a string or null.
            var newId = aProf.GetString();
            if (!string.IsNullOrEmpty(newId) && newId != SettingsService.Current.ActiveProfileId)
            {
                SettingsService.Current.ActiveProfileId = newId;
                if (data.TryGetProperty("activeProfileName", out var n) && n.GetString() is { } name) SettingsService.Current.ActiveProfileName = name;
                SettingsService.Save();
            }
        }

        if (data.TryGetProperty("settings", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            var targetUrl = s.TryGetProperty("targetUrl", out var u) ? u.GetString() : null;
            // A server copy that still points to this default URL must not overwrite a custom URL
            // stored locally; other settings in the same object are still handed on, without the
            // URL.
            bool isStaleFsGlobal = targetUrl == "https://www.familysearch.org/en/global";
            bool localHasCustomUrl = !string.IsNullOrEmpty(SettingsService.Current.TargetUrl) && SettingsService.Current.TargetUrl != "https://www.familysearch.org/en/global";

            // Example: the server sends the default global URL while the local URL is custom, so
            // urlChanged is false. Any other keys are then forwarded with targetUrl removed. If
            // targetUrl is the only key and nothing changes, no event is raised.
            bool urlChanged = targetUrl != null && targetUrl != SettingsService.Current.TargetUrl && !(isStaleFsGlobal && localHasCustomUrl);
            bool hasOtherSettings = s.EnumerateObject().Any(p => p.Name != "targetUrl");

            if (urlChanged || hasOtherSettings)
            {
                CommandReceived?.Invoke("UPDATE_SETTINGS", urlChanged ? s.Clone()
                    : JsonSerializer.SerializeToElement(s.EnumerateObject().Where(p => p.Name != "targetUrl").ToDictionary(p => p.Name, p => p.Value)));
            }
        }
    }

    private void HandleDevicePaired(JsonElement data)
    {
        string? paired = data.TryGetProperty("deviceId", out var pProp) ? pProp.GetString() : null;
        string? orig = data.TryGetProperty("originalDeviceId", out var oProp) ? oProp.GetString() : null;
        
        var localId = SettingsService.Current.DeviceId;
        // The device can be recognized by exact ID, by suffix match or by the ID it had before the
        // server deduplicated it.
        if (paired == localId || (paired != null && IdsMatch(paired, localId)) || orig == localId)
        {
            SettingsService.Current.IsPaired = true;
            if (paired != null && paired != localId)
            {
                // The server's ID is adopted and saved before re-registering, so the new
                // registration and later packets carry it.
                SettingsService.Current.DeviceId = paired;
                KioskLog.i("Sync", $"Device ID updated by pairing dedup: {localId} → {paired}");
            }
            SettingsService.Save();
            SendRegistration();
            CommandReceived?.Invoke("DEVICE_PAIRED", data);
        }
    }

    // ---------- Outbound Events ----------

    public void SendRegistration()
    {
        var s = SettingsService.Current;
        object payload = new
        {
            deviceId = s.DeviceId,
            name = "Windows Kiosk " + s.DeviceId.ToUpperInvariant()[^6..],
            currentUrl = string.IsNullOrEmpty(ActivePageUrl) ? s.TargetUrl : ActivePageUrl,
            isLocked = s.KioskLocked,
            isPaired = s.IsPaired,
            serialNumber = s.SerialNumber,
            model = MachineInfo.Model,
            osVersion = MachineInfo.OsVersion,
            appVersion = "v" + AppVersion.VersionName,
            deviceType = "windows",
            screenOrientation = s.ScreenOrientation,
            volume = 100,
            screensaverEnabled = true,
            activeProfileId = s.ActiveProfileId,
            activeProfileName = s.ActiveProfileName
        };
        _ = SendEventAsync("register_device", payload);
    }

    private void StartHeartbeatTimer()
    {
        // Stopping and then starting restarts the 10 s interval, so the first timed heartbeat
        // comes 10 s after this immediate one.
        _heartbeatTimer.Stop();
        _heartbeatTimer.AutoReset = true;
        _heartbeatTimer.Start();
        // Send an immediate heartbeat upon connection
        SendHeartbeat();
    }

    public void SendHeartbeat()
    {
        var s = SettingsService.Current;
        object payload = new
        {
            deviceId = s.DeviceId,
            volume = 100,
            isMuted = true,
            status = "online",
            currentUrl = string.IsNullOrEmpty(ActivePageUrl) ? s.TargetUrl : ActivePageUrl,
            isScreensaverActive = ScreensaverActive,
            isLocked = s.KioskLocked,
            activeProfileId = s.ActiveProfileId,
            activeProfileName = s.ActiveProfileName
        };
        _ = SendEventAsync("device_heartbeat", payload);
    }

    public void NotifyProfileSwitched(string profileId, string profileName, string targetUrl)
    {
        object payload = new
        {
            deviceId = SettingsService.Current.DeviceId,
            activeProfileId = profileId,
            activeProfileName = profileName,
            currentUrl = targetUrl
        };
        _ = SendEventAsync("device_profile_switched", payload);
    }

    public void UploadScreenshot(string base64Image)
    {
        var payload = new
        {
            deviceId = SettingsService.Current.DeviceId,
            image = base64Image
        };
        _ = SendEventAsync("upload_screenshot", payload);
    }

    public void SendScreensaverState(bool active)
    {
        var payload = new
        {
            deviceId = SettingsService.Current.DeviceId,
            active = active
        };
        _ = SendEventAsync("screensaver_state", payload);
    }

    /// <summary>
    /// Stays true across reconnects, so the LogLogged handler is added only once per instance.
    /// </summary>
    private bool _logListenerAttached = false;

    private void AttachLogStreaming()
    {
        if (_logListenerAttached) return;
        _logListenerAttached = true;

        KioskLog.LogLogged += entry =>
        {
            // The connection state is checked when each entry is logged. Entries logged while
            // disconnected are not sent later.
            if (!IsConnected) return;
            var payload = new
            {
                deviceId = SettingsService.Current.DeviceId,
                timestamp = entry.Timestamp,
                time = entry.Time,
                level = entry.Level,
                tag = entry.Tag,
                message = entry.Message
            };
            _ = SendEventAsync("device_log", payload);
        };
    }

    public void SendLogsDump()
    {
        // Called after each namespace connect and for a GET_LOGS command.
        if (!IsConnected) return;
        try
        {
            var logs = KioskLog.GetAllLogs();
            var payload = new
            {
                deviceId = SettingsService.Current.DeviceId,
                logs = logs
            };
            _ = SendEventAsync("device_logs_dump", payload);
        }
        catch (Exception ex)
        {
            KioskLog.e("Sync", "Error sending logs dump: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Anonymous payload names are already camelCase. The policy also renames PascalCase properties
    /// of nested objects.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Sends a Socket.IO event packet in standard format "42[\"event\", data]"</summary>
    private Task SendEventAsync(string eventName, object payload)
    {
        var jsonStr = JsonSerializer.Serialize(payload, WireJson);
        // For example, a heartbeat goes out as 42["device_heartbeat", {"deviceId":...}].
        var packet = $"42[\"{eventName}\", {jsonStr}]";
        return SendRawAsync(packet);
    }

    private async Task SendRawAsync(string packet)
    {
        var ws = _ws; // Local snapshot; the reconnect loop may replace _ws
        // Packets sent while the socket isn't open are dropped, not queued.
        if (ws == null || ws.State != WebSocketState.Open) return;
        // The wait has no timeout, and the socket may close meanwhile; a send that then fails is
        // only logged.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(packet);
            var segment = new ArraySegment<byte>(bytes);
            await ws.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            KioskLog.w("Sync", "Send failed: " + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling stops the connect loop at its next await. Disposing the socket ends any
        // receive in progress.
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        try { _heartbeatTimer.Dispose(); } catch { }
        try { _sendLock.Dispose(); } catch { }
    }
}
