namespace GuiKit
{
	public static class BindExtensions
	{
		/// <summary>
		/// Stores the object in a variable and returns it, so an object built inside an initializer
		/// tree can be kept: <c>new Button("OK").Bind(out okButton)</c>.
		/// </summary>
		public static T Bind<T>(this T obj, out T variable)
		{
			variable = obj;
			return obj;
		}
	}
}
