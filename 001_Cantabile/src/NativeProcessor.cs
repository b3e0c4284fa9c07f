/*
 * Wraps a native processor object created with HandleKind.Processor. The pointer, buffer and
 * handle setters keep the value in a field for their getters and also pass it to the native object
 * through a numbered slot. Level and count go only to the native side, and channel is kept only on
 * the managed side.
 */
using System;

public sealed class NativeProcessor : NativeObject
{
    private ChildCollectionHost channel;
    private ProcessorSettings pointer;
    private byte[] buffer;
    private IHandleProvider handle;

    public NativeProcessor() : base(CoreInterop.Interop_Construct(HandleKind.Processor, IntPtr.Zero))
    {
    }

    public int GetCount()
    {
        // Count is read through slot 4 but written through slot 5.
        return MakeArgument(4).ToInt32();
    }

    public void SetCount(int value)
    {
        MakeArgument(5, value);
    }

    public ChildCollectionHost GetChannel()
    {
        return channel;
    }

    internal void SetChannel(ChildCollectionHost value)
    {
        channel = value;
    }

    public void SetLevel(float value)
    {
        MakeArgument(3, value);
    }

    public ProcessorSettings GetPointer()
    {
        return pointer;
    }

    public unsafe void SetPointer(ProcessorSettings value)
    {
        pointer = value;
        ProcessorSettings* address = &value;
        MakeArgument(0, (IntPtr)address);
    }

    public byte[] GetBuffer()
    {
        return buffer;
    }

    public void SetBuffer(byte[] value)
    {
        buffer = value;
        SetBytesOption(1, buffer);
    }

    public IHandleProvider GetHandle2()
    {
        return handle;
    }

    public void SetHandle(IHandleProvider value)
    {
        handle = value;
        // A null provider is passed as IntPtr.Zero.
        MakeArgument(2, value == null ? IntPtr.Zero : value.GetNativeHandle());
    }
}
