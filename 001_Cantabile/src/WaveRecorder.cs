/*
 * Wraps a native recorder object created through CoreInterop and mirrors its settings in managed
 * fields. Each setter stores the value locally and then passes it to the native object with
 * MakeArgument under a fixed slot: 0 for sample type, 1 for volume, 2 for file path and 3 for
 * format. Getters return only the stored copy. The outputs list is observable, and its insert,
 * remove and move hooks forward each change to the native side by index.
 */
using Cantabile.Core;
using System;

public sealed class WaveRecorder : ControlBase
{
    /// <summary>
    /// Hooks up the outputs list so that every later insert, remove or move is forwarded to the
    /// native object.
    /// </summary>
    public WaveRecorder() : base(CoreInterop.Interop_Construct(HandleKind.WaveRecorder, IntPtr.Zero))
    {
        mi_controlPoints.AfterInsert = OnControlPointCreated;
        mi_controlPoints.AfterRemove = OnControlPointRemoving;
        mi_controlPoints.Moved = (index, newIndex) => SetIntOption(index, newIndex);
    }

    // CP
    ObservableList2<NativeObjectProperties> mi_controlPoints = new ObservableList2<NativeObjectProperties>();
    public ObservableList2<NativeObjectProperties> GetOutputs()
    {
        return mi_controlPoints;
    }

    // FilePath
    private string mi_filePath;
    public string GetFilePath()
    {
        return mi_filePath;
    }

    public void SetFilePath(string value)
    {
        mi_filePath = value;
        MakeArgument(2, mi_filePath);
    }

    // WaveSampleType
    private SampleType mi_waveSampleType = SampleType.Int16LSB;
    public SampleType GetSampleType()
    {
        return mi_waveSampleType;
    }

    public void SetSampleType(SampleType value)
    {
        // The range check relies on enum order: only values from Int16LSB through Float64LSB
        // inclusive are accepted. Anything else throws and changes nothing.
        if (value >= SampleType.Int16LSB && value <= SampleType.Float64LSB)
        {
            mi_waveSampleType = value;
            MakeArgument(0, (int)value);
        }
        else
        {
            throw new ArgumentException("Wave sample type must be one of Int16LSB, Int24LSB, Int32LSB or IEEEFloat");
        }
    }

    /// <summary>
    /// The initial values are only stored in the fields; nothing reaches the native object until a
    /// setter is called.
    /// </summary>
    private float mi_volume = 0.01f;
    public float GetVolume()
    {
        return mi_volume;
    }

    public void SetVolume(float value)
    {
        mi_volume = value;
        MakeArgument(1, value);
    }

    // WaveFileType
    WaveWriterFormat mi_waveFileFormat;
    public WaveWriterFormat GetFormat()
    {
        return mi_waveFileFormat;
    }

    public void SetFormat(WaveWriterFormat value)
    {
        mi_waveFileFormat = value;
        MakeArgument(3, (int)value);
    }

    /// <summary>
    /// Marks the new point as owned by this recorder and passes its native handle to the native
    /// object at the same index.
    /// </summary>
    private void OnControlPointCreated(int index, NativeObjectProperties cp)
    {
        cp.Owner = this;
        SetPointer(index, cp.GetHandle());
    }
    /// <summary>
    /// Clears the point's owner and resets the native entry at the index it was removed from.
    /// </summary>
    void OnControlPointRemoving(int index, NativeObjectProperties cp)
    {
        cp.Owner = null;
        ResetOption(index);
    }
}
