using System;

namespace GuiKit.Audio {
	/// <summary>
	/// Reads an audio stream fully into memory, so you can randomly access samples in a performant way.
	/// </summary>
	public class AudioInMemory : IAudioStream {
		/// <summary>
		/// Counts are per frame: one frame holds channelCount interleaved samples.
		/// </summary>
		int channelCount, sampleRate;
		long curPos;
		float[] allSamples;
		long sampleCount;

		public AudioInMemory(IAudioStream source) {
			channelCount = source.ChannelCount;
			sampleRate = source.SampleRate;
			curPos = 0;

			int loadSize = 1;
			for (;;) {
				// Each pass reallocates for loadSize seconds and copies the old data over, so
				// loading N seconds costs quadratic copying.
				float[] newBuf = new float[channelCount * sampleRate * loadSize];
				int curOffset = 0;
				if (allSamples != null) {
					Array.Copy(allSamples, 0, newBuf, 0,
						allSamples.Length);
					curOffset = allSamples.Length;
				}
				allSamples = newBuf;

				// Read that many samples.
				float gain;
				// The offset is in samples but the count is in frames; one second is sampleRate
				// frames, e.g. 44100 frames fill 88200 floats in stereo.
				int read = source.Read(allSamples, curOffset, sampleRate,
					out gain);

				// Include per-sample gain.
				SampleConversion.ApplyGain(allSamples, curOffset, gain,
					read * channelCount);

				// A short read marks the end of the source; a read of exactly one second keeps the
				// loop going even if the source has just ended.
				if (read < sampleRate) {
					// That's the end of the stream.
					sampleCount = curOffset/channelCount + read;
					break;
				}

				// Load another second's worth of samples.
				loadSize++;
			}
		}

		public long CurrentPosition {
			get {
				return curPos;
			}
			set {
				curPos = value;
			}
		}

		public int ChannelCount {
			get {
				return channelCount;
			}
		}

		public int SampleRate {
			get {
				return sampleRate;
			}
		}

		public void Dispose() {
		}

		public int Read(float[] buf, int bufIndex, int sampleFrames, out float pendingGain) {
			if (curPos > sampleCount) {
				SampleConversion.ToFloatSilence(buf, bufIndex, 1,
					sampleFrames*ChannelCount);
				pendingGain = 0f;
				return 0;
			}

			int copyCount = sampleFrames;
			// Clamps the copy so it never runs past sampleCount; the rest of buf is left as it
			// was.
			if (curPos + sampleFrames > sampleCount) {
				copyCount = (int) (sampleCount - curPos);
			}
			Array.Copy(allSamples, curPos*channelCount, buf, bufIndex,
				copyCount*channelCount);
			pendingGain = 1f;

			curPos += copyCount;
			return copyCount;
		}
	}
}
