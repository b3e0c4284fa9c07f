using System;

namespace GuiKit.Audio {
	/// <summary>
	/// A source of interleaved float audio, read in frames (one sample per channel).
	/// </summary>
	public interface IAudioStream : IDisposable {
		/// <summary>
		/// Position in frames.
		/// </summary>
		long CurrentPosition { get; set; }
		int ChannelCount { get; }
		int SampleRate { get; }

		/// <summary>
		/// Reads up to sampleFrames frames into buf at bufIndex (a sample index) and returns how
		/// many were read; a short count means the end of the stream. pendingGain is the gain the
		/// consumer still has to apply to the samples; 0 means they count as silent.
		/// </summary>
		int Read(float[] buf, int bufIndex, int sampleFrames, out float pendingGain);
	}
}
