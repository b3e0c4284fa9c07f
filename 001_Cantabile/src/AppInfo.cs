using System;
using System.Reflection;

static class AppInfo
{
    private static LicenseInfo2 _versionInfo;

    private static LicenseInfo2 _newVersionInfo;

    // Get version string (major.minor)
    public static string GetVersionShort()
    {
        return string.Format("{0}.{1}", Assembly.GetEntryAssembly().GetName().Version.Major, Assembly.GetEntryAssembly().GetName().Version.Minor);
    }

    // Get build number
    public static string GetBuildNumber()
    {
        return Assembly.GetEntryAssembly().GetName().Version.Build.ToString();
    }

    // Get version string (major.minor.build)
    public static string GetFullVersion()
    {
        // Joins the two parts with a dot, so version 3.1.4512 gives "3.1" + "." + "4512" =
        // "3.1.4512".
        return string.Format("{0}.{1}", GetVersionShort(), GetBuildNumber());
    }

    public static string GetCopyright()
    {
        var asm = Assembly.GetEntryAssembly();
        var copyright = (AssemblyCopyrightAttribute)AttributeHelper.GetFirst<object>(asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true));
        if (copyright != null)
        {
            return copyright.Copyright;
        }
        else
        {
            return "Copyright © 2017 Northwind Audio";
        }
    }

    public static string GetEditionName()
    {
        switch (GetEdition())
        {
            case FeatureFlag.Live:
                return "32bit VST (Intel)";

            case FeatureFlag.All:
                return "64bit VST (Intel)";

            default:
                return "VST (Intel)";
        }
    }

    public static LicenseInfo2 GetCurrentHost()
    {
        return _newVersionInfo;
    }

    public static void SetHost(LicenseInfo2 info)
    {
        // Only the first call fills _versionInfo, so GetEdition keeps reporting the first host
        // even after later calls change what GetCurrentHost returns.
        if (_versionInfo == null)
            _versionInfo = info;
        _newVersionInfo = info;
    }

    public static bool HasEdition(FeatureFlag fl)
    {
        // True only when every bit of fl is also set in the detected edition.
        return (GetEdition() & fl) == fl;
    }

    public static FeatureFlag GetEdition()
    {
        return DetectEdition(_versionInfo);
    }

    public static FeatureFlag DetectEdition(LicenseInfo2 info)
    {
        if (info == null)
        {
            return FeatureFlag.NilHost;
        }
        string licenseType = info.LicenseType;
        // With no dot IndexOf gives -1, so Substring(0) compares the whole license type; otherwise
        // only the text after the first dot is matched.
        int dot = licenseType.IndexOf('.');
        string s = licenseType.Substring(dot + 1);
        switch (s)
        {
            case "a13db80d76da4dd4b25d4bc2223b5813":
            case "1062cb653f2245d9aec250d35c73920c":
            case "0e10c7084b834dac8c9733b254add33a":
                return FeatureFlag.Live;

            case "39e49de78be2415981a80ed1447bca0d":
            case "a554ff16a8e24b44a1c0225b28af35e8":
            case "e875e22691f74199ace428fc79e9449e":
                return FeatureFlag.All;

            case "6847698b2bbd458489cf2e00c8c4d088":
                return FeatureFlag.Max;

            // An unknown suffix gets the same result as having no host at all.
            default:
                return FeatureFlag.NilHost;
        }
    }
}
