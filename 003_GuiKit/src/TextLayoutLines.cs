using System;
using System.Collections.Generic;
using GuiKit;

/// <summary>
/// Splits text into lines that fit the constraint width, limited by how many line heights fit the
/// constraint height.
/// </summary>
sealed class TextLayoutLines
{
    public float LineHeight;
    public List<string> Lines = new List<string> ();
    public List<float> LineWidths = new List<float> ();

    public TextLayoutLines (SkiaSharp.SKPaint paint, string text, Size constraint, LineBreakMode lineBreakMode)
    {
        // Ascent is negative in Skia font metrics, so this is the full ascent-plus-descent height.
        LineHeight = -paint.FontMetrics.Ascent + paint.FontMetrics.Descent;

        // Null or empty text still yields one empty line of width zero, so callers always get at
        // least one line.
        if (String.IsNullOrEmpty (text)) {
            Lines.Add (String.Empty);
            LineWidths.Add (0.0f);
            return;
        }

        int maxLines = Int32.MaxValue;

        // Heights of a million or more are treated as unbounded.
        if (constraint.Height < 1000000.0) {
            maxLines = (int)(constraint.Height / LineHeight);
        }

        if (maxLines <= 0)
            maxLines = 1;

        // Without word breaking the text is a single line.
        if ((lineBreakMode & LineBreakMode.Word) == 0)
            maxLines = 1;

        while (text.Length > 0 && Lines.Count < maxLines) {
            int breakIdx = (int)paint.BreakText (text, (float)constraint.Width, out _);

            if (breakIdx > text.Length) {
                breakIdx = text.Length;
            }

            // Shrinks the break so the measured prefix fits the width.
            while (breakIdx > 0 && paint.MeasureText (text.Substring (0, breakIdx)) > constraint.Width) {
                --breakIdx;
            }

            // break at newline if exists within constraints
            int newlineIndex = text.IndexOfAny (new char[] {'\r', '\n'});
            if (newlineIndex >= 0 && newlineIndex < breakIdx) {
                breakIdx = newlineIndex;
            }

            if (breakIdx > text.Length) {
                breakIdx = text.Length;
            }
            if (breakIdx < 1) {
                breakIdx = 1; // ensure at least one char is shown to prevent infinite loop
            }

            // attempt to break at word boundary
            if (breakIdx < text.Length) {
                // On the last allowed line the rest of the text is taken whole and, with Ellipsis,
                // trimmed from the end until it fits or is two characters long.
                if (Lines.Count + 1 == maxLines) {
                    // this is the last line we are allowed to display
                    text = text.TrimEnd ();
                    if ((lineBreakMode & LineBreakMode.Ellipsis) != 0) {
                        if (paint.MeasureText (text) > constraint.Width) {
                            text = text.Substring (0, breakIdx) + "…"; // ellipsis
                            while (paint.MeasureText (text) > constraint.Width && text.Length > 2) {
                                text = text.Substring (0, text.Length - 2) + "…";
                            }
                        }
                    }

                    breakIdx = text.Length; // just print until end of text (no more lines will be printed anyway)
                } else {
                    // find last whitespace
                    int backup = breakIdx;
                    // Steps back to the nearest change between whitespace and non-whitespace; if
                    // none is found, the hard break is kept.
                    while (breakIdx > 0 && Char.IsWhiteSpace (text[breakIdx - 1]) == Char.IsWhiteSpace (text[breakIdx])) {
                        --breakIdx;
                    }
                    if (breakIdx == 0) {
                        breakIdx = backup;
                    }
                }
            }

            var line = text.Substring (0, breakIdx);

            // trim newlines from end of line
            if (breakIdx < text.Length) {
                line = line.TrimEnd ();
            }

            Lines.Add (line);
            LineWidths.Add (paint.MeasureText (line));

            // skip whitespace at the beginning of the next line
            while (breakIdx < text.Length && (text[breakIdx] == ' ' || text[breakIdx] == '\t')) {
                ++breakIdx;
            }
            // skip one newline if it exists
            if (breakIdx + 1 < text.Length && (text[breakIdx] == '\r' && text[breakIdx + 1] == '\n')) {
                breakIdx += 2; // CR/LF = two chars
            } else if (breakIdx < text.Length) {
                if (text[breakIdx] == '\r' || text[breakIdx] == '\n') {
                    ++breakIdx;
                }
            }

            text = text.Substring (breakIdx); // skip the broken text for next splice
        }
    }
}
