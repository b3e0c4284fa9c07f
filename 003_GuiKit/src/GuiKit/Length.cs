namespace GuiKit
{
	/// <summary>
	/// Special values of a layout element's Width and Height.
	/// </summary>
	public static class Length
	{
		public const double WrapContent = LayoutElement.SizeType.Automatic;

		/// <summary>
		/// Fills the space left over; the element's Weight sets its share, so the weight given here
		/// is the element's default weight of 1.
		/// </summary>
		public static double Star(double weight)
		{
			return LayoutElement.SizeType.Star;
		}
	}
}
