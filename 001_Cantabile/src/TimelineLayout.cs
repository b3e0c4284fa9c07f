/*
 * Shows a horizontally scrolling history of profiler samples, each a 10-unit-wide column with a
 * load bar, under a ruler labelled on ten-second boundaries and above a horizontal scrollbar. The
 * layout owns the scrollbar and turns its position, wheel input, and touch or middle-button drags
 * with fling animations into the canvas offset via OnScrollPositionChanged. Each added sample
 * refreshes the view, selects the newest sample and scrolls to the end. When the source is a
 * SnapshotProxy, freezing it on canvas presses or scrollbar drags stops state changes and resizes
 * from re-pinning the view to the end. Clicks on the canvas select samples through the enclosing
 * ProfilerWindow, not by setting the selection directly.
 */
using System;
using GuiKit;
using GuiKit.Composited;

// Scrollable timeline of samples with a time ruler and load bars
internal sealed class TimelineLayout : LinearLayout
{
    TimelineCanvas _canvas;
    Scrollbar _scrollbar;
    IItemSource _source;
    /// <summary>
    /// Pointer driving the current drag, or -1 when there is none; only one drag pointer is
    /// followed at a time.
    /// </summary>
    int _dragPointer;
    Vector _dragStart;
    /// <summary>
    /// Scrollbar position when the drag began; DragMove offsets from this instead of accumulating
    /// deltas.
    /// </summary>
    double _dragStartPosition;
    View _dragView;
    /// <summary>
    /// False while a touch is only tracked and has not moved past the drag threshold; true once the
    /// pointer is captured.
    /// </summary>
    bool _dragging;
    /// <summary>
    /// Running fling or settle animation, or null; its Update handler disposes it and clears this
    /// field once it stops running.
    /// </summary>
    OverscrollAnimation _animation;
    VelocityCalculator _velocity;

    public TimelineLayout() : base(Orientation.Vertical)
    {
        _dragPointer = -1;
        _velocity = new VelocityCalculator();
        Width = -1;
        // Fixed height: 120 for the canvas plus the scrollbar track and one more unit.
        Height = 120 + GuiTheme.VerticalScrollbar.TrackThickness + 1;
        InitSubViews = new View[]
        {
            _canvas = new TimelineCanvas()
            {
                Width = -1,
                Height = -1,
            },
            _scrollbar = new Scrollbar(Orientation.Horizontal)
            {
                Appearance = GuiTheme.VerticalScrollbar,
                PositionChanged = OnScrollPositionChanged,
                OnScrollStart = OnScrollbarDragStart,
            },
        };
    }

    public IItemSource GetItemSource()
    {
        return _source;
    }

    /// <summary>
    /// Unhooks the sample handler and any snapshot state listener from the old source before
    /// hooking the new one, so the old source can no longer trigger refreshes; null simply clears
    /// the view.
    /// </summary>
    public void SetItemSource(IItemSource value)
    {
        if (_source != null)
        {
            _source.RemoveSampleHandler(OnSampleAdded);
            var oldSnapshot = _source as SnapshotProxy;
            if (oldSnapshot != null)
                oldSnapshot.RemoveStateListener(OnSourceStateChanged);
        }

        _source = value;
        _canvas.Source = value;

        if (_source != null)
        {
            _source.AddSampleHandler(OnSampleAdded);
            var newSnapshot = _source as SnapshotProxy;
            if (newSnapshot != null)
                newSnapshot.AddStateListener(OnSourceStateChanged);
        }

        Refresh();
    }

    /// <summary>
    /// Ignored while the snapshot is frozen, so inspecting it does not jump the view back to the
    /// newest sample.
    /// </summary>
    void OnSourceStateChanged()
    {
        var snapshot = _source as SnapshotProxy;
        if (snapshot != null && !snapshot.IsFrozen())
            Refresh();
    }

    void OnScrollPositionChanged()
    {
        _canvas.SetOffset(_scrollbar.Position);
    }

    void SelectSample(int index)
    {
        SuperviewOfType<ProfilerWindow>().SelectSampleAt(index, true);
    }

    /// <summary>
    /// Range is 10 units per sample and the position is pinned to the end: 200 samples in a
    /// 600-wide layout give a range of 2000 and a position of 1400. With no samples the selection
    /// becomes -1, which matches no column.
    /// </summary>
    void Refresh()
    {
        _canvas.Invalidate();

        int count = 0;
        if (_source != null)
            count = _source.GetHistory().Count;

        _canvas.SetSelectedIndexValue(count - 1);
        _scrollbar.Range = count * 10.0;
        _scrollbar.PageSize = Bounds.Width;
        _scrollbar.Position = _scrollbar.Range - _scrollbar.PageSize;
        // The scrollbar is removed from the layout whenever the content fits in the page.
        _scrollbar.Gone = !_scrollbar.Required;
        OnScrollPositionChanged();
    }

