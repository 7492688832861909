/*
 * Switches a WPF window between a normal bordered window and a borderless, topmost surface sized
 * to its whole monitor. Enable applies styles and bounds and starts a timer whose ticks call
 * GuardFocus, which re-activates the window when another has taken the foreground. Disable stops
 * the timer and restores borders and resizing. The _enabled flag makes both calls idempotent and
 * is rechecked inside queued work.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elmevik.Services;

/// <summary>
/// Pins the app window as a fullscreen, topmost kiosk surface. Every 1.5 s a focus
/// guard re-activates the window when it is no longer in the foreground.
/// </summary>
public sealed class KioskModeService
{
    private readonly Window _window;
    private readonly DispatcherTimer _focusGuard;
    private bool _enabled;

    private const uint MonitorDefaultToNearest = 2;

    public KioskModeService(Window window)
    {
        _window = window;
        // A DispatcherTimer ticks on the thread that constructs the service, so GuardFocus runs on
        // that dispatcher.
        _focusGuard = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1500),
        };
        _focusGuard.Tick += (_, _) => GuardFocus();
    }

    public bool Enabled => _enabled;

    public void Enable()
    {
        if (_enabled) return;
        _enabled = true;
        _window.WindowStyle = WindowStyle.None;
        _window.ResizeMode = ResizeMode.NoResize;
        _window.Topmost = true;
        // Normal state lets the Left/Top/Width/Height set next decide the window's size.
        _window.WindowState = WindowState.Normal;
        ApplyMonitorBounds();
        _focusGuard.Start();
        KioskLog.i("KioskMode", "Kiosk mode enabled — fullscreen, topmost, focus guard active");
    }

    public void Disable()
    {
        if (!_enabled) return;
        _enabled = false;
        _focusGuard.Stop();
        // The position, size and state set by Enable are left as they are.
        _window.Topmost = false;
        _window.WindowStyle = WindowStyle.SingleBorderWindow;
        _window.ResizeMode = ResizeMode.CanResize;
        KioskLog.i("KioskMode", "Kiosk mode disabled");
    }

    /// <summary>Cover the full rect of the window's monitor, taskbar included.</summary>
    public void ApplyMonitorBounds()
    {
        try
        {
            nint hwnd = new WindowInteropHelper(_window).EnsureHandle();
            var hMon = NativeMethods.MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            var info = new NativeMethods.MonitorInfo { CbSize = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
            if (NativeMethods.GetMonitorInfo(hMon, ref info))
            {
                // WPF units are DIP; monitor rect is in physical pixels.
                double dpi = VisualTreeHelper.GetDpi(_window).PixelsPerDip;
                // Example: a 2560×1440 px monitor at 1.25 pixels per DIP gives a 2048×1152 DIP
                // window.
                _window.Left = info.RcMonitor.Left / dpi;
                _window.Top = info.RcMonitor.Top / dpi;
                _window.Width = (info.RcMonitor.Right - info.RcMonitor.Left) / dpi;
                _window.Height = (info.RcMonitor.Bottom - info.RcMonitor.Top) / dpi;
            }
        }
        catch (Exception ex)
        {
            // On failure the window keeps its current bounds.
            KioskLog.w("KioskMode", "applyMonitorBounds non-fatal: " + ex.Message);
        }
    }

    private void GuardFocus()
    {
        if (!_enabled) return;
        try
        {
            nint hwnd = new WindowInteropHelper(_window).EnsureHandle();
            if (NativeMethods.GetForegroundWindow() == hwnd)
                return;

            // Marshal the activation to the next dispatcher pass.
            _window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Rechecked because Disable may run between the tick and this queued call.
                if (!_enabled) return;
                _window.Activate();
                NativeMethods.SetForegroundWindow(hwnd);
            }));
        }
        catch (Exception ex)
        {
            KioskLog.d("KioskMode", "Focus guard: " + ex.Message);
        }
    }
}
