using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// Adds a bunch of missing methods on IAudioClient interface.
	/// </summary>
	public static class AudioClientExtensions {
		/// <summary>
		/// Returns current device format.
		/// </summary>
		public unsafe static WaveFormat GetMixFormat(this IAudioClient This) {
			unsafe {
				IntPtr native = This._GetMixFormat();
				// The struct is copied out before the native block is freed with FreeCoTaskMem,
				// which is how COM hands back this allocation.
				WaveFormat form = *(WaveFormat*) (void*) native;
				Marshal.FreeCoTaskMem(native);
				return form;
			}
		}

		/// <summary>
		/// Checks to see if a sound device supports the specified audio data format.
		/// </summary>
		/// <param name="ShareMode">Whether we want to share the device or work in exclusive mode</param>
		/// <param name="format">Desired format.</param>
		/// <param name="closestMatch">The closest format to desired, if it is not supported.</param>
		/// <returns>Whether the format desired is available in the requested mode</returns>
		public static bool IsFormatSupported(this IAudioClient This,
				AUDCLNT_SHAREMODE ShareMode, WaveFormat format,
				out WaveFormat closestMatch) {
			IntPtr closestPtr;
			// Only an HRESULT of S_OK counts as supported; S_FALSE, which comes with a closest
			// match, returns false.
			bool result = This._IsFormatSupported(ShareMode, ref format,
				out closestPtr) == 0;
			closestMatch = WaveFormat.FromPtr(closestPtr);

			return result;
		}

		/// <summary>
		/// Retrieves the IAudioRenderClient service.
		/// </summary>
		public static IAudioRenderClient GetRenderClientService(this
				IAudioClient This) {
			var guid = typeof(IAudioRenderClient).GUID;
			var ptr = This.GetService(ref guid);
			// GetObjectForIUnknown takes its own reference to the object, so the reference
			// GetService returned is released.
			var This2 = Marshal.GetObjectForIUnknown(ptr) as
				IAudioRenderClient;
			Marshal.Release(ptr);
			return This2;
		}

	}
}
