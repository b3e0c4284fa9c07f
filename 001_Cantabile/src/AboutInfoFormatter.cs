using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GuiKit;

/// <summary>
/// The licence service: sign-in, serial and activation requests, subscription checks, and the
/// licences stored on this machine. There is no licence server here: the stand-in refuses every
/// request, so nothing gets activated or verified. Answers arrive later on the caller's
/// synchronization context, as a server's would.
/// </summary>
internal sealed class AboutInfoFormatter
{
    public static readonly AboutInfoFormatter Instance = new AboutInfoFormatter();

    public static AboutInfoFormatter xmz => Instance;

    string _email;

    public List<LicenseInfo> Licenses { get; private set; } = new List<LicenseInfo>();

    static string RefusedMessage => Localizer.Localize("#LicenseServerRefused");

    static void Answer(Action answer)
    {
        var context = SynchronizationContext.Current;
        if (context != null)
            context.Post(_ => answer(), null);
        else
            answer();
    }

    /// <summary>
    /// Reads the licences kept in Licenses.json in the settings folder (none when missing or
    /// unreadable).
    /// </summary>
    public void LoadLocalLicenses()
    {
        var list = new List<LicenseInfo>();
        try
        {
            string folder = HostController.GetInstance() == null ? null : HostController.GetInstance().GetDataFolder();
            string file = folder == null ? null : Path.Combine(folder, "Licenses.json");
            if (file != null && File.Exists(file))
                list = Serializer.ReadFile<List<LicenseInfo>>(file, SerializeOptions.None) ?? list;
        }
        catch (Exception x)
        {
            DebugLog.Error(x.Message);
        }
        Licenses = list;
    }

    public string GetEmail()
    {
        return _email ?? string.Empty;
    }

    public void RequestSerial(string email, string password, Action<string, string> callback)
    {
        _email = email;
        Answer(() => callback(RefusedMessage, null));
    }

    public void ValidateSerial(string email, string serial, Action<string> callback)
    {
        _email = email;
        Answer(() => callback(RefusedMessage));
    }

    public void ValidateUserInfo(LicenseInfo license, Action<string> callback)
    {
        Answer(() => callback(RefusedMessage));
    }

    public void RefreshLicenseInfo(Action<string> callback)
    {
        Answer(() => callback(RefusedMessage));
    }

    public void ValidateLicense(LicenseInfo2 license, Action<string> callback)
    {
        Answer(() => callback(RefusedMessage));
    }

    public void Setup(string model, string description, bool withSensors, Action<string> callback)
    {
        Answer(() => callback(RefusedMessage));
    }

    /// <summary>
    /// A trial licence must be confirmed online before use.
    /// </summary>
    public bool IsVerificationRequired()
    {
        return true;
    }

    /// <summary>
    /// Online verification of the licence in use: never confirmed.
    /// </summary>
    public void VerifyLicense(LicenseInfo2 license, DateTime buildTimestamp, Action<bool> callback)
    {
        Answer(() => callback(false));
    }

    /// <summary>
    /// Asks whether the subscription of host covers a release of the given date; an unconfirmed
    /// subscription counts as expired.
    /// </summary>
    public void xof(LicenseInfo2 host, DateTime releaseDate, Action<bool> expired)
    {
        Answer(() => expired(true));
    }

    /// <summary>
    /// Opens the page where the subscription is renewed.
    /// </summary>
    public void xnr()
    {
        Platform.OpenURL(Knowledge.UpdateUrl);
    }

    public static string xnx(AboutInfo info)
    {
        return (info.Heading ?? string.Empty) + "\n" + (info.Detail ?? string.Empty);
    }

    public static string xny(AboutInfo info)
    {
        return info.ActionText;
    }

    public static void xnz(AboutInfo info)
    {
        Platform.OpenURL(info.ActionUrl);
    }
}
