/*
 * Wraps a natively constructed audio stream host and reads its channel count, buffer size and
 * sample format from indexed argument slots. Latency is kept in a field and pushed to slot 4 when
 * set, so GetLatency returns that cached value, which is zero until SetLatency is called.
 */
using System;
using Cantabile.Core;

public sealed class AudioStreamHost : DeviceControl, AudioNode
{
    private int _latency;

    public AudioStreamHost(string json) : base(CoreInterop.Interop_Construct(HandleKind.AudioStreamHost, IntPtr.Zero), json)
    {
        new AudioApi();
    }

    public int ChannelCount()
    {
        return (int)MakeArgument(1);
    }

    public int BufferSize()
    {
        return (int)MakeArgument(2);
    }

    public SampleType GetSampleFormat()
    {
        return (SampleType)(int)MakeArgument(3);
    }

    public int GetLatency()
    {
        return _latency;
    }

    public void SetLatency(int value)
    {
        MakeArgument(4, _latency = value);
    }

    /// <summary>
    /// The AudioNode view takes the native handle from slot 0 and the channel count from the same
    /// slot 1 that ChannelCount reads.
    /// </summary>
    IntPtr AudioNode.GetNativeHandle()
    {
        return MakeArgument(0);
    }

    int AudioNode.GetChannelCount()
    {
        return (int)MakeArgument(1);
    }
}