    void OnSampleAdded(SamplingProfiler.SampleRecord sample)
    {
        Refresh();
    }

    /// <summary>
    /// Scrolls by the smallest amount that shows the selected column. With index 50, canvas left 0
    /// and offset 520, left is -20, so the position moves back by 20 to 500; a column overhanging
    /// the canvas's right edge moves the position forward by the overhang instead.
    /// </summary>
    public void EnsureSelectionVisible()
    {
        double left = _canvas.Bounds.Left + 10.0 * _canvas.GetSelectedIndexValue() - _canvas.GetOffset();
        double right = left + 10.0;

        if (left < Bounds.Left)
        {
            _scrollbar.Position -= Bounds.Left - left;
            OnScrollPositionChanged();
            return;
        }

        if (right > _canvas.Bounds.Right)
        {
            _scrollbar.Position += right - _canvas.Bounds.Right;
            OnScrollPositionChanged();
        }
    }

    public int GetSelectedIndex()
    {
        return _canvas.GetSelectedIndexValue();
    }

    public void SetSelectedIndex(int index)
    {
        _canvas.SetSelectedIndexValue(index);
    }

    /// <summary>
    /// Keeps the page size matching the new width, and re-pins to the newest sample only when the
    /// source is a SnapshotProxy that is not frozen.
    /// </summary>
    protected override void OnBoundsChanged()
    {
        _scrollbar.PageSize = Bounds.Width;
        _scrollbar.Gone = !_scrollbar.Required;

        var snapshot = _source as SnapshotProxy;
        if (snapshot != null && !snapshot.IsFrozen())
            _scrollbar.Position = _scrollbar.Range - _scrollbar.PageSize;

        OnScrollPositionChanged();
        base.OnBoundsChanged();
    }

    /// <summary>
    /// Moves a thirtieth of the visible width per wheel unit, using the horizontal delta when it is
    /// non-zero and the vertical delta otherwise; in a 600-wide layout one unit moves 20, two
    /// columns.
    /// </summary>
    public override void OnWheel(Vector position, Vector delta)
    {
        if (delta.X == 0)
            _scrollbar.Position += Bounds.Width * delta.Y / 30.0;
        else
            _scrollbar.Position += Bounds.Width * delta.X / 30.0;

        OnScrollPositionChanged();
        base.OnWheel(position, delta);
    }

    protected override bool OnPreviewPointerEvent(View view, PointerEvent e, int pointer, Vector position)
    {
        // Only a touch press or a middle-button press can start a drag, and it is taken in the
        // preview pass; once BeginDrag accepts the pointer, the base preview handling is skipped.
        if ((View.GetPointerKind(pointer) == PointerKind.Touch && e == PointerEvent.Down) || e == PointerEvent.MiddleDown)
        {
            if (BeginDrag(pointer, view.ConvertCoordsTo(this, position), view))
                return false;
        }
        return base.OnPreviewPointerEvent(view, e, pointer, position);
    }

    protected override void OnPointerEvent(PointerEvent e, int pointer, Vector position)
    {
        switch (e)
        {
            case PointerEvent.Move:
                DragMove(pointer, position);
                break;

            case PointerEvent.Up:
                EndDrag(pointer, position);
                break;

            case PointerEvent.Cancel:
            case PointerEvent.CaptureLost:
                CancelDrag(pointer, position);
                break;
        }
        base.OnPointerEvent(e, pointer, position);
    }

    /// <summary>
    /// Refuses a second pointer while one drag is active.
    /// </summary>
    bool BeginDrag(int pointer, Vector position, View view)
    {
        if (_dragPointer != -1)
            return false;

        _dragPointer = pointer;
        _dragStart = position;
        _dragStartPosition = _scrollbar.Position;
        // A press during a running fling counts as a drag at once and captures the pointer, so
        // catching a moving timeline needs no threshold; this must be read before StopAnimation
        // clears the field.
        _dragging = _animation != null;
        _dragView = view;
        _scrollbar.Overscroll = true;
        _velocity.Reset();
        _velocity.Update(position);

        if (_dragging)
            CapturePointer(pointer);
        else
            TrackPointer(pointer);

        StopAnimation();
        return true;
    }

    void DragMove(int pointer, Vector position)
    {
        if (pointer != _dragPointer)
            return;

        _velocity.Update(position);

        if (!_dragging)
        {
            // Horizontal movement inside the system touch drag area is ignored; crossing it
            // captures the pointer and turns tracking into a drag.
            if (Math.Abs(position.X - _dragStart.X) < SystemMetrics.TouchDragArea)
                return;

            CapturePointer(pointer);
            _dragging = true;
        }

        // Content follows the finger: from a start position of 300, moving x from 200 to 150 gives
        // 300 + 200 - 150 = 350, scrolling 50 right. The result then passes through
        // OverscrollAnimation.Resist, and the scrollbar changes only if that result differs.
        double newPosition = _dragStartPosition + _dragStart.X - position.X;
        newPosition = OverscrollAnimation.Resist(0, _scrollbar.Position, newPosition, 250);
        if (newPosition != _scrollbar.Position)
        {
            _scrollbar.Position = newPosition;
            OnScrollPositionChanged();
        }
    }

