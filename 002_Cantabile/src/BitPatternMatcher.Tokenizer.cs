/*
 * Reads pattern text one token at a time for BitPatternMatcher and reports how many variables the
 * matcher holds. NextToken looks at the next character and picks a token kind. ReadVariable and
 * ReadBitPattern handle the longer forms. Each step leaves its result in shared fields (value,
 * width, bitValue, variableName), and the caller reads them after checking CurrentToken.
 */
using System.IO;

internal sealed partial class BitPatternMatcher
{
    /// <summary>
    /// Number of variables added so far, so a caller registering more can give each its own slot.
    /// </summary>
    internal int GetVariableCount()
    {
        return variables.Count;
    }

    /// <summary>
    /// Pattern syntax: a hex digit is a nibble, '?' a free nibble, white space separates bytes,
    /// "[1?0]" gives fixed ('0', '1') and free ('?') bits, and "$(name)", "$(name[n])" or
    /// "$(name[high..low])" place all 8, one or the given bits of a variable.
    /// </summary>
    private sealed partial class PatternTokenizer
    {
        public Token CurrentToken()
        {
            return token;
        }

        public void NextToken()
        {
            // Records where this token starts before any character is consumed.
            position = input.Position;
            if (input.EOF)
            {
                token = Token.EOF;
                return;
            }
            char ch = input[0];
            // Maps a hex digit to its value: 'c' or 'C' gives 12. Any other character gives -1 and
            // moves on to the checks below.
            int digit = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : -1;
            if (digit >= 0)
            {
                value = digit;
                input++;
                token = Token.Nibble;
                return;
            }
            if (char.IsWhiteSpace(ch))
            {
                // A run of white space is one Space token, so "A  B" yields Nibble, Space, Nibble.
                input.SkipWhiteSpace();
                token = Token.Space;
                return;
            }
            switch (ch)
            {
                case '?':
                    input++;
                    token = Token.Question;
                    return;
                case '$':
                    // A '$' not followed by '(' leaves the switch and ends in the exception below.
                    if (input[1] != '(')
                        break;
                    input++;
                    input++;
                    ReadVariable();
                    return;
                case '[':
                    input++;
                    ReadBitPattern();
                    return;
            }
            throw new InvalidDataException(string.Format("Unexpected character '{0}' in pattern", ch));
        }

        private void ReadVariable()
        {
            variableName = input.SkipIdentifier();
            if (variableName == null)
                throw new InvalidDataException("Expected a variable name after '$('");
            // Without a bit selection, the token places all 8 bits starting from bit 0.
            width = 8;
            value = 0;
            if (input[0] == '[')
            {
                input++;
                int high = 0;
                if (!input.ParseInt(ref high))
                    throw new InvalidDataException("Expected a bit number");
                int low = high;
                if (input[0] == '.')
                {
                    if (input[1] != '.')
                        throw new InvalidDataException("Expected '..' in a bit range");
                    input++;
                    input++;
                    if (!input.ParseInt(ref low))
                        throw new InvalidDataException("Expected a bit number");
                }
                if (input[0] != ']')
                    throw new InvalidDataException("Expected ']' after a bit range");
                input++;
                if (high < low)
                    throw new InvalidDataException("A bit range is written high bit first");
                // For "$(v[6..3])", high is 6 and low is 3, giving width 4 and value 3. For
                // "$(v[5])", the result is width 1 and value 5.
                width = high - low + 1;
                value = low;
            }
            if (input[0] != ')')
                throw new InvalidDataException("Expected ')' after a variable");
            input++;
            token = Token.Variable;
        }

        private void ReadBitPattern()
        {
            value = 0;
            bitValue = 0;
            width = 0;
            while (input[0] != ']')
            {
                char ch = input[0];
                if (ch != '0' && ch != '1' && ch != '?')
                    throw new InvalidDataException(string.Format("Unexpected character '{0}' in a bit pattern", ch));
                // For "[1?0]", value becomes binary 100 (4), bitValue becomes 101 (5, the fixed
                // bits) and width becomes 3.
                value = (value << 1) | (ch == '1' ? 1 : 0);
                bitValue = (bitValue << 1) | (ch == '?' ? 0 : 1);
                width++;
                input++;
            }
            // Steps past the closing ']' that ended the loop.
            input++;
            token = Token.BitPattern;
        }
    }
}
