/// <summary>
/// Status byte of a MIDI message: the high nibble for channel messages, the whole byte for system
/// messages.
/// </summary>
public enum MidiMessageType : byte
{
    NoteOff = 0x80,
    NoteOn = 0x90,
    PolyPressure = 0xA0,
    ControlChange = 0xB0,
    ProgramChange = 0xC0,
    ChannelPressure = 0xD0,
    PitchBend = 0xE0,
    SysEx = 0xF0,
    SongSelect = 0xF3,
}
