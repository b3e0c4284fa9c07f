namespace GuiKit.Composited
{
	/// <summary>
	/// Base class for ListView row types
	/// </summary>
	public class ListViewRow : View, IRetirableView
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="GuiKit.Composited.ListViewRow"/> class.
		/// </summary>
		public ListViewRow()
		{
			Background = DefaultBackground;
			RenderMode = RenderMode.Rasterized;
		}
		
		public static IDrawable DefaultBackground;
		
		protected virtual void OnViewRetired()
		{}
		
		void IRetirableView.OnViewRetired()
		{
			OnViewRetired();
		}
		
		public override void LayoutSubviews()
		{
			base.LayoutSubviews();
			// Only the first subview is stretched to fill the row; any further subviews keep the
			// frames they were given.
			if(SubViews.Count > 0)
				SubViews[0].Frame = Bounds;
		}
	}
}
