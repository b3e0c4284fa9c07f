/*
 * Mirrors an observable list of processor slots into a native object created at construction. An
 * insert makes this host the slot's controller and stores its handle at that index. A remove
 * clears the controller and resets that index. A move passes both indices to SetIntOption.
 */
using System;

public sealed class VoiceSlotHost : ControlBase
{
    ObservableList2<ProcessorSlot> _voices = new ObservableList2<ProcessorSlot>();

    public VoiceSlotHost() : base(CoreInterop.Interop_Construct(HandleKind.VoiceSlotHost, IntPtr.Zero))
    {
        _voices.AfterInsert = OnVoiceInserted;
        _voices.AfterRemove = OnVoiceRemoved;
        _voices.Moved = (from, to) => SetIntOption(from, to);
    }

    public ObservableList2<ProcessorSlot> GetVoices()
    {
        return _voices;
    }

    void OnVoiceInserted(int index, ProcessorSlot slot)
    {
        slot.Controller = this;
        SetPointer(index, slot.GetHandle());
    }

    void OnVoiceRemoved(int index, ProcessorSlot slot)
    {
        slot.Controller = null;
        ResetOption(index);
    }
}
