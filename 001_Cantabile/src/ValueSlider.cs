/*
 * A horizontal slider control that stores a raw value and maps it to a 0–1 track position through
 * the swappable ValueToPosition and PositionToValue delegates. It draws a track, an optional
 * highlighted range, tick marks, a cursor and a short-lived value balloon. Pointer drags, the
 * wheel, keys and typed text each turn into a track position, which SetPosition clamps and
 * converts back through PositionToValue before SetValueInternal stores it; ValueChanged fires only
 * for user-initiated changes. SetKind installs a mode's formatter, parser, mappings, ticks and
 * default, and Scale-kind sliders share one static ruler config that SetSharedScale re-applies to
 * each live instance. With popup-on-key enabled, a press opens a ValuePopup whose inner wide
 * slider copies the owner's mapping and ticks and pushes its changes back. While that popup or a
 * captured pointer exists the slider counts as interacting, which raises DragStarted/DragEnded on
 * transitions and makes TrySetValue ignore outside updates.
 */
using System;
using GuiKit;
using GuiKit.Composited;
using System.Linq;
using System.Collections.Generic;
using Cantabile;

internal sealed partial class ValueSlider : GuiKit.Composited.View, IDocumentPanel
{
    /// <summary>
    /// Starts with identity mappings, so value and position are equal until a mode is applied, and
    /// with popup-on-key on, so a press opens the popup instead of dragging in place.
    /// </summary>
    public ValueSlider()
    {
        // Registering the instance lets SetSharedScale reach every live slider of Scale kind.
        s_instances.Add(this);

        this.SuppressLongTapEvents = true;
        this.Height = 20;

        m_image = new NineSliceImage (ImageCache.Control_Knob, new GuiKit.EdgeInsets (10, 1, 10, 1), 1f);
        m_rangeImage = new NineSliceImage(ImageCache.Control_HSlider_Track, new GuiKit.EdgeInsets(2, 0, 2, 0), 1f);
        m_rangeImageSelected = new NineSliceImage(ImageCache.Control_HSlider_Track_Selected, new GuiKit.EdgeInsets(2, 0, 2, 0), 1f);
        // The cursor image's width also sets the margins used by PositionToX and XToPosition, so
        // the cursor stays fully inside the bounds at both ends.
        m_cursorImage = new Image(ImageCache.Control_FaderCursor);
        m_cursorFocusedImage = new Image(ImageCache.Control_FaderCursor_Focused);

        this.TakesFocus = true;
        // Nudge adds the step to an X coordinate, so Ctrl+arrow moves the virtual cursor 10 points
        // where a plain arrow moves it 1.
        SetStep(10);
        SetPopupOnKey(true);
        
        PositionToValue = (double x) => x;
        ValueToPosition = (double x) => x;
        
        ValueFormatter = (double x) => x.ToString();
        // double.Parse throws on bad text; AcceptTypedText turns any such exception into an
        // InvalidOperationException.
        ValueParser = (string x) => double.Parse(x);
    }

    private Image m_cursorImage;
    private Image m_cursorFocusedImage;
    private NineSliceImage m_image;
    private NineSliceImage m_rangeImage;
    private NineSliceImage m_rangeImageSelected;

    private static WeakReferenceList<ValueSlider> s_instances = new WeakReferenceList<ValueSlider>();

    /// <summary>
    /// Static and shared by every slider. With OnlyWithKey the wheel adjusts the value only while
    /// Ctrl (key 17) is held; otherwise the event goes to the base view.
    /// </summary>
    public static Cantabile.MouseWheelMode WheelMode = Cantabile.MouseWheelMode.OnlyWithKey;

    /// <summary>
    /// Raised for drags, keys, wheel, typed text and popup changes, but not for SetValue or
    /// TrySetValue, which pass userInitiated as false.
    /// </summary>
    public Action<double> ValueChanged;
    public Func<double, string> ValueFormatter;
    public Func<string, double> ValueParser;
    /// <summary>
    /// SetPosition compares ValueToPosition(current value) with the requested position to skip
    /// no-op updates, so these two delegates are expected to undo each other.
    /// </summary>
    public Func<double, double> PositionToValue;
    public Func<double, double> ValueToPosition;
    public Action DragStarted;
    public Action DragEnded;
    public Action Activated;

    /// <summary>
    /// Touch input gets a more forgiving target: any point within the frame inflated by 10 counts
    /// as a hit, whatever frameTested says. Mouse and other kinds use the base test. A view whose
    /// Visibility is not Visible is never hit, whereas SetHidden affects drawing only.
    /// </summary>
    public override View HitTest(PointerKind kind, Vector pos, bool frameTested)
    {
        // Ignore if hidden
        if(this.Visibility != Visibility.Visible)
            return null;

        // Expand area to include some extra space for ticks
        if (kind == PointerKind.Touch)
        {
            var frame = Frame;
            var frameExpanded = frame.Inflate(10, 10);
            if (frameExpanded.Contains(pos))
            {
                return this;
            }
            else
            {
                return null;
            }
        }
        else
        {
            return base.HitTest(kind, pos, frameTested);
        }
    }

    public override string OnProvideAutomationText()
    {
        // Combines the label with the formatted value; a null label just leaves the text before
        // the colon empty.
        return this.GetLabel() + ": " + ValueFormatter(this.GetValue());
    }

    /// <summary>
    /// Returns the live list, which ApplyScale, the mode setters and ValuePopup change in place.
    /// </summary>
    public System.Collections.Generic.List<TickMark> GetTicks()
    {
        return m_ticks;
    }

    public System.Collections.Generic.List<TickMark> GetSecondaryTicks()
    {
        return m_secondaryTicks;
    }

    /// <summary>
    /// Replaces the list object itself. Secondary ticks are not drawn here; they are used by
    /// JumpToTick and are preferred as the popup's tick source.
    /// </summary>
    public void SetSecondaryTicks(List<TickMark> ticks)
    {
        m_secondaryTicks = ticks;
    }

