using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Elmevik.Models;
using Elmevik.Services;
using Elmevik.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Elmevik;

/// <summary>
/// The kiosk surface: the target page in a WebView2, kiosk mode, the input hooks whose corner
/// gesture opens the admin PIN pad, the actions behind the admin menu's tiles, and the commands
/// the management server sends through SyncService.
/// </summary>
public partial class MainWindow : Window, IAdminHost
{
    private readonly KioskModeService _kioskMode;
    private readonly InputHookService _inputHook;
    private readonly SyncService _sync = new();
    private bool _adminOpen;

    public MainWindow()
    {
        InitializeComponent();
        _kioskMode = new KioskModeService(this);
        _inputHook = new InputHookService(this);
        _inputHook.AdminGesture += OpenAdmin;
        // Cookies and localStorage are kept beside the settings, so they survive restarts.
        Web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = SettingsService.WebView2UserDataFolder };
        Web.SourceChanged += (_, _) => _sync.ActivePageUrl = Web.Source?.ToString() ?? "";
        // SyncService raises commands on its socket thread; they are handled on the UI thread.
        _sync.CommandReceived += (command, payload) =>
            Dispatcher.BeginInvoke(new Action(() => OnCommand(command, payload)));

        Loaded += (_, _) =>
        {
            ApplyKioskLock();
            _inputHook.Install();
            Web.Source = new Uri(Settings.TargetUrl);
            _sync.Start();
        };
        Closed += (_, _) =>
        {
            _inputHook.Dispose();
            _sync.Dispose();
        };
    }

    private async void OnCommand(string command, JsonElement? payload)
    {
        KioskLog.i(nameof(MainWindow), "Server command: " + command);
        switch (command)
        {
            case "UPDATE_SETTINGS":
                if (payload.HasValue) SettingsService.ApplySettings(payload.Value);
                ShowSettings();
                _sync.SendHeartbeat();
                break;
            case "PRELOAD_PROFILES":
                if (payload.HasValue && payload.Value.TryGetProperty("profiles", out var profiles))
                    SettingsService.SavePreloadedProfiles(profiles.Deserialize<List<ExperienceProfile>>(ExperienceProfile.JsonOptions) ?? new());
                break;
            case "ACTIVATE_PROFILE":
                var id = payload.HasValue && payload.Value.TryGetProperty("profileId", out var pid) ? pid.GetString() : null;
                var profile = SettingsService.GetPreloadedProfiles().FirstOrDefault(p => p.Id == id);
                if (profile != null) ApplyProfile(profile);
                else KioskLog.w(nameof(MainWindow), "ACTIVATE_PROFILE: no preloaded profile " + id);
                break;
            case "DEVICE_PAIRED":
                KioskLog.i(nameof(MainWindow), "Device paired with the server");
                break;
            case "RELOAD":
                ReloadPage();
                break;
            case "SCREENSHOT":
                if (Web.CoreWebView2 == null) break;
                using (var png = new MemoryStream())
                {
                    await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                    _sync.UploadScreenshot(Convert.ToBase64String(png.ToArray()));
                }
                break;
            default:
                KioskLog.w(nameof(MainWindow), "Unknown server command ignored: " + command);
                break;
        }
    }

    private void OpenAdmin()
    {
        // The gesture can fire again while the PIN pad or the menu is open; one session at a time.
        if (_adminOpen) return;
        _adminOpen = true;
        try
        {
            if (new AdminPinWindow(Settings.AdminPin).ShowDialog() == true)
                new AdminMenuWindow(this).ShowDialog();
        }
        finally
        {
            _adminOpen = false;
        }
    }

    /// <summary>Shows the URL and lock state of the current settings.</summary>
    private void ShowSettings()
    {
        Web.Source = new Uri(Settings.TargetUrl);
        ApplyKioskLock();
    }

    private void ApplyKioskLock()
    {
        if (Settings.KioskLocked) _kioskMode.Enable(); else _kioskMode.Disable();
    }

    // ---------- IAdminHost ----------

    public string DeviceInfo =>
        $"Device {Settings.DeviceId} • S/N {Settings.SerialNumber} • v{AppVersion.VersionName} • {(_sync.IsConnected ? "online" : "offline")}";

    public KioskSettings Settings => SettingsService.Current;

    public void SelectExperience()
    {
        var profiles = SettingsService.GetPreloadedProfiles();
        if (profiles.Count == 0)
        {
            Say("Select Experience", "No experiences have been loaded from the server yet.");
            return;
        }
        var dialog = new PromptWindow("Select Experience", "Choose what this kiosk shows", choices: profiles.Select(p => p.Name).ToList());
        if (dialog.ShowDialog() != true || dialog.Choice < 0) return;
        ApplyProfile(profiles[dialog.Choice]);
    }

    private void ApplyProfile(ExperienceProfile profile)
    {
        SettingsService.ApplyProfile(profile);
        ShowSettings();
        _sync.NotifyProfileSwitched(profile.Id, profile.Name, profile.TargetUrl);
    }

    public void ReloadPage() => Web.CoreWebView2?.Reload();

    public async void ClearCache()
    {
        if (Web.CoreWebView2 == null) return;
        await Web.CoreWebView2.Profile.ClearBrowsingDataAsync();
        KioskLog.i(nameof(MainWindow), "Browsing data cleared");
        Web.CoreWebView2.Reload();
    }

    public void SetTargetUrl()
    {
        var url = Ask("Target URL", "The page this kiosk shows", Settings.TargetUrl);
        if (url == null) return;
        Settings.TargetUrl = url;
        SettingsService.Save();
        Web.Source = new Uri(url);
        _sync.SendHeartbeat();
    }

    public void SetServerUrl()
    {
        var url = Ask("Server URL", "The Kiosk Manager server this kiosk syncs with", Settings.CloudServerUrl);
        if (url == null) return;
        Settings.CloudServerUrl = url;
        SettingsService.Save();
        _sync.ReconnectNow();
    }

    public void PrinterSetup()
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        Settings.PrinterName = dialog.PrintQueue.FullName;
        SettingsService.Save();
    }

    public void PrintTestReceipt()
    {
        if (!PrinterService.PrintTestReceipt())
            Say("Print Test Receipt", "No printer is set up.");
    }

    public async void CheckForUpdates()
    {
        try
        {
            var release = await UpdateService.CheckAsync();
            if (release == null)
            {
                Say("Check for Updates", $"The installed version v{AppVersion.VersionName} is current.");
                return;
            }
            await UpdateService.InstallAsync(release);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            KioskLog.e("Update", "Update check failed: " + ex.Message, ex);
            Say("Check for Updates", "Update failed: " + ex.Message);
        }
    }

    public void ExitKiosk() => Application.Current.Shutdown();

    public void ToggleKioskLock(Action done)
    {
        Settings.KioskLocked = !Settings.KioskLocked;
        SettingsService.Save();
        ApplyKioskLock();
        _sync.SendHeartbeat();
        done();
    }

    public void ToggleAutostart(Action done)
    {
        AutostartService.SetEnabled(!AutostartService.IsEnabled);
        done();
    }

    public void TogglePairing(Action done)
    {
        Settings.IsPaired = !Settings.IsPaired;
        SettingsService.Save();
        _sync.SendRegistration();
        done();
    }

    /// <summary>The entered text, or null when it is empty or the dialog was cancelled.</summary>
    private static string? Ask(string title, string message, string value)
    {
        var dialog = new PromptWindow(title, message, value);
        return dialog.ShowDialog() == true && dialog.Text.Length > 0 ? dialog.Text : null;
    }

    private static void Say(string title, string message) => new PromptWindow(title, message).ShowDialog();
}
