using System;

namespace GuiKit.Audio.WinInterop {
	[Flags]
	public enum AUDCLNT_BUFFERFLAGS {
		NONE = 0,
		DATA_DISCONTINUITY = 1,
		SILENT = 2,
		TIMESTAMP_ERROR = 4,
	}
}
