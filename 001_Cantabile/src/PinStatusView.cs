/*
 * PinStatusView wraps a native pin-status object built from a DeviceControl's handle. Slots 3, 4
 * and 5 report whether a target exists, where a zero pointer means none.
 */
using System;

sealed partial class PinStatusView : NativeObject {
    DeviceControl control;
    public PinStatusView(DeviceControl control) : base(CoreInterop.Interop_Construct(HandleKind.PinStatus, control.GetHandle())) {
        this.control = control;
    }
    public bool HasSendTarget() {
        return MakeArgument(3) != System.IntPtr.Zero;
    }
    public bool HasReturnTarget() {
        return MakeArgument(4) != System.IntPtr.Zero;
    }
    public bool HasSideChainTarget() {
        return MakeArgument(5) != System.IntPtr.Zero;
    }
    /// <summary>
    /// The pointer-sized slot value is narrowed to int.
    /// </summary>
    public int GetChannelIndex() {
        return (int)(System.IntPtr)MakeArgument(6);
    }
}
