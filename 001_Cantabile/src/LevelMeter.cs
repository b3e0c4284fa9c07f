/*
 * Draws a horizontal level meter whose bars, hold needles and tick marks sit on a curve supplied
 * by a shared ruler config. BroadcastSource stores that config statically and pushes it to every
 * meter in a weak list, and each new meter applies the current config when it is constructed. On
 * each animation tick the meter polls its AudioOutput2 source, maps channel levels through the
 * curve, folds surplus channels into the last bar, and lets each LevelBar fall with simple
 * ballistics. A redraw is requested only when a bar's pixel position differs from what OnDraw last
 * recorded for that bar.
 */
using GuiKit;
using GuiKit.Composited;
using System;
using System.Collections.Generic;

sealed class LevelMeter : GuiKit.Composited.View, GuiKit.AnimationTimer.IListener
{
    /// <summary>
    /// Shared by all meters. The constructor passes it straight to ApplyTickSetup, which reads
    /// ts.UiKinds, so it has to be set through BroadcastSource before the first meter is created.
    /// </summary>
    private static TimelineRulerConfig _tickSetup = null;

    public static TimelineRulerConfig CurrentSource()
    {
        return _tickSetup;
    }

    /// <summary>
    /// Replaces the shared config and reapplies it to each meter currently in the weak list. Tick
    /// positions and hot range are recomputed, but no redraw is requested here.
    /// </summary>
    public static void BroadcastSource(TimelineRulerConfig tickSetup)
    {
        _tickSetup = tickSetup;

        // Refresh anyone interested
        foreach (var o in _allLevelMeters.GetItems())
            o.ApplyTickSetup(_tickSetup);
    }

    /// <summary>
    /// Every constructed meter adds itself here so BroadcastSource can reach it.
    /// </summary>
    private static WeakReferenceList<LevelMeter> _allLevelMeters = new WeakReferenceList<LevelMeter>();

    private TimelineRulerConfig _ts;
    private NineSliceImage _normalBackground;
    private NineSliceImage _tickedBackground;
    private double _clipIndicatorWidth;
    private double _hotStart;
    private double _hotEnd;
    private AudioOutput2 _source;
    /// <summary>
    /// Starts with two empty bars until ResizeBars replaces the array. LevelBar is a struct, so it
    /// is always changed in place through _channels[i], never through a copy.
    /// </summary>
    private LevelBar[] _channels = new LevelBar[2];
    private List<TickMark> _ticks = new List<TickMark>();
    /// <summary>
    /// Coalesces repeated invalidation requests into one; OnDraw clears it when the frame is
    /// actually drawn.
    /// </summary>
    private bool _invalidationRequestPending = false;
    /// <summary>
    /// Animation tick at which the most recent over-threshold level was seen;
    /// RefreshTickedBackground measures the revert delay from it.
    /// </summary>
    private uint _tickedBackgroundTickID;
    private bool _tickedBackgroundNeeded = false;

    /// <summary>
    /// Caps the visible bars; channels at or beyond MaxBars - 1 are merged into the last bar by
    /// OnAnimationTimer.
    /// </summary>
    public int MaxBars = 4;

    public LevelMeter()
    {
        RenderMode = RenderMode.Direct;
        WantsAnimationTimer = true;

        // Load graphics
        _normalBackground = new NineSliceImage(Graphics.levelgraph_bg, new EdgeInsets(5), 1.0f);
        _tickedBackground = new NineSliceImage(Graphics.levelgraph_bg_ticked, new EdgeInsets(5), 1.0f);
        Background = _normalBackground;

        Height = 15;

        AccessibilityText = Localizer.Localize("Audio Monitors");

        // Apply tick setup
        _allLevelMeters.Add(this);
        ApplyTickSetup(_tickSetup);
    }

