/*
 * Describes one audio device through properties exposed under configurable keys. Caps packs
 * several of them into one comma-separated string and parses such a string back into the same
 * fields. GetPlatformPenalty and Weight give callers a score to rank entries with.
 */
using GuiKit;
using System;
using System.Linq;

public class AudioDeviceInfo
{
    [Configurable("name")]
    public string Name { get; set; }

    [Configurable("path")]
    public string Path { get; set; }

    [Configurable("vendor")]
    public string Vendor { get; set; }

    [Configurable("product")]
    public string Product { get; set; }

    [Configurable("inputChannelCount")]
    public int InputChannelCount { get; set; }

    [Configurable("outputChannelCount")]
    public int OutputChannelCount { get; set; }

    [Configurable("technology")]
    public string Technology { get; set; }

    [Configurable("platform")]
    public string Platform { get; set; }

    [Configurable("sendsMidi")]
    public bool SendsMidi { get; set; }

    [Configurable("wantsMidi")]
    public bool WantsMidi { get; set; }

    [Configurable("supportsDoublePrecision")]
    public bool SupportsDoublePrecision { get; set; }


    [Configurable("caps")]
    public string Caps
    {
        get
        {
            // Without a platform the caps string is empty, and the other fields are not reported
            // through it.
            if (Platform == null)
                return string.Empty;

            // Example: Technology "Tech", 2 inputs, 8 outputs, WantsMidi set, single precision,
            // Platform "x64" gives "Tech, 2/8, in, Single, x64".
            var caps = $"{Technology}, {InputChannelCount}/{OutputChannelCount}";

            if (WantsMidi)
                caps += ", in";

            if (SendsMidi)
                caps += ", out";

            if (SupportsDoublePrecision)
                caps += ", Double";
            else
                caps += ", Single";

            caps +=  $", {Platform}";

            return caps;
        }

        set
        {
            if (value == null)
                return;

            // Parts are trimmed, so spacing after commas doesn't matter. Under three parts, every
            // field keeps its earlier value.
            var parts = value.Split(',').Select(x => x.Trim()).ToList();
            if (parts.Count < 3)
                return;

            // Format is "technology, input/output channels, (in) (out) (double/single) [platform]"
            Technology = parts[0];
            var channels = parts[1].Split('/');
            // A channel part without exactly one slash leaves both counts unchanged. int.Parse
            // throws on non-numeric text.
            if (channels.Length == 2)
            {
                InputChannelCount = int.Parse(channels[0]);
                OutputChannelCount = int.Parse(channels[1]);
            }

            // Flags match only whole parts. With exactly three parts, such as "Tech, 2/8, x64",
            // all three flags become false.
            WantsMidi = parts.Contains("in");
            SendsMidi = parts.Contains("out");
            SupportsDoublePrecision = parts.Contains("Double");
            Platform = parts[parts.Count-1];
        }
    }


    [Configurable("id")]
    public string Id { get; set; }

    [Configurable("category")]
    public PluginCategory Category
    {
        get;
        set;
    }

    [Configurable("modifiedTime")]
    internal DateTime modifiedTime;

    /// <summary>
    /// Parses as (Platform == "x64") != IsX64, so a null or any other platform string counts as not
    /// x64.
    /// </summary>
    public double GetPlatformPenalty()
    {
        // Penalise entries built for a different platform than the running process
        if (Platform == "x64" != GuiKit.Platform.IsX64)
            return -2;

        return 0;
    }

    public double Weight;
}
