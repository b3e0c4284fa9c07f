using System;

namespace GuiKit.Audio {
	/// <summary>
	/// Resamples an input stream, converting from one sample rate to another.
	/// </summary>
	public class AudioResampler : IAudioStream {
		IAudioStream source;
		/// <summary>
		/// SincResampler keeps rate conversion state and maps positions between input and output
		/// frames.
		/// </summary>
		SincResampler session;
		long curPos;

		// Samples we've already loaded from source, but haven't read via
		// Read() yet.
		float[] cachedSamples;
		long cachedSampleStart;
		int cachedSampleCount;

		/// <summary>
		/// Gain of the cached frames as stored; 0 means the cache counts as silent.
		/// </summary>
		float lastGain;

		public AudioResampler(IAudioStream source, int newSampleRate,
				ResampleQuality quality) {
			this.source = source;
			this.session = new SincResampler(source.SampleRate,
				newSampleRate, quality);
			this.curPos = 0;
		}

		/// <summary>
		/// Loads extra frames into the cache, from the source stream.
		/// </summary>
		/// <remarks>
		/// Frames before the beginning of the source stream are filled with
		/// silence.
		/// </remarks>
		/// <param name="start">Starting frame.</param>
		/// <param name="length">The number of frames to load.</param>
		/// <returns>
		/// Returns true if the full requested frame count was loaded. If false
		/// is returned, then the source stream had ended prematurely. (The
		/// caller can ignore this value if it doesn't matter at a particular
		/// call site.)
		/// </returns>
		bool LoadFrames(long start, int length) {
			var oldBuf = cachedSamples;

			// Allocate new cache.
			if (cachedSamples == null || cachedSamples.Length < length *
					ChannelCount) {
				cachedSamples = new float[length * ChannelCount];
			}

			// Have cached audio?
			if (oldBuf != null && start > cachedSampleStart &&
					start < cachedSampleStart + cachedSampleCount) {
				// Move existing region to beginning of buffer.
				Array.Copy(oldBuf, (start - cachedSampleStart) * ChannelCount,
					cachedSamples, 0, (cachedSampleStart + cachedSampleCount - start) *
					ChannelCount);
				cachedSampleCount = (int)(cachedSampleStart + cachedSampleCount - start);
				cachedSampleStart = start;
			} else {
				// No match, or no existing cache.
				cachedSampleCount = 0;

				cachedSampleStart = start;
			}

			int remainder = length - cachedSampleCount;
			if (remainder <= 0) {
				// Nothing more needed.
				return true;
			}

			// The resampler window reaches before frame 0, so those frames are made up as silence
			// instead of being read.
			if (cachedSampleStart + cachedSampleCount < 0) {
				// Negative start, zero fill.
				int fillCount = -(int)(cachedSampleStart + cachedSampleCount);
				if (fillCount > remainder) {
					fillCount = remainder;
				}
				SampleConversion.ToFloatSilence(cachedSamples, cachedSampleCount *
					ChannelCount, 1, fillCount * ChannelCount);
				cachedSampleCount += fillCount;
				remainder -= fillCount;
			}

			// Anything left?
			if (remainder > 0) {
				// Check if underlying stream's position needs a seek.
				if (source.CurrentPosition != cachedSampleStart + cachedSampleCount) {
					source.CurrentPosition = (cachedSampleStart + cachedSampleCount);
				}

				// Read into buf at the specified location.
				float gain;
				int read = source.Read(cachedSamples,
					cachedSampleCount*ChannelCount, remainder, out gain);

				// When a new gain differs, older frames are rescaled to the new gain's scale; with
				// a zero new gain both parts are baked in at their own gains.
				if (cachedSampleStart + cachedSampleCount > 0 && this.lastGain !=
						gain) {
					float gr = 0f;
					bool dobs = gain != 0f;
					if (dobs) {
						gr = this.lastGain / gain;
					}
					if (dobs) {
						SampleConversion.ApplyGain(cachedSamples, 0,
							gr, cachedSampleCount * ChannelCount);
						this.lastGain = gain;
					} else {
						SampleConversion.ApplyGain(cachedSamples, 0,
							this.lastGain, cachedSampleCount * ChannelCount);
						SampleConversion.ApplyGain(cachedSamples,
							cachedSampleCount * ChannelCount, gain,
							remainder * ChannelCount);
						// After baking, lastGain is 1 unless the whole region is silent, which
						// then skips resampling.
						if (!SampleConversion.IsSilent(cachedSamples, 0, 1,
								(cachedSampleCount + remainder) * ChannelCount)) {
							this.lastGain = 1f;
						} else {
							this.lastGain = 0f;
						}
					}
				} else {
					this.lastGain = gain;
				}

				cachedSampleCount += read;
				remainder -= read;
			}

			return remainder == 0;
		}

		public long CurrentPosition {
			get {
				return curPos;
			}
			set {
				if (curPos != value) {
					curPos = value;
				}
			}
		}

		public int ChannelCount {
			get {
				return source.ChannelCount;
			}
		}

		public int SampleRate {
			get {
				return session.OutputRate();
			}
		}

		public int Read(float[] buf, int bufIndex, int sampleFrames,
				out float pendingGain) {
			// Loads BufferLength input frames of context on each side of the span this output
			// block needs.
			var complete = LoadFrames(
				(long) (session.ScaleToInput(curPos) -
					session.BufferLength()),
				(int) Math.Round(
					session.ScaleToInput(sampleFrames) +
					session.BufferLength() * 2
				)
			);

			// If stream is completely silent, don't do reads from it and the
			// downstream processing.
			if (this.lastGain != 0) {
				session.Resample(cachedSamples, cachedSampleStart,
					buf, bufIndex, curPos, sampleFrames, ChannelCount);
			}

			// When the source ends, the returned count is cut to the output frames fully covered
			// by loaded input.
			if (!complete) {
				// In this case, we hit the end of the source stream.

				// We re-derive the target's end frame index from the source
				// stream's end frame index. Everything that had a partial
				// source frame will be discarded.

				// This will make behaviors like "Stop playing network audio
				// after X msec" to cut off early, but that's OK, because that's
				// expected behavior.
				var truncated = (long) Math.Round(
					session.ScaleToOutput(
						cachedSampleStart + cachedSampleCount));
				sampleFrames = (int) (truncated - curPos);
			}

			curPos += sampleFrames;
			pendingGain = this.lastGain;
			return sampleFrames;
		}

		public void Dispose() {
			source.Dispose();
		}
	}
}
