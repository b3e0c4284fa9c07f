/*
 * Data holder for the result of an update check: a message, a download link, a more-info link and
 * a list of release builds. Each property carries a Configurable key, so the object can be filled
 * from keyed data by whatever reader uses those names. The nested ReleaseBuild type holds one
 * release's date, build text, list of notes and experimental flag. Its build text can be read back
 * as a number. Properties that were never set stay null, or false for the flag.
 */
using System.Collections.Generic;

public sealed class UpdateCheckResult
{
    private string _message;
    private string _downloadUrl;
    private string _moreInfoUrl;
    private List<UpdateCheckResult.ReleaseBuild> _builds;

    public UpdateCheckResult()
    {
    }

    [Configurable("message")]
    public string Message
    {
        get
        {
            return _message;
        }
        set
        {
            _message = value;
        }
    }

    [Configurable("downloadUrl")]
    public string DownloadUrl
    {
        get
        {
            return _downloadUrl;
        }
        set
        {
            _downloadUrl = value;
        }
    }

    [Configurable("moreInfoUrl")]
    public string MoreInfoUrl
    {
        get
        {
            return _moreInfoUrl;
        }
        set
        {
            _moreInfoUrl = value;
        }
    }

    /// <summary>
    /// The key is "releases" while the property is Builds; the list stays null if the key was
    /// absent.
    /// </summary>
    [Configurable("releases")]
    public List<UpdateCheckResult.ReleaseBuild> Builds
    {
        get
        {
            return _builds;
        }
        set
        {
            _builds = value;
        }
    }

    public sealed class ReleaseBuild
    {
        private string _releaseDate;
        private string _build;
        private List<string> _points;
        private bool _experimental;

        public ReleaseBuild()
        {
        }

        [Configurable("releaseDate")]
        public string ReleaseDate
        {
            get
            {
                return _releaseDate;
            }
            set
            {
                _releaseDate = value;
            }
        }

        [Configurable("build")]
        public string Build
        {
            get
            {
                return _build;
            }
            set
            {
                _build = value;
            }
        }

        [Configurable("points")]
        public List<string> Points
        {
            get
            {
                return _points;
            }
            set
            {
                _points = value;
            }
        }

        [Configurable("experimental")]
        public bool Experimental
        {
            get
            {
                return _experimental;
            }
            set
            {
                _experimental = value;
            }
        }

        /// <summary>
        /// Parses the build string as a decimal integer; for example "1234" gives 1234. A null or
        /// non-numeric string makes int.Parse throw instead of returning a default.
        /// </summary>
        public int GetBuildNumber()
        {
            return int.Parse(Build);
        }
    }
}
