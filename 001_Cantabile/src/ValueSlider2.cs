/*
 * Draws a slider by picking one frame from a horizontal image strip, and lets the user change a
 * double value by dragging, the mouse wheel, keys or typed text. The value is stored in internal
 * form in _value. FromInternal maps it to a 0..1 position used for drawing and dragging, and
 * ToInternal maps a position back. Changes go through SetPosition or SetRawValue, which clamp,
 * skip no-op updates and raise ValueChanged only for user changes. A ValuePopup shows the label
 * and the formatted value while tracking.
 */
using System;
using GuiKit;
using GuiKit.Composited;

internal sealed class ValueSlider2 : View, IDocumentPanel
{
    public ValueSlider2()
    {
        SuppressLongTapEvents = true;
        Width = -2;
        Height = -2;
        _imgSlider = new Image("slider");
        _imgSliderWithFocus = new Image("sliderFocus");
        TakesFocus = true;
        SetSmallStep(0.01);
        SetLargeStep(0.1);

        // By default both mappings are identity, so the stored value and the position are the same
        // and range over 0..1. UseGainScale replaces all four delegates.
        ToInternal = raw => raw;
        FromInternal = log => log;
        ValueToText = v => v.ToString("0.###");
        TextToValue = (s) => double.Parse(s);

    }

    /// <summary>
    /// This field is static, so one wheel setting applies to every slider; OnWheel reads it.
    /// </summary>
    public static Cantabile.MouseWheelMode WheelMode = Cantabile.MouseWheelMode.OnlyWithKey;

    public override string OnProvideAutomationText()
    {
        return GetLabel() + ": " + ValueToText(GetValue());
    }

    public override View HitTest(PointerKind pointerKind, Vector pt, bool mustBeVisible)
    {
        // A touch hit counts anywhere within the frame inflated by 10,10, a larger target than the
        // drawn image. Other pointer kinds use the base test.
        if (pointerKind == PointerKind.Touch)
        {
            var frame = Frame;
            if (frame.Inflate(10, 10).Contains(pt))
                return this;
            else
                return null;
        }
        else
            return base.HitTest(pointerKind, pt, mustBeVisible);
    }

    protected override Size OnMeasure(double availableWidth, double availableHeight)
    {
        // The reported size is square, using the image height for both sides, which matches one
        // frame of the strip drawn in OnDraw.
        var sliderSize = _imgSlider.PointSize;
        return new Size(sliderSize.Height, sliderSize.Height);
    }

    protected override void OnDraw(DrawingContext dc)
    {
        base.OnDraw(dc);

        var sliderSize = _imgSlider.PointSize;
        // The frame count is the strip width divided by its height, rounded. Example: a 640 by 32
        // strip gives 20 frames; position 0.5 selects frame (int)(19 * 0.5) = 9, and position 1
        // selects frame 19.
        int numFrames = (int)(sliderSize.Width / sliderSize.Height + 0.5);
        int selectedFrame = (int)((numFrames - 1) * GetPosition());

        var w = sliderSize.Width / numFrames;
        var image = FocusPresence == Presence.On ? _imgSliderWithFocus : _imgSlider;
        // Only one frame is copied: the source starts at x = selectedFrame * w, and the
        // destination is the view's top-left w by height area. The focus image is used while focus
        // is present.
        dc.DrawImage(image, new Rectangle(0, 0, w, sliderSize.Height), new Rectangle(selectedFrame * w, 0, w, sliderSize.Height), 1f);
    }

    public override void OnFocusPresenceChanged()
    {
        base.OnFocusPresenceChanged();
        Invalidate();
    }

    public double GetPosition()
    {
        return FromInternal(_value);
    }

    public void SetPosition(double value)
    {
        SetPosition(value, false);
    }

    public double GetValue()
    {
        return _value;
    }

    /// <summary>
    /// A programmatic set is clamped like user input but never raises ValueChanged.
    /// </summary>
    public void SetValue(double value)
    {
        SetRawValue(value, false);
    }

