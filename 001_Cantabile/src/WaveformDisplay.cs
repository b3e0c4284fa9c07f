/*
 * Draws a device's activity over a time range from a PinStatusView. Return targets get either a
 * per-sample curve or a min/max envelope, depending on data density. Side-chain targets get
 * histogram rectangles. While the source has a send target, a half-second timer raises Refreshed
 * and re-runs Refresh, which stops the timer once the send target is gone.
 */
using GuiKit;
using System;
using SkiaSharp;

public sealed class WaveformDisplay : DisplayBase, IDisposable
{
    public WaveformDisplay(DeviceControl device)
    {
        _device = device;
        _source = new PinStatusView(device);
        Refresh();
    }

    public override void Dispose()
    {
        _device = null;
        _source.Dispose();
        if (_timer!=null)
        {
            _timer.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Called from the constructor and on each tick, so the timer starts and stops as the send
    /// target comes and goes.
    /// </summary>
    void Refresh()
    {
        if (_source.HasSendTarget())
        {
            if (_timer==null)
            {
                _timer = new Timer(0.5, OnTimer);
                _timer.Start();
            }
        }
        else
        {
            if (_timer!=null)
            {
                _timer.Dispose();
                _timer=null;
            }
        }
    }

    public override event Action Refreshed;

    public override void Draw(DrawingContext dc, Rectangle rect, long rangeFrom, long rangeTo, bool onColor)
    {
        // Select draw mode
        if (_source.HasReturnTarget())
        {
            // Example: range 0 to 48000 over 400 pixels gives 120 per pixel, which is over 40, so
            // the envelope is drawn.
            int itemsPerPixel = (int)((rangeTo - rangeFrom) / rect.Width);
            if (itemsPerPixel > 40)
            {
                DrawEnvelope(dc, rect, rangeFrom, rangeTo, onColor);
            }
            else
            {
                // Draw curve
                DrawSamplePaths(dc, rect, rangeFrom, rangeTo, onColor);
            }
        }
        else if (_source.HasSideChainTarget())
        {
            DrawRectangles(dc, rect, rangeFrom, rangeTo, onColor);
        }
    }

    // Draws a curve mode wave form
    public void DrawSamplePaths(DrawingContext dc, Rectangle rect, long rangeFrom, long rangeTo, bool onColor)
    {
        // Get the data
        float[] data = _source.GetPeakData(rangeFrom, rangeTo);

        // Scale
        int nItemCount = (int)(data.Length / (rangeTo - rangeFrom));
        // nItemCount is the number of interleaved values per position. Example: range length 100
        // with 200 values gives 2 channels of 100 points each. The data must hold at least one
        // value per position, or the count is zero and this division throws.
        int nItems = data.Length / nItemCount;

        // Setup draw info
        double yCentre = rect.Center.Y;
        // 95% of half the height keeps values of ±1 inside the rectangle.
        double hh = rect.Height * 0.95 / 2.0;

        // Generate points
        var points = new SKPoint[nItems];
        for (int nChannel=0; nChannel<nItemCount; nChannel++)
        {
            // Setup points list
            for (int i=0; i<nItems; i++)
            {
                // Points are spaced so that the whole range spans the rectangle width.
                points[i].X = (float)(rect.Left + (i * rect.Width) / (rangeTo - rangeFrom));

                // Channel c's value for position i sits at index i * nItemCount + c.
                points[i].Y = (float)((data[i * nItemCount + nChannel]) * hh + yCentre);
            }

            using (var path = new SKPath())
            {
                path.AddPoly(points, false);

                dc.Canvas.DrawPath(
                    path, 
                    new SKPaint()
                    {
                        Style = SKPaintStyle.Stroke,
                        Color = onColor ? GuiTheme.TooltipColor.ToSK() : (SKColor)Color.Blend(GuiTheme.ButtonFaceColor, new Color(GuiTheme.SuccessColor, 0.5f)).Value,
                        IsAntialias = true,
                    });
            }
        }
    }

    // Draws a peak mode wave form
    // This is draw in integer increments for best possible looking display
    public void DrawEnvelope(DrawingContext dc, Rectangle rect, long rangeFrom, long rangeTo, bool onColor)
    {
        // How much time per integer pixel
        int itemsPerPixel = (int)((rangeTo - rangeFrom) / rect.Width);

        // Adjust to valid range
        long rangeFromReal = (rangeFrom / itemsPerPixel) * itemsPerPixel;
        // The start snaps down to a multiple of itemsPerPixel, and the end rounds down then gains
        // two buckets. Example: 100 per pixel, range 250 to 1230 gives 200 to 1400.
        long rangeToReal = ((rangeTo / itemsPerPixel) + 2) * itemsPerPixel;

        // Adjust the drawing rect to match
        double realLeft = rect.Left + (rangeFromReal - rangeFrom) * rect.Width / (rangeTo - rangeFrom);
        double realRight = rect.Left + (rangeToReal - rangeFrom) * rect.Width / (rangeTo - rangeFrom);
        // One envelope bucket per pixel of the widened range, rounded up.
        int nItemCount = (int)Math.Ceiling(realRight - realLeft);

        // Get the data
        var data = _source.GetPeakEnvelope(rangeFromReal, itemsPerPixel, nItemCount);

        // Setup draw info
        double yCentre = rect.Center.Y;
        double hh = rect.Height * 0.95 / 2.0;

        // Generate arrays
        var points = new SKPoint[nItemCount * 2];
        // The first half traces maxima left to right, and the second half traces minima right to
        // left. The closed polygon therefore outlines the band, one pixel per bucket from
        // rect.Left.
        for (int i = 0, j = nItemCount * 2 - 1; i < nItemCount; i++, j--)
        {
            points[i].X = (float)(rect.Left + i);
            points[i].Y = (float)(data[i].Max * hh + yCentre);

            points[j].X = points[i].X;
            points[j].Y = (float)(data[i].Min * hh + yCentre);
        }

        using (var path = new SKPath())
        {
            path.AddPoly(points, true);
            dc.Canvas.DrawPath(path, new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = Color.Blend(GuiTheme.ButtonFaceColor, new Color(GuiTheme.SuccessColor, 0.1f)).ToSK(),
                IsAntialias = false,
            });

            // Edge
            dc.Canvas.DrawPath(path, new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                Color = onColor ? GuiTheme.TooltipColor.ToSK() : (SKColor)Color.Blend(GuiTheme.ButtonFaceColor, new Color(GuiTheme.SuccessColor, 0.5f)).Value,
                StrokeWidth = 0.5f,
                IsAntialias = true,
            });
        }
    }