    /// <summary>
    /// Stores the value as linear gain but shows it and accepts typed input in decibels, and places
    /// it on the track through the ruler config's curve. The old value is captured first so it can
    /// be written back after the delegates and tick lists are rebuilt.
    /// </summary>
    public void ApplyScale(TimelineRulerConfig ticks)
    {
        var oldVal = this.GetValue();

        this.ValueFormatter = (x) => DecibelConverter.FormatDecibels(DecibelConverter.GainToDb(x), "+0.0;-0.0;0");
        // Typed text is read as dB and turned into gain, so entering a dB figure stores the
        // matching gain, not the number typed.
        this.ValueParser = (x) => DecibelConverter.DbToGain(double.Parse(x));
        this.ValueToPosition = (a) => ticks.CurveFromTime(a);
        this.PositionToValue = (a) => ticks.CurveFromPosition(a);

        this.GetTicks().Clear();
        TimelineRulerConfig.TickGroup isr;
        if (ticks.UiKinds.TryGetValue("val", out isr))
        {
            // Only major and minor ticks of the "val" group are kept; other kinds are dropped.
            foreach (var tick in isr.Ticks.Where(x => x.Kind == TimelineRulerConfig.UITickKind.major || x.Kind == TimelineRulerConfig.UITickKind.minor))
            {
                double pos = ValueToPosition(tick.normalizedValue);
                // Ticks whose mapped position falls outside 0–1 would be drawn off the track, so
                // they are skipped.
                if (pos >= 0 && pos <= 1)
                    GetTicks().Add(new TickMark() { Value = tick.normalizedValue, Label = tick.Label, IsMajor = tick.Kind == TimelineRulerConfig.UITickKind.major, IsSnap = tick.Snap });
            }
        }

        this.GetSecondaryTicks().Clear();
        // The "range" group feeds the secondary list under the same filters.
        if (ticks.UiKinds.TryGetValue("range", out isr))
        {
            foreach (var tick in isr.Ticks.Where(x => x.Kind == TimelineRulerConfig.UITickKind.major || x.Kind == TimelineRulerConfig.UITickKind.minor))
            {
                double pos = ValueToPosition(tick.normalizedValue);
                if (pos >= 0 && pos <= 1)
                    GetSecondaryTicks().Add(new TickMark() { Value = tick.normalizedValue, Label = tick.Label, IsMajor = tick.Kind == TimelineRulerConfig.UITickKind.major, IsSnap = tick.Snap });
            }
        }

        // Writes the captured value back through the non-user path, so ValueChanged is not raised.
        TrySetValue(oldVal);
    }

    public SliderMode GetKind()
    {
        return m_kind;
    }

    /// <summary>
    /// The parser is reset to plain parsing before the switch, so Time mode, and Scale mode while
    /// no shared scale is set, parse typed text as a raw number. A kind with no case only gets this
    /// parser reset and keeps its other delegates.
    /// </summary>
    public void SetKind(SliderMode value)
    {
        m_kind = value;
        ValueParser = (x) => double.Parse(x);
        switch (m_kind)
        {
            case SliderMode.Time:
                ApplyTimeMode();
                break;

            case SliderMode.Scale:
                ApplyScaleMode();
                break;

            case SliderMode.Percent:
                ApplyPercentMode();
                break;

            case SliderMode.Balance:
                ApplyBalanceMode();
                break;

            case SliderMode.Pan:
                ApplyPanMode();
                break;
        }
    }

    /// <summary>
    /// Track and value are both 0–1. Ticks run from 0.0 to 1.0 in tenths, with only the ends major.
    /// The formatter shows 0.25 as "25%", and the parser divides typed numbers by 100, so "25"
    /// stores 0.25.
    /// </summary>
    private void ApplyPercentMode()
    {
        this.GetTicks().Clear();
        for (int val = 0; val <= 100; val += 10)
        {
            this.GetTicks().Add(new TickMark() { Value = val / 100.0, Label = val.ToString(), IsMajor = (val == 0) || val == 100});
        }
        ValueFormatter = (x) => string.Format("{0}%", x * (double)100);
        ValueParser = (x) => double.Parse(x) / 100;
        ValueToPosition = x => x;
        PositionToValue = x => x;

        // Default value label
        if (GetLabel() == null)
            SetLabel(Localizer.Localize ("Value"));

        // 1 is 100%, the value Ctrl+Home and Ctrl+click restore.
        SetDefaultValue(1);
    }

    /// <summary>
    /// Values run from -1 (left) to 1 (right). ValueToPosition maps them onto the track as (a+1)/2,
    /// so 0 sits at mid-track.
    /// </summary>
    private void ApplyBalanceMode()
    {
        this.GetTicks().Clear();
        this.GetTicks().Add(new TickMark() { Value = -1, Label = Localizer.Localize("left"), IsMajor = true });
        this.GetTicks().Add(new TickMark() { Value = 0, Label = Localizer.Localize("centr"), IsMajor = true });
        this.GetTicks().Add(new TickMark() { Value = 1, Label = Localizer.Localize("right"), IsMajor = true });

        ValueFormatter = PanFadeHelpers.FormatBalance;
        ValueParser = PanFadeHelpers.ParseBalance;
        ValueToPosition = (a) => (a + 1) / 2;
        PositionToValue = (a) =>
            {
                // Positions within ±0.01 of centre snap to exactly 0. For example, position 0.505
                // gives 0.01, which becomes 0, while 0.52 gives 0.04, which is kept.
                a = a * 2 - 1;
                if (a > -0.02f && a < +0.02f)
                    return 0;
                return a;
            }
            ;

        // Default value label
        if (GetLabel() == null)
            SetLabel(Localizer.Localize("Balance"));

        SetDefaultValue(0);
    }

    /// <summary>
    /// Same -1..1 mapping and centre dead zone as balance mode, with the pan formatter and parser.
    /// </summary>
    private void ApplyPanMode()
    {
        this.GetTicks().Clear();
        this.GetTicks().Add(new TickMark() { Value = -1, Label = Localizer.Localize("left"), IsMajor = true });
        this.GetTicks().Add(new TickMark() { Value = 0, Label = Localizer.Localize("centr"), IsMajor = true });
        this.GetTicks().Add(new TickMark() { Value = 1, Label = Localizer.Localize("right"), IsMajor = true });

        ValueFormatter = PanFadeHelpers.FormatPan;
        ValueParser = PanFadeHelpers.ParsePan;
        ValueToPosition = v => (v + 1) / 2.0;
        PositionToValue = (v) =>
        {
            v = v * 2 - 1;
            if (v > -0.02f && v < +0.02f)
                return 0;
            return v;
        }
            ;

        // Default value label
        if (GetLabel() == null)
            SetLabel("Pan");

        SetDefaultValue(0);
    }

