/// <summary>
/// Told by HostController.NotifyObservers after each engine change batch.
/// </summary>
public interface IEngineStateListener
{
    void OnEngineStateChanged();
}