    // Draws a histogram style display - used for MIDI
    public void DrawRectangles(DrawingContext dc, Rectangle rect, long rangeFromMS, long rangeToMS, bool onColor)
    {
        // Get the data
        SampleBlock[] data = _source.GetHistogramData(rangeFromMS, rangeToMS);
        if (data==null)
            return;

        // Work out scaling
        int divisor;
        int vScale;
        // One value step takes divisor whole pixels when the height allows at least one per step;
        // otherwise vScale 2 halves it. Example: height 200 gives hh 2.04, so divisor 2; height 60
        // gives divisor 1, vScale 2.
        double hh = rect.Height / 98;
        if (hh >= 1)
        {
            divisor = (int)hh;
            vScale = 1;
        }
        else
        {
            divisor = 1;
            vScale = 2;
        }

        // The baseline sits 60 scaled steps below the centre, so value 0 draws there and higher
        // values rise.
        double yBaseLine = rect.Center.Y + 60 * divisor / vScale;

        double pixelPerMS = rect.Width / (rangeToMS - rangeFromMS);
        // l is the x position of time zero; block start and end times are offsets from it.
        double l = (int)(-rangeFromMS * pixelPerMS) + rect.Left;
        var color = onColor ? GuiTheme.TooltipColor : Color.Blend(GuiTheme.ButtonFaceColor, new Color(GuiTheme.SuccessColor, 0.5f));

        Rectangle r = new Rectangle();
        for (int i = 0; i < data.Length; i++)
        {
            SampleBlock b = data[i];
            // Values outside 0 to 127, the MIDI range, are skipped.
            if (b.Value < 0 || b.Value > 127)
                continue;

            r.Top = yBaseLine - b.Value * divisor / vScale;
            r.Bottom = yBaseLine - (b.Value - 1) * divisor / vScale;

            // Very small blocks are still drawn at least one pixel tall and wide.
            if ((r.Bottom - r.Top) < 1)
                r.Bottom += 1;

            r.Left = l + (int)(b.Start * pixelPerMS);
            r.Right = l + (int)(b.End * pixelPerMS);

            if (r.Width < 1)
                r.Width = 1;

            dc.FillRectangle(r, color);
        }
    }

    /// <summary>
    /// Refresh runs after the event and may dispose this timer if the send target is gone.
    /// </summary>
    void OnTimer(Timer timer)
    {
        if (Refreshed!=null)
            Refreshed();

        Refresh();
    }

    DeviceControl _device;
    PinStatusView _source;
    Timer _timer;
}
