/*
 * Parses a brace-structured text format into a tree of ConfigNode objects. Each entry is either
 * name = value; which is stored as a string attribute, or name { ... } which becomes a child node.
 * The constructor does all the work. It reads the first token so that parseKey always holds one
 * token of lookahead, then parses the whole input as the contents of an unnamed root node.
 * tokenizeInput reads one token per call and leaves the text of a value token in keyText, which
 * the recursive parse methods read before advancing. Malformed input surfaces as an
 * InvalidDataException thrown from the constructor.
 */
using System;
using System.IO;
using System.Text;

using GuiKit;

internal sealed class ConfigParser
{
    /// <summary>
    /// Value covers identifiers, quoted strings and numbers alike, so any of them can serve as a
    /// key, an attribute value or a node name.
    /// </summary>
    private enum TokenKind
    {
        Value,
        OpenBrace,
        CloseBrace,
        Equals,
        SemiColon,
        EOF
    }

    private ConfigNode rootNode;
    /// <summary>
    /// Kind of the current lookahead token; every parse method inspects it before deciding what to
    /// do, then advances with nextToken.
    /// </summary>
    private TokenKind parseKey;
    private StringPointer inputPtr;

    public ConfigParser(string outputFileContents)
    {
        inputPtr = new StringPointer(outputFileContents);

        nextToken();
        parseIntoRootNode();
    }
    /// <summary>
    /// Reused buffer for quoted strings; it is cleared at the start of each literal.
    /// </summary>
    private StringBuilder literalSB = new StringBuilder();
    /// <summary>
    /// Text of the most recent Value token; the next Value token read overwrites it.
    /// </summary>
    private string keyText;

    public ConfigNode GetRoot()
    {
        return rootNode;
    }

    public void SetRoot(ConfigNode value)
    {
        rootNode = value;
    }

    private void parseIntoRootNode()
    {
        // The root is installed before parsing, so a partially filled tree is reachable through
        // GetRoot if parsing throws partway.
        this.SetRoot(new ConfigNode(string.Empty));
        this.parseNodeContents(this.GetRoot());
    }

    private void parseNode(ConfigNode element)
    {
        this.passKey(TokenKind.OpenBrace);
        this.parseNodeContents(element);
        this.passKey(TokenKind.CloseBrace);
    }

    /// <summary>
    /// Reads entries until the lookahead is not a Value. For example, a = "x"; b { c = 1; } gives
    /// the root an attribute a="x" and a child b holding the attribute c="1". A later attribute
    /// with the same name overwrites the earlier one, while child nodes with the same name are all
    /// kept in order.
    /// </summary>
    private void parseNodeContents(ConfigNode element)
    {
        while (parseKey == TokenKind.Value)
        {
            // Copied now because nextToken overwrites keyText.
            string keyName = keyText;
            nextToken();
            if (parseKey == TokenKind.Equals)
            {
                nextToken();
                this.checkKey(TokenKind.Value);
                element.attributes[keyName] = keyText;
                nextToken();
                this.passKey(TokenKind.SemiColon);
            }
            else
            {
                // A key not followed by '=' must open a child node; parseNode throws if the next
                // token is not '{'.
                ConfigNode child = new ConfigNode(keyName);
                this.parseNode(child);
                element.children.Add(child);
            }
        }
    }

    /// <summary>
    /// Throws with the expected and actual token kinds when the lookahead differs; it does not
    /// advance.
    /// </summary>
    private void checkKey(TokenKind key)
    {
        if (parseKey != key)
        {
            throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339220161), key, parseKey));
        }
    }

    private void passKey(TokenKind key)
    {
        this.checkKey(key);
        nextToken();
    }

    private TokenKind nextToken()
    {
        parseKey = this.tokenizeInput();
        return parseKey;
    }

    private TokenKind tokenizeInput()
    {
        inputPtr.SkipWhiteSpace();
        if (inputPtr.EOF)
        {
            return TokenKind.EOF;
        }
        char ch = inputPtr[0];
        switch (ch)
        {
            case '{':
                inputPtr++;
                return TokenKind.OpenBrace;

            case '}':
                inputPtr++;
                return TokenKind.CloseBrace;

            case '=':
                inputPtr++;
                return TokenKind.Equals;

            case ';':
                inputPtr++;
                return TokenKind.SemiColon;

            default:
                // Identifier: starts with a letter or underscore and continues with letters,
                // digits or underscores.
                if (isAlpha(inputPtr[0]))
                {
                    int start = inputPtr.Position;
                    inputPtr++;
                    while (isAlphaNumeric(inputPtr[0]))
                    {
                        inputPtr++;
                    }
                    keyText = inputPtr.Extract(start, inputPtr.Position);
                    return TokenKind.Value;
                }
                else if (inputPtr[0] == '"')
                {
                    inputPtr++;

                    // Quoted string: the quotes are dropped and backslash escapes are decoded; an
                    // escape letter outside the listed set throws.
                    literalSB.Length = 0;
                    while (inputPtr[0] != '"')
                    {
                        if (inputPtr.EOF)
                        {
                            throw new InvalidDataException(ResourceStrings.byg(-1339220150));
                        }

                        if (inputPtr[0] == '\\')
                        {
                            inputPtr++;
                            ch = inputPtr[0];
                            switch (ch)
                            {
                                case 'r':
                                    literalSB.Append('\r');
                                    break;

                                case 'n':
                                    literalSB.Append('\n');
                                    break;

                                case 't':
                                    literalSB.Append('\t');
                                    break;

                                case '"':
                                    literalSB.Append('"');
                                    break;

                                case '\'':
                                    literalSB.Append('\'');
                                    break;

                                case '\\':
                                    literalSB.Append('\\');
                                    break;

                                case '0':
                                    literalSB.Append('\0');
                                    break;

                                default:
                                    throw new InvalidDataException(ResourceStrings.byg(-1339220116));
                            }
                            inputPtr++;
                        }
                        else
                        {
                            literalSB.Append(inputPtr[0]);
                            inputPtr++;
                        }
                    }
                    // Skips the closing quote.
                    inputPtr++;

                    keyText = literalSB.ToString();
                    return TokenKind.Value;
                }
                else if ((inputPtr[0] == '-') || isDigit(inputPtr[0]) || (inputPtr[0] == '.'))
                {
                    // Number: a leading '-', digit or '.', followed by any run of digits and dots;
                    // the text is kept as written, so 1.2.3 is accepted and stored as a string.
                    int start = inputPtr.Position;
                    inputPtr++;
                    while ((isDigit(inputPtr[0])) || (inputPtr[0] == '.'))
                    {
                        inputPtr++;
                    }
                    keyText = inputPtr.Extract(start, inputPtr.Position);
                    return TokenKind.Value;
                }
                else
                {
                    // Any other character cannot start a token.
                    throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339221830), inputPtr[0]));
                }
        }
    }

    /// <summary>
    /// True only for ASCII letters and the underscore.
    /// </summary>
    private static bool isAlpha(char character)
    {
        if ((character != '_') && ((character < 'a') || (character > 'z')) && ((character < 'A') || (character > 'Z')))
        {
            return false;
        }
        return true;
    }

    private static bool isAlphaNumeric(char character)
    {
        return ((character >= '0') && (character <= '9')) || isAlpha(character);
    }

    private static bool isDigit(char character)
    {
        return (character >= '0') && (character <= '9');
    }
}