    /// <summary>
    /// Resets the hot range to 0.8..1, then overrides it and collects ticks from the "UITickMarks"
    /// group if present. Major and minor ticks are mapped through CurveFromTime and kept only when
    /// strictly inside (0, 1), so nothing is drawn on the meter's edges. The clip threshold is
    /// stored unmapped because OnAnimationTimer compares it with raw channel levels.
    /// </summary>
    void ApplyTickSetup(TimelineRulerConfig ts)
    {
        _ts = ts;

        _hotStart = 0.8;
        _hotEnd = 1;

        _ticks.Clear();

        if (ts.UiKinds.TryGetValue("UITickMarks", out var grp))
        {
            foreach (var o in grp.Ticks)
            {
                switch (o.Kind)
                {
                    case TimelineRulerConfig.UITickKind.major:
                    case TimelineRulerConfig.UITickKind.minor:
                        var pos = ts.CurveFromTime(o.normalizedValue);
                        if (pos > 0 && pos < 1)
                        {
                            _ticks.Add(new TickMark()
                            {
                                position = pos,
                                isMajor = o.Kind == TimelineRulerConfig.UITickKind.major,
                            });
                        }
                        break;
                    case TimelineRulerConfig.UITickKind.hotStart:
                        _hotStart = o.normalizedValue;
                        break;
                    case TimelineRulerConfig.UITickKind.hotEnd:
                        _hotEnd = o.normalizedValue;
                        break;
                    case TimelineRulerConfig.UITickKind.clipIndicator:
                        _clipIndicatorWidth = o.normalizedValue;
                        break;
                }
            }
        }

        // Mapped after the loop so default and configured hot bounds alike land in the same curve
        // space as the bar levels set through SetBarLevel.
        _hotStart = _ts.CurveFromTime(_hotStart);
        _hotEnd = _ts.CurveFromTime(_hotEnd);
    }

    public AudioOutput2 GetLevelProvider()
    {
        return _source;
    }

    /// <summary>
    /// Setting the same source again does nothing; a different one disposes the previous source, so
    /// the meter owns whatever it is given. Bars are sized to the full channel count here; the next
    /// animation tick caps that at MaxBars. Passing null leaves the bars for OnAnimationTimer to
    /// drop.
    /// </summary>
    public void SetLevelProvider(AudioOutput2 source)
    {
        if (_source == source)
            return;

        _source?.Dispose();
        _source = source;

        if (_source != null)
        {
            _source.SettingChannelCount();
            ResizeBars(_source.GetChannelCount());
        }

        ClearTickedBackground();
    }

    public int GetBarCount()
    {
        return _channels.Length;
    }

    /// <summary>
    /// A new array zeroes every LevelBar field, so targets, peaks, holds and their cached pixels
    /// all restart at zero.
    /// </summary>
    public void ResizeBars(int count)
    {
        _channels = new LevelBar[count];
        Invalidate();
        OnMeasureChanged();
    }

    void RequestInvalidation()
    {
        if (!_invalidationRequestPending)
        {
            _invalidationRequestPending = true;
            Invalidate();
        }
    }

    /// <summary>
    /// Clamps to 0..1 before the bar sees it. The channel index must be below _channels.Length.
    /// </summary>
    public void SetBarLevel(int channel, double level)
    {
        // Check range
        if (level < 0) level = 0;
        if (level > 1) level = 1;

        if (_channels[channel].SetTarget(this, level))
            RequestInvalidation();
    }


    /// <summary>
    /// Width minus 4 leaves the 2-pixel inset on each side. Example: width 104 and level 0.5 give
    /// 100 * 0.5 + 0.5 = 50.5 before snapping with PixelScale. Values above 1 are pinned to the
    /// full width.
    /// </summary>
    double LevelToPosition(double level)
    {
        if (level > 1)
            level = 1;

        return ((Bounds.Width - 4) * level + 0.5).Snap(PixelScale);
    }

