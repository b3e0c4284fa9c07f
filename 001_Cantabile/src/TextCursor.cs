/*
 * Scans a string through a window that runs from a start index up to an end index, with a current
 * position that parsers move by matching, skipping and searching. Reset fixes the window and puts
 * the position at its start. Current and Peek return '\0' for any position outside the window, and
 * the skip, match and line-end helpers rely on that to stop. A mark set with MarkTokenStart,
 * together with the position, gives the token text, and a lazily built list of line starts turns
 * positions into a line and a column.
 */
using System;
using System.Collections.Generic;

sealed class TextCursor
{
    public TextCursor()
    {
    }

    public TextCursor(string str)
    {
        Reset(str);
    }

    public TextCursor(string str, int startIndex)
    {
        Reset(str, startIndex);
    }

    public TextCursor(string str, int startIndex, int length)
    {
        Reset(str, startIndex, length);
    }

    public string GetLabel()
    {
        return _label;
    }

    public void SetLabel(string label)
    {
        _label = label;
    }

    public void Reset(string str)
    {
        Reset(str, 0, str != null ? str.Length : 0);

    }
    public void Reset(string str, int start)
    {
        // Length is the rest of the string after start; for a start past the end this is negative,
        // and the three-argument Reset turns it into zero, so Reset("abc", 5) gives start 3 and
        // end 3.
        Reset(str, start, str != null ? str.Length - start : 0);
    }

    public void Reset(string str, int start, int length)
    {
        if (str == null)
            str = string.Empty;

        if (length < 0)
            length = 0;

        if (start < 0)
        {
            start = 0;
        }
        // Start is kept within 0..str.Length, while the end is start plus length.
        if (start > str.Length)
        {
            start = str.Length;
        }

        _str = str;
        _startIndex = start;
        _index = start;
        _endIndex = start + length;
        // Dropping the line index makes EnsureLineIndex rebuild it for the new string; the mark
        // and the label keep their values.
        _parsedLines = null;
    }

    public string GetBuffer()
    {
        return _str;
    }

    // Get the current character
    public char Current()
    {
        // Both bounds are checked because SetPosition and Advance move the index without any
        // limit.
        if (_index < _startIndex || _index >= _endIndex)
            return '\0';

        return _str[_index];
    }

    // Get the current index
    public int GetPosition()
    {
        return _index;
    }

    public void SetPosition(int position)
    {
        _index = position;
    }

    // Extracts remainder of the string
    public string GetRemaining()
    {
        // Runs from the current position to the window end, not to the end of the string.
        return GetSuffix(GetPosition());
    }

    public void MoveToEnd()
    {
        _index = _endIndex;
    }

    public void SkipToEndOfLine()
    {
        // Stops on the break character itself and leaves it for TryReadNewLine.
        while (_index < _endIndex)
        {
            var ch = _str[_index];
            if (ch == '\r' || ch == '\n')
                break;
            _index++;
        }
    }

    // Skips consecutive \r and/or \n characters (in any combination)
    public bool TryReadNewLine()
    {
        // Consumes one line break: "\r", "\n", "\r\n" or "\n\r"; "\r\r" counts as two breaks, and
        // each call takes only the first.
        if (_index >= _endIndex)
            return false;

        var ch = _str[_index];
        if (ch == '\r')
        {
            _index++;
            if (_index < _endIndex && _str[_index] == '\n')
            {
                _index++;
            }
            return true;
        }
        else if (ch == '\n')
        {
            _index++;
            if (_index < _endIndex && _str[_index] == '\r')
            {
                _index++;
            }
            return true;
        }
        return false;
    }

    public void SkipLine()
    {
        SkipToEndOfLine();
        // Leaves the position at the start of the next line, or at the window end when the last
        // line has no break.
        TryReadNewLine();
    }


    // Peek ahead a number of characters
    public char Peek(int chars)
    {
        // Ensure in range
        int index = _index + chars;
        // The offset is relative to the current position and may be negative, so Peek(-1) is the
        // previous character, or '\0' at the window start.
        if (index < (_startIndex))
            return '\0';
        if (index >= _endIndex)
            return '\0';

        // Return it
        return _str[index];
    }