    /// <summary>
    /// One ruler config shared by every Scale-kind slider; null until SetSharedScale is called.
    /// </summary>
    private static TimelineRulerConfig s_sharedScale;

    public static TimelineRulerConfig GetSharedScale()
    {
        return s_sharedScale;
    }

    /// <summary>
    /// Re-applies scale mode on each live Scale slider. When the value is null, ApplyScaleMode
    /// skips ApplyScale, so existing mappings and ticks stay as they were.
    /// </summary>
    public static void SetSharedScale(TimelineRulerConfig value)
    {
        s_sharedScale = value;

        foreach (var ctl in s_instances.GetItems().Where(x => x.GetKind() == SliderMode.Scale))
        {
            ctl.ApplyScaleMode();
        }
    }

    /// <summary>
    /// Also runs from SetSharedScale. Page jumping to ticks is enabled, so PageUp/PageDown step
    /// through the ruler's ticks instead of nudging.
    /// </summary>
    public void ApplyScaleMode()
    {
        // Default value label
        if (GetLabel() == null)
            SetLabel(Localizer.Localize ("Unnamed"));

        SetDefaultValue(1);

        if (GetSharedScale() != null)
            ApplyScale(GetSharedScale());

        SetPageJumpToTicks(true);
    }

    /// <summary>
    /// Values are milliseconds from 30 to 300, and the ticks are ten major marks every 30 ms. The
    /// mapping (a-30)/270 puts 30 at 0 and 300 at 1, so 120 ms sits at 0.333 and position 0.5 reads
    /// 165 ms.
    /// </summary>
    public void ApplyTimeMode()
    {
        this.GetTicks().Clear();
        for (int ms = 30; ms <= 300; ms += 30)
        {
            this.GetTicks().Add(new TickMark() { Value = ms, Label = ms.ToString(), IsMajor = true});
        }

        // The cast truncates, so 165.9 is shown as "165ms".
        ValueFormatter = (x) => string.Format(Localizer.Localize("{0}ms"), (int)x);
        ValueToPosition = (a) => (a - 30) / 270;
        PositionToValue = (a) => a * 270 + 30;

        // Unlike the other modes, this label replaces any label already set.
        SetLabel(Localizer.Localize("ramp time"));

        SetDefaultValue(120);

        // A slider still at 0 would map to -0.111, off the track, so its value is raised to the 30
        // ms floor unless the user is interacting.
        if (GetValue() < 30)
            TrySetValue(30);
    }


    /// <summary>
    /// Drawing depends on StateDisabled, so any state change triggers a redraw.
    /// </summary>
    protected override void OnControlStateChanged(GuiKit.ControlState newValue)
    {
        Invalidate();
        base.OnControlStateChanged(newValue);
    }

    public RangeDisplayMode GetRangeMode()
    {
        return m_rangeMode;
    }

    /// <summary>
    /// Redraws only when the mode actually changes.
    /// </summary>
    public void SetRangeMode(RangeDisplayMode value)
    {
        if (m_rangeMode != value)
        {
            m_rangeMode = value;
            Invalidate();
        }
    }

    public float GetRangeStart()
    {
        return m_rangeStart;
    }

    /// <summary>
    /// Range ends are in value units and go through ValueToPosition when drawn, so they may be
    /// given in either order.
    /// </summary>
    public void SetRangeStart(float value)
    {
        if (m_rangeStart != value)
        {
            m_rangeStart = value;
            Invalidate();
        }
    }

    public float GetRangeEnd()
    {
        return m_rangeEnd;
    }

    public void SetRangeEnd(float value)
    {
        if (m_rangeEnd != value)
        {
            m_rangeEnd = value;
            Invalidate();
        }
    }

    public bool IsHidden()
    {
        return m_hidden;
    }

    /// <summary>
    /// Only OnDraw reads this flag; hit testing and input still work while hidden.
    /// </summary>
    public void SetHidden(bool value)
    {
        m_hidden = value;
    }

