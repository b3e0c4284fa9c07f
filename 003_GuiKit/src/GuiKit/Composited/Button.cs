/*
 * A clickable control built on Label that turns pointer and key input into Click callbacks, with
 * optional popup tracking, auto-repeat and drag hand-off. OnPointerEvent records the pressing
 * pointer in mPointerDown and tracks it. While that pointer drags, the pressed state follows
 * whether it is inside Bounds, and OnClick fires on release; Cancel resets the same fields. Popup
 * requests pass through a reentrancy guard and a short debounce before TrackPopup runs. Draggable
 * buttons give the pointer to the nearest IDragContainer superview once movement passes the drag
 * area.
 */
using System;

namespace GuiKit.Composited {
    
    public class Button : Label, IRefreshable {
        private IDrawable mImage;

        public Action Click;
        public Action KeyClick;
        /// <summary>
        /// TickCount of the last TrackPopup call that returned true; it is zero until then.
        /// </summary>
        private uint mLastTrackPopupTime;

        public Func<bool> TrackPopup;
        /// <summary>
        /// Set only while OnTrackPopup runs, so a nested request returns true instead of starting a
        /// second popup.
        /// </summary>
        private bool mTrackingPopup;

        private bool mAutoRepeat;
        private Timer mAutoRepeatTimer;

        /// <summary>
        /// Origin for the drag threshold in StartDrag, set on a primary press and on TapHold.
        /// </summary>
        private Vector mMouseDownPos;

        /// <summary>
        /// Id of the pointer that pressed the button, or -1 when none is down.
        /// </summary>
        private int mPointerDown = -1;
        /// <summary>
        /// Id of a non-mouse pointer that did a TapHold on a Draggable button, or -1; only such a
        /// pointer may start a drag.
        /// </summary>
        private int mPointerHeld = -1;

        private bool mTakesFocusOnClick;
        private bool mDraggable;

        public Button(String caption = "")
            : base(caption) {
            TakesFocus = true;
            TakesFocusOnClick = true;
            Gravity = Gravity.Center;
        }

        public override ControlType GetControlType() {
            return ControlType.Button;
        }

        /// <summary>
        /// DoesNeedRedraw is an extension method, which answers false for a null image.
        /// </summary>
        protected override void OnControlStateChanged(ControlState oldState) {
            if (mImage.DoesNeedRedraw(oldState, ControlState))
                Invalidate();
            base.OnControlStateChanged(oldState);
        }

        public IDrawable Image {
            get { return mImage; }
            set {
                mImage = value;
                Invalidate();
            }
        }

        protected override void OnDraw(DrawingContext ctx) {
            base.OnDraw(ctx);
            ctx.DrawDrawable(mImage, Bounds, ControlState);
        }

        public virtual void OnClick() {
            if (Click != null)
                Click();
        }

        /// <summary>
        /// With no KeyClick handler, keyboard activation falls back to the ordinary Click path.
        /// </summary>
        public virtual void OnKeyClick() {
            if (KeyClick != null)
                KeyClick();
            else
                OnClick();
        }

        public virtual bool OnTrackPopup() {
            if (TrackPopup != null) {
                // Debounce: if the last successful popup was at 1000 and TickCount is now 1200,
                // the difference of 200 is under 300. The method then reports true without calling
                // TrackPopup again.
                if (Timer.TickCount - mLastTrackPopupTime < 300) {
                    return true;
                }
                var ret = TrackPopup();
                if (ret)
                    mLastTrackPopupTime = Timer.TickCount;
                return ret;
            }
            return false;
        }

        private bool TrackPopupInsideProcessPointerEvent() {
            if (mTrackingPopup)
                return true;
            mTrackingPopup = true;

            var ret = OnTrackPopup();

            mTrackingPopup = false;
            return ret;
        }

        public bool AutoRepeat {
            get { return mAutoRepeat; }
            set { mAutoRepeat = value; }
        }

        private void StopTimer() {
            if (mAutoRepeatTimer != null) {
                mAutoRepeatTimer.Dispose();
                mAutoRepeatTimer = null;
            }
        }

        private void StartTimer() {
            // The first tick waits the keyboard repeat delay; OnAutoRepeatTimerTick then switches
            // the period to the repeat interval.
            mAutoRepeatTimer = new Timer(SystemMetrics.KeyboardAutoRepeatDelay, OnAutoRepeatTimerTick);
            mAutoRepeatTimer.Start();
        }

        public bool TakesFocusOnClick {
            get { return mTakesFocusOnClick; }
            set { mTakesFocusOnClick = value; }
        }

        public bool Draggable {
            get { return mDraggable; }
            set { mDraggable = value; }
        }

        public override void DispatchPointerEvent(PointerEvent e, int pointerId, Vector pt) {
            base.DispatchPointerEvent(e, pointerId, pt);
        }

