using System;
using GuiKit.Generic;

namespace GuiKit.Internal
{
	/// <summary>
	/// Paints a GenericClient's window. The client hands WM_PAINT to its renderer.
	/// </summary>
	public abstract class ClientRenderer : IDisposable
	{
		/// <summary>
		/// The client this renderer paints; set when it is assigned to GenericClient.Renderer.
		/// </summary>
		public GenericClient Client { get; internal set; }

		/// <summary>
		/// Handles WM_PAINT, BeginPaint to EndPaint.
		/// </summary>
		protected internal abstract void Paint(IntPtr hWnd);

		/// <summary>
		/// Whether a rectangle (client units) needs drawing in the paint under way; always true
		/// outside a paint.
		/// </summary>
		public virtual bool IsRectDirty(Rectangle rect)
		{
			return true;
		}

		protected internal virtual void OnSizeChanged()
		{
		}

		public virtual void Dispose()
		{
		}
	}
}
