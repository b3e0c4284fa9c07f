/*
 * Wraps a native driver-settings object. The constructor creates the native handle through the
 * interop layer, and each setter caches its value in a managed field before forwarding it with a
 * fixed slot index through MakeArgument. Start and Stop send bare slot indices, while the Drive
 * methods call the native test driver directly with the handle.
 */
using System;
using System.Runtime.InteropServices;

sealed class AudioDriverSettings : NativeObject
{
    #region Native C++ Driver Interface

    [DllImport("CantabileCore")]
    extern static void BufferSyncTestDriver_Drive(IntPtr pThis, bool synced, long numSamples);

    #endregion
    #region Backing Fields

    /// <summary>
    /// Getters return these cached copies, so they reflect the last value set through this class;
    /// in this class the fields are only forwarded by the setters.
    /// </summary>
    private string m_DriverName;
    private string m_OutputDevice;
    private int m_BufferSize = 256;
    private int m_BlockSize = 256;
    private int m_SampleRate = 44100;
    private int m_ChannelCount;
    private bool m_UseExclusiveMode;

    #endregion

    public AudioDriverSettings() : base(CoreInterop.Interop_Construct(HandleKind.AudioDriverSettings, IntPtr.Zero))
    {
    }

    #region Public Properties

    public string GetDriverName()
    {
        return m_DriverName;
    }

    public void SetDriverName(string value)
    {
        // The assignment expression yields the new value, so the field is updated before
        // MakeArgument receives it; slots 0, 1 and 4 to 8 carry properties, 2 and 3 Start and
        // Stop.
        MakeArgument(0, m_DriverName = value);
    }

    public string GetOutputDevice()
    {
        return m_OutputDevice;
    }

    public void SetOutputDevice(string value)
    {
        MakeArgument(1, m_OutputDevice = value);
    }

    public int GetBufferSize()
    {
        return m_BufferSize;
    }

    public void SetBufferSize(int value)
    {
        MakeArgument(4, m_BufferSize = value);
    }

    public int GetBlockSize()
    {
        return m_BlockSize;
    }

    public void SetBlockSize(int value)
    {
        MakeArgument(5, m_BlockSize = value);
    }

    public int GetSampleRate()
    {
        return m_SampleRate;
    }

    public void SetSampleRate(int value)
    {
        MakeArgument(6, m_SampleRate = value);
    }

    public int GetChannelCount()
    {
        return m_ChannelCount;
    }

    public void SetChannelCount(int value)
    {
        MakeArgument(7, m_ChannelCount = value);
    }

    public bool GetUseExclusiveMode()
    {
        return m_UseExclusiveMode;
    }

    public void SetUseExclusiveMode(bool value)
    {
        MakeArgument(8, m_UseExclusiveMode = value);
    }

    #endregion
    #region Methods

    public void Start()
    {
        MakeArgument(2);
    }

    public void Stop()
    {
        MakeArgument(3);
    }

    public void DriveSynced(long numSamples)
    {
        // The boolean picks synced or unsynced driving for the given sample count.
        BufferSyncTestDriver_Drive(GetHandle(), true, numSamples);
    }

    public void DriveUnsynced(long numSamples)
    {
        BufferSyncTestDriver_Drive(GetHandle(), false, numSamples);
    }
    #endregion
}
