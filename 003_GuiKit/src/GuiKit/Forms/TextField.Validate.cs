namespace GuiKit.Forms
{
	using System;
	using System.Globalization;

	public partial class TextField
	{
		/// <summary>
		/// Throws a ValidationError on this field (which then gets the focus) when the condition is false.
		/// </summary>
		public void Validate(bool condition, string message)
		{
			if (!condition)
				throw new ValidationError(message, this);
		}

		/// <summary>
		/// The text parsed as T in the user's culture; text that does not parse throws a ValidationError
		/// on this field whose message is fieldName.
		/// </summary>
		public T GetValue<T>(string fieldName)
		{
			try
			{
				return (T)Convert.ChangeType(Text.Trim(), typeof(T), CultureInfo.CurrentCulture);
			}
			catch (Exception x) when (x is FormatException || x is OverflowException || x is InvalidCastException || x is NullReferenceException)
			{
				throw new ValidationError(fieldName, this);
			}
		}
	}
}
