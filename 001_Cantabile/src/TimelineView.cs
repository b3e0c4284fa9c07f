/*
 * Shows a horizontal timeline for an ITransportHost sequence. A ruler sits on top, a waveform area
 * below it carries four markers (hover, selection start, selection end and playhead), and a
 * horizontal scrollbar sits at the bottom. All parts share one TimelineViewport that maps sequence
 * time to pixels. Zooming, scrolling, panning, pinching and flinging all end in a viewport range
 * change, and its Changed event redraws the ruler and waveform, reframes the handles and tells the
 * listener. Callers then run RefreshScrollbar to bring the scrollbar back in line. Mouse, touch
 * and key input are handled here rather than in the child views, and suppressNotify silences
 * listener callbacks while a change is made on a caller's behalf.
 */
using System;
using Cantabile;
using GuiKit;
using GuiKit.Composited;

internal sealed partial class TimelineView : LinearLayout
{
    /// <summary>
    /// Key codes compared against Key.KeyCode and passed to Keyboard.IsKeyPressed. KeyShift is also
    /// read by the nested viewport, where holding it inverts the snap setting.
    /// </summary>
    const int KeyShift = 16;
    const int KeyControl = 17;
    const int KeyAlt = 18;
    const int KeyPageUp = 33;
    const int KeyPageDown = 34;
    const int KeyEnd = 35;
    const int KeyHome = 36;
    const int KeyLeft = 37;
    const int KeyRight = 39;

    /// <summary>
    /// Supplies the length, play position and time conversions. While it is null, most public
    /// methods return early through viewport.HasSequence(), which reads the copy handed to the
    /// viewport in SetSequence.
    /// </summary>
    ITransportHost sequence;
    /// <summary>
    /// Receives cursor, viewport and selection notifications, plus seek and scrub calls from handle
    /// drags and key steps. The notification paths skip a null listener.
    /// </summary>
    ITimelineHost listener;
    WaveformView waveformView;
    TimeRuler ruler;
    Scrollbar scrollbar;
    TimelineHandle startHandle;
    TimelineHandle endHandle;
    TimelineHandle playHandle;
    /// <summary>
    /// Follows the mouse over the content. UpdateHoverHandle shows or hides it, and pointer
    /// handling hides it during drags.
    /// </summary>
    TimelineHandle hoverHandle;
    /// <summary>
    /// The handle under an active drag. It is set together with dragPointerId and both are cleared
    /// in EndHandleDrag.
    /// </summary>
    TimelineHandle draggingHandle;
    TimelineViewport viewport;
    /// <summary>
    /// The sequence length last pushed into scrollbar.Range. UpdateSequenceLength compares against
    /// it, so the scrollbar is only updated when the length really changes.
    /// </summary>
    long knownLength;
    TimeFormat timeFormat;
    bool snapToGrid;
    DisplayBase waveform;
    /// <summary>
    /// While true, NotifyViewportChanged, NotifySelectionChanged and RaiseCursorChanged still
    /// update state but do not call the listener.
    /// </summary>
    bool suppressNotify;
    /// <summary>
    /// RaiseCursorChanged fires only when the focused position differs from this value.
    /// </summary>
    long lastCursorPosition;
    /// <summary>
    /// Either waveformView or one of the TimelineHandle markers. GetFocusedPosition and
    /// StepPosition rely on any other value being a TimelineHandle.
    /// </summary>
    View focusedView;
    /// <summary>
    /// The last mouse position in view coordinates. It is used to put the hover handle back under
    /// the pointer after the visible range scrolls or zooms.
    /// </summary>
    Vector lastPointerPosition;
    /// <summary>
    /// Set when a pointer press is what gave this view focus. The first click on the content then
    /// only focuses it instead of also moving the playhead.
    /// </summary>
    bool focusJustTaken;
    /// <summary>
    /// -1 means no handle drag is in progress. The same convention holds for every pointer id field
    /// below.
    /// </summary>
    int dragPointerId = -1;
    double dragOffset;
    /// <summary>
    /// The pointer driving a zoom, select or touch range drag. rangeStart and rangeEnd are snapped
    /// sequence times at the press and at the current pointer, in either order.
    /// </summary>
    int rangePointerId = -1;
    RangeDragKind rangeKind;
    View rangeOverlay;
    long rangeStart;
    long rangeEnd;
    /// <summary>
    /// A touch pointer that long-pressed. It turns into a range drag once it moves at least
    /// SystemMetrics.TouchDragArea on either axis.
    /// </summary>
    int pendingTouchPointerId = -1;
    Vector pendingTouchPosition;
    /// <summary>
    /// The first touch pointer pans and a second one pinches. panTime and pinchTime are the
    /// sequence times that were under each finger when it went down, and the gesture keeps those
    /// times under the fingers.
    /// </summary>
    int panPointerId = -1;
    int pinchPointerId = -1;
    double panX;
    double pinchX;
    long panTime;
    long pinchTime;
    /// <summary>
    /// Timer.TickSeconds when a pinch ended. For the next 0.5 seconds single-finger pan updates are
    /// ignored and fling velocity is zeroed, so the finger left on the screen does not jerk the
    /// view.
    /// </summary>
    double pinchEndedAt;
    /// <summary>
    /// Non-null while a fling or overscroll settle is animating the scrollbar position.
    /// OnFlingUpdate disposes it and clears it when it stops running.
    /// </summary>
    OverscrollAnimation flingAnimation;
    VelocityCalculator velocity = new VelocityCalculator();
    /// <summary>
    /// True while the touch range menu is being tracked, so UpdateHoverHandle leaves the hover
    /// marker's visibility alone.
    /// </summary>
    bool showingMenu;

    public TimelineView()
        : base(Orientation.Vertical)
    {
        Height = 100;
        MinHeight = 80;
        Background = GuiTheme.ButtonFaceColor;
        TakesFocus = true;
        // The viewport must exist before the child views, because the ruler, the waveform view and
        // each handle take it in their constructors and subscribe to its Changed event.
        viewport = new TimelineViewport(this);
        InitSubViews = new View[]
        {
            ruler = new TimeRuler(viewport),
            waveformView = new WaveformView(viewport) { Width = -1, Height = -1 },
            scrollbar = new Scrollbar(Orientation.Horizontal)
            {
                Appearance = GuiTheme.VerticalScrollbar,
                PositionChanged = OnScrollbarMoved,
            },
        };

        // Each handle is a child of waveformView, so its frame height follows that view. The last
        // two arguments are the horizontal insets of its nine-slice image.
        waveformView.SubViews.Add(hoverHandle = new TimelineHandle(StringTable2.cca(-1951939732), viewport, 5, 5));
        waveformView.SubViews.Add(startHandle = new TimelineHandle(StringTable2.cca(-1951939832), viewport, 1, 15));
        waveformView.SubViews.Add(endHandle = new TimelineHandle(StringTable2.cca(-1951939807), viewport, 1, 15));
        waveformView.SubViews.Add(playHandle = new TimelineHandle(StringTable2.cca(-1951939591), viewport, 15, 1));

        // Every marker and the scrollbar stay hidden until SetSequence supplies a sequence and
        // RefreshScrollbar decides whether scrolling is needed.
        playHandle.Gone = true;
        startHandle.Gone = true;
        endHandle.Gone = true;
        hoverHandle.Gone = true;
        scrollbar.Gone = true;

        focusedView = waveformView;
        // This subscription is added after those made by the ruler, the waveform view and the four
        // handles. When the viewport changes, the listener therefore hears about it after they
        // have redrawn and reframed.
        viewport.AddChangedListener(NotifyViewportChanged);
        SetSnapToGrid(false);
    }

    public TimeFormat GetTimeFormat()
    {
        return timeFormat;
    }

    /// <summary>
    /// The ruler gets the new format so it can switch between bar and clock labels. SnapPixelToTime
    /// and StepPosition read the field to choose musical or realtime stepping.
    /// </summary>
    public void SetTimeFormat(TimeFormat value)
    {
        if (timeFormat != value)
        {
            timeFormat = value;
            ruler.SetTimeFormat(value);
        }
    }

    public bool GetSnapToGrid()
    {
        return snapToGrid;
    }

    public void SetSnapToGrid(bool value)
    {
        snapToGrid = value;
    }

    public ITimelineHost GetListener()
    {
        return listener;
    }

    public void SetListener(ITimelineHost value)
    {
        // Relayout can change the viewport's pixel range, and the new listener should not get a
        // viewport notification for it. suppressNotify is cleared again afterwards.
        suppressNotify = true;
        listener = value;
        OnLayoutChanged();
        suppressNotify = false;
    }

    public ITransportHost GetSequence()
    {
        return sequence;
    }

    /// <summary>
    /// With a sequence, shows its whole length across the pixel range inset by the edge margin,
    /// selects the whole length and puts the playhead at 0. With null, hides every marker and the
    /// scrollbar and falls back to a 0..100 placeholder range across the bare bounds.
    /// </summary>
    public void SetSequence(ITransportHost value)
    {
        sequence = value;
        if (sequence != null)
        {
            viewport.SetSequence(sequence);
            // SetRange is used instead of SetVisibleRange because the pixel range must be set at
            // the same time. It also avoids the minimum-span check that SetVisibleRange applies.
            viewport.SetRange(0, sequence.GetLength(), Bounds.Left + GetEdgeMargin(), Bounds.Right - GetEdgeMargin());
            scrollbar.Range = sequence.GetLength();
            RefreshScrollbar();
            startHandle.SetPosition(0);
            endHandle.SetPosition(sequence.GetLength());
            startHandle.Gone = false;
            endHandle.Gone = false;
            playHandle.SetPosition(0);
            playHandle.Gone = false;
            knownLength = sequence.GetLength();
        }
        else
        {
            viewport.SetSequence(null);
            viewport.SetRange(0, 100, Bounds.Left, Bounds.Right);
            scrollbar.Gone = true;
            startHandle.Gone = true;
            endHandle.Gone = true;
            playHandle.Gone = true;
            knownLength = 0;
        }
        // Cleared on both branches, whatever value it had before.
        suppressNotify = false;
    }

