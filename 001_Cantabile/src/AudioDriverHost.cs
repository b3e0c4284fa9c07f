/// <summary>
/// Kind of audio driver. None (a device with no type) is opened as Multi.
/// </summary>
public enum AudioDriverHost
{
    None,
    Null,
    Asio,
    WASAPIOut,
    Multi,
}
