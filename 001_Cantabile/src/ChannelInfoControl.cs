/*
 * Creates a native channel-info object and stores the table's bytes as its option 0.
 */
using System;

internal sealed class ChannelInfoControl : NativeObject {
	public ChannelInfoControl(BitPatternMatcher table) : base(CoreInterop.Interop_Construct(HandleKind.ChannelInfo, IntPtr.Zero)) {
		SetBytesOption(0, table.GetBytes());
	}
}
