/*
 * Parses brace-structured settings text into a tree of SettingsNode objects, doing all the work in
 * the constructor. A hand-written tokenizer (NextInternal) keeps one token of lookahead in
 * m_TokenType and m_TokenValue, and the recursive-descent methods ParseNodeBody and ParseNode
 * consume it. A `name = value;` pair becomes an entry in a node's values, and a `name { ... }`
 * block becomes a child node. The root has an empty name and takes the whole input as its body.
 * Malformed input raises InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class SettingsParser
{
    enum TokenKind
    {
        Value,
        OpenBrace,
        CloseBrace,
        Equals,
        SemiColon,
        EOF,
    }

    /// <summary>
    /// Kind of the current lookahead token; m_TokenValue is set only for Value tokens and otherwise
    /// still holds the text of the last Value.
    /// </summary>
    TokenKind m_TokenType;
    string m_TokenValue;

    public SettingsParser(string sz)
    {
        rover = new GuiKit.StringPointer(sz);
        // Primes the lookahead before parsing, since every parse method inspects m_TokenType
        // first.
        Next();
        ParseRoot();
    }

    // The parsed root node
    public SettingsNode Root()
    {
        return m_Root;
    }

    public void SetRoot(SettingsNode value)
    {
        m_Root = value;
    }

    // Parse the whole input
    void ParseRoot()
    {
        SetRoot(new SettingsNode(string.Empty));
        ParseNodeBody(Root());
    }

    void ParseNodeBody(SettingsNode node)
    {
        // Parse contents of "{ }"
        while (m_TokenType == TokenKind.Value)
        {
            string name = m_TokenValue;

            Next();
            if (m_TokenType == TokenKind.Equals)
            {
                Next();
                Expect(TokenKind.Value);

                // Assignment overwrites any earlier value with the same name, so the last
                // duplicate wins, whereas child nodes with the same name are all kept.
                node.values[name] = m_TokenValue;

                // Moves past the value, then requires and consumes the terminating semicolon.
                Next();
                Next(TokenKind.SemiColon);
            }
            else
            {
                // A name not followed by '=' must open a block; ParseNode requires '{' and throws
                // on anything else.
                SettingsNode child = new SettingsNode(name);
                ParseNode(child);
                node.children.Add(child);
            }
        }
    }

    // Parse a single node
    void ParseNode(SettingsNode node)
    {
        Next(TokenKind.OpenBrace);
        ParseNodeBody(node);
        Next(TokenKind.CloseBrace);
    }

    void Expect(TokenKind tt)
    {
        if (m_TokenType != tt)
            throw new System.IO.InvalidDataException(string.Format("Expected {0}, found {1} instead", tt, m_TokenType));
    }

    /// <summary>
    /// Requires the current token to be tt, then advances past it.
    /// </summary>
    void Next(TokenKind tt)
    {
        Expect(tt);
        Next();
    }

    TokenKind Next()
    {
        m_TokenType = NextInternal();
        return m_TokenType;
    }

    // Process the next token
    TokenKind NextInternal()
    {
        // Done?
        rover.SkipWhiteSpace();
        // EOF stops ParseNodeBody, like any other token that is not a Value.
        if (rover.EOF)
            return TokenKind.EOF;

        var ch = rover[0];
        switch (ch)
        {
            case '{':
                rover++;
                return TokenKind.OpenBrace;

            case '}':
                rover++;
                return TokenKind.CloseBrace;

            case '=':
                rover++;
                return TokenKind.Equals;

            case ';':
                rover++;
                return TokenKind.SemiColon;
        }

        // Identifiers start with a letter or underscore and may go on with digits, e.g. 'gain2' is
        // one Value token.
        if (IsIdentifierChar(rover[0]))
        {
            int start = rover.Position;
            rover++;
            while (IsIdentifierCharEx(rover[0]))
            {
                rover++;
            }
            m_TokenValue = rover.Extract(start, rover.Position);
            return TokenKind.Value;
        }

        // Quoted strings allow backslash escapes, and the closing quote is consumed but not
        // stored. Quoted, identifier and numeric text all yield Value, so the grammar treats them
        // alike.
        if (rover[0] == '"')
        {
            rover++;
            m_TokenBuilder.Length = 0;
            while (rover[0] != '"')
            {
                if (rover.EOF)
                    throw new InvalidDataException("Opened quote but didn't close before EOF");

                if (rover[0] == '\\')
                {
                    rover++;
                    switch (rover[0])
                    {
                        case 'r':
                            m_TokenBuilder.Append('\r');
                            break;

                        case 'n':
                            m_TokenBuilder.Append('\n');
                            break;

                        case 't':
                            m_TokenBuilder.Append('\t');
                            break;

                        case '"':
                            m_TokenBuilder.Append('"');
                            break;

                        case '\'':
                            m_TokenBuilder.Append('\'');
                            break;

                        case '\\':
                            m_TokenBuilder.Append('\\');
                            break;

                        case '0':
                            m_TokenBuilder.Append('\0');
                            break;

                        default:
                            throw new InvalidDataException("Unrecognised escape sequence");

                    }
                    rover++;
                }
                else
                {
                    m_TokenBuilder.Append(rover[0]);
                    rover++;
                }
            }
            rover++;

            m_TokenValue = m_TokenBuilder.ToString();
            return TokenKind.Value;
        }

        // Numbers are any run of digits and dots after one leading minus, digit or dot, kept as
        // raw text without numeric checks, e.g. '-0.5'.
        if (rover[0] == '-' || IsDigit(rover[0]) || rover[0] == '.')
        {
            int start = rover.Position;
            rover++;
            while (IsDigit(rover[0]) || rover[0] == '.')
            {
                rover++;
            }

            m_TokenValue = rover.Extract(start, rover.Position);
            return TokenKind.Value;
        }

        throw new System.IO.InvalidDataException(string.Format("Unexpected character '{0}' found", rover[0]));
    }

    // Is a valid character for an identifier
    static bool IsIdentifierChar(char ch)
    {
        return ch == '_' || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
    }

    // Is a valid character for an identifier (after first character)
    static bool IsIdentifierCharEx(char ch)
    {
        return IsDigit(ch) || IsIdentifierChar(ch);
    }

    // Is a numeric digit
    static bool IsDigit(char ch)
    {
        return ch >= '0' && ch <= '9';
    }

    GuiKit.StringPointer rover;
    SettingsNode m_Root;

    /// <summary>
    /// Reused for every quoted token; its Length is reset at the start of each one.
    /// </summary>
    StringBuilder m_TokenBuilder = new StringBuilder();
}
