using System;
using System.Collections.Generic;

/// <summary>
/// Plays a MIDI file through the native engine (the MIDI counterpart of AudioStreamHost). Each
/// track of the file is an output pin that a ConnectionNode can attach to; the native side
/// reports the track count (argument 1) and each track's name (5) and event summary (6).
/// </summary>
public sealed class FileDevice : DeviceControl
{
    List<Track> _tracks;

    public FileDevice(string fileName)
        : base(CoreInterop.Interop_Construct(HandleKind.FileDevice, IntPtr.Zero), fileName)
    {
    }

    public List<Track> GetTracks()
    {
        if (_tracks == null)
        {
            _tracks = new List<Track>();
            int count = (int)MakeArgument(1);
            for (int i = 0; i < count; i++)
                _tracks.Add(new Track(this, i));
        }
        return _tracks;
    }

    // One output pin per track
    public List<Track> GetPins() => GetTracks();

    // Play at the tempo set with SetChannel instead of the file's own
    public void EnableOverride(bool value) => MakeArgument(2, value);

    public void SetGain(float gain) => MakeArgument(3, gain);

    public void SetMuted(bool muted) => MakeArgument(4, muted);

    /// <summary>
    /// One track of the file.
    /// </summary>
    public sealed class Track : IAttachable
    {
        readonly FileDevice _device;
        readonly int _index;

        internal Track(FileDevice device, int index)
        {
            _device = device;
            _index = index;
        }

        public string GetName() => _device.GetStringOption(5, _index);

        public string GetEventSummary() => _device.GetStringOption(6, _index);

        // The track holds events
        public bool HasEvents() => !string.IsNullOrEmpty(GetEventSummary());

        // The native handle of the track's output pin
        IntPtr IAttachable.Attach(object owner)
        {
            return _device.MakeArgument(7, _index);
        }

        void IAttachable.Detach()
        {
        }
    }
}
