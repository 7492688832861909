using System;
using System.IO;
using System.Runtime.CompilerServices;
using Elmevik.Services;
using Xunit;

// Settings and the log are process-wide statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elmevik.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME on Linux) at a fresh temporary folder
    /// before any test runs, so SettingsService never touches the user's settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "kiosk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Default settings, as on a first start (Load keeps the old ones when no file exists).</summary>
    internal static void FreshSettings()
    {
        Directory.CreateDirectory(SettingsService.SettingsDirectory);
        File.WriteAllText(SettingsService.SettingsFilePath, "{}");
        SettingsService.Load();
    }
}
