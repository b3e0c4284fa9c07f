namespace GuiKit.Composited
{
	/// <summary>
	/// Base of views that arrange their subviews; any change to the children measures and lays the
	/// container out again.
	/// </summary>
	public class LayoutContainer : View
	{
		EdgeInsets padding;
		Gravity gravity;

		public EdgeInsets Padding
		{
			get { return padding; }
			set { padding = value; OnMeasureAndLayoutChanged(); }
		}

		/// <summary>
		/// Default placement of the children; a child's GravityOverride takes precedence.
		/// </summary>
		public Gravity Gravity
		{
			get { return gravity; }
			set { gravity = value; OnLayoutChanged(); }
		}

		protected override void OnLayoutContentChanged()
		{
			base.OnLayoutContentChanged();
			OnMeasureAndLayoutChanged();
		}
	}
}
