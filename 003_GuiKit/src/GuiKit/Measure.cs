namespace GuiKit
{
	/// <summary>
	/// Special values for a layout element's Width or Height.
	/// </summary>
	public static class Measure
	{
		/// <summary>
		/// Fill the space the parent gives.
		/// </summary>
		public const double Stretch = -1;

		/// <summary>
		/// Size to the content.
		/// </summary>
		public const double Auto = -2;
	}
}
