/*
 * Keeps one content view scrolled by a vertical and a horizontal Scrollbar, holding the content
 * view's ContentOffset equal to the negated scrollbar positions. Scrollbar callbacks, ScrollTo,
 * EnsureVisible, OnWheel, auto-scroll ticks and fling animations set positions, and UpdateScroll
 * writes them into the offset and raises Scrolled; in the other direction, OnSubViewBoundsChanged
 * reads offsets changed on the content view back into the bars. The updatingLayout flag blocks
 * that read-back while this class writes the offset or frame itself. UpdateContentViewSize runs on
 * frame, scale and content-size changes: it decides which bars are needed, sizes the content view
 * and places the bars. Touch drags on content are tracked with edge resistance and released into
 * per-axis OverscrollAnimation flings, and BeginScrolling/EndScrolling bracket each gesture
 * through isScrollingFlag.
 */
using System;
using System.Linq;

namespace GuiKit.Composited
{
    public class ScrollView : View
    {
        /// <summary>
        /// True only while this class writes the content view's offset or frame, so
        /// OnSubViewBoundsChanged skips reading positions back from a change it caused.
        /// </summary>
        bool updatingLayout;
        /// <summary>
        /// Last content scale seen; OnSubViewBoundsChanged compares against it to detect a scale
        /// change, which stops any gesture and reruns layout.
        /// </summary>
        double oldContentScale;
        /// <summary>
        /// View that started auto-scroll; trackAutoScroll replays drag events to it in its own
        /// coordinates.
        /// </summary>
        View buddyView;
        /// <summary>
        /// True while trackAutoScroll is registered with AnimationTimer, so DoAutoScroll registers
        /// it only once.
        /// </summary>
        bool bFollowingPointer;
        /// <summary>
        /// True only while trackAutoScroll re-dispatches a drag, so a DoAutoScroll call reached
        /// from that dispatch returns without changing state.
        /// </summary>
        bool bFollowingStarted;
        int followingPointerId;
        Vector followingPointerPos;
        Rectangle followingAlertZone;

        /// <summary>
        /// Fed pointer positions in resolved-scale units while a touch is tracked; its velocities
        /// seed the fling animations on release.
        /// </summary>
        VelocityCalculator velocityCalculator = new VelocityCalculator();

        /// <summary>
        /// One animation per axis, null when none runs; checkFinishedScrolling ends the scroll only
        /// when both are null.
        /// </summary>
        OverscrollAnimation overscrollAnimationX, overscrollAnimationY;

        /// <summary>
        /// Id of the touch being tracked for content dragging, or -1 when none.
        /// </summary>
        int trackingPointer = -1;
        /// <summary>
        /// Pointer position at press, in this view's coordinates, and the content offset at that
        /// moment; drags compute the offset from these rather than adding up increments.
        /// </summary>
        Vector trackingPointerStart;
        Vector trackingContentOffset;

        public Action Scrolled;

        public ScrollView()
        {
            // Field initializers have already created both bars. The content view is added first,
            // so the bars come after it in SubViews, and both bars route position changes and
            // start/end callbacks here.
            Background = Color.White;
            SubViews.Add(contentView = new View());
            SubViews.Add(vscrollbar);
            SubViews.Add(hscrollbar);
            vscrollbar.PositionChanged = onScroll;
            hscrollbar.PositionChanged = onScroll;
            vscrollbar.OnScrollStart = onScrollStart;
            vscrollbar.OnScrollEnd = onScrollEnd;
            hscrollbar.OnScrollStart = onScrollStart;
            hscrollbar.OnScrollEnd = onScrollEnd;
        }

        Scrollbar vscrollbar = new Scrollbar(Orientation.Vertical);
        Scrollbar hscrollbar = new Scrollbar(Orientation.Horizontal);

        public Scrollbar VerticalScrollBar { get { return vscrollbar; } }
        public Scrollbar HorizontalScrollBar { get { return hscrollbar; } }

        private void UpdateScroll()
        {
            UpdateViewFromScroll();
            OnScrolled();
        }

