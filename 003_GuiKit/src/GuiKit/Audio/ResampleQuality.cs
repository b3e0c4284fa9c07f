namespace GuiKit.Audio {
	/// <summary>
	/// Kernel size of the sinc resampler; the values index SincResampler's kernel table.
	/// </summary>
	public enum ResampleQuality {
		Low = 0,
		Medium = 1,
		High = 2,
	}
}
