/*
 * Show note text alignment; Center is 2, declared after Right.
 */
namespace Cantabile.ShowNotes
{
    public enum ShowNoteAlignment
    {
        Left,
        Right,
        Center,
    }
}