    // Move forwards
    public void Advance(int chars)
    {
        _index += chars;
    }

    // Check for a character then skip
    public bool TryConsume(char ch)
    {
        if (Current() == ch)
        {
            Advance(1);
            return true;
        }
        return false;
    }

    // Check for a string then skip
    public bool TryMatch(string str)
    {
        if (StartsWith(str))
        {
            Advance(str.Length);
            return true;
        }
        return false;
    }

    public bool TryMatchIgnoreCase(string str)
    {
        if (EqualsIgnoreCase(str))
        {
            Advance(str.Length);
            return true;
        }
        return false;
    }

    public bool TrySkipWhiteSpace()
    {
        // Returns true only when at least one whitespace character was skipped; the '\0' returned
        // at the window end is not whitespace, so the loop stops there.
        if (!Char.IsWhiteSpace(Current()))
            return false;
        Advance(1);
        while (Char.IsWhiteSpace(Current()))
        {
            Advance(1);
        }
        return true;
    }

    public static bool IsInlineSpace(char ch)
    {
        return ch == ' ' || ch == '\t';
    }

    public bool TrySkipInlineSpace()
    {
        if (!IsInlineSpace(Current()))
            return false;
        Advance(1);
        while (IsInlineSpace(Current()))
        {
            Advance(1);
        }
        return true;
    }

    // Check if current character is equal
    public bool IsAt(char ch)
    {
        return (Current() == ch);
    }

    public bool IsAtOffset(int n, char ch)
    {
        return (Peek(n) == ch);
    }