    public double GetDefaultValue()
    {
        return _defaultValue;
    }

    public void SetDefaultValue(double value)
    {
        _defaultValue = value;
    }

    public string GetLabel()
    {
        return _label;
    }

    public void SetLabel(string value)
    {
        _label = value;
    }

    public string GetUnitText()
    {
        return _nominalLabelValue ?? ValueToText(1);
    }

    public void SetUnitText(string value)
    {
        _nominalLabelValue = value;
    }

    public double GetDragScale()
    {
        return _dragScale;
    }

    public void SetDragScale(double value)
    {
        _dragScale = value;
    }

    /// <summary>
    /// Clamps the position to 0..1 and returns without effect if it equals the current position.
    /// Otherwise it stores the ToInternal mapping and then refreshes the popup label.
    /// </summary>
    void SetPosition(double v, bool fromUser)
    {
        // Clamp to y(0..1) range
        if (v < 0)
        {
            v = 0;
        }
        if (v > 1)
        {
            v = 1;
        }

        if (GetPosition() == v)
            return;

        SetRawValue(ToInternal(v), fromUser);

        if (_popup != null)
        {
            _popup.UpdateLabel();
        }
    }
    /// <summary>
    /// Clamps to ToInternal(0)..ToInternal(1), so with the default mappings the value stays in
    /// 0..1. An equal value is ignored, which also suppresses ValueChanged. Otherwise the view is
    /// redrawn, and the handler is called only for user changes, after the field is updated.
    /// </summary>
    void SetRawValue(double v, bool fromUser)
    {
        // Clamp to the internal range
        if (v < ToInternal(0))
        {
            v = ToInternal(0);
        }
        if (v > ToInternal(1))
        {
            v = ToInternal(1);
        }

        if (_value == v)
            return;

        _value = v;

        Invalidate();

        if (fromUser && ValueChanged != null)
        {
            ValueChanged(v);
        }
    }

    void BeginTrack(PointerKind pointerKind)
    {
        new ValuePopup(this, pointerKind);
    }

    void EndTrack()
    {
        if (_popup != null)
        {
            _popup.EndTrack(0);
        }
    }

    /// <summary>
    /// The amount is added to the stored value, not to the position. Under the gain scale, one step
    /// therefore covers a different visual distance below and above gain 1.
    /// </summary>
    void AdjustValue(double amount)
    {
        SetRawValue(GetValue() + amount, true);
        if (_popup != null)
        {
            _popup.UpdateLabel();
        }
    }

    public override void OnWheel(Vector vectorScreen, Vector vectorWheel)
    {
        // Disabled passes the wheel on to the base, and OnlyWithKey does the same unless Control
        // is held. Any other mode falls through and adjusts the value.
        switch (WheelMode)
        {
            case Cantabile.MouseWheelMode.Disabled:
                base.OnWheel(vectorScreen, vectorWheel);
                return;

            case Cantabile.MouseWheelMode.OnlyWithKey:
                if (!Keyboard.IsKeyPressed(GuiKit.Keys.Control))
                {
                    base.OnWheel(vectorScreen, vectorWheel);
                    return;
                }
                break;
        }

        // Vertical wheel motion is used unless there is horizontal motion. Shift selects the small
        // step, and the result is divided by 4. Example: Y = 1 with the default large step 0.1
        // adds 0.025.
        if (vectorWheel.X == 0)
        {
            AdjustValue(((Keyboard.IsKeyPressed(GuiKit.Keys.Shift) ? vectorWheel.Y * GetSmallStep() : vectorWheel.Y * GetLargeStep())) / 4);
        }
        else
        {
            AdjustValue(((Keyboard.IsKeyPressed(GuiKit.Keys.Shift) ? vectorWheel.X * GetSmallStep() : vectorWheel.X * GetLargeStep())) / 4);
        }
    }

