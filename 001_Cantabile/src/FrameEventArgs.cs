/// <summary>
/// Counters of a song or rack load in progress (RackTreeLoader), read by the progress display.
/// </summary>
public interface FrameEventArgs
{
    int GetChainCount();
    int GetTotalObjectCount();
    int GetPluginCount();
    int GetActivatedChainCount();
    int GetActivatedObjectCount();
    int GetActivatedPluginCount();
    PluginHost GetLastPlugin();
    int GetLoadingPluginCount();

    // Progress display terms: plug-in n of count, the plug-in being loaded, plug-ins done
    int GetIndex() => GetLoadingPluginCount();
    int GetCount() => GetPluginCount();
    PluginHost GetItem() => GetLastPlugin();
    int GetCompleted() => GetActivatedPluginCount();
}
