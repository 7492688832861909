/*
 * Drives the static SettingsService against a settings file in the temporary folder, and the
 * constructor resets it to defaults before each test. The tests cover the device ID format and its
 * survival across Save and Load. They also check that a stored identity from another source is
 * replaced and unpaired, and that a malformed file falls back to defaults. The rest covers saving
 * and applying preloaded profiles, ApplySettings accepting only known names with matching JSON
 * types (names matched ignoring case), and profile-list parsing of null, empty or truncated text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Elmevik.Models;
using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

public class SettingsServiceTests
{
    public SettingsServiceTests()
    {
        // Fails before anything is written if the settings path is not under the temp folder, so a
        // test can never overwrite real settings.
        Assert.StartsWith(Path.GetTempPath(), SettingsService.SettingsFilePath);
        TestSetup.FreshSettings();
    }

    /// <summary>
    /// Save then Load, so the asserted values come back from the file on disk rather than from the
    /// in-memory Current.
    /// </summary>
    private static void Reload()
    {
        SettingsService.Save();
        SettingsService.Load();
    }

    [Fact]
    public void NewDeviceIdIsStableAndSettingsSurviveReload()
    {
        var id = SettingsService.Current.DeviceId;
        // The expected form is "win_" followed by eight lowercase hex digits.
        Assert.Matches(new Regex("^win_[0-9a-f]{8}$"), id);
        Assert.False(string.IsNullOrEmpty(SettingsService.Current.SerialNumber));

        SettingsService.Current.TargetUrl = "https://example.org/kiosk";
        SettingsService.Current.IsPaired = true;
        Reload();

        Assert.Equal(id, SettingsService.Current.DeviceId);
        Assert.Equal("https://example.org/kiosk", SettingsService.Current.TargetUrl);
        Assert.True(SettingsService.Current.IsPaired);
    }

    [Fact]
    public void StoredIdFromAnotherSourceIsResetAndKeptAsPrevious()
    {
        // An empty IdentityKey (settings from an older version) and a MachineGuid of another PC
        // both mint a new ID and unpair.
        foreach (var (key, guid) in new[] { ("", (string?)null), ("mg:other-pc|001122334455", "other-pc") })
        {
            // Interpolating the null guid writes an empty string between the quotes, so the first
            // case stores "identityMachineGuid":"".
            File.WriteAllText(SettingsService.SettingsFilePath,
                $"{{\"deviceId\":\"win_0ld1d000\",\"identityKey\":\"{key}\",\"identityMachineGuid\":\"{guid}\",\"isPaired\":true}}");
            SettingsService.Load();

            // In both cases the stored ID moves to PreviousDeviceId, a new well-formed ID is
            // minted, pairing is cleared and a non-empty IdentityKey is recorded.
            Assert.Equal("win_0ld1d000", SettingsService.Current.PreviousDeviceId);
            Assert.Matches(new Regex("^win_[0-9a-f]{8}$"), SettingsService.Current.DeviceId);
            Assert.False(SettingsService.Current.IsPaired);
            Assert.False(string.IsNullOrEmpty(SettingsService.Current.IdentityKey));
        }
    }

    [Fact]
    public void CorruptSettingsFileFallsBackToDefaultsWithAnId()
    {
        File.WriteAllText(SettingsService.SettingsFilePath, "{ not json");
        SettingsService.Load();

        // TargetUrl must equal a brand-new KioskSettings default, and a device ID is still minted.
        Assert.Equal(new KioskSettings().TargetUrl, SettingsService.Current.TargetUrl);
        Assert.StartsWith("win_", SettingsService.Current.DeviceId);
    }

    [Fact]
    public void PreloadedProfilesAreSavedAndAppliedProfileIsPersisted()
    {
        var profiles = new List<ExperienceProfile>
        {
            new() { Id = "p1", Name = "Lobby", TargetUrl = "https://example.org/lobby", KioskLocked = false, NavbarEnabled = true, NavbarTitle = "Welcome", ScreensaverEnabled = true, ScreensaverTimeoutSec = 45 },
            new() { Id = "p2", Name = "Library", TargetUrl = "https://example.org/library" },
        };
        // Load after saving proves the profiles were written to the file, not just held in memory.
        SettingsService.SavePreloadedProfiles(profiles);
        SettingsService.Load();

        var stored = SettingsService.GetPreloadedProfiles();
        Assert.Equal(new[] { "p1", "p2" }, stored.ConvertAll(p => p.Id));
        Assert.Equal("Lobby", stored[0].Name);

        // AdminPin is set before applying, and a profile carries no pin. The Load after
        // ApplyProfile shows the applied values were persisted.
        SettingsService.Current.AdminPin = "2468";
        SettingsService.ApplyProfile(stored[0]);
        SettingsService.Load();

        var s = SettingsService.Current;
        Assert.Equal(("p1", "Lobby", "https://example.org/lobby"), (s.ActiveProfileId, s.ActiveProfileName, s.TargetUrl));
        Assert.False(s.KioskLocked);
        Assert.True(s.NavbarEnabled);
        Assert.Equal("Welcome", s.NavbarTitle);
        Assert.Equal(45, s.ScreensaverTimeoutSec);
        // Settings that a profile does not carry keep their values.
        Assert.Equal("2468", s.AdminPin);
    }

    [Fact]
    public void ServerSettingsSetNamedPropertiesOnly()
    {
        var before = JsonSerializer.Serialize(SettingsService.Current);
        // All three entries are rejected: an unknown name, a boolean given as a string and a
        // number given as a string. The serialized settings are therefore unchanged.
        SettingsService.ApplySettings(JsonDocument.Parse("{\"noSuchSetting\":1,\"kioskLocked\":\"yes\",\"screensaverTimeoutSec\":\"60\"}").RootElement);
        Assert.Equal(before, JsonSerializer.Serialize(SettingsService.Current));

        // The upper-case "TARGETURL" shows property names match ignoring case, and the Load shows
        // ApplySettings saved.
        SettingsService.ApplySettings(JsonDocument.Parse("{\"TARGETURL\":\"https://example.org/new\",\"screensaverTimeoutSec\":60}").RootElement);
        SettingsService.Load();
        Assert.Equal("https://example.org/new", SettingsService.Current.TargetUrl);
        Assert.Equal(60, SettingsService.Current.ScreensaverTimeoutSec);
    }

    [Fact]
    public void UnreadableProfileListIsEmpty()
    {
        // Null, empty and truncated JSON each yield an empty list rather than an exception.
        Assert.Empty(ExperienceProfile.GetPreloadedProfiles(null));
        Assert.Empty(ExperienceProfile.GetPreloadedProfiles(""));
        Assert.Empty(ExperienceProfile.GetPreloadedProfiles("{\"id\":"));
    }
}
