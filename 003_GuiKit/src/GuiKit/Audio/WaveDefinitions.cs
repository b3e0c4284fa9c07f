namespace GuiKit.Audio {
	/// <summary>
	/// Values found in RIFF/WAVE headers.
	/// </summary>
	public static class WaveDefinitions {
		/// <summary>
		/// wFormatTag of the "fmt " chunk.
		/// </summary>
		public enum FormatTag : ushort {
			Unknown = 0,
			PCM = 1,
			ADPCM = 2,
			IEEE_FLOAT = 3,
			ALAW = 6,
			MULAW = 7,
			EXTENSIBLE = 0xFFFE,
		}
	}
}
