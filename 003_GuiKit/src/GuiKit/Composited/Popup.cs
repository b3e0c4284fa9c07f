using System;
namespace GuiKit.Composited
{
	/// <summary>
	/// Presents a view as part of a popup. Handles reflow issues between windows.
	/// </summary>
	public class Popup : PopupWindow
	{
		Rectangle anchorRectNative;
		WeakReference<Window> anchorWindow;
		Gravity anchorEdge;
		bool showPointer;
		Size contentSize;
		PopupBackgroundView backgroundView;
		FrameLayout internalContentLayout;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="GuiKit.Composited.Popup"/> class.
		/// </summary>
		public Popup()
		{
			backgroundView = new PopupBackgroundView();
			internalContentLayout = new FrameLayout();
			internalContentLayout.ShouldClip = true;
			backgroundView.SubViews.Add(internalContentLayout);
			Client = new CompositedHost(backgroundView);
			ShowPointer = true;
		}
		
		/// <summary>
		/// Gets or sets the content view.
		/// </summary>
		/// <value>The content view.</value>
		public View ContentView
		{
			get { return internalContentLayout.ContentView; }
			set { internalContentLayout.ContentView = value; }
		}
		
		/// <summary>
		/// Gets the background view.
		/// </summary>
		/// <value>The background view.</value>
		public PopupBackgroundView BackgroundView
		{
			get { return backgroundView; }
		}

		/// <summary>
		/// Gets or sets the anchor rectangle to which this popup belongs.
		/// </summary>
		/// <value>The anchor rect.</value>
		public Rectangle AnchorRectNative
		{
			get { return anchorRectNative; }
			set { anchorRectNative = value;	}
		}

		/// <summary>
		/// Gets or sets the anchor window to which this popup belongs.
		/// </summary>
		/// <value>The anchor window.</value>
		public Window AnchorWindow
		{
			get {
				if(anchorWindow == null)
					return null;
				Window window = null;
				anchorWindow.TryGetTarget(out window);
				return window;
			}
			set {
				if(value != null)
					anchorWindow = new WeakReference<Window>(value);
				else
					anchorWindow = null;
			}
		}

		/// <summary>
		/// Gets or sets the anchor edge of the anchor rect to which this popup belongs.
		/// </summary>
		/// <value>The anchor edge.</value>
		public Gravity AnchorEdge
		{
			get { return anchorEdge; }
			set { anchorEdge = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="GuiKit.Composited.Popup"/> displays a pointer.
		/// </summary>
		/// <value><c>true</c> if show pointer; otherwise, <c>false</c>.</value>
		public bool ShowPointer
		{
			get { return showPointer; }
			set { showPointer = value; }
		}

		/// <summary>
		/// Gets or sets the size of the content.
		/// </summary>
		/// <value>The size of the content.</value>
		public Size ContentSize
		{
			get { return contentSize; }
			set { contentSize = value; }
		}
		
		/// <summary>
		/// Gets or sets the scale applied to the content.
		/// </summary>
		/// <value>The content scale.</value>
		public double ContentScale
		{
			get { return internalContentLayout.ContentScale; }
			set { internalContentLayout.ContentScale = value; }
		}
		
		/// <summary>
		/// Sets the anchor info from a view.
		/// </summary>
		/// <param name="view">View.</param>
		/// <param name="edge">Edge.</param>
		public void Anchor(View view, Gravity edge)
		{
			AnchorWindow = view.ContainingWindow;
			// Needs a view with a superview; the frame is converted through the superview into
			// native screen coordinates.
			AnchorRectNative = view.Superview.ToScreenNative(view.Frame);
			AnchorEdge = edge;
			ContentScale = view.ContentScale;
		}

		protected override void InitializeSize()
		{
			// An empty content size means the content is measured without limits; a size set
			// beforehand is kept.
			if(ContentSize == Size.Empty && ContentView != null)
				ContentSize = ContentView.Measure(double.MaxValue, double.MaxValue);
			using(DpiContext.ForWindow(this))
			{
				// Content size is multiplied by the content scale so the native frame matches the
				// scaled content.
				FrameNative = backgroundView.PlaceNative(ContentSize * internalContentLayout.ContentScale, AnchorWindow, AnchorRectNative, AnchorEdge, ShowPointer);
			}
			base.InitializeSize();
		}
		
		protected override Rectangle GetEatMouseRectNative()
		{
			// Mouse input over the anchor rect is eaten, so the click that would toggle the anchor
			// does not reach it while the popup is open.
			return AnchorRectNative;
		}
	}
}
