namespace GuiKit.Forms
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using GuiKit.WinInterop;

	/// <summary>
	/// A forms view: a layout element that may own a native child window (a control). Every
	/// control of a form is a direct child of the form's window, whatever the view nesting, so
	/// layout rectangles are in the coordinates of the containing Form, in forms units (device
	/// pixels / (WindowScale * FormsScale)).
	/// </summary>
	public abstract partial class View : IWindowContentObject
	{
		const uint WM_SETFONT = 0x0030;
		const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

		/// <summary>
		/// The control's native window, or null for views that only arrange others.
		/// </summary>
		protected ControlWindow handle;
		View parent;
		Font font;
		bool enabled = true;
		bool disposed;
		Rectangle nativeFrame;

		~View()
		{
			Dispose(false);
		}

		public IntPtr Handle
		{
			get { return handle == null ? IntPtr.Zero : handle.Handle; }
		}

		public View Parent
		{
			get { return parent; }
		}

		/// <summary>
		/// The form this view is in (the view itself when it is a form).
		/// </summary>
		public Form Form
		{
			get
			{
				for (var v = this; v != null; v = v.parent)
				{
					var f = v as Form;
					if (f != null)
						return f;
				}
				return null;
			}
		}

		/// <summary>
		/// The form whose window holds this view's native window: the nearest Form above it.
		/// </summary>
		internal Form HostForm
		{
			get { return parent == null ? null : parent.Form; }
		}

		public double WindowScale
		{
			get
			{
				var f = Form;
				if (f != null && f.Window != null)
					return f.Window.WindowScale;
				var h = Handle != IntPtr.Zero ? Handle : (f != null ? f.Handle : IntPtr.Zero);
				return h == IntPtr.Zero ? 1.0 : DpiContext.ScaleForWindow(h);
			}
		}

		/// <summary>
		/// Device pixels per forms unit.
		/// </summary>
		public double PixelScale
		{
			get { return WindowScale * SystemMetrics.FormsScale; }
		}

		public Font Font
		{
			get
			{
				if (font != null)
					return font;
				if (parent != null)
					return parent.Font;
				return SystemMetrics.SystemFont;
			}
			set
			{
				font = value;
				foreach (var v in AllSubViews(true, true))
					v.OnFontChanged();
				OnMeasureChanged();
			}
		}

		protected virtual void OnFontChanged()
		{
			if (handle != null)
				handle.SendMessage(WM_SETFONT, Font.HandleAtScale(PixelScale, true), (IntPtr)1);
		}

		/// <summary>
		/// A disabled view disables the controls of all the views inside it.
		/// </summary>
		public virtual bool Enabled
		{
			get { return enabled; }
			set
			{
				if (enabled == value)
					return;
				enabled = value;
				foreach (var v in AllSubViews(true, true))
					v.UpdateNativeEnabled();
			}
		}

		bool EffectiveEnabled
		{
			get
			{
				for (var v = this; v != null; v = v.parent)
				{
					if (!v.enabled)
						return false;
				}
				return true;
			}
		}

		bool EffectiveVisible
		{
			get
			{
				for (var v = this; v != null; v = v.parent)
				{
					if (!v.Visible)
						return false;
				}
				return true;
			}
		}

		void UpdateNativeEnabled()
		{
			if (handle != null)
				Win32.EnableWindow(handle.Handle, EffectiveEnabled);
		}

		void UpdateNativeVisible()
		{
			if (handle != null)
				Internal.WindowNative.ShowWindow(handle.Handle, EffectiveVisible ? Internal.WindowNative.SW_SHOWNA : Internal.WindowNative.SW_HIDE);
		}

		protected override void OnVisibilityChanged()
		{
			base.OnVisibilityChanged();
			foreach (var v in AllSubViews(true, false))
				v.UpdateNativeVisible();
		}

		#region Native window

		/// <summary>
		/// Creates the control's native window, replacing any earlier one. It waits in the parking
		/// station until the view is in a form.
		/// </summary>
		protected void CreateNative(string className, uint style, uint exStyle)
		{
			if (handle != null)
			{
				handle.DestroySafe();
				handle = null;
			}
			// A class that is not registered (for example a name that did not resolve) gets the
			// toolkit's own window class, so the view still has a working window.
			if (!ClassExists(className))
				className = GenericWindow.ClassName;
			var w = new ControlWindow(this);
			w.Create(className, style, exStyle);
			handle = w;
			var form = HostForm;
			if (form != null && form.Handle != IntPtr.Zero)
				DpiContext.SetParent(w.Handle, form.Handle);
			OnFontChanged();
			UpdateNativeEnabled();
			UpdateNativeVisible();
			if (!nativeFrame.IsEmpty)
				PlaceNative(nativeFrame);
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
		struct WNDCLASSEX
		{
			public int cbSize;
			public uint style;
			public IntPtr lpfnWndProc;
			public int cbClsExtra, cbWndExtra;
			public IntPtr hInstance, hIcon, hCursor, hbrBackground, lpszMenuName, lpszClassName, hIconSm;
		}

		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "GetClassInfoExW")]
		static extern bool GetClassInfoEx(IntPtr hInstance, string className, ref WNDCLASSEX wc);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern IntPtr GetModuleHandle(string name);

		static bool ClassExists(string className)
		{
			if (string.IsNullOrEmpty(className))
				return false;
			var wc = new WNDCLASSEX();
			wc.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WNDCLASSEX));
			return GetClassInfoEx(IntPtr.Zero, className, ref wc) || GetClassInfoEx(GetModuleHandle(null), className, ref wc);
		}

		public IntPtr SendMessage(uint message, IntPtr wParam, IntPtr lParam)
		{
			return handle == null ? IntPtr.Zero : handle.SendMessage(message, wParam, lParam);
		}

		/// <summary>
		/// The control's window procedure; the base passes the message to the control class.
		/// </summary>
		protected virtual IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			return handle == null ? IntPtr.Zero : handle.BaseWndProc(message, wParam, lParam);
		}

		protected virtual void OnKillFocus()
		{
		}

		protected virtual void OnSetFocus()
		{
		}

		public virtual bool TakeFocus()
		{
			if (handle == null)
				return false;
			Win32.SetFocus(handle.Handle);
			return true;
		}

		public bool HasFocus
		{
			get
			{
				var f = Win32.GetFocus();
				return f != IntPtr.Zero && AllEventHandles().Contains(f);
			}
		}

		void PlaceNative(Rectangle r)
		{
			double s = PixelScale;
			int x = (int)Math.Round(r.Left * s), y = (int)Math.Round(r.Top * s);
			int w = (int)Math.Round(r.Right * s) - x, h = (int)Math.Round(r.Bottom * s) - y;
			Win32.SetWindowPos(handle.Handle, IntPtr.Zero, x, y, Math.Max(0, w), Math.Max(0, h), SWP_NOZORDER | SWP_NOACTIVATE);
		}

		internal Rectangle NativeFrame
		{
			get { return nativeFrame; }
		}

		/// <summary>
		/// Moves the native window to the rectangle the layout gave (form coordinates).
		/// </summary>
		protected override void OnLayout(Rectangle newPosition)
		{
			nativeFrame = newPosition;
			if (handle != null)
				PlaceNative(newPosition);
		}

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			return SizeToFit(new Size(parentWidth, parentHeight));
		}

		/// <summary>
		/// The size the view needs, given the space available.
		/// </summary>
		public virtual Size SizeToFit(Size size)
		{
			return Size.Empty;
		}

		protected override double GetOuterPixelScale()
		{
			return PixelScale;
		}

		public override void OnMeasureChanged()
		{
			var f = Form;
			if (f != null)
				f.InvalidateLayout();
		}

		public override void OnLayoutChanged()
		{
			var f = Form;
			if (f != null)
				f.InvalidateLayout();
		}

		protected virtual void OnScaleChanged()
		{
			OnFontChanged();
		}

		internal void NotifyScaleChanged()
		{
			OnScaleChanged();
		}

		internal virtual char GetMnemonic()
		{
			return '\0';
		}

		#endregion

		#region Children

		protected virtual IEnumerable<View> GetSubViews()
		{
			return EmptySubViews();
		}

		internal IEnumerable<View> Descendants(bool includeSelf, bool includeForms)
		{
			return AllSubViews(includeSelf, includeForms);
		}

		/// <summary>
		/// Every view inside this one, depth first.
		/// </summary>
		public IEnumerable<View> AllSubViews()
		{
			return AllSubViews(false, true);
		}

		/// <summary>
		/// Called by a container when a child joins it: the child's controls move into the window
		/// of the form this container is in.
		/// </summary>
		internal virtual void AttachChild(View child)
		{
			if (child.parent != null && child.parent != this)
				child.parent.DetachChild(child);
			child.parent = this;
			var form = Form;
			if (form != null && form.Handle != IntPtr.Zero)
				form.AdoptNativeWindows(child);
			foreach (var v in child.AllSubViews(true, true))
			{
				v.UpdateNativeEnabled();
				if (v.font == null)
					v.OnFontChanged();
			}
			foreach (var v in child.AllSubViews(true, false))
				v.UpdateNativeVisible();
		}

		internal virtual void DetachChild(View child)
		{
			if (child.parent != this)
				return;
			child.parent = null;
			foreach (var v in child.AllSubViews(true, false))
				v.Park();
		}

		/// <summary>
		/// Moves this view's native window to the parking station.
		/// </summary>
		internal void Park()
		{
			if (handle != null && handle.Handle != IntPtr.Zero)
				handle.Park();
		}

		/// <summary>
		/// The views whose native windows live directly in the given form's window: this view and
		/// its descendants, stopping at nested forms (which move as one window).
		/// </summary>
		internal IEnumerable<View> NativeViews()
		{
			return AllSubViews(true, false);
		}

		#endregion

		IWindowClient IWindowContentObject.CreateWindowClient()
		{
			var f = this as Form;
			return f ?? new Form(this);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;
			disposed = true;
			if (disposing)
			{
				foreach (var v in GetSubViews().ToList())
					v.Dispose();
			}
			if (handle != null)
			{
				handle.DestroySafe();
				if (disposing)
					handle = null;
			}
		}

		/// <summary>
		/// The native window of a control; messages go to the view's WndProc.
		/// </summary>
		protected internal sealed class ControlWindow : ParkedWindow
		{
			readonly WeakReference<View> owner;

			public ControlWindow(View owner)
			{
				this.owner = new WeakReference<View>(owner);
			}

			public override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				View v;
				if (owner.TryGetTarget(out v))
				{
					if (message == 0x0007 /* WM_SETFOCUS */)
					{
						var f = v.Form;
						if (f != null)
							f.LastFocusedView = v;
						v.OnSetFocus();
					}
					else if (message == 0x0008 /* WM_KILLFOCUS */)
						v.OnKillFocus();
					return v.WndProc(message, wParam, lParam);
				}
				return base.WndProc(message, wParam, lParam);
			}

			public IntPtr BaseWndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				return base.WndProc(message, wParam, lParam);
			}
		}
	}
}
