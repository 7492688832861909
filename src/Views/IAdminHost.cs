using System;
using Elmevik.Models;

namespace Elmevik.Views;

/// <summary>
/// What the admin menu needs from the window behind it: state to show and the actions behind its
/// tiles. Toggles call <c>done</c> once the state has changed so the menu can repaint.
/// </summary>
public interface IAdminHost
{
    string DeviceInfo { get; }
    KioskSettings Settings { get; }

    void SelectExperience();
    void ReloadPage();
    void ClearCache();
    void SetTargetUrl();
    void SetServerUrl();
    void PrinterSetup();
    void PrintTestReceipt();
    void CheckForUpdates();
    void ExitKiosk();

    void ToggleKioskLock(Action done);
    void ToggleAutostart(Action done);
    void TogglePairing(Action done);
}
