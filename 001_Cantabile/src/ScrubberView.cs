/*
 * Shows a level meter with a position thumb drawn over it, backed by a hidden horizontal slider
 * that holds the position value. The slider fills the full bounds and receives focus. The meter is
 * inset by ContentInsets and reads levels from the selected output. A top overlay layer draws the
 * thumb by calling back into DrawThumb. Slider changes are forwarded to ValueChanged and redraw
 * that overlay.
 */
using System;

using GuiKit;
using GuiKit.Composited;
using SkiaSharp;

sealed class ScrubberView : View
{
    ValueSlider _faderView;
    LevelMeter _meterView;
    ThumbLayer _pointView;
    Image _imgPoint;
    Image _imgPointPeak;

    public ScrubberView()
    {
        TakesFocus = true;

        _imgPoint = new Image("bluefaderoutport");
        _imgPointPeak = new Image("bluefaderoutportpeak");

        _meterView = new LevelMeter();

        _faderView = new ValueSlider();
        _faderView.SetHidden(true);
        _faderView.SetKind(SliderMode.Horizontal);
        _faderView.TakesFocus = true;

        _pointView = new ThumbLayer(this);

        SubViews.Add(_meterView);
        SubViews.Add(_faderView);
        SubViews.Add(_pointView);

        _faderView.ValueChanged += OnValueChanged;
    }

    /// <summary>
    /// Static and writable, so a change affects every instance at its next layout.
    /// </summary>
    public static EdgeInsets ContentInsets = new EdgeInsets(5, 0, 2, 5);

    public ValueSlider GetProgressSlider()
    {
        return _faderView;
    }

    public LevelMeter GetTrackView()
    {
        return _meterView;
    }

    public override void LayoutSubviews()
    {
        _faderView.Frame = Bounds;
        _meterView.Frame = Bounds.ApplyInsets(ContentInsets);
        _pointView.Frame = Bounds;
        base.LayoutSubviews();
    }

    public override bool TakeFocus()
    {
        return _faderView.TakeFocus();
    }

    public int GetTrackIndex()
    {
        return _meterView.MaxBars;
    }

    public void SetTrackIndex(int value)
    {
        _meterView.MaxBars = value;
    }

    public AudioOutput2 GetSelection()
    {
        return _meterView.GetLevelProvider();
    }

    public void SetSelection(AudioOutput2 value)
    {
        _meterView.SetLevelProvider(value);
    }

    public void DrawThumb(DrawingContext dc)
    {
        // Maps the slider's value position across the meter's inner width, then subtracts half the
        // image width to center it. For example, a Left of 5, a Width of 203 and a position of 0.5
        // give 5 + 2 + 200 × 0.5 = 107 before centering.
        var x = _meterView.Frame.Left + 2 + (_meterView.Frame.Width - 3) * _faderView.GetValuePosition() - _imgPoint.PointSize.Width / 2;
        dc.DrawImage(_imgPoint, new Vector(x, Bounds.Height - 10), 1f);
    }

    public double GetPosition()
    {
        return _faderView.GetValue();
    }

    public void SetPosition(double value)
    {
        _faderView.TrySetValue(value);
    }

    public Action<double> ValueChanged;
    void OnValueChanged(double t)
    {
        ValueChanged?.Invoke(t);
        // Without this the overlay keeps drawing the thumb at its old position.
        _pointView.Invalidate();
    }

    sealed class ThumbLayer : View
    {
        ScrubberView _parent;

        public ThumbLayer(ScrubberView parent)
        {
            _parent = parent;
            RenderMode = RenderMode.Overlay;
        }

        protected override void OnDraw(DrawingContext dc)
        {
            _parent.DrawThumb(dc);
        }

        /// <summary>
        /// Returning null keeps the thumb layer from taking pointer hits, so they go to the views
        /// beneath it.
        /// </summary>
        public override View HitTest(PointerKind kind, Vector pt, bool select)
        {
            return null;
        }
    }
}
