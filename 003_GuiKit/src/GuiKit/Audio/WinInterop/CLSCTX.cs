using System;

namespace GuiKit.Audio.WinInterop {
	[Flags]
	public enum CLSCTX {
		INPROC_SERVER = 0x1,
		INPROC_HANDLER = 0x2,
		LOCAL_SERVER = 0x4,
		REMOTE_SERVER = 0x10,
		ALL = INPROC_SERVER | INPROC_HANDLER | LOCAL_SERVER | REMOTE_SERVER,
	}
}