        private bool StartDrag(int pointerId, Vector pt) {
            // A drag starts when either axis moves past DragArea. With DragArea 4, a press at
            // (10,10) and a pointer now at (15,11), X moved 5, so the drag begins.
            if (Math.Abs(pt.X - mMouseDownPos.X) > SystemMetrics.DragArea || Math.Abs(pt.Y - mMouseDownPos.Y) > SystemMetrics.DragArea) {
                ReleasePointer(mPointerDown);
                mPointerDown = -1;
                mPointerHeld = -1;
                StatePressed = false;
                StopTimer();

                // Returns true even when no drag container exists, so the caller still skips the
                // pressed-state update.
                var dragger = SuperviewOfType<IDragContainer>();

                if (dragger != null) {
                    dragger.StartDrag(this, pointerId, pt);
                }
                return true;
            }
            return false;
        }

        protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt) {
            if (StateDisabled) {
                return;
            }
            switch (e) {
                case PointerEvent.AltDown:
                    if (TakesFocus && TakesFocusOnClick) {
                        TakeFocus();
                        EnsureVisible();
                    }
                    break;
                case PointerEvent.PrimaryDown:
                case PointerEvent.PrimaryDouble:
                    // Once a pointer is down, presses from other pointers are ignored until it is
                    // released or cancelled.
                    if (mPointerDown == -1) {
                        if (TakesFocus && TakesFocusOnClick) {
                            TakeFocus();
                            EnsureVisible();
                        }
                        StatePressed = true;
                        mMouseDownPos = pt;

                        //Track popup for mouse but not for touch, as touch has TapHold event
                        if (View.GetPointerKind(pointerId) != PointerKind.Touch && TrackPopupInsideProcessPointerEvent()) {
                            // A popup replaces the click: the pointer is neither recorded nor
                            // tracked, so release does nothing.
                            StatePressed = false;
                            return;
                        }

                        // Auto-repeat clicks at once on press; the release branch skips its own
                        // click when mAutoRepeat is set.
                        if (mAutoRepeat) {
                            OnClick();
                            StartTimer();
                        }

                        mPointerDown = pointerId;
                        TrackPointer(pointerId);
                    }
                    break;
                case PointerEvent.Drag:
                    // Only the mouse pointer that pressed, or a pointer held through TapHold, may
                    // begin a drag.
                    if (Draggable && ((mPointerDown == pointerId && View.GetPointerKind(pointerId) == PointerKind.Mouse) || mPointerHeld == pointerId)) {
                        if (StartDrag(pointerId, pt))
                            return;
                    }
                    if (mPointerDown == pointerId) {
                        // Moving outside Bounds clears the pressed state, so releasing there
                        // produces no click.
                        StatePressed = Bounds.Contains(pt);
                    }
                    break;
                case PointerEvent.PrimaryUp:
                    if (mPointerDown == pointerId) {
                        StopTimer();
                        mPointerDown = -1;
                        mPointerHeld = -1;
                        // The pressed state is read before CancelPointer so the click decision
                        // uses the state at release.
                        var pressed = StatePressed;
                        CancelPointer(pointerId);
                        if (View.GetPointerKind(pointerId) == PointerKind.Touch) {
                            PostedCallback(EnsureVisible);
                        }
                        if (pressed && !mAutoRepeat) {
                            // Touch pointers skip popup tracking on press and get it here on
                            // release, in place of the click.
                            if (View.GetPointerKind(pointerId) == PointerKind.Touch && TrackPopupInsideProcessPointerEvent()) {
                                StatePressed = false;
                                return;
                            }
                            OnClick();
                        }
                        StatePressed = false;
                    }
                    break;
                case PointerEvent.Cancel:
                    if (mPointerDown == pointerId) {
                        StatePressed = false;
                        mPointerDown = -1;
                        mPointerHeld = -1;
                        StopTimer();
                    }
                    break;
                case PointerEvent.TapHold:
                    //When started holding
                    if (View.GetPointerKind(pointerId) != PointerKind.Mouse && mPointerHeld == -1 && Draggable) {
                        mPointerHeld = pointerId;
                        CapturePointer(pointerId);
                        mMouseDownPos = pt;
                    }
                    break;
            }
            // The base handler receives every event except those that return early: disabled
            // state, a popup or a started drag.
            base.OnPointerEvent(e, pointerId, pt);
        }

        protected override void OnKeyEvent(Key key) {
            // Space or Enter press shows the button pressed; if a popup opens, the state is
            // cleared, so the matching release fires no click.
            if (key.EventKind == KeyEventKind.Press && (key.KeyCode == VirtualCode.Space || key.KeyCode == VirtualCode.Enter)) {
                StatePressed = true;
                if (TrackPopupInsideProcessPointerEvent()) {
                    StatePressed = false;
                }
            }
            else if (key.EventKind == KeyEventKind.Release && (key.KeyCode == VirtualCode.Space || key.KeyCode == VirtualCode.Enter) && StatePressed) {
                // A release counts only when the press left the button pressed.
                OnKeyClick();
                StatePressed = false;
            }
            else
                base.OnKeyEvent(key);
        }

        bool IRefreshable.IsVisible() {
            return true;
        }

        void IRefreshable.PerformClick() {
            OnClick();
        }

        private void OnAutoRepeatTimerTick(Timer sender) {
            OnClick();
            // Setting the period on every tick keeps the repeat interval after the first, longer
            // delay.
            mAutoRepeatTimer.Period = SystemMetrics.KeyboardAutoRepeatInterval;
        }
    }
}