    // Draw the control
    protected override void OnDraw(DrawingContext dc)
    {
        // Returning before base.OnDraw means not even the background is painted.
        if (IsHidden())
            return;

        // Draw the background texture
        base.OnDraw(dc);
        // The track image spans the full width, is centred vertically and is drawn at half opacity
        // when disabled.
        dc.DrawNineSlice(m_image, new Rectangle(0, (int)((Bounds.Height - m_image.PointSize.Height) / 2), Bounds.Width, m_image.PointSize.Height), StateDisabled ? 0.5f : 1);

        // Selected range
        if (m_rangeMode != RangeDisplayMode.None)
        {
            double left = 0;
            double right = 0;

            // Min/max make the drawn range independent of which end is larger.
            var trackStart = System.Math.Min(ValueToPosition(m_rangeStart), ValueToPosition(m_rangeEnd));
            var trackEnd = System.Math.Max(ValueToPosition(m_rangeStart), ValueToPosition(m_rangeEnd));
            // The range is drawn only when both ends land on the track.
            if (trackStart >= 0 && trackStart <= 1 && trackEnd >= 0 && trackEnd <= 1)
            {
                // The +1 covers the end column, and ends sitting exactly at 0 or 1 are stretched 2
                // points into the cursor margin. For example, with width 200 and cursor width 10,
                // a 0–1 range spans X 3 to 198.
                left = PositionToX(trackStart);
                right = PositionToX(trackEnd) + 1;

                if (trackStart == 0)
                    left -= 2;

                if (trackEnd == 1)
                    right += 2;

                // Ranges narrower than 4 points are not drawn; for example, equal mid-track ends
                // give a width of 1.
                if (right - left >= 4)
                {
                    var trackImage = m_rangeMode == RangeDisplayMode.Selected ? m_rangeImageSelected : m_rangeImage;
                    dc.DrawNineSlice(trackImage, new Rectangle(left, (int)((Bounds.Height - m_image.PointSize.Height) / 2), right-left, m_image.PointSize.Height), StateDisabled ? 0.5f : 1);
                }
            }
        }

        // Value ticks
        for (int i=0; i<m_ticks.Count; i++)
        {
            var tick = m_ticks[i];

            // Each tick is one device pixel wide (1/ResolvedScale) and pixel-snapped at the bottom
            // edge; major ticks are 5 tall and minor ticks 3. Only primary ticks are drawn.
            dc.FillRectangle(new GuiKit.Rectangle(PositionToX(ValueToPosition(tick.Value)) + 0.5 - 1, Bounds.Height - 5, 1/ResolvedScale, tick.IsMajor?5:3).Snap(PixelScale), GuiTheme.ListAltColor);
        }

        // Hide cursors when disabled to save screen space
        if (StateDisabled && IsThumbShown())
            return;

        // Cursor
        if (GetValuePosition() >= 0 && GetValuePosition() <= 1.01)
        {
            // The focused variant is used whenever the view has any focus presence.
            var img = FocusPresence == Presence.No ? m_cursorImage : m_cursorFocusedImage;
            var imgSize = img.PointSize;
            dc.DrawImage(img, new Rectangle(new Vector(PositionToX(GetValuePosition()) - imgSize.Width/2, (int)((Bounds.Height-imgSize.Height)/2)), imgSize), Gravity.Centre, StateDisabled ? 0.5f : 1);
        }

        // Balloon
        if (m_balloonTimer != null)
        {
            // The balloon covers half the width on the side away from the cursor: the right half
            // when the position is below 0.5, otherwise the left half.
            var balloonRect = Bounds;
            balloonRect.Width /= 2;
            if (GetValuePosition() < 0.5)
                balloonRect.Left += balloonRect.Width;
            dc.FillRectangle(balloonRect, Color.Black.WithAlpha(0.5f));
            dc.DrawText(ValueFormatter(m_value), balloonRect, GuiTheme.MediumFont, Color.White, LineBreakMode.Clip, Gravity.Centre);
        }
    }

    public bool IsValueTipEnabled()
    {
        return m_valueTipEnabled;
    }

    public void SetValueTipEnabled(bool value)
    {
        m_valueTipEnabled = value;
    }

    public bool IsThumbShown()
    {
        return m_thumbShown;
    }

    /// <summary>
    /// Invalidates because OnDraw checks this flag to decide whether to stop drawing before the
    /// cursor on a disabled slider.
    /// </summary>
    public void SetThumbShown(bool value)
    {
        m_thumbShown = value;
        Invalidate();
    }

    public override void OnFocusPresenceChanged()
    {
        base.OnFocusPresenceChanged();
        Invalidate();
    }

    // Value this control represents, normalised (0-1).
    public double GetValuePosition()
    {
        return ValueToPosition(m_value);
    }

    /// <summary>
    /// The argument is treated as a track position, not a value: it is clamped to 0–1 and converted
    /// with PositionToValue. In Time mode, for example, SetValue(0.5) stores 165. It applies even
    /// while interacting and does not raise ValueChanged.
    /// </summary>
    public void SetValue(double value)
    {
        SetPosition(value, false);
    }

    public double GetValue()
    {
        return m_value;
    }

    /// <summary>
    /// Stores the raw value without clamping or mapping, and ignores it while a pointer is captured
    /// or the popup is open, so outside updates do not fight a drag.
    /// </summary>
    public void TrySetValue(double value)
    {
        if (!IsInteracting())
            SetValueInternal(value, false);
    }

    // Default value
    public double GetDefaultValue()
    {
        return m_defaultValue;
    }

    /// <summary>
    /// Restored by Ctrl+Home and Ctrl+click through SetValueInternal, so it is neither clamped nor
    /// mapped.
    /// </summary>
    public void SetDefaultValue(double value)
    {
        m_defaultValue = value;
    }

    // Helper to translate from normalised pos to point in control
    private double PositionToX(double normlized)
    {
        // Half the cursor width is reserved at each end. With width 200 and cursor width 10,
        // position 0 gives X 5, 0.5 gives 100 and 1 gives 195.
        return (Bounds.Width - m_cursorImage.PointSize.Width) * normlized + m_cursorImage.PointSize.Width / 2;
    }

    // Helper to translate from a point in the control to normalized pos
    private double XToPosition(double pt)
    {
        // Inverse of PositionToX: with the same sizes, X 100 gives 0.5. Points in the margins give
        // values below 0 or above 1, which SetPosition clamps.
        return (pt - m_cursorImage.PointSize.Width / 2) / (Bounds.Width - m_cursorImage.PointSize.Width);
    }

    public string GetLabel()
    {
        return m_label;
    }

    public void SetLabel(string value)
    {
        m_label = value;
    }

    /// <summary>
    /// Converts a pointer X into a position, with Ctrl snapping and Shift fine-tuning. A press
    /// (mouseDown) resets the fine-drag state and records the starting X, which later calls carry
    /// forward as the previous pointer X.
    /// </summary>
    private void Drag(bool mouseDown, Vector pt)
    {
        if (mouseDown)
        {
            m_dragStart = pt.X;
            m_isDraggingFine = false;
        }

        // Hold ctrl for snapping
        if (Keyboard.IsKeyPressed(17))
        {
            // Only primary ticks marked IsSnap attract the pointer, and the first one within 5
            // points wins. Snapping happens before the fine-drag scaling below.
            for (int i = 0; i < GetTicks().Count; i++)
            {
                var tick = GetTicks()[i];
                if (!tick.IsSnap)
                    continue;

                var tickLoc = PositionToX(ValueToPosition(tick.Value));
                if (System.Math.Abs(pt.X - tickLoc) < 5)
                {
                    pt.X = tickLoc;
                    break;
                }
            }
        }

        // Hold shift for fine tuning, which changes the mapping from screen position to control position
        if (Keyboard.IsKeyPressed(16))
        {
            // The anchor is taken only when fine mode begins, from the previous pointer X, so
            // later movement is measured from the point where Shift was pressed.
            if (!m_isDraggingFine)
            {
                m_dragFineDragStart = m_dragStart;
            }

            // Movement away from the anchor is divided by 5: with the anchor at 100 and the
            // pointer at 150, the position is taken at X 110.
            SetPosition(XToPosition(m_dragFineDragStart + (pt.X - m_dragFineDragStart) / 5), true);
            m_isDraggingFine = true;

        }
        else
        {
            // Without Shift the mapping is absolute, so releasing Shift mid-drag puts the cursor
            // back under the pointer.
            SetPosition(XToPosition(pt.X), true);
            m_isDraggingFine = false;
        }

        // Save the new mouse position
        m_dragStart = pt.X;
    }

