namespace GuiKit
{
	public static class Utils
	{
		/// <summary>
		/// Layout sizes use -1 (fill parent), -2 (wrap content) and double.MaxValue (unconstrained)
		/// as markers; anything else is a real size.
		/// </summary>
		public static bool IsKnownSize(double size)
		{
			return size >= 0 && size < double.MaxValue && !double.IsNaN(size);
		}
	}
}
