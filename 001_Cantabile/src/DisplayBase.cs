using System;
using GuiKit;

/// <summary>
/// Content drawn across a timeline range (a waveform or activity display). Refreshed fires when
/// the content changes, so the hosting view redraws.
/// </summary>
public abstract class DisplayBase : IDisposable
{
    public virtual event Action Refreshed;

    public abstract void Draw(DrawingContext dc, Rectangle rect, long rangeFrom, long rangeTo, bool onColor);

    public void AddChangedListener(Action listener)
    {
        Refreshed += listener;
    }

    public void RemoveChangedListener(Action listener)
    {
        Refreshed -= listener;
    }

    public virtual void Dispose()
    {
    }
}