    /// <summary>
    /// Used by both the slider and the popup label. Arrow keys move by the small step, or by the
    /// large step with Control, and PageUp/PageDown move by the large step. Home goes to position
    /// 0, or to the default value with Control. End goes to position 1. Enter and Esc end the
    /// popup.
    /// </summary>
    void DoKeyEvent(Key key)
    {
        switch (key.KeyCode)
        {
            case GuiKit.Keys.Up:
            case GuiKit.Keys.Right:
                {
                    AdjustValue(Keyboard.IsKeyPressed(GuiKit.Keys.Control) ? GetLargeStep() : GetSmallStep());
                    break;
                }

            case GuiKit.Keys.Down:
            case GuiKit.Keys.Left:
                {
                    AdjustValue(Keyboard.IsKeyPressed(GuiKit.Keys.Control) ? -GetLargeStep() : -GetSmallStep());
                    break;
                }

            case GuiKit.Keys.PageUp:
                {
                    AdjustValue(GetLargeStep());
                    break;
                }

            case GuiKit.Keys.PageDown:
                {
                    AdjustValue(-GetLargeStep());
                    break;
                }

            case GuiKit.Keys.Home:
                {
                    if (Keyboard.IsKeyPressed(GuiKit.Keys.Control))
                    {
                        SetRawValue(GetDefaultValue(), true);
                    }
                    else
                    {
                        SetPosition(0, true);
                    }
                    break;
                }

            case GuiKit.Keys.End:
                {
                    SetPosition(1, true);
                    break;
                }

            case GuiKit.Keys.Enter:
            case GuiKit.Keys.Esc:
                {
                    EndTrack();
                    break;
                }
        }
    }

    protected override void OnKeyEvent(Key key)
    {
        base.OnKeyEvent(key);
        // Only key-downs are handled. Enter and Space open the popup instead of reaching
        // DoKeyEvent, so Enter ends tracking only when it arrives through the popup label.
        if (key.EventKind == KeyEventKind.KeyDown)
        {
            switch (key.KeyCode)
            {
                case Keys.Enter:
                case Keys.Space:
                    {
                        BeginTrack(PointerKind.Unknown);
                        break;
                    }
                default:
                    {
                        DoKeyEvent(key);
                        break;
                    }
            }
        }
    }

    public double GetSmallStep()
    {
        return _stepSize;
    }

    public void SetSmallStep(double value)
    {
        _stepSize = value;
    }

    public double GetLargeStep()
    {
        return _normalStepSize;
    }

    public void SetLargeStep(double value)
    {
        _normalStepSize = value;
    }

    void TrackStart(Vector pt)
    {
        _valueOnKeyChange = Keyboard.IsKeyPressed(GuiKit.Keys.Shift);
        _valueAtStart = GetPosition();
        _lastPoint = pt;
    }

    GuiKit.Vector _lastPoint;

    void TrackMove(Vector pt, PointerKind pointerKind)
    {

        var kb = Keyboard.IsKeyPressed(GuiKit.Keys.Shift);
        // When Shift changes mid-drag, the start point and start position are reset to the current
        // ones, so switching between coarse and fine movement does not make the value jump.
        if (kb != _valueOnKeyChange)
        {
            _lastPoint = pt;
            _valueAtStart = GetPosition();
            _valueOnKeyChange = kb;
        }

        var delta = _lastPoint.Y - pt.Y;

        double sensitivity;
        if (pointerKind == PointerKind.Touch)
        {
            sensitivity = 2.5;
        }
        else
        {
            sensitivity = 1;
        }
        // Moving upward raises the value. Example: with dragScale 1 and a mouse, dragging up 50
        // units adds 50 / 100 = 0.5 to the position. With Shift held it adds 0.05, and with touch
        // it adds 50 / 250 = 0.2.
        var v = _valueAtStart + delta / (_dragScale * sensitivity * 100 * (_valueOnKeyChange ? 10 : 1));
        SetPosition(v, true);
    }


