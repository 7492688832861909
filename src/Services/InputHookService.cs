/*
 * Installs global low-level mouse and keyboard hooks that turn input into events for the kiosk
 * window and block some system shortcuts while the kiosk is locked. Input that arrives while the
 * window is in the foreground raises Activity, throttled and queued onto the window's dispatcher.
 * Left-button presses inside a DPI-scaled top-right corner are timestamped, and five within the
 * window raise AdminGesture. Install must run before anything is reported, and Dispose removes
 * both hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Elmevik.Services;

/// <summary>
/// Low-level input hooks on the mouse + keyboard.
/// <list type="number">
///   <item>Reports any user interaction with the kiosk window to the idle watchdog.</item>
///   <item>Counts taps in the top-right corner and fires
///         <see cref="AdminGesture"/> after 5 taps inside 2.5 s.</item>
///   <item>While the kiosk is locked, suppresses the Win keys, Alt+Tab/Esc/F4
///         and Ctrl+Esc.</item>
/// </list>
/// </summary>
public sealed class InputHookService : IDisposable
{
    private readonly Window _window;

    /// <summary>
    /// Native code holds only a function pointer, so these fields keep the delegates referenced
    /// while the hooks are live.
    /// </summary>
    private NativeMethods.LowLevelProc? _mouseProc;
    private NativeMethods.LowLevelProc? _keyboardProc;
    private nint _mouseHook = IntPtr.Zero;
    private nint _keyboardHook = IntPtr.Zero;

    private readonly List<DateTime> _tapHistory = new();
    private DateTime _lastActivityNotify = DateTime.MinValue;

    private const int VkTab = 0x09, VkEscape = 0x1B, VkControl = 0x11, VkF4 = 0x73,
        VkLwin = 0x5B, VkRwin = 0x5C;

    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201, WmRButtonDown = 0x0204;

    public InputHookService(Window window)
    {
        _window = window;
    }

    /// <summary>Fired on any user interact — reset the admin idle watchdog.</summary>
    public event Action? Activity;

    /// <summary>Fired after 5 taps inside 2.5 s on the top-right corner region.</summary>
    public event Action? AdminGesture;

    public void Install()
    {
        // A non-zero mouse hook handle marks the service as installed, so repeated calls do
        // nothing.
        if (_mouseHook != IntPtr.Zero) return;

        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule!;
        var moduleHandle = GetModuleHandle(module.ModuleName);

        _mouseProc = MouseHookCallback;
        // Thread id 0 makes the hook global. Low-level hook callbacks run on the installing
        // thread, so that thread has to keep pumping messages.
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, moduleHandle, 0);

        _keyboardProc = KeyboardHookCallback;
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, moduleHandle, 0);

        // Failure is only logged; a hook that did succeed stays installed until Dispose.
        if (_mouseHook == IntPtr.Zero || _keyboardHook == IntPtr.Zero)
        {
            KioskLog.w("InputHook", "Failed to install low-level input hooks");
            return;
        }
        KioskLog.i("InputHook", "Low-level input hooks installed (activity + admin gesture)");
    }

    private bool IsKioskForeground()
    {
        try
        {
            nint hwnd = new WindowInteropHelper(_window).EnsureHandle();
            return NativeMethods.GetForegroundWindow() == hwnd;
        }
        catch { return false; }
    }

    private nint MouseHookCallback(int nCode, nint wParam, nint lParam)
    {
        // Input while another window is in front is passed on without being reported or counted.
        if (nCode >= 0 && IsKioskForeground())
        {
            int msg = wParam.ToInt32();
            if (msg == WmLButtonDown || msg == WmRButtonDown)
            {
                NotifyActivity();
                if (msg == WmLButtonDown)
                    MaybeCountAdminTap(lParam);
            }
            else
            {
                // Any other mouse event still counts as user activity (idle watchdog).
                NotifyActivity();
            }
        }
        // The mouse chain is always continued, so no mouse input is swallowed.
        return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private nint KeyboardHookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var kb = Marshal.PtrToStructure<NativeMethods.KeyboardHookStructLl>(lParam);
            if (IsKioskForeground()) NotifyActivity();

            // Blocking depends only on the lock setting, not on whether the kiosk is in front.
            // Returning 1 swallows the key, and since wParam isn't checked, both press and release
            // are swallowed.
            if (SettingsService.Current.KioskLocked)
            {
                if (kb.VkCode == (uint)VkLwin || kb.VkCode == (uint)VkRwin) return 1;
                // Bit 0x20 of the hook flags is the Alt-down flag, so the Alt combinations are
                // recognised from the event itself.
                bool alt = (kb.Flags & 0x20) != 0;
                if (alt && (kb.VkCode == (uint)VkTab || kb.VkCode == (uint)VkEscape ||
                            kb.VkCode == (uint)VkF4)) return 1;
                // Ctrl's current state is polled instead; the high bit 0x8000 means the key is
                // held.
                bool ctrl = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
                if (kb.VkCode == (uint)VkEscape && ctrl) return 1;
            }
        }
        return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    private void MaybeCountAdminTap(nint lParam)
    {
        var ms = Marshal.PtrToStructure<NativeMethods.MouseHookStructLl>(lParam);
        if (!NativeMethods.GetWindowRect(
                new WindowInteropHelper(_window).EnsureHandle(), out var wr)) return;

        double dpi = 1.0;
        try { dpi = VisualTreeHelper.GetDpi(_window).PixelsPerDip; } catch { }
        // The window rect and cursor point are physical pixels, so the DIP corner is scaled. At
        // 1.5 pixels per DIP it becomes 210×150 px; if the DPI lookup fails, the scale stays 1.
        int cornerW = (int)(TapCornerWdp * dpi);
        int cornerH = (int)(TapCornerHdp * dpi);

        bool inCorner =
            ms.Pt.X >= wr.Right - cornerW && ms.Pt.X <= wr.Right &&
            ms.Pt.Y >= wr.Top && ms.Pt.Y <= wr.Top + cornerH;
        if (!inCorner) return;

        var now = DateTime.UtcNow;
        // Taps older than 2.5 s are dropped before the new one is added. Taps at 0, 0.5, 1.0, 1.5
        // and 2.0 s trigger on the fifth, but a fifth tap at 2.6 s leaves only four.
        _tapHistory.RemoveAll(t => (now - t).TotalMilliseconds > TapWindowMs);
        _tapHistory.Add(now);
        if (_tapHistory.Count >= TapsToTrigger)
        {
            // Clearing means the next gesture needs five fresh taps. AdminGesture is raised
            // directly on the hook thread, unlike Activity.
            _tapHistory.Clear();
            AdminGesture?.Invoke();
        }
    }

    /// <summary>Corner region size in DIP (converted to px with the window's DPI).</summary>
    private const int TapCornerWdp = 140, TapCornerHdp = 100;

    private const int TapsToTrigger = 5, TapWindowMs = 2500;

    private void NotifyActivity()
    {
        var now = DateTime.UtcNow;
        // Events within 200 ms of the last report are dropped, so a mouse drag yields at most
        // about five Activity events per second.
        if ((now - _lastActivityNotify).TotalMilliseconds < 200) return; // throttle
        _lastActivityNotify = now;
        try
        {
            // BeginInvoke queues the handler rather than waiting for it, keeping the hook callback
            // short.
            _window.Dispatcher.BeginInvoke(new Action(() => Activity?.Invoke()));
        }
        catch { /* dispatcher gone (shutdown) — ignore */ }
    }

    public void Dispose()
    {
        if (_mouseHook != IntPtr.Zero) { UnhookWindowsHookEx(_mouseHook); _mouseHook = IntPtr.Zero; }
        if (_keyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(_keyboardHook); _keyboardHook = IntPtr.Zero; }
        // Keeps the delegates reachable until after unhooking, so they aren't collected while a
        // callback could still arrive.
        GC.KeepAlive(_mouseProc);
        GC.KeepAlive(_keyboardProc);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, NativeMethods.LowLevelProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern nint GetModuleHandle(string lpModuleName);
}
