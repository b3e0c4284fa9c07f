/*
 * Holds a scroll position within Range, of which PageSize is visible, and draws itself as a track
 * with a proportional thumb. Position normally stays in 0 to Range-PageSize, and PageSize never
 * exceeds Range; with Overscroll set, the Position setter keeps out-of-range values and the thumb
 * shrinks against the end. The Position setter does not fire PositionChanged, while
 * SetScrollPosition does. Pointer input is split into regions: a press on a page region steps at
 * once and then auto-repeats on a timer, and dragging the thumb maps pixels back to a position.
 * Touch never hits the bar, and OnScrollStart/OnScrollEnd bracket each press.
 */
using System;
using System.Linq;

namespace GuiKit.Composited
{
    public class Scrollbar : View
    {
        /// <summary>
        /// Regions a point can fall in; LineUp and LineDown lie beyond the ends of the bar, and the
        /// wheel values only come from OnScrollButton callers.
        /// </summary>
        public enum Button
        {
            None,
            Thumb,
            PageUp,
            LineUp,
            PageDown,
            LineDown,
            WheelUp,
            WheelDown,
        }

        Orientation _direction;
        double _position;
        bool _overscroll;
        double _range;
        double _pageSize;
        ScrollbarAppearance _scrollbarAppearance;
        double _trackThickness;
        double _minThumbSize;
        /// <summary>
        /// Region under the tracked pointer; auto-repeat steps this region, and Drag keeps it
        /// updated outside thumb drags.
        /// </summary>
        Button trackedButton;

        public Scrollbar(Orientation orientation)
        {
            _direction = orientation;
            Background = Color.Yellow;
            RenderMode = RenderMode.Direct;
            // Defaults give a MaxPosition of 400 until the owner sets real values.
            _range = 500;
            _pageSize = 100;
            _position = 0;
        }

        public Orientation Orientation
        {
            get { return _direction; }
        }