    public DisplayBase GetWaveform()
    {
        return waveform;
    }

    /// <summary>
    /// The display being replaced is disposed here, so this view owns what it is given. A caller
    /// must not use the old display after replacing it.
    /// </summary>
    public void SetWaveform(DisplayBase value)
    {
        if (waveform != null)
        {
            waveform.Dispose();
        }
        waveform = value;
        waveformView.SetWaveform(waveform);
    }

    /// <summary>
    /// An end at or before start means up to the end of the sequence; for example (1000, 0) shows
    /// 1000 to the sequence length. The listener is not told, because the caller asked for the
    /// change.
    /// </summary>
    public void SetVisibleRange(long start, long end)
    {
        if (!viewport.HasSequence())
            return;

        if (end <= start)
        {
            end = viewport.GetSequenceLength();
        }
        suppressNotify = true;
        viewport.SetVisibleRange(start, end);
        RefreshScrollbar();
        suppressNotify = false;
    }

    public long GetViewportStart()
    {
        return viewport.visibleStart;
    }

    public long GetViewportEnd()
    {
        return viewport.visibleEnd;
    }

    /// <summary>
    /// When the content has focus, the playhead position counts as the cursor. Otherwise the cursor
    /// is the focused handle's position, and it is 0 without a sequence.
    /// </summary>
    public long GetFocusedPosition()
    {
        if (!viewport.HasSequence())
            return 0;

        if (focusedView == waveformView)
            return playHandle.GetPosition();

        return ((TimelineHandle)focusedView).GetPosition();
    }

    /// <summary>
    /// Because lastCursorPosition is updated even while notifications are suppressed, a later call
    /// at the same position stays silent.
    /// </summary>
    public void RaiseCursorChanged()
    {
        long position = GetFocusedPosition();
        if (position == lastCursorPosition)
            return;

        lastCursorPosition = position;
        if (listener != null && !suppressNotify)
        {
            listener.OnCursorChanged();
        }
    }

    void NotifyViewportChanged()
    {
        if (listener != null && !suppressNotify)
        {
            listener.OnViewportChanged();
        }
    }

    /// <summary>
    /// After telling the listener, checks whether the sequence length has changed, so the scrollbar
    /// range keeps pace with edits that arrive alongside selection changes.
    /// </summary>
    void NotifySelectionChanged()
    {
        if (listener != null && !suppressNotify)
        {
            listener.OnSelectionChanged();
        }
        UpdateSequenceLength();
    }

    void UpdateSequenceLength()
    {
        if (viewport.GetSequenceLength() == knownLength)
            return;

        knownLength = viewport.GetSequenceLength();
        scrollbar.Range = viewport.GetSequenceLength();
        RefreshScrollbar();
    }

    /// <summary>
    /// Clears the old view's Selected state and marks the new one only while this view holds focus.
    /// The cursor notification follows because the focused position may now mean a different
    /// handle.
    /// </summary>
    void SetFocusedView(View view)
    {
        if (focusedView == view)
            return;

        if (focusedView != null)
        {
            focusedView.StateSelected = false;
        }
        focusedView = view;
        if (focusedView != null && FocusPresence != Presence.None)
        {
            focusedView.StateSelected = true;
        }
        RaiseCursorChanged();
    }

    public void InvalidateRuler()
    {
        ruler.Invalidate();
    }

    /// <summary>
    /// Moves the playhead marker to the sequence play position and, when follow is set, scrolls to
    /// keep it in view. Nothing happens while the user is dragging the playhead, so playback cannot
    /// pull the marker out from under the pointer.
    /// </summary>
    public void FollowPlayhead(bool follow)
    {
        if (draggingHandle == playHandle)
            return;

        if (listener != null)
        {
            long position = sequence == null ? 0 : sequence.GetPlayPosition();

            // Don't chase the playhead while it's inside a fully visible selection
            if (position >= startHandle.GetPosition() && position <= endHandle.GetPosition() &&
                viewport.ContainsTime(startHandle.GetPosition()) && viewport.ContainsTime(endHandle.GetPosition()))
            {
                // In that case the whole selection is already on screen, so no scrolling is needed
                // to see the playhead.
                follow = false;
            }

            // Following only applies while the scrollbar is shown, that is while part of the
            // sequence is off screen.
            if (!scrollbar.Gone & follow)
            {
                // For example, with a visible range of 0..1000 the span is 1000, the 5% edge falls
                // at 50 and the 95% edge at 950.
                long span = viewport.visibleEnd - viewport.visibleStart;
                long lowerEdge = viewport.visibleStart + span * 5 / 100;
                long upperEdge = viewport.visibleStart + span * 95 / 100;
                // A jump to or past either edge triggers a scroll. The check against the marker's
                // old position means a playhead that is already sitting at an edge does not keep
                // retriggering it.
                if (playHandle.GetPosition() > viewport.visibleStart && position <= lowerEdge ||
                    playHandle.GetPosition() < viewport.visibleEnd && position >= upperEdge)
                {
                    // Continuing the example, a position of 960 gives a new start of 910 and a
                    // view of 910..1910, which puts the playhead 5% in from the left edge. The
                    // start is clamped at 0.
                    long newStart = position - span * 5 / 100;
                    if (newStart < 0)
                        newStart = 0;
                    viewport.SetVisibleRange(newStart, newStart + span);
                    RefreshScrollbar();
                }
            }

            // The marker moves whether or not the view scrolled.
            playHandle.SetPosition(position);
        }
        RaiseCursorChanged();
    }

    /// <summary>
    /// Copies the visible span and start into the scrollbar's page size and position, then shows or
    /// hides it according to Required. The hover marker is reset under the last pointer x because
    /// the time at that pixel may have changed.
    /// </summary>
    public void RefreshScrollbar()
    {
        bool wasGone = scrollbar.Gone;
        scrollbar.PageSize = viewport.visibleEnd - viewport.visibleStart;
        scrollbar.Position = viewport.visibleStart;
        scrollbar.Gone = !scrollbar.Required;
        hoverHandle.SetPosition(viewport.PixelToTime(lastPointerPosition.X));
        // When the scrollbar has just disappeared, the view snaps back to time 0. The nested
        // RefreshScrollbar call inside ScrollTo sees wasGone as true, so it does not recurse
        // again.
        if (scrollbar.Gone && !wasGone)
        {
            ScrollTo(0);
        }
    }

    /// <summary>
    /// The scrollbar is the source of this change, so the viewport keeps its span and only takes
    /// the new start, without calling RefreshScrollbar.
    /// </summary>
    public void OnScrollbarMoved()
    {
        long start = (long)scrollbar.Position;
        viewport.SetVisibleRange(start, start + viewport.visibleEnd - viewport.visibleStart);
    }

    public void ShowFullRange()
    {
        if (viewport.HasSequence())
        {
            viewport.SetVisibleRange(0, viewport.GetSequenceLength());
            RefreshScrollbar();
        }
    }

    public void ZoomIn()
    {
        ZoomAroundPoint(1.1, (viewport.visibleEnd + viewport.visibleStart) / 2);
    }

    public void ZoomOut()
    {
        ZoomAroundPoint(0.9, (viewport.visibleEnd + viewport.visibleStart) / 2);
    }

    /// <summary>
    /// Shows a window that starts 1000 realtime units before the playhead and runs 15,000,000 units
    /// long. ToRealtime values are treated as microseconds by DrawTimeRuler, which makes this a 15
    /// second window, converted back into sequence time. If that window covers the whole sequence,
    /// the full range is shown instead.
    /// </summary>
    public void ZoomToDefaultWindow()
    {
        if (!viewport.HasSequence())
            return;

        long startMicros = sequence.ToRealtime(sequence == null ? 0 : sequence.GetPlayPosition()) - 1000;
        if (startMicros < 0)
            startMicros = 0;
        long endMicros = startMicros + 15000000;

        long start = sequence.FromRealtime(startMicros);
        long end = sequence.FromRealtime(endMicros);
        if (end - start >= viewport.GetSequenceLength())
        {
            ShowFullRange();
            return;
        }

        viewport.SetVisibleRange(start, end);
        RefreshScrollbar();
    }

    /// <summary>
    /// Fits the view to the selection, widened by one pixel on each side at the current scale so
    /// both markers stay on screen. The result is clamped to 0 and the sequence length.
    /// </summary>
    public void ZoomToHandles()
    {
        if (!viewport.HasSequence())
            return;

        double left = viewport.TimeToPixel(startHandle.GetPosition()) - 1;
        double right = viewport.TimeToPixel(endHandle.GetPosition()) + 1;
        long start = viewport.PixelToTime(left);
        long end = viewport.PixelToTime(right);
        if (start < 0)
            start = 0;
        if (end > viewport.GetSequenceLength())
            end = viewport.GetSequenceLength();

        viewport.SetVisibleRange(start, end);
        RefreshScrollbar();
    }

    public long GetPlayheadPosition()
    {
        if (viewport.HasSequence())
            return playHandle.GetPosition();
        return 0;
    }

    /// <summary>
    /// Reversed arguments are swapped, so a drag in either direction gives the same range.
    /// </summary>
    public void SetViewportRange(long start, long end)
    {
        if (end < start)
        {
            long temp = end;
            end = start;
            start = temp;
        }

        // A span narrower than 5 time units leaves the view unchanged.
        if (end - start < 5)
        {
            end = start + 5;
            return;
        }

        viewport.SetVisibleRange(start, end);
        RefreshScrollbar();
    }

