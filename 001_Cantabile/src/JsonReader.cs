using PetaJson;
using System;

internal sealed class JsonReader
{
    public JsonReader(System.IO.TextReader reader, SerializeOptions flags)
    {
        this.reader = reader;
        this.flags = flags;
        ReadNextPageOfData();
        ReadChar();
        ReadToken();
    }

    System.IO.TextReader reader;
    /// <summary>
    /// Shared scratch buffer for string and number text; each token clears it by setting Length to
    /// 0 rather than allocating.
    /// </summary>
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    char[] buffer = new char[4096];
    /// <summary>
    /// pos is the index of the next unread character in buffer, and bufferLength is the count
    /// returned by the last Read; once that count is 0 it stays 0, because ReadChar stops asking
    /// the reader for pages.
    /// </summary>
    int pos;
    int bufferLength;
    /// <summary>
    /// Non-null while capturing or replaying, it holds every character read since the outermost
    /// PushState; rewindPos is the next index to hand out, so rewindPos &lt; Length means replaying
    /// and rewindPos == Length means recording.
    /// </summary>
    System.Text.StringBuilder rewindBuffer;
    int rewindPos;
    SerializeOptions flags;
    LineColumn location;
    /// <summary>
    /// One-character lookahead shared by every scanning method; '\0' stands for end of input.
    /// </summary>
    char currentChar;
    /// <summary>
    /// Nested snapshots are stacked, so RestoreState and DiscardState always act on the most recent
    /// PushState.
    /// </summary>
    System.Collections.Generic.Stack<SavedState> states = new System.Collections.Generic.Stack<SavedState>();

    public LineColumn TokenStart; // Last token location
    public Token CurrentToken; // Current token type
    public LiteralKind LiteralType; // Current literal type
    public string LiteralText; // Current token value

    /// <summary>
    /// Converts LiteralText to a CLR value chosen by LiteralType and throws if the current token is
    /// not a literal. For example, the text "-12" is SignedInteger and gives the long -12, while
    /// "42" is UnsignedInteger and gives the ulong 42.
    /// </summary>
    public object GetLiteralValue()
    {
        if (CurrentToken != Token.Literal)
            throw new InvalidOperationException(StringTable2.cca(-1951934071));

        switch (LiteralType)
        {
            case LiteralKind.Null:
                return null;
            case LiteralKind.False:
                return false;
            case LiteralKind.True:
                return true;
            case LiteralKind.String:
                return LiteralText;
            case LiteralKind.SignedInteger:
                // ParseNumber marks a number as signed only when it starts with '-' and has no '.'
                // or exponent.
                return Int64.Parse(LiteralText, System.Globalization.CultureInfo.InvariantCulture);
            case LiteralKind.UnsignedInteger:
                // When the text starts with either of two table prefixes, its first two characters
                // are dropped and the rest is parsed as base 16; otherwise the text is parsed as
                // decimal.
                if (LiteralText.StartsWith(StringTable2.cca(-1951946491)) || LiteralText.StartsWith(StringTable2.cca(-1951944836)))
                    return Convert.ToUInt64(LiteralText.Substring(2), 16);
                return UInt64.Parse(LiteralText, System.Globalization.CultureInfo.InvariantCulture);
            case LiteralKind.FloatingPoint:
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                return Double.Parse(LiteralText, System.Globalization.CultureInfo.InvariantCulture);
            default:
                return null;
        }
    }

    /// <summary>
    /// Mirrors GetLiteralValue case for case, giving the type that call would return; Null maps to
    /// object because a null has no type of its own.
    /// </summary>
    public System.Type GetLiteralType()
    {
        if (CurrentToken != Token.Literal)
            throw new InvalidOperationException(StringTable2.cca(-1951934071));

        switch (LiteralType)
        {
            case LiteralKind.Null:
                return typeof(object);
            case LiteralKind.False:
                return typeof(bool);
            case LiteralKind.True:
                return typeof(bool);
            case LiteralKind.String:
                return typeof(string);
            case LiteralKind.SignedInteger:
                return typeof(long);
            case LiteralKind.UnsignedInteger:
                return typeof(ulong);
            case LiteralKind.FloatingPoint:
                return typeof(double);
            default:
                return null;
        }
    }