    void EndDrag(int pointer, Vector position)
    {
        if (pointer != _dragPointer)
            return;

        var view = _dragView;
        _dragPointer = -1;
        _dragView = null;

        // A fling or settle animation starts only if the gesture had become a drag (or had no
        // view) and the scrollbar is overscrolled or horizontal velocity exceeds 2.
        if (_dragging || view == null)
        {
            if (_scrollbar.IsOverscrolled || Math.Abs(_velocity.HorizontalVelocity) > 2f)
            {
                _animation = new OverscrollAnimation();
                // Each frame copies the animated value into the scrollbar and canvas.
                _animation.Update += () =>
                {
                    _scrollbar.Position = _animation.Value;
                    OnScrollPositionChanged();
                    if (_animation.State != AnimationState.Running)
                    {
                        _animation.Dispose();
                        _animation = null;
                    }
                };
                // Velocity is negated because a leftward finger scrolls the content right; the
                // animation is bounded to 0 through Range minus PageSize.
                _animation.Init(_scrollbar.Position, -_velocity.HorizontalVelocity, 0, _scrollbar.Range - _scrollbar.PageSize, 1);
            }
        }
    }

    void StopAnimation()
    {
        if (_animation != null)
        {
            _animation.Dispose();
            _animation = null;
        }
    }

    /// <summary>
    /// Drops the drag with no fling and turns overscroll back off.
    /// </summary>
    void CancelDrag(int pointer, Vector position)
    {
        if (pointer != _dragPointer)
            return;

        _dragPointer = -1;
        _dragView = null;
        _scrollbar.Overscroll = false;
    }

    /// <summary>
    /// Freezes a snapshot source so state changes and resizes stop re-pinning the view while the
    /// scrollbar is dragged.
    /// </summary>
    void OnScrollbarDragStart(PointerKind kind)
    {
        var snapshot = _source as SnapshotProxy;
        if (snapshot != null)
            snapshot.Freeze();
    }

    sealed class TimelineCanvas : View
    {
        public IItemSource Source;
        double _offset;
        int _selectedIndex;
        /// <summary>
        /// Pointer whose press selected a sample and is still held, or -1; only that pointer keeps
        /// changing the selection.
        /// </summary>
        int _trackingPointer = -1;

        public TimelineCanvas()
        {
            Background = GuiTheme.ButtonFaceColor;
            RenderMode = RenderMode.Buffered;
            SuppressLongTapEvents = true;
        }

        public double GetOffset()
        {
            return _offset;
        }

        public void SetOffset(double value)
        {
            _offset = value;
            Invalidate();
        }

        public int GetSelectedIndexValue()
        {
            return _selectedIndex;
        }

        /// <summary>
        /// Redraws only when the selection actually changes.
        /// </summary>
        public void SetSelectedIndexValue(int value)
        {
            if (_selectedIndex != value)
            {
                _selectedIndex = value;
                Invalidate();
            }
        }

        void DrawGridLine(DrawingContext dc, double y, Color color)
        {
            var rect = new Rectangle(Bounds.Left, y, Bounds.Right, 1);
            dc.FillRectangle(rect.Snap(PixelScale), color);
        }