    /// <summary>
    /// Scales the visible span by factor while keeping time at the same fraction of the width; a
    /// factor above 1 widens the span and one below 1 narrows it. For example, with a view of
    /// 1000..2000, time 1250 and factor 0.9, the ratio is 0.25 and the new span 900. The new start
    /// is 1250 − 225 = 1025, the view becomes 1025..1925, and 1250 stays a quarter of the way in.
    /// </summary>
    public void ZoomAroundPoint(double factor, long time)
    {
        if (!viewport.HasSequence())
            return;

        double ratio = (double)(time - viewport.visibleStart) / (double)(viewport.visibleEnd - viewport.visibleStart);
        long newSpan = (long)((viewport.visibleEnd - viewport.visibleStart) * factor);
        // A span wider than the sequence simply shows the whole sequence.
        if (newSpan > viewport.GetSequenceLength())
        {
            viewport.SetVisibleRange(0, viewport.GetSequenceLength());
        }
        else
        {
            long newStart = time - (long)(newSpan * ratio);
            if (newStart < 0)
                newStart = 0;
            long newEnd = newStart + newSpan;
            // An end past the sequence is pulled back by shifting the whole window left, but never
            // to before 0. For example, with length 2000, start 1200 and span 1000, the overflow
            // is 200 and the window becomes 1000..2000.
            if (newEnd > viewport.GetSequenceLength())
            {
                long overflow = newEnd - viewport.GetSequenceLength();
                if (overflow > newStart)
                    overflow = newStart;
                newStart -= overflow;
                newEnd -= overflow;
            }
            viewport.SetVisibleRange(newStart, newEnd);
        }
        RefreshScrollbar();
    }

    /// <summary>
    /// Keeps the current span and clamps only the start at 0. Running past the end is limited by
    /// the scrollbar and by callers such as StepPosition.
    /// </summary>
    public void ScrollTo(long start)
    {
        if (start < 0)
            start = 0;
        viewport.SetVisibleRange(start, start + viewport.visibleEnd - viewport.visibleStart);
        RefreshScrollbar();
    }

    /// <summary>
    /// Converts a pixel distance into a time distance at the current scale by mapping two pixels
    /// that far apart. For example, a span of 1000 over 500 pixels with pixels = 50 gives a delta
    /// of 100.
    /// </summary>
    public void ScrollByPixels(double pixels)
    {
        if (!viewport.HasSequence())
            return;

        long delta = viewport.PixelToTime(10 + pixels) - viewport.PixelToTime(10);
        long start = viewport.visibleStart + delta;
        ScrollTo(start);
    }

    /// <summary>
    /// With the content focused, steps scroll the view: Small scrolls 1/50 of the width, Medium
    /// 1/10, Large a full width, and End jumps to either end. With a handle focused, steps move
    /// that handle in realtime or musical units, depending on timeFormat.
    /// </summary>
    public void StepPosition(int direction, SeekStep step)
    {
        if (!viewport.HasSequence())
            return;

        if (focusedView == waveformView)
        {
            switch (step)
            {
                case SeekStep.Small:
                    ScrollByPixels(Bounds.Width * direction / 50.0);
                    return;

                case SeekStep.Medium:
                    ScrollByPixels(Bounds.Width * direction / 10.0);
                    return;

                case SeekStep.Large:
                    ScrollByPixels(Bounds.Width * direction);
                    return;

                case SeekStep.End:
                    if (direction < 0)
                    {
                        ScrollTo(0);
                        return;
                    }
                    ScrollTo(viewport.GetSequenceLength() - (viewport.visibleEnd - viewport.visibleStart));
                    return;
            }
            return;
        }

        var handle = focusedView as TimelineHandle;
        if (handle == null)
            return;

        long position = handle.GetPosition();
        if (step == SeekStep.End)
        {
            // End moves a handle to 0 or to the sequence length. The hover handle reads the length
            // through the viewport.
            if (direction < 0)
                position = 0;
            else
                position = focusedView == hoverHandle ? viewport.GetSequenceLength() : sequence.GetLength();
        }
        else if (timeFormat == TimeFormat.Realtime)
        {
            // Realtime steps are 100,000, 500,000 and 5,000,000 units (0.1, 0.5 and 5 seconds in
            // the microseconds DrawTimeRuler assumes), added in realtime and converted back to
            // sequence time.
            position = sequence.ToRealtime(position);
            switch (step)
            {
                case SeekStep.Small:
                    position += direction * 100000;
                    break;

                case SeekStep.Medium:
                    position += direction * 500000;
                    break;

                case SeekStep.Large:
                    position += direction * 5000000;
                    break;
            }
            position = sequence.FromRealtime(position);
        }
        else
        {
            // Musical steps work on bar and beat numbers and then convert back. Small moves one
            // beat, Medium moves to a bar start, and Large moves eight bars.
            var musical = sequence.ToMusicalPosition(position);
            switch (step)
            {
                case SeekStep.Small:
                    if (musical.Beat == 0 && direction < 0)
                    {
                        // Step back to the last beat of the previous bar
                        musical.Measure--;
                        // The time signature is looked up at the start of the previous bar, so a
                        // bar of a different meter lands on its own last beat. At bar 0 or below,
                        // the beat stays 0 and the bar is clamped further down.
                        musical.Beat = 0;
                        if (musical.Measure > 0)
                        {
                            int index = sequence.GetTimeSignatureIndex(sequence.FromMusicalPosition(musical));
                            musical.Beat = sequence.GetTickSteps()[index].BeatsPerBar - 1;
                        }
                    }
                    else
                    {
                        // Adding 0.5 before the int cast rounds a fractional beat to the nearest
                        // whole beat after the step. For example, beat 2.3 forward gives (int)3.8
                        // = 3, and beat 2.6 forward gives (int)4.1 = 4.
                        musical.Beat = (int)(musical.Beat + direction + 0.5);
                    }
                    break;

                case SeekStep.Medium:
                    // Going back from inside a bar first lands on that bar's start. Only a further
                    // step back moves to the previous bar.
                    if (direction < 0 && musical.Beat != 0)
                    {
                        musical.Beat = 0;
                    }
                    else
                    {
                        musical.Measure += direction;
                        musical.Beat = 0;
                    }
                    break;

                case SeekStep.Large:
                    musical.Measure += direction * 8;
                    musical.Beat = 0;
                    if (musical.Measure < 0)
                        musical.Measure = 0;
                    break;
            }

            if (musical.Measure < 0)
                musical.Measure = 0;

            position = sequence.FromMusicalPosition(musical);
        }

        if (position < 0)
            position = 0;

        // Only a real move counts. Selection handles notify the listener, the playhead asks the
        // listener to seek, and the view scrolls to keep the new position on screen.
        if (handle.GetPosition() != position)
        {
            handle.SetPosition(position);
            if (handle == startHandle || handle == endHandle)
            {
                NotifySelectionChanged();
            }
            else if (handle == playHandle)
            {
                listener.Seek(handle.GetPosition());
            }
            EnsureVisible(position);
        }
    }

    /// <summary>
    /// Scrolls only when time is outside the visible range, and leaves it 50 pixels inside the
    /// nearer edge at the current scale. For example, with 2 time units per pixel, a time 100 past
    /// the end scrolls so that it sits 50 pixels left of the right edge.
    /// </summary>
    public void EnsureVisible(long time)
    {
        if (!viewport.HasSequence())
            return;

        if (time < 0)
            time = 0;

        if (time < viewport.visibleStart)
        {
            ScrollTo(viewport.PixelToTime(viewport.TimeToPixel(time) - 50));
        }

        if (time > viewport.visibleEnd)
        {
            ScrollTo(viewport.PixelToTime(viewport.TimeToPixel(time) + 50) - (viewport.visibleEnd - viewport.visibleStart));
        }
    }

    public void SelectStartHandle()
    {
        SetFocusedView(startHandle);
    }

    public void SelectEndHandle()
    {
        SetFocusedView(endHandle);
    }

    public void SelectPlayHandle()
    {
        SetFocusedView(playHandle);
    }

    public void SelectContent()
    {
        SetFocusedView(waveformView);
    }

    /// <summary>
    /// If the new start reaches or passes the end, the end handle is reset to the sequence length,
    /// so the selection stays non-empty while the length is positive.
    /// </summary>
    public void SetSelectionStart(long time)
    {
        if (!viewport.HasSequence())
            return;

        SetSelectionStartRaw(time);
        if (startHandle.GetPosition() >= endHandle.GetPosition())
        {
            endHandle.SetPosition(sequence.GetLength());
        }
        NotifySelectionChanged();
        RaiseCursorChanged();
    }

    /// <summary>
    /// The mirror of SetSelectionStart: an end at or before the start resets the start to 0.
    /// </summary>
    public void SetSelectionEnd(long time)
    {
        if (!viewport.HasSequence())
            return;

        SetSelectionEndRaw(time);
        if (endHandle.GetPosition() <= startHandle.GetPosition())
        {
            startHandle.SetPosition(0);
        }
        NotifySelectionChanged();
        RaiseCursorChanged();
    }

    public long GetSelectionStart()
    {
        return startHandle.GetPosition();
    }

    /// <summary>
    /// Moves the marker without enforcing order or notifying. Range drags use it for the start and
    /// then call SetSelectionEnd to notify once.
    /// </summary>
    public void SetSelectionStartRaw(long time)
    {
        startHandle.SetPosition(time);
        UpdateSequenceLength();
    }