        /// <summary>
        /// Setting a value does not fire PositionChanged. Without overscroll the value is clamped,
        /// e.g. Range 500, PageSize 100, a value of 450 becomes 400.
        /// </summary>
        public double Position
        {
            get { return _position; }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    if (Overscroll)
                        Invalidate();
                    else
                        constrain();
                }
            }
        }

        public bool Overscroll { get { return _overscroll; } set { _overscroll = value; } }
        /// <summary>
        /// True when the position lies outside 0 to MaxPosition, which can only happen while
        /// Overscroll is set.
        /// </summary>
        public bool IsOverscrolled { get { return _position < 0 || _position > MaxPosition; } }

        public Action PositionChanged;

        public double Range
        {
            get { return _range; }
            set
            {
                if (_range != value)
                {
                    _range = value;
                    constrain();
                }
            }
        }

        public double PageSize
        {
            get { return _pageSize; }
            set
            {
                if (_pageSize != value)
                {
                    _pageSize = value;
                    constrain();
                }
            }
        }

        /// <summary>
        /// Sets both values with a single clamp, so no intermediate pair is clamped.
        /// </summary>
        public void SetRangeAndPageSize(double range, double pageSize)
        {
            if (_range != range || _pageSize != pageSize)
            {
                _range = range;
                _pageSize = pageSize;
                constrain();
            }
        }

        /// <summary>
        /// True when part of the range is hidden.
        /// </summary>
        public bool Required
        {
            get { return _pageSize < _range; }
        }

        /// <summary>
        /// Caps PageSize at Range so MaxPosition is never negative, then clamps the position,
        /// ignoring Overscroll.
        /// </summary>
        private void constrain()
        {
            if (_pageSize >= _range)
                _pageSize = _range;

            _position = ConstrainPosition(_position);

            Invalidate();
        }

        /// <summary>
        /// The upper limit is applied before the lower, so when Range is below PageSize the result
        /// is 0.
        /// </summary>
        public double ConstrainPosition(double position)
        {
            if (position >= (_range - _pageSize))
                position = (_range - _pageSize);
            if (position < 0)
                position = 0;
            return position;
        }

        public double MaxPosition
        {
            get { return (_range - _pageSize); }
        }

        /// <summary>
        /// A zero TrackThickness takes the track drawable's natural size across the bar, width for
        /// vertical and height for horizontal. A zero MinThumbSize takes the thumb drawable's
        /// natural length along the bar. The bar's cross dimension is then set to Thickness and its
        /// length to -1.
        /// </summary>
        public ScrollbarAppearance Appearance
        {
            get { return _scrollbarAppearance; }
            set
            {
                _scrollbarAppearance = value;

                if (_scrollbarAppearance.TrackThickness == 0)
                {
                    if (_direction == Orientation.Vertical)
                        _trackThickness = ((IDrawableWithNaturalSize)(_scrollbarAppearance.Track)).PointSize.Width;
                    else
                        _trackThickness = ((IDrawableWithNaturalSize)(_scrollbarAppearance.Track)).PointSize.Height;
                }
                else
                {
                    _trackThickness = _scrollbarAppearance.TrackThickness;
                }

                if (_scrollbarAppearance.MinThumbSize == 0)
                {
                    if (_direction == Orientation.Vertical)
                        _minThumbSize = ((IDrawableWithNaturalSize)(_scrollbarAppearance.Thumb)).PointSize.Height;
                    else
                        _minThumbSize = ((IDrawableWithNaturalSize)(_scrollbarAppearance.Thumb)).PointSize.Width;
                }
                else
                {
                    _minThumbSize = _scrollbarAppearance.MinThumbSize;
                }

                if (_direction == Orientation.Horizontal)
                {
                    Width = -1;
                    Height = Thickness;
                }
                else
                {
                    Width = Thickness;
                    Height = -1;
                }
            }
        }

        /// <summary>
        /// 10 without an appearance; otherwise the track thickness plus a border of one unit
        /// snapped to the pixel scale.
        /// </summary>
        public double Thickness
        {
            get
            {
                if (Appearance == null)
                    return 10;

                double bdr = Appearance.Border ? SnapExtensions.Snap(1, PixelScale) : 0;
                return (_trackThickness + bdr);
            }
        }

        private double getFirst()
        {
            return 0;
        }

        private double getLast()
        {
            return Bounds.Height;
        }

        /// <summary>
        /// Thumb length is the track length times PageSize/Range, at least the minimum, and it
        /// travels over the track length minus itself. Example: height 200, Range 1000, PageSize
        /// 250 gives a thumb of 50, and position 375 gives 150*375/750 = 75. An overscrolled
        /// position shrinks the thumb against the end it passed, e.g. position -100 gives -20, so
        /// the thumb becomes 30 at 0 unless the minimum is larger.
        /// </summary>
        private void getPositionSteel(out double pos, out double steelSize)
        {
            steelSize = (getLast() - getFirst()) * _pageSize / _range;

            double minSteelSize = _minThumbSize;
            if (steelSize < minSteelSize)
                steelSize = minSteelSize;

            // With under 0.01 to scroll the thumb fills the track, which also avoids dividing by
            // zero.
            if (_range - _pageSize < 0.01)
            {
                pos = getFirst();
                steelSize = getLast() - getFirst();
                return;
            }

            pos = getFirst() + (getLast() - getFirst() - steelSize) * _position / (_range - _pageSize);

            if (pos < getFirst())
            {
                steelSize = steelSize - (getFirst() - pos);
                pos = getFirst();
                if (steelSize < minSteelSize)
                    steelSize = minSteelSize;
            }

            if ((pos + steelSize) > getLast())
            {
                steelSize = steelSize - ((pos + steelSize) - getLast());
                if (steelSize < minSteelSize)
                {
                    steelSize = minSteelSize;
                    pos = getLast() - steelSize;
                }
            }
        }

        private double getThumbPosition()
        {
            double pos, size;
            getPositionSteel(out pos, out size);
            return pos;
        }


        private double getThumbSize()
        {
            double pos, size;
            getPositionSteel(out pos, out size);
            return size;
        }


        private double getFirstH()
        {
            return 0;
        }

        private double getLastH()
        {
            return Bounds.Width;
        }

        /// <summary>
        /// Horizontal counterpart of getPositionSteel, measured along the width.
        /// </summary>
        private void getHPositionSteel(out double pos, out double steelSize)
        {
            steelSize = (getLastH() - getFirstH()) * _pageSize / _range;

            double minSteelSize = _minThumbSize;
            if (steelSize < minSteelSize)
                steelSize = minSteelSize;

            if (_range - _pageSize < 0.01)
            {
                pos = getFirstH();
                steelSize = getLastH() - getFirstH();
                return;
            }

            pos = getFirstH() + (getLastH() - getFirstH() - steelSize) * _position / (_range - _pageSize);

            if (pos < getFirstH())
            {
                steelSize = steelSize - (getFirstH() - pos);
                pos = getFirstH();
                if (steelSize < minSteelSize)
                    steelSize = minSteelSize;
            }

            if ((pos + steelSize) > getLastH())
            {
                steelSize = steelSize - ((pos + steelSize) - getLastH());
                if (steelSize < minSteelSize)
                {
                    steelSize = minSteelSize;
                    pos = getLastH() - steelSize;
                }
            }
        }

        private double getThumbHPosition()
        {
            double pos, size;
            getHPositionSteel(out pos, out size);
            return pos;
        }

        private double getThumbHSize()
        {
            double pos, size;
            getHPositionSteel(out pos, out size);
            return size;
        }


        /// <summary>
        /// Points outside the bar's thickness are None; points past either end are line regions;
        /// between the ends, the thumb splits page-up from page-down, and a point exactly at the
        /// thumb's end counts as PageDown.
        /// </summary>
        Button getButtonPoint(Vector pt)
        {
            if (_direction == GuiKit.Orientation.Vertical)
            {
                if (pt.X < 0 || pt.X > Bounds.Width)
                    return Button.None;

                if (pt.Y < getFirst())
                    return Button.LineUp;
                if (pt.Y > getLast())
                    return Button.LineDown;

                if (pt.Y < getThumbPosition())
                    return Button.PageUp;

                if (pt.Y >= (getThumbPosition() + getThumbSize()))
                    return Button.PageDown;

                return Button.Thumb;
            }

            if (pt.Y < 0 || pt.Y > Bounds.Height)
                return Button.None;

            if (pt.X < getFirstH())
                return Button.LineUp;
            if (pt.X > getLastH())
                return Button.LineDown;

            if (pt.X < getThumbHPosition())
                return Button.PageUp;

            if (pt.X >= (getThumbHPosition() + getThumbHSize()))
                return Button.PageDown;

            return Button.Thumb;
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            if (Appearance == null)
                return;

            // The border is a one-pixel line on the left edge of a vertical bar or the top edge of
            // a horizontal one; track and thumb are drawn inside it.
            double bdr = Appearance.Border ? SnapExtensions.Snap(1, PixelScale) : 0;
            if (_direction == Orientation.Vertical)
            {
                // Draw border
                ctx.FillRectangle(new Rectangle(0, 0, bdr, Bounds.Height), Appearance.BorderColor);

                // Draw track
                ctx.DrawDrawable(Appearance.Track,
                                Bounds.ApplyInsets(new EdgeInsets(bdr, 0, 0, 0)),
                                ControlState.Normal);

                // Draw Thumb
                ctx.DrawDrawable(Appearance.Thumb,
                                new Rectangle(bdr, getThumbPosition(), Bounds.Width - bdr, getThumbSize()),
                                ControlState.Normal);
            }
            else
            {
                // Draw border
                ctx.FillRectangle(new Rectangle(0, 0, Bounds.Width, bdr), Appearance.BorderColor);

                // Draw track
                ctx.DrawDrawable(Appearance.Track,
                                Bounds.ApplyInsets(new EdgeInsets(0, bdr, 0, 0)),
                                ControlState.Normal);

                // Draw Thumb
                ctx.DrawDrawable(Appearance.Thumb,
                                new Rectangle(getThumbHPosition(), bdr, getThumbHSize(), Bounds.Height - bdr),
                                ControlState.Normal);
            }
        }
        /// <summary>
        /// Only entering or leaving a line region redraws the bar; other changes just record the
        /// region.
        /// </summary>
        void trackButtonState(Button button)
        {
            if (trackedButton == button)
                return;

            if (trackedButton == Button.LineUp || trackedButton == Button.LineDown ||
                button == Button.LineUp || button == Button.LineDown)
            {
                trackedButton = button;
                Invalidate();
            }
            else
            {
                trackedButton = button;
            }
        }

        /// <summary>
        /// Clamps even while Overscroll is set and fires PositionChanged only when the value
        /// changes. The lower bound is applied before the upper, so a negative MaxPosition yields
        /// that negative value.
        /// </summary>
        public void SetScrollPosition(double value, bool fire = true)
        {
            if (value < 0)
                value = 0;

            if (value >= (_range - _pageSize))
                value = _range - _pageSize;

            if (_position == value)
                return;

            _position = value;
            Invalidate();
            OnPositionChanged();
        }

        protected virtual void OnPositionChanged()
        {
            if (PositionChanged != null)
                PositionChanged();
        }

        public void OnScrollButton(Button button)
        {
            switch (button)
            {
                case Button.LineUp:
                    // Line steps are 22 position units.
                    SetScrollPosition(_position - 22, true);
                    break;

                case Button.LineDown:
                    SetScrollPosition(_position + 22, true);
                    break;

                case Button.WheelUp:
                case Button.WheelDown:
                    {
                        // Very approximate "number of lines" adjustments - based on a timing
                        // calculation from a fast wheel - ideally the control would animate
                        // but that's more difficult.

                        int tickNow = System.Environment.TickCount;
                        int tickInterval = (tickNow - lastWheelTickTime);
                        lastWheelTickTime = tickNow;

                        // Faster wheel ticks scroll further: the interval is held to 15–300 ms and
                        // 1200 divided by it gives the step, from 80 down to 4 units, e.g. ticks
                        // 100 ms apart step 12.
                        if (tickInterval < 15)
                            tickInterval = 15;
                        if (tickInterval > 300)
                            tickInterval = 300;

                        int numLines = 1200 / tickInterval;
                        SetScrollPosition(_position + numLines * (button == Button.WheelUp ? -1 : 1), true);
                        break;
                    }

                case Button.PageUp:
                    SetScrollPosition(_position - _pageSize, true);
                    break;

                case Button.PageDown:
                    SetScrollPosition(_position + _pageSize, true);
                    break;
            }
        }

        /// <summary>
        /// Compared with Environment.TickCount; subtracting int ticks still gives the right
        /// interval when the counter wraps.
        /// </summary>
        private int lastWheelTickTime;
        /// <summary>
        /// The first step comes after the keyboard repeat delay, and later steps use the repeat
        /// interval. Each tick steps whatever region the pointer is over now, so nothing moves
        /// while it rests on the thumb or outside the bar.
        /// </summary>
        private void OnAutoRepeat(Timer t)
        {
            if (autoRepeat)
                timer.Period = SystemMetrics.KeyboardAutoRepeatInterval;
            OnScrollButton(trackedButton);
        }
        Timer timer;
        bool autoRepeat;

        /// <summary>
        /// -1 when no pointer is pressed. ptDown and ptPosDown are the press point and thumb offset
        /// for a thumb drag.
        /// </summary>
        int ptrId = -1;
        Vector ptDown;
        double ptPosDown;
        public Action<PointerKind> OnScrollStart;
        public Action<PointerKind> OnScrollEnd;

        protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
        {
            switch (e)
            {
                case PointerEvent.PrimaryDown:
                case PointerEvent.PrimaryDouble:
                    // A second pointer pressed while one is tracked is ignored.
                    if (ptrId != -1)    // cannot handle multi-pointer
                        break;

                    var btn = getButtonPoint(pt);
                    trackButtonState(btn);

                    if (btn != Button.None &&
                        btn != Button.Thumb)
                    {
                        autoRepeat = true;
                        timer = new Timer(SystemMetrics.KeyboardAutoRepeatDelay, OnAutoRepeat);
                        timer.Start();
                    }

                    if (btn == Button.Thumb)
                    {
                        ptDown = pt;
                        ptPosDown = _direction == Orientation.Vertical ? getThumbPosition() : getThumbHPosition();
                    }

                    TrackPointer(pointerId);
                    ptrId = pointerId;

                    // Steps once at once for page and line regions; Thumb and None do not move.
                    OnScrollButton(btn);

                    OnScrollStart?.Invoke(GetPointerKind(pointerId));

                    break;

                case PointerEvent.Drag:
                    if (trackedButton == Button.Thumb)
                    {
                        double ptPosNew, steelSize;
                        double ptHPosNew, steelHSize;

                        if (_direction == GuiKit.Orientation.Vertical)
                        {
                            // The new thumb offset is the offset at press plus the pointer's
                            // movement, mapped back through getPositionSteel's formula. Example:
                            // track 200, thumb 50, MaxPosition 750, thumb at 75 dragged 30 further
                            // gives 105*750/150 = 525. The NaN test skips the 0/0 case where the
                            // thumb fills the track.
                            getPositionSteel(out ptPosNew, out steelSize);
                            ptPosNew = ptPosDown + pt.Y - ptDown.Y;
                            ptPosNew = (ptPosNew - getFirst()) * (_range - _pageSize) / (getLast() - getFirst() - steelSize);

                            if (!double.IsNaN(ptPosNew))
                                SetScrollPosition(ptPosNew, true);
                        }
                        else
                        {
                            getHPositionSteel(out ptHPosNew, out steelHSize);
                            ptHPosNew = ptPosDown + pt.X - ptDown.X;
                            ptHPosNew = (ptHPosNew - getFirstH()) * (_range - _pageSize) / (getLastH() - getFirstH() - steelHSize);

                            if (!double.IsNaN(ptHPosNew))
                                SetScrollPosition(ptHPosNew, true);
                        }
                    }
                    else
                    {
                        trackButtonState(getButtonPoint(pt));
                    }
                    break;

                case PointerEvent.PrimaryUp:
                case PointerEvent.Cancel:
                    // Release or cancel clears the pointer and region, stops auto-repeat and
                    // reports the end of the interaction.
                    ptrId = -1;

                    trackButtonState(Button.None);
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                    OnScrollEnd?.Invoke(GetPointerKind(pointerId));
                    break;
            }
        }

        /// <summary>
        /// Touch scrolling is left to the owning view.
        /// </summary>
        public override View HitTest(PointerKind pointerKind, Vector point, bool excludeDisabled)
        {
            // Don't allow "touch" to hit us
            if (pointerKind == PointerKind.Touch)
                return null;
            return base.HitTest(pointerKind, point, excludeDisabled);
        }
    }
}
