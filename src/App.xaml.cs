using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Elmevik.Services;

namespace Elmevik;

/// <summary>
/// Windows kiosk application.
/// Entry point: enforces a single instance, loads settings, crash guards, then shows MainWindow.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstanceMutex;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Pin the working directory to the executable's folder first, so relative paths
        // resolve the same way however the process was launched.
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(exeDir))
        {
            // A failure here is ignored and startup continues in the inherited directory.
            try { Environment.CurrentDirectory = exeDir; } catch { }
        }

        // Single instance enforcement.
        _singleInstanceMutex = new Mutex(true, @"ElmeVik_SingleInstance", out bool createdNew);
        // The mutex is owned only when newly created; a second copy never owns it, so its OnExit
        // release throws and is swallowed.
        if (!createdNew)
        {
            // Another instance is already running: bring it to the foreground and exit.
            try
            {
                // Only the first matching process other than this copy is raised; if none match,
                // the loop does nothing and this copy still exits.
                foreach (var proc in Process.GetProcessesByName(@"ElmeVik"))
                {
                    if (proc.Id == Environment.ProcessId) continue;
                    NativeMethods.SetForegroundWindow(proc.MainWindowHandle);
                    break;
                }
            }
            catch { }
            Shutdown();
            return;
        }

        // Load settings before anything logs.
        SettingsService.Load();

        // If a previous self-update was interrupted, the flag is still set on boot. Clear it.
        if (SettingsService.Current.UpdateInProgress)
        {
            // Cleared and saved before the main window exists, so a crash later in startup does
            // not leave the flag set again.
            SettingsService.Current.UpdateInProgress = false;
            SettingsService.Save();
        }

        // Crash guards: never let an exception kill the kiosk silently.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        KioskLog.i(nameof(App), $"FS Kiosk starting (v{AppVersion.VersionName}, device {SettingsService.Current.DeviceId})");

        // Create the main window and assign it as the app's MainWindow BEFORE showing.
        var main = new MainWindow();
        // Assigning MainWindow explicitly keeps it from being whichever window happens to open
        // first.
        MainWindow = main;
        main.Show();
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        KioskLog.i(nameof(App), "FS Kiosk exiting");

        // Persist latest state.
        SettingsService.Save();

        try
        {
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch { /* mutex not owned; ignore */ }
        _singleInstanceMutex?.Dispose();
    }

    /// <summary>Catch exceptions on the UI thread so a single bad route doesn't kill the kiosk.</summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        KioskLog.e(nameof(App), $"Unhandled UI exception: {e.Exception.Message}", e.Exception);
        // Marking the exception handled keeps the dispatcher running instead of terminating the
        // process.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Logging happens, but the process still terminates after this handler returns.
        if (e.ExceptionObject is Exception ex)
        {
            KioskLog.e(nameof(App), $"Fatal unhandled exception: {ex.Message}", ex);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        KioskLog.e(nameof(App), $"Unobserved task exception: {e.Exception?.Message}", e.Exception);
        // Marking it observed stops the runtime escalating it under strict unobserved-task policy.
        e.SetObserved();
    }
}