    public long GetSelectionEnd()
    {
        return endHandle.GetPosition();
    }

    public void SetSelectionEndRaw(long time)
    {
        // An end of 0 or less means the whole length when a sequence is present.
        if (time <= 0 && viewport.HasSequence())
        {
            time = sequence.GetLength();
        }
        endHandle.SetPosition(time);
        UpdateSequenceLength();
    }

    /// <summary>
    /// The focused marker or the content is drawn as selected only when this view itself, and not a
    /// child, holds focus.
    /// </summary>
    public override void OnFocusPresenceChanged()
    {
        base.OnFocusPresenceChanged();
        if (focusedView != null)
        {
            focusedView.StateSelected = FocusPresence == Presence.Self;
        }
        UpdateHoverHandle();
    }

    /// <summary>
    /// Left and Right step by Medium, or by Small with Shift held. Page keys step Large, and Home
    /// and End jump. The base handler still sees every key.
    /// </summary>
    protected override void OnKeyEvent(Key key)
    {
        if (!viewport.HasSequence())
            return;

        if (key.EventKind == KeyEventKind.Down)
        {
            switch (key.KeyCode)
            {
                case KeyLeft:
                    StepPosition(-1, Keyboard.IsKeyPressed(KeyShift) ? SeekStep.Small : SeekStep.Medium);
                    break;

                case KeyRight:
                    StepPosition(1, Keyboard.IsKeyPressed(KeyShift) ? SeekStep.Small : SeekStep.Medium);
                    break;

                case KeyPageUp:
                    StepPosition(-1, SeekStep.Large);
                    break;

                case KeyPageDown:
                    StepPosition(1, SeekStep.Large);
                    break;

                case KeyHome:
                    StepPosition(-1, SeekStep.End);
                    break;

                case KeyEnd:
                    StepPosition(1, SeekStep.End);
                    break;
            }
        }

        base.OnKeyEvent(key);
    }

    /// <summary>
    /// Apart from the scrollbar, this view claims every point in its frame. Handles and the
    /// waveform never receive pointers themselves; HitTestHandle decides what was grabbed.
    /// </summary>
    public override View HitTest(PointerKind pointerKind, Vector point, bool invert)
    {
        var hit = base.HitTest(pointerKind, point, invert);
        if (hit == scrollbar)
            return hit;

        if (!Frame.Contains(point))
            return null;

        return this;
    }

    /// <summary>
    /// Finds the marker within grabbing distance of a point. The start and end markers respond in a
    /// band along the bottom and the playhead in a band just under the ruler. The band is 14 pixels
    /// and the half width is half the playhead frame width; both double for touch, and only the
    /// band doubles for a mouse on touch-capable systems.
    /// </summary>
    TimelineHandle HitTestHandle(Vector position, PointerKind pointerKind)
    {
        double halfWidth = playHandle.Frame.Width / 2;
        double band = 14;
        if (pointerKind == PointerKind.Touch)
        {
            band *= 2;
            halfWidth *= 2;
        }
        else if (SystemMetrics.IsTouchSupported)
        {
            band *= 2;
        }

        // Selection handles are grabbed along the bottom edge
        if (position.Y > Bounds.Height - band - (scrollbar.Gone ? 0 : scrollbar.Thickness))
        {
            // A hidden marker gets an infinite distance so it can never be near. When both
            // selection markers are in range, for example when they overlap, the closer one wins.
            double startDistance = !startHandle.Gone ? startHandle.Frame.Center.X - position.X : double.MaxValue;
            double endDistance = !endHandle.Gone ? endHandle.Frame.Center.X - position.X : double.MaxValue;
            bool nearStart = Math.Abs(startDistance) < halfWidth;
            bool nearEnd = Math.Abs(endDistance) < halfWidth;
            if (nearStart && nearEnd)
            {
                if (Math.Abs(startDistance) < Math.Abs(endDistance))
                    return startHandle;
                return endHandle;
            }
            if (nearStart)
                return startHandle;
            if (nearEnd)
                return endHandle;
            return null;
        }

        // The play handle is grabbed just below the ruler
        if (position.Y >= ruler.Frame.Height && position.Y < ruler.Frame.Height + band)
        {
            double playDistance = !playHandle.Gone ? playHandle.Frame.Center.X - position.X : double.MaxValue;
            if (Math.Abs(playDistance) < halfWidth)
                return playHandle;
        }

        return null;
    }

    /// <summary>
    /// Over a grabbable marker, the pointer becomes a horizontal resize cursor and the hover marker
    /// is hidden so two markers do not show.
    /// </summary>
    public override void OnSetCursor(Vector position)
    {
        if (viewport.HasSequence())
        {
            if (HitTestHandle(position, PointerKind.Mouse) != null)
            {
                Cursor.Kind = CursorKind.SizeWE;
                hoverHandle.Gone = true;
                return;
            }
            UpdateHoverHandle();
        }
        base.OnSetCursor(position);
    }

    /// <summary>
    /// Focus is taken on any press and the rest is split by pointer kind. A mouse drags a handle
    /// or, with modifier keys held, a range. Touch pans and pinches, grabs handles, or starts a
    /// range after a long press. The base handler is called last for every event.
    /// </summary>
    protected override void OnPointerEvent(PointerEvent ev, int pointerId, Vector position)
    {
        if (ev == PointerEvent.Down)
        {
            if (FocusPresence == Presence.None)
            {
                focusJustTaken = true;
                TakeFocus();
            }
            else
            {
                focusJustTaken = false;
            }
        }

        if (GetPointerKind(pointerId) == PointerKind.Mouse)
        {
            switch (ev)
            {
                case PointerEvent.Down:
                    if (viewport.HasSequence() && rangePointerId == -1 && dragPointerId == -1)
                    {
                        // Holding Z starts a zoom range and Alt a selection range. Alt is checked
                        // second, so it wins when both are held.
                        var kind = RangeDragKind.None;
                        if (Keyboard.IsLetterPressed('Z'))
                            kind = RangeDragKind.Zoom;
                        if (Keyboard.IsKeyPressed(KeyAlt))
                            kind = RangeDragKind.Select;
                        if (kind != RangeDragKind.None)
                        {
                            BeginRangeDrag(pointerId, position, kind);
                            return;
                        }

                        var handle = HitTestHandle(position, GetPointerKind(pointerId));
                        if (handle == null)
                        {
                            // A press on empty content that is not yet focused only focuses it.
                            // Once the content is focused, a press jumps the playhead to the
                            // snapped pointer time and starts dragging it, while keyboard focus
                            // stays on the content.
                            if (focusedView != waveformView || focusJustTaken)
                            {
                                SetFocusedView(waveformView);
                                return;
                            }
                            handle = playHandle;
                            playHandle.SetPosition(viewport.SnapPixelToTime(position.X));
                            SetFocusedView(waveformView);
                        }
                        else
                        {
                            SetFocusedView(handle);
                        }
                        BeginHandleDrag(pointerId, position, handle);
                    }
                    break;

                case PointerEvent.Up:
                    // Both end calls are made on every release. Each one ignores pointers that are
                    // not its own.
                    EndRangeDrag(pointerId, position);
                    EndHandleDrag(pointerId, position);
                    if (Bounds.Contains(position))
                    {
                        UpdateHoverHandle();
                    }
                    break;

                case PointerEvent.Move:
                    // Mouse moves and drags keep the hover marker at the snapped time under the
                    // pointer, and record the position for RefreshScrollbar and OnFlingUpdate.
                    lastPointerPosition = position;
                    hoverHandle.SetPosition(viewport.SnapPixelToTime(position.X));
                    break;

                case PointerEvent.Drag:
                    lastPointerPosition = position;
                    hoverHandle.SetPosition(viewport.SnapPixelToTime(position.X));
                    UpdateRangeDrag(pointerId, position);
                    UpdateHandleDrag(pointerId, position);
                    break;

                case PointerEvent.Cancel:
                    CancelRangeDrag(pointerId, position);
                    EndHandleDrag(pointerId, position);
                    break;
            }
        }
        else
        {
            switch (ev)
            {
                case PointerEvent.Down:
                    // Touch never shows the hover marker.
                    hoverHandle.Gone = true;
                    if (viewport.HasSequence() && rangePointerId == -1 && dragPointerId == -1)
                    {
                        var handle = HitTestHandle(position, GetPointerKind(pointerId));
                        if (handle == null)
                        {
                            BeginPan(pointerId, position);
                            SetFocusedView(waveformView);
                        }
                        else
                        {
                            SetFocusedView(handle);
                            BeginHandleDrag(pointerId, position, handle);
                        }
                    }
                    break;

                case PointerEvent.Up:
                    EndHandleDrag(pointerId, position);
                    EndRangeDrag(pointerId, position);
                    EndPan(pointerId, position);
                    if (Bounds.Contains(position))
                    {
                        UpdateHoverHandle();
                    }
                    break;

                case PointerEvent.Drag:
                    UpdatePan(pointerId, position);
                    UpdateRangeDrag(pointerId, position);
                    UpdateHandleDrag(pointerId, position);
                    break;

                case PointerEvent.Cancel:
                    EndPan(pointerId, position);
                    EndHandleDrag(pointerId, position);
                    CancelRangeDrag(pointerId, position);
                    break;

                case PointerEvent.LongPress:
                    Console.WriteLine(StringTable2.cca(-1951939692));
                    // A long press stops any pan and arms a pending range that becomes live once
                    // the finger moves far enough.
                    EndPan(panPointerId, position);
                    BeginPendingTouch(pointerId, position);
                    break;
            }
        }

        base.OnPointerEvent(ev, pointerId, position);
    }

