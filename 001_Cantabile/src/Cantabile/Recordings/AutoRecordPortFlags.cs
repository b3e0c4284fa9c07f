/*
 * Bit flags, one per MIDI or audio input or output, that can be combined.
 */
using System;

namespace Cantabile.Recordings
{
    [Flags]
    public enum AutoRecordPortFlags
    {
        MidiInput = 1,
        MidiOutput = 2,
        AudioInput = 4,
        AudioOutput = 8,
    }
}