        /// <summary>
        /// Offset is the negated position, e.g. a vertical position of 120 gives offset Y -120.
        /// </summary>
        private void UpdateViewFromScroll()
        {
            updatingLayout = true;
            contentView.ContentOffset = new Vector(
                                            -hscrollbar.Position,
                                            -vscrollbar.Position);
            updatingLayout = false;
        }

        /// <summary>
        /// The offset is written before relayout; UpdateContentViewSize itself ends with
        /// UpdateScroll once range and page size have changed.
        /// </summary>
        protected override void OnSubViewContentSizeChanged(View subview)
        {
            UpdateViewFromScroll();
            UpdateContentViewSize();

            base.OnSubViewContentSizeChanged(subview);
        }

        Size TotalContentSize
        {
            get { return (contentView.TotalContentSize * contentView.ContentScale); }
        }

        /// <summary>
        /// Offsets are negated positions, so each axis is negated, clamped by its bar and negated
        /// back; an axis whose bar is hidden is forced to 0. Example: Range 1000, PageSize 400,
        /// pt.Y -700 gives position 700, clamped to 600, returned as -600.
        /// </summary>
        public Vector ConstrainContentOffset(Vector pt)
        {
            if (!hscrollbar.Visible)
                pt.X = 0;
            if (!vscrollbar.Visible)
                pt.Y = 0;

            return new Vector(-hscrollbar.ConstrainPosition(-pt.X), 
                              -vscrollbar.ConstrainPosition(-pt.Y));
        }

        /// <summary>
        /// Handles only content-view changes not made by this class; the read-back goes through the
        /// Position setter, which clamps unless the bar has Overscroll set.
        /// </summary>
        protected override void OnSubViewBoundsChanged(View subview)
        {
            if (updatingLayout || subview != contentView)
                return;

            ReadScrollFromView();

            if (oldContentScale != contentView.ContentScale)
            {
                oldContentScale = contentView.ContentScale;
                stopScrolling();
                UpdateContentViewSize();
            }
        }

        View contentView;

        /// <summary>
        /// A null value is replaced with an empty View. The new view is inserted at index 0, ahead
        /// of the bars, and its scale is recorded before layout so later scale changes are
        /// detected.
        /// </summary>
        public View ContentView
        {
            get
            {
                return contentView;
            }
            set
            {
                contentView.RemoveFromSuperview();
                if (value == null)
                    value = new View();
                contentView = value;
                SubViews.Insert(0, contentView);
                oldContentScale = contentView.ContentScale;
                UpdateContentViewSize();
                UpdateViewFromScroll();
            }
        }

        /// <summary>
        /// Returns how far to move the visible span [alertStart, alertEnd] so the object span
        /// shows; negative moves toward the start, and spans under 1 unit return 0. Example with
        /// span 0–100: object 90–130 overhangs by 30 and 90-30 stays at or after 0, so the result
        /// is 30; object 50–250 would start before 0 after a 150 shift, so the result is 50, which
        /// aligns its start instead.
        /// </summary>
        static double calcShift(double alertStart, double alertEnd, double objStart, double objEnd)
        {
            if (alertEnd - alertStart < 1)
                return 0;

            if (objStart < alertStart)
            {
                return (objStart - alertStart);
            }

            if (objEnd > alertEnd)
            {
                var delta = objEnd - alertEnd;
                if ((objStart - delta) < alertStart)
                {
                    return (objStart - alertStart);
                }

                return (delta);
            }

            return 0;
        }

        /// <summary>
        /// Runs each animation tick. Each needed axis moves by a third of the pointer's distance
        /// beyond the alert zone, e.g. zone Top 20 and pointer Y 5 moves the vertical position by
        /// -5 per tick. Only if a position actually changed is the content updated and a Drag event
        /// replayed to buddyView, so it sees the pointer move relative to the scrolled content.
        /// </summary>
        void trackAutoScroll()
        {
            var curHPos = hscrollbar.Position;
            var curVPos = vscrollbar.Position;

            if (vscrollbar.Required)
            {
                if (followingPointerPos.Y < followingAlertZone.Top)
                    vscrollbar.Position += (followingPointerPos.Y - followingAlertZone.Top) / 3;
                else if (followingPointerPos.Y >= followingAlertZone.Bottom)
                    vscrollbar.Position += (followingPointerPos.Y - followingAlertZone.Bottom) / 3;
            }

            if (hscrollbar.Required)
            {
                if (followingPointerPos.X < followingAlertZone.Left)
                    hscrollbar.Position += (followingPointerPos.X - followingAlertZone.Left) / 3;
                else if (followingPointerPos.X >= followingAlertZone.Right)
                    hscrollbar.Position += (followingPointerPos.X - followingAlertZone.Right) / 3;
            }

            if ((curHPos != hscrollbar.Position) || (curVPos != vscrollbar.Position))
            {
                UpdateScroll();
                bFollowingStarted = true;
                var pt = ConvertCoordsTo(buddyView, followingPointerPos);
                buddyView.DispatchPointerEvent(PointerEvent.Drag, followingPointerId, pt);
                bFollowingStarted = false;
            }
        }

