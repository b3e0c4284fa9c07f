/*
 * Base for native sliders: subclasses supply item texts and SetValue, which is handed to the
 * native object as a delegate.
 */
using System;
using System.Collections.Generic;

abstract class SliderBase : AttachableObject, ILabelSource
{
    public abstract string GetItemText(int index);
    public abstract IEnumerable<KeyValuePair<int, string>> GetItems();
    public abstract void SetValue(int index, float value);

    public SliderBase() : base(CoreInterop.Interop_Construct(HandleKind.Slider, IntPtr.Zero))
    {
        // Keeping the delegate in a field ties its lifetime to this object.
        _setValueHandler = new ChannelLevelHandler(SetValue);
        MakeArgument(1, _setValueHandler);
    }

    IntPtr ILabelSource.GetNativeHandle()
    {
        return MakeArgument(0);
    }

    private ChannelLevelHandler _setValueHandler;
}
