/// <summary>
/// Splits template source into tokens in two modes. In text mode it returns runs of literal content
/// up to the next tag brace. Inside a tag it scans numbers, strings, identifiers, keywords and
/// operators until a closing brace returns it to text mode. Advance drives ScanToken over a
/// TextCursor, drops comments, and leaves the current kind, source span and literal value in fields
/// that the parser reads through the accessors. Inline spaces before a block tag, and the spaces
/// plus one line break after a tag, are kept out of the surrounding content. Errors are thrown as
/// DocumentException with the lexer attached, after rewinding the cursor to the token start where
/// needed.
/// </summary>
internal sealed class TemplateLexer {
    /// <summary>
    /// Shared by all instances and filled once by the static constructor, it maps keyword text to
    /// its TokenKind.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, TokenKind> Keywords;
    // Word after a foreach expression that makes the loop visit the items in reverse order.
    public const string SoftJoinFlag = "reverse";
    private TextCursor cursor;
    /// <summary>
    /// True while scanning template text. It becomes false when a tag brace opens, and true again
    /// after '}', a closing tag or an else tag.
    /// </summary>
    private bool inText;
    private TokenKind currentKind;
    private string tokenText;
    /// <summary>
    /// Source offsets of the current token, with tokenEnd exclusive. Content tokens set tokenEnd
    /// themselves, trimmed or extended around braces, and any other token takes the cursor position
    /// after its scan.
    /// </summary>
    private int tokenStart;
    private int tokenEnd;
    /// <summary>
    /// Value of the current literal: a string, a bool, null, a double, or an integer of the width
    /// ScanNumber picks.
    /// </summary>
    private object literalValue;
    static TemplateLexer() {
        BuildKeywords();
    }
    /// <summary>
    /// Reused for every string literal and cleared at the start of each one.
    /// </summary>
    private System.Text.StringBuilder literalBuilder = new System.Text.StringBuilder();
    public TemplateLexer(TextCursor textCursor) {
        cursor = textCursor;
        inText = true;
        // The lexer starts in text mode and scans at once, so CurrentKind is valid straight after
        // construction.
        Advance();
    }
    /// <summary>
    /// Captures the current token's start so that RestoreState can rewind to it. Track and Region
    /// carry the cursor and the token kind along with it.
    /// </summary>
    public StateLocator SaveState() {
        StateLocator state = new StateLocator();
        state.Track = cursor;
        state.Slot = tokenStart;
        state.Region = CurrentKind();
        return state;
    }
    public void RestoreState(StateLocator state) {
        // Rescans from the saved start, which rebuilds that token's kind, span and literal value.
        cursor.SetPosition(state.Slot);
        Advance();
    }
    /// <summary>
    /// Gives operator kinds a fixed display text for error messages, and other kinds fall back to
    /// their enum member name.
    /// </summary>
    public static string KindToText(TokenKind kind) {
        switch (kind) {
        case TokenKind.eof:
            return StringTable2.cca(-1951926205);
        case TokenKind.@add:
            return StringTable2.cca(-1952078418);
        case TokenKind.subtract:
            return StringTable2.cca(-1952062836);
        case TokenKind.multiply:
            return StringTable2.cca(-1952070251);
        case TokenKind.divide:
            return StringTable2.cca(-1952080644);
        case TokenKind.modulus:
            return StringTable2.cca(-1952100803);
        case TokenKind.compareEQ:
            return StringTable2.cca(-1951933046);
        case TokenKind.compareNE:
            return StringTable2.cca(-1951932995);
        case TokenKind.compareLT:
            return StringTable2.cca(-1952072408);
        case TokenKind.compareLE:
            return StringTable2.cca(-1952184613);
        case TokenKind.compareGT:
            return StringTable2.cca(-1952072416);
        case TokenKind.compareGE:
            return StringTable2.cca(-1952184622);
        case TokenKind.logicalNot:
            return StringTable2.cca(-1951932778);
        case TokenKind.logicalOr:
            return StringTable2.cca(-1951926163);
        case TokenKind.logicalAnd:
            return StringTable2.cca(-1951926172);
        case TokenKind.question:
            return StringTable2.cca(-1952174232);
        case TokenKind.colon:
            return StringTable2.cca(-1952099419);
        case TokenKind.comma:
            return StringTable2.cca(-1952076788);
        case TokenKind.openRound:
            return StringTable2.cca(-1951933248);
        case TokenKind.closeRound:
            return StringTable2.cca(-1952131717);
        case TokenKind.openBrace:
            return StringTable2.cca(-1952132140);
        case TokenKind.closeBrace:
            return StringTable2.cca(-1952132148);
        case TokenKind.period:
            return StringTable2.cca(-1952069575);
        case TokenKind.equals:
            return StringTable2.cca(-1952184797);
        case TokenKind.bitwiseNot:
            return StringTable2.cca(-1951926241);
        case TokenKind.bitwiseAnd:
            return StringTable2.cca(-1952070243);
        case TokenKind.bitwiseOr:
            return StringTable2.cca(-1951926249);
        case TokenKind.bitwiseXor:
            return StringTable2.cca(-1951926257);
        case TokenKind.shl:
            return StringTable2.cca(-1951926265);
        case TokenKind.shr:
            return StringTable2.cca(-1951926210);
        default:
            string name = kind.ToString();
            // Keyword members lose the same three-character prefix that BuildKeywords strips, so
            // they display as the keyword itself.
            if (name.StartsWith(StringTable2.cca(-1951926223))) {
                return name.Substring(3);
            }
            return name;
        }
    }
    /// <summary>
    /// Literals and identifiers also show their source text, so an error can quote what was
    /// actually found.
    /// </summary>
    public string DescribeCurrent() {
        TokenKind kind = CurrentKind();
        if (kind == TokenKind.literal || kind == TokenKind.identifier) {
            return string.Format(StringTable2.cca(-1951926229), KindToText(CurrentKind()), GetSourceText());
        }
        return string.Format(StringTable2.cca(-1951926059), KindToText(CurrentKind()));
    }
    public TokenKind CurrentKind() {
        return currentKind;
    }
    public bool HasKind() {
        return currentKind != TokenKind.eof;
    }
    public int GetTokenStart() {
        return tokenStart;
    }
    /// <summary>
    /// Both of these read GetLineColumn at the token start: this one returns its result, and the
    /// next one returns only its out column.
    /// </summary>
    public int ReadTokenCodePoint() {
        int column;
        return cursor.GetLineColumn(tokenStart, out column);
    }
    public int ReadTokenCodePointSize() {
        int column;
        cursor.GetLineColumn(tokenStart, out column);
        return column;
    }
    public int ReadCodePointAt(int position, out int column) {
        return cursor.GetLineColumn(position, out column);
    }
    public string GetSourceText() {
        return cursor.GetSubstring(tokenStart, tokenEnd - tokenStart);
    }
    public object GetLiteralValue() {
        return literalValue;
    }
    public string GetTokenText() {
        return tokenText;
    }
    /// <summary>
    /// Consumes the current token only if it has the given kind; otherwise nothing moves.
    /// </summary>
    public bool TryAccept(TokenKind kind) {
        if (CurrentKind() != kind) {
            return false;
        }
        Advance();
        return true;
    }
    /// <summary>
    /// Skips inline spaces and then one line break. When no line break follows, the position is put
    /// back, so spaces before more text on the same line are kept.
    /// </summary>
    public void SkipWhitespaceAfterTag() {
        int position = cursor.GetPosition();
        cursor.TrySkipInlineSpace();
        if (!cursor.TryReadNewLine()) {
            cursor.SetPosition(position);
        }
    }
    /// <summary>
    /// The closeBrace token was scanned with the cursor already past '}'. Trailing whitespace is
    /// therefore skipped before Advance scans the next content token, which keeps the tag line's
    /// break out of that content.
    /// </summary>
    public void ExpectCloseBrace() {
        Expect(TokenKind.closeBrace);
        SkipWhitespaceAfterTag();
        Advance();
    }
    public void ExpectAndAdvance(TokenKind kind) {
        Expect(kind);
        Advance();
    }
    public void Expect(TokenKind kind) {
        if (CurrentKind() != kind) {
            throw new DocumentException(string.Format(StringTable2.cca(-1951926071), KindToText(kind), DescribeCurrent()), this);
        }
    }
    /// <summary>
    /// Scans until it reaches a token that is not a comment, so callers never see comments.
    /// tokenEnd is reset first so that a content token can set it, while every other token gets the
    /// cursor position.
    /// </summary>
    public TokenKind Advance() {
        tokenEnd = -1;
        do {
            currentKind = ScanToken();
        } while (currentKind == TokenKind.comment);
        if (tokenEnd == -1) {
            tokenEnd = cursor.GetPosition();
        }
        return currentKind;
    }
    /// <summary>
    /// Lookahead only: reports whether the '{' at the cursor opens a closing tag or a tag that
    /// starts with a keyword. Each path leaves the cursor where it was.
    /// </summary>
    public bool IsBlockStart() {
        if (cursor.Current() != '{') {
            return false;
        }
        if (cursor.Peek(1) == '/') {
            return true;
        }
        int position = cursor.GetPosition();
        cursor.Advance(1);
        cursor.TrySkipWhiteSpace();
        string identifier = null;
        if (!cursor.TryReadIdentifierAt(ref identifier)) {
            cursor.SetPosition(position);
            return false;
        }
        cursor.SetPosition(position);
        TokenKind kind = LookupKeyword(identifier);
        return Keywords.ContainsValue(kind);
    }
    /// <summary>
    /// Returns the next raw token, comments included; Advance is the usual entry point.
    /// </summary>
    public TokenKind ScanToken() {
        if (cursor.IsEnd()) {
            return TokenKind.eof;
        }
        // Text mode yields content unless the cursor sits on a '{' that opens a tag. A '{'
        // followed by a backslash or whitespace is a literal brace and stays in the content.
        if (inText && (cursor.Current() != '{' || cursor.Peek(1) == '\\' || char.IsWhiteSpace(cursor.Peek(1)))) {
            tokenStart = cursor.GetPosition();
            // With no further brace, the rest of the source forms one content token.
            if (!cursor.TryFindChar('{')) {
                cursor.MoveToEnd();
                tokenEnd = cursor.GetPosition();
                return TokenKind.content;
            }
            if (cursor.TryFindChar('{')) {
                // A literal brace ends this content token just after the '{', so the brace is
                // emitted as text. With a backslash the cursor skips both characters, and with
                // whitespace it skips only the brace. For a{\b this gives content a{ and then
                // content b.
                if (cursor.Peek(1) == '\\' || char.IsWhiteSpace(cursor.Peek(1))) {
                    tokenEnd = cursor.GetPosition() + 1;
                    cursor.Advance(cursor.Peek(1) == '\\' ? 2 : 1);
                    return TokenKind.content;
                }
            }
            // Before a block tag, the inline spaces in front of the brace are cut from this
            // content token. The cursor goes back onto the brace for the next scan.
            if (IsBlockStart()) {
                int blockPosition = cursor.GetPosition();
                while (TextCursor.IsInlineSpace(cursor.Peek(-1))) {
                    cursor.Advance(-1);
                }
                tokenEnd = cursor.GetPosition();
                cursor.SetPosition(blockPosition);
                return TokenKind.content;
            }
            // For any other tag, the content stops at the brace. The next ScanToken starts on that
            // '{', which no backslash or whitespace follows, so it scans the tag.
            tokenEnd = cursor.GetPosition();
            return TokenKind.content;
        }
        // In tag mode, whitespace between tokens carries no meaning, and tokenStart is taken after
        // skipping it.
        cursor.TrySkipWhiteSpace();
        if (cursor.IsEnd()) {
            return TokenKind.eof;
        }
        tokenStart = cursor.GetPosition();
        char ch = cursor.Current();
        if (ch >= '0' && ch <= '9') {
            return ScanNumber();
        }
        if (IsIdentifierStart(ch)) {
            ScanIdentifier();
            return LookupKeyword(tokenText);
        }
        switch (ch) {
        // A period followed by a digit starts a number such as .5, so the cursor steps back onto
        // the period for ScanNumber.
        case '.':
            cursor.Advance(1);
            if (cursor.Current() >= '0' && cursor.Current() <= '9') {
                cursor.Advance(-1);
                return ScanNumber();
            }
            return TokenKind.period;
        // Block and line comments return the comment kind with their body in tokenText, and
        // Advance discards them. An unterminated block comment rewinds to the slash so that the
        // error points at it.
        case '/':
            cursor.Advance(1);
            switch (cursor.Current()) {
            case '*':
                cursor.Advance(1);
                cursor.MarkTokenStart();
                if (!cursor.TryFindText(StringTable2.cca(-1951926119))) {
                    cursor.SetPosition(tokenStart);
                    throw new DocumentException(StringTable2.cca(-1951926128), this);
                }
                tokenText = cursor.GetToken();
                cursor.Advance(2);
                return TokenKind.comment;
            case '/':
                cursor.Advance(1);
                cursor.MarkTokenStart();
                cursor.SkipToEndOfLine();
                tokenText = cursor.GetToken();
                return TokenKind.comment;
            default:
                return TokenKind.divide;
            }
        case '+':
            cursor.Advance(1);
            return TokenKind.@add;
        case '-':
            cursor.Advance(1);
            return TokenKind.subtract;
        case '*':
            cursor.Advance(1);
            return TokenKind.multiply;
        case '%':
            cursor.Advance(1);
            return TokenKind.modulus;
        // Longest match: the two-character forms are checked before the plain comparison, here and
        // for '>'.
        case '<':
            cursor.Advance(1);
            if (cursor.Current() == '<') {
                cursor.Advance(1);
                return TokenKind.shl;
            }
            if (cursor.Current() == '=') {
                cursor.Advance(1);
                return TokenKind.compareLE;
            }
            return TokenKind.compareLT;
        case '>':
            cursor.Advance(1);
            if (cursor.Current() == '>') {
                cursor.Advance(1);
                return TokenKind.shr;
            }
            if (cursor.Current() == '=') {
                cursor.Advance(1);
                return TokenKind.compareGE;
            }
            return TokenKind.compareGT;
        // A brace inside a tag is an error; only text mode may open one.
        case '{':
            if (!inText) {
                throw new DocumentException(StringTable2.cca(-1951926110), this);
            }
            cursor.Advance(1);
            // This is a closing tag for a foreach, if or using block. Whitespace may follow the
            // slash and precede the '}', and any other word is an error. inText stays true because
            // a closing tag returns straight to text.
            if (cursor.Current() == '/') {
                cursor.Advance(1);
                cursor.TrySkipWhiteSpace();
                if (!ScanIdentifier()) {
                    throw new DocumentException(StringTable2.cca(-1951925902), this);
                }
                TokenKind closedKind;
                switch (LookupKeyword(tokenText)) {
                case TokenKind.kw_foreach:
                    closedKind = TokenKind.closeForEach;
                    break;
                case TokenKind.kw_if:
                    closedKind = TokenKind.closeIf;
                    break;
                case TokenKind.kw_using:
                    closedKind = TokenKind.closeUsing;
                    break;
                default:
                    throw new DocumentException(StringTable2.cca(-1951926008), this);
                }
                cursor.TrySkipWhiteSpace();
                if (!cursor.TryConsume('}')) {
                    throw new DocumentException(StringTable2.cca(-1951925977), this);
                }
                SkipWhitespaceAfterTag();
                return closedKind;
            }
            // Any other brace enters tag mode. A leading foreach, if, using or meta keyword turns
            // it into the matching open kind, and the expression after the keyword is left for
            // later tokens.
            inText = false;
            cursor.TrySkipWhiteSpace();
            int identifierPosition = cursor.GetPosition();
            if (ScanIdentifier()) {
                switch (LookupKeyword(tokenText)) {
                case TokenKind.kw_foreach:
                    return TokenKind.openForEach;
                case TokenKind.kw_if:
                    return TokenKind.openIf;
                case TokenKind.kw_using:
                    return TokenKind.openUsing;
                // An else tag is complete on its own: its '}' is consumed here and text mode
                // resumes, so no closeBrace token follows.
                case TokenKind.kw_else:
                    cursor.TrySkipWhiteSpace();
                    if (!cursor.TryConsume('}')) {
                        throw new DocumentException(StringTable2.cca(-1951925818), this);
                    }
                    SkipWhitespaceAfterTag();
                    inText = true;
                    return TokenKind.Else;
                case TokenKind.kw_meta:
                    return TokenKind.openMeta;
                }
                // When the word is not a block keyword, the cursor rewinds so the word is scanned
                // again as the first token of an expression tag.
                cursor.SetPosition(identifierPosition);
            }
            return TokenKind.openBrace;
        // The '}' ends the tag; the parser's ExpectCloseBrace then trims the whitespace after it.
        case '}':
            cursor.Advance(1);
            inText = true;
            return TokenKind.closeBrace;
        case '(':
            cursor.Advance(1);
            return TokenKind.openRound;
        case ')':
            cursor.Advance(1);
            return TokenKind.closeRound;
        // A doubled character forms a logical operator, and a single one is bitwise.
        case '&':
            if (cursor.Peek(1) == '&') {
                cursor.Advance(2);
                return TokenKind.logicalAnd;
            }
            cursor.Advance(1);
            return TokenKind.bitwiseAnd;
        case '^':
            cursor.Advance(1);
            return TokenKind.bitwiseXor;
        case '|':
            if (cursor.Peek(1) == '|') {
                cursor.Advance(2);
                return TokenKind.logicalOr;
            }
            cursor.Advance(1);
            return TokenKind.bitwiseOr;
        case '!':
            cursor.Advance(1);
            if (cursor.Current() == '=') {
                cursor.Advance(1);
                return TokenKind.compareNE;
            }
            return TokenKind.logicalNot;
        case '=':
            cursor.Advance(1);
            if (cursor.Current() == '=') {
                cursor.Advance(1);
                return TokenKind.compareEQ;
            }
            return TokenKind.equals;
        case '~':
            cursor.Advance(1);
            return TokenKind.bitwiseNot;
        case '?':
            cursor.Advance(1);
            return TokenKind.question;
        case ':':
            cursor.Advance(1);
            return TokenKind.colon;
        case ',':
            cursor.Advance(1);
            return TokenKind.comma;
        case '"':
        case '\'':
            return ScanString();
        default:
            throw new DocumentException(string.Format(StringTable2.cca(-1951925865), cursor.Current()), this);
        }
    }
    /// <summary>
    /// Reads a single- or double-quoted string that ends at the same quote character, and resolves
    /// escapes into literalValue. The string must close on the same line it opens on.
    /// </summary>
    private TokenKind ScanString() {
        char quote = cursor.Current();
        cursor.Advance(1);
        literalBuilder.Length = 0;
        while (!cursor.IsAtLineEnd()) {
            char ch = cursor.Current();
            if (ch == quote) {
                break;
            }
            if (ch == '\\') {
                cursor.Advance(1);
                // Up to three octal digits form one character, and fewer are accepted: \101 gives
                // 65 ('A') and \0 gives char 0.
                if (OctalDigitValue(cursor.Current()) >= 0) {
                    int octalValue = 0;
                    for (int i = 0; i < 3; i++) {
                        int digit = OctalDigitValue(cursor.Current());
                        if (digit < 0) {
                            break;
                        }
                        octalValue = octalValue * 8 + digit;
                        cursor.Advance(1);
                    }
                    literalBuilder.Append((char)octalValue);
                } else {
                    switch (cursor.Current()) {
                    case 'b':
                        literalBuilder.Append('\u0008');
                        break;
                    case 'f':
                        literalBuilder.Append('\u000C');
                        break;
                    case 'n':
                        literalBuilder.Append('\n');
                        break;
                    case 'r':
                        literalBuilder.Append('\r');
                        break;
                    case 't':
                        literalBuilder.Append('\t');
                        break;
                    case 'x':
                        cursor.Advance(1);
                        int hexValue = 0;
                        for (int i = 0; i < 2; i++) {
                            int digit = HexDigitValue(cursor.Current());
                            if (digit < 0) {
                                throw new DocumentException(string.Format(StringTable2.cca(-1951925856), cursor.Current()), this);
                            }
                            hexValue = hexValue * 16 + digit;
                            cursor.Advance(1);
                        }
                        literalBuilder.Append((char)hexValue);
                        // continue skips the shared Advance below, because the digit loop has
                        // already moved past the escape.
                        continue;
                    case 'u':
                        cursor.Advance(1);
                        int unicodeValue = 0;
                        for (int i = 0; i < 4; i++) {
                            int digit = HexDigitValue(cursor.Current());
                            if (digit < 0) {
                                throw new DocumentException(string.Format(StringTable2.cca(-1951925856), cursor.Current()), this);
                            }
                            unicodeValue = unicodeValue * 16 + digit;
                            cursor.Advance(1);
                        }
                        literalBuilder.Append((char)unicodeValue);
                        continue;
                    // Any other escaped character, such as the quote itself or a backslash, is
                    // taken literally.
                    default:
                        literalBuilder.Append(cursor.Current());
                        break;
                    }
                    cursor.Advance(1);
                }
            } else {
                literalBuilder.Append(ch);
                cursor.Advance(1);
            }
        }
        // The loop stopped on the closing quote or at the line end, and only the quote completes
        // the literal.
        if (cursor.Current() == quote) {
            cursor.Advance(1);
            literalValue = literalBuilder.ToString();
            return TokenKind.literal;
        }
        // Rewinds to the opening quote so the unterminated-string error reports where the literal
        // began.
        cursor.SetPosition(tokenStart);
        throw new DocumentException(StringTable2.cca(-1951924639), this);
    }
    /// <summary>
    /// Applies the same character rules as ScanIdentifier to a whole string; null or empty gives
    /// false.
    /// </summary>
    public static bool IsIdentifier(string text) {
        if (string.IsNullOrEmpty(text)) {
            return false;
        }
        if (!IsIdentifierStart(text[0])) {
            return false;
        }
        for (int i = 1; i < text.Length; i++) {
            if (!IsIdentifierPart(text[i])) {
                return false;
            }
        }
        return true;
    }
    public static bool IsIdentifierStart(char ch) {
        return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_' || ch == '$';
    }
    public static bool IsIdentifierPart(char ch) {
        return IsIdentifierStart(ch) || (ch >= '0' && ch <= '9');
    }
    /// <summary>
    /// Marks the token start before the first check. It returns false without moving when the
    /// current character cannot start an identifier; otherwise it leaves the identifier in
    /// tokenText.
    /// </summary>
    public bool ScanIdentifier() {
        cursor.MarkTokenStart();
        if (!IsIdentifierStart(cursor.Current())) {
            return false;
        }
        cursor.Advance(1);
        while (IsIdentifierPart(cursor.Current())) {
            cursor.Advance(1);
        }
        tokenText = cursor.GetToken();
        return true;
    }
    /// <summary>
    /// Derives the keyword table from TokenKind. Each member whose name carries the prefix tested
    /// here is stored under the rest of its name, after three characters, mapped to that member.
    /// </summary>
    private static void BuildKeywords() {
        Keywords = new System.Collections.Generic.Dictionary<string, TokenKind>();
        string[] names = System.Enum.GetNames(typeof(TokenKind));
        System.Array values = System.Enum.GetValues(typeof(TokenKind));
        for (int i = 0; i < names.Length; i++) {
            if (names[i].StartsWith(StringTable2.cca(-1951926223))) {
                Keywords.Add(names[i].Substring(3), (TokenKind)values.GetValue(i));
            }
        }
    }
    /// <summary>
    /// Three reserved words become literal tokens carrying true, false or null in literalValue.
    /// Other table keywords return their kind, and any remaining word is an identifier.
    /// literalValue is set as a side effect, also during IsBlockStart lookahead.
    /// </summary>
    private TokenKind LookupKeyword(string identifier) {
        if (identifier == StringTable2.cca(-1952113204)) {
            literalValue = true;
            return TokenKind.literal;
        }
        if (identifier == StringTable2.cca(-1952113192)) {
            literalValue = false;
            return TokenKind.literal;
        }
        if (identifier == StringTable2.cca(-1952157816)) {
            literalValue = null;
            return TokenKind.literal;
        }
        TokenKind kind;
        if (Keywords.TryGetValue(identifier, out kind)) {
            return kind;
        }
        return TokenKind.identifier;
    }
    /// <summary>
    /// Treats the two words that LookupKeyword turns into true and false as reserved, along with
    /// every table keyword.
    /// </summary>
    public static bool IsKeyword(string identifier) {
        return identifier == StringTable2.cca(-1952113204) || identifier == StringTable2.cca(-1952113192) || Keywords.ContainsKey(identifier);
    }
    /// <summary>
    /// Scans a hex (0x), octal (leading zero), decimal integer or floating literal. radix 0 marks a
    /// floating value, which is parsed as a double. Integers go through Convert.ToUInt64 and are
    /// then narrowed to int, uint, long or ulong, and u and l suffixes force an unsigned or 64-bit
    /// type.
    /// </summary>
    public TokenKind ScanNumber() {
        int radix = 10;
        int start = cursor.GetPosition();
        if (cursor.Current() == '0') {
            if (cursor.Peek(1) == 'x' || cursor.Peek(1) == 'X') {
                cursor.Advance(2);
                radix = 16;
                // start moves past the 0x prefix so only the digits reach Convert: 0x1F converts
                // 1F to 31.
                start = cursor.GetPosition();
                while (HexDigitValue(cursor.Current()) >= 0) {
                    cursor.Advance(1);
                }
            } else {
                // Leading zeros are skipped. Unless '.', 'e' or 'E' follows, the number is octal:
                // 017 converts 017 in base 8 to 15, and a lone 0 gives 0.
                while (cursor.Current() == '0') {
                    cursor.Advance(1);
                }
                if (cursor.Current() != '.' && cursor.Current() != 'e' && cursor.Current() != 'E') {
                    radix = 8;
                    while (OctalDigitValue(cursor.Current()) >= 0) {
                        cursor.Advance(1);
                    }
                }
            }
        }
        if (radix == 10) {
            while (DecimalDigitValue(cursor.Current()) >= 0) {
                cursor.Advance(1);
            }
            // A fraction needs a digit after the period, so 1.5 is a double, while in 1.x the
            // period is left as its own token.
            if (cursor.Current() == '.' && DecimalDigitValue(cursor.Peek(1)) >= 0) {
                radix = 0;
                cursor.Advance(2);
                while (DecimalDigitValue(cursor.Current()) >= 0) {
                    cursor.Advance(1);
                }
            }
            // An exponent, with an optional sign, also makes the value a double: 1e3 gives 1000. A
            // dangling 1e passes this scan but fails double.TryParse below.
            if (cursor.Current() == 'E' || cursor.Current() == 'e') {
                radix = 0;
                cursor.Advance(1);
                if (cursor.Current() == '+' || cursor.Current() == '-') {
                    cursor.Advance(1);
                }
                while (DecimalDigitValue(cursor.Current()) >= 0) {
                    cursor.Advance(1);
                }
            }
        }
        string text = cursor.GetSubstring(start, cursor.GetPosition() - start);
        if (radix == 0) {
            double doubleValue;
            // The invariant culture keeps '.' as the decimal separator whatever the machine's
            // locale.
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleValue)) {
                cursor.SetPosition(tokenStart);
                throw new DocumentException(string.Format(StringTable2.cca(-1951924688), text), this);
            }
            literalValue = doubleValue;
            return TokenKind.literal;
        }
        try {
            ulong value = System.Convert.ToUInt64(text, radix);
            // Suffixes are read in the order u then l, each in either case: 5u is uint, 5L is long
            // and 5UL is ulong.
            bool isUnsigned = cursor.TryConsume('u') || cursor.TryConsume('U');
            bool isLong = cursor.TryConsume('l') || cursor.TryConsume('L');
            // Without an l suffix, a value above 32 bits becomes long, as 5000000000 does.
            if (!isLong && value > 0xFFFFFFFFul) {
                isLong = true;
            }
            // An unsuffixed value with the top bit of its width set becomes unsigned. 0x80000000
            // is the uint 2147483648, 0xFFFFFFFFFFFFFFFF is a ulong, and 42 stays an int.
            if (!isUnsigned) {
                if (isLong) {
                    if ((value & 0x8000000000000000ul) != 0ul) {
                        isUnsigned = true;
                    }
                } else if ((value & 0x80000000ul) != 0ul) {
                    isUnsigned = true;
                }
            }
            if (isLong) {
                if (isUnsigned) {
                    literalValue = value;
                } else {
                    literalValue = (long)value;
                }
            } else if (isUnsigned) {
                literalValue = (uint)value;
            } else {
                literalValue = (int)value;
            }
            return TokenKind.literal;
        } catch (System.Exception) {
            cursor.SetPosition(tokenStart);
            throw new DocumentException(string.Format(StringTable2.cca(-1951924493), text), this);
        }
    }
    /// <summary>
    /// Returns 0 to 15 for a hex digit in either case, so 'c' gives 12. Any other character gives
    /// -1, which callers use as a stop or error signal.
    /// </summary>
    private static int HexDigitValue(char ch) {
        if (ch >= '0' && ch <= '9') {
            return ch - '0';
        }
        if (ch >= 'A' && ch <= 'F') {
            return 10 + ch - 'A';
        }
        if (ch >= 'a' && ch <= 'f') {
            return 10 + ch - 'a';
        }
        return -1;
    }
    /// <summary>
    /// Only 0 to 7 count as octal digits, so '8' ends an octal escape or number.
    /// </summary>
    private static int OctalDigitValue(char ch) {
        if (ch >= '0' && ch <= '7') {
            return ch - '0';
        }
        return -1;
    }
    private static int DecimalDigitValue(char ch) {
        if (ch >= '0' && ch <= '9') {
            return ch - '0';
        }
        return -1;
    }
}
