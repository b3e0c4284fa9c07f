namespace GuiKit.Forms
{
	/// <summary>
	/// The standard message icons a SystemIconView can show.
	/// </summary>
	public enum SystemIcon
	{
		Warning,
		Error,
		Information,
		Question,
	}
}
