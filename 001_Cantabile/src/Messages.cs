/// <summary>
/// Named messages, tooltips and image names of the metronome and transport toolbars (and the
/// controller bar's persist key).
/// The program's own text is not part of this source tree, so each member answers with text
/// made from its name alone: the same name always gives the same text.
/// </summary>
public static class Messages
{
    /// <summary>
    /// Same rule as the other text classes: "#" followed by the name passed in, built fresh on each
    /// call, so "Apply" becomes "#Apply".
    /// </summary>
    static string Text(string name)
    {
        return "#" + name;
    }

    public static string Apply => Text("Apply");
    public static string AudioInput => Text("AudioInput");
    public static string AudioOutput => Text("AudioOutput");
    /// <summary>
    /// As the text hangs on the member's name alone, this key reads "#CustomButtonsPersistKey" on
    /// every run and changes only if the name passed to Text changes.
    /// </summary>
    public static string CustomButtonsPersistKey => Text("CustomButtonsPersistKey");
    public static string EditMenuBeat => Text("EditMenuBeat");
    public static string ErrorInvalidTimeSignature => Text("ErrorInvalidTimeSignature");
    public static string ErrorTimeSignatureNotValid => Text("ErrorTimeSignatureNotValid");
    public static string MenuEmpty => Text("MenuEmpty");
    public static string MenuHelp => Text("MenuHelp");
    /// <summary>
    /// Automation ids made this way never collide, since equal texts need equal names:
    /// MetronomeAutomationId gives "#MetronomeAutomationId" and PlayAutomationId gives
    /// "#PlayAutomationId".
    /// </summary>
    public static string MetronomeAutomationId => Text("MetronomeAutomationId");
    public static string MetronomePersistKey => Text("MetronomePersistKey");
    public static string MetronomeTitle => Text("MetronomeTitle");
    public static string PlayAccessibilityText => Text("PlayAccessibilityText");
    public static string PlayAutomationId => Text("PlayAutomationId");
    /// <summary>
    /// Image names follow the same rule, so the checked and plain play images differ:
    /// "#PlayCheckedImage" against "#PlayImage".
    /// </summary>
    public static string PlayCheckedImage => Text("PlayCheckedImage");
    public static string PlayImage => Text("PlayImage");
    public static string PlayTooltipText => Text("PlayTooltipText");
    public static string PlayTooltipTitle => Text("PlayTooltipTitle");
    public static string SignatureAutomationId => Text("SignatureAutomationId");
    public static string SignatureTooltipText => Text("SignatureTooltipText");
    public static string SignatureTooltipTitle => Text("SignatureTooltipTitle");
    public static string TempoAutomationId => Text("TempoAutomationId");
    /// <summary>
    /// Reading this yields "#TempoButtonFormat"; the text carries nothing beyond the prefix and the
    /// name.
    /// </summary>
    public static string TempoButtonFormat => Text("TempoButtonFormat");
    public static string TempoDown => Text("TempoDown");
    public static string TempoDownAutomationId => Text("TempoDownAutomationId");
    /// <summary>
    /// Pressed and normal tempo images are separate names and so separate texts, "#TempoDownImage"
    /// and "#TempoDownPressedImage"; the up buttons follow the same pattern.
    /// </summary>
    public static string TempoDownImage => Text("TempoDownImage");
    public static string TempoDownPressedImage => Text("TempoDownPressedImage");
    public static string TempoDownTooltipText => Text("TempoDownTooltipText");
    public static string TempoFilter => Text("TempoFilter");
    public static string TempoSliderAutomationId => Text("TempoSliderAutomationId");
    public static string TempoSliderTooltipTitle => Text("TempoSliderTooltipTitle");
    public static string TempoTooltipText => Text("TempoTooltipText");
    public static string TempoTooltipTitle => Text("TempoTooltipTitle");
    public static string TempoUp => Text("TempoUp");
    public static string TempoUpAutomationId => Text("TempoUpAutomationId");
    public static string TempoUpImage => Text("TempoUpImage");
    public static string TempoUpPressedImage => Text("TempoUpPressedImage");
    public static string TempoUpTooltipText => Text("TempoUpTooltipText");
    /// <summary>
    /// Filter names differ only by their names: "#TempoFilter" and "#TimeSigFilter".
    /// </summary>
    public static string TimeSigFilter => Text("TimeSigFilter");
    public static string TimeSigRemove => Text("TimeSigRemove");
    public static string VolumeTooltipText => Text("VolumeTooltipText");
    public static string VolumeTooltipTitle => Text("VolumeTooltipTitle");
    /// <summary>
    /// Reading this warning gives "#WarnMetronomeNeedsAudio", the same text on every read.
    /// </summary>
    public static string WarnMetronomeNeedsAudio => Text("WarnMetronomeNeedsAudio");
}