        /// <summary>
        /// The alert zone is this view's bounds inset by the drag area, which uses the larger touch
        /// metric for touch pointers. A point inside the zone ends auto-scroll; otherwise the
        /// latest pointer state is stored for trackAutoScroll.
        /// </summary>
        public void DoAutoScroll(View view, int pointerId, Vector pt)
        {
            if (bFollowingStarted)
                return;

            var ptPos = view.ConvertCoordsTo(this, pt);
            var resist = GetPointerKind(pointerId) == PointerKind.Touch ? SystemMetrics.TouchDragArea : SystemMetrics.DragArea;

            followingAlertZone = Bounds.Inflate(-resist, -resist);
            if (followingAlertZone.Contains(ptPos))
            {
                FinishAutoScroll();
                return;
            }

            buddyView = view;
            followingPointerId = pointerId;
            followingPointerPos = ptPos;
            if (bFollowingPointer)
                return;

            bFollowingPointer = true;
            AnimationTimer.Register(trackAutoScroll);
        }

        public void FinishAutoScroll()
        {
            if (!bFollowingPointer)
                return;

            buddyView = null;
            bFollowingPointer = false;
            AnimationTimer.Revoke(trackAutoScroll);
        }

        /// <summary>
        /// The Position setter does not fire PositionChanged, so UpdateScroll is called explicitly;
        /// positions clamp unless overscroll is on.
        /// </summary>
        public void ScrollTo(double x, double y)
        {
            hscrollbar.Position = x;
            vscrollbar.Position = y;
            UpdateScroll();
        }

        /// <summary>
        /// Clamps each axis of the content offset to between -MaxPosition and 0.
        /// </summary>
        public void ConstrainScrollPosition()
        {
            var of = contentView.ContentOffset;

            if (of.Y > 0)
                of.Y = 0;
            else if (of.Y < -vscrollbar.MaxPosition)
                of.Y = -vscrollbar.MaxPosition;

            if (of.X > 0)
                of.X = 0;
            else if (of.X < -hscrollbar.MaxPosition)
                of.X = -hscrollbar.MaxPosition;

            contentView.ContentOffset = of;
        }

        public void EnsureVisible(Rectangle r, double topBottomMargin = 0, double leftRightMargin = 0)
        {
            if (contentView == null) return;

            // Don't apply changes while we're tracking
            if (trackingPointer != -1)
                return;

            // Work out our visible area
            var area = contentView.Bounds;
            // Margins shrink the area the rectangle must fit into; when the shrunken area has no
            // width or height nothing is scrolled.
            var visibleArea = area.Inflate(-leftRightMargin, -topBottomMargin);

            if (visibleArea.Height <= 0 || visibleArea.Width <= 0)
                return;

            // Work out changes to visible area
            double horizOffset = calcShift(visibleArea.Left, visibleArea.Right, r.Left, r.Right);
            double vertOffset = calcShift(visibleArea.Top, visibleArea.Bottom, r.Top, r.Bottom);

            if (horizOffset != 0 || vertOffset != 0)
            {
                // The shifts from calcShift are in the same units as the positions and go through
                // the clamping Position setter.
                hscrollbar.Position = hscrollbar.Position + horizOffset;
                vscrollbar.Position = vscrollbar.Position + vertOffset;
                UpdateScroll();
            }
        }

