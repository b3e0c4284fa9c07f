namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// WAVEFORMATEX.wFormatTag values.
	/// </summary>
	public enum WAVE_FORMAT : ushort {
		PCM = 1,
		IEEE_FLOAT = 3,
		EXTENSIBLE = 0xFFFE,
	}
}
