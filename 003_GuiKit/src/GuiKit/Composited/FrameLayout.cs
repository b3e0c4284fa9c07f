/*
 * Lays out subviews as a frame by handing measuring and arranging to FrameLayoutEngine. Through
 * IFrameLayout, the engine sees the subviews and a padding snapped to the resolved scale.
 */
using System.Collections.Generic;

namespace GuiKit.Composited
{
	public class FrameLayout : LayoutContainer, IFrameLayout
	{
		/// <summary>
		/// Construct a new frame layout.
		/// </summary>
		public FrameLayout() {
			// default to filling parent as may commonly be the case
			Width = -1;
			Height = -1;
		}

		protected override Size OnMeasure(double parentWidth, double parentHeight) {
			return FrameLayoutEngine.Measure(this, parentWidth, parentHeight);
		}

		public override void LayoutSubviews() {
			FrameLayoutEngine.Layout(this, ContentBounds);
		}

		View contentView;

		public View ContentView {
			get { return contentView; }
			// Detaching the old content view before storing the new one ensures that replacing it
			// never leaves both views attached.
			set {
				if(contentView != null) {
					contentView.RemoveFromSuperview();
				}
				contentView = value;
				if(ContentView != null) {
					SubViews.Add(contentView);
				}
			}
		}

		IEnumerable<ILayoutElement> IFrameLayout.SubViews {
			get { return SubViews; }
		}

		EdgeInsets IFrameLayout.Padding {
			// The engine gets padding snapped to ResolvedScale, not the raw value.
			get { return Padding.Snap(ResolvedScale); }
		}
	}
}
