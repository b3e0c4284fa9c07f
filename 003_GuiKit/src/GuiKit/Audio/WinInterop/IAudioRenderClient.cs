using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// audioclient.h IAudioRenderClient. Frame counts are in frames, not bytes.
	/// </summary>
	[ComImport, Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAudioRenderClient {
		IntPtr GetBuffer(int numFramesRequested);
		void ReleaseBuffer(int numFramesWritten, AUDCLNT_BUFFERFLAGS flags);
	}
}
