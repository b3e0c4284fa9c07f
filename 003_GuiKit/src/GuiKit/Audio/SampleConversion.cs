using System;

namespace GuiKit.Audio {
	/// <summary>
	/// Sample helpers shared by the streams. Index arguments are sample indexes into the float
	/// buffers; stride is the distance between two consecutive samples of one channel.
	/// </summary>
	public static class SampleConversion {
		public static void ToFloatSilence(float[] buf, int index, int stride, int count) {
			if (stride == 1) {
				Array.Clear(buf, index, count);
				return;
			}
			for (int i = 0; i < count; i++, index += stride) {
				buf[index] = 0f;
			}
		}

		public static void ApplyGain(float[] buf, int index, float gain, int count) {
			if (gain == 1f) {
				return;
			}
			for (int i = index, end = index + count; i < end; i++) {
				buf[i] *= gain;
			}
		}

		public static bool IsSilent(float[] buf, int index, int stride, int count) {
			for (int i = 0; i < count; i++, index += stride) {
				if (buf[index] != 0f) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Overwrites frames of one target channel with one source channel, ramping the gain
		/// linearly from gainStart to gainEnd across the block.
		/// </summary>
		public static void CopySamples(float[] dst, int dstIndex, int dstStride,
				float[] src, int srcIndex, int srcStride, float gainStart, float gainEnd,
				int frames) {
			RampSamples(dst, dstIndex, dstStride, src, srcIndex, srcStride, gainStart, gainEnd, frames, false);
		}

		/// <summary>
		/// Like CopySamples, but adds to what the target channel already holds.
		/// </summary>
		public static void MixSamples(float[] dst, int dstIndex, int dstStride,
				float[] src, int srcIndex, int srcStride, float gainStart, float gainEnd,
				int frames) {
			RampSamples(dst, dstIndex, dstStride, src, srcIndex, srcStride, gainStart, gainEnd, frames, true);
		}

		static void RampSamples(float[] dst, int dstIndex, int dstStride,
				float[] src, int srcIndex, int srcStride, float gainStart, float gainEnd,
				int frames, bool add) {
			float step = frames > 0 ? (gainEnd - gainStart) / frames : 0f;
			float gain = gainStart;
			for (int i = 0; i < frames; i++) {
				float s = src[srcIndex] * gain;
				dst[dstIndex] = add ? dst[dstIndex] + s : s;
				dstIndex += dstStride;
				srcIndex += srcStride;
				gain += step;
			}
		}

		/// <summary>
		/// Decodes count little-endian samples from src (a byte offset) into dst, scaled by gain.
		/// 8-bit samples are unsigned, as in WAVE files.
		/// </summary>
		public static void ToFloat(float[] dst, int dstIndex, byte[] src, int srcIndex,
				int count, float gain, SampleFormat format) {
			switch (format) {
				case SampleFormat.Byte:
					for (int i = 0; i < count; i++) {
						dst[dstIndex + i] = (src[srcIndex + i] - 128) * (gain / 128f);
					}
					break;
				case SampleFormat.Short:
					for (int i = 0; i < count; i++) {
						dst[dstIndex + i] = BitConverter.ToInt16(src, srcIndex + i * 2) * (gain / 32768f);
					}
					break;
				case SampleFormat.Int:
					for (int i = 0; i < count; i++) {
						dst[dstIndex + i] = (float)(BitConverter.ToInt32(src, srcIndex + i * 4) * (gain / 2147483648.0));
					}
					break;
				case SampleFormat.Float:
					for (int i = 0; i < count; i++) {
						dst[dstIndex + i] = BitConverter.ToSingle(src, srcIndex + i * 4) * gain;
					}
					break;
			}
		}

		/// <summary>
		/// Encodes count samples into native memory in the given format; integer formats are
		/// clipped to their range.
		/// </summary>
		public static unsafe void FromFloat(float[] src, int srcIndex, IntPtr dst, int count,
				SampleFormat format) {
			switch (format) {
				case SampleFormat.Byte: {
					byte* p = (byte*)dst;
					for (int i = 0; i < count; i++) {
						p[i] = (byte)(Clip(src[srcIndex + i] * 128.0, -128, 127) + 128);
					}
					break;
				}
				case SampleFormat.Short: {
					short* p = (short*)dst;
					for (int i = 0; i < count; i++) {
						p[i] = (short)Clip(src[srcIndex + i] * 32768.0, short.MinValue, short.MaxValue);
					}
					break;
				}
				case SampleFormat.Int: {
					int* p = (int*)dst;
					for (int i = 0; i < count; i++) {
						p[i] = (int)Clip(src[srcIndex + i] * 2147483648.0, int.MinValue, int.MaxValue);
					}
					break;
				}
				case SampleFormat.Float: {
					float* p = (float*)dst;
					for (int i = 0; i < count; i++) {
						p[i] = src[srcIndex + i];
					}
					break;
				}
			}
		}

		static double Clip(double v, double min, double max) {
			return v < min ? min : (v > max ? max : Math.Round(v));
		}
	}
}
