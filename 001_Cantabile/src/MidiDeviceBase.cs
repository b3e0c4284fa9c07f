/*
 * Abstract base for MIDI input tracks and channels. It holds a list of device port names and a
 * channel-group filter. Subclasses provide the channel mask, the target slot and availability. The
 * type tag that OnJsonWriting writes uses the same two strings the registered factory reads back,
 * giving MidiInputTrack for one and MidiInputChannel for the other. A legacy single-port key is
 * read into the device list on load.
 */
using PetaJson;
using System.Collections.Generic;
using System.IO;
using System.Text;

public abstract class MidiDeviceBase : MonitorItemBase, ChannelBase, IJsonWriting
{
    [Configurable("midiDevices")]
    List<string> _midiDevices;

    public abstract ushort GetChannelMask();

    public abstract void SetChannelMask(ushort mask);

    public abstract ProcessorSlot GetTarget();

    public abstract bool IsAvailable();

    [Configurable("midiFilter", IsRequired = true)]
    ChannelGroup _midiFilter = new ChannelGroup();

    public static void RegisterJsonFactory()
    {
        Serializer.RegisterTypeFactory(typeof(MidiDeviceBase), (r, t) =>
        {
            // Null for keys other than "@type" leaves the type choice to the caller.
            if (t != "@type")
                return null;
            return r.ReadLiteral(o =>
            {
                var kind = (string)o;
                if (kind == StringTable2.GetString(-1952118721))
                    return new MidiInputTrack();
                if (kind == StringTable2.GetString(-1952118737))
                    return new MidiInputChannel();
                // A type string matching neither kind throws InvalidDataException.
                throw new InvalidDataException(string.Format(StringTable2.GetString(-1952118562), o));
            });
        });
    }

    public override bool IsRunning()
    {
        return true;
    }

    public override bool IsInput()
    {
        return this is MidiInputTrack;
    }

    // Legacy
    [Configurable("midiPort")]
    string xMidiDevice
    {
        // The getter returns null, so this key carries no value when written, while the setter
        // still reads it.
        get { return null; }
        set 
        {
            // One port name becomes a one-item list; a null value leaves the list unchanged.
            if (value!=null)
                SetMidiDevices(new List<string> { value });
        }
    }

    public bool IsSingleDevice(string portName)
    {
        // True only when the list holds exactly one device equal to portName and the mask covers
        // all 16 channels; a null list gives false.
        return _midiDevices != null && _midiDevices.Count == 1 && _midiDevices[0] == portName && GetChannelMask() == 0xffff;
    }

    public List<string> GetMidiDevices()
    {
        // The list is created on first access so that callers can add to it.
        if (_midiDevices == null)
            _midiDevices = new List<string>();
        return _midiDevices;
    }

    public void SetMidiDevices(List<string> devices)
    {
        _midiDevices = devices;
    }

    public ChannelGroup GetMidiFilter()
    {
        return _midiFilter;
    }

    public bool CanEdit()
    {
        return true;
    }

    public bool HasSettings()
    {
        return true;
    }

    public bool IsDeviceRackType()
    {
        return this is MidiInputTrack;
    }

    public List<string> ReadMidiDevices(object context)
    {
        // The context argument is not used; the shared list itself is returned.
        return GetMidiDevices();
    }

    public void WriteMidiDevices(object context, List<string> devices)
    {
        SetMidiDevices(devices);
    }

    void IJsonWriting.OnJsonWriting(IJsonWriter w)
    {
        w.WriteKey("@type");
        w.WriteStringLiteral((this is MidiInputTrack) ? StringTable2.GetString(-1952118721) : StringTable2.GetString(-1952118737));
    }
}
