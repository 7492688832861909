namespace Elmevik;

/// <summary>
/// Build-time application version. The numeric version code is derived from the assembly version.
/// </summary>
public static class AppVersion
{
    /// <summary>Human-readable version, e.g. "1.0.0".</summary>
    public const string VersionName = "1.0.5";

    /// <summary>
    /// Numeric version code derived from the assembly version:
    ///   major * 10000 + minor * 100 + build
    /// e.g. 1.0.0 -> 10000; 1.2.3 -> 10203
    /// </summary>
    public static int VersionCode
    {
        get
        {
            // If the assembly carries no version, fall back to 1.0.0 so the code stays 10000
            // rather than failing.
            var asm = typeof(AppVersion).Assembly.GetName().Version
                      ?? new System.Version(1, 0, 0);
            // Minor and build above 99 overlap the next field, e.g. 1.0.100 and 1.1.0 both give
            // 10100; VersionName is separate and not read here.
            return asm.Major * 10000 + asm.Minor * 100 + asm.Build;
        }
    }
}
