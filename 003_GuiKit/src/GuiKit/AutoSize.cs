namespace GuiKit
{
	/// <summary>
	/// A layout element's Width or Height that sizes it to its children.
	/// </summary>
	public static class AutoSize
	{
		public const double Children = LayoutElement.SizeType.Automatic;
	}
}
