/*
 * Wraps a natively constructed clock-sync object and keeps its grid size, linked clock device,
 * MIDI clock sensitivity and owning slot in managed fields. Each setter passes its value to
 * MakeArgument under its own slot (0 grid, 1 sensitivity, 3 linked device), and the native handle
 * is read back from slot 2.
 */
using Cantabile.Core;
using System;

public sealed class ClockSyncDevice : LinkedItemHost, IClockDevice
{
    private int _gridColumns;
    private int _gridRows;
    private IClockDevice _linkedDevice;
    private SlotNode _slot;
    private MidiClockSensitivity _midiClockSensitivity = MidiClockSensitivity.Balanced;

    public ClockSyncDevice() : base(CoreInterop.Interop_Construct(HandleKind.ClockSyncDevice, IntPtr.Zero))
    {
        // Sends a default 4×4 grid, so slot 0 holds a value from construction onward.
        SetGridSize(4, 4);
        GetLink().SetLabel(StringTable2.Get(-1952076407));
    }

    public int GetGridColumns()
    {
        return _gridColumns;
    }

    public void SetGridColumns(int columns)
    {
        SetGridSize(columns, _gridRows);
    }

    public int GetGridRows()
    {
        return _gridRows;
    }

    public void SetGridRows(int rows)
    {
        SetGridSize(_gridColumns, rows);
    }

    public void SetGridSize(int columns, int rows)
    {
        _gridColumns = columns;
        _gridRows = rows;
        // Puts columns in the upper 16 bits and rows in the lower 16 bits. For a 4×4 grid this
        // gives 0x00040004, and each value keeps only its low 16 bits.
        MakeArgument(0, (int)((columns << 16) & 0xFFFF0000L) | (rows & 0xFFFF));
    }

    public IClockDevice GetLinkedDevice()
    {
        return _linkedDevice;
    }

    public void SetLinkedDevice(IClockDevice device)
    {
        _linkedDevice = device;
        // A null device is sent as IntPtr.Zero.
        MakeArgument(3, _linkedDevice == null ? IntPtr.Zero : _linkedDevice.GetNativeHandle());
    }

    public MidiClockSensitivity GetClockSensitivity()
    {
        return _midiClockSensitivity;
    }

    public void SetClockSensitivity(MidiClockSensitivity sensitivity)
    {
        _midiClockSensitivity = sensitivity;
        MakeArgument(1, (int)sensitivity);
    }

    IntPtr IClockDevice.GetNativeHandle()
    {
        return MakeArgument(2);
    }

    SlotNode IClockDevice.GetOwner()
    {
        return _slot;
    }

    void IClockDevice.SetOwner(SlotNode slot)
    {
        _slot = slot;
    }
}