    // Capture a snapshot of the parser
    public void PushState()
    {
        // The snapshot stores rewindPos, which is how RestoreState later jumps back within the
        // recorded characters.
        SavedState s = new SavedState(this);
        states.Push(s);

        // If no snapshot is active, start capturing user accessed data
        if (rewindBuffer == null)
        {
            // Only the outermost push creates the recording; nested pushes share it, so their
            // saved rewindPos values all index into the same buffer.
            rewindBuffer = new System.Text.StringBuilder();
            rewindPos = 0;
        }
    }

    // Abandon a previously captured snapshot
    public void DiscardState()
    {
        // Capture stops only when the last snapshot is gone. After that, and once any recorded
        // characters have been replayed, reads come from the page buffer again.
        states.Pop();

        // If all snapshots gone, stop capturing user data
        if (states.Count == 0 && rewindPos >= rewindBuffer.Length)
        {
            rewindBuffer = null;
            rewindPos = 0;
        }
    }

    // Revert to a previously captured snapshot
    public void RestoreState()
    {
        // The snapshot is popped, so another lookahead needs a new PushState. The next ReadChar
        // replays recorded characters from the restored rewindPos, and if the stack is now empty,
        // ReadChar drops the buffer once the replay ends.
        states.Pop().Restore(this);
    }

    /// <summary>
    /// Read may return fewer characters than the buffer holds; a return of 0 means end of input.
    /// </summary>
    void ReadNextPageOfData()
    {
        // Read page
        bufferLength = reader.Read(buffer, 0, buffer.Length);

        // Setup to read from buffer
        pos = 0;
    }

    /// <summary>
    /// There are three paths: plain reading from the page buffer when nothing is being captured,
    /// replay from rewindBuffer, and reading from the page while appending to rewindBuffer.
    /// </summary>
    public char ReadChar()
    {
        if (rewindBuffer == null)
        {
            if (pos >= bufferLength)
            {
                // A new page is fetched only if the last read returned data, so after end of input
                // every call returns '\0' without touching the reader.
                if (bufferLength > 0)
                    ReadNextPageOfData();

                if (bufferLength == 0)
                    return currentChar = (char)0;
            }

            location.Column++;
            return currentChar = buffer[pos++];
        }

        // return buffered data
        if (rewindPos < rewindBuffer.Length)
        {
            location.Column++;
            return currentChar = rewindBuffer[rewindPos++];
        }

        // Replay finished with no snapshot active, so stop capturing
        if (states.Count == 0)
        {
            rewindBuffer = null;
            rewindPos = 0;
            // The recording has been discarded, so this recursive call takes the plain page path.
            return ReadChar();
        }

        // read next page
        if (pos >= bufferLength && bufferLength > 0)
            ReadNextPageOfData();

        // Read and append to buffer
        currentChar = bufferLength == 0 ? '\0' : buffer[pos++];
        // The '\0' for end of input is recorded as well, so a replay meets end of input at the
        // same point.
        rewindBuffer.Append(currentChar);
        rewindPos++;

        location.Column++;
        return currentChar;
    }

    /// <summary>
    /// Skips white space and comments, then chooses the token type from the first remaining
    /// character, leaving currentChar on the character just after the token.
    /// </summary>
    public void ReadToken()
    {
        while (true)
        {
            // White space
            if (currentChar == '\r')
            {
                // Both "\r\n" and "\n\r" count as a single line break.
                if (ReadChar() == '\n')
                    ReadChar();
                location.Line++;
                location.Column = 0;
            }
            else if (currentChar == '\n')
            {
                if (ReadChar() == '\r')
                    ReadChar();
                location.Line++;
                location.Column = 0;
            }
            else if (currentChar == ' ')
                ReadChar();
            else if (currentChar == '\t')
                ReadChar();
            else if (currentChar == '/')
            {
                // Allow comments?
                if ((flags & SerializeOptions.StrictParser) != 0)
                    throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951932992), currentChar));

                // Read character after the '/'
                ReadChar();

