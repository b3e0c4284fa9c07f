namespace GuiKit.Forms
{
	/// <summary>
	/// Base of the forms views that wrap one native control.
	/// </summary>
	public abstract class Control : View
	{
		/// <summary>
		/// Height of a single-line control (button, edit, drop-down) in forms units.
		/// </summary>
		public static double StandardHeight
		{
			get { return 23; }
		}
	}
}
