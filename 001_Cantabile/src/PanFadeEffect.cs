/*
 * Wraps a native pan/fade effect object and mirrors its settings in managed fields: argument 0
 * carries the target node handle, argument 1 the slot, and argument 2 the combined gain. Each
 * gain, pan, fade and bypass setter stores its value and recomputes the gain, which goes to the
 * native side only while the effect is not suspended.
 */
using System;

public sealed class PanFadeEffect : NativeObject
{
    ItemContainer _owner;
    AudioNode _target;
    int _slot;
    bool _suspended;
    bool _bypassed;
    float _outputGain;
    Cantabile.PanPlacement _pan;
    Cantabile.FadePlacement _fade;
    /// <summary>
    /// Product of the group gain and the fade and pan factors from the last UpdatePanFade; 1 until
    /// then.
    /// </summary>
    float _panFadeGain = 1f;
    float _baseGain = 1f;
    float _trimGain = 1f;

    public PanFadeEffect()
        : base(CoreInterop.Interop_Construct(HandleKind.PanFadeEffect, IntPtr.Zero))
    {
    }

    /// <summary>
    /// The setters run in this order, and SetBaseGain also pushes the first gain.
    /// </summary>
    public PanFadeEffect(AudioNode target, int slot, float baseGain = 1f)
        : this()
    {
        SetTarget(target);
        SetSlot(slot);
        SetBaseGain(baseGain);
    }

    public ItemContainer GetOwner()
    {
        return _owner;
    }

    public void SetOwner(ItemContainer owner)
    {
        _owner = owner;
    }

    public AudioNode GetTarget()
    {
        return _target;
    }

    public void SetTarget(AudioNode target)
    {
        _target = target;
        MakeArgument(0, _target == null ? IntPtr.Zero : _target.GetNativeHandle());
    }

    public int GetSlot()
    {
        return _slot;
    }

    public void SetSlot(int slot)
    {
        _slot = slot;
        MakeArgument(1, _slot);
    }

    public float ComputeGain()
    {
        // Bypass drops only the pan/fade factor; with base 1, trim 0.5, pan/fade 0.8 and output 1
        // the result is 0.4, or 0.5 when bypassed. _outputGain has no initializer, so the result
        // is 0 until SetOutputGain is called.
        return _baseGain * _trimGain * (IsBypassed() ? 1f : _panFadeGain) * _outputGain;
    }

    public bool IsSuspended()
    {
        return _suspended;
    }

    public void SetSuspended(bool suspended)
    {
        // Changing suspension pushes nothing; the native gain catches up on the next setter that
        // calls ApplyGain.
        _suspended = suspended;
    }

    public bool IsBypassed()
    {
        return _bypassed;
    }

    public void SetBypassed(bool bypassed)
    {
        _bypassed = bypassed;
        ApplyGain();
    }

    void ApplyGain()
    {
        if (!IsSuspended())
            MakeArgument(2, ComputeGain());
    }

    public void UpdatePanFade(MixerChannelGroup group)
    {
        // Reads the stored _fade and _pan, so SetFade or SetPan alone leaves this factor unchanged
        // until the next UpdatePanFade.
        _panFadeGain = group.GetEffectiveGain()
            * PanFadeHelpers.ComputeFadePan(group.GetBalance(), group.GetMode(), _fade)
            * PanFadeHelpers.ComputePan(group.GetOffset(), group.GetMode(), _pan);
        ApplyGain();
    }

    public float GetBaseGain()
    {
        return _baseGain;
    }

    public void SetBaseGain(float gain)
    {
        _baseGain = gain;
        ApplyGain();
    }

    public float GetTrimGain()
    {
        return _trimGain;
    }

    public void SetTrimGain(float gain)
    {
        _trimGain = gain;
        ApplyGain();
    }

    public float GetOutputGain()
    {
        return _outputGain;
    }

    public void SetOutputGain(float gain)
    {
        _outputGain = gain;
        ApplyGain();
    }

    public Cantabile.PanPlacement GetPan()
    {
        return _pan;
    }

    public void SetPan(Cantabile.PanPlacement pan)
    {
        _pan = pan;
        ApplyGain();
    }

    public Cantabile.FadePlacement GetFade()
    {
        return _fade;
    }

    public void SetFade(Cantabile.FadePlacement fade)
    {
        _fade = fade;
        ApplyGain();
    }

    public override void WriteTo(IndentedWriter writer)
    {
        writer.WriteLine(StringTable2.cca(-1952075879), new object[] { GetLabel(), GetTarget()?.ToString(), GetSlot(), GetBaseGain(), GetTrimGain(), _panFadeGain, GetOutputGain() });
    }
}
