/// <summary>
/// Named labels of binding lists and the remap editor.
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class InterfaceText
{
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string BindingList_GainLevel_AudioEngine => Text("BindingList_GainLevel_AudioEngine");
    public static string BindingList_GainLevel_EffectPlugin => Text("BindingList_GainLevel_EffectPlugin");
    public static string BindingList_GainLevel_MasterInputGain => Text("BindingList_GainLevel_MasterInputGain");
    public static string BindingList_GainLevel_MasterOutputGain => Text("BindingList_GainLevel_MasterOutputGain");
    public static string RemapEditor_Amount => Text("RemapEditor_Amount");
    public static string RemapEditor_Curve => Text("RemapEditor_Curve");
    public static string RemapEditor_Encoding => Text("RemapEditor_Encoding");
    public static string RemapEditor_InputMax => Text("RemapEditor_InputMax");
    public static string RemapEditor_InputMin => Text("RemapEditor_InputMin");
    public static string RemapEditor_JogSensitivity => Text("RemapEditor_JogSensitivity");
    public static string RemapEditor_OutOfRangeMode => Text("RemapEditor_OutOfRangeMode");
    public static string RemapEditor_OutputMax => Text("RemapEditor_OutputMax");
    public static string RemapEditor_OutputMin => Text("RemapEditor_OutputMin");
    public static string RemapEditor_Title => Text("RemapEditor_Title");
}
