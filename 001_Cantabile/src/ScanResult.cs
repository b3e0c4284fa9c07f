using System.Collections.Generic;

/// <summary>
/// What the out-of-process scan helper reports for one plug-in file (read from its JSON reply by
/// PluginHost2). EffectName is null when the file holds no plug-in; SubPlugins lists the plug-ins
/// inside a shell (name to sub-item id).
/// </summary>
public sealed class ScanResult
{
    [Configurable("effectName")]
    public string EffectName;

    [Configurable("product")]
    public string Product;

    [Configurable("vendor")]
    public string Vendor;

    [Configurable("id")]
    public string Id;

    [Configurable("category")]
    public int Category;

    [Configurable("isVst3Plugin")]
    public bool IsVst3Plugin;

    [Configurable("numInputChannels")]
    public int NumInputChannels;

    [Configurable("numOutputChannels")]
    public int NumOutputChannels;

    [Configurable("wantsMidi")]
    public bool WantsMidi;

    [Configurable("sendsMidi")]
    public bool SendsMidi;

    [Configurable("supportsDoublePrecision")]
    public bool SupportsDoublePrecision;

    [Configurable("architecture")]
    public string Architecture;

    [Configurable("subPlugins")]
    public Dictionary<string, string> SubPlugins;

    // The helper reports the plug-in's own (VST2) category number
    public PluginCategory GetCategory() => (PluginCategory)Category;
}
