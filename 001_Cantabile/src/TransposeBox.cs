/*
 * Draws a keyboard-width bar showing a note range and, when the transpose offset is non-zero, that
 * range shifted by the offset. Each setter stores its value and calls Invalidate so OnDraw
 * repaints. OnDraw maps notes 21 to 108 across the width, marks every twelfth note with a faint
 * line, draws the source range in the lower half and the transposed range faded in the upper half.
 */
using GuiKit;
using GuiKit.Composited;
using System;

sealed class TransposeBox : View
{
    int lowNote;                // Range start
    int transpose;              // Transpose offset
    int highNote = 127;         // Range end

    public TransposeBox()
    {
        Background = new NineSliceImage("Images/ScoreSlider.png", new EdgeInsets(5), 1);
        Height = 15;
        AccessibilityText = Localizer.Localize("FilterSlider.Title");
    }

    public int GetLowNote() => lowNote;
    public void SetLowNote(int a) { lowNote = a; Invalidate(); }

    public int GetHighNote() => highNote;
    public void SetHighNote(int a) { highNote = a; Invalidate(); }

    public int GetTranspose() => transpose;
    public void SetTranspose(int a) { transpose = a; Invalidate(); }

    protected override void OnDraw(DrawingContext dc)
    {
        base.OnDraw(dc);

        for (int i = 0; i < 127; i += 12)
        {
            // Maps note i linearly over 88 keys from note 21, with a one-pixel inset; e.g. width
            // 90 and i = 33 gives 88 * 12 / 88 + 1 = 13.
            double x = (Bounds.Width - 2) * (i - 21) / 88 + 1;
            x = x.Snap(PixelScale);

            // Notes below 21 map left of the bar and are skipped.
            if (x >= 2)
            {
                dc.FillRectangle(new Rectangle(x, 1, 1 / PixelScale, Bounds.Height - 2), Color.Black.WithAlpha(0.1f));
            }
        }

        // Draw source range
        int a0 = Math.Max(GetLowNote(),21);
        // Clamps the range to the 21 to 108 keys the bar shows.
        int a1 = Math.Min(GetHighNote(), 108);
        double b0 = (Bounds.Width - 2) * (a0 - 21) / 88 + 1;
        // Adds one so the highest note's whole key width is covered.
        double b1 = (Bounds.Width - 2) * (a1 + 1 - 21) / 88 + 1;

        dc.DrawNineSlice(GuiTheme.ControlStateImages[0],
                new Rectangle(b0, (Bounds.Height/2).Snap(PixelScale) + 1, b1 - b0, Bounds.Height/2 - 3),
                1);

        if (transpose != 0)
        {
            // Draw transposed range
            a0 = Math.Max(GetLowNote() + transpose, 21);
            // The shifted ends are clamped again to the drawn keys.
            a1 = Math.Min(GetHighNote() + transpose, 108);
            b0 = (Bounds.Width - 2) * (a0 - 21) / 88 + 1;
            b1 = (Bounds.Width - 2) * (a1 + 1 - 21) / 88 + 1;

            dc.DrawNineSlice(GuiTheme.ControlStateImages[0],
                    new Rectangle(b0, 2, b1 - b0, Bounds.Height/2 - 3),
                    0.2f);
        }

    }
}
