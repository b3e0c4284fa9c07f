/// <summary>
/// Named short labels (pan, polyphony, MIDI filter summaries).
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class LC
{
    /// <summary>
    /// Builds every text of this class by putting "#" before the member's name, with no lookup or
    /// cache, so a new string is made on each call; being private, only the properties below use
    /// it.
    /// </summary>
    static string Text(string name)
    {
        return "#" + name;
    }

    /// <summary>
    /// Each property runs Text on every read and stores nothing, so reading BalanceLeft yields
    /// "#BalanceLeft" each time.
    /// </summary>
    public static string BalanceLeft => Text("BalanceLeft");
    public static string BalanceRight => Text("BalanceRight");
    public static string Centre => Text("Centre");
    public static string Edit_VariationName => Text("Edit_VariationName");
    public static string FadeFrontBalance => Text("FadeFrontBalance");
    public static string FadeLevelCentre => Text("FadeLevelCentre");
    public static string FadeRearBalance => Text("FadeRearBalance");
    public static string FadeRearPan => Text("FadeRearPan");
    /// <summary>
    /// Because the "#" prefix is the same for all, two different names always give two different
    /// texts: Midi_ButtonBankSummary yields "#Midi_ButtonBankSummary" while the _2 member below
    /// yields "#Midi_ButtonBankSummary_2".
    /// </summary>
    public static string Midi_ButtonBankSummary => Text("Midi_ButtonBankSummary");
    public static string Midi_ButtonBankSummary_2 => Text("Midi_ButtonBankSummary_2");
    public static string Midi_ButtonBankSummary_BankA => Text("Midi_ButtonBankSummary_BankA");
    public static string Midi_ButtonBankSummary_BankB => Text("Midi_ButtonBankSummary_BankB");
    public static string Midi_ChannelMaskSummary_2 => Text("Midi_ChannelMaskSummary_2");
    /// <summary>
    /// The event type names are passed exactly as written, case and all, so Midi_EventType_NRPNc
    /// and Midi_EventType_NRPNf stay distinct as "#Midi_EventType_NRPNc" and
    /// "#Midi_EventType_NRPNf".
    /// </summary>
    public static string Midi_EventType_BS => Text("Midi_EventType_BS");
    public static string Midi_EventType_BSPC => Text("Midi_EventType_BSPC");
    public static string Midi_EventType_Cxx => Text("Midi_EventType_Cxx");
    public static string Midi_EventType_NRPNc => Text("Midi_EventType_NRPNc");
    public static string Midi_EventType_NRPNf => Text("Midi_EventType_NRPNf");
    public static string Midi_EventType_PC => Text("Midi_EventType_PC");
    public static string Midi_EventType_RPNc => Text("Midi_EventType_RPNc");
    public static string Midi_EventType_RPNf => Text("Midi_EventType_RPNf");
    public static string Midi_NoButtonBank => Text("Midi_NoButtonBank");
    public static string Midi_NoStickyNoteRule => Text("Midi_NoStickyNoteRule");
    public static string Midi_StickyNoteSummary => Text("Midi_StickyNoteSummary");
    public static string Monophonic => Text("Monophonic");
    public static string Name => Text("Name");
    public static string None => Text("None");
    public static string PanLeft => Text("PanLeft");
    public static string PanRight => Text("PanRight");
    public static string Polyphonic => Text("Polyphonic");
    /// <summary>
    /// The name keeps its leading underscore in the text, so _0__F gives "#_0__F".
    /// </summary>
    public static string _0__F => Text("_0__F");
    public static string _0__L => Text("_0__L");
    public static string _0__R => Text("_0__R");
}
