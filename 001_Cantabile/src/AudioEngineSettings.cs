/*
 * Keeps audio engine settings in managed fields and mirrors each one into a native object created
 * by the constructor through CoreInterop. Each setter first stores the value, then passes it to
 * MakeArgument under a fixed slot: 0 source, 1 quality, 2 channel index, 3 block size, 4 input
 * gain, 5 output gain. Getters return only the cached fields and never read back from the native
 * side.
 */
using Cantabile.Core;
using System;

sealed class AudioEngineSettings : NativeObject
{
    AudioSession _source;
    double _inputGain;
    double _outputGain;
    SrcQuality _quality = SrcQuality.Good;
    /// <summary>
    /// The -1 defaults, like the Good quality default, are only what the getters report until a
    /// setter runs, because the constructor sends nothing through MakeArgument.
    /// </summary>
    int _channelIndex = -1;
    int _blockSize = -1;

    public AudioEngineSettings() : base(CoreInterop.Interop_Construct(HandleKind.AudioEngineSettings, IntPtr.Zero))
    {
    }

    public AudioSession GetSource()
    {
        return _source;
    }

    public void SetSource(AudioSession value)
    {
        _source = value;
        // A null source is sent to slot 0 as IntPtr.Zero rather than a handle.
        MakeArgument(0, _source == null ? IntPtr.Zero : _source.GetHandle());
    }

    public SrcQuality GetQuality()
    {
        return _quality;
    }

    public void SetQuality(SrcQuality value)
    {
        _quality = value;
        MakeArgument(1, (int)value);
    }

    public int GetChannelIndex()
    {
        return _channelIndex;
    }

    public void SetChannelIndex(int value)
    {
        _channelIndex = value;
        MakeArgument(2, value);
    }

    public int GetBlockSize()
    {
        return _blockSize;
    }

    public void SetBlockSize(int value)
    {
        _blockSize = value;
        MakeArgument(3, value);
    }

    public double GetInputGain()
    {
        return _inputGain;
    }

    public void SetInputGain(double value)
    {
        _inputGain = value;
        MakeArgument(4, value);
    }

    public double GetOutputGain()
    {
        return _outputGain;
    }

    public void SetOutputGain(double value)
    {
        _outputGain = value;
        MakeArgument(5, value);
    }
}
