using System.Collections.Generic;

namespace Elmevik.Models;

/// <summary>
/// Everything the kiosk persists in settings.json: device identity, the page and server it talks
/// to, and the display fields that an experience profile can override.
/// </summary>
public sealed class KioskSettings
{
    // ---------- Identity ----------

    public string DeviceId { get; set; } = "";
    public string? PreviousDeviceId { get; set; }
    public string SerialNumber { get; set; } = "";
    public string? IdentityKey { get; set; }
    public string? IdentityMachineGuid { get; set; }
    public List<string> IdentityMacs { get; set; } = new();
    public bool IsPaired { get; set; }

    // ---------- Content and server ----------

    public string TargetUrl { get; set; } = "https://www.familysearch.org/en/global";
    public string CloudServerUrl { get; set; } = "http://localhost:3000";
    public bool KioskLocked { get; set; } = true;
    public string ScreenOrientation { get; set; } = "landscape";

    /// <summary>Empty means the PIN pad's own default.</summary>
    public string AdminPin { get; set; } = "";

    /// <summary>Printer chosen under Printer Setup; empty means the default printer.</summary>
    public string PrinterName { get; set; } = "";

    /// <summary>Set while a downloaded installer runs; cleared on the next boot.</summary>
    public bool UpdateInProgress { get; set; }

    // ---------- Experience profile ----------

    public string ActiveProfileId { get; set; } = "";
    public string ActiveProfileName { get; set; } = "";
    public string? PreloadedProfilesJson { get; set; }

    public bool NavbarEnabled { get; set; }
    public string NavbarTitle { get; set; } = "";
    public string NavbarLogoUrl { get; set; } = "";
    public string NavbarBackgroundColor { get; set; } = "#0F172A";
    public string NavbarBackgroundImageUrl { get; set; } = "";
    public string NavbarTextColor { get; set; } = "#F8FAFC";
    public string NavbarThemeId { get; set; } = "";

    public bool ScreensaverEnabled { get; set; }
    public int ScreensaverTimeoutSec { get; set; } = 300;
    public string ScreensaverVideoUrl { get; set; } = "";
}