    /// <summary>
    /// Clamps to 0–1, returns early when the current value already maps to that position (so no
    /// duplicate ValueChanged), then stores PositionToValue(value). Keyboard and wheel paths also
    /// pass true for changedByMouse, making them user-initiated. In balance mode, for example, 1.3
    /// is clamped to 1 and stores value 1.
    /// </summary>
    private void SetPosition(double value, bool changedByMouse)
    {
        if (value < 0)
            value = 0;

        if (value > 1)
            value = 1;

        if (GetValuePosition() == value)
            return;

        // Set value
        SetValueInternal(PositionToValue(value), changedByMouse);

        if (m_popup != null)
            m_popup.NotifyOwner ();
    }

    /// <summary>
    /// A non-negative captured id means a pointer is held; a non-null m_popup means the value popup
    /// is open.
    /// </summary>
    public bool IsInteracting()
    {
        return m_capturedPointerId >= 0 || m_popup != null;
    }

    protected void OnDragStarted()
    {
        if (DragStarted != null)
            DragStarted();
    }

    protected void OnDragEnded()
    {
        if (DragEnded != null)
            DragEnded();
    }

    /// <summary>
    /// The cached m_isInteracting turns repeated calls into no-ops, so DragStarted and DragEnded
    /// fire once per transition. It must run after m_capturedPointerId or m_popup changes.
    /// </summary>
    private void UpdateInteractionState()
    {
        if (IsInteracting() == m_isInteracting)
            return;

        m_isInteracting = IsInteracting();
        if (m_isInteracting)
            OnDragStarted();
        else
            OnDragEnded();
    }

    /// <summary>
    /// Stores the value as given, with no clamping or mapping, and returns at once when it is
    /// unchanged, so neither the event nor the balloon fires.
    /// </summary>
    private void SetValueInternal(double value, bool userInitiated)
    {
        if (m_value == value)
            return;

        var changed = m_value != value;
        m_value = value;
        Invalidate();

        // m_isInternalValueChange is set during the callback, so a handler that writes the value
        // back through the non-user path does not trigger the balloon.
        if (userInitiated && ValueChanged != null)
        {
            m_isInternalValueChange = true;
            ValueChanged(value);
            m_isInternalValueChange = false;
        }

        // Only outside changes show the balloon, and only with the value tip enabled and the view
        // attached to a host.
        if (!userInitiated && changed && IsValueTipEnabled() && IsHostAttached && !m_isInternalValueChange)
        {
            // The timer is created once and restarted on later changes, so a stream of outside
            // updates keeps the balloon visible.
            if (m_balloonTimer == null)
                m_balloonTimer = new GuiKit.Timer(1, OnBalloonTimer);
            else
                m_balloonTimer.Stop();

            m_balloonTimer.Start();
        }
    }

    /// <summary>
    /// OnDraw shows the balloon while m_balloonTimer is non-null, so disposing it, clearing the
    /// field and redrawing removes the balloon.
    /// </summary>
    private void OnBalloonTimer(GuiKit.Timer timer)
    {
        m_balloonTimer.Dispose();
        m_balloonTimer = null;
        Invalidate();
    }

    /// <summary>
    /// Moves the pointer cursor onto the thumb's X, at half the cursor image height; the popup uses
    /// it to line the mouse up with the thumb.
    /// </summary>
    private void MoveCursorToThumb()
    {
        CursorPosition = new Vector(PositionToX(GetValuePosition()), m_cursorImage.PointSize.Height / 2);
    }

    /// <summary>
    /// The ValuePopup constructor registers itself in m_popup and starts tracking, so the new
    /// object is not stored here.
    /// </summary>
    private void OpenPopup(PointerKind kind, Vector ptContext)
    {
        new ValuePopup(this, kind, ptContext);
    }

    /// <summary>
    /// Used by Space and Return; there is no pointer, so it passes the default pointer kind and a
    /// zero context point.
    /// </summary>
    public void OpenPopup()
    {
        OpenPopup(default(PointerKind), Vector.Zero);
    }

    public bool IsPageJumpToTicks()
    {
        return m_pageJumpToTicks;
    }

    public void SetPageJumpToTicks(bool value)
    {
        m_pageJumpToTicks = value;
    }

    /// <summary>
    /// Primary and secondary ticks are merged and sorted by raw value, so FirstOrDefault and
    /// LastOrDefault find the nearest tick on the track when ValueToPosition rises with value.
    /// Comparisons are strict: in percent mode, from 0.4 the next tick upward is 0.5 and downward
    /// is 0.3.
    /// </summary>
    private void JumpToTick(int dir)
    {
        // Sort ticks
        var allTicks = GetTicks().Concat(GetSecondaryTicks()).OrderBy(x => x.Value).ToList();
        var currentPos = ValueToPosition(GetValue());

        TickMark nextTick;
        if (dir > 0)
        {
            // Next tick greater than current position
            nextTick = allTicks.FirstOrDefault(x => ValueToPosition(x.Value) > currentPos);
        }
        else
        {
            // Previous tick less than current position
            nextTick = allTicks.LastOrDefault(x => ValueToPosition(x.Value) < currentPos);
        }

        // Got a tick? Position to it
        if (nextTick != null)
        {
            // A tick beyond the track is clamped to the nearer end by SetPosition.
            SetPosition(ValueToPosition(nextTick.Value), true);
        }
        else
        {
            // With no tick in that direction the value moves to the matching end of the track.
            if (dir > 0)
            {
                // Target the end
                SetPosition(1, true);
            }
            else
            {
                SetPosition(0, true);
            }
        }
    }