    protected override void OnDraw(DrawingContext dc)
    {
        _invalidationRequestPending = false;

        base.OnDraw(dc);

        var bmpArea = Bounds.ApplyInsets(new EdgeInsets(2));

        var barRect = bmpArea;

        // The bars share the inset height, with a 1-pixel gap between neighbours. Example: height
        // 15 leaves 11 after the insets, so two channels get (11 - 1) / 2 = 5 each.
        double barHeight = (bmpArea.Height - (_channels.Length - 1)) / _channels.Length;
        bmpArea.Height = barHeight;

        for (int i = 0; i < _channels.Length; i++)
        {
            var fPos = LevelToPosition(_channels[i].holdLevel);
            // The pixels drawn are cached so PixelsChanged can tell whether the next tick moves
            // anything visible.
            _channels[i].holdPixel = fPos;

            var fLevel = _channels[i].peakLevel;
            var fNeedlePos = LevelToPosition(fLevel);
            _channels[i].peakPixel = fNeedlePos;

            var bar = bmpArea;
            bar.Width = fNeedlePos;

            var col = GuiTheme.GlyphColor;
            // Below hotStart the bar keeps the plain glyph colour, and above hotEnd it takes the
            // light colour. Between the two, the light colour is blended in with alpha
            // proportional to the distance into the range. Example: hot range 0.8..1 and level 0.9
            // give alpha 0.5 * 255, which becomes byte 127.
            if (fLevel >= _hotStart)
            {
                if (fLevel > _hotEnd)
                    col = GuiTheme.LightGlyphColor;
                else
                    col = Color.Blend(col, new Color(GuiTheme.LightGlyphColor, (byte)((fLevel - _hotStart) / (_hotEnd - _hotStart) * 255)));
            }


            dc.FillRectangle(bar, col);

            if (fPos == fNeedlePos && (fPos % 2) == 1)       // Workaround withing accidentially hiding the needle bar when offsetting by a single pixel
                fPos++;

            // The hold needle is one device pixel wide, offset by 2 to clear the left inset.
            dc.FillRectangle(new Rectangle(2 + fPos, bmpArea.Top, 1 / PixelScale, barHeight), GuiTheme.LightGlyphColor);

            bmpArea.Top += barHeight + 1;
        }

        // Ticks span all bars: major ticks run the full inner height and minor ticks cover the
        // middle half.
        for (int i = 0; i < _ticks.Count; i++)
        {
            var tick = _ticks[i];
            var offset = LevelToPosition(tick.position);

            if (tick.isMajor)
            {
                dc.FillRectangle(new Rectangle(2 + offset.Snap(PixelScale), barRect.Top, 1 / PixelScale, barRect.Height), GuiTheme.ChipColor);
            }
            else
            {
                dc.FillRectangle(new Rectangle(2 + offset.Snap(PixelScale), (barRect.Top + barRect.Bottom) / 2 - barRect.Height / 4, 1 / PixelScale, barRect.Height / 2), GuiTheme.ChipTextColor);
            }
        }
    }

    private void ClearTickedBackground()
    {
        if (_tickedBackgroundNeeded)
        {
            _tickedBackgroundNeeded = false;
            Background = _normalBackground;
        }
    }

    /// <summary>
    /// Any over-threshold level switches to the ticked background and restamps the tick. Once such
    /// levels stop, the background reverts only after more than 5000 animation ticks have passed
    /// since the last stamp.
    /// </summary>
    private void RefreshTickedBackground(bool gotPeak)
    {
        if (gotPeak)
        {
            if (!_tickedBackgroundNeeded)
            {
                Background = _tickedBackground;
            }
            _tickedBackgroundNeeded = true;
            _tickedBackgroundTickID = AnimationTimer.TickID;
        }
        else
        {
            if (_tickedBackgroundNeeded && (AnimationTimer.TickID - _tickedBackgroundTickID) > 5000)
            {
                _tickedBackgroundNeeded = false;
                Background = _normalBackground;
            }
        }
    }


