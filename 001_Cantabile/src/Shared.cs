/// <summary>
/// Shared named UI strings. The program's own text is not part of this source tree, so each member
/// answers with text made from its name alone.
/// </summary>
public static class Shared
{
    public static class MetronomeUI
    {
        public static string Metronome => "#MetronomeUI.Metronome";
    }
}
