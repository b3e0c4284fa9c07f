namespace GuiKit
{
	/// <summary>
	/// Pixel layout of a <see cref="Bitmap"/>.
	/// </summary>
	public enum ColorFormat
	{
		/// <summary>
		/// 32-bit BGRA, premultiplied: what Windows and the OpenGL uploads expect.
		/// </summary>
		Platform,
	}
}