    /// <summary>
    /// Moves the virtual cursor by dir points, repeating the step until the mapped value actually
    /// changes or the position leaves the open range 0–1. Each press therefore changes the value
    /// even through a snapping zone: in balance mode at centre, the first point still lands in the
    /// dead zone and reads 0, so a second point is added.
    /// </summary>
    private void Nudge(double dir)
    {
        const double threshold = 0.00001;
        // A near-zero step could never change the value and would loop forever, so it is ignored.
        if (dir <= threshold && dir >= -threshold)
            return;

        // Calculate where cursor should be
        double currentPos = ValueToPosition(GetValue());
        double virtualCursorX = PositionToX(currentPos) + dir;
        double desiredNormalized = 0;
        while (true)
        {
            // Calculate new desired normalized position
            desiredNormalized = XToPosition(virtualCursorX);

            // Outside of control limits?  So allow.
            if (desiredNormalized <= 0 || desiredNormalized >= 1)
                break;

            // Process new position to see if it changed the value
            double newValue = PositionToValue(desiredNormalized);

            // It did, so accept
            if (newValue != GetValue())
                break;

            virtualCursorX += dir;
        }

        // At the limits desiredNormalized can be 0, 1 or beyond; SetPosition clamps it.
        SetPosition(desiredNormalized, true);
    }

    /// <summary>
    /// Disabled, and OnlyWithKey without Ctrl, pass the event to the base view. Any other mode
    /// nudges. The vertical delta is used unless there is horizontal movement; Shift halves it and
    /// otherwise it is scaled by 1.5, so a delta of 2 nudges 3 points, or 1 with Shift.
    /// </summary>
    public override void OnWheel(Vector pos, Vector delta)
    {
        switch (WheelMode)
        {
            case Cantabile.MouseWheelMode.Disabled:
                base.OnWheel(pos, delta);
                return;

            case Cantabile.MouseWheelMode.OnlyWithKey:
                if (!Keyboard.IsKeyPressed(17))
                {
                    base.OnWheel(pos, delta);
                    return;
                }
                break;
        }
        

        if (delta.X == 0)
        {
            Nudge(Keyboard.IsKeyPressed(16) ? delta.Y / 2 : delta.Y * 1.5);
        }
        else
        {
            Nudge(Keyboard.IsKeyPressed(16) ? delta.X / 2 : delta.X * 1.5);
        }
        
    }

    /// <summary>
    /// The base handler runs first. Arrow keys nudge 1 point, or the step with Ctrl. Page keys jump
    /// to ticks or nudge by the step. Home goes to 0, or to the default value with Ctrl, and End
    /// goes to 1.
    /// </summary>
    protected override void OnKeyEvent(GuiKit.Key key)
    {
        base.OnKeyEvent(key);
        if (key.EventKind == KeyEventKind.Down)
        {
            switch (key.KeyCode)
            {
                case 32: // Space
                case 13: // Return
                    // Inside the popup popup-on-key is off, so Return raises Activated, which the
                    // popup handles by ending its tracking.
                    if (IsPopupOnKey())
                    {
                        OpenPopup();
                    }
                    else
                    {
                        OnActivated();
                    }
                    break;
                
                case 37 /* Left */:
                case 40 /* Down */:
                    Nudge(Keyboard.IsKeyPressed(17) ? -GetStep() : -1);
                    break;

                case 38 /* Up */:
                case 39 /* Right */:
                    Nudge(Keyboard.IsKeyPressed(17) ? GetStep() : 1);
                    break;
                    
                case 33 /*page up*/:
                    if (IsPageJumpToTicks())
                    {
                        JumpToTick(1);
                    }
                    else
                    {
                        Nudge(GetStep());
                    }
                    break;

                case 34 /*page down*/:
                    if (IsPageJumpToTicks())
                    {
                        JumpToTick(-1);
                    }
                    else
                    {
                        Nudge(-GetStep());
                    }
                    break;

                case 36: /*home*/
                    if (Keyboard.IsKeyPressed(17))
                    {
                        // Sets the raw default directly, bypassing SetPosition's clamp and
                        // mapping, as a user-initiated change.
                        SetValueInternal(GetDefaultValue(), true);
                    }
                    else
                    {
                        SetPosition(0, true);
                    }
                    break;

                case 35: /*end*/
                    SetPosition(1, true);
                    break;

            }
        }
    }

    public double GetStep()
    {
        return m_step;
    }

    public void SetStep(double value)
    {
        m_step = value;
    }

    public bool IsPopupOnKey()
    {
        return m_popupOnKey;
    }

    public void SetPopupOnKey(bool value)
    {
        m_popupOnKey = value;
    }

    public Gravity? GetPopupGravity()
    {
        return m_popupGravity;
    }

    public void SetPopupGravity(Gravity? value)
    {
        m_popupGravity = value;
    }

    protected void OnActivated()
    {
        if (Activated != null)
            Activated();
    }

    /// <summary>
    /// Ctrl+press restores the default value without capturing. Otherwise only the first pointer is
    /// taken while none is captured, so a second finger is ignored until the first is released.
    /// </summary>
    protected override void OnPointerEvent(PointerEvent ev, int pointerID, Vector pos)
    {
        switch(ev)
        {
            case PointerEvent.Down:
            case PointerEvent.DoubleClick:
                if (Keyboard.IsKeyPressed(17))
                {
                    TakeFocus();
                    this.SetValueInternal(this.GetDefaultValue(), true);
                    break;
                }
                CapturePointer(pointerID);
                if (m_capturedPointerId == -1)
                {
                    m_capturedPointerId = pointerID;
                    TakeFocus();
                    EnsureVisible();
                    CapturePointer(pointerID);

                    // With popup-on-key the press opens the popup and later moves go to it;
                    // otherwise the press starts a direct drag.
                    if (IsPopupOnKey())
                    {
                        OpenPopup(View.GetPointerKind(pointerID), pos);
                    }
                    else
                    {
                        Drag(true, pos);
                    }
                    // Capture or popup now makes IsInteracting true, so DragStarted fires.
                    UpdateInteractionState();
                }
                break;

            case PointerEvent.Move:
                // Moves are handled only while a pointer is captured, and go to the popup's inner
                // slider when it is open.
                if (m_capturedPointerId != -1)
                {
                    if (m_popup != null)
                        m_popup.HandleDrag(false, pos);
                    else
                        Drag(false, pos);
                }
                break;

            case PointerEvent.Up:
            case PointerEvent.Cancel:
                // Releases from other pointers are ignored.
                if (pointerID != m_capturedPointerId)
                    break;
                m_capturedPointerId = -1;
                // Releasing the pointer ends the popup's tracking, so a popup opened by a press
                // lasts only until release; one opened by a key has no captured pointer and stays
                // open.
                if (m_popup != null)
                    m_popup.EndTrack(0);

                // Fires DragEnded once neither a capture nor a popup remains.
                UpdateInteractionState();
                break;
        }
    }

