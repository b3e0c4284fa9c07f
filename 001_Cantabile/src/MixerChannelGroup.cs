/*
 * Groups mixer channels behind a native channel-group handle. The group keeps the native slots in
 * step with a managed channel list through list callbacks. Gain, volume, panning mode, offset and
 * balance are stored here. Each setter then calls ApplyContext on every channel so the channels
 * re-read the group's settings. Lifecycle calls switch an active factor between 1 and 0, which
 * mutes or restores the effective gain.
 */
using System;
using System.Linq;

public sealed class MixerChannelGroup : AttachableObject, ILifecycle, AudioNode
{
    private AudioNode _parent;

    private float _gain;

    private float _volume;

    private float _activeFactor;

    private Cantabile.PanningLaw _mode;

    private float _offset;

    private float _balance;

    private ObservableList2<ItemContainer> _channels;

    /// <summary>
    /// Gain, volume, active factor and balance start at 1 and offset at 0, so a new group leaves
    /// its channels unscaled.
    /// </summary>
    public MixerChannelGroup() : base(CoreInterop.Interop_Construct(HandleKind.ChannelGroup, IntPtr.Zero))
    {
        this._gain = 1f;
        this._volume = 1f;
        this._activeFactor = 1f;
        this._mode = Cantabile.PanningLaw.Linear2;
        this._balance = 1f;
        this._channels = new ObservableList2<ItemContainer>();
        // The callbacks are hooked before any channel is added, so every insert, remove and move
        // is mirrored to the native side.
        this._channels.AfterInsert = new Action<int, ItemContainer>(this.OnChannelInserted);
        this._channels.AfterRemove = new Action<int, ItemContainer>(this.OnChannelRemoved);
        this._channels.Moved = delegate (int from, int to)
        {
            this.SetIntOption(from, to);
        };
    }

    public AudioNode GetParent()
    {
        return this._parent;
    }

    public void SetParent(AudioNode parent)
    {
        this._parent = parent;
        // A null parent is passed on as IntPtr.Zero.
        this.MakeArgument(1, (parent == null) ? IntPtr.Zero : parent.GetNativeHandle());
    }

    public ObservableList2<ItemContainer> GetChannels()
    {
        return this._channels;
    }

    IntPtr AudioNode.GetNativeHandle()
    {
        return this.MakeArgument(0);
    }

    int AudioNode.GetChannelCount()
    {
        return this._channels.Count;
    }

    /// <summary>
    /// Empties each channel's children but keeps the channels themselves.
    /// </summary>
    public void ClearChannels()
    {
        foreach (ItemContainer channel in this.GetChannels())
        {
            channel.GetChildren().Clear();
        }
    }

    /// <summary>
    /// Removes from every channel the children whose target is owner; deep is not used.
    /// </summary>
    public void ApplyOwnerFilter(AudioNode owner, bool deep)
    {
        foreach (ItemContainer channel in this.GetChannels())
        {
            channel.GetChildren().RemoveAll(fv => (fv.GetTarget() == owner));
        }
    }

    private void RefreshChannels()
    {
        for (int i = 0; i < this._channels.Count; i++)
        {
            this._channels[i].ApplyContext();
        }
    }

    public float GetGain()
    {
        return this._gain;
    }

    public void SetGain(float value)
    {
        this._gain = value;
        this.RefreshChannels();
    }

    public float GetVolume()
    {
        return this._volume;
    }

    public void SetVolume(float value)
    {
        this._volume = value;
        this.RefreshChannels();
    }

    /// <summary>
    /// Multiplies the three factors. For example, volume 0.5, gain 0.8 and active 1 give 0.4; after
    /// Release the active factor of 0 makes it 0.
    /// </summary>
    internal float GetEffectiveGain()
    {
        return this._volume * this._gain * this._activeFactor;
    }

    public Cantabile.PanningLaw GetMode()
    {
        return this._mode;
    }

    public void SetMode(Cantabile.PanningLaw value)
    {
        this._mode = value;
        this.RefreshChannels();
    }

    public float GetOffset()
    {
        return this._offset;
    }

    public void SetOffset(float value)
    {
        this._offset = value;
        this.RefreshChannels();
    }

    public float GetBalance()
    {
        return this._balance;
    }

    public void SetBalance(float value)
    {
        this._balance = value;
        this.RefreshChannels();
    }

    public override void WriteTo(IndentedWriter writer)
    {
        // Writes one summary line, then each channel one level deeper.
        writer.WriteLine("Layout '{0}', zoom = {1:0.0000} (user = {2:0.00}), offset = {3:0.0000}", new object[]
        {
            this.GetLabel(),
            this._gain,
            this._offset,
            this._balance
        });
        // The level is raised and lowered by one around the channel loop, so the caller's
        // indentation is restored afterwards.
        writer.SetIndentLevel(writer.GetIndentLevel() + 1);
        foreach (ItemContainer channel in this.GetChannels())
        {
            channel.WriteTo(writer);
        }
        writer.SetIndentLevel(writer.GetIndentLevel() - 1);
    }

    /// <summary>
    /// Mutes the group the same way Release does, by zeroing the active factor and refreshing the
    /// channels.
    /// </summary>
    void ILifecycle.WhenComplete(Action callback)
    {
        this._activeFactor = 0f;
        this.RefreshChannels();
    }

    void ILifecycle.Release()
    {
        this._activeFactor = 0f;
        this.RefreshChannels();
    }

    void ILifecycle.Start()
    {
        this._activeFactor = 1f;
        this.RefreshChannels();
    }

    /// <summary>
    /// The handle is registered at the index first, then the context is set, so ApplyContext can
    /// read this group's settings.
    /// </summary>
    private void OnChannelInserted(int index, ItemContainer channel)
    {
        this.SetPointer(index, channel.GetHandle());
        channel.SetContext(this);
        channel.ApplyContext();
    }

    /// <summary>
    /// The context is cleared before the native slot at that index is reset.
    /// </summary>
    private void OnChannelRemoved(int index, ItemContainer channel)
    {
        channel.SetContext(null);
        this.ResetOption(index);
    }
}
