using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Elmevik.Services;

/// <summary>
/// Self-update: asks the server for the newest Windows build and runs its installer.
/// </summary>
public static class UpdateService
{
    /// <summary>The server's answer: {"versionCode": int, "versionName": string, "url": string}.</summary>
    public sealed record Release(int VersionCode, string VersionName, string Url);

    private static readonly HttpClient Http = new();

    /// <summary>The newest release when its code is above the installed one, else null.</summary>
    public static async Task<Release?> CheckAsync()
    {
        var latest = await Http.GetFromJsonAsync<Release>(
            SettingsService.Current.CloudServerUrl + "/api/app/latest?deviceType=windows");
        KioskLog.i("Update", $"Latest is v{latest?.VersionName} ({latest?.VersionCode}), installed {AppVersion.VersionCode}");
        return latest != null && latest.VersionCode > AppVersion.VersionCode ? latest : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, flags the update in the settings and starts
    /// it; the caller then shuts the app down. A relative URL is taken from the server.
    /// </summary>
    public static async Task InstallAsync(Release release)
    {
        var source = new Uri(new Uri(SettingsService.Current.CloudServerUrl), release.Url);
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(source.LocalPath));
        await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(source));
        SettingsService.Current.UpdateInProgress = true;
        SettingsService.Save();
        KioskLog.i("Update", $"Starting installer for v{release.VersionName}: {path}");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
