/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// whether the set list preloads its songs.
/// </summary>
internal sealed class PreloadWrapper<T>
{
    public PreloadWrapper(T preload)
    {
        Preload = preload;
    }

    public T Preload { get; }
}