    protected override void OnPointerEvent(PointerEvent pe, int pointerID, Vector ptDevice)
    {
        switch (pe)
        {
            case GuiKit.PointerEvent.Down:
            case GuiKit.PointerEvent.DoubleClick:
                {
                    // Control with a press or double-click resets the slider to the default value
                    // and skips tracking.
                    if (Keyboard.IsKeyPressed(GuiKit.Keys.Control))
                    {
                        TakeFocus();
                        SetRawValue(GetDefaultValue(), true);
                        return;
                    }
                    else
                    {
                        // Only one pointer is tracked at a time. Further presses are ignored until
                        // Up or Cancel sets the ID back to -1.
                        if (_capturedPointerID == -1)
                        {
                            _capturedPointerID = pointerID;

                            TakeFocus();
                            EnsureVisible();
                            CapturePointer(pointerID);
                            TrackStart(ptDevice);

                            BeginTrack(GetPointerKind(pointerID));
                        }

                    }

                    break;
                }

            case GuiKit.PointerEvent.Drag:
                {
                    TrackMove(ptDevice, GetPointerKind(pointerID));
                    break;
                }

            case GuiKit.PointerEvent.Up:
            case GuiKit.PointerEvent.Cancel:
                {
                    _capturedPointerID = -1;
                    if (_popup != null)
                    {
                        _popup.EndTrack(0);
                    }
                    break;
                }
        }
        base.OnPointerEvent(pe, pointerID, ptDevice);
    }

    public void UseGainScale()
    {
        SetUnitText(Localizer.Localize(Resources.Strings.ValueSlider.GainUnit));
        SetDefaultValue(1);
        // Text shows the gain as decibels through DecibelConverter, and typed text is read as
        // decibels and converted back to a gain.
        ValueToText = (v) => string.Format(Localizer.Localize(Resources.Strings.ValueSlider.DecibelFormat), DecibelConverter.FormatDecibels(DecibelConverter.GainToDb(v), Resources.Strings.ValueSlider.DecibelNumberFormat));
        TextToValue = (s) => DecibelConverter.DbToGain(double.Parse(s));
        // Gains below 1 fill the first 75% of the travel linearly, and gains from 1 up to
        // DbToGain(14) fill the rest, so a gain of 1 sits at position 0.75. Example: gain 0.5
        // gives position 0.375, and ToInternal(0.375) gives 0.5 back.
        FromInternal = (v) =>
        {
            if (v < 1)
                return v * 0.75;
            else
                return 0.75 + 0.25 * (v - 1) / (DecibelConverter.DbToGain(14) - 1);
        };
        ToInternal = (v) =>
        {
            if (v < 0.75)
                return v / 0.75;
            else
                return 1 + ((v - 0.75) / 0.25 * (DecibelConverter.DbToGain(14) - 1));
        };
    }

    protected override bool OnPreviewPointerEvent(View sender, PointerEvent pe, int pointerId, Vector ptDevice)
    {
        if (Keyboard.IsKeyPressed(GuiKit.Keys.Control))
        {
            // Ignore any pointer events while the control key is pressed
            return false;
        }
        return base.OnPreviewPointerEvent(sender, pe, pointerId, ptDevice);
    }

    /// <summary>
    /// Parses typed text with TextToValue and turns a parse failure into an
    /// InvalidOperationException. A value whose position falls outside 0..1 is refused the same
    /// way. An accepted value is set as a user change, so ValueChanged fires.
    /// </summary>
    bool IDocumentPanel.AcceptTypedText(string text)
    {
        double newRawValue;
        try
        {
            newRawValue = TextToValue(text);
        }
        catch
        {
            throw new InvalidOperationException("Please enter a valid number");
        }

        double newLogValue = FromInternal(newRawValue);
        if (newLogValue < 0 || newLogValue > 1)
            throw new InvalidOperationException("Please enter a number between {0} and {1}");

        SetRawValue(newRawValue, true);
        return true;
    }

    public Action<double> ValueChanged;
    public Func<double, string> ValueToText;
    public Func<string, double> TextToValue;
    public Func<double, double> ToInternal;
    public Func<double, double> FromInternal;

