using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elmevik.Models;
using Elmevik.Services;
using Elmevik.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Elmevik;

/// <summary>
/// The kiosk surface: the target page in a WebView2 under an optional navbar, the pairing code
/// while unpaired, a screensaver on idle, kiosk mode, the input hooks whose corner gesture opens
/// the admin PIN pad, the actions behind the admin menu's tiles, and the commands the management
/// server sends through SyncService.
/// </summary>
public partial class MainWindow : Window, IAdminHost
{
    private readonly KioskModeService _kioskMode;
    private readonly InputHookService _inputHook;
    private readonly SyncService _sync = new();
    private readonly DispatcherTimer _idleTimer = new();
    private bool _adminOpen;

    public MainWindow()
    {
        InitializeComponent();
        _kioskMode = new KioskModeService(this);
        _inputHook = new InputHookService(this);
        // The gesture is raised inside the mouse hook, which must return at once: the PIN pad opens
        // on the next dispatcher pass.
        _inputHook.AdminGesture += () => Dispatcher.BeginInvoke(new Action(OpenAdmin));
        _inputHook.Activity += OnActivity;
        _idleTimer.Tick += (_, _) => SetScreensaver(true);
        ScreensaverVideo.MediaEnded += (_, _) =>
        {
            ScreensaverVideo.Position = TimeSpan.Zero;
            ScreensaverVideo.Play();
        };
        ScreensaverVideo.MediaFailed += (_, e) =>
            KioskLog.w(nameof(MainWindow), "Screensaver video failed: " + e.ErrorException.Message);
        // Cookies and localStorage are kept beside the settings, so they survive restarts.
        Web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = SettingsService.WebView2UserDataFolder,
        };
        Web.SourceChanged += (_, _) => _sync.ActivePageUrl = Web.Source?.ToString() ?? "";
        // SyncService raises commands on its socket thread; they are handled on the UI thread.
        _sync.CommandReceived += (command, payload) =>
            Dispatcher.BeginInvoke(new Action(() => OnCommand(command, payload)));

