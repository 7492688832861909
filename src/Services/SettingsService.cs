/*
 * Keeps one shared KioskSettings object in Current, which this class and the sync service read and
 * change in place, and stores it as JSON in the application-data folder. Load reads the file, or
 * falls back to defaults, and then always runs EnsureIdentity. EnsureIdentity checks the stored
 * device ID against this PC's hardware UUID, serial, MachineGuid and physical MAC addresses. It
 * mints a new ID when they disagree and then saves. ApplySettings and the profile methods write
 * into Current and save straight away.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elmevik.Models;

namespace Elmevik.Services;

/// <summary>
/// Persists kiosk configuration under %AppData%\ElmeVik\settings.json and
/// generates a stable per-machine device ID on first run.
/// </summary>
public static class SettingsService
{
    /// <summary>
    /// The same options serve the settings file and ApplySettings. Case-insensitive reading lets
    /// camelCase server keys such as targetUrl bind to PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Load swaps in a new object, so a reference taken before Load keeps pointing at the old
    /// settings.
    /// </summary>
    public static KioskSettings Current { get; private set; } = new();

    public static string SettingsDirectory =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ElmeVik");

    public static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>WebView2 user data folder used to persist cookies/localStorage across restarts.</summary>
    public static string WebView2UserDataFolder => Path.Combine(SettingsDirectory, "WebView2");

    /// <summary>
    /// If the file is missing, Current keeps its existing object. If the file can't be parsed,
    /// defaults are used, and EnsureIdentity's save then writes over the file with them.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // A file holding the JSON literal null deserializes to null, hence the fallback.
                Current = JsonSerializer.Deserialize<KioskSettings>(json, JsonOptions) ?? new KioskSettings();
            }
        }
        catch (System.Exception ex)
        {
            KioskLog.e("Settings", "Failed to load settings, using defaults: " + ex.Message, ex);
            Current = new KioskSettings();
        }

        EnsureIdentity();
    }

    /// <summary>
    /// The directory is created first because it doesn't exist on first run. Errors are only
    /// logged, so Current can hold changes the file lacks.
    /// </summary>
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(Current, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (System.Exception ex)
        {
            KioskLog.e("Settings", "Failed to save settings: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Picks the most stable hardware key available and compares it with the stored IdentityKey. If
    /// the settings came from another PC or image, it clears the ID and pairing. It then mints an
    /// ID if none exists, refreshes the serial and identity fields, and saves on every call.
    /// </summary>
    private static void EnsureIdentity()
    {
        // A file with this key missing or null leaves the list null. Count, Intersect and Union
        // below need a list.
        Current.IdentityMacs ??= new System.Collections.Generic.List<string>();
        var hw = HardwareIdentity.Read();
        // If the registry value can't be read, the machine name stands in for the MachineGuid.
        var mg = TryGetMachineGuid() ?? System.Environment.MachineName;
        var macs = GetPhysicalMacs();

        // Desired identity, most stable first: DMI UUID → BIOS serial → Windows MachineGuid + NIC.
        // (MachineGuid is per-install, not per-PC — do NOT use it alone, or every machine
        //  built from one image would get the same ID.)
        var desired = hw.Uuid != null
            ? "uuid:" + hw.Uuid
            : hw.Serial != null
                ? "sn:" + hw.Serial.ToUpperInvariant()
                : "mg:" + mg + "|" + (macs.FirstOrDefault() ?? System.Environment.MachineName);

        // Settings were copied from another machine/image → throw the old ID away so this PC
        // mints its own and pairs separately.
        if (!string.IsNullOrWhiteSpace(Current.DeviceId))
        {
            // An empty key means no hardware key was recorded alongside the ID, which counts as a
            // reset reason.
            var stored = Current.IdentityKey ?? "";
            string? reason = null;
            if (stored.Length == 0)
            {
                reason = "identity from an older version (may be shared by PCs set up from one image)";
            }
            else if ((stored.StartsWith("uuid:", System.StringComparison.Ordinal) && hw.Uuid != null && !string.Equals(stored, "uuid:" + hw.Uuid, System.StringComparison.OrdinalIgnoreCase)) ||
                     (stored.StartsWith("sn:", System.StringComparison.Ordinal) && hw.Serial != null && !string.Equals(stored, "sn:" + hw.Serial, System.StringComparison.OrdinalIgnoreCase)))
            {
                // Reached only when the stored key has the same prefix as a value the hardware
                // still reports and the two differ, ignoring case. A stored uuid: key with no UUID
                // readable now, or an sn: key with no serial now, keeps the ID.
                reason = "settings were created on a different PC";
            }
            else if (stored.StartsWith("mg:", System.StringComparison.Ordinal))
            {
                // Legacy: MachineGuid alone can't tell images apart — also check the NIC MAC.
                if (!string.Equals(Current.IdentityMachineGuid, mg, System.StringComparison.OrdinalIgnoreCase))
                    reason = "settings were created on a different PC";
                else if (Current.IdentityMacs.Count > 0 && macs.Count > 0 && !Current.IdentityMacs.Intersect(macs).Any())
                    reason = "same disk image but different hardware";
            }

            // For an mg: key, a changed MachineGuid forces a reset. So does a MAC list sharing no
            // address with the stored list, but only when both lists are non-empty; a PC with no
            // readable physical adapter keeps its ID.
            if (reason != null)
            {
                KioskLog.i("Settings", $"Resetting device identity {Current.DeviceId}: {reason}. This PC will show a new pairing code.");
                // Clearing DeviceId makes the next block mint a fresh ID. Clearing SerialNumber
                // lets it be rebuilt from this PC's key. The server must pair the PC again.
                Current.PreviousDeviceId = Current.DeviceId;
                Current.DeviceId = "";
                Current.SerialNumber = "";
                Current.IsPaired = false;
            }
        }

        if (string.IsNullOrWhiteSpace(Current.DeviceId))
        {
            // The same key always gives the same ID: "win_" plus the first 8 lowercase hex digits
            // of the key's SHA-256 hash. IdentityKey is stored so the next Load can compare
            // against it.
            var hex = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(desired))).ToLowerInvariant();
            Current.DeviceId = "win_" + hex[..8];
            Current.IdentityKey = desired;
            KioskLog.i("Settings", $"Generated device ID: {Current.DeviceId} (from {(desired.StartsWith("uuid:") ? "motherboard UUID" : desired.StartsWith("sn:") ? "hardware serial" : "Windows ID + network adapter")})");
        }

        if (hw.Serial != null)
        {
            // A readable hardware serial replaces the stored serial on every load.
            Current.SerialNumber = hw.Serial.ToUpperInvariant();
        }
        else if (string.IsNullOrWhiteSpace(Current.SerialNumber))
        {
            // With no hardware serial, a missing serial becomes "SN-" plus the first 8 hex digits
            // of the same hash, in upper case. ToHexString emits upper case, so these are the ID's
            // digits capitalized.
            Current.SerialNumber = "SN-" + System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(desired)))[..8];
        }

        // Recording the current MachineGuid makes the mg: check on the next run compare against
        // this run.
        Current.IdentityMachineGuid = mg;
        // Current MACs come first, then earlier ones, deduplicated and capped at 8. For example,
        // current [A, B] and stored [B, C] give [A, B, C]. Older addresses drop off once more than
        // 8 have been seen.
        Current.IdentityMacs = macs.Union(Current.IdentityMacs).Distinct().Take(8).ToList();
        Save();
    }

    private static System.Collections.Generic.List<string> GetPhysicalMacs()
    {
        try
        {
            // Each keyword is matched case-insensitively anywhere in the adapter's description
            // plus name.
            var skip = new[] { "virtual", "vpn", "hyper-v", "vmware", "virtualbox", "bluetooth", "loopback", "tap-", "tunnel", "wan miniport", "pseudo" };
            // Only Ethernet and Wi-Fi adapters pass. The hex strings have no separators and are
            // sorted ordinally, so the first MAC used in the mg: key doesn't depend on adapter
            // enumeration order.
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 or
                    System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet)
                .Where(n => !skip.Any(k => (n.Description + " " + n.Name).Contains(k, System.StringComparison.OrdinalIgnoreCase)))
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && b.Any(x => x != 0) && (b[0] & 0x02) == 0) // skip empty + locally-administered MACs
                .Select(b => System.Convert.ToHexString(b))
                .Distinct()
                .OrderBy(m => m, System.StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            // An empty list makes the mg: key fall back to the machine name and turns off the MAC
            // comparison.
            return new System.Collections.Generic.List<string>();
        }
    }

    private static string? TryGetMachineGuid()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Yields null when the key is absent or the value isn't a string. Registry errors
            // yield null through the catch.
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets each setting that a key of the server's object names, matched case-insensitively, and
    /// saves; a key that names no setting is ignored and a value of the wrong type is logged and
    /// skipped.
    /// </summary>
    public static void ApplySettings(JsonElement settings)
    {
        // EnumerateObject throws if the element isn't a JSON object, before any property is set or
        // saved.
        foreach (var entry in settings.EnumerateObject())
        {
            // Only public instance properties of KioskSettings can be set. Any other key is
            // skipped without a log entry.
            var property = typeof(KioskSettings).GetProperty(entry.Name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (property == null) continue;
            try
            {
                // Only JsonException is caught, for example a string sent for a bool. Any other
                // exception from SetValue ends the loop before Save.
                property.SetValue(Current, entry.Value.Deserialize(property.PropertyType, JsonOptions));
            }
            catch (JsonException ex)
            {
                KioskLog.w("Settings", $"Setting {entry.Name} skipped: {ex.Message}");
            }
        }
        Save();
    }

    // ---------- Preloaded profiles ----------

    public static System.Collections.Generic.List<ExperienceProfile> GetPreloadedProfiles()
        => ExperienceProfile.GetPreloadedProfiles(Current.PreloadedProfilesJson);

    public static void SavePreloadedProfiles(System.Collections.Generic.List<ExperienceProfile> profiles)
    {
        // The profile list is stored as one JSON string inside the settings, serialized with
        // ExperienceProfile's own options rather than this class's.
        Current.PreloadedProfilesJson = JsonSerializer.Serialize(profiles, ExperienceProfile.JsonOptions);
        Save();
    }

    /// <summary>
    /// Copies the profile's URL, orientation, navbar, screensaver and lock fields into Current and
    /// saves once. Settings not listed keep their values.
    /// </summary>
    public static void ApplyProfile(ExperienceProfile p)
    {
        Current.ActiveProfileId = p.Id;
        Current.ActiveProfileName = p.Name;
        Current.TargetUrl = p.TargetUrl;
        Current.ScreenOrientation = p.ScreenOrientation;
        Current.NavbarEnabled = p.NavbarEnabled;
        Current.NavbarTitle = p.NavbarTitle;
        Current.NavbarLogoUrl = p.NavbarLogoUrl;
        Current.NavbarBackgroundColor = p.NavbarBackgroundColor;
        Current.NavbarBackgroundImageUrl = p.NavbarBackgroundImageUrl;
        Current.NavbarTextColor = p.NavbarTextColor;
        Current.NavbarThemeId = p.NavbarThemeId;
        Current.ScreensaverEnabled = p.ScreensaverEnabled;
        Current.ScreensaverTimeoutSec = p.ScreensaverTimeoutSec;
        Current.ScreensaverVideoUrl = p.ScreensaverVideoUrl;
        Current.KioskLocked = p.KioskLocked;
        Save();
    }
}