        public void EnsureChildVisible(View view)
        {
            // Converts the child's bounds into content-view coordinates, which EnsureVisible
            // compares with the content view's Bounds.
            var rcArea = view.ConvertCoordsTo(contentView, view.Bounds);
            EnsureVisible(rcArea, 0, 0);
        }

        public override void OnWheel(Vector pt, Vector delta)
        {
            // Each wheel unit moves 70 units divided by the pixel scale, e.g. delta Y -1 at pixel
            // scale 2 lowers offset Y by 35 and raises the vertical position by 35.
            var cp = (contentView.ContentOffset + (delta * 70 / contentView.PixelScale));
            hscrollbar.Position = -cp.X;
            vscrollbar.Position = -cp.Y;
            // Cancels any running fling and clears overscroll before the new positions are pushed
            // to the content.
            stopScrolling();

            UpdateScroll();
        }

        public ScrollbarAppearance VerticalScrollbarAppearance
        {
            get
            {
                return vscrollbar.Appearance;
            }
            set
            {
                vscrollbar.Appearance = value;
                // A new appearance can change the bar thickness, so layout is redone through
                // OnFrameChanged.
                OnFrameChanged();
            }
        }

        public ScrollbarAppearance HorizontalScrollbarAppearance
        {
            get
            {
                return hscrollbar.Appearance;
            }
            set
            {
                hscrollbar.Appearance = value;
                OnFrameChanged();
            }
        }

        /// <summary>
        /// Uses a half-unit tolerance so rounding alone does not require a scrollbar, e.g. 100.4
        /// against 100 is not greater.
        /// </summary>
        private bool GreaterThan(double l0 , double l1)
        {
            return l0 - l1 > 0.5;
        }

        /// <summary>
        /// Works in content units, so bar thicknesses are divided by the content scale. A needed
        /// bar reduces the room across it, and the horizontal check runs again because a vertical
        /// bar can make the width overflow. Example: bounds 200x200, content 195x250, thickness 10:
        /// height overflows, width drops to 190, and 195 now exceeds it, so both bars are needed.
        /// </summary>
        private void CalcIfScrollbarsNeeded(Size sizeContent, Size sizeBounds, out bool vSBarRequired, out bool hSBarRequired)
        {
            hSBarRequired = false;
            vSBarRequired = false;
            if (GreaterThan(sizeContent.Width , sizeBounds.Width))
            {
                hSBarRequired = true;
                sizeBounds.Height -= hscrollbar.Thickness / contentView.ContentScale;
            }

            if (GreaterThan(sizeContent.Height , sizeBounds.Height))
            {
                vSBarRequired = true;
                sizeBounds.Width -= vscrollbar.Thickness / contentView.ContentScale;
            }

            // more taking in account scrollbars
            if (!hSBarRequired && GreaterThan(sizeContent.Width , sizeBounds.Width))
            {
                hSBarRequired = true;
                sizeBounds.Height -= hscrollbar.Thickness / contentView.ContentScale;
            }
        }

        /// <summary>
        /// Returns this view's bounds minus the bars a content of the given size would need, with
        /// neither dimension below zero.
        /// </summary>
        public Size CalculateVisibleSize(Size size)
        {
            var sz = size;

            // Calculate scrollbar vis
            CalcIfScrollbarsNeeded(sz, Bounds.Size, out var v, out var h);

            // Calculate visible container size
            var vis = Bounds.Size;
            if (h)
                vis.Height -= hscrollbar.Thickness;
            if (v)
                vis.Width -= vscrollbar.Thickness;

            if (vis.Width < 0)
                vis.Width = 0;
            if (vis.Height < 0)
                vis.Height = 0;

            return vis;
        }

        private void ReadScrollFromView()
        {
            hscrollbar.Position = -contentView.ContentOffset.X;
            vscrollbar.Position = -contentView.ContentOffset.Y;
        }