                switch (currentChar)
                {
                    case '/':
                        ReadChar();
                        while (currentChar!='\0' && currentChar!='\r' && currentChar!='\n')
                            ReadChar();
                        break;

                    case '*':
                        bool done = false;
                        ReadChar();
                        while (!done && currentChar!='\0')
                        {
                            if (currentChar=='*')
                            {
                                ReadChar();
                                if (currentChar=='/')
                                    done = true;
                                else
                                    continue;
                            }
                            ReadChar();
                        }
                        break;

                    default:
                        throw new System.IO.InvalidDataException(StringTable2.cca(-1951944841));
                }
            }
            else
                break;
        }

        System.Text.StringBuilder hex;

        // Capture token location and character to work out token type
        TokenStart = location;
        switch (currentChar)
        {
            // EOF does not read further, so calling ReadToken again keeps returning EOF.
            case '\0':
                CurrentToken = Token.EOF;
                return;

            case '{':
                CurrentToken = Token.OpenBrace;
                ReadChar();
                return;

            case '}':
                CurrentToken = Token.CloseBrace;
                ReadChar();
                return;

            case '[':
                CurrentToken = Token.OpenSquare;
                ReadChar();
                return;

            case ']':
                CurrentToken = Token.CloseSquare;
                ReadChar();
                return;

            case '=':
                CurrentToken = Token.Equal;
                ReadChar();
                return;

            case ':':
                CurrentToken = Token.Colon;
                ReadChar();
                return;

            case ';':
                CurrentToken = Token.SemiColon;
                ReadChar();
                return;

            case ',':
                CurrentToken = Token.Comma;
                ReadChar();
                return;

            case '"':
            case '\'':
                {
                    // Parse string
                    char str = currentChar;

                    // Skip open quote
                    ReadChar();

                    // Clear string buffer
                    stringBuilder.Length = 0;

                    while (currentChar!='\0')
                    {
                        if (currentChar=='\\')
                        {
                            ReadChar();
                            switch (currentChar)
                            {
                                case '"':
                                    stringBuilder.Append('"');
                                    break;
                                case '\'':
                                    stringBuilder.Append('\'');
                                    break;
                                case '\\':
                                    stringBuilder.Append('\\');
                                    break;
                                case '/':
                                    stringBuilder.Append('/');
                                    break;
                                case 'b':
                                    stringBuilder.Append('\b');
                                    break;
                                case 'f':
                                    stringBuilder.Append('\f');
                                    break;
                                case 'n':
                                    stringBuilder.Append('\n');
                                    break;
                                case 'r':
                                    stringBuilder.Append('\r');
                                    break;
                                case 't':
                                    stringBuilder.Append('\t');
                                    break;
                                case 'u':
                                    hex = new System.Text.StringBuilder();
                                    for (int i = 0; i < 4; i++)
                                    {
                                        ReadChar();
                                        hex.Append(currentChar);
                                    }
                                    stringBuilder.Append((char)Convert.ToUInt16(hex.ToString(), 16));
                                    break;
                                default:
                                    throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951934042), currentChar));
                            }
                        }
                        else if (currentChar==str)
                        {
                            LiteralText = stringBuilder.ToString();
                            CurrentToken = Token.Literal;
                            LiteralType = LiteralKind.String;
                            ReadChar();
                            return;
                        }
                        else
                        {
                            stringBuilder.Append(currentChar);
                        }



                        ReadChar();
                    }
                    // Reached only when input ends before the closing quote.
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951932818));
                }
        }

        // Check symbols
        if (char.IsDigit(currentChar) || currentChar == '-')
        {
            // Any digit or a leading '-' starts a number; ParseNumber reads the rest and sets the
            // literal fields.
            ParseNumber();
            return;
        }

        if (char.IsLetter(currentChar) || currentChar=='_' || currentChar=='$')
        {
            stringBuilder.Length = 0;
            // Identifier characters are letters, digits, '_' and '$'. The word is then compared
            // with three keyword strings that give the True, False or Null literal kinds; any
            // other word, such as an unquoted key, becomes an Identifier.
            while (char.IsLetterOrDigit(currentChar) || currentChar=='_' || currentChar=='$')
            {
                stringBuilder.Append(currentChar);
                ReadChar();
            }

            LiteralText = stringBuilder.ToString();

            if (LiteralText == StringTable2.cca(-1952113204))
            {
                LiteralType = LiteralKind.True;
                CurrentToken = Token.Literal;
                return;
            }
            if (LiteralText == StringTable2.cca(-1952113192))
            {
                LiteralType = LiteralKind.False;
                CurrentToken = Token.Literal;
                return;
            }
            if (LiteralText == StringTable2.cca(-1952157816))
            {
                LiteralType = LiteralKind.Null;
                CurrentToken = Token.Literal;
                return;
            }
            CurrentToken = Token.Identifier;
            return;
        }

        throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951932992), currentChar));
    }

    /// <summary>
    /// Collects the number's text without converting it and chooses its LiteralKind. For example,
    /// "-1.5e3" sets negative and isFloat and becomes FloatingPoint, while "42" becomes
    /// UnsignedInteger.
    /// </summary>
    void ParseNumber()
    {
        // Clear string buffer
        stringBuilder.Length = 0;

        // Leading -
        bool negative = false;
        if (currentChar == '-')
        {
            negative = true;
            stringBuilder.Append(currentChar);
            ReadChar();
        }

        // Hex prefix
        bool isHex = false;
        // In strict mode a leading '0' is not checked for a hex prefix and simply falls into the
        // digit loop below.
        if (currentChar == '0' && (flags & SerializeOptions.StrictParser) == 0)
        {
            stringBuilder.Append(currentChar);
            ReadChar();
            if (currentChar == 'x' || currentChar == 'X')
            {
                stringBuilder.Append(currentChar);
                ReadChar();
                isHex = true;
            }
        }

        bool done = false;
        bool isFloat = false;
        while (!done)
        {
            switch (currentChar)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    stringBuilder.Append(currentChar);
                    ReadChar();
                    break;

                case 'a':
                case 'b':
                case 'c':
                case 'd':
                case 'f':
                case 'A':
                case 'B':
                case 'C':
                case 'D':
                case 'F':
                    // Outside hex mode a letter ends the number, and the trailing-letter check
                    // below then rejects it, as with "12a".
                    if (!isHex)
                    {
                        done = true;
                        break;
                    }
                    stringBuilder.Append(currentChar);
                    ReadChar();
                    break;

                case '.':
                    // A '.' ends a hex number instead of making it a float.
                    if (isHex)
                    {
                        done = true;
                        break;
                    }

                    isFloat = true;
                    stringBuilder.Append(currentChar);
                    ReadChar();
                    break;

                case 'E':
                case 'e':
                    // In hex mode 'e' and 'E' are hex digits; they have their own case because
                    // they are left out of the letter list above.
                    if (isHex)
                    {
                        stringBuilder.Append(currentChar);
                        ReadChar();
                        break;
                    }
                    isFloat = true;
                    stringBuilder.Append(currentChar);
                    ReadChar();
                    if (currentChar == '+' || currentChar == '-')
                    {
                        stringBuilder.Append(currentChar);
                        ReadChar();
                    }
                    break;

                default:
                    done = true;
                    break;
            }
        }

        // Check for invalid trailing character
        if (char.IsLetter(currentChar))
        {
            throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951932866), stringBuilder.ToString()));
        }

        // Store the token
        LiteralText = stringBuilder.ToString();
        CurrentToken = Token.Literal;
        // Float wins over sign, so "-2.5" is FloatingPoint rather than SignedInteger.
        if (isFloat)
            LiteralType = LiteralKind.FloatingPoint;
        else if (negative)
            LiteralType = LiteralKind.SignedInteger;
        else
            LiteralType = LiteralKind.UnsignedInteger;
    }

    public void ExpectToken(Token token)
    {
        // Only checks; the token is not consumed.
        if (token != CurrentToken)
            throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951932675), token, CurrentToken));
    }

    public void ConsumeToken(Token token)
    {
        ExpectToken(token);
        ReadToken();
    }

    public bool TryConsumeToken(Token token)
    {
        // Advances only on a match and never throws, so callers can probe for optional tokens such
        // as a trailing comma.
        if (token == CurrentToken)
        {
            ReadToken();
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Captures the scanner's position but not pos or the page buffer; that works because every
    /// character read after the push is in rewindBuffer, so restoring rewindPos is enough to replay
    /// them.
    /// </summary>
    struct SavedState
    {
        public SavedState(JsonReader reader)
        {
            location = reader.location;
            currentChar = reader.currentChar;
            literalText = reader.LiteralText;
            literalType = reader.LiteralType;
            rewindPos = reader.rewindPos;
            tokenStart = reader.TokenStart;
            token = reader.CurrentToken;
        }

        LineColumn location;
        LineColumn tokenStart;
        char currentChar;
        Token token;
        LiteralKind literalType;
        string literalText;
        int rewindPos;

        public void Restore(JsonReader reader)
        {
            reader.location = location;
            reader.currentChar = currentChar;
            reader.rewindPos = rewindPos;
            reader.CurrentToken = token;
            reader.TokenStart = tokenStart;
            reader.LiteralText = literalText;
            reader.LiteralType = literalType;
        }
    }
}
