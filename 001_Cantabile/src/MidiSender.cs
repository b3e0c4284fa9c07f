using System;
using System.Collections.Generic;

/// <summary>
/// A MIDI input bus of the engine, opened for one input device by name (its key). Messages sent
/// through it enter the engine as if the device had played them, through its controller output;
/// its connection node feeds that output into the graph. Virtual input devices (such as the
/// on-screen keyboard) register their names so they are listed with the real devices.
/// </summary>
public sealed class MidiSender : AttachableObject
{
    static readonly List<string> registry = new List<string>();

    readonly string _key;
    MidiControllerOutput _controllerOutput;
    ConnectionNode _connection;

    public MidiSender(string key)
        : base(CoreInterop.Interop_Construct(HandleKind.MidiSender, IntPtr.Zero))
    {
        _key = key;
        MakeArgument(0, key);
    }

    public static void Register(string name)
    {
        registry.Add(name);
    }

    /// <summary>
    /// Registered virtual devices and the native MIDI input devices, sorted by name.
    /// </summary>
    public static List<string> GetDeviceNames()
    {
        var names = new List<string>(registry);
        CoreInterop.EnumerateMidiInDevices(new StringCallback(names.Add));
        names.Sort(StringComparer.InvariantCultureIgnoreCase);
        return names;
    }

    public string GetKey() => _key;

    public void SetName(string name)
    {
        SetLabel(name);
    }

    public MidiControllerOutput GetControllerOutput() => _controllerOutput;

    public void SetControllerOutput(MidiControllerOutput output)
    {
        _controllerOutput = output;
    }

    public ConnectionNode GetConnection() => _connection;

    public void SetConnection(ConnectionNode connection)
    {
        _connection = connection;
    }

    public void SetChain(PluginChain chain)
    {
        SetContainer(chain);
    }

    // MIDI clock arriving on this input drives the given clock sync device (null: none)
    public void SetClockTarget(ClockSyncDevice target)
    {
        MakeArgument(1, target == null ? IntPtr.Zero : target.GetHandle());
    }

    public void Send(MidiMessage message)
    {
        if (_controllerOutput != null)
            _controllerOutput.Send(null, false, message);
    }

    // Sent at once, not at the message's timestamp
    public void SendMidiMessageNow(MidiMessage message)
    {
        if (_controllerOutput != null)
            _controllerOutput.Send(null, true, message);
    }

    public override void Dispose()
    {
        SetClockTarget(null);
        base.Dispose();
    }
}
