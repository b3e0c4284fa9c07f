namespace GuiKit
{
	/// <summary>
	/// A validation error about one field, which gets the focus once the message was shown.
	/// </summary>
	public class ValidationError : ValidationErrorBase
	{
		readonly GuiKit.Forms.View field;

		public ValidationError(string message, GuiKit.Forms.View field = null) : base(message)
		{
			this.field = field;
		}

		public GuiKit.Forms.View Field
		{
			get { return field; }
		}

		public override void OnErrorShown()
		{
			if (field == null)
				return;
			field.TakeFocus();
			var text = field as GuiKit.Forms.TextBase;
			if (text != null)
				text.SelectAll();
		}
	}
}
