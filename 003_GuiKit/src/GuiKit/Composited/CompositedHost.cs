/*
 * Hosts a tree of View objects inside a native client window, drawing them through a Skia renderer
 * or an OpenGL drawing context, and routes keyboard, pointer, wheel, context-menu, drag-and-drop
 * and UI Automation requests into that tree. Every pointer event first updates per-pointer touch
 * state (hold timers, drag detection, the touch overlay), then goes either to a hit-tested view or
 * to the views on that pointer's capture stack. Focus lives in m_focusView while the host is
 * focused and is parked in m_leakyFocusView otherwise, so it can be restored later. Layout is
 * deferred: InvalidateLayout posts WM_NEEDSLAYOUT once, and FlushLayout runs when that message
 * arrives and before each paint. Tooltips come from a dwell timer started on mouse-over events and
 * a second timer that hides them.
 */
namespace GuiKit.Composited
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Windows.Automation.Provider;
	using GuiKit.DataTransfer;
	using GuiKit.Generic;
	using GuiKit.Internal;
	using GuiKit.OpenGL;
	using GuiKit.Windows;
	using GuiKit.WinInterop;
	using SkiaSharp;
	
	public partial class CompositedHost : GenericClient, IOpenGLClientRendererSite, ISkiaClientRendererSite, IViewHost, IDropHandler, Win32.IDropTarget
	{
		/// <summary>
		/// Backed by a static field, so the value is shared by every host instance rather than set
		/// per window.
		/// </summary>
		public static bool HighlightRedraws
		{
			get
			{
				return m_highlightRedraws;
			}
			set
			{
				m_highlightRedraws = value;
			}
		}
		
		/// <summary>
		/// The root view is assigned through the RootView property so its content scale is applied;
		/// if there is no window yet, SetHost and the frame are deferred to OnAttachWindow. The
		/// host registers itself as DropHandler so drags reach the IDropHandler members below.
		/// </summary>
		public CompositedHost(View rootView = null)
			: base()
		{
			this.Renderer = new SkiaClientRenderer(this);
			this.UpdateFocusWithWindow = true;
			
			UpdateInstructionSet();
			if (rootView != null)
				this.RootView = rootView;
			
			this.DropHandler = this;
		}
		
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		
		public virtual void OnPaint(DrawingContext ctx)
		{
			// Layout is flushed first so frames are current before any view draws.
			FlushLayout();
			if (m_rootView != null)
			{
				using (RenderContext context = new RenderContext(ctx, m_rootView.Frame))
				{
					// Only regions the host reports dirty are redrawn on this path, unlike
					// OnRender.
					context.IsRectDirty = IsRectDirty;
					context.RenderView(m_rootView, RenderContext.RenderPass.Normal);
				}
			}
		}
		
		void IOpenGLClientRendererSite.OnHandleRender()
		{
			// The render is bracketed by the pre- and post-paint hooks, so OpenGL frames get the
			// same cycle notifications as ordinary paints.
			this.OnPrePaintCycle();
			this.OnRender();
			this.OnPostPaintCycle();
		}
		
		public virtual void OnRender()
		{
			FlushLayout();
			if (m_rootView != null)
			{
				// The GL context is reset to the current size and scale each frame, and every rect
				// counts as dirty because the whole frame is redrawn.
				m_context.Reset(this.Size, this.WindowScale);
				using (RenderContext context = new RenderContext(m_context, m_rootView.Frame))
				{
					context.IsRectDirty = (rect => true);
					context.RenderView(m_rootView, RenderContext.RenderPass.Normal);
				}
				m_context.Flush();
			}
		}
		
		/// <summary>
		/// m_context exists only between this call and OnWillDestroyOpenGLContext; OnRender draws
		/// into it.
		/// </summary>
		public virtual void OnDidCreateOpenGLContext()
		{
			m_context = new OpenGLDrawingContext();
		}
		
		public virtual void OnWillDestroyOpenGLContext()
		{
			if (m_context != null)
			{
				m_context.Dispose();
				m_context = null;
			}
		}
		
		protected override void OnWindowWillHide()
		{
			base.OnWindowWillHide();
			
			// Hiding the window also hides and disposes any touch overlay, which is a separate
			// window and would otherwise stay on screen.
			if (m_captionControl != null)
			{
				m_captionControl.Hide();
				m_captionControl.Dispose();
				m_captionControl = null;
			}
		}
		
		public View RootView
		{
			get
			{
				return m_rootView;
			}
			set
			{
				// Content scale is applied before the equality check, so reassigning the current
				// root view still refreshes its scale.
				if (value != null)
					value.ContentScale = SystemMetrics.CompositedScale;
				
				if (m_rootView == value)
					return;
				
				// The old root is detached only when a window exists, because SetHost(this) is
				// only called while one is attached.
				if (m_rootView != null && this.Window != null)
					m_rootView.SetHost(null);
				
				m_rootView = value;
				
				if (m_rootView != null)
				{
					if (this.Window != null)
					{
						m_rootView.SetHost(this);
						m_rootView.Frame = new Rectangle(Vector.Zero, this.Size);
						m_rootView.Invalidate();
					}
				}
				else
					Invalidate();
			}
		}
		
		protected override void OnSizeChanged()
		{
			if (m_rootView != null)
			{
				// The root view always fills the host, anchored at the origin.
				m_rootView.Frame = new Rectangle(Vector.Zero, this.Size);
				Invalidate();
			}
			base.OnSizeChanged();
		}
		
		protected override void OnWindowDidChangeScale()
		{
			// A window scale change is forwarded to OnScaleChanged so the root view recomputes its
			// scale before the base class reacts.
			OnScaleChanged();
			base.OnWindowDidChangeScale();
		}
		
		protected override void OnScaleChanged()
		{
			if (m_rootView != null)
				m_rootView.RecomputeScale();
			
			base.OnScaleChanged();
		}
		
		protected override void OnAttachWindow()
		{
			// Deferred hosting for a root view assigned before the window existed: attach it, size
			// it to the host and request a redraw.
			if (m_rootView != null)
			{
				m_rootView.SetHost(this);
				m_rootView.Frame = new Rectangle(Vector.Zero, this.Size);
				m_rootView.Invalidate();
			}
			base.OnAttachWindow();
		}
		
		protected override void OnDetachWindow()
		{
			if (m_rootView != null)
			{
				// Detaching clears the root view's host link and dismisses any tooltip before the
				// base class detaches.
				m_rootView.SetHost(null);
			}
			HideTooltip();
			base.OnDetachWindow();
		}
		
		/// <summary>
		/// When true, losing window focus saves and clears the focused view and regaining it
		/// restores that view; when false, focus is restored only the first time the host gains
		/// focus.
		/// </summary>
		public bool UpdateFocusWithWindow
		{
			get
			{
				return m_focusWithWindow;
			}
			set
			{
				m_focusWithWindow = value;
			}
		}
		
		protected override Size OnGetMinSize()
		{
			// Unbounded constraints give the root view's natural size; GetMinSize below measures
			// with zero constraints instead. Without a root view both report 100 by 100.
			if (m_rootView != null)
				return m_rootView.Measure(Double.MaxValue, Double.MaxValue);
			return new Size(100, 100);
		}
		
		protected override void OnSetFocus()
		{
			if (this.UpdateFocusWithWindow || !m_isFocused)
			{
				// m_isFocused is set before SetFocus because SetFocus applies a view only while
				// the host is focused (or in a popup); otherwise it would just park the view in
				// m_leakyFocusView again.
				m_isFocused = true;
				
				this.SetFocus(m_leakyFocusView);
				m_leakyFocusView = null;
			}
			base.OnSetFocus();
		}
		
		protected override void OnKillFocus()
		{
			if (this.UpdateFocusWithWindow)
			{
				// The current focus is saved first, and SetFocus(null) runs while m_isFocused is
				// still true so focus presence is actually cleared on the old view.
				m_leakyFocusView = m_focusView;
				this.SetFocus(null);
				m_isFocused = false;
				ClearTooltip();
			}
			base.OnKillFocus();
		}
		
		protected override void OnSetCursor(Vector point)
		{
			// A view that has captured the mouse decides the cursor even when the pointer is
			// outside it; with no view under the point the cursor falls back to an arrow.
			View view = this.MouseCapturedView;
			if (view == null && m_rootView != null)
				view = m_rootView.HitTest(PointerKind.Mouse, point, true);
			if (view != null)
				view.OnSetCursor(view.FromHost(point));
			else
				Cursor.Kind = CursorKind.Arrow;
		}
		
		/// <summary>
		/// Returning true consumes the key before any view sees it; it runs after key-down has
		/// already hidden the tooltip.
		/// </summary>
		public Func<Key, bool> KeyboardFilter;
		
		protected override void OnKeyEvent(Key key)
		{
			if (key.EventKind == KeyEventKind.Down)
				HideTooltip();
			
			if (this.KeyboardFilter != null && this.KeyboardFilter(key))
				return;
			
			if (m_rootView == null)
				return;
			
			// Keys go to the focused view, or to the root view when nothing has focus.
			View target = m_focusView ?? m_rootView;
			target.DispatchKeyEvent(key);
		}
		
		protected override void OnMouseLeave()
		{
			HideTooltip();
			// Presence moves from the last hovered view to nothing, and m_overView is cleared so
			// the next hover starts fresh.
			PresenceUpdater.UpdatePresence(null, m_overView);
			m_overView = null;
			base.OnMouseLeave();
		}
		
		/// <summary>
		/// When set, OnPointerEvent drops hover (Over) events and treats every pointer as id 1;
		/// OnCancelPointer maps ids to 1 the same way.
		/// </summary>
		public bool FakeTouch
		{
			get
			{
				return m_faketouch;
			}
			set
			{
				m_faketouch = value;
			}
		}
		
		protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
		{
			if (FakeTouch)
			{
				if (e == PointerEvent.Over)
					return;
				pointerId = 1;
			}
			
			// Touch state is updated before dispatch so hold timers, drag flags and the overlay
			// reflect this event; MaybeStartLongTapHold relies on this state later.
			UpdatePointerEventInfo(e, pointerId, pt);
			
			View newMouseOverView;
			// Id 0x10000000 is the one MouseCapturedView reads; this branch tracks hover presence
			// and hides tooltips on presses. Every other id goes through double-click conversion
			// instead.
			if (pointerId == 0x10000000)
			{
				newMouseOverView = this.MouseCapturedView;
				
				if (newMouseOverView == null && m_rootView != null)
					newMouseOverView = m_rootView.HitTest(PointerKind.Mouse, pt, true);
				
				PresenceUpdater.UpdatePresence(newMouseOverView, m_overView);
				m_overView = newMouseOverView;
				
				switch (e)
				{
				case PointerEvent.PrimaryDown:
				case PointerEvent.AltDown:
				case PointerEvent.PrimaryDouble:
				case PointerEvent.AltDouble:
				{
					HideTooltip();
					break;
				}
				}
			}
			else
			{
				MaybeConvertToDoubleClick(ref e, pointerId, pt);
			}
			
			switch (e)
			{
			case PointerEvent.PrimaryDown:
			case PointerEvent.PrimaryDouble:
			case PointerEvent.AltDown:
			case PointerEvent.AltDouble:
			{
				// Presses are always hit-tested and go to the single view under the point,
				// ignoring any capture stack; the view-local point is recorded per pointer.
				View view = m_rootView.HitTest(View.GetPointerKind(pointerId), pt, true);
				
				if (view != null)
				{
					Vector point = view.FromHost(pt);
					m_pointerPositions[pointerId] = point;
					view.DispatchPointerEvent(e, pointerId, point);
				}
				break;
			}
			
			case PointerEvent.Over:
			case PointerEvent.Drag:
			case PointerEvent.TapHold:
			case PointerEvent.DragHold:
			{
				List<View> captureStack;
				if (!m_pointerCaptures.TryGetValue(pointerId, out captureStack) || captureStack.Count == 0)
				{
					
					// With no capture, the event bubbles from the hit view up through every
					// superview, each receiving the point in its own coordinates.
					for (View view = (m_rootView != null) ? m_rootView.HitTest(View.GetPointerKind(pointerId), pt, true) : null; view != null; view = view.Superview)
					{
						Vector point = view.FromHost(pt);
						m_pointerPositions[pointerId] = point;
						view.DispatchPointerEvent(e, pointerId, point);
					}
				}
				else
				{
					// Under capture, hover is reported as Drag so capturing views see continuous
					// movement.
					if (e == PointerEvent.Over)
						e = PointerEvent.Drag;
					PrivateDispatchCaptureEvent(e, pointerId, pt);
				}
				break;
			}
			
			case PointerEvent.LongTap:
			{
				List<View> captureStack;
				if (!m_pointerCaptures.TryGetValue(pointerId, out captureStack) || captureStack.Count == 0)
				{
					// Without capture a long tap goes only to the hit view and does not bubble.
					View target = m_rootView.HitTest(View.GetPointerKind(pointerId), pt, true);
					if (target != null)
					{
						Vector point = target.FromHost(pt);
						m_pointerPositions[pointerId] = point;
						target.DispatchPointerEvent(e, pointerId, point);
					}
				}
				else
				{
					if (e == PointerEvent.Over)
						e = PointerEvent.Drag;
					PrivateDispatchCaptureEvent(e, pointerId, pt);
				}
				break;
			}
			
			case PointerEvent.Cancel:
				// Captured views get the Cancel, then the capture bookkeeping is dropped directly
				// without the extra per-view Cancel that OnCancelPointer would send.
				PrivateDispatchCaptureEvent(e, pointerId, pt);
				m_pointerCaptures.Remove(pointerId);
				m_pointerCaptured.Remove(pointerId);
				break;
			
			case PointerEvent.PrimaryUp:
			case PointerEvent.AltUp:
				// Captured views receive the release first; OnCancelPointer then sends Cancel to
				// each view still on the stack and clears the overlay and touch state for this
				// pointer.
				PrivateDispatchCaptureEvent(e, pointerId, pt);
				OnCancelPointer(pointerId);
				m_pointerCaptured.Remove(pointerId);
				break;
			}
			
			// Tooltips follow mouse hover only without capture; under capture Over has already
			// been rewritten to Drag, so this test fails anyway.
			if (pointerId == 0x10000000 && e == PointerEvent.Over && this.MouseCapturedView == null)
				MaybeShowTooltip(pt);
		}
		
		protected override void OnContextMenu(PointerKind pointerKind, System.Nullable<Vector> pt)
		{
			// A null point means the menu was not requested at a pointer position, so it goes to
			// the focused view with PointerKind.None and no point.
			if (pt == null)
			{
				if (m_focusView != null)
					m_focusView.OnContextMenu(PointerKind.None, m_focusView, null);
			}
			else
			{
				if (m_rootView != null)
				{
					View target = m_rootView.HitTest(PointerKind.Mouse, pt.Value, true);
					if (target != null)
						target.OnContextMenu(PointerKind.Mouse, target, target.FromHost(pt.Value));
				}
			}
		}
		
		protected override void OnCancelAllPointers()
		{
			// The keys are copied first because OnCancelPointer removes entries from
			// m_pointerCaptures while this loop runs.
			foreach (int pointerId in m_pointerCaptures.Keys.ToArray())
				OnCancelPointer(pointerId);
			
			m_pointerCaptured.Clear();
		}
		
		protected override void OnCancelPointer(int pointerId)
		{
			if (FakeTouch)
				pointerId = 1;
			
			List<View> captureStack;
			if (m_pointerCaptures.TryGetValue(pointerId, out captureStack))
			{
				// Views are removed before they get Cancel, so any reentrant capture call from a
				// handler sees the shrunken stack. Index 0 holds the newest tracker, so this walks
				// from the oldest to the newest.
				for (int i = captureStack.Count - 1; i >= 0; --i)
				{
					View view = captureStack[i];
					captureStack.RemoveAt(i);
					view.DoPointerEvent(PointerEvent.Cancel, pointerId, Vector.Zero);
				}
				// Resets the index an in-progress PrivateDispatchCaptureEvent loop reads.
				m_captureStackPos = 0;
			}
			
			if (m_captionControl != null && m_captionControl.pointerId == pointerId)
			{
				m_captionControl.Dispose();
				m_captionControl = null;
			}
			
			TouchState state;
			if (m_captions.TryGetValue(pointerId, out state))
			{
				state.StopTimer();
				m_captions.Remove(pointerId);
			}
			
			m_pointerCaptures.Remove(pointerId);
			m_pointerCaptured.Remove(pointerId);
		}
		
		protected override void OnWheelEvent(Vector point, Vector wheel)
		{
			HideTooltip();
			
			View captured = this.MouseCapturedView;
			View target = captured;
			if (target == null && m_rootView != null)
				target = m_rootView.HitTest(PointerKind.Mouse, point, true);
			
			if (target != null)
				target.OnWheel(target.FromHost(point), wheel);
		}
		
		public override object GetContentObject()
		{
			return this.RootView;
		}
		
		public Size GetPreferredSize()
		{
			return this.GetMinSize();
		}
		
		public Size GetMinSize()
		{
			if (m_rootView != null)
				return m_rootView.Measure(0, 0);
			return new Size(100, 100);
		}
		
		///  Composited pointer management
		
		public View MouseCapturedView
		{
			get
			{
				// After CapturePointer the mouse's stack holds exactly the capturing view, so its
				// first entry is the captor.
				if (m_pointerCaptured.Contains(0x10000000))
					return m_pointerCaptures[0x10000000].FirstOrDefault();
				return null;
			}
		}
		
		public bool IsPointerCaptured(int pointerId, View view)
		{
			if (!m_pointerCaptured.Contains(pointerId))
				return false;
			
			List<View> captureStack;
			if (!m_pointerCaptures.TryGetValue(pointerId, out captureStack))
				return false;
			// True only when the pointer is captured and the stack holds just this view.
			return captureStack.Count == 1 && (captureStack[0] == view);
		}
		
		public void CapturePointer(int pointerId, View view)
		{
			HideTooltip();
			// A second capture of a pointer that is already captured is ignored, even for a
			// different view.
			if (m_pointerCaptured.Contains(pointerId))
				return;
			
			List<View> captureStack;
			if (m_pointerCaptures.TryGetValue(pointerId, out captureStack))
			{
				// Every other tracker is removed and sent Cancel. m_captureStackPos is pulled back
				// for each removal at or below it so a dispatch loop in progress stays aligned:
				// with stack [A,B,C] and dispatch at B (pos 1) capturing, removing C leaves pos 1,
				// removing A makes it 0, leaving [B] at pos 0.
				for (int i = captureStack.Count - 1; i >= 0; --i)
				{
					if (captureStack[i] != view)
					{
						View otherView = captureStack[i];
						captureStack.RemoveAt(i);
						otherView.DoPointerEvent(PointerEvent.Cancel, pointerId, Vector.Zero);
						
						if (m_captureStackPos >= i)
							m_captureStackPos--;
					}
				}
				
				if (captureStack.Count == 0)
				{
					m_pointerCaptures.Remove(pointerId);
					m_captureStackPos = 0;
				}
			}
			
			// TrackPointer must run before the pointer is marked captured, since it refuses
			// captured pointers.
			TrackPointer(pointerId, view);
			m_pointerCaptured.Add(pointerId);
		}
		
		public void ReleasePointer(int pointerId, View view)
		{
			// The exclusive flag is cleared whether or not the view was actually on the stack.
			m_pointerCaptured.Remove(pointerId);
			
			List<View> captureStack;
			if (m_pointerCaptures.TryGetValue(pointerId, out captureStack))
			{
				if (captureStack.Contains(view))
				{
					captureStack.Remove(view);
					view.DoPointerEvent(PointerEvent.Cancel, pointerId, Vector.Zero);
				}
				
				if (captureStack.Count == 0)
				{
					m_pointerCaptures.Remove(pointerId);
					m_captureStackPos = 0;
				}
			}
		}
		
		public void CancelPointer(int pointerId)
		{
			OnCancelPointer(pointerId);
		}
		
		/// <summary>
		/// Adds a view as a non-exclusive listener for the pointer. New views go to the front,
		/// duplicates are not added twice, and the result is false only when the pointer is
		/// captured.
		/// </summary>
		public bool TrackPointer(int pointerId, View view)
		{
			if (m_pointerCaptured.Contains(pointerId))
				return false;
			
			List<View> captureStack;
			if (!m_pointerCaptures.TryGetValue(pointerId, out captureStack))
			{
				captureStack = new List<View>();
				m_pointerCaptures.Add(pointerId, captureStack);
			}
			
			if (!captureStack.Contains(view))
				captureStack.Insert(0, view);
			
			return true;
		}
		
		private void PrivateDispatchCaptureEvent(PointerEvent e, int pointerId, Vector pt)
		{
			List<View> captureStack;
			if (!m_pointerCaptures.TryGetValue(pointerId, out captureStack) || captureStack.Count == 0)
				return;
		
			// The index is a field rather than a local so CapturePointer and OnCancelPointer can
			// adjust it while handlers run; Count is re-read each pass because handlers may shrink
			// the stack.
			m_captureStackPos = 0;
			
			while (m_captureStackPos < captureStack.Count)
			{
				View view = captureStack[m_captureStackPos];
				Vector point = view.FromHost(pt);
				
				m_pointerPositions[pointerId] = point;
				
				view.DispatchPointerEvent(e, pointerId, point);
				m_captureStackPos++;
			}
		}
		
		private void MaybeConvertToDoubleClick(ref PointerEvent e, int pointerId, Vector pt)
		{
			if (e == PointerEvent.PrimaryUp)
			{
				// A release marks every pending tap from this pointer as released, making it
				// eligible to pair with the next press.
				for (int i = 0; i < m_possibleDoubleClicks.Count; ++i)
					if (m_possibleDoubleClicks[i].pointerId == pointerId)
						m_possibleDoubleClicks[i].released = true;
				return;
			}
			
			if (e != PointerEvent.PrimaryDown)
				return;
			
			// Subtracting TickCount values gives elapsed milliseconds; taps older than
			// DoubleClickTime are discarded.
			int curTime = Environment.TickCount;
			for (int i = m_possibleDoubleClicks.Count - 1; i >= 0; --i)
				if (curTime - m_possibleDoubleClicks[i].timestamp > SystemMetrics.DoubleClickTime)
					m_possibleDoubleClicks.RemoveAt(i);
			
			// The newest released tap within twice DoubleClickArea on both axes turns this press
			// into PrimaryDouble, with any pointer id accepted. If DoubleClickArea were 4, a press
			// 7 units away on X converts and one 8 units away does not.
			for (int i = m_possibleDoubleClicks.Count - 1; i >= 0; --i)
			{
				PendingTap tap = m_possibleDoubleClicks[i];
				if (tap.released && Math.Abs(tap.position.X - pt.X) < SystemMetrics.DoubleClickArea*2 && Math.Abs(tap.position.Y - pt.Y) < SystemMetrics.DoubleClickArea*2)
				{
					e = PointerEvent.PrimaryDouble;
					m_possibleDoubleClicks.RemoveAt(i);
					break;
				}
			}
			
			// Only presses that stayed single are remembered as candidates for the next double
			// click.
			if (e == PointerEvent.PrimaryDown)
				m_possibleDoubleClicks.Add(new PendingTap { pointerId = pointerId, position = pt, released = false, timestamp = curTime});
		}
		
		private void MaybeStartLongTapHold(TouchState state)
		{
			// Runs from the hold timer. The flag and stopped timer keep it from firing again until
			// a drag restarts the timer.
			state.longTapFired = true;
			state.holdTimer.Stop();
			// The synthetic hold event goes through the full OnPointerEvent dispatch at the
			// pointer's current position.
			OnPointerEvent(state.dragged ? PointerEvent.DragHold : PointerEvent.TapHold, state.pointerId, state.currentPosition);
			// The visual overlay appears only for touch pointers that have not dragged, and only
			// if the view under the original press allows long-tap feedback; any previous overlay
			// is disposed first.
			if (!state.dragged && View.GetPointerKind(state.pointerId) == PointerKind.Touch)
			{
				View queryTarget = m_rootView.HitTest(View.GetPointerKind(state.pointerId), state.downPosition, true);
				if (queryTarget != null && !queryTarget.ShouldSuppressLongTapEvents())
				{
					if (m_captionControl != null)
					{
						m_captionControl.Dispose();
						m_captionControl = null;
					}
					m_captionControl = new TouchOverlay(SystemMetrics.ScreenNativeToNormalized(ToScreenNative(state.currentPosition)), state.pointerId);
				}
			}
		}
		
		private void UpdatePointerEventInfo(PointerEvent e, int pointerId, Vector pt)
		{
			TouchState state;
			m_captions.TryGetValue(pointerId, out state);
			
			switch (e)
			{
			case PointerEvent.PrimaryDown:
			case PointerEvent.PrimaryDouble:
			{
				// State is created once per pointer on its first press, with a hold timer of
				// 1.0/2.0 that calls MaybeStartLongTapHold.
				if (state == null)
				{
					state = new TouchState();
					state.pointerId = pointerId;
					state.downPosition = pt;
					state.currentPosition = pt;
					state.holdTimer = new Timer(1.0 / 2.0, t => MaybeStartLongTapHold(state));
					state.holdTimer.Start();
					
					m_captions.Add(pointerId, state);
				}
				if (e == PointerEvent.PrimaryDouble)
					state.dragged = true;
				break;
			}
			
			case PointerEvent.Over:
			case PointerEvent.Drag:
			{
				if (state != null)
				{
					// Moving at least the drag distance on either axis from downPosition counts as
					// a drag. Touch uses TouchDragArea and mouse uses DragArea.
					double dragArea = (View.GetPointerKind(pointerId) == PointerKind.Mouse) ? SystemMetrics.DragArea : SystemMetrics.TouchDragArea;
					if (Math.Abs(state.downPosition.X - pt.X) >= dragArea || Math.Abs(state.downPosition.Y - pt.Y) >= dragArea)
					{
						if (m_captionControl != null)
							if (m_captionControl.pointerId == pointerId)
							{
								m_captionControl.Dispose();
								m_captionControl = null;
							}
						
						// downPosition moves to the current point and the hold timer restarts, so
						// a pause after dragging can fire DragHold. With a drag area of 10, a
						// press at (0,0) then (10,3) is a drag, and a later (15,3) is measured
						// from (10,3) and is not.
						state.dragged = true;
						state.holdTimer.Stop();
						state.holdTimer.Start();
						state.downPosition = pt;
						state.longTapFired = false;
					}
				}
				if (state != null)
					state.currentPosition = pt;
				break;
			}
			
			case PointerEvent.PrimaryUp:
			{
				if (state != null)
				{
					bool hasShownControl = false;
					if (m_captionControl != null && m_captionControl.pointerId == pointerId)
					{
						hasShownControl = true;
						m_captionControl.Dispose();
						m_captionControl = null;
					}
					
					state.StopTimer();
					m_captions.Remove(state.pointerId);
					// A long tap is delivered only when the overlay was shown for this pointer,
					// the hold fired and no drag happened. CancelPointer empties the capture stack
					// here, so the PrimaryUp dispatched afterwards reaches no captured view, and
					// LongTap is handed to PostedCallback instead of being dispatched inline.
					if (hasShownControl && state.longTapFired && !state.dragged)
					{
						this.CancelPointer(state.pointerId);
						PostedCallback.Invoke(() => OnPointerEvent(PointerEvent.LongTap, state.pointerId, state.currentPosition));
					}
				}
				break;
			}
			
			case PointerEvent.Cancel:
			{
				if (state != null)
				{
					if (m_captionControl != null && m_captionControl.pointerId == pointerId)
					{
						m_captionControl.Dispose();
						m_captionControl = null;
					}
					
					state.StopTimer();
					m_captions.Remove(state.pointerId);
				}
				break;
			}
			}
		}
		
		private void FlushLayout()
		{
			// The flag is cleared before layout runs so a layout pass that invalidates again posts
			// a fresh WM_NEEDSLAYOUT.
			m_needsLayout = false;
			if (m_rootView != null)
				m_rootView.LayoutSubviewsIfNeeded();
		}
		
		public void InvalidateLayout(View view)
		{
			// Calls made before the next flush are coalesced into one posted message.
			if (m_needsLayout)
				return;
			
			m_needsLayout = true;
			RequestLayout();
		}
		
		public void ViewDetaching(View view)
		{
			// A detaching view that held mouse presence hands it to its superview.
			if (view.MousePresence != Presence.None)
				PresenceUpdater.UpdatePresence(view.Superview, m_overView);
			
			// Focus inside the removed subtree moves to the nearest focusable superview; the
			// parked m_leakyFocusView is redirected the same way.
			if (view == m_focusView || view.IsSuperviewOf(m_focusView))
				this.SetFocus(view.FocusableSuperview);
			
			if (view.FocusPresence != Presence.None)
				PresenceUpdater.UpdateFocusPresence(null, m_focusView);
			
			if (m_leakyFocusView != null)
			{
				if (view == m_leakyFocusView || view.IsSuperviewOf(m_leakyFocusView))
					m_leakyFocusView = view.FocusableSuperview;
			}
			
			// Handle removed views capturing pointers
			List<Tuple<int, View>> releases = null;
			// Captures by the view or its descendants are collected first and released afterwards,
			// because ReleasePointer changes the lists being enumerated.
			foreach (var kvp in m_pointerCaptures)
			{
				foreach (View capView in kvp.Value)
				{
					if (view.IsSuperviewOrSame(capView))
					{
						if (releases == null)
							releases = new List<Tuple<int, View>>();
						
						releases.Add(new Tuple<int, View>(kvp.Key, capView));
					}
				}
			}
			
			if (releases != null)
				foreach (Tuple<int, View> expired in releases)
					ReleasePointer(expired.Item1, expired.Item2);
		}
		
		public void SetFocus(View view)
		{
			// Focus is applied only while the host is focused or its window is a popup; otherwise
			// the view is parked in m_leakyFocusView for OnSetFocus to restore.
			if (m_isFocused || (this.Window is IPopup))
			{
				// Handles SetFocus being called again while the focus is being changed.
				
				if (m_pendingFocusView != null)
					m_pendingFocusView = view;
				else
				{
					m_pendingFocusView = view;
					// A presence handler that calls SetFocus during this loop only updates
					// m_pendingFocusView, and the loop applies it next. For example, moving A to B
					// whose handler requests C gives oldFocus B and focus C on the second pass.
					while (m_pendingFocusView != m_focusView)
					{
						View oldFocus = m_focusView;
						m_focusView = m_pendingFocusView;
						PresenceUpdater.UpdateFocusPresence(m_focusView, oldFocus);
					}
					m_pendingFocusView = null;
				}
			}
			else
				m_leakyFocusView = view;
		}
		
		public View GetFocus()
		{
			// GetFocus reports nothing while the host lacks keyboard focus; GetLastFocus returns
			// the stored view regardless.
			if (!this.HasFocus)
				return null;
			return m_focusView;
		}
		
		public View GetLastFocus()
		{
			return m_focusView;
		}
		
		public Window ContainingWindow
		{
			get
			{
				return this.Window;
			}
		}
		
		public void UpdateDropFormats(string[] formats, bool register)
		{
			// Formats are reference-counted: register adds one, unregister subtracts one, and a
			// format leaves the table when its count reaches zero. Two registrations of one format
			// and one unregistration leave it registered.
			if (m_dropFormats == null)
				m_dropFormats = new Dictionary<string, int>();
			
			for (int ii = 0; ii < formats.Length; ++ii)
			{
				int count = 0;
				m_dropFormats.TryGetValue(formats[ii], out count);
				count += register ? 1 : -1;
				if (count != 0)
					m_dropFormats[formats[ii]] = count;
				else
					m_dropFormats.Remove(formats[ii]);
			}
			
			// The whole remaining key set is passed on every call, not just the formats that
			// changed.
			RegisterDropableFormats(m_dropFormats.Keys.ToArray());
		}
		
		public void RegisterForOnClippedBoundsChanged(View view, bool register)
		{
			if (register)
			{
				// The list may hold the same view more than once; Remove drops one entry, and an
				// empty list is reset to null so FireClippedBoundsChange returns early.
				if (m_clippedBoundsViewList == null)
					m_clippedBoundsViewList = new List<View>();
				m_clippedBoundsViewList.Add(view);
			}
			else
			{
				if (m_clippedBoundsViewList == null)
					return;
				
				m_clippedBoundsViewList.Remove(view);
				if (m_clippedBoundsViewList.Count == 0)
					m_clippedBoundsViewList = null;
			}
		}
		
		public void FireClippedBoundsChange(View superview)
		{
			if (m_clippedBoundsViewList == null)
				return;
			
			foreach (View view in m_clippedBoundsViewList)
			{
				// Views registered for clipped-bounds changes that lie under the given superview
				// are notified.
				if (superview.IsSuperviewOf(view))
				{
					view.RaiseClippedBoundsChanged();
				}
			}
		}
		
		///  Tooltip management
		private void ClearTooltip()
		{
			// Stops both timers without touching the popup; HideTooltip also hides it.
			if (m_tooltipDwellTimer != null)
			{
				m_tooltipDwellTimer.Dispose();
				m_tooltipDwellTimer = null;
			}
			if (m_tooltipTimer != null)
			{
				m_tooltipTimer.Dispose();
				m_tooltipTimer = null;
			}
		}
		
		public void HideTooltip()
		{
			ClearTooltip();
			if (this.TooltipPopup != null)
				this.TooltipPopup.Hide();
			m_tooltipIsVisible = false;
		}
		
		public void ShowTooltip()
		{
			if (m_tooltipIsVisible)
				return;
			
			// Skipped while the tooltip is visible or while any popup window is current.
			if (PopupWindow.Current != null)
				return;
			
			// The hit test passes false as its last argument, unlike pointer dispatch, and the
			// walk climbs superviews until one supplies tooltip info.
			View view = (m_rootView != null) ? m_rootView.HitTest(PointerKind.Mouse, m_tooltipShowPoint, false) : null;
			TooltipInfo tooltip = null;
			for (; view != null; view = view.Superview)
			{
				tooltip = view.GetTooltipInfo();
				if (tooltip != null)
					break;
			}
			
			if (tooltip == null)
				return;
			
			this.TooltipPopup.Present(view, tooltip);
			m_tooltipIsVisible = true;
			// A second timer of 5 hides the tooltip again through TooltipShow_TimerOut.
			m_tooltipTimer = new Timer(5, TooltipShow_TimerOut);
			m_tooltipTimer.Start();
		}
		
		/// <summary>
		/// When null, MaybeShowTooltip does nothing, so no tooltips are shown.
		/// </summary>
		public ITooltipPopup TooltipPopup;
		
		private void MaybeShowTooltip(Vector pt)
		{
			if (this.TooltipPopup == null)
				return;
			
			if (!this.HasFocus)
				return;
			
			if (!m_tooltipIsVisible)
			{
				// Repeated hover at the exact last position does not restart the dwell; any
				// movement does, and the tooltip later opens at the newest point.
				if (m_lastPointerPosH.X == pt.X && m_lastPointerPosH.Y == pt.Y)
					return;
				
				StartTooltipDwellTimer();
				m_tooltipShowPoint = pt;
			}
			else
			{
				// Tooltip is visible
				if (Math.Abs(pt.X - m_tooltipShowPoint.X) > 10 || Math.Abs(pt.Y - m_tooltipShowPoint.Y) > 10)
				{
					this.HideTooltip();
				}
			}
			
			// Keep track of this to determine position jitter
			m_lastPointerPosH = pt;
		}
		
		
		private void StartTooltipDwellTimer()
		{
			ClearTooltip();
			// Dwell of 0.5 before ShowTooltip; clearing first ensures only one dwell timer runs.
			m_tooltipDwellTimer = new Timer(0.5, TooltipDwell_TimerOut);
			m_tooltipDwellTimer.Start();
		}

		
		/// IDropHandler implementation
		DragAction IDropHandler.OnDragEnter(IDragOperation a)
		{
			// Enter is treated as an over, because the host tracks which view-level handler is
			// active itself.
			return ((IDropHandler)this).OnDragOver(a);
		}
		
		DragAction IDropHandler.OnDragOver(IDragOperation a)
		{
			if (m_rootView == null)
			{
				return DragAction.None;
			}
			
			// The search bubbles up from the view under the point. The active handler gets
			// OnDragOver, and a different handler gets OnDragEnter and replaces it only if it
			// accepts. A refusal moves the search to the next superview; if nothing accepts, the
			// active handler is kept.
			for (View view = m_rootView.HitTest(PointerKind.Mouse, a.Point, true); view != null; view = view.Superview)
			{
				IDropHandler dropHandler = view.FindDropHandler(a.DataBundle);
				if (dropHandler != null)
				{
					DragAction defaultAction;
					if (m_activeDropHandler == dropHandler)
					{
						defaultAction = dropHandler.OnDragOver(a);
						if (defaultAction != DragAction.None)
						{
							return defaultAction;
						}
					}
					else
					{
						defaultAction = dropHandler.OnDragEnter(a);
						if (defaultAction != DragAction.None)
						{
							if (m_activeDropHandler != null)
							{
								m_activeDropHandler.OnDragLeave();
							}
							m_activeDropHandler = dropHandler;
							return defaultAction;
						}
					}
				}
			}
			return DragAction.None;
		}
		
		void IDropHandler.OnDragLeave()
		{
			if (m_activeDropHandler != null)
			{
				m_activeDropHandler.OnDragLeave();
				m_activeDropHandler = null;
			}
		}
		
		bool IDropHandler.OnDrop(IDragOperation a)
		{
			bool result;
			if (m_activeDropHandler != null)
			{
				// The active handler is cleared even if its OnDrop throws; with none active the
				// drop reports false.
				try
				{
					result = m_activeDropHandler.OnDrop(a);
				}
				finally
				{
					m_activeDropHandler = null;
				}
			}
			else
			{
				return false;
			}
			return result;
		}

		///  Helper functions
		
		private void UpdateInstructionSet()
		{
			// Sets the native window text on the host's handle.
			Win32.SetWindowText(this.Handle, "Hello Client");
		}
		
		private void RegisterDropableFormats(string[] formats)
		{
		}
		
		private const uint WM_GETOBJECT = 0x003D;
		private const int UiaRootObjectId = -25;
		
		protected override IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
		{
			switch (message)
			{
			case WM_GETOBJECT:
				// For the UIA root object id, the host's automation provider is returned; every
				// other message still reaches the base procedure.
				if ((int)lParam.ToInt64() == UiaRootObjectId)
					return AutomationInteropProvider.ReturnRawElementProvider(this.Handle, wParam, lParam, this.AutomationPeer);
				break;
			
			// The posted layout request is handled here, and the message still passes to the base
			// procedure.
			case WM_NEEDSLAYOUT:
				FlushLayout();
				break;
			}
			return base.WndProc(hWnd, message, wParam, lParam);
		}
		
		public const uint WM_NEEDSLAYOUT = 0x591;
		
		private void RequestLayout()
		{
			// Posting defers layout to the message loop, batching all invalidations made before it
			// is processed.
			Win32.PostMessage(this.Handle, WM_NEEDSLAYOUT, IntPtr.Zero, IntPtr.Zero);
		}
		
		public IRawElementProviderFragmentRoot AutomationPeer
		{
			get
			{
				// Created on first request and reused afterwards.
				if (m_automationPeer == null)
					m_automationPeer = new AutomationRootProvider(this);
				return m_automationPeer;
			}
		}
		
		void IViewHost.ScheduleRepaint()
		{
			this.Redraw();
		}
		
		void IViewHost.ScheduleLayout()
		{
			// Maps the view tree's layout request to Update rather than to InvalidateLayout.
			this.Update();
		}
		
		void IViewHost.InvalidateRect(Rectangle rect)
		{
			this.InvalidateRect(rect);
		}
		
		Vector IViewHost.ToScreen(Vector point)
		{
			// Views convert through native screen coordinates.
			return this.ToScreenNative(point);
		}
		
		Vector IViewHost.ToClient(Vector point)
		{
			return this.FromScreenNative(point);
		}
		
		private void TooltipShow_TimerOut(Timer obj)
		{
			ClearTooltip();
			this.HideTooltip();
		}
		
		private void TooltipDwell_TimerOut(Timer obj)
		{
			ClearTooltip();
			this.ShowTooltip();
		}
		
		private static bool m_highlightRedraws;
		private OpenGLDrawingContext m_context;
		private View m_rootView;
		private View m_overView;
		private View m_focusView;
		private View m_leakyFocusView;
		private bool m_isFocused;
		private bool m_focusWithWindow;
		private bool m_faketouch;
		private TouchOverlay m_captionControl;
		private bool m_needsLayout;
		private View m_pendingFocusView;
		private Dictionary<string, int> m_dropFormats;
		private List<View> m_clippedBoundsViewList;
		private bool m_tooltipIsVisible;
		private Timer m_tooltipDwellTimer;
		private Timer m_tooltipTimer;
		private Vector m_lastPointerPosH;
		private Vector m_tooltipShowPoint;
		private IDropHandler m_activeDropHandler;
		private AutomationRootProvider m_automationPeer;
		/// <summary>
		/// Starts at -1 and is reset to 0 by any dispatch, cancel or emptied stack.
		/// </summary>
		private int m_captureStackPos = -1;
		/// <summary>
		/// Per-pointer capture stacks; index 0 is the most recently added tracker and receives
		/// capture dispatches first.
		/// </summary>
		private Dictionary<int, List<View>> m_pointerCaptures = new Dictionary<int, List<View>>();
		/// <summary>
		/// Pointer ids held exclusively by one view via CapturePointer.
		/// </summary>
		private HashSet<int> m_pointerCaptured = new HashSet<int>();
		private Dictionary<int, Vector> m_pointerPositions = new Dictionary<int, Vector>();
		private List<PendingTap> m_possibleDoubleClicks = new List<PendingTap>();
		private Dictionary<int, TouchState> m_captions = new Dictionary<int, TouchState>();
		
		[ComVisible(true)]
		private sealed class AutomationRootProvider : IRawElementProviderFragmentRoot, IRawElementProviderFragment, IRawElementProviderSimple
		{
			public AutomationRootProvider(CompositedHost host)
			{
				this.host = host;
			}
			
			ProviderOptions IRawElementProviderSimple.ProviderOptions
			{
				get
				{
					// A server-side provider using COM threading.
					return ProviderOptions.ServerSideProvider | ProviderOptions.UseComThreading;
				}
			}
			
			IRawElementProviderSimple IRawElementProviderSimple.HostRawElementProvider
			{
				get
				{
					return AutomationInteropProvider.HostProviderFromHandle(host.Handle);
				}
			}
			
			object IRawElementProviderSimple.GetPropertyValue(int propertyId)
			{
				// Reports no keyboard focus and no other property values of its own.
				if (propertyId == System.Windows.Automation.AutomationElement.HasKeyboardFocusProperty.Id)
				{
					return false;
				}
				
				return null;
			}
			
			object IRawElementProviderSimple.GetPatternProvider(int patternId)
			{
				return null;
			}
			
			int[] IRawElementProviderFragment.GetRuntimeId()
			{
				return null;
			}
			
			IRawElementProviderFragment IRawElementProviderFragment.Navigate(NavigateDirection direction)
			{
				if (this.host.m_rootView == null)
					return null;
				
				// The host fragment exposes only the root view's peer as both first and last
				// child; other directions yield nothing.
				if (direction == NavigateDirection.FirstChild || direction == NavigateDirection.LastChild)
					return this.host.m_rootView.AutomationPeer;
				
				return null;
			}
			
			void IRawElementProviderFragment.SetFocus()
			{
				Win32.SetFocus(host.Handle);
			}
			
			System.Windows.Rect IRawElementProviderFragment.BoundingRectangle
			{
				get
				{
					// The client rectangle is moved into screen coordinates via its top-left
					// corner.
					Win32.RECT winRect;
					Win32.GetClientRect(host.Handle, out winRect);
					Win32.POINT winPoint = new Win32.POINT(winRect.Left, winRect.Top);
					Win32.ClientToScreen(host.Handle, ref winPoint);
					return new System.Windows.Rect(winPoint.X, winPoint.Y, winRect.Width, winRect.Height);
				}
			}
			
			IRawElementProviderFragmentRoot IRawElementProviderFragment.FragmentRoot
			{
				get
				{
					return this;
				}
			}
			
			IRawElementProviderSimple[] IRawElementProviderFragment.GetEmbeddedFragmentRoots()
			{
				return null;
			}
			
			IRawElementProviderFragment IRawElementProviderFragmentRoot.ElementProviderFromPoint(double x, double y)
			{
				Win32.POINT winPoint = new Win32.POINT((int)x, (int)y);
				Win32.ScreenToClient(host.Handle, ref winPoint);
				
				// Screen pixels become client pixels and are then scaled into host coordinates
				// before hit testing.
				Vector hostPoint = GeometryUtils.FromWin32(winPoint, host.WindowScale);
				View target = host.m_rootView.HitTest(PointerKind.Mouse, hostPoint, true);
				if (target == null)
					return null;
				// A view without a peer defers to its automation superview, climbing only once.
				if (target.AutomationPeer == null)
				{
					target = target.AutomationSuperview;
					if (target == null)
						return null;
				}
				return target.AutomationPeer;
			}
			
			IRawElementProviderFragment IRawElementProviderFragmentRoot.GetFocus()
			{
				// Uses the stored focus directly, whether or not the host currently has keyboard
				// focus.
				View target = host.m_focusView;
				if (target == null)
					return null;
				if (target.AutomationPeer == null)
					target = target.AutomationSuperview;
				if (target == null)
					return null;
				return target.AutomationPeer;
			}

			private CompositedHost host;
			
		}
		
		/// <summary>
		/// A press awaiting a possible second press; timestamp is a TickCount value.
		/// </summary>
		private sealed class PendingTap
		{
			public int timestamp;
			public Vector position;
			public int pointerId;
			public bool released;
		}
		
		/// <summary>
		/// Per-pointer hold and drag tracking kept between press and release.
		/// </summary>
		private sealed class TouchState
		{
			public int pointerId;
			public Vector downPosition;
			public Vector currentPosition;
			public Timer holdTimer;
			public bool dragged;
			public bool longTapFired;
			
			public void StopTimer()
			{
				if (holdTimer != null)
				{
					holdTimer.Dispose();
					holdTimer = null;
				}
			}
		}
		
		private sealed class TouchOverlay : OverlayWindow
		{
			public int pointerId;
			
			public TouchOverlay(Vector position, int pointerId)
			{
				// The overlay is a 100 by 100 normalized square centred on the given point.
				this.FrameNormalized = new Rectangle(position.X - 50, position.Y - 50, 100, 100);
				Show();
				this.pointerId = pointerId;
			}
			
			protected override void OnPaint(DrawingContext ctx)
			{
				// With a 100-wide client area the radius is 48 and the centre (48,48), so the
				// circle spans 0 to 96; a faint fill is drawn first and a stronger outline over
				// it.
				float radius = (float)(this.ClientSize.Width / 2 - 2);
				ctx.Canvas.DrawCircle(radius, radius, radius, new SKPaint { Style = SKPaintStyle.Fill, Color = SkiaExtensions.ToSK(Color.Gray.WithAlpha(0.2f)), IsAntialias = false });
				ctx.Canvas.DrawCircle(radius, radius, radius, new SKPaint { Style = SKPaintStyle.Stroke, Color = SkiaExtensions.ToSK(Color.Gray.WithAlpha(0.4f)), StrokeWidth = 1.5f, IsAntialias = true });
			}
		}
	}
}