    /// <summary>
    /// Only one handle drag runs at a time. The pointer is captured so drags that leave the view
    /// still arrive here.
    /// </summary>
    void BeginHandleDrag(int pointerId, Vector position, TimelineHandle handle)
    {
        if (dragPointerId != -1 || draggingHandle != null)
            return;

        CapturePointer(pointerId);
        dragPointerId = pointerId;
        draggingHandle = handle;
        // The offset keeps the grab point steady. For example, with the handle centre at 200 and a
        // press at 204, the offset is 4, and moving the pointer to 254 puts the centre at 250.
        dragOffset = position.X - draggingHandle.Frame.Center.X;
        hoverHandle.Gone = true;
        if (handle == playHandle)
        {
            // Dragging the playhead puts the listener into scrub mode until EndHandleDrag seeks
            // and ends it.
            listener.BeginScrub();
        }
    }

    void UpdateHandleDrag(int pointerId, Vector position)
    {
        if (dragPointerId != pointerId || draggingHandle == null)
            return;

        // Every move snaps the handle and raises a cursor change. Selection notifications wait
        // until the drag ends.
        draggingHandle.SetPosition(viewport.SnapPixelToTime(position.X - dragOffset));
        RaiseCursorChanged();
    }

    void EndHandleDrag(int pointerId, Vector position)
    {
        if (dragPointerId != pointerId)
            return;

        // Finishing the drag commits it. The playhead seeks before the scrub ends, and selection
        // handles go through the setters that keep start before end and notify.
        if (draggingHandle == playHandle)
        {
            listener.Seek(playHandle.GetPosition());
            listener.EndScrub();
        }
        if (draggingHandle == startHandle)
        {
            SetSelectionStart(startHandle.GetPosition());
        }
        if (draggingHandle == endHandle)
        {
            SetSelectionEnd(endHandle.GetPosition());
        }

        dragPointerId = -1;
        draggingHandle = null;
    }

    /// <summary>
    /// Ignored while a range drag is already running.
    /// </summary>
    void BeginPendingTouch(int pointerId, Vector position)
    {
        if (rangePointerId != -1)
            return;

        pendingTouchPointerId = pointerId;
        pendingTouchPosition = position;
    }

    /// <summary>
    /// Creates a translucent overlay inside the waveform area, anchored at the snapped press time
    /// with zero width, and captures the pointer.
    /// </summary>
    void BeginRangeDrag(int pointerId, Vector position, RangeDragKind kind)
    {
        if (rangePointerId != -1 || rangeOverlay != null)
            return;

        rangeKind = kind;
        rangeOverlay = new View()
        {
            Background = new Color(GuiTheme.TooltipColor, 0.3f),
        };
        waveformView.SubViews.Add(rangeOverlay);
        rangeStart = viewport.SnapPixelToTime(position.X);
        rangeEnd = rangeStart;
        UpdateRangeOverlay();
        hoverHandle.Gone = true;
        rangePointerId = pointerId;
        CapturePointer(pointerId);
    }

    void UpdateRangeDrag(int pointerId, Vector position)
    {
        if (pendingTouchPointerId == pointerId)
        {
            // Moving at least TouchDragArea on either axis turns the pending long press into a
            // touch range that starts where the press was made. The recursive call then stretches
            // it to the current position; the pending id is cleared first so the recursion skips
            // this branch.
            if (Math.Abs(position.X - pendingTouchPosition.X) >= SystemMetrics.TouchDragArea ||
                Math.Abs(position.Y - pendingTouchPosition.Y) >= SystemMetrics.TouchDragArea)
            {
                pendingTouchPointerId = -1;
                BeginRangeDrag(pointerId, pendingTouchPosition, RangeDragKind.Touch);
                UpdateRangeDrag(pointerId, position);
            }
        }

        // The far end follows the pointer snapped to the grid.
        if (rangeOverlay != null)
        {
            rangeEnd = viewport.SnapPixelToTime(position.X);
            UpdateRangeOverlay();
        }
    }

    void EndRangeDrag(int pointerId, Vector position)
    {
        if (pointerId == pendingTouchPointerId)
        {
            pendingTouchPointerId = -1;
        }

        if (pointerId != rangePointerId)
            return;

        // A zero-width range does nothing. Otherwise a zoom range sets the view, a select range
        // sets the selection, and a touch range offers both choices in a popup menu.
        if (rangeStart != rangeEnd)
        {
            if (rangeKind == RangeDragKind.Zoom)
            {
                SetViewportRange(rangeStart, rangeEnd);
            }
            if (rangeKind == RangeDragKind.Select)
            {
                SetSelectionStartRaw(Math.Min(rangeStart, rangeEnd));
                SetSelectionEnd(Math.Max(rangeStart, rangeEnd));
            }
            if (rangeKind == RangeDragKind.Touch)
            {
                var menu = new Menu((string)null);
                menu.InitItems = new MenuItem[]
                {
                    new MenuItem(StringTable2.cca(-1951939707), (string)null)
                    {
                        Clicked = OnZoomToRange,
                    },
                    new MenuItem(StringTable2.cca(-1951939655), (string)null)
                    {
                        Clicked = (MenuItem item) =>
                        {
                            SetSelectionStartRaw(Math.Min(rangeStart, rangeEnd));
                            SetSelectionEnd(Math.Max(rangeStart, rangeEnd));
                        },
                    },
                };
                // The flag covers the TrackPopupMenu call, so hover updates triggered during it
                // leave the marker as it was.
                showingMenu = true;
                TrackPopupMenu(menu, position, GetPointerKind(pointerId));
                showingMenu = false;
            }
        }

        rangePointerId = -1;
        rangeOverlay.RemoveFromSuperview();
        rangeOverlay = null;
        rangeKind = RangeDragKind.None;
    }

    /// <summary>
    /// Drops the overlay and the pending touch without acting on the range.
    /// </summary>
    void CancelRangeDrag(int pointerId, Vector position)
    {
        if (pointerId == pendingTouchPointerId)
        {
            pendingTouchPointerId = -1;
        }

        if (rangeOverlay != null)
        {
            rangeOverlay.RemoveFromSuperview();
            rangeOverlay = null;
        }
        rangePointerId = -1;
    }

    void UpdateRangeOverlay()
    {
        // The overlay spans the two times in either order and the full height of the waveform
        // area.
        double left = viewport.TimeToPixel(Math.Min(rangeStart, rangeEnd));
        double right = viewport.TimeToPixel(Math.Max(rangeStart, rangeEnd));
        rangeOverlay.Frame = new Rectangle(left, 0, right - left, waveformView.Bounds.Height);
    }

    /// <summary>
    /// The first touch pointer starts a pan. Any fling is stopped, overscroll is enabled, velocity
    /// tracking is reset and the time under the finger becomes the anchor. The raw mapping keeps
    /// off-range positions linear. A second pointer starts a pinch and both are captured; further
    /// pointers are ignored.
    /// </summary>
    void BeginPan(int pointerId, Vector position)
    {
        if (panPointerId == -1)
        {
            StopFling();
            scrollbar.Overscroll = true;
            TrackPointer(pointerId);
            velocity.Reset();
            velocity.Update(position);
            panPointerId = pointerId;
            panX = position.X;
            panTime = viewport.PixelToTimeRaw(position.X);
            return;
        }

        if (pinchPointerId == -1)
        {
            CapturePointer(panPointerId);
            CapturePointer(pointerId);
            pinchPointerId = pointerId;
            pinchX = position.X;
            pinchTime = viewport.PixelToTimeRaw(position.X);
        }
    }

    void UpdatePan(int pointerId, Vector position)
    {
        if (panPointerId == pointerId)
        {
            velocity.Update(position);
            panX = position.X;
            if (pinchPointerId == -1)
            {
                // Ignore the remaining finger for a moment after a pinch ends
                if (Timer.TickSeconds - pinchEndedAt < 0.5)
                    return;

                // Keeps panTime under the finger. For example, with a span of 1000 over 500 pixels
                // and pixelLeft 0, an anchor of 400 and a finger at x = 100 give a start of 400 −
                // 100 × 2 = 200.
                long start = (long)(panTime - (position.X - viewport.pixelLeft) * (viewport.visibleEnd - viewport.visibleStart) / (viewport.pixelRight - viewport.pixelLeft));
                viewport.SetVisibleRange(start, start + viewport.visibleEnd - viewport.visibleStart);
                RefreshScrollbar();
                return;
            }
            UpdatePinch();
            return;
        }

        if (pinchPointerId == pointerId)
        {
            pinchX = position.X;
            UpdatePinch();
        }
    }

    /// <summary>
    /// Solves for the scale and start that put both anchored times under both fingers. For example,
    /// times 1000 and 2000 at x = 100 and 300 give 5 time units per pixel; with pixels 0..500 the
    /// view becomes 500..3000. A span wider than the sequence becomes the whole sequence.
    /// </summary>
    void UpdatePinch()
    {
        long lowTime = Math.Min(panTime, pinchTime);
        long highTime = Math.Max(panTime, pinchTime);
        double lowX = Math.Min(panX, pinchX);
        double highX = Math.Max(panX, pinchX);
        double timePerPixel = (highTime - lowTime) / (highX - lowX);
        long start = (long)(lowTime - (lowX - viewport.pixelLeft) * timePerPixel);
        long end = (long)(start + (viewport.pixelRight - viewport.pixelLeft) * timePerPixel);
        if (end - start > sequence.GetLength())
        {
            start = 0;
            end = start + sequence.GetLength();
        }
        viewport.SetVisibleRange(start, end);
        RefreshScrollbar();
    }

