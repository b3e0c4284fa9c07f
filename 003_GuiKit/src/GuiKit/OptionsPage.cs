namespace GuiKit
{
	/// <summary>
	/// One page of an OptionsDialog. The dialog builds the page's view with CreateLayout the first
	/// time the page is shown, then calls OnDidLoad to fill it; ApplyChanges stores the values when
	/// the dialog is confirmed.
	/// </summary>
	public abstract class OptionsPage
	{
		protected OptionsPage(string title)
		{
			Title = title;
		}

		public string Title { get; }

		/// <summary>
		/// The dialog showing this page (set when the page is added to it).
		/// </summary>
		public OptionsDialog OptionsDialog { get; internal set; }

		/// <summary>
		/// The page's view once created.
		/// </summary>
		public Forms.View View { get; internal set; }

		public bool IsLoaded => View != null;

		/// <summary>
		/// The form the page's view is shown in, once created.
		/// </summary>
		public Forms.Form Form => View == null ? null : View.Form;

		/// <summary>
		/// Builds the page's view (an empty frame unless overridden).
		/// </summary>
		public virtual Forms.View CreateLayout()
		{
			return new Forms.FrameLayout();
		}

		public virtual void OnDidLoad()
		{
		}

		public virtual void OnWillAppear()
		{
		}

		public virtual void OnWillDisappear()
		{
		}

		/// <summary>
		/// Called for each loaded page when the dialog closes, confirmed or not.
		/// </summary>
		public virtual void OnWillUnload()
		{
		}

		public virtual void ApplyChanges()
		{
		}

		/// <summary>
		/// A row of a page's layout: the label at a fixed width, then its control.
		/// </summary>
		protected static Forms.View LabelledRow(string label, Forms.View control)
		{
			return new Forms.LinearLayout(Orientation.Horizontal)
			{
				Height = -2, MarginTop = 5, Spacing = 5,
				InitSubViews = new Forms.View[] { new Forms.Label(label) { Width = 200 }, control }
			};
		}

		public override string ToString()
		{
			return Title;
		}
	}
}