        // The hooks and the sync start first, so the admin corner still works when the target URL
        // can't be read.
        Loaded += (_, _) =>
        {
            _inputHook.Install();
            _sync.Start();
            ShowSettings();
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
                    SettingsService.SavePreloadedProfiles(
                        profiles.Deserialize<List<ExperienceProfile>>(ExperienceProfile.JsonOptions) ?? new());
                break;
            case "ACTIVATE_PROFILE":
                var id = payload.HasValue && payload.Value.TryGetProperty("profileId", out var pid)
                    ? pid.GetString()
                    : null;
                var profile = SettingsService.GetPreloadedProfiles().FirstOrDefault(p => p.Id == id);
                if (profile != null) ApplyProfile(profile);
                else KioskLog.w(nameof(MainWindow), "ACTIVATE_PROFILE: no preloaded profile " + id);
                break;
            case "DEVICE_PAIRED":
                ShowPage();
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

    /// <summary>
    /// Shows the lock state, navbar, screensaver timeout, pairing state and URL of the current
    /// settings; the URL last, so the rest is shown even when it can't be read.
    /// </summary>
    private void ShowSettings()
    {
        ApplyKioskLock();
        ShowNavbar();
        RestartIdleTimer();
        ShowPage();
        Web.Source = new Uri(Settings.TargetUrl);
    }

    /// <summary>
    /// The pairing code while unpaired, else the page. The WebView2 is a native window that WPF
    /// can't draw over, so it is hidden while the pairing panel or the screensaver shows.
    /// </summary>
    private void ShowPage()
    {
        bool pairing = !Settings.IsPaired;
        // The code is the suffix SyncService puts into the device's name.
        TvPairingCode.Text = Settings.DeviceId.ToUpperInvariant()[^6..];
        PairingPanel.Visibility = pairing ? Visibility.Visible : Visibility.Collapsed;
        Web.Visibility = pairing || ScreensaverPanel.Visibility == Visibility.Visible
            ? Visibility.Hidden
            : Visibility.Visible;
    }

    private void ShowNavbar()
    {
        Navbar.Visibility = Settings.NavbarEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (!Settings.NavbarEnabled) return;
        TvNavbarTitle.Text = Settings.NavbarTitle;
        TvNavbarTitle.Foreground = ReadBrush(Settings.NavbarTextColor) ?? Brushes.White;
        ImgNavbarLogo.Source = ReadImage(Settings.NavbarLogoUrl);
        Navbar.Background = string.IsNullOrEmpty(Settings.NavbarBackgroundImageUrl)
            ? ReadBrush(Settings.NavbarBackgroundColor)
            : ReadImage(Settings.NavbarBackgroundImageUrl) is { } image
                ? new ImageBrush(image) { Stretch = Stretch.UniformToFill }
                : null;
    }

    /// <summary>A brush from "#RRGGBB" or a colour name; null, logged, when it can't be read.</summary>
    private static Brush? ReadBrush(string? color)
    {
        if (string.IsNullOrEmpty(color)) return null;
        try
        {
            return (Brush?)new BrushConverter().ConvertFromString(color);
        }
        catch (Exception ex)
        {
            KioskLog.w(nameof(MainWindow), $"Navbar colour '{color}' left out: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// An image loading from the URL; a bad URL, or a download that fails, is logged and shows
    /// nothing.
    /// </summary>
    private static BitmapImage? ReadImage(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            if (!string.IsNullOrEmpty(url))
                KioskLog.w(nameof(MainWindow), $"Navbar image '{url}' left out: not a URL");
            return null;
        }
        var image = new BitmapImage(uri);
        EventHandler<ExceptionEventArgs> failed = (_, e) =>
            KioskLog.w(nameof(MainWindow), $"Navbar image '{url}' left out: {e.ErrorException.Message}");
        image.DownloadFailed += failed;
        image.DecodeFailed += failed;
        return image;
    }

    private void OnActivity()
    {
        if (ScreensaverPanel.Visibility == Visibility.Visible) SetScreensaver(false);
        RestartIdleTimer();
    }

    private void RestartIdleTimer()
    {
        _idleTimer.Stop();
        if (!Settings.ScreensaverEnabled || Settings.ScreensaverTimeoutSec <= 0) return;
        _idleTimer.Interval = TimeSpan.FromSeconds(Settings.ScreensaverTimeoutSec);
        _idleTimer.Start();
    }

    /// <summary>
    /// The screensaver covers the whole window and plays ScreensaverVideoUrl in a loop, or shows
    /// black when none is set.
    /// </summary>
    private void SetScreensaver(bool active)
    {
        _idleTimer.Stop();
        ScreensaverPanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        ScreensaverVideo.Source =
            active && Uri.TryCreate(Settings.ScreensaverVideoUrl, UriKind.Absolute, out var video) ? video : null;
        if (ScreensaverVideo.Source != null) ScreensaverVideo.Play(); else ScreensaverVideo.Stop();
        ShowPage();
        _sync.ScreensaverActive = active;
        _sync.SendScreensaverState(active);
        KioskLog.i(nameof(MainWindow), active ? "Screensaver started" : "Screensaver ended");
    }

    private void ApplyKioskLock()
    {
        if (Settings.KioskLocked) _kioskMode.Enable(); else _kioskMode.Disable();
    }

    // ---------- IAdminHost ----------

    public string DeviceInfo =>
        $"Device {Settings.DeviceId} • S/N {Settings.SerialNumber} • v{AppVersion.VersionName} • " +
        (_sync.IsConnected ? "online" : "offline");

    public KioskSettings Settings => SettingsService.Current;

    public void SelectExperience()
    {
        var profiles = SettingsService.GetPreloadedProfiles();
        if (profiles.Count == 0)
        {
            Say("Select Experience", "No experiences have been loaded from the server yet.");
            return;
        }
        var dialog = new PromptWindow("Select Experience", "Choose what this kiosk shows",
            choices: profiles.Select(p => p.Name).ToList());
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
        // The Uri first: an entry that is no URL throws before it is saved.
        Web.Source = new Uri(url);
        Settings.TargetUrl = url;
        SettingsService.Save();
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
        ShowPage();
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