    /// <summary>
    /// Lifting the pan finger during a pinch hands panning to the pinch finger with its anchor.
    /// Lifting the last finger may start a fling, and lifting the pinch finger only records when
    /// the pinch ended.
    /// </summary>
    void EndPan(int pointerId, Vector position)
    {
        if (panPointerId == pointerId)
        {
            if (pinchPointerId != -1)
            {
                // The second finger carries on panning
                panPointerId = pinchPointerId;
                panX = pinchX;
                panTime = pinchTime;
                pinchPointerId = -1;
                pinchEndedAt = Timer.TickSeconds;
                return;
            }

            // A fling starts when the view is overscrolled or the finger leaves faster than 2 in
            // horizontal velocity. It runs in scrollbar position units between 0 and MaxPosition,
            // with velocity negated because dragging right moves the view earlier.
            if (scrollbar.IsOverscrolled || Math.Abs(velocity.HorizontalVelocity) > 2f)
            {
                flingAnimation = new OverscrollAnimation();
                flingAnimation.Update += OnFlingUpdate;
                double timePerPixel = (viewport.visibleEnd - viewport.visibleStart) / (viewport.pixelRight - viewport.pixelLeft);
                // Right after a pinch the fling gets no velocity, so the animation only settles
                // any overscroll.
                double initialVelocity = Timer.TickSeconds - pinchEndedAt < 0.5 ? 0f : velocity.HorizontalVelocity;
                flingAnimation.Init(scrollbar.Position, -initialVelocity, 0, scrollbar.MaxPosition, timePerPixel);
            }

            // Overscroll stays on while a fling animates and is reset by OnFlingFinished.
            if (flingAnimation == null)
            {
                scrollbar.Overscroll = false;
            }
            panPointerId = -1;
            return;
        }

        if (pinchPointerId == pointerId)
        {
            pinchPointerId = -1;
            pinchEndedAt = Timer.TickSeconds;
        }
    }

    /// <summary>
    /// Called from OnFlingUpdate after the field has been cleared, so it turns overscroll off.
    /// </summary>
    void OnFlingFinished()
    {
        if (flingAnimation == null)
        {
            ResetOverscroll();
        }
    }

    void StopFling()
    {
        if (flingAnimation != null)
        {
            flingAnimation.Dispose();
            flingAnimation = null;
        }
    }

    void ResetOverscroll()
    {
        StopFling();
        scrollbar.Overscroll = false;
    }

    public override void OnMousePresenceChanged()
    {
        base.OnMousePresenceChanged();
        UpdateHoverHandle();
    }

    /// <summary>
    /// The hover marker shows only when the content is focused, a sequence is loaded, the mouse is
    /// over the view, this view holds focus and no touch pan is running.
    /// </summary>
    void UpdateHoverHandle()
    {
        if (showingMenu)
            return;

        hoverHandle.Gone = focusedView != waveformView ||
            !viewport.HasSequence() ||
            MousePresence == Presence.None ||
            FocusPresence != Presence.Self ||
            panPointerId != -1;
    }

    public override void OnWheel(Vector position, Vector delta)
    {
        if (Keyboard.IsKeyPressed(KeyControl) && delta.X == 0)
        {
            // Control with a vertical wheel zooms around the time under the pointer; wheel down
            // zooms out, wheel up zooms in, 5% a notch.
            ZoomAroundPoint(delta.Y < 0 ? 1.05f : 0.95f, viewport.PixelToTime(position.X));
        }
        else if (delta.X == 0)
        {
            // Each wheel unit scrolls a thirtieth of the view width, in the opposite direction to
            // the delta. For example, with a width of 600 and a delta of 1, the view scrolls −20
            // pixels. A horizontal delta scrolls the same way.
            ScrollByPixels(-Bounds.Width * delta.Y / 30);
        }
        else
        {
            ScrollByPixels(-Bounds.Width * delta.X / 30);
        }
        base.OnWheel(position, delta);
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();
        // Times are mapped inside a margin so the sequence ends and their markers do not touch the
        // view edges.
        viewport.SetPixelRange(Bounds.Left + GetEdgeMargin(), Bounds.Right - GetEdgeMargin());
    }

    double GetEdgeMargin()
    {
        return SystemMetrics.IsTouchSupported ? 24 : 8;
    }

    public void RefreshHandles()
    {
        // startHandle is still null while the constructor adds waveformView before the handles
        // exist, and WaveformView calls this from its own bounds change.
        if (startHandle == null)
            return;

        startHandle.UpdateFrame();
        endHandle.UpdateFrame();
        playHandle.UpdateFrame();
        hoverHandle.UpdateFrame();
    }

    void OnZoomToRange(MenuItem item)
    {
        SetViewportRange(rangeStart, rangeEnd);
    }

    /// <summary>
    /// The animation drives the scrollbar, and the viewport follows through OnScrollbarMoved. Once
    /// the animation stops running it is disposed and overscroll is reset.
    /// </summary>
    void OnFlingUpdate()
    {
        scrollbar.Position = flingAnimation.Value;
        hoverHandle.SetPosition(viewport.SnapPixelToTime(lastPointerPosition.X));
        OnScrollbarMoved();
        if (flingAnimation.State != AnimationState.Running)
        {
            flingAnimation.Dispose();
            flingAnimation = null;
            OnFlingFinished();
        }
    }

    /// <summary>
    /// A marker positioned at a time on the timeline
    /// </summary>
    private sealed class TimelineHandle : View
    {
        /// <summary>
        /// A marker that turns a sequence time into a frame centred on that time's pixel and as
        /// tall as its parent. It reframes itself on every viewport change.
        /// </summary>
        long position;
        double width;
        TimelineViewport viewport;

        public TimelineHandle(string imageName, TimelineViewport viewport, double leftInset, double rightInset)
        {
            RenderMode = RenderMode.Direct;
            this.viewport = viewport;
            // The selected-state look uses a second image whose name is derived from imageName by
            // a string replacement. Both images use the same horizontal insets.
            var image = new NineSliceImage(imageName, new EdgeInsets(1, leftInset, 1, rightInset), 1f);
            // On touch systems the drawable gets 7 points of padding on each side, which widens
            // the marker without moving its centre.
            var padding = SystemMetrics.IsTouchSupported ? 7 : 0;
            Background = new PaddedDrawable(
                new SelectDrawable(new StyleSelector<IDrawable>.Option[]
                {
                    new StyleSelector<IDrawable>.Option(ControlState.Selected, ControlState.Selected,
                        new NineSliceImage(imageName.Replace(StringTable2.cca(-1952175257), StringTable2.cca(-1952175336)), new EdgeInsets(1, leftInset, 1, rightInset), 1f)),
                    new StyleSelector<IDrawable>.Option(image),
                }),
                new EdgeInsets(0, padding, 0, padding));
            // The frame width comes from the base image, not the padded drawable.
            width = image.PointSize.Width;
            this.viewport.AddChangedListener(UpdateFrame);
        }

        public long GetPosition()
        {
            return position;
        }

        public void SetPosition(long value)
        {
            position = value;
            UpdateFrame();
        }

        public void UpdateFrame()
        {
            // Needs a superview, since the height is read from it.
            Frame = new Rectangle(viewport.TimeToPixel(position) - width / 2, 0, width, Superview.Frame.Height - 1);
        }
    }

    /// <summary>
    /// The ruler drawn above the waveform
    /// </summary>
    private sealed class TimeRuler : View
    {
        /// <summary>
        /// Draws bar labels in Musical format and clock labels otherwise. Its cached drawing is
        /// invalidated on every viewport change and format change.
        /// </summary>
        TimeFormat timeFormat;
        TimelineViewport viewport;

        public TimeRuler(TimelineViewport viewport)
        {
            RenderMode = RenderMode.Cached;
            Background = GuiTheme.ButtonFaceColor;
            this.viewport = viewport;
            Width = -1;
            Height = 20;
            this.viewport.AddChangedListener(Invalidate);
        }

        public TimeFormat GetTimeFormat()
        {
            return timeFormat;
        }

        public void SetTimeFormat(TimeFormat value)
        {
            if (timeFormat != value)
            {
                timeFormat = value;
                Invalidate();
            }
        }

        protected override void OnDraw(DrawingContext dc)
        {
            base.OnDraw(dc);

            if (viewport.sequence == null)
                return;

            if (timeFormat == TimeFormat.Musical)
            {
                DrawFrameRuler(dc);
                return;
            }

            DrawTimeRuler(dc);
        }

