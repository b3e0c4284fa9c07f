namespace GuiKit.Audio {
	/// <summary>
	/// Routes one channel of a source stream into one mixer output channel.
	/// </summary>
	public class AudioMixerEntry {
		public IAudioStream SourceStream;
		public int SourceChannel;
		public int TargetChannel;
		public float Gain = 1f;

		/// <summary>
		/// Gain used at the end of the previous block, so the next block ramps from it; null
		/// until the first block is mixed.
		/// </summary>
		public float? PreviousGain;
	}
}