    /// <summary>
    /// The call order matters. Bars are resized to min(channel count, MaxBars) first, then the
    /// source is advanced with OnTimer so the levels read afterwards are current.
    /// </summary>
    protected override void OnAnimationTimer()
    {
        var bInvalidate = false;

        if (_source != null)
        {
            // Find out many channels needed
            var nMaxChannels = Math.Min(_source.GetChannelCount(), MaxBars);
            if (nMaxChannels != _channels.Length)
            {
                ResizeBars(nMaxChannels);
            }

            // Get latest data
            _source.OnTimer(AnimationTimer.TickID);

            bool gotAPeak = false;

            // Update levels
            for (int i = 0; i < _channels.Length; i++)
            {
                // Get level
                double fLevel = _source.GetChannelLevel(i);

                // Have we got a peak?
                if (fLevel > _clipIndicatorWidth)
                    gotAPeak = true;

                // Bars before the last take their own channel. At index MaxBars - 1 the inner loop
                // takes the maximum over all remaining channels, which also pushes i past the end
                // and finishes the outer loop. Example: with 6 channels and MaxBars 4, bars 0 to 2
                // show channels 0 to 2 and bar 3 shows the largest of channels 3 to 5.
                if (i < MaxBars - 1)
                {
                    SetBarLevel(i, _ts.CurveFromTime(fLevel));
                    continue;
                }

                // Merge the remaining channels into the last bar
                for (; i < _source.GetChannelCount(); i++)
                {
                    double fLevel2 = _source.GetChannelLevel(i);
                    if (fLevel2 > fLevel)
                        fLevel = fLevel2;
                }

                SetBarLevel(MaxBars - 1, _ts.CurveFromTime(fLevel));
            }

            RefreshTickedBackground(gotAPeak);
        }
        else
        {
            // Without a source the bars are dropped once, and the background is reset to the
            // normal image.
            if (_channels.Length > 0)
            {
                ResizeBars(0);
                ClearTickedBackground();
            }
        }

        // Every remaining bar advances on each tick, whether or not new levels arrived, so peaks
        // and needles keep falling between updates.
        for (int i = 0; i < _channels.Length; i++)
        {
            bInvalidate |= _channels[i].Advance(this);
        }

        if (bInvalidate)
            RequestInvalidation();
    }

    private sealed class TickMark
    {
        public double position;
        public bool isMajor;
    }

    /// <summary>
    /// Levels are in curve space. peakPixel and holdPixel are only written by OnDraw.
    /// </summary>
    private struct LevelBar
    {
        public double targetLevel;     // ie: the last level we received from the application
        public double peakLevel;       // ie: the falling peak bar level
        public double holdLevel;       // ie: the falling hold needle level
        public double peakPixel;
        public double holdPixel;
        public double peakVelocity;
        public double holdVelocity;

        /// <summary>
        /// A fall is applied before the velocity decreases, so the first tick after a new peak does
        /// not move it. After that, the peak falls by 0.0006, 0.0012 and so on, growing each tick,
        /// and the hold falls at half that rate so it lingers. The peak never drops below the
        /// target, and the hold never drops below the peak.
        /// </summary>
        public bool Advance(LevelMeter owner)
        {
            // Fall levels down
            peakLevel += peakVelocity;
            if (peakLevel < targetLevel)
            {
                peakLevel = targetLevel;
            }

            holdLevel += holdVelocity;
            if (holdLevel < peakLevel)
                holdLevel = peakLevel;

            // Simulate the ballistics of the peak indicator
            peakVelocity -= 0.0006;
            holdVelocity -= 0.0003;

            return PixelsChanged(owner);
        }

        /// <summary>
        /// A level above the current peak or hold lifts it there and zeroes its velocity, which
        /// restarts the fall. It returns whether the visible pixels would change.
        /// </summary>
        public bool SetTarget(LevelMeter owner, double level)
        {
            targetLevel = level;

            // Is this a new peak?
            if (level > peakLevel)
            {
                peakLevel = level;
                peakVelocity = 0;
            }

            if (level > holdLevel)
            {
                holdLevel = level;
                holdVelocity = 0;
            }

            return PixelsChanged(owner);
        }

        /// <summary>
        /// Compares against the pixels cached at the last draw rather than against earlier levels,
        /// so sub-pixel movement does not trigger redraws.
        /// </summary>
        private bool PixelsChanged(LevelMeter owner)
        {
            return owner.LevelToPosition(peakLevel) != peakPixel
                || owner.LevelToPosition(holdLevel) != holdPixel;
        }
    }
}
