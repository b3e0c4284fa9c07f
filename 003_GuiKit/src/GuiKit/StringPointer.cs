using System;

namespace GuiKit
{
    /// <summary>
    /// A read position in a string, for hand-written tokenizers. It is a class so that a method
    /// given the pointer moves the caller's position too. Reading past either end gives '\0'.
    /// </summary>
    public sealed class StringPointer
    {
        readonly string _text;
        int _position;

        public StringPointer(string text)
        {
            _text = text ?? string.Empty;
        }

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public bool EOF
        {
            get { return _position >= _text.Length; }
        }

        /// <summary>
        /// True at a line break or at the end of the text.
        /// </summary>
        public bool EOL
        {
            get { return EOF || _text[_position] == '\r' || _text[_position] == '\n'; }
        }

        /// <summary>
        /// The character offset characters from the current position.
        /// </summary>
        public char this[int offset]
        {
            get
            {
                int i = _position + offset;
                return i >= 0 && i < _text.Length ? _text[i] : '\0';
            }
        }

        public static StringPointer operator ++(StringPointer p)
        {
            p._position++;
            return p;
        }

        public string Extract(int start, int end)
        {
            start = Math.Max(0, Math.Min(start, _text.Length));
            end = Math.Max(start, Math.Min(end, _text.Length));
            return _text.Substring(start, end - start);
        }

        public void SkipWhiteSpace()
        {
            while (!EOF && char.IsWhiteSpace(_text[_position]))
                _position++;
        }

        public void SkipToEOL()
        {
            while (!EOL)
                _position++;
        }

        /// <summary>
        /// Moves past the end of the current line: "\r\n", "\n\r", "\r" and "\n" each count as one break.
        /// </summary>
        public void SkipToNextLine()
        {
            SkipToEOL();
            if (EOF)
                return;
            char first = _text[_position++];
            char second = this[0];
            if ((second == '\r' || second == '\n') && second != first)
                _position++;
        }

        /// <summary>
        /// Moves past str when the text continues with it (ordinal comparison).
        /// </summary>
        public bool Skip(string str)
        {
            if (string.IsNullOrEmpty(str) || string.CompareOrdinal(_text, _position, str, 0, str.Length) != 0)
                return false;
            _position += str.Length;
            return true;
        }

        /// <summary>
        /// Reads an identifier (a letter or '_', then letters, digits and '_'); null when none starts here.
        /// </summary>
        public string SkipIdentifier()
        {
            char ch = this[0];
            if (!char.IsLetter(ch) && ch != '_')
                return null;
            int start = _position;
            while (char.IsLetterOrDigit(this[0]) || this[0] == '_')
                _position++;
            return _text.Substring(start, _position - start);
        }

        /// <summary>
        /// Reads decimal digits into value. With no digit here, value and the position are unchanged
        /// and false is returned.
        /// </summary>
        public bool ParseInt(ref int value)
        {
            if (this[0] < '0' || this[0] > '9')
                return false;
            long result = 0;
            while (this[0] >= '0' && this[0] <= '9')
            {
                result = Math.Min(result * 10 + (this[0] - '0'), int.MaxValue);
                _position++;
            }
            value = (int)result;
            return true;
        }
    }
}
