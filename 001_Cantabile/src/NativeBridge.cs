/*
 * Wraps a native object whose operations are all reached through numbered MakeArgument calls, and
 * passes a two-float point to and from it. A point is written into slots 2 and 3 and read back
 * from float options 4 and 5. Commands 6, 7 and 8 fetch, store or swap that point. The native side
 * calls back through slot 15, which reads the current point and hands it to ValueChanged.
 */
using System;

public sealed class NativeBridge : NativeObject
{
    private NativeSession session;
    private Action callback;
    public Action<FloatPoint> ValueChanged;

    internal NativeBridge(NativeSession session, IntPtr handle) : base(handle)
    {
        this.session = session;
        // Kept in a field, so the delegate lives as long as this object.
        this.callback = delegate
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this.ReadPoint());
            }
        };
        base.MakeArgument(0xf, this.callback);
    }

    public void SetTarget(IntPtr target)
    {
        base.MakeArgument(0, target);
    }

    public void Begin()
    {
        base.MakeArgument(1);
    }

    private void WritePoint(FloatPoint point)
    {
        base.MakeArgument(2, point.X);
        base.MakeArgument(3, point.Y);
    }

    private FloatPoint ReadPoint()
    {
        FloatPoint point;
        point = new FloatPoint();
        point.X = base.GetFloatOption(4, 0);
        point.Y = base.GetFloatOption(5, 0);
        return point;
    }

    public void SetPoint(FloatPoint point)
    {
        this.WritePoint(point);
        base.MakeArgument(7);
    }

    /// <summary>
    /// Command 6 runs first so that options 4 and 5 hold the point before they are read.
    /// </summary>
    public FloatPoint GetPoint()
    {
        base.MakeArgument(6);
        return this.ReadPoint();
    }

    /// <summary>
    /// Writes the point, runs command 8, and then reads the reply from the same option slots.
    /// </summary>
    public FloatPoint ExchangePoint(FloatPoint point)
    {
        this.WritePoint(point);
        base.MakeArgument(8);
        return this.ReadPoint();
    }

    /// <summary>
    /// Any nonzero result counts as true, as in the two index checks below.
    /// </summary>
    public bool IsActive()
    {
        return (base.MakeArgument(9) != IntPtr.Zero);
    }

    public void Start()
    {
        base.MakeArgument(10);
    }

    public void Stop()
    {
        base.MakeArgument(11);
    }

    public bool IsEnabledAt(int index)
    {
        return (base.MakeArgument(12, index) != IntPtr.Zero);
    }

    public bool IsVisibleAt(int index)
    {
        return (base.MakeArgument(13, index) != IntPtr.Zero);
    }

    public void SetScale(float scale)
    {
        base.MakeArgument(14, scale);
    }

    public void Refresh()
    {
        base.MakeArgument(0x10);
    }

    public struct FloatPoint
    {
        public float X;
        public float Y;
        public FloatPoint(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
