/*
 * Wraps a native MIDI controller hook object. Each setting is cached in a field and pushed to a
 * numbered native argument slot through MakeArgument. Getters return only the cached values and
 * never read back from native. Native events arrive through OnValueChanged, which forwards them to
 * the managed valueChanged callback. Changing the channel or note also deactivates the host
 * target, if one is set.
 */
using System;
using Cantabile.Core;

public sealed class MidiControllerHook : NativeObject
{
    ControllerHandlerDelegate valueChangedBlockProxy;
    ChildCollectionHost hostTarget;
    MidiControllerEventKind eventKind;
    Action<MidiControllerEventInfo> valueChanged;
    public NativeProcessor Hook;
    MidiHookRoutingMode routingMode;
    int channel;
    int note;
    /// <summary>
    /// Starts at -1 until set, unlike channel and note, which start at 0.
    /// </summary>
    int controllerNumber = -1;
    int controllerValue = -1;

    public MidiControllerHook()
        : base(CoreInterop.Interop_Construct(HandleKind.MidiControllerHook, IntPtr.Zero))
    {
        // Kept in a field so the delegate given to slot 3 stays referenced for as long as this
        // object lives.
        valueChangedBlockProxy = new ControllerHandlerDelegate(OnValueChanged);
        MakeArgument(3, valueChangedBlockProxy);
    }

    void OnValueChanged(MidiControllerEventInfo eventInfo)
    {
        // With no callback set, native events are dropped.
        if (valueChanged != null)
            valueChanged(eventInfo);
    }


    public ChildCollectionHost GetHostTarget()
    {
        return hostTarget;
    }

    internal void SetHostTarget(ChildCollectionHost value)
    {
        hostTarget = value;
    }


    public MidiControllerEventKind GetEventKind()
    {
        return eventKind;
    }

    public void SetEventKind(MidiControllerEventKind value)
    {
        MakeArgument(0, (int)(eventKind = value));
    }

    public int GetControllerNumber()
    {
        return controllerNumber;
    }

    public void SetControllerNumber(int value)
    {
        MakeArgument(1, controllerNumber = value);
    }

    public int GetControllerValue()
    {
        return controllerValue;
    }

    public void SetControllerValue(int value)
    {
        MakeArgument(2, controllerValue = value);
    }

    public Action<MidiControllerEventInfo> GetValueChanged()
    {
        return valueChanged;
    }

    public void SetValueChanged(Action<MidiControllerEventInfo> value)
    {
        valueChanged = value;
    }

    public NativeProcessor GetHook()
    {
        return Hook;
    }

    public void SetHook(NativeProcessor value)
    {
        Hook = value;
        // Slot 5 receives the native handle of the processor, not the managed object.
        MakeArgument(5, NativeHandleExtensions.GetNativeHandle(value));
    }

    public MidiHookRoutingMode GetRoutingMode()
    {
        return routingMode;
    }

    public void SetRoutingMode(MidiHookRoutingMode value)
    {
        MakeArgument(4, (int)(routingMode = value));
    }

    public int GetChannel()
    {
        return channel;
    }

    public void SetChannel(int value)
    {
        // Unchanged values return early, so setting the same channel again neither rewrites slot 6
        // nor deactivates the host.
        if (channel != value)
        {
            channel = value;
            MakeArgument(6, channel);
            if (GetHostTarget() != null)
                GetHostTarget().Deactivate();
        }
    }

    public int GetNote()
    {
        return note;
    }

    public void SetNote(int value)
    {
        if (note != value)
        {
            note = value;
            MakeArgument(7, note);

            if (GetHostTarget() != null)
                GetHostTarget().Deactivate();
        }
    }
}