    Image _imgSlider;
    Image _imgSliderWithFocus;
    double _value;
    double _defaultValue;
    int _capturedPointerID = -1;
    double _valueAtStart;
    double _dragScale = 1;
    double _stepSize;
    double _normalStepSize;
    string _label;
    string _nominalLabelValue;
    bool _valueOnKeyChange;
    ValuePopup _popup;

    /// <summary>
    /// Floating panel that shows the slider's label and value text while the value is adjusted. Its
    /// constructor stores itself in the slider's _popup and starts tracking, and OnTrackingFinished
    /// clears that reference.
    /// </summary>
    private sealed class ValuePopup : Popup
    {
        private ValueSlider2 _this;
        private PointerKind _pointerKind;
        private Label _valueLabel;

        public ValuePopup(ValueSlider2 slider, PointerKind pointerKind)
        {
            CancelParentMode = false;

            BackgroundView.BorderColor = GuiTheme.ProgressColor;
            BackgroundView.FillColor = GuiTheme.HoverColor;

            _this = slider;
            _this._popup = this;
            _pointerKind = pointerKind;

            ContentView = new LinearLayout(Orientation.Horizontal)
            {
                Background = new Gradient(GuiTheme.HoverColor, GuiTheme.PressedColor, true),
                Padding = new EdgeInsets(3, 3, 3, 3),
                Spacing = string.IsNullOrEmpty(_this.GetLabel()) ? 0 : 5,
                Width = -2,
                Height = -2,
                Gravity = Gravity.Top | Gravity.Bottom,
                InitSubViews = new View[]
                {
                    new Label(_this.GetLabel()){ Gravity=Gravity.Left, Font=GuiTheme.DefaultFont, TextColor=GuiTheme.SuccessColor},

                    (_valueLabel=new EditableValueLabel("Focus", this) { Font=GuiTheme.DefaultFont, Text=_this.GetUnitText(), TakesFocus=true, TextColor=GuiTheme.SuccessColor }),
                },
            };

            // Work out where popup should go
            var rawGravity = Gravity.Center;
            // With touch, the popup is anchored with Left gravity for right-handed users and Right
            // otherwise. Other pointer kinds use Center.
            if (_pointerKind == PointerKind.Touch)
            {
                rawGravity = SystemMetrics.IsUserRightHanded ? Gravity.Left : Gravity.Right;
            }

            Anchor(_this, rawGravity);

            Track();
        }


        public override void OnTrackingActivate()
        {
            base.OnTrackingActivate();

            // The value label starts out showing the unit text; this replaces it with the
            // formatted value. Focus then moves to the label, so keys reach DoKeyEvent through it.
            UpdateLabel();

            _valueLabel.TakeFocus();
        }

        public override void OnTrackingFinished()
        {
            _this._popup = null;
            base.OnTrackingFinished();
        }

        public void UpdateLabel()
        {
            _valueLabel.Text = _this.ValueToText(_this.GetValue());
        }

        internal sealed class EditableValueLabel : Label
        {
            private ValuePopup _parent;

            public EditableValueLabel(string text, ValuePopup parent)
                : base(text)
            {
                _parent = parent;
            }

            /// <summary>
            /// Every key-down goes to the slider's DoKeyEvent, and the base key handling is not
            /// called.
            /// </summary>
            protected override void OnKeyEvent(Key key)
            {
                if (key.EventKind == KeyEventKind.KeyDown)
                {
                    _parent._this.DoKeyEvent(key);
                }
            }

            protected override void OnPointerEvent(PointerEvent pe, int pointerID, Vector ptDevice)
            {
                switch (pe)
                {
                    // Drags over the label keep moving the slider, and Up or Cancel ends the
                    // popup's tracking.
                    case PointerEvent.Drag:
                        {
                            _parent._this.TrackMove(ptDevice, GetPointerKind(pointerID));
                            break;
                        }

                    case PointerEvent.Up:
                        {
                            _parent.EndTrack(0);
                            break;
                        }

                    case PointerEvent.Cancel:
                        {
                            _parent.EndTrack(0);
                            break;
                        }
                }
                base.OnPointerEvent(pe, pointerID, ptDevice);
            }

        }

    }



}
