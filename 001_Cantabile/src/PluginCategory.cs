/// <summary>
/// Plug-in category. The numbers up to Generator are the ones a VST2 plug-in reports natively;
/// NotAPlugin and PresetOrBank are the library's own entries.
/// </summary>
public enum PluginCategory
{
    Unknown = 0,
    Effect = 1,
    Synth = 2,
    Analysis = 3,
    Mastering = 4,
    Spacializer = 5,
    SurroundFx = 7,
    Shell = 10,
    Generator = 11,
    NotAPlugin = 12,
    PresetOrBank = 13,
}