        /// <summary>
        /// Skipped while either dimension is zero. Ranges take the unscaled content size, while the
        /// content frame uses pixel-snapped bar thicknesses. Page sizes are read from the content
        /// view's Bounds after its frame is set. Each bar sits along the right or bottom edge and
        /// is shortened by the other bar's thickness when both show. The closing UpdateScroll
        /// reapplies positions clamped by the new range and page size.
        /// </summary>
        private void UpdateContentViewSize()
        {
            if (Bounds.Width == 0 || Bounds.Height == 0)
                return;

            var sz = Bounds.Size;
            hscrollbar.Range = contentView.TotalContentSize.Width;
            vscrollbar.Range = contentView.TotalContentSize.Height;

            CalcIfScrollbarsNeeded(contentView.TotalContentSize, Bounds.Size / contentView.ContentScale, out var vNeeded, out var hNeeded);

            if (vNeeded)
                sz.Width -= vscrollbar.Thickness.Snap(PixelScale);
            if (hNeeded)
                sz.Height -= hscrollbar.Thickness.Snap(PixelScale);

            updatingLayout = true;
            contentView.Frame = new Rectangle(Vector.Zero, sz.Snap(PixelScale));
            updatingLayout = false;

            hscrollbar.PageSize = contentView.Bounds.Width;
            vscrollbar.PageSize = contentView.Bounds.Height;

            vscrollbar.Gone = !vNeeded;
            vscrollbar.Frame = new Rectangle(
                                    Bounds.Right - vscrollbar.Thickness.Snap(PixelScale),
                                        0,
                                    vscrollbar.Thickness.Snap(PixelScale),
                                    Bounds.Bottom - (hNeeded ? hscrollbar.Thickness.Snap(PixelScale) : 0));
            hscrollbar.Gone = !hNeeded;
            hscrollbar.Frame = new Rectangle(
                                    0,
                                    Bounds.Bottom - hscrollbar.Thickness.Snap(PixelScale),
                                    Bounds.Right - (vNeeded ? vscrollbar.Thickness.Snap(PixelScale) : 0),
                                    hscrollbar.Thickness.Snap(PixelScale)
                                    );

            UpdateScroll();
        }

        protected override void OnFrameChanged()
        {
            base.OnFrameChanged();
            UpdateContentViewSize();
        }

        protected override void OnScaleChanged()
        {
            base.OnScaleChanged();
            UpdateContentViewSize();
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            // When both bars show, draws one-unit dark gray lines at the horizontal bar's right
            // end and the vertical bar's bottom end, beside the corner square they leave free.
            if (hscrollbar.Visible && vscrollbar.Visible)
            {
                ctx.FillRectangle(new Rectangle(hscrollbar.Frame.Right, hscrollbar.Frame.Top, 1, hscrollbar.Frame.Height), Color.DarkGray);
                ctx.FillRectangle(new Rectangle(vscrollbar.Frame.Left, vscrollbar.Frame.Bottom, vscrollbar.Frame.Width, 1), Color.DarkGray);
            }
        }

