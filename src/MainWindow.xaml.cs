using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elmevik.Models;
using Elmevik.Services;
using Elmevik.Views;
using Microsoft.Web.WebView2.Wpf;

namespace Elmevik;

/// <summary>
/// The kiosk surface: the target page in a WebView2, kiosk mode, the input hooks whose corner
/// gesture opens the admin PIN pad, and the actions behind the admin menu's tiles.
/// </summary>
public partial class MainWindow : Window, IAdminHost
{
    private readonly KioskModeService _kioskMode;
    private readonly InputHookService _inputHook;
    private bool _adminOpen;

    public MainWindow()
    {
        InitializeComponent();
        _kioskMode = new KioskModeService(this);
        _inputHook = new InputHookService(this);
        _inputHook.AdminGesture += OpenAdmin;
        // Cookies and localStorage are kept beside the settings, so they survive restarts.
        Web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = SettingsService.WebView2UserDataFolder };

        Loaded += (_, _) =>
        {
            ApplyKioskLock();
            _inputHook.Install();
            Web.Source = new Uri(Settings.TargetUrl);
        };
        Closed += (_, _) => _inputHook.Dispose();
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

    public string DeviceInfo => $"Device {Settings.DeviceId} • S/N {Settings.SerialNumber} • v{AppVersion.VersionName}";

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
        SettingsService.ApplyProfile(profiles[dialog.Choice]);
        ShowSettings();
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
    }

    public void SetServerUrl()
    {
        var url = Ask("Server URL", "The Kiosk Manager server this kiosk syncs with", Settings.CloudServerUrl);
        if (url == null) return;
        Settings.CloudServerUrl = url;
        SettingsService.Save();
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
