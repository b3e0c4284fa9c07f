/*
 * Keeps the update, promotion and blog-announcement state that is saved with the settings through
 * Configurable members, and refreshes it from the network. CheckForUpdates issues three
 * independent requests: a feed whose first item link becomes the newest blog URL, an update
 * listing that is adjusted for process bitness, filtered and stored in UpdateInfo, and a form post
 * whose reply becomes the promotion banner. Listeners subscribe through the Add and Remove methods
 * to two events: Changed, for update info, experimental and blog changes, and PromoInfoChanged,
 * for banner and acknowledgement changes. Both are raised again after the settings are loaded from
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using PetaJson;

public sealed class UpdateService : IJsonLoaded
{
    public static UpdateService Instance;

    UpdateCheckResult _updateInfo;

    [Configurable("updateInfo")]
    public UpdateCheckResult UpdateInfo
    {
        get
        {
            return _updateInfo;
        }
        set
        {
            // Unlike the promo, check-time and auto-check setters, which only store, assigning
            // update info raises Changed.
            _updateInfo = value;
            if (Changed != null)
                Changed();
        }
    }

    BannerInfo _promoInfo;

    [Configurable("promoInfo")]
    public BannerInfo PromoInfo
    {
        get
        {
            return _promoInfo;
        }
        set
        {
            _promoInfo = value;
        }
    }

    /// <summary>
    /// Whether the current promotion has been dismissed; reset whenever the server returns a
    /// different promotion.
    /// </summary>
    [Configurable("promoAcknowledged")]
    bool _promoAcknowledged;

    /// <summary>
    /// UTC time of the last status-200 update response, used to throttle automatic checks.
    /// </summary>
    DateTime? _lastUpdateCheck;


    [Configurable("lastUpdateCheck")]
    public DateTime? LastUpdateCheck
    {
        get
        {
            return _lastUpdateCheck;
        }
        set
        {
            _lastUpdateCheck = value;
        }
    }

    bool _automaticallyCheckForUpdates;

    [Configurable("automaticallyCheckForUpdates")]
    public bool AutomaticallyCheckForUpdates
    {
        get
        {
            return _automaticallyCheckForUpdates;
        }
        set
        {
            _automaticallyCheckForUpdates = value;
        }
    }

    [Configurable("experimentalBuilds")]
    bool _experimentalBuilds;

    [Configurable("mostRecentBlogUrl")]
    string _mostRecentBlogUrl;

    [Configurable("acknowledgedBlogUrl")]
    string _acknowledgedBlogUrl;

    // Parameterless constructor for json deserializer
    public UpdateService()
    {
        // Automatic checking defaults to on.
        AutomaticallyCheckForUpdates = true;
    }

    public bool IsExperimentalEnabled()
    {
        return _experimentalBuilds;
    }

    public void SetExperimentalEnabled(bool value)
    {
        _experimentalBuilds = value;
        if (Changed != null)
            Changed();
    }

    public bool IsPromoAcknowledged()
    {
        return _promoAcknowledged;
    }

    public void SetPromoAcknowledged(bool value)
    {
        // PromoInfoChanged is raised only when the flag actually changes.
        if (_promoAcknowledged == value)
            return;

        _promoAcknowledged = value;

        if (PromoInfoChanged != null)
            PromoInfoChanged();
    }

    public string GetMostRecentBlogUrl()
    {
        return _mostRecentBlogUrl;
    }

    public bool HasUnacknowledgedBlog()
    {
        // Unacknowledged whenever the two URLs differ, including when only one is null; two nulls
        // count as acknowledged.
        return _mostRecentBlogUrl != _acknowledgedBlogUrl;
    }

    public void AcknowledgeBlogUrl()
    {
        _acknowledgedBlogUrl = _mostRecentBlogUrl;
        if (Changed != null)
            Changed();
    }

    /// <summary>
    /// Private events; subscribers go through the Add and Remove methods below.
    /// </summary>
    event Action Changed;
    event Action PromoInfoChanged;

    public void AddChanged(Action handler)
    {
        Changed += handler;
    }

    public void RemoveChanged(Action handler)
    {
        Changed -= handler;
    }

    public void AddPromoChanged(Action handler)
    {
        PromoInfoChanged += handler;
    }

    public void RemovePromoChanged(Action handler)
    {
        PromoInfoChanged -= handler;
    }

    /// <summary>
    /// False until a check has produced update info. With build 3500 running and 3512 preferred it
    /// is true; with no eligible build the preferred version is 0 and it is false.
    /// </summary>
    public bool IsUpdateAvailable()
    {
        if (UpdateInfo == null)
            return false;

        return GetPreferredBuildVersion() > int.Parse(AppInfo.GetBuildNumber());
    }

    /// <summary>
    /// Returns early only when the edition has EmbeddedMode and automatic checks are off; otherwise
    /// a check stored 10 hours ago skips this call and one 13 hours ago lets it run.
    /// </summary>
    public void CheckForUpdatesIfDue()
    {
        // Skip if we're not automatically checking and no forced update
        if (AppInfo.HasEdition(FeatureFlag.EmbeddedMode) && !AutomaticallyCheckForUpdates)
            return;

        // If already checked within time frame, skip
        if (LastUpdateCheck.HasValue)
        {
            var sinceLastCheck = DateTime.UtcNow - LastUpdateCheck.Value;
            if (sinceLastCheck < TimeSpan.FromHours(12))
                return;
        }

        CheckForUpdates(true, null);
    }

    /// <summary>
    /// The three requests finish in any order; completion reports only the update-listing request,
    /// receiving null on success or an error message.
    /// </summary>
    public void CheckForUpdates(bool forceCheck, Action<string> completion)
    {
        HttpHelper.GetAlternate(StringTable2.Get(-1951938624), (r, j, e) =>
        {
            // The feed is read only while the newest known post is already acknowledged, so an
            // unacknowledged URL is not replaced before it is seen.
            if (!HasUnacknowledgedBlog())
            {
                try
                {
                    var xmlDoc = new XmlDocument();
                    // A null XmlResolver stops the parser from fetching external entities or DTDs.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(j);
                    // A missing node or parse error lands in the empty catch and leaves the
                    // previous URL in place.
                    var item = xmlDoc.DocumentElement.SelectSingleNode("channel/item");
                    _mostRecentBlogUrl = item.SelectSingleNode("link").InnerText;
                    if (HasUnacknowledgedBlog())
                        Changed();
                }
                catch (Exception)
                {
                }
            }
        });

        // Start the download  
        HttpHelper.GetText("cantabile3/update", (result, json, ex) =>
        {
            if (ex != null)
            {
                if (completion != null)
                    completion(ex.Message);
                return;
            }

            if (result == 200)
            {
                // Stamped as soon as a 200 arrives, before parsing; the archive name pattern is
                // then rewritten for a 64-bit or 32-bit process, judged by pointer size.
                LastUpdateCheck = DateTime.UtcNow;

                // Patch bit ness
                json = json.Replace(@"CantabileRev3Build*.zip", Marshal.SizeOf(typeof(IntPtr)) == 8 ? "Cantabile_x64Build*.zip" : "CantabileBuild*.zip");

                // Parse
                var updateInfo = Serializer.Deserialize<UpdateCheckResult>(json, SerializeOptions.None);

                // Strip out builds older than the current build
                int currentBuildNumber;
                // With build 3500 running, a listed 3490 is dropped and 3500 kept; if the number
                // cannot be parsed, currentBuildNumber stays 0 and only negative build numbers
                // would go.
                int.TryParse(AppInfo.GetBuildNumber(), out currentBuildNumber);
                updateInfo.Builds.RemoveAll(x => x.GetBuildNumber() < currentBuildNumber);

                UpdateInfo = updateInfo;

                if (completion != null)
                    completion(null);
            }
            else
            {
                if (completion != null)
                    completion("Cantabile server returned an unexpected response code: " + result);
            }
        });

        // Form fields describing this installation; the license holder is empty when there is no
        // current host.
        var parameters = new Dictionary<string, string>()
            {
                {StringTable2.Get(-1951939508), AppInfo.GetCurrentHost()?.LicenseHolder ?? string.Empty},
                {"Platform", GuiKit.Platform.Name},
                {"Version", AppInfo.GetBuildNumber()},
                {"ExeType", AppInfo.GetEditionName()}
            };

        HttpHelper.PostForm(StringTable2.Get(-1951939557), parameters, (result4, jsonResult4, exResult4) =>
        {
            if (result4 == 200)
            {
                var res = Serializer.Deserialize<BannerInfo>(jsonResult4, SerializeOptions.None);
                // A blank title means no promotion and is stored as null.
                if (string.IsNullOrWhiteSpace(res.Title))
                    res = null;

                // An unchanged promotion returns here, so an earlier acknowledgement survives
                // repeated checks.
                if (BannerInfo.AreEqual(PromoInfo, res))
                    return;

                // Clearing the acknowledgement raises PromoInfoChanged if it was set, and the
                // event is raised again once the new banner is stored; non-200 replies are
                // ignored.
                SetPromoAcknowledged(false);

                PromoInfo = res;
                if (PromoInfoChanged != null)
                    PromoInfoChanged();
            }
        });

    }

    public void OnJsonLoaded(IJsonReader r)
    {
        // Raise events to let stuff know
        if (Changed != null)
            Changed();
        if (PromoInfoChanged != null)
            PromoInfoChanged();
    }

    // Find the update matching current parameters
    public UpdateCheckResult.ReleaseBuild GetPreferredBuild()
    {
        // Takes builds in list order: the first one, or the first non-experimental one when
        // experimental builds are off; null when there are none.
        if (UpdateInfo.Builds == null || UpdateInfo.Builds.Count == 0)
            return null;

        if (!IsExperimentalEnabled())
            return UpdateInfo.Builds.FirstOrDefault(a => !a.Experimental);
        else
            return UpdateInfo.Builds.FirstOrDefault();
    }

    /// <summary>
    /// Applies the same filter but returns every match; with no builds it returns null rather than
    /// an empty sequence.
    /// </summary>
    public IEnumerable<UpdateCheckResult.ReleaseBuild> GetAvailableBuilds()
    {
        if (UpdateInfo.Builds == null || UpdateInfo.Builds.Count == 0)
            return null;

        if (!IsExperimentalEnabled())
            return UpdateInfo.Builds.Where(a => !a.Experimental);
        else
            return UpdateInfo.Builds;
    }

    public int GetPreferredBuildVersion()
    {
        var best = GetPreferredBuild();
        if (best != null)
            return best.GetBuildNumber();
        else
            return 0;
    }
}
