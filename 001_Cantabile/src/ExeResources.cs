/// <summary>
/// Named status messages of the quick controller and state handling.
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class ExeResources
{
    /// <summary>
    /// Every member's text is built here on each read of its property, so nothing is cached; equal
    /// names always give equal strings.
    /// </summary>
    static string Text(string name)
    {
        // The name is used exactly as passed, with no lookup: Text("SongLoaded") gives
        // "#SongLoaded", 12 characters. A null or empty name would give "#" alone.
        return "#" + name;
    }

    /// <summary>
    /// Each property passes its own name spelled out as a string, so the text follows that string
    /// and not the property: CCButtonSent returns "#CCButtonSent". Renaming a property without its
    /// string leaves the text unchanged.
    /// </summary>
    public static string CCButtonSent => Text("CCButtonSent");
    public static string CCNumberSet => Text("CCNumberSet");
    public static string CCSwitchOff => Text("CCSwitchOff");
    public static string CCSwitchOn => Text("CCSwitchOn");
    public static string CCSwitchSent => Text("CCSwitchSent");
    public static string CCValueSent => Text("CCValueSent");
    public static string ChannelPressureSent => Text("ChannelPressureSent");
    /// <summary>
    /// The members are listed in ordinal order of their names, so "CmdLineErrorHandler" sorts
    /// before "CommandAssignValue" because 'd' comes before 'o'.
    /// </summary>
    public static string CmdLineErrorHandler => Text("CmdLineErrorHandler");
    public static string CommandAssignValue => Text("CommandAssignValue");
    public static string CommandInvokeCustomTriggers => Text("CommandInvokeCustomTriggers");
    public static string CommandLoadPreset => Text("CommandLoadPreset");
    public static string CommandLoadSong => Text("CommandLoadSong");
    public static string CommandLoadState => Text("CommandLoadState");
    public static string CommandRepeatLastCommand => Text("CommandRepeatLastCommand");
    public static string InvalidTimeSignature => Text("InvalidTimeSignature");
    public static string MidiChannelSet => Text("MidiChannelSet");
    public static string NoActualMidiPort => Text("NoActualMidiPort");
    public static string NoteOffSent => Text("NoteOffSent");
    public static string NoteSent => Text("NoteSent");
    public static string NoteVelocitySet => Text("NoteVelocitySet");
    public static string PitchBendSent => Text("PitchBendSent");
    public static string PresetLoaded => Text("PresetLoaded");
    public static string PresetNotFound => Text("PresetNotFound");
    public static string ProgramChangeSent => Text("ProgramChangeSent");
    /// <summary>
    /// The QC-prefixed members keep the prefix in their text, so QCSetTempo gives "#QCSetTempo" and
    /// not "#SetTempo".
    /// </summary>
    public static string QCSendCCButton => Text("QCSendCCButton");
    public static string QCSendCCValue => Text("QCSendCCValue");
    public static string QCSendChannelPressure => Text("QCSendChannelPressure");
    public static string QCSendNoteOff => Text("QCSendNoteOff");
    public static string QCSendNoteOn => Text("QCSendNoteOn");
    public static string QCSendPitchBend => Text("QCSendPitchBend");
    public static string QCSendProgramChange => Text("QCSendProgramChange");
    public static string QCSendSongSelect => Text("QCSendSongSelect");
    public static string QCSetCCNumber => Text("QCSetCCNumber");
    public static string QCSetMidiChannel => Text("QCSetMidiChannel");
    public static string QCSetNoteVelocity => Text("QCSetNoteVelocity");
    public static string QCSetTempo => Text("QCSetTempo");
    public static string SelectCommand => Text("SelectCommand");
    public static string SetTimeSignature => Text("SetTimeSignature");
    public static string SongLoaded => Text("SongLoaded");
    public static string SongNotFound => Text("SongNotFound");
    public static string SongSelectSent => Text("SongSelectSent");
    public static string StateNotFound => Text("StateNotFound");
    public static string StateSaved => Text("StateSaved");
    public static string ToggleCCSwitch => Text("ToggleCCSwitch");
    /// <summary>
    /// The last member follows the same rule: "#TriggerInvoked".
    /// </summary>
    public static string TriggerInvoked => Text("TriggerInvoked");
}
