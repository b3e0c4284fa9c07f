/*
 * Wraps a source with its own position, a gain and stop controls. Each Read seeks the source to
 * the voice's position, reads, and takes the position back. It then multiplies the source's
 * pendingGain by the voice gain without touching the samples. A fade moves that gain linearly,
 * once per Read. Stop, or a FadeStop that has run its course, makes later reads return 0 with
 * silence.
 */
namespace GuiKit.Audio {
	/// <summary>
	/// Wraps a sound and provides play controls for it.
	/// </summary>
	public class AudioVoice : IAudioStream {
		bool finished = false;
		IAudioStream source;
		long curPos;

		// Gain, fading.
		float gainStart = 1f;
		float gainTarget = 1f;
		int gainSamples, gainCounted;
		float gain = 1f;
		bool gainFadesOut;
		bool isForceStopped = false;

		public AudioVoice(IAudioStream source) {
			this.source = source;
			this.finished = false;
		}

		public bool Finished {
			get {
				return finished;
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
			if (isForceStopped) {
				SampleConversion.ToFloatSilence(buf, bufIndex, 1,
					sampleFrames*source.ChannelCount);
				pendingGain = 0f;
				return 0;
			}

			// Read next block.
			source.CurrentPosition = curPos;
			int read = source.Read(buf, bufIndex, sampleFrames, out pendingGain);

			// Get new current frame.
			curPos = source.CurrentPosition;

			if (gainSamples != 0) {
				// Update gain.
				gainCounted += sampleFrames;
				// gainCounted counts requested frames, not frames read. Example: Fade(0f, 0.5) on
				// a 44100 Hz source sets gainSamples to 22050, and after one 1024-frame read gr is
				// about 0.046, so gain is 95.4% of its start. Once gr exceeds 1 it is clamped and
				// the fade ends.
				float gr = (float) gainCounted / (float) gainSamples;
				if (gr > 1f) {
					gr = 1f;
					gainSamples = 0;
					if (gainFadesOut) {
						isForceStopped = true;
					}
				}
				this.gain = gainStart + (gainTarget - gainStart) * gr;
			}

			// Apply gain per sample.
			pendingGain = pendingGain * this.gain;

			return read;
		}

		public float Gain {
			get {
				return this.gain;
			}
			set {
				this.gain = value;
			}
		}

		/// <param name="seconds">Duration of fade transition, in seconds.</param>
		public void Fade(float targetGain, double seconds) {
			if (targetGain == this.gain) {
				// Fade to same is a no-op.
				return;
			}

			if (targetGain != 0f) {
				gainFadesOut = false;
			}
			gainStart = this.gain;
			gainTarget = targetGain;
			gainSamples = (int) (source.SampleRate * seconds);
			gainCounted = 0;
		}

		public void FadeStop(double seconds) {
			this.gainFadesOut = true;
			Fade(0f, seconds);
		}

		public void Stop() {
			this.isForceStopped = true;
		}

		public void Dispose() {
			this.finished = true;
		}
	}
}
