/*
 * Shows an admin menu whose rows carry status badges and subtitles read from the host's settings
 * and from the autostart and printer services, and forwards each tap to the host. Action rows
 * close the dialog with a true result and then call the matching host method. Toggle rows leave
 * the window open and hand the host RefreshBadges as a callback, so the badges are repainted after
 * the host has changed the state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elmevik.Services;

namespace Elmevik.Views;

public partial class AdminMenuWindow : Window
{
    /// <summary>
    /// Supplies device info, settings and every action. The window keeps no state of its own beyond
    /// this reference.
    /// </summary>
    private readonly IAdminHost _host;

    public AdminMenuWindow(IAdminHost host)
    {
        InitializeComponent();
        _host = host;
        // Owning the main window keeps this dialog above it and ties its minimize and close to the
        // owner.
        Owner = Application.Current.MainWindow;
        TvDeviceInfo.Text = _host.DeviceInfo;
        // Badges are painted first when the window loads and again whenever a toggle callback
        // runs.
        Loaded += (_, _) => RefreshBadges();
    }

    /// <summary>
    /// Reads every value fresh on each call, so it can run any number of times. Positive states get
    /// one background/foreground pair and negative states another.
    /// </summary>
    private void RefreshBadges()
    {
        var s = _host.Settings;

        // A null or empty profile name shows a fixed fallback label.
        TvProfileSubtitle.Text = string.IsNullOrEmpty(s.ActiveProfileName) ? "Default Experience" : s.ActiveProfileName;

        if (s.KioskLocked)
        {
            TvKioskLockSubtitle.Text = "Fullscreen, topmost & focus-guarded";
            SetBadge(BadgeKioskLock, TvKioskLockBadge, "LOCKED", "#064E3B", "#34D399");
        }
        else
        {
            TvKioskLockSubtitle.Text = "Unlocked • window chrome & taskbar accessible";
            SetBadge(BadgeKioskLock, TvKioskLockBadge, "UNLOCKED", "#78350F", "#FBBF24");
        }

        if (AutostartService.IsEnabled)
        {
            SetBadge(BadgeAutostart, TvAutostartBadge, "ENABLED", "#064E3B", "#34D399");
        }
        else
        {
            SetBadge(BadgeAutostart, TvAutostartBadge, "DISABLED", "#78350F", "#FBBF24");
        }

        if (s.IsPaired)
        {
            TvPairingSubtitle.Text = "Paired with Kiosk Manager (Tap to re-pair)";
            SetBadge(BadgePairing, TvPairingBadge, "PAIRED", "#064E3B", "#34D399");
        }
        else
        {
            TvPairingSubtitle.Text = "Pairing code active (Tap to connect directly)";
            SetBadge(BadgePairing, TvPairingBadge, "CODE", "#78350F", "#FBBF24");
        }

        TvTargetUrlSubtitle.Text = s.TargetUrl;
        TvServerUrlSubtitle.Text = s.CloudServerUrl;

        // Returns readiness and hands back the subtitle text through the out parameter.
        bool printerReady = PrinterService.PrinterReady(out var printerText);
        TvPrinterSubtitle.Text = printerText;
        SetBadge(BadgePrinter, TvPrinterBadge, printerReady ? "READY" : "NONE",
            printerReady ? "#064E3B" : "#78350F",
            printerReady ? "#34D399" : "#FBBF24");

        TvUpdateSubtitle.Text = $"Installed: v{AppVersion.VersionName} (Build {AppVersion.VersionCode}) • Tap to check";
    }

    /// <summary>
    /// ColorConverter parses "#RRGGBB" strings and throws on a malformed one. New brushes are
    /// created on every call.
    /// </summary>
    private static void SetBadge(Border badge, TextBlock text, string value, string bgHex, string fgHex)
    {
        badge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex));
        text.Text = value;
        text.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fgHex));
    }

    private void CloseMenu()
    {
        // Setting DialogResult is only valid for a window opened with ShowDialog. The caller then
        // sees true for every action row.
        DialogResult = true;
        Close();
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseMenu();

    /// <summary>
    /// The menu is closed before the host action is invoked.
    /// </summary>
    private void OnSelectExperience(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.SelectExperience(); }
    private void OnReload(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.ReloadPage(); }
    private void OnClearCache(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.ClearCache(); }
    private void OnSetTargetUrl(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.SetTargetUrl(); }
    private void OnSetServerUrl(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.SetServerUrl(); }
    private void OnPrinterSetup(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.PrinterSetup(); }
    private void OnPrintTest(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.PrintTestReceipt(); }
    private void OnCheckUpdate(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.CheckForUpdates(); }
    private void OnExitKiosk(object sender, MouseButtonEventArgs e) { CloseMenu(); _host.ExitKiosk(); }

    /// <summary>
    /// The host calls the callback once the lock state has changed, so the badge reflects the new
    /// value.
    /// </summary>
    private void OnToggleKioskLock(object sender, MouseButtonEventArgs e)
    {
        _host.ToggleKioskLock(() => RefreshBadges());
    }

    private void OnToggleAutostart(object sender, MouseButtonEventArgs e)
    {
        _host.ToggleAutostart(() => RefreshBadges());
    }

    private void OnTogglePairing(object sender, MouseButtonEventArgs e)
    {
        _host.TogglePairing(() => RefreshBadges());
    }
}