        /// <summary>
        /// Draws numbered bars at an interval wide enough for labels, minor bar ticks between them,
        /// and beat and half-beat ticks when single bars are wide enough. Drawing covers the bar
        /// holding the visible start up to one bar past the bar holding the visible end.
        /// </summary>
        public void DrawFrameRuler(DrawingContext dc)
        {
            var sequence = viewport.sequence;
            var font = GuiTheme.MediumFont;

            var first = sequence.ToMusicalPosition(viewport.visibleStart);
            var last = sequence.ToMusicalPosition(viewport.visibleEnd);
            first.Beat = 0;
            last.Beat = 0;
            last.Measure++;

            double origin = viewport.TimeToPixel(0);
            long ticksPerBar = sequence.GetTicksPerBar();
            // The label for the last bar number is measured because it is the widest label that
            // will be drawn.
            double labelWidth = font.MeasureString(last.Measure.ToString(), ResolvedScale).Width;

            // Work out how many bars between labels (1, 2, 5, 10, 20, 50...)
            int barStep = 1;
            // Each pass of the loop grows barStep in the order 2, 5, 10, 20, 50, 100, with minor
            // steps of 1, 1, 5, 10, 10, 50. It stops once one step is wider than a label plus 10
            // pixels. A minor step narrower than a label is dropped. Widths use GetTicksPerBar, a
            // single bar length.
            int minorStep = 0;
            int phase = 0;
            while (true)
            {
                double stepWidth = viewport.TimeToPixel(ticksPerBar * barStep) - origin;
                if (stepWidth > labelWidth + 10)
                    break;

                phase++;
                switch (phase)
                {
                    case 1:
                        minorStep = barStep;
                        barStep *= 2;
                        break;

                    case 2:
                        minorStep = barStep / 2;
                        barStep = barStep * 5 / 2;
                        break;

                    case 3:
                        minorStep = barStep;
                        phase = 0;
                        barStep *= 2;
                        break;
                }

                if (viewport.TimeToPixel(ticksPerBar * minorStep) - origin < labelWidth)
                    minorStep = 0;
            }

            // The first bar is rounded down to a multiple of the step, so labels fall on round bar
            // numbers; for example, bar 23 with a step of 5 starts at 20.
            int firstBar = first.Measure;
            if (barStep != 0)
                firstBar -= firstBar % barStep;
            if (firstBar < 0)
                firstBar = 0;

            // Minor bar ticks
            if (minorStep != 0)
            {
                // Minor ticks start 10 pixels down, bar marks 4 pixels down and half-beat ticks 15
                // pixels down, so tick length shows rank.
                for (int bar = firstBar; bar < last.Measure; bar += minorStep)
                {
                    long time = sequence.FromMusicalPosition(new MusicalPosition(bar, 0));
                    double x = viewport.TimeToPixel(time);
                    dc.FillRectangle(new Rectangle(x, 10, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
                }
            }

            // Labelled bars
            for (int bar = firstBar; bar < last.Measure; bar += barStep)
            {
                long barTime = sequence.FromMusicalPosition(new MusicalPosition(bar, 0));
                bool showBeats = false;
                if (barStep == 1)
                {
                    // Beat sizes come from the time signature in force at this bar.
                    var step = sequence.GetTickSteps()[sequence.GetTimeSignatureIndex(barTime)];
                    double beatWidth = viewport.TimeToPixel(step.TicksPerBeat) - origin;
                    showBeats = beatWidth > 80;

                    // Half beat ticks
                    if (viewport.TimeToPixel(step.TicksPerBeat / 2) - origin > 15)
                    {
                        // Half-beat ticks appear once half a beat is wider than 15 pixels.
                        for (int beat = 0; beat < step.BeatsPerBar; beat++)
                        {
                            double x = viewport.TimeToPixel(barTime + step.TicksPerBeat * beat + step.TicksPerBeat / 2);
                            dc.FillRectangle(new Rectangle(x, 15, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
                        }
                    }

                    // Beat ticks
                    if (beatWidth > 15)
                    {
                        // Beat ticks appear above 15 pixels per beat. Beat labels, numbered from
                        // 1, appear above 80 pixels per beat.
                        for (int beat = 1; beat < step.BeatsPerBar; beat++)
                        {
                            double x = viewport.TimeToPixel(barTime + step.TicksPerBeat * beat);
                            dc.FillRectangle(new Rectangle(x, 10, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
                            if (showBeats)
                            {
                                string beatLabel = string.Format(StringTable2.cca(-1952128371), bar + 1, beat + 1);
                                double beatLabelWidth = font.MeasureString(beatLabel, ResolvedScale).Width;
                                dc.DrawText(beatLabel, new Rectangle(x, 0, beatLabelWidth + 4, Bounds.Height), font, GuiTheme.SuccessColor, LineBreakMode.None, Gravity.CenterLeft);
                            }
                        }
                    }
                }

                double barX = viewport.TimeToPixel(barTime);
                string label = string.Format(showBeats ? StringTable2.cca(-1951939919) : StringTable2.cca(-1952079893), bar + 1);
                double width = font.MeasureString(label, ResolvedScale).Width;
                dc.DrawText(label, new Rectangle(barX, 0, width + 4, Bounds.Height), font, GuiTheme.SuccessColor, LineBreakMode.None, Gravity.CenterLeft);
                dc.FillRectangle(new Rectangle(barX, 4, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
            }
        }

        /// <summary>
        /// Draws clock labels at a round interval chosen from the visible realtime span. Realtime
        /// values are microseconds here, since they are divided by 1000 before being passed to
        /// TimeSpan.FromMilliseconds.
        /// </summary>
        public void DrawTimeRuler(DrawingContext dc)
        {
            var sequence = viewport.sequence;
            var font = GuiTheme.MediumFont;

            long startMicros = sequence.ToRealtime(viewport.visibleStart);
            long endMicros = sequence.ToRealtime(viewport.visibleEnd);
            long spanMicros = endMicros - startMicros;

            string format = StringTable2.cca(-1951939931);
            // Past 3,600,000,000 microseconds (one hour), a prefix is added to the format.
            if (endMicros > 3600000000L)
            {
                format = StringTable2.cca(-1951939751) + format;
            }
            string baseFormat = format;

            // A suffix is chosen by span only to measure a representative label; the final format
            // is picked again below from the chosen interval.
            if (spanMicros < 1000000L)
                format += StringTable2.cca(-1951939763);
            else if (spanMicros < 5000000L)
                format += StringTable2.cca(-1951939775);
            else if (spanMicros < 60000000L)
                format += StringTable2.cca(-1951939718);

            // Measure a typical label to work out how many fit
            var time = TimeSpan.FromMilliseconds(endMicros / 1000L);
            string sample = time.ToString(format);
            double sampleWidth = font.MeasureString(sample, ResolvedScale).Width;
            // Labels are allowed their measured width plus 20 pixels, with at least one.
            int labelCount = (int)((viewport.pixelRight - viewport.pixelLeft) / (sampleWidth + 20));
            if (labelCount < 1)
                labelCount = 1;

            format = baseFormat;
            // The raw interval is rounded up to the next round value, with minor ticks dividing
            // it. For example, 20,000,000 microseconds over 8 labels gives 2,500,000, which
            // becomes a 5 second major and a 1 second minor. Beyond one hour the interval doubles
            // until it is wide enough.
            long major = spanMicros / labelCount;
            long minor = 0;
            if (major <= 5000L)
            {
                format = baseFormat + StringTable2.cca(-1951939763);
                major = 5000L;
                minor = 1000L;
            }
            else if (major <= 10000L)
            {
                format = baseFormat + StringTable2.cca(-1951939775);
                major = 10000L;
                minor = 5000L;
            }
            else if (major <= 50000L)
            {
                format = baseFormat + StringTable2.cca(-1951939718);
                major = 50000L;
                minor = 10000L;
            }
            else if (major <= 100000L)
            {
                format = baseFormat + StringTable2.cca(-1951939718);
                major = 100000L;
                minor = 50000L;
            }
            else if (major <= 500000L)
            {
                format = baseFormat + StringTable2.cca(-1951939718);
                major = 500000L;
                minor = 100000L;
            }
            else if (major <= 1000000L)
            {
                major = 1000000L;
                minor = 500000L;
            }
            else if (major <= 5000000L)
            {
                major = 5000000L;
                minor = 1000000L;
            }
            else if (major < 10000000L)
            {
                major = 10000000L;
                minor = 5000000L;
            }
            else if (major < 15000000L)
            {
                major = 15000000L;
                minor = 5000000L;
            }
            else if (major <= 30000000L)
            {
                major = 30000000L;
                minor = 10000000L;
            }
            else if (major <= 60000000L)
            {
                major = 60000000L;
                minor = 15000000L;
            }
            else if (major <= 300000000L)
            {
                major = 300000000L;
                minor = 10000000L;
            }
            else if (major <= 900000000L)
            {
                major = 900000000L;
                minor = 300000000L;
            }
            else if (major <= 1800000000L)
            {
                major = 1800000000L;
                minor = 600000000L;
            }
            else if (major <= 3600000000L)
            {
                major = 3600000000L;
                minor = 900000000L;
            }
            else
            {
                long wanted = major;
                major = 3600000000L;
                minor = 900000000L;
                while (wanted > major)
                {
                    major *= 2;
                    minor *= 2;
                }
            }

            // Ticks start at the multiple of the major interval at or before the visible start, so
            // labels land on round times even when the first is off screen.
            long tick = startMicros / major * major;
            double nextLabelX = -10000;
            while (tick < endMicros)
            {
                long tickTime = viewport.sequence.FromRealtime(tick);
                double x = viewport.TimeToPixel(tickTime);
                // A label is skipped if it would overlap the previous one plus 10 pixels; its tick
                // is skipped with it.
                if (x >= nextLabelX)
                {
                    time = TimeSpan.FromMilliseconds(tick / 1000L);
                    string label = time.ToString(format);
                    double width = font.MeasureString(label, ResolvedScale).Width;
                    dc.DrawText(label, new Rectangle(x, 0, width + 4, Bounds.Height), font, GuiTheme.SuccessColor, LineBreakMode.None, Gravity.CenterLeft);
                    dc.FillRectangle(new Rectangle(x, 4, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
                    nextLabelX = x + width + 4 + 10;
                }

                // Minor ticks between majors are 16 pixels down and unlabelled.
                for (long sub = tick + minor; sub < tick + major; sub += minor)
                {
                    long subTime = viewport.sequence.FromRealtime(sub);
                    double subX = viewport.TimeToPixel(subTime);
                    dc.FillRectangle(new Rectangle(subX, 16, 1, Bounds.Height - 4).Snap(PixelScale), GuiTheme.DisabledTextColor);
                }

                tick += major;
            }
        }
    }

    /// <summary>
    /// Maps between sequence time and pixel positions
    /// </summary>
    private sealed class TimelineViewport
    {
        /// <summary>
        /// Maps sequence times visibleStart..visibleEnd linearly onto view pixels
        /// pixelLeft..pixelRight. Each change goes through a setter that raises Changed only when
        /// something actually differs.
        /// </summary>
        TimelineView owner;
        public ITransportHost sequence;
        public long visibleStart;
        public long visibleEnd;
        public double pixelLeft;
        public double pixelRight;
        event Action Changed;
        /// <summary>
        /// Realtime snap intervals in milliseconds; SnapPixelToTime multiplies the chosen one by
        /// 1000.
        /// </summary>
        long[] snapSteps = new long[] { 1, 5, 10, 50, 100, 500, 1000, 5000, 10000, 15000, 30000, 60000, 300000, 600000, 900000, 1800000, 3600000, 18000000, 36000000, 54000000, 108000000, 216000000 };

        public TimelineViewport(TimelineView owner)
        {
            this.owner = owner;
            visibleStart = 0;
            visibleEnd = 100;
            pixelLeft = 0;
            pixelRight = 100;
        }

        public bool ContainsTime(long time)
        {
            // Both ends are inclusive.
            return time >= visibleStart && !(time > visibleEnd);
        }

        public void AddChangedListener(Action listener)
        {
            Changed += listener;
        }

        public void RemoveChangedListener(Action listener)
        {
            Changed -= listener;
        }

        void NotifyChanged()
        {
            // Listeners run in subscription order.
            if (Changed != null)
            {
                Changed();
            }
        }

        public bool HasSequence()
        {
            return sequence != null;
        }

        public void SetRange(long start, long end, double left, double right)
        {
            // Forces a positive span, so an empty or reversed range becomes one unit wide.
            if (end <= start)
                end = start + 1;

            if (start == visibleStart && end == visibleEnd && left == pixelLeft && right == pixelRight)
                return;

            visibleStart = start;
            visibleEnd = end;
            pixelLeft = left;
            pixelRight = right;
            NotifyChanged();
        }

        public void SetVisibleRange(long start, long end)
        {
            // Spans narrower than a tenth of the pixel width are refused, which caps zoom at 10
            // pixels per time unit; for example, at 500 pixels wide the smallest span is 50.
            if (end - start < (pixelRight - pixelLeft) / 10)
                return;

            if (visibleStart == start && visibleEnd == end)
                return;

            visibleStart = start;
            visibleEnd = end;
            NotifyChanged();
        }

        public void SetPixelRange(double left, double right)
        {
            if (pixelLeft == left && pixelRight == right)
                return;

            pixelLeft = left;
            pixelRight = right;
            NotifyChanged();
        }

        /// <summary>
        /// Keeps the start and the current scale while the pixel range changes, by taking the end
        /// time from the old mapping at the right pixel.
        /// </summary>
        public void SetPixelSpan(long left, long right)
        {
            long end = PixelToTime(right);
            SetRange(visibleStart, end, left, right);
        }

        public double TimeToPixel(long time)
        {
            try
            {
                // For example, with times 1000..2000 over pixels 8..508, time 1500 maps to 8 + 500
                // × 500 / 1000 = 258.
                return pixelLeft + (time - visibleStart) * (pixelRight - pixelLeft) / (visibleEnd - visibleStart);
            }
            catch (ArithmeticException)
            {
                return pixelLeft;
            }
        }

        /// <summary>
        /// Converts a pixel to a time and, when snapping is on (Shift inverts the setting), moves
        /// it to the nearest grid point. In musical format the grid is beats, or bars when beats
        /// are narrower than 15 pixels. Otherwise it is a round realtime interval scaled to the
        /// zoom.
        /// </summary>
        public long SnapPixelToTime(double pixel)
        {
            if (!HasSequence())
                return 0;

            long time = PixelToTime(pixel);

            // Shift inverts the snap setting
            bool snap = owner.GetSnapToGrid();
            if (Keyboard.IsKeyPressed(KeyShift))
                snap = !snap;

            if (!snap)
                return time;

            if (owner.GetTimeFormat() == TimeFormat.Musical)
            {
                var position = sequence.ToMusicalPosition(time);
                long barTime = sequence.FromMusicalPosition(new MusicalPosition(position.Measure, 0));
                double barX = TimeToPixel(barTime);
                double beatWidth = TimeToPixel(sequence.FromMusicalPosition(new MusicalPosition(position.Measure, 1))) - barX;
                if (beatWidth < 15)
                {
                    // Beats too close together, snap to bars
                    long nextBarTime = sequence.FromMusicalPosition(new MusicalPosition(position.Measure + 1, 0));
                    // Ties go to the bar the time is in.
                    if (Math.Abs(time - nextBarTime) < Math.Abs(time - barTime))
                        return nextBarTime;
                    return barTime;
                }

                int division = 1;
                var before = new MusicalPosition(position.Measure, (double)(int)(position.Beat * division) / division);
                var after = new MusicalPosition(position.Measure, before.Beat + 1.0 / division);
                long beforeTime = sequence.FromMusicalPosition(before);
                long afterTime = sequence.FromMusicalPosition(after);
                if (Math.Abs(time - afterTime) < Math.Abs(time - beforeTime))
                    return afterTime;
                return beforeTime;
            }

            // The interval is the realtime covered by 20 pixels, in milliseconds rounded up to a
            // snap step, then turned back into microseconds.
            long micros = sequence.ToRealtime(time);
            long nearbyMicros = sequence.ToRealtime(PixelToTime(pixel + 20));
            long step = RoundUpToSnapStep((nearbyMicros - micros) / 1000) * 1000;
            // For example, with a 50 ms step (50,000) and 1,234,567 microseconds, the neighbours
            // are 1,200,000 and 1,250,000. The later one is nearer and is chosen; ties also go to
            // the later one.
            long lower = micros / step * step;
            long upper = lower + step;
            if (Math.Abs(micros - lower) < Math.Abs(micros - upper))
                micros = lower;
            else
                micros = upper;
            return sequence.FromRealtime(micros);
        }

        /// <summary>
        /// Returns the first step strictly greater than value, so 37 gives 50 and 50 gives 100.
        /// Values at or above the last step get the last step.
        /// </summary>
        long RoundUpToSnapStep(long value)
        {
            for (int i = 0; i < snapSteps.Length; i++)
            {
                if (value < snapSteps[i])
                    return snapSteps[i];
            }
            return snapSteps[snapSteps.Length - 1];
        }

        public long PixelToTime(double pixel)
        {
            try
            {
                // Pixels within one pixel of either edge return the exact visible bound, so a
                // press at an edge lands on the range end.
                if (Math.Abs(pixel - pixelLeft) < 1)
                    return visibleStart;

                if (Math.Abs(pixel - pixelRight) < 1)
                    return visibleEnd;

                // Negative results are clamped to 0.
                long time = (long)(visibleStart + (pixel - pixelLeft) * (visibleEnd - visibleStart) / (pixelRight - pixelLeft));
                if (time < 0)
                    return 0;

                return time;
            }
            catch (ArithmeticException)
            {
                return visibleStart;
            }
        }

        /// <summary>
        /// The same mapping without edge snapping or clamping. Pan anchors and waveform drawing use
        /// it so positions outside the visible range stay linear.
        /// </summary>
        public long PixelToTimeRaw(double pixel)
        {
            try
            {
                long time = (long)(visibleStart + (pixel - pixelLeft) * (visibleEnd - visibleStart) / (pixelRight - pixelLeft));
                return time;
            }
            catch (ArithmeticException)
            {
                return visibleStart;
            }
        }

        public void SetSequence(ITransportHost value)
        {
            sequence = value;
        }

        public long GetSequenceLength()
        {
            if (sequence == null)
                return 0;

            long length = sequence.GetLength();
            return length;
        }
    }

    /// <summary>
    /// The view that hosts the waveform and the handles
    /// </summary>
    private sealed class WaveformView : View
    {
        /// <summary>
        /// Draws the waveform display for the pixel span of this view and hosts the markers and the
        /// range overlay. Its cached drawing is invalidated when the viewport or the display
        /// changes.
        /// </summary>
        DisplayBase waveform;
        TimelineViewport viewport;

        public WaveformView(TimelineViewport viewport)
        {
            RenderMode = RenderMode.Cached;
            this.viewport = viewport;
            this.viewport.AddChangedListener(Invalidate);
        }

        /// <summary>
        /// Moves the redraw subscription from the old display to the new one before repainting.
        /// </summary>
        public void SetWaveform(DisplayBase value)
        {
            if (waveform != null)
            {
                waveform.RemoveChangedListener(Invalidate);
            }
            waveform = value;
            if (waveform != null)
            {
                waveform.AddChangedListener(Invalidate);
            }
            Invalidate();
        }

        protected override void OnDraw(DrawingContext dc)
        {
            base.OnDraw(dc);
            dc.FillRectangle(Bounds, GuiTheme.ButtonFaceColor);
            if (waveform != null)
            {
                // The view's selected state is passed to the display so it can draw differently
                // while the content has focus.
                waveform.Draw(dc, Bounds, viewport.PixelToTimeRaw(0), viewport.PixelToTimeRaw(Bounds.Width), StateSelected);
            }
        }

        protected override void OnBoundsChanged()
        {
            // Marker heights come from this view's frame, so the parent reframes all of them when
            // this view resizes.
            base.OnBoundsChanged();
            ((TimelineView)Superview).RefreshHandles();
        }

        protected override void OnControlStateChanged(ControlState oldState)
        {
            // Redraws only when the Selected bit flips, since that is the only state the drawing
            // uses.
            if (((oldState & ControlState.Selected) == ControlState.Selected) != StateSelected)
            {
                Invalidate();
            }
            base.OnControlStateChanged(oldState);
        }
    }
}
