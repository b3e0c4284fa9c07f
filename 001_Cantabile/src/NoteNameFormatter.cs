using GuiKit;

/// <summary>
/// MIDI note numbers as note names ("C4") for display and for note fields, through the support
/// library's NoteConverter. Parsing accepts a number or a note name.
/// </summary>
internal static class NoteNameFormatter
{
    public static string FormatNoteName(int note) => NoteConverter.FormatNoteName(note);

    public static string Format(int note) => FormatNoteName(note);
    public static string FormatNote(int note) => FormatNoteName(note);
    public static string GetNoteName(int note) => FormatNoteName(note);
    public static string NoteNumberToName(int note) => FormatNoteName(note);
    public static string ToStringOneBased(int note) => FormatNoteName(note);

    // "60 (C4)"
    public static string NoteNumberToString(int note) => NoteConverter.DescribeNote(note);

    // Throws when the text is no note
    public static int Parse(string text) => NoteConverter.ParseNote(text);

    public static bool TryParseOneBased(StringPointer text, out int note) => NoteConverter.TryParseNote(text, out note);

    // The note text moved by delta semitones, kept within 0..127
    public static string Spin(string text, int delta) => NoteConverter.Transpose(text, delta);

    // As Spin, but stepping below note 0 gives the default (empty) entry
    public static string SpinWithDefault(string text, int delta) => NoteConverter.OffsetNote(text, delta);
}
