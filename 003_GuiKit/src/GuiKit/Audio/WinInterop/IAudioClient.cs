using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// audioclient.h IAudioClient, in vtable order. The underscored methods hand back raw
	/// CoTaskMem formats; AudioClientExtensions wraps them.
	/// </summary>
	[ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAudioClient {
		/// <summary>
		/// Durations are in 100 ns units; audioSessionGuid may be zero.
		/// </summary>
		void Initialize(AUDCLNT_SHAREMODE shareMode, uint streamFlags, long hnsBufferDuration,
			long hnsPeriodicity, [In] ref WaveFormat format, IntPtr audioSessionGuid);
		uint GetBufferSize();
		long GetStreamLatency();
		uint GetCurrentPadding();
		[PreserveSig]
		int _IsFormatSupported(AUDCLNT_SHAREMODE shareMode, [In] ref WaveFormat format, out IntPtr closestMatch);
		IntPtr _GetMixFormat();
		void GetDevicePeriod(out long hnsDefaultDevicePeriod, out long hnsMinimumDevicePeriod);
		void Start();
		void Stop();
		void Reset();
		void SetEventHandle(IntPtr eventHandle);
		IntPtr GetService(ref Guid riid);
	}
}
