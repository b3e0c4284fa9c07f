/// <summary>
/// Created by AudioStreamHost when it opens a native stream. It holds nothing: the stream's state
/// lives on the native side behind the host's handle.
/// </summary>
internal sealed class AudioApi
{
}
