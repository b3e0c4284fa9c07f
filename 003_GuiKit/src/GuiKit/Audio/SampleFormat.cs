namespace GuiKit.Audio {
	/// <summary>
	/// Sample encodings: unsigned 8-bit, signed 16-bit, signed 32-bit and 32-bit float.
	/// </summary>
	public enum SampleFormat {
		Byte,
		Short,
		Int,
		Float,
	}
}