        protected override void OnDraw(DrawingContext dc)
        {
            base.OnDraw(dc);

            if (Source == null)
                return;

            var items = Source.GetHistory();

            // Start at the nearest earlier sample on a ten second boundary
            int first = (int)Math.Floor(_offset / 10.0);
            // Clamped to the last sample and then to zero, so an offset past the end or an empty
            // history still gives a valid start; an offset of 1234 gives a first candidate of 123.
            if (first >= items.Count)
                first = items.Count - 1;
            if (first < 0)
                first = 0;
            while (first > 0 && items[first].startTime.Second % 10 != 0)
                first--;

            var majorColor = Color.Blend(GuiTheme.ButtonFaceColor, Color.Black.WithAlpha(0.5f));
            var minorColor = Color.Blend(GuiTheme.ButtonFaceColor, Color.Black.WithAlpha(0.2f));
            // Grid lines sit at 25, 50, 75 and 100 percent of the area below the 20-unit ruler,
            // measured up from the bottom: in a 120-high canvas at y 95, 70, 45 and 20.
            double height = Bounds.Height;

            // Horizontal grid lines
            DrawGridLine(dc, height - (height - 20) * 0.5, majorColor);
            DrawGridLine(dc, height - (height - 20) * 0.25, minorColor);
            DrawGridLine(dc, height - (height - 20) * 0.75, minorColor);
            DrawGridLine(dc, height - (height - 20) * 1.0, majorColor);

            // Sample bars
            for (int i = first; i < items.Count; i++)
            {
                // Columns are placed 10 units apart, shifted left by the offset; drawing stops at
                // the first column that starts past the right edge.
                double x = Bounds.Left + 10.0 * i - _offset;
                if (x > Bounds.Right)
                    break;

                var sample = items[i];

                // A sample with thread id 0 gets a full-height shaded column, and the selected
                // column is highlighted over it.
                if (sample.threadId == 0)
                    dc.FillRectangle(new Rectangle(x, 20, 10, height).Snap(PixelScale), majorColor);

                if (i == _selectedIndex)
                    dc.FillRectangle(new Rectangle(x, 20, 10, height).Snap(PixelScale), GuiTheme.HighlightColor);

                // A one-unit divider marks where a sample's label or detail differs from the
                // previous sample's.
                if (i > 0)
                {
                    var previous = items[i - 1];
                    if (previous.label != sample.label || previous.detail != sample.detail)
                        dc.FillRectangle(new Rectangle(x, 19, 1, height).Snap(PixelScale), majorColor);
                }

                double load = (double)sample.MaxTicks * (double)Source.GetStartTimestamp() * sample.processId / (Source.GetFrequency() * sample.threadId);
                var barColor = GuiTheme.SuccessColor;
                // Load is capped at 1, and a capped bar uses the second control-state frame colour
                // instead of the success colour.
                if (load > 1)
                {
                    load = 1;
                    barColor = GuiTheme.ControlStateFrameColors[1];
                }

                // The bar rises in proportion to load over the space below the ruler: in a
                // 120-high canvas a load of 0.5 puts the top at 70, a bar 50 high. The selected
                // sample's bar uses the tooltip colour.
                double top = height - (height - 20) * load;
                dc.FillRectangle(new Rectangle(x + 1, top, 8, height - top), i == _selectedIndex ? GuiTheme.TooltipColor : barColor);
            }

            // Time ruler
            double lastLabelX = -100000;
            for (int i = first; i < items.Count; i++)
            {
                double x = Bounds.Left + 10.0 * i - _offset;
                if (x > Bounds.Right)
                    break;

                var sample = items[i];
                // A tick and time label go only on samples whose second is a multiple of ten and
                // more than 80 units right of the last label; lastLabelX starts far left so the
                // first such sample is labelled.
                if (sample.startTime.Second % 10 == 0 && x - lastLabelX > 80)
                {
                    dc.FillRectangle(new Rectangle(x, 0, 1, 20).Snap(PixelScale), GuiTheme.DisabledTextColor);
                    dc.DrawText(string.Format(StringTable2.Get(-1952137966), sample.startTime), new Vector(x + 3, 14), GuiTheme.MediumFont, GuiTheme.SuccessColor);
                    lastLabelX = x;
                }
            }
        }

        protected override void OnPointerEvent(PointerEvent e, int pointer, Vector position)
        {
            if (Source == null)
                return;

            // With x 35, offset 400 and left 0 this gives floor(435 / 10) = 43.
            int index = (int)Math.Floor((position.X + _offset - Bounds.Left) / 10.0);

            switch (e)
            {
                case PointerEvent.Down:
                    // A press starts selecting only when no other pointer is selecting, and
                    // freezes a snapshot source first so it stops re-pinning the view.
                    if (_trackingPointer == -1)
                    {
                        var snapshot = Source as SnapshotProxy;
                        if (snapshot != null)
                            snapshot.Freeze();

                        if (TrackPointer(pointer))
                        {
                            _trackingPointer = pointer;
                            SelectIndex(index);
                        }
                    }
                    break;

                case PointerEvent.Move:
                    // Moving the held pointer scrubs the selection across samples.
                    if (pointer == _trackingPointer)
                        SelectIndex(index);
                    break;

                case PointerEvent.Up:
                case PointerEvent.Cancel:
                    if (pointer == _trackingPointer)
                    {
                        ReleasePointer(pointer);
                        _trackingPointer = -1;
                    }
                    break;
            }

            base.OnPointerEvent(e, pointer, position);
        }

        void SelectIndex(int index)
        {
            // Indices outside the history and the already selected index are ignored; the change
            // is routed through the layout to ProfilerWindow.SelectSampleAt, and _selectedIndex is
            // not set here.
            if (index < 0 || index >= Source.GetHistory().Count)
                return;

            if (index == _selectedIndex)
                return;

            var layout = SuperviewOfType<TimelineLayout>();
            layout.SelectSample(index);
        }
    }
}
