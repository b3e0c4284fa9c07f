using System;

namespace GuiKit.Audio {
	/// <summary>
	/// Plays an audio stream repeatedly.
	/// </summary>
	/// <remarks>
	/// If the source stream doesn't support <em>Read()</em> returning fewer samples than requested, this won't work
	/// properly. The <em>WaveReader</em> and <em>AudioInMemory</em> classes are two streams that do this properly.
	/// </remarks>
	public class AudioLooper : IAudioStream {
		/// <summary>
		/// Wraps a source that must allow CurrentPosition = 0 to rewind it.
		/// </summary>
		IAudioStream source;
		/// <summary>
		/// iterations below zero means loop forever; curIteration counts completed passes.
		/// </summary>
		int iterations, curIteration;
		long curPos;

		/// <param name="iterations">
		/// <p>The number of times to play the source stream. If set to 1, the stream will be played just once.
		/// If set to -1, the stream will loop forever.</p>
		/// </param>
		public AudioLooper(IAudioStream source, int iterations = -1) {
			this.source = source;
			this.iterations = iterations;
			curIteration = 0;
		}

		public long CurrentPosition {
			get {
				return curPos;
			}
			set {
				if (curPos == value) {
					return;
				}
				// Only a rewind to zero is supported, and it also restarts the iteration count.
				if (value == 0) {
					// Rewind.
					source.CurrentPosition = 0;
					curPos = 0;
					curIteration = 0;
					return;
				}
				throw new NotImplementedException();
			}
		}

		public int ChannelCount {
			get {
				return source.ChannelCount;
			}
		}

		public int SampleRate {
			get {
				return source.SampleRate;
			}
		}

		public int Read(float[] buf, int bufIndex, int sampleFrames,
				out float pendingGain) {
			pendingGain = 0f;

			// All iterations already played?
			if (iterations >= 0 && curIteration >= iterations) {
				return 0;
			}

			int read = 0;
			// Gain of the frames already in buf, so a later chunk with a different gain can be
			// baked in separately.
			float lastGain = 0f;

			for (;;) {
				int bytesRead = source.Read(buf, bufIndex +
					read*ChannelCount, sampleFrames, out pendingGain);
				// Nothing read right after a rewind means the source is empty, which ends the loop
				// rather than spinning forever.
				if (bytesRead == 0 && source.CurrentPosition == 0) {
					// Couldn't read anything, eof?
					return read;
				}

				// Bake differing gains into the samples.
				if (read > 0 && lastGain != pendingGain) {
					// When gains differ, each span is scaled by its own gain and the reported gain
					// becomes 1.
					SampleConversion.ApplyGain(buf, bufIndex, lastGain,
						read * ChannelCount);
					SampleConversion.ApplyGain(buf, bufIndex+
						read*ChannelCount, pendingGain, bytesRead *
						ChannelCount);
					pendingGain = 1f;
					lastGain = 1f;
				}

				// Got some audio.
				read += bytesRead;
				curPos += bytesRead;
				sampleFrames -= bytesRead;
				lastGain = pendingGain;
				// Any short read that still leaves frames owed is taken as the end of a pass.
				if (sampleFrames <= 0) {
					return read;
				}

				// Looping?
				curIteration++;
				if (iterations > 0 && curIteration >= iterations) {
					// Finished playing.
					return read;
				}

				// Rewind source stream and keep reading.
				source.CurrentPosition = 0;
			}
		}

		public void Dispose() {
			source.Dispose();
		}
	}
}
