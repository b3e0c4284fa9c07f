using System;

namespace GuiKit
{
	/// <summary>
	/// Thrown from Dialog.ApplyChanges when the input is not acceptable. The dialog shows the
	/// message, calls OnErrorShown and stays open.
	/// </summary>
	public abstract class ValidationErrorBase : Exception
	{
		protected ValidationErrorBase(string message) : base(message)
		{
		}

		/// <summary>
		/// Called after the message was shown, e.g. to put the focus on the offending field.
		/// </summary>
		public virtual void OnErrorShown()
		{
		}
	}
}
