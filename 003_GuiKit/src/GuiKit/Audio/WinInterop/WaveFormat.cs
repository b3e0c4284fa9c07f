using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// WAVEFORMATEXTENSIBLE: a WAVEFORMATEX (18 bytes) followed by the extensible part (22
	/// bytes), 40 bytes in all. Extensible is meaningful only when FormatTag is EXTENSIBLE.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct WaveFormat {
		public WAVE_FORMAT FormatTag;
		public ushort Channels;
		public int SampleRate;
		public int AvgBytesPerSec;
		public ushort BlockAlign;
		public ushort BitsPerSample;
		/// <summary>
		/// cbSize: bytes that follow the WAVEFORMATEX part (22 for extensible formats).
		/// </summary>
		public ushort ExtraSize;
		public ExtensiblePart Extensible;

		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		public struct ExtensiblePart {
			public ushort validBitsPerSample;
			public uint channelMask;
			public Guid subFormat;
		}

		public static readonly Guid KSDATAFORMAT_SUBTYPE_PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
		public static readonly Guid KSDATAFORMAT_SUBTYPE_IEEE_FLOAT = new Guid("00000003-0000-0010-8000-00AA00389B71");

		/// <summary>
		/// Copies a format handed out by COM and frees the block with CoTaskMemFree. Zero gives
		/// an all-zero format. Only the bytes the block holds (18 + cbSize) are read.
		/// </summary>
		public static unsafe WaveFormat FromPtr(IntPtr ptr) {
			var result = new WaveFormat();
			if (ptr == IntPtr.Zero) {
				return result;
			}
			int size = 18 + ((WaveFormat*)ptr)->ExtraSize;
			Buffer.MemoryCopy((void*)ptr, &result, sizeof(WaveFormat), Math.Min(size, sizeof(WaveFormat)));
			Marshal.FreeCoTaskMem(ptr);
			return result;
		}
	}
}