        /// <summary>
        /// Called on a touch press over the content. It always starts tracking and stops any fling,
        /// but returns true to consume the press only when a scroll is already in progress,
        /// capturing the pointer at once so the touch catches moving content. Otherwise the press
        /// goes on to the subview, and later drags still arrive through TrackPointer.
        /// </summary>
        bool trackPointer(int pointerId, Vector pt)
        {
            if (trackingPointer != -1)
                return false;

            trackingPointer = pointerId;
            trackingContentOffset = contentView.ContentOffset;
            trackingPointerStart = pt;
            TrackPointer(pointerId);
            cancelRebounds();
            velocityCalculator.Reset();
            velocityCalculator.Update(trackingPointerStart * ResolvedScale);

            if (IsScrolling)
            {
                capturedTrackPointer(pointerId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Once the touch moves more than TouchDragArea along an axis whose bar is visible, the
        /// pointer is captured and drags move the content. The offset is the start offset plus the
        /// pointer's movement scaled by the ratio of the two content scales. Example: equal scales,
        /// start offset (0,-100), finger 30 lower gives (0,-70). The clamped and desired offsets
        /// are converted to resolved pixels so Resist's 250 limit applies in pixels, then converted
        /// back.
        /// </summary>
        void scrollbarTrackPointer(int pointerId, Vector pt)
        {
            if (pointerId != trackingPointer)
                return;
            cancelRebounds();
            velocityCalculator.Update(pt * ResolvedScale);
            if (!IsPointerCaptured(trackingPointer))
            {
                if ((Math.Abs(pt.X - trackingPointerStart.X) > SystemMetrics.TouchDragArea && hscrollbar.Visible) ||
                    (Math.Abs(pt.Y - trackingPointerStart.Y) > SystemMetrics.TouchDragArea && vscrollbar.Visible))
                    capturedTrackPointer(pointerId);
            }

            if (IsPointerCaptured(trackingPointer))
            {
                var desiredNewOffset = trackingContentOffset - ((trackingPointerStart - pt) * ContentScale / contentView.ContentScale);
                if (!hscrollbar.Visible)
                    desiredNewOffset.X = 0;
                if (!vscrollbar.Visible)
                    desiredNewOffset.Y = 0;
                var newOffset = ConstrainContentOffset(desiredNewOffset);

                desiredNewOffset *= contentView.ResolvedScale;
                newOffset *= contentView.ResolvedScale;

                var actualOffset = new Vector(
                    OverscrollAnimation.Resist(newOffset.X, desiredNewOffset.X, 250),
                    OverscrollAnimation.Resist(newOffset.Y, desiredNewOffset.Y, 250));

                actualOffset /= contentView.ResolvedScale;

                contentView.ContentOffset = actualOffset;
                OnScrolled();
            }
        }

        void capturedTrackPointer(int pointerId)
        {
            // Overscroll is allowed only on axes that have something to scroll.
            hscrollbar.Overscroll = hscrollbar.Required;
            vscrollbar.Overscroll = vscrollbar.Required;
            BeginScrolling();

            // While CapturePointer runs, trackingPointer is -1, so a Cancel for this pointer that
            // reaches OnPointerEvent during the call is ignored.
            trackingPointer = -1;
            CapturePointer(pointerId);
            trackingPointer = pointerId;
        }

        /// <summary>
        /// Per axis, a fling starts when the bar is out of range or the calculator's speed exceeds
        /// 2. Each fling is set up in resolved pixels with the current position, the negated
        /// velocity because content moves opposite to the finger, and bounds 0 to MaxPosition. With
        /// no fling the scroll ends here; otherwise checkFinishedScrolling ends it when the last
        /// animation stops.
        /// </summary>
        void releaseTrackPointer(int pointerId, Vector pt)
        {
            if (pointerId != trackingPointer)
                return;
            trackingPointer = -1;

            cancelRebounds();

            // Start overscroll animation
            if (vscrollbar.IsOverscrolled || Math.Abs(velocityCalculator.VerticalVelocity) > 2)
            {
                overscrollAnimationY = new OverscrollAnimation();
                overscrollAnimationY.Update += overscrollAnimY_Update;
                overscrollAnimationY.Init(
                    vscrollbar.Position * contentView.ResolvedScale,
                    -velocityCalculator.VerticalVelocity,
                    0,
                    vscrollbar.MaxPosition * contentView.ResolvedScale,
                    1);
            }
            if (hscrollbar.IsOverscrolled || Math.Abs(velocityCalculator.HorizontalVelocity) > 2)
            {
                overscrollAnimationX = new OverscrollAnimation();
                overscrollAnimationX.Update += overscrollAnimX_Update;
                overscrollAnimationX.Init(
                    hscrollbar.Position * contentView.ResolvedScale,
                    -velocityCalculator.HorizontalVelocity,
                    0,
                    hscrollbar.MaxPosition * contentView.ResolvedScale,
                    1);
            }

            if (overscrollAnimationX == null && overscrollAnimationY == null)
            {
                EndScrolling();
            }
        }

        private void checkFinishedScrolling()
        {
            if (overscrollAnimationY == null && overscrollAnimationX == null)
            {
                stopScrolling();
            }
        }
        private void cancelRebounds()
        {
            if (overscrollAnimationY != null)
            {
                overscrollAnimationY.Dispose();
                overscrollAnimationY = null;
            }
            if (overscrollAnimationX != null)
            {
                overscrollAnimationX.Dispose();
                overscrollAnimationX = null;
            }
        }

        /// <summary>
        /// Cancels flings and clears overscroll so later position writes clamp again, then ends the
        /// scroll state.
        /// </summary>
        private void stopScrolling()
        {
            cancelRebounds();
            vscrollbar.Overscroll = false;
            hscrollbar.Overscroll = false;
            EndScrolling();
        }

        private void onScroll()
        {
            UpdateScroll();
        }

        /// <summary>
        /// A press on a scrollbar first cancels any content fling and overscroll.
        /// </summary>
        private void onScrollStart(PointerKind pointerKind)
        {
            stopScrolling();
            BeginScrolling();
        }

        private void onScrollEnd(PointerKind pointerKind)
        {
            EndScrolling();
        }

        public bool IsScrolling { get { return isScrollingFlag; } }
        bool isScrollingFlag;

        /// <summary>
        /// Idempotent, so OnScrollStart fires once per scroll even when several paths begin one.
        /// </summary>
        void BeginScrolling()
        {
            if (isScrollingFlag)
                return;

            isScrollingFlag = true;
            OnScrollStart();
        }

        /// <summary>
        /// Idempotent; also turns overscroll off so later positions clamp.
        /// </summary>
        void EndScrolling()
        {
            if (!isScrollingFlag)
            {
                return;
            }
            hscrollbar.Overscroll = false;
            vscrollbar.Overscroll = false;
            
            isScrollingFlag = false;
            OnScrollEnd();
        }

        protected virtual void OnScrolled()
        {
            if (Scrolled != null)
                Scrolled();
        }

        protected virtual void OnScrollStart()
        {
        }

        protected virtual void OnScrollEnd()
        {
        }

        public Scrollbar HorizontalScrollbar
        {
            get
            {
                return hscrollbar;
            }
        }

        public Scrollbar VerticalScrollbar
        {
            get
            {
                return vscrollbar;
            }
        }

        /// <summary>
        /// Only touch pointers are handled; after capture, drags and release arrive here from the
        /// content.
        /// </summary>
        protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
        {
            switch (GetPointerKind(pointerId))
            {
                case PointerKind.Touch:
                    switch (e)
                    {
                        case PointerEvent.Cancel:
                            // Only a Cancel for the tracked touch stops the scroll and releases
                            // capture.
                            if (contentView == null || pointerId != trackingPointer)
                                break;
                            stopScrolling();
                            ReleasePointer(trackingPointer);
                            trackingPointer = -1;
                            break;

                        case PointerEvent.Drag:
                            if (contentView != null)
                                scrollbarTrackPointer(pointerId, pt);
                            break;

                        case PointerEvent.PrimaryUp:
                            if (contentView != null)
                                releaseTrackPointer(pointerId, pt);
                            break;
                    }
                    break;
            }
        }

        protected override bool OnPreviewPointerEvent(View subView, PointerEvent e, int pointerId, Vector pt)
        {
            switch (GetPointerKind(pointerId))
            {
                case PointerKind.Touch:
                    switch (e)
                    {
                        // A touch press anywhere inside the content view may begin content
                        // tracking; the point is converted to this view's coordinates first.
                        case PointerEvent.PrimaryDown:
                        case PointerEvent.PrimaryDouble:
                            if (contentView != null &&
                                subView.IsSubviewOrSame(contentView) && trackPointer(pointerId, subView.ConvertCoordsTo(this, pt)))
                            {
                                return true;
                            }
                            break;

                    }
                    break;
            }
            return base.OnPreviewPointerEvent(subView, e, pointerId, pt);
        }

        /// <summary>
        /// Animation values are in resolved pixels and are divided back into position units. When
        /// the animation stops running it is disposed and cleared, and the scroll ends once the
        /// other axis is idle.
        /// </summary>
        private void overscrollAnimY_Update()
        {
            vscrollbar.Position = overscrollAnimationY.Value / contentView.ResolvedScale;
            UpdateScroll();

            if (overscrollAnimationY.State != AnimationState.Running)
            {
                overscrollAnimationY.Dispose();
                overscrollAnimationY = null;
                checkFinishedScrolling();
            }
        }

        private void overscrollAnimX_Update()
        {
            hscrollbar.Position = overscrollAnimationX.Value / contentView.ResolvedScale;
            UpdateScroll();

            if (overscrollAnimationX.State != AnimationState.Running)
            {
                overscrollAnimationX.Dispose();
                overscrollAnimationX = null;
                checkFinishedScrolling();
            }
        }
    }
}