    protected override bool OnPreviewPointerEvent(View targetView, PointerEvent evt, int pointerID, Vector posTranslated)
    {
        // With Ctrl held, false is returned without consulting the base handler.
        if (Keyboard.IsKeyPressed(17))
            return false;

        return base.OnPreviewPointerEvent(targetView, evt, pointerID, posTranslated);
    }

    /// <summary>
    /// Parses with the current ValueParser and stores the parsed value as a user-initiated change,
    /// skipping PositionToValue. Parse failures become "Invalid value", and values whose mapped
    /// position falls outside 0–1 are rejected: in percent mode "50" is accepted as 0.5 and "150"
    /// is rejected.
    /// </summary>
    bool IDocumentPanel.AcceptTypedText(string val)
    {
        double parsed;
        try
        {
            parsed = ValueParser(val);
        }
        catch
        {
            throw new System.InvalidOperationException("Invalid value");
        }

        var norm = ValueToPosition(parsed);
        if (norm < 0 || norm > 1)
            throw new System.InvalidOperationException("Wrong UI range");

        this.SetValueInternal(parsed, true);
        return true;
    }

    public void SetMetaDataValue(string x)
    {
        // Replaces LoadMetaData with a new dictionary holding only the "dvalue" entry.
        this.LoadMetaData = new System.Collections.Generic.Dictionary<string, object>()
        {
            {"dvalue" , x}
        };
    }

    /// <summary>
    /// Value is in value units and is placed through ValueToPosition. IsMajor selects the taller
    /// mark, IsSnap makes it attract Ctrl-drags, and Label is drawn by TickLabelView.
    /// </summary>
    public sealed class TickMark
    {
        public double Value;
        public string Label;
        public bool IsMajor;
        public bool IsSnap;
    }

    /// <summary>
    /// Draws the labels of the owner slider's primary ticks in a separate strip, adding the owner's
    /// Frame.Left so each label sits under its tick when the strip starts where the slider's row
    /// starts.
    /// </summary>
    private sealed class TickLabelView : View
    {
        private ValueSlider m_owner;
        public TickLabelView()
        {
        }

        public ValueSlider GetOwner()
        {
            return m_owner;
        }

        public void SetOwner(ValueSlider value)
        {
            m_owner = value;
        }

        protected override void OnDraw(DrawingContext dc)
        {
            base.OnDraw(dc);

            for (int i = 0; i < GetOwner().GetTicks().Count; i++)
            {
                var tick = GetOwner().GetTicks()[i];

                // Ticks with null or empty labels get a mark but no text.
                if (string.IsNullOrEmpty(tick.Label))
                    continue;

                var pos = new Vector(GetOwner().PositionToX(GetOwner().ValueToPosition(tick.Value)), GetOwner().Bounds.Height);
                pos.X += GetOwner().Frame.Left;
                // Each label is centred in a 100-point box around the rounded tick X.
                dc.DrawText(tick.Label, new Rectangle((int)(pos.X + 0.5) - 50, 0, 100, 20), GuiTheme.MediumFont, GuiTheme.SuccessColor, LineBreakMode.Clip, Gravity.Below);
            }
        }
    }

