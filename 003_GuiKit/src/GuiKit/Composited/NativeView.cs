using System;
using GuiKit.WinInterop;

namespace GuiKit.Composited
{
	using System;
	using GuiKit.WinInterop;

	/// <summary>
	/// The native visual element is used to embed arbitrary native windows.
	/// </summary>
	public class NativeView : View
	{
		IntPtr nativeWindow;
		public Action<Size> OnInternalResize;
		bool isResizeQueued;
		bool isInResize;
		
		ParkedWindow cropWindow;
		
		public NativeView()
		{
			SetupEvents();
		}
		
		protected override void Dispose(bool disposing)
		{
			FreeEvents(disposing);
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Gets or sets the native window contained within this frame.
		/// </summary>
		/// <value>The native window.</value>
		public IntPtr NativeHandle
		{
			get { return nativeWindow; }
			set {
				var oldWindow = nativeWindow;
				nativeWindow = value;
				OnNativeHandleChanged(oldWindow, nativeWindow);
			}
		}
		
		/// <summary>
		/// Gets or sets the cropped window handle. This property returns the window handle that allows
		/// the native window content to be cropped. The caller needs to bind their own native window
		/// container to this handle. If this property is called, NativeHandle will become invalid.
		/// </summary>
		/// <value>The cropper handle.</value>
		public IntPtr CropperHandle
		{
			get {
				// Reading this releases any embedded window to the parking station first, so from
				// then on the caller's own window must be the crop window's child.
				NativeHandle = IntPtr.Zero;
				return GetCropperHandle();
			}
		}
		
		/// <summary>
		/// Finds the native handle and then updates the clipped bounds. May assist in painting the view after initialization.
		/// </summary>
		public void FindNativeHandle()
		{
			UpdateNativeHandleFromWindowHandle();
		}
		
		/// <summary>
		/// Gets a value indicating whether this <see cref="GuiKit.Composited.NativeView"/> content contains the focus.
		/// </summary>
		/// <value><c>true</c> if do content contains focus; otherwise, <c>false</c>.</value>
		public bool DoesContentContainFocus
		{
			get { return GetDoesContentContainFocus(); }
		}
		
		
		void SetupEvents()
		{
			NotifyOnClippedBoundsChanged = true;
			
			cropWindow = new ParkedWindow();
			// The crop window is the real child of the host; the embedded window sits inside it
			// and gets clipped by its client area.
			cropWindow.Create(GenericWindow.ClassName, (uint)(WS.CLIPCHILDREN | WS.CLIPSIBLINGS | WS.VISIBLE | WS.CHILD | WS.TABSTOP), (uint)WS_EX.CONTROLPARENT);
			
			cropWindow.ExternalWndProc = (uint msg, IntPtr wParam, IntPtr lParam) => {
				switch(msg)
				{
					case (uint)WM.SIZE:
						// Sizes we set ourselves in UpdateClipping are ignored, so only resizes
						// from elsewhere are reported through OnInternalResize.
						if(!isInResize && OnInternalResize != null)
						{
							RECT rect;
							Win32.GetClientRect(cropWindow.Handle, out rect);
							OnInternalResize(new Size(rect.Width, rect.Height));
						}
						break;

					case (uint)WM.PAINT:
						{
							PAINTSTRUCT paint;
							var hdc = Win32.BeginPaint(cropWindow.Handle, out paint);
							RECT rct;
							Win32.GetClientRect(cropWindow.Handle, out rct);
							// Fills any area the embedded window does not cover with the system
							// window colour.
							Win32.FillRect(hdc, ref rct, Win32.GetSysColorBrush(5/*COLOR_WINDOW*/));
							Win32.EndPaint(cropWindow.Handle, ref paint);
						}
						break;
				}
				return cropWindow.WndProc(msg, wParam, lParam);
			};	
		}
		
		void FreeEvents(bool disposing)
		{
			cropWindow.DestroySafe();
		}
		
		IntPtr GetCropperHandle()
		{
			return cropWindow.Handle;
		}
		
		void UpdateNativeHandleFromWindowHandle()
		{
			// Adopts whatever first child window was attached to the crop window from outside,
			// then queues a reposition.
			nativeWindow = Win32.GetWindow(cropWindow.Handle, (uint)GetWindowType.GW_CHILD);
			OnClippedBoundsChanged();
		}
		
		bool GetDoesContentContainFocus()
		{
			var focused = Win32.GetFocus();
			// Focus on the crop window itself does not count; only a window inside it does.
			return Win32.IsChild(cropWindow.Handle, focused) && cropWindow.Handle != focused;
		}
		
		void OnNativeHandleChanged(IntPtr oldWindow, IntPtr newWindow)
		{
			using(DpiContext.ForWindow(cropWindow.Handle))
			{
				// The released window is reparented to the parking station rather than left under
				// the crop window, so it survives while detached.
				if(oldWindow != IntPtr.Zero)
					Win32.SetParent(oldWindow, ParkedWindow.GetParkingStation().Handle);
				if(newWindow != IntPtr.Zero)
				{
					Win32.SetParent(newWindow, cropWindow.Handle);
					OnClippedBoundsChanged();
				}
			}
		}
		
		void UpdateClipping()
		{
			using(DpiContext.ForWindow(cropWindow.Handle))
			{
				// Several bound changes before the posted callback runs collapse into one
				// reposition.
				if(!isResizeQueued)
					return;
				isResizeQueued = false;
				isInResize = true;
				
				// The child is offset by the frame minus the clip, so when the view is partly
				// clipped the visible part lines up while the crop window shows only the clipped
				// area.
				var nativeFrame = GeometryUtils.ToWin32(ToHost(Bounds), WindowScale);
				var nativeClip = GeometryUtils.ToWin32(ToHost(ClippedBounds), WindowScale);
	
				if(nativeWindow != IntPtr.Zero)
					Win32.SetWindowPos(nativeWindow, IntPtr.Zero, nativeFrame.Left - nativeClip.Left, nativeFrame.Top - nativeClip.Top, nativeFrame.Width, nativeFrame.Height, (uint)SWP.NOZORDER);
				Win32.SetWindowPos(cropWindow.Handle, IntPtr.Zero, nativeClip.Left, nativeClip.Top, nativeClip.Width, nativeClip.Height, (uint)SWP.NOZORDER);
				
				isInResize = false;
			}
		}
		
		protected override void OnClippedBoundsChanged()
		{
			base.OnClippedBoundsChanged();
			// Without a host there is no window to position in, so nothing is queued;
			// OnHostChanged queues again once a host arrives.
			if(GetHost() == null)
				return;
			if(!isResizeQueued)
			{
				isResizeQueued = true;
				PostedCallback(UpdateClipping);
			}
		}

		protected override void OnDraw(DrawingContext ctx)
		{
			base.OnDraw(ctx);
		}
		
		internal override void OnHostChanged(IViewHost host)
		{
			// View.SetHost has already set the new host, so GetHost returns it; host is the previous one.
			if(GetHost() != null)
			{
				Win32.SetParent(cropWindow.Handle, GetHost().Handle);
				OnClippedBoundsChanged();
			}
			else if(host != null)
			{
				// This is needed, otherwise some gibberish will happen in the OS (window always focused, etc)
				cropWindow.Park();
 			}
			base.OnHostChanged(host);
		}
		
		public override bool TakeFocus()
		{
			Win32.SetFocus(cropWindow.Handle);
			return true;
		}
		
		public override void OnFocusPresenceChanged()
		{
			if(FocusPresence == Presence.Present)
				Win32.SetFocus(cropWindow.Handle);
			base.OnFocusPresenceChanged();
		}
	
		
		/// <summary>
		/// Creates a native window suitable for the NativeHandle or CropperHandle properties, for the purpose of performing simple tests.
		/// </summary>
		/// <returns>The native window.</returns>
		public static IntPtr CreateNativeHandleForTesting()
		{
			using(DpiContext.SetWindowMode())
				return Win32.CreateWindowEx(0u,
				                     ResourceStrings.kz(65670014),
				                     ResourceStrings.kz(65669963),
				                     0x50032000u,
				            0, 0, 100, 100, ParkedWindow.GetParkingStation().Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		}
	}
}
