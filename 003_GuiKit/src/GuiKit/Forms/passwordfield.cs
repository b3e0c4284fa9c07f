namespace GuiKit.Forms
{
	/// <summary>
	/// A password field.
	/// </summary>
	public class PasswordField:TextField
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PasswordField"/> class.
		/// </summary>

		public PasswordField()
		{
		}
	}
}
