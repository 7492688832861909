/*
 * Builds the device model and OS labels from the running environment. The model joins the OS
 * version string and the machine name. The OS label is chosen by build number.
 */
using System;

namespace Elmevik.Services;

/// <summary>Best-effort hardware details for the registration payload.</summary>
public static class MachineInfo
{
    public static string Model =>
        Environment.OSVersion.VersionString + " PC (" + Environment.MachineName + ")";

    public static string OsVersion
    {
        get
        {
            var v = Environment.OSVersion.Version;
            // Build 22000 or later is labelled Windows 11, for example 22631. Anything lower, for
            // example 19045, is labelled Windows 10.
            if (v.Build >= 22000)
                return $"Windows 11 (Build {v.Build})";
            return $"Windows 10 (Build {v.Build})";
        }
    }
}
