/*
 * Wraps a native meter handle and caches per-channel levels read from it, scaled by a gain. The
 * source node's native handle and the active flag are handed to the native object through
 * MakeArgument slots. Activation is reference counted: the first Activate turns metering on and
 * the Deactivate that brings the count back to zero turns it off. ProcessCycle refreshes the
 * cached levels at most once per frame number, and GetLevel reads that cache, so it depends on
 * ProcessCycle having run first.
 */
using System;

sealed class MeterNode : AttachableObject, AudioNode, AudioOutput2
{
    AudioNode sourceNode;
    int useCount;
    bool active;
    /// <summary>
    /// Applied to each level as it is cached, so a change takes effect from the next new frame.
    /// </summary>
    float gain = 1;
    /// <summary>
    /// Starts at uint.MaxValue so the first ProcessCycle with any other frame number takes a
    /// reading.
    /// </summary>
    uint lastFrame = uint.MaxValue;
    float[] levels;

    public MeterNode() : base(CoreInterop.Interop_Construct(HandleKind.Meter, System.IntPtr.Zero))
    {
    }

    public AudioNode GetSourceNode()
    {
        return this.sourceNode;
    }

    public void SetSourceNode(AudioNode node)
    {
        this.sourceNode = node;
        base.MakeArgument(1, (node == null) ? System.IntPtr.Zero : node.GetNativeHandle());
    }

    public void Activate()
    {
        this.useCount++;
        if (this.useCount == 1)
        {
            this.SetActive(true);
        }
    }

    public void Deactivate()
    {
        this.useCount--;
        if (this.useCount == 0)
        {
            this.SetActive(false);
        }
    }

    private bool IsActive()
    {
        return this.active;
    }

    private void SetActive(bool value)
    {
        this.active = value;
        base.MakeArgument(2, value);
    }

    public float GetGain()
    {
        return this.gain;
    }

    public void SetGain(float value)
    {
        this.gain = value;
    }

    public void ProcessCycle(uint frame)
    {
        // Repeated calls with the same frame number return early, so several callers in one cycle
        // share one reading.
        if (this.lastFrame == frame)
        {
            return;
        }
        this.lastFrame = frame;
        // The buffer only grows; a smaller channel count keeps the larger array and leaves its
        // extra entries untouched.
        if (this.levels == null || this.levels.Length < this.GetChannelCount())
        {
            this.levels = new float[this.GetChannelCount()];
        }
        for (int i = 0; i < this.GetChannelCount(); i++)
        {
            this.levels[i] = base.GetFloatOption(3, i) * this.gain;
        }
    }

    public float GetLevel(int channel)
    {
        return this.levels[channel];
    }

    nint AudioNode.GetNativeHandle()
    {
        return base.MakeArgument(0);
    }

    public int GetChannelCount()
    {
        // Channel count follows the source node; with no source it is zero and ProcessCycle reads
        // no levels.
        if (this.sourceNode != null)
        {
            return this.sourceNode.GetChannelCount();
        }
        return 0;
    }
}
