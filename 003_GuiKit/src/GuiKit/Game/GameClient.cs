/*
 * Hosts one GameView at a time and forwards drawing, key and pointer input to it, doing nothing
 * while no view is set.
 */
using GuiKit.OpenGL;

namespace GuiKit.Game
{
	public class GameClient : OpenGLDrawingClient
	{
		GameView view;

		public GameClient()
		{
			KeepOpenGLContextCurrent = true;
		}

		public GameView CurrentView
		{
			get { return view; }
			// The old view is detached before the new one is attached.
			set
			{
				if (view != null)
					view.OnDetach(this);
				view = value;
				if (view != null)
					view.OnAttach(this);
			}
		}

		protected override void OnDraw(DrawingContext ctx)
		{
			if (view != null)
				view.RenderFrame(ctx);
		}

		protected override void OnKeyEvent(Key key)
		{
			if (view != null)
				view.HandleKey(key);
		}

		protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
		{
			if (view != null)
				view.HandlePointer(e, pointerId, pt);
		}
	}
}