    /// <summary>
    /// Pop-up editor opened from a slider. It holds an inner slider that shares the owner's mapping
    /// delegates and value, and it pushes every change the user makes back to the owner. The owner
    /// counts as interacting while the popup is linked through m_popup.
    /// </summary>
    private sealed class ValuePopup : GuiKit.Composited.Popup
    {
        private double m_xOffset;
        private GuiKit.Vector m_ptContext;
        private ValueSlider m_owner;
        private ValueSlider m_slider;
        private GuiKit.PointerKind m_pointerKind;
        private GuiKit.Composited.View m_tickLabels;
        private GuiKit.Composited.Label m_valueLabel;
        public ValuePopup(ValueSlider owner, GuiKit.PointerKind kind, GuiKit.Vector ptContext)
        {
            base.CancelParentMode = false;
            this.BackgroundView.BorderColor = GuiTheme.ProgressColor;
            this.BackgroundView.FillColor = GuiTheme.HoverColor;
            m_owner = owner;
            // Linking here makes the owner's IsInteracting true before UpdateInteractionState runs
            // at the end of the constructor.
            m_owner.m_popup = this;
            
            m_pointerKind = kind;
            m_ptContext = ptContext;

            // Sharing the owner's mapping delegates keeps positions and ticks consistent with the
            // owner's scale.
            m_slider = new ValueSlider()
            {
                Width = -1,
                PositionToValue = m_owner.PositionToValue,
                ValueToPosition = m_owner.ValueToPosition,
            };
            m_slider.SetValueTipEnabled(false);
            // The new slider is not interacting and its tip is off, so the value is taken without
            // a balloon.
            m_slider.TrySetValue(m_owner.GetValue());
            // Turning popup-on-key off lets Return in the inner slider raise Activated, which
            // closes the popup, instead of opening another popup.
            m_slider.SetPopupOnKey(false);
            m_slider.SetPageJumpToTicks(m_owner.IsPageJumpToTicks());

            // The label text uses the owner's formatter, because the inner slider keeps the
            // default formatter.
            m_valueLabel = new Label("Value:") { MinWidth = 60, Font = GuiTheme.DefaultFont, Text = m_owner.ValueFormatter(m_owner.GetValue()), TextColor = GuiTheme.SuccessColor };

            var tickLabels = new TickLabelView() { Height = -1, Width = -1 };
            tickLabels.SetOwner(m_slider);
            m_tickLabels = tickLabels;

            LinearLayout panel = new LinearLayout(Orientation.Vertical) 
            {
                Padding = new GuiKit.EdgeInsets(7),
                Width = 490,
                Height=50,
                
                InitSubViews = new List<View>
                {
                    new LinearLayout(Orientation.Horizontal){Spacing=5, Height=-2,

                        InitSubViews = new List<View>
                        {
                            new Label (m_owner.GetLabel()) { MinWidth = 60, Gravity = Gravity.Left, Font = GuiTheme.DefaultFont, TextColor = GuiTheme.SuccessColor },
                            m_slider,
                            m_valueLabel,
                        }
                    },
                    m_tickLabels,
                }
            };

            // Copy ticks
            m_slider.GetTicks().AddRange((m_owner.GetSecondaryTicks().Count > 0) ? m_owner.GetSecondaryTicks() : m_owner.GetTicks());

            // User changes on the inner slider reach the owner through this handler.
            m_slider.ValueChanged = OnSliderValueChanged;
            m_slider.Activated = OnSliderActivated;

            base.ContentView = panel;

            // Fires the owner's DragStarted if it was not already interacting.
            m_owner.UpdateInteractionState();

            // Touch popups open above the slider, and popups opened any other way open to its
            // right.
            this.Anchor(m_owner, m_pointerKind == PointerKind.Touch ? Gravity.Above : Gravity.Right);
            this.Track();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        public ValueSlider GetSlider()
        {
            return m_slider;
        }

        /// <summary>
        /// Called by the owner for pointer moves; m_xOffset shifts the owner-relative pointer X
        /// into the inner slider's coordinates. Passing false keeps any fine-drag state.
        /// </summary>
        public void HandleDrag(bool mouseDown, Vector pt)
        {
            m_slider.Drag(mouseDown, new Vector(pt.X + m_xOffset, pt.Y));
        }

        public void NotifyOwner()
        {
        }

        /// <summary>
        /// Mouse: records the offset between the inner slider's cursor position and the press
        /// point, moves the pointer onto the inner thumb and starts a drag there. Touch: the offset
        /// is the thumb X minus the touch X, so finger movement carries on from the thumb without a
        /// jump. Focus then moves to the inner slider so keys act on it.
        /// </summary>
        public override void OnTrackingActivate()
        {
            base.OnTrackingActivate();

            if (m_pointerKind == PointerKind.Mouse)
            {
                var pos = m_slider.CursorPosition;
                m_xOffset = pos.X - m_ptContext.X;
                m_slider.MoveCursorToThumb();
                m_slider.Drag(true, m_slider.CursorPosition);
            }
            else if (m_pointerKind == PointerKind.Touch)
            {
                m_xOffset = m_slider.PositionToX(m_slider.GetValuePosition()) - m_ptContext.X;
            }

            m_slider.TakeFocus();
        }

        /// <summary>
        /// Unlinking from the owner lets its IsInteracting turn false. For mouse use the pointer is
        /// moved back onto the owner's thumb, which now shows the new value, before DragEnded is
        /// raised by UpdateInteractionState.
        /// </summary>
        public override void OnTrackingFinished()
        {
            m_owner.m_popup = null;

            if (m_pointerKind == PointerKind.Mouse)
            {
                m_owner.MoveCursorToThumb();
            }

            m_owner.UpdateInteractionState();

            base.OnTrackingFinished();
        }

        /// <summary>
        /// Passed on as user-initiated, so the owner raises its own ValueChanged; the label is
        /// refreshed with the owner's formatter.
        /// </summary>
        private void OnSliderValueChanged(double value)
        {
            m_owner.SetValueInternal(value, true);
            m_valueLabel.Text = m_owner.ValueFormatter(value);
        }

        /// <summary>
        /// Space or Return in the inner slider ends tracking, which closes the popup.
        /// </summary>
        private void OnSliderActivated()
        {
            EndTrack(0);
        }
    }

    /// <summary>
    /// Primary ticks are drawn, used for Ctrl snapping and used for tick labels; secondary ticks
    /// take part only in page jumps and as the popup's preferred tick source.
    /// </summary>
    List<TickMark> m_ticks = new List<TickMark>();
    List<TickMark> m_secondaryTicks = new List<TickMark>();

    // How the range between RangeStart and RangeEnd is drawn under the track
    public enum RangeDisplayMode
    {
        /// <summary>
        /// No range is drawn.
        /// </summary>
        None,
        /// <summary>
        /// Drawn with the plain track image.
        /// </summary>
        Range,
        /// <summary>
        /// Drawn with the selected track image.
        /// </summary>
        Selected,
    }

    SliderMode m_kind;
    RangeDisplayMode m_rangeMode;
    float m_rangeStart;
    float m_rangeEnd;
    bool m_hidden;
    /// <summary>
    /// On by default, so outside value changes show the balloon; the popup's inner slider turns it
    /// off.
    /// </summary>
    bool m_valueTipEnabled = true;
    bool m_thumbShown = true;
    double m_value;
    double m_defaultValue;
    string m_label;
    /// <summary>
    /// True while a Shift fine-drag is under way; a press or a drag step without Shift clears it.
    /// </summary>
    bool m_isDraggingFine;
    /// <summary>
    /// Pointer X from the previous Drag call; it becomes the fine-drag anchor when Shift is first
    /// seen.
    /// </summary>
    double m_dragStart;
    /// <summary>
    /// X from which fine-drag movement is divided by 5.
    /// </summary>
    double m_dragFineDragStart;
    /// <summary>
    /// Last interaction state reported, used to raise drag events only on change.
    /// </summary>
    bool m_isInteracting;
    /// <summary>
    /// True only while ValueChanged runs, to keep value echoes from showing the balloon.
    /// </summary>
    bool m_isInternalValueChange;
    private GuiKit.Timer m_balloonTimer;
    bool m_pageJumpToTicks;
    /// <summary>
    /// Distance in X points used by Ctrl+arrow and page nudges.
    /// </summary>
    double m_step;
    bool m_popupOnKey;
    Gravity? m_popupGravity;
    /// <summary>
    /// Set by the ValuePopup constructor and cleared when its tracking finishes.
    /// </summary>
    ValuePopup m_popup;
    /// <summary>
    /// -1 means no pointer is captured.
    /// </summary>
    int m_capturedPointerId = -1;
}