    public bool IsAnyAt(char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            if (IsAt(chars[i]))
                return true;
        }
        return false;
    }

    public bool IsAnyAtOffset(int n, char[] chars)
    {
        for (int i = 0; i < chars.Length; i++)
        {
            if (IsAtOffset(n, chars[i]))
                return true;
        }
        return false;
    }

    // Check if current position is equal to string
    public bool StartsWith(string str)
    {
        for (int i = 0; i < str.Length; i++)
        {
            // An empty string always matches, and a string that runs past the window end fails
            // because Peek returns '\0' there.
            if (str[i] != Peek(i))
                return false;
        }
        return true;
    }

    // Check if the current position is equal to string
    public bool EqualsIgnoreCase(string str)
    {
        // The substring is cut at the window end, so text near the end is compared against a
        // shorter piece and does not match; the comparison uses the current culture.
        return String.Compare(str, GetSubstring(GetPosition(), str.Length), true) == 0;
    }

    // Return sub-string starting from some point through to the end
    public string GetSuffix(int startOffset)
    {
        return _str.Substring(startOffset, _endIndex - startOffset);
    }

    // Extract substring starting from some point
    public string GetSubstring(int startOffset, int length)
    {
        // Only the length is limited to the window; the start offset is used as given.
        if (startOffset + length > _endIndex)
            length = _endIndex - startOffset;
        return _str.Substring(startOffset, length);
    }

    public bool TryFindChar(char ch)
    {
        if (_index >= _endIndex)
            return false;
        // The search covers the whole string from the position, so a hit past the window end is
        // rejected; on failure the position does not move.
        var i = _str.IndexOf(ch, _index);
        if (i < 0 || i >= _endIndex)
            return false;
        _index = i;
        return true;
    }

    public bool TryFindAny(char[] findAny)
    {
        if (_index >= _endIndex)
            return false;
        var i = _str.IndexOfAny(findAny, _index);
        if (i < 0 || i >= _endIndex)
            return false;
        _index = i;
        return true;
    }

    public bool TryFindText(string find)
    {
        if (_index >= _endIndex)
            return false;
        var i = _str.IndexOf(find, _index);
        // The whole match must fit inside the window: with the end at 10 and a 3-character text, a
        // hit must start at 7 or earlier.
        if (i < 0 || i > _endIndex - find.Length)
            return false;
        _index = i;
        return true;
    }

    public bool TryFindTextIgnoreCase(string find)
    {
        if (_index >= _endIndex)
            return false;
        // Unlike EqualsIgnoreCase, this search uses the invariant culture.
        var i = _str.IndexOf(find, _index, StringComparison.InvariantCultureIgnoreCase);
        if (i < 0 || i > _endIndex - find.Length)
            return false;
        _index = i;
        return true;
    }


    public bool IsEnd()
    {
        return _index >= _endIndex;
    }

    public bool IsAtLineEnd()
    {
        return IsLineBreakOrNull(Current());
    }

    public bool IsAtStart()
    {
        return _index == _startIndex;
    }

    public void MarkTokenStart()
    {
        _markIndex = _index;
    }

    public string GetToken()
    {
        // Empty when the position has not moved past the mark, including when it has moved back
        // before it.
        if (_markIndex >= _index)
            return string.Empty;

        return _str.Substring(_markIndex, _index - _markIndex);
    }

    // If next is a valid identifier, advances index past it, setting it in @ident.
    // Otherwise the value of @ident is not changed and returns false
    public static bool TryReadIdentifier(string str, ref int index, ref string ident)
    {
        // Works on the whole string, not on a cursor window; Char.IsLetter also accepts letters
        // outside ASCII.
        if (index >= str.Length)
            return false;

        if (!Char.IsLetter(str[index]) && str[index] != '_')
            return false;

        int start = index;

        index++;

        while (index < str.Length && (Char.IsDigit(str[index]) || Char.IsLetter(str[index]) || str[index] == '_'))
            index++;

        ident = str.Substring(start, index - start);
        return true;
    }

    public bool TryReadIdentifierAt(ref string ident)
    {
        int indexSave = GetPosition();

        if (!TryReadIdentifier(_str, ref _index, ref ident))
            return false;

        // An identifier that crosses the window end is rejected whole rather than cut; the
        // position is restored, but ident already holds the text that was read.
        if (_index > _endIndex)
        {
            // pretend we didn't read it
            _index = indexSave;
            return false;
        }

        return true;
    }


    public static bool IsLineBreakOrNull(char ch)
    {
        // '\0' is included because Current reports positions outside the window as '\0'.
        return ch == '\r' || ch == '\n' || ch == '\0';
    }

    public int GetLineColumn(int position, out int offset)
    {
        EnsureLineIndex();
        for (int i = 1; i < _parsedLines.Count; i++)
        {
            if (position < _parsedLines[i])
            {
                offset = position - _parsedLines[i - 1];
                return i - 1;
            }
        }
        // Positions after the last line start belong to the last line.
        offset = position - _parsedLines[_parsedLines.Count - 1];
        return _parsedLines.Count - 1;
    }

    public void EnsureLineIndex()
    {
        // Built once after each Reset and reused by later calls.
        if (_parsedLines != null)
            return;

        _parsedLines = new List<int>();
        _parsedLines.Add(0);
        int pos = 0;
        while (true)
        {
            // Indexes the whole string, not just the window.
            int nextPos = _str.IndexOfAny(new char[] { '\r', '\n' }, pos);
            if (nextPos < 0)
                break;

            pos = nextPos;
            // Only "\r\n" is taken as one break here; "\n\r" gives two line starts, unlike in
            // TryReadNewLine.
            if (_str[pos] == '\r')
                pos++;
            if (pos < _str.Length && _str[pos] == '\n')
                pos++;

            // A break at the very end adds a start equal to the string length, which is an empty
            // last line.
            _parsedLines.Add(pos);
        }
    }

    string _label;
    string _str;
    int _startIndex;
    int _index;
    /// <summary>
    /// Exclusive end of the window; _startIndex is its inclusive start.
    /// </summary>
    int _endIndex;
    /// <summary>
    /// Set by MarkTokenStart; GetToken reads from here up to the current position.
    /// </summary>
    int _markIndex;
    /// <summary>
    /// Start index of each line in _str; null until EnsureLineIndex runs.
    /// </summary>
    List<int> _parsedLines;
}
