/*
 * Wraps a native handle passed to the base class and keeps a local copy of each device setting.
 * Every setter stores its value in a field and then pushes it through MakeArgument under a numeric
 * option code. The getters return only those cached fields, except QueryName, which asks the base
 * each time. The constructor registers the device name first, and it throws when that call reports
 * a nonzero code.
 */
using System;

public class DeviceControl : LinkedItemHost
{
    string m_deviceName;
    int m_channel;
    float m_level;
    int m_rangeStart;
    int m_rangeEnd;
    int m_pan;
    long m_startTime;
    long m_endTime;
    long m_limitLow;
    long m_limitHigh;
    long m_stepSize;
    long m_holdTime;
    bool m_enabled;

    public DeviceControl(IntPtr ptr, string deviceName)
        : base(ptr)
    {
        // The result of MakeArgument is read as a status code here, where zero means success.
        int hr = (int)MakeArgument(2000, deviceName);
        if (hr != 0)
        {
            // The caller never receives this object when the constructor throws, so the base is
            // disposed first.
            Dispose();
            throw new InvalidOperationException(string.Format(Localizer.Localize(StringTable2.cca(-1952102495)), deviceName, CoreInterop.GetErrorString(hr), hr));
        }
        m_deviceName = deviceName;
    }
    /// <summary>
    /// Gets the name of this instance
    /// </summary>
    /// <returns>The instance name</returns>
    public string QueryName()
    {
        // Unlike the other getters, this reads option 2001 from the base instead of returning a
        // cached field.
        return GetStringOption(2001, 0);
    }
    public string GetDeviceName()
    {
        return m_deviceName;
    }
    public int GetChannel()
    {
        return m_channel;
    }
    public void SetChannel(int channel)
    {
        // The assignment runs before the call, so the cached channel changes even though the
        // call's result is ignored.
        MakeArgument(2002, m_channel = channel);
    }
    public float GetLevel()
    {
        return m_level;
    }
    public void SetLevel(float level)
    {
        MakeArgument(2007, m_level = level);
        // Only the level setter notifies a link, and only when one is attached.
        if (GetLink() != null)
            GetLink().RaiseTransportChanged();
    }
    public int GetRangeStart()
    {
        return m_rangeStart;
    }
    public int GetRangeEnd()
    {
        return m_rangeEnd;
    }
    public void SetRange(int rangeStart, int rangeEnd)
    {
        m_rangeStart = rangeStart;
        m_rangeEnd = rangeEnd;
        // Packs both bounds into one int, with start in the upper 16 bits and end in the lower 16;
        // start 2, end 5 gives 0x00020005. The cached fields keep the unmasked values.
        MakeArgument(2003, (int)((rangeStart << 16) & 0xFFFF0000) | (rangeEnd & 0xFFFF));
    }
    public int GetPan()
    {
        return m_pan;
    }
    public void SetPan(int pan)
    {
        MakeArgument(2004, m_pan = pan);
    }
    public long GetStartTime()
    {
        return m_startTime;
    }
    public long GetEndTime()
    {
        return m_endTime;
    }
    public void SetTimes(long startTime, long endTime)
    {
        m_startTime = startTime;
        m_endTime = endTime;
        // Start and end are sent as two separate options, start first.
        MakeArgument(2005, m_startTime);
        MakeArgument(2006, m_endTime);
    }
    public long GetLimitLow()
    {
        return m_limitLow;
    }
    public void SetLimitLow(long value)
    {
        m_limitLow = value;
        MakeArgument(2008, value);
    }
    public long GetLimitHigh()
    {
        return m_limitHigh;
    }
    public void SetLimitHigh(long value)
    {
        m_limitHigh = value;
        MakeArgument(2009, value);
    }
    public long GetStepSize()
    {
        return m_stepSize;
    }
    public void SetStepSize(long value)
    {
        m_stepSize = value;
        MakeArgument(2010, value);
    }
    public long GetHoldTime()
    {
        return m_holdTime;
    }
    public void SetHoldTime(long value)
    {
        m_holdTime = value;
        MakeArgument(2011, value);
    }
    public bool IsEnabled()
    {
        return m_enabled;
    }
    public void SetEnabled(bool value)
    {
        m_enabled = value;
        MakeArgument(2012, value);
    }
}
