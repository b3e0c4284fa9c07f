namespace GuiKit.Forms
{
	/// <summary>
	/// A listbox where you can select multiple items.
	/// </summary>
	public class MultiSelectListBox<T>:ListBoxBase<T>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MultiSelectListBox{T}"/> class.
		/// </summary>

		public MultiSelectListBox():base(true)
		{
		}

		/// <summary>
		/// Gets a flag whether multi select is enabled.
		/// </summary>

		public override bool MultiSelect
		{
			// Always true, whatever the base class was constructed with, so callers cannot switch
			// this listbox to single selection.
			get
			{
				return true;
			}
		}
	}
}
