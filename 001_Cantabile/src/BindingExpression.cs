/*
 * Turns expression text into a tree of ExpressionNode objects by recursive descent, then evaluates
 * that tree against a DynamicBinderBase that supplies the top-level names. Lexer reads the text
 * one character ahead and exposes the current token through TokenKind, TokenText and GetLiteral.
 * Each Parse method handles one precedence level and calls the next tighter one, building literal,
 * list, call, unary, binary, logical, conditional and declaration nodes. Evaluate stores the
 * binder in _vars only for the duration of the walk, and CallNode reads it from there for
 * unqualified names. Each looked-up value that is an IBindingNotifier gets this object registered
 * as its listener, and a change in any of them is relayed to this object's own weakly held
 * listeners, so an expression can itself be watched as a notifier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// This will parse an expression such as `3 + 4 * (2 + 8)` and return 
// a compiled expression node object
internal sealed class BindingExpression : IChangeListener, IBindingNotifier
{
    // Parsed tokens
    public enum Token
    {
        // Special
        EOF,
        /// <summary>
        /// Produced for any character the lexer has no rule for; the parser has no case for it, so
        /// ParsePrimary rejects it as an unexpected token.
        /// </summary>
        UnknownChar,

        // Primatives
        Identifier,
        Period,
        /// <summary>
        /// Produced only for the word var; ParseData consumes it only when declarations are
        /// allowed, otherwise ParsePrimary fails on it.
        /// </summary>
        Var,
        /// <summary>
        /// A single '=' lexes as Assign and '==' as CompareEQ; Assign is only consumed after the
        /// name in a var declaration.
        /// </summary>
        Assign,
        Literal,
        OpenRound,
        CloseRound,
        OpenSquare,
        CloseSquare,
        /// <summary>
        /// The '?' character; ParseExpression requires a Colon to follow its middle branch.
        /// </summary>
        Ternary,

        // Ops
        Add,
        Subtract,
        Multiply,
        Divide,
        Colon,
        Comma,

        // Logical Ops
        LogicalNot,
        LogicalAnd,
        LogicalOr,

        // Bitwise Ops
        BitwiseNot,
        BitwiseAnd,
        BitwiseOr,
        BitwiseXor,

        CompareEQ,
        CompareNE,
        CompareLT,
        CompareLE,
        CompareGT,
        CompareGE,

        ShiftLeft,
        ShiftRight,
    }

    /// <summary>
    /// Source text as last given to Parse or rebuilt by the object constructor; ParsePartial leaves
    /// it unchanged, and it stays null when the string constructor gets null or whitespace.
    /// </summary>
    private string _expression;
    /// <summary>
    /// True while Evaluate walks the tree; a nested Evaluate call seen while it is set throws
    /// instead of overwriting _vars.
    /// </summary>
    private bool _parsing;
    /// <summary>
    /// Root of the tree built by the last Parse, ParsePartial or object constructor; Evaluate walks
    /// it.
    /// </summary>
    private ExpressionNode _root;
    /// <summary>
    /// Exists only while Parse or ParsePartial runs; both reset it to null in finally, so the parse
    /// methods have no lexer outside a parse.
    /// </summary>
    private Lexer _lexer;
    /// <summary>
    /// When true, ParseData accepts a leading `var name = expr` declaration. It must be set before
    /// Parse is called to matter, since the string constructor parses at once with it still false.
    /// </summary>
    private bool _single;
    /// <summary>
    /// Binder for unqualified names, set only inside Evaluate; CallNode reads it through the parser
    /// argument.
    /// </summary>
    private DynamicBinderBase _vars;
    /// <summary>
    /// Notifiers this object subscribed to during the last evaluation, kept so the next Evaluate
    /// can unsubscribe from every one before subscribing again.
    /// </summary>
    List<IBindingNotifier> _knownVars;
    /// <summary>
    /// Listeners watching this expression; created on the first AddValueListener and held through
    /// WeakReferenceList.
    /// </summary>
    private WeakReferenceList<IChangeListener> _changed;

    /// <summary>
    /// Wraps an already known value as a literal tree and rebuilds expression text for it. A double
    /// is formatted with invariant culture, so 1.5 gives "1.5" in any locale; a string is quoted
    /// with backslashes doubled and quotes escaped, so a"b gives "a\"b", which ParseString reads
    /// back to the same value.
    /// </summary>
    public BindingExpression(object o)
    {
        _root = new LiteralNode(o);
        if (o is double)
            _expression = ((double)o).ToString(CultureInfo.InvariantCulture);
        else if (o is string)
            _expression = "\"" + ((string)o).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        else
            _expression = o.ToString();
    }

    /// <summary>
    /// Null, empty or whitespace text skips parsing, leaving both the tree and the text null.
    /// </summary>
    public BindingExpression(string expression = null)
    {
        if (!string.IsNullOrWhiteSpace(expression))
            Parse(expression);
    }

    public bool IsDeclarationAllowed()
    {
        return _single;
    }

    public void SetDeclarationAllowed(bool value)
    {
        _single = value;
    }

    public string GetExpressionText()
    {
        return _expression;
    }

    /// <summary>
    /// Old change subscriptions are dropped first, so after each call the object listens only to
    /// the notifiers this evaluation touched. The finally block clears the busy flag and the binder
    /// even when a node throws, so a failed evaluation does not block the next one.
    /// </summary>
    public object Evaluate(DynamicBinderBase vars)
    {
        if (_parsing)
            throw new InvalidOperationException("Eval called in the middle of parse of make data");

        try
        {
            _parsing = true;
            _vars = vars;
            ClearChangeWatchers();
            return _root.Evaluate(this);
        }
        finally
        {
            _parsing = false;
            _vars = null;
        }
    }

    /// <summary>
    /// ParseData builds the tree, then the lexer must be on EOF, so trailing text such as the ')'
    /// in `1 + 2)` raises InvalidDataException. The text is stored before parsing, so it changes
    /// even if parsing then throws.
    /// </summary>
    public void Parse(string expression)
    {
        _expression = expression;
        try
        {
            _lexer = new Lexer(expression);
            _root = ParseData();
            _lexer.Expect(Token.EOF);
        }
        finally
        {
            _lexer = null;
        }
    }

    /// <summary>
    /// Parses one expression starting at pos and stops at the first token that cannot continue it,
    /// without demanding EOF. On return pos holds that token's start, or the string length when
    /// everything was consumed: for "1 + 2; x" from 0, parsing stops at ';' (UnknownChar) and pos
    /// becomes 5. Errors inside the expression still throw.
    /// </summary>
    public bool ParsePartial(string expression, ref int pos)
    {
        try
        {
            _lexer = new Lexer(expression, pos);
            _root = ParseData();
            if (_lexer.TokenKind == Token.EOF)
                pos = expression.Length;
            else
                pos = _lexer.TokenStart;
            return _root != null;
        }
        finally
        {
            _lexer = null;
        }
    }

    /// <summary>
    /// Unsubscribes from every notifier recorded by the previous evaluation and empties the list,
    /// so repeated evaluations do not stack duplicate subscriptions.
    /// </summary>
    void ClearChangeWatchers()
    {
        if (_knownVars != null)
        {
            _knownVars.ForEach(x => x.RemoveValueListener(this));
            _knownVars.Clear();
        }
    }

    /// <summary>
    /// Called by CallNode on each looked-up value. Anything that is not an IBindingNotifier passes
    /// through unchanged.
    /// </summary>
    object AddChangeWatcher(object x)
    {
        var watcher = x as IBindingNotifier;
        if (watcher == null)
            return x;

        if (_knownVars == null)
            _knownVars = new List<IBindingNotifier>();
        // The notifier is remembered so that the next evaluation can unregister this listener
        // through RemoveValueListener.
        _knownVars.Add(watcher);

        // Subscribing means a later change in this notifier reaches OnValueChanged below.
        watcher.AddValueListener(this);
        // The value handed back to the expression is what the notifier's
        // GetNotifierValue returns, not the notifier object itself.
        return watcher.GetNotifierValue();
    }

    /// <summary>
    /// Relays a change in any watched value to this expression's own listeners, passing this object
    /// rather than the notifier that changed, so listeners see the expression as the source.
    /// </summary>
    void IChangeListener.OnValueChanged(IBindingNotifier o)
    {
        if (_changed != null)
        {
            EnumerableExtensions2.ForEach<IChangeListener>(_changed.GetItems(), x => x.OnValueChanged(this));
        }
    }

    /// <summary>
    /// An expression keeps no result of its own, so a listener that receives it from OnValueChanged
    /// gets the new value only by evaluating again.
    /// </summary>
    System.Object IBindingNotifier.GetNotifierValue()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The listener list is created on the first subscription.
    /// </summary>
    void IBindingNotifier.AddValueListener(IChangeListener a)
    {
        if (_changed == null)
            _changed = new WeakReferenceList<IChangeListener>();
        _changed.Add(a);
    }

    /// <summary>
    /// Removing from an expression that never had listeners does nothing.
    /// </summary>
    void IBindingNotifier.RemoveValueListener(IChangeListener towatch)
    {
        if (_changed != null)
            _changed.RemoveMatching(towatch);
    }

    //*************************************

    ExpressionNode ParsePrimary()
    {
        // Tightest level: literals, parenthesised expressions, list literals and names with
        // optional call arguments. Any other token reaching here, such as a ')' or an operator
        // other than the prefix '-' and '!' taken by ParseUnary, throws.
        ExpressionNode node = null;
        switch (_lexer.TokenKind)
        {
            // Literal
            case Token.Literal:
            {
                // The literal must be read before ReadToken, because advancing replaces the
                // lexer's current literal.
                node = new LiteralNode(_lexer.GetLiteral());
                _lexer.ReadToken();
                break;
            }

            // Parens
            case Token.OpenRound:
            {
                _lexer.ReadToken();

                // Parentheses only group: the inner tree is returned directly with no node of its
                // own, so `(2 + 8)` in `4 * (2 + 8)` becomes the right operand of the multiply.
                node = ParseExpression();

                _lexer.ExpectAndAdvance(Token.CloseRound);

                break;
            }

            // Create an arrray
            case Token.OpenSquare:
            {
                _lexer.ReadToken();

                var items = new List<ExpressionNode>();
                // The EOF check ends the loop on unterminated input so ExpectAndAdvance reports
                // the missing ']'. A trailing comma as in `[1, 2,]` is accepted because the loop
                // re-checks for ']' after each comma, and `[]` gives an empty list.
                while (_lexer.TokenKind != Token.CloseSquare && _lexer.TokenKind!=Token.EOF)
                {
                    items.Add(ParseExpression());

                    // Next
                    if (!_lexer.Accept(Token.Comma))
                        break;
                }

                _lexer.ExpectAndAdvance(Token.CloseSquare);

                node = new ListNode(items);
                break;
            }

            // Variable or Function
            case Token.Identifier:
            {
                // Get the variable
                string identifier = _lexer.TokenText;
                _lexer.ReadToken();

                // Work out if it's a function call
                bool isFunctionCall = false;
                // `f` is a value lookup while `f()` is a call with no arguments; the flag keeps
                // them apart, since both have an empty argument list.
                List<ExpressionNode> args = new List<ExpressionNode>();

                if (_lexer.Accept(Token.OpenRound))
                {
                    isFunctionCall = true;

                    if (!_lexer.Accept(Token.CloseRound))
                    {
                        do
                        {
                            args.Add(ParseExpression());
                        }
                        while (_lexer.Accept(Token.Comma));

                        _lexer.ExpectAndAdvance(Token.CloseRound);
                    }
                }

                // A null target marks an unqualified name, which CallNode resolves against the
                // binder given to Evaluate.
                node = new CallNode(null, identifier, args.ToArray(), isFunctionCall);
            }
            break;

            default:
                throw new InvalidDataException(string.Format("Unexpected Token {0}", _lexer.TokenKind.ToString()));
        }

        return node;
    }

    /// <summary>
    /// Each `.name` or `.name(args)` wraps the node built so far as the target of a new CallNode,
    /// so `a.b.c()` nests as call c on (b on a) and is resolved left to right.
    /// </summary>
    ExpressionNode ParseAccessorChain()
    {
        var node = ParsePrimary();

        while (_lexer.TokenKind == Token.Period)
        {
            // A period must be followed by a name, so `a.5` or a trailing `a.` throws in Expect.
            _lexer.ReadToken();

            // Get the variable
            _lexer.Expect(Token.Identifier);
            string identifier = _lexer.TokenText;
            _lexer.ReadToken();

            // Work out if it's a function call
            bool isFunctionCall = false;
            List<ExpressionNode> args = new List<ExpressionNode>();

            if (_lexer.Accept(Token.OpenRound))
            {
                isFunctionCall = true;

                if (!_lexer.Accept(Token.CloseRound))
                {
                    do
                    {
                        args.Add(ParseExpression());
                    }
                    while (_lexer.Accept(Token.Comma));

                    _lexer.ExpectAndAdvance(Token.CloseRound);
                }
            }

            node = new CallNode(node, identifier, args.ToArray(), isFunctionCall);
        }

        return node;
    }

    // Parse a unary operator term
    ExpressionNode ParseUnary()
    {
        // Prefix operators recurse into themselves so they can stack, as in `- -3` or `!!x`;
        // anything else drops to the accessor chain.
        switch (_lexer.TokenKind)
        {
            // The lexer never yields a negative number, because '-' matches its own case before
            // the literal rule, so signs are applied here.
            case Token.Subtract:
            {
                _lexer.ReadToken();
                var exp = ParseUnary();
                // A minus on a constant is folded at parse time by negating the literal in place,
                // so `-3` becomes the literal -3 with no extra node, and `- -3` folds twice to 3.
                if (exp is LiteralNode)
                {
                    ((LiteralNode)exp).Negate();
                    return exp;
                }
                else
                {
                    return new UnaryNode(exp, x => DynamicOperators.Negate(x));
                }
            }

            case Token.LogicalNot:
            {
                _lexer.ReadToken();
                // Logical not accepts only bool operands; anything else throws through
                // ConvertToBool at evaluation.
                return new UnaryNode(ParseUnary(), x => !(ConvertToBool(x)));
            }

            default:
                return ParseAccessorChain();
        }
    }

    // Parse Mul/Div
    ExpressionNode ParseFactor()
    {
        // Looping rather than recursing makes multiply and divide left-associative, so `8 / 4 / 2`
        // is (8 / 4) / 2.
        var lhs = ParseUnary();

        while (true)
        {
            switch (_lexer.TokenKind)
            {
                case Token.Multiply:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseUnary(), (a, b) => DynamicOperators.Multiply(a, b));
                    break;

                case Token.Divide:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseUnary(), (a, b) => DynamicOperators.Divide(a, b));
                    break;

                default:
                    return lhs;
            }
        }
    }

    // Parse Add/Subtract
    ExpressionNode ParseExpressionShim()
    {
        // One level looser than multiply, so `3 + 4 * (2 + 8)` parses as 3 + (4 * 10) and gives
        // 43; also left-associative, so `10 - 3 - 2` is (10 - 3) - 2 = 5.
        var lhs = ParseFactor();

        while (true)
        {
            switch (_lexer.TokenKind)
            {
                case Token.Add:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseFactor(), (a, b) => DynamicOperators.Add(a, b));
                    break;

                case Token.Subtract:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseFactor(), (a, b) => DynamicOperators.Subtract(a, b));
                    break;

                default:
                    return lhs;
            }
        }
    }

    ExpressionNode ParseShiftShim()
    {
        // Shifts bind looser than + and -, so `1 << 2 + 1` is 1 << 3 = 8.
        var lhs = ParseExpressionShim();

        while (true)
        {
            switch (_lexer.TokenKind)
            {
                case Token.ShiftLeft:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseExpressionShim(), (a, b) => DynamicOperators.LeftShift(a, b));
                    break;

                case Token.ShiftRight:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseExpressionShim(), (a, b) => DynamicOperators.RightShift(a, b));
                    break;

                default:
                    return lhs;
            }
        }
    }

    ExpressionNode ParseCompareLevel1Shim()
    {
        // Relational comparisons bind tighter than equality, so `a < b == c < d` compares the two
        // comparison results.
        var lhs = ParseShiftShim();

        while (true)
        {
            switch (_lexer.TokenKind)
            {
                case Token.CompareLT:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseShiftShim(), (a, b) => DynamicOperators.IsLess(a, b));
                    break;

                case Token.CompareLE:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseShiftShim(), (a, b) => DynamicOperators.IsLessOrEqual(a, b));
                    break;

                case Token.CompareGT:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseShiftShim(), (a, b) => DynamicOperators.IsGreater(a, b));
                    break;

                case Token.CompareGE:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseShiftShim(), (a, b) => DynamicOperators.IsGreaterOrEqual(a, b));
                    break;

                default:
                    return lhs;
            }
        }
    }

    ExpressionNode ParseCompareLevel2Shim()
    {
        // Equality and inequality, looser than the relational operators.
        var lhs = ParseCompareLevel1Shim();

        while (true)
        {
            switch (_lexer.TokenKind)
            {
                case Token.CompareEQ:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseCompareLevel1Shim(), (a, b) => DynamicOperators.IsEqual(a, b));
                    break;

                case Token.CompareNE:
                    _lexer.ReadToken();
                    lhs = new BinaryNode(lhs, ParseCompareLevel1Shim(), (a, b) => DynamicOperators.IsNotEqual(a, b));
                    break;

                default:
                    return lhs;
            }
        }
    }



    ExpressionNode ParseBitwiseAnd()
    {
        // Bitwise and binds looser than equality, so `x & 1 == 1` parses as x & (1 == 1); testing
        // a bit needs `(x & 1) == 1`.
        var lhs = ParseCompareLevel2Shim();

        while (_lexer.TokenKind == Token.BitwiseAnd)
        {
            _lexer.ReadToken();

            lhs = new BinaryNode(lhs, ParseCompareLevel2Shim(), (a, b) => DynamicOperators.And(a, b));
        }

        return lhs;
    }

    ExpressionNode ParseBitwiseXor()
    {
        // From here outward the order is &, then ^, then |, each left-associative.
        var lhs = ParseBitwiseAnd();

        while (_lexer.TokenKind == Token.BitwiseXor)
        {
            _lexer.ReadToken();

            lhs = new BinaryNode(lhs, ParseBitwiseAnd(), (a, b) => DynamicOperators.Xor(a, b));
        }

        return lhs;
    }

    ExpressionNode ParseBitwiseOr()
    {
        var lhs = ParseBitwiseXor();

        while (_lexer.TokenKind == Token.BitwiseOr)
        {
            _lexer.ReadToken();

            lhs = new BinaryNode(lhs, ParseBitwiseXor(), (a, b) => DynamicOperators.Or(a, b));
        }

        return lhs;
    }

    ExpressionNode ParseLogicalAnd()
    {
        // `&&` builds a LogicalAndNode, which short-circuits, whereas the BinaryNode used for
        // bitwise operators always evaluates both sides.
        var lhs = ParseBitwiseOr();

        while (_lexer.TokenKind == Token.LogicalAnd)
        {
            _lexer.ReadToken();

            lhs = new LogicalAndNode(lhs, ParseBitwiseOr());
        }

        return lhs;
    }

    ExpressionNode ParseLogicalOr()
    {
        // `||` is the loosest binary operator; only the ternary sits above it.
        var lhs = ParseLogicalAnd();

        while (_lexer.TokenKind == Token.LogicalOr)
        {
            _lexer.ReadToken();

            lhs = new LogicalOrNode(lhs, ParseLogicalAnd());
        }

        return lhs;
    }

    ExpressionNode ParseExpression()
    {
        // The condition is parsed at the logical-or level but both branches recurse into
        // ParseExpression, so nested ternaries group to the right: `a ? b : c ? d : e` is a ? b :
        // (c ? d : e). A '?' without its ':' throws.
        var lhs = ParseLogicalOr();

        if (_lexer.Accept(Token.Ternary))
        {
            var mhs = ParseExpression();
            _lexer.ExpectAndAdvance(Token.Colon);
            var rhs = ParseExpression();

            return new ConditionalNode(lhs, mhs, rhs);
        }

        return lhs;
    }

    // Entry point
    ExpressionNode ParseData()
    {
            // With declarations allowed, `var name` or `var name = expr` produces a
            // DeclarationNode, and without '=' the value node stays null. When not allowed, Accept
            // is never tried, so var reaches ParsePrimary and throws there.
            if (IsDeclarationAllowed() && _lexer.Accept(Token.Var))
            {
                _lexer.Expect(Token.Identifier);
                string key = _lexer.TokenText;
                _lexer.ReadToken();

                ExpressionNode valueNode = null;
                if (_lexer.Accept(Token.Assign))
                {
                    valueNode = ParseExpression();
                }

                return new DeclarationNode(key, valueNode);
            }
            else
            {
            return ParseExpression();
            }
    }

    /// <summary>
    /// Only a real bool passes; numbers, strings and null are not treated as truthy and throw with
    /// the type name, or "null".
    /// </summary>
    static bool ConvertToBool(object o)
    {
        if (o is bool)
            return (bool)o;
        else
            throw new InvalidOperationException(string.Format("Can't convert {0} to bool", o == null ? "null" : o.GetType().Name));
    }

    /// <summary>
    /// Keeps one character of lookahead in _current and one current token; ReadToken leaves
    /// _current on the first character after the token, which is where the next ReadToken starts.
    /// </summary>
    public sealed class Lexer
    {
        // A lexer that can parse an expression into tokens

        StringBuilder sb = new StringBuilder();

        // Expression being parsed
        string _expression;

        // Current parse position in the expression
        int _pos;

        // Position of current token
        public int TokenStart;

        // Position of last char read
        int _lastpos;

        // Pushed back character
        char? _pushback;

        // Current Character
        char _current;

        // Current Token
        public Token TokenKind;

        // Current token text
        public string TokenText;

        // Current literal value
        object _literal;

        // Constructor
        public Lexer(string expression, int pos = 0)
        {
            // The first ReadChar fills the lookahead and ReadToken makes the first token current,
            // so TokenKind can be read right after construction; pos lets ParsePartial start
            // mid-string.
            _expression = expression;
            _pos = pos;
            ReadChar();
            ReadToken();
        }

        /// <summary>
        /// Values of true, false, null, numbers and strings all come through here, only while the
        /// current token is a literal.
        /// </summary>
        public object GetLiteral()
        {
            if (TokenKind != Token.Literal)
                throw new InvalidOperationException("Parser error, not on a literal");

            return _literal;
        }


        // Push back a character
        void PushChar(char ch)
        {
            // Only one char push-back supported
            _pushback = _current;
            // The displaced character becomes the pushback, so the next ReadChar returns it;
            // ParseLiteral uses this to hand back a '.' that no digit follows.
            _current = ch;
        }

        /// <summary>
        /// Past the end it returns '\0' on every call, which ReadToken maps to EOF.
        /// </summary>
        public char ReadChar()
        {
            // Read/Clear any pushbacks first
            if (_pushback.HasValue)
            {
                char ch = _pushback.Value;
                _pushback = null;
                _lastpos = _pos - 1;
                _current = ch;
                return _current;
            }

            // Read next
            _lastpos = _pos;
            if (_pos < _expression.Length)
            {
                _current = _expression[_pos++];
            }
            else
            {
                _current = '\0';
            }

            return _current;
        }

        // Move to the next token
        public void ReadToken()
        {
            // Skip white space
            while (char.IsWhiteSpace(_current))
            {
                ReadChar();
            }
            // _pos is already one past _current, so _pos - 1 is the index of the token's first
            // character; ParsePartial reports it.
            TokenStart = _pos - 1;

            switch (_current)
            {
                case '\0':
                    TokenKind = Token.EOF;
                    break;

                // Two-character operators read the next character: a second '&' is consumed into
                // `&&`, otherwise the character just read stays in _current as the start of the
                // next token.
                case '&':
                    if (ReadChar() == '&')
                    {
                        ReadChar();
                        TokenKind = Token.LogicalAnd;
                    }
                    else
                    {
                        TokenKind = Token.BitwiseAnd;
                    }
                    break;
                case '|':
                    if (ReadChar() == '|')
                    {
                        ReadChar();
                        TokenKind = Token.LogicalOr;
                    }
                    else
                    {
                        TokenKind = Token.BitwiseOr;
                    }
                    break;
                case '^':
                    ReadChar();
                    TokenKind = Token.BitwiseXor;
                    break;
                case '~':
                    ReadChar();
                    TokenKind = Token.BitwiseNot;
                    break;

                // `==` is comparison; a lone '=' is the assignment used in declarations.
                case '=':
                    if (ReadChar() == '=')
                    {
                        ReadChar();
                        TokenKind = Token.CompareEQ;
                    }
                    else
                    {
                        TokenKind = Token.Assign;
                    }
                    break;

                // '=' is checked before a second '<', giving `<=`, `<<` or `<`; `<<=` lexes as
                // `<<` followed by '='.
                case '<':
                    if (ReadChar() == '=')
                    {
                        ReadChar();
                        TokenKind = Token.CompareLE;
                    }
                    else if (_current == '<')
                    {
                        ReadChar();
                        TokenKind = Token.ShiftLeft;
                    }
                    else
                    {
                        TokenKind = Token.CompareLT;
                    }
                    break;

                case '>':
                    if (ReadChar() == '=')
                    {
                        ReadChar();
                        TokenKind = Token.CompareGE;
                    }
                    else if (_current == '>')
                    {
                        ReadChar();
                        TokenKind = Token.ShiftRight;
                    }
                    else
                    {
                        TokenKind = Token.CompareGT;
                    }
                    break;

                // `!=` is inequality; a lone '!' is logical not.
                case '!':
                    if (ReadChar() == '=')
                    {
                        ReadChar();
                        TokenKind = Token.CompareNE;
                    }
                    else
                    {
                        TokenKind = Token.LogicalNot;
                    }
                    break;

                case '(':
                    TokenKind = Token.OpenRound;
                    ReadChar();
                    break;

                case ')':
                    TokenKind = Token.CloseRound;
                    ReadChar();
                    break;

                case '[':
                    TokenKind = Token.OpenSquare;
                    ReadChar();
                    break;

                case ']':
                    TokenKind = Token.CloseSquare;
                    ReadChar();
                    break;

                case '?':
                    TokenKind = Token.Ternary;
                    ReadChar();
                    break;

                case '+':
                    TokenKind = Token.Add;
                    ReadChar();
                    break;

                case '-':
                    TokenKind = Token.Subtract;
                    ReadChar();
                    break;

                case '*':
                    TokenKind = Token.Multiply;
                    ReadChar();
                    break;

                case '/':
                    if (ReadChar()=='*')
                    {
                        bool bDone = false;
                        ReadChar();
                        while (!bDone && _current!='\0')
                        {
                            if (_current == '*')
                            {
                                ReadChar();
                                if (_current == '/')
                                    bDone = true;
                                else
                                    continue;
                            }

                            ReadChar();
                        }
                        ReadToken();
                    }
                    else if (_current == '/')
                    {
                        ReadChar();
                        // A line comment ends at '\r' or '\n', which stays current and is skipped
                        // as whitespace by the recursive ReadToken.
                        while (_current != '\0' && _current != '\r' && _current!='\n')
                            ReadChar();
                        ReadToken();
                    }
                    else
                    {
                        TokenKind = Token.Divide;
                    }
                    break;

                case ':':
                    TokenKind = Token.Colon;
                    ReadChar();
                    break;

                case ',':
                    TokenKind = Token.Comma;
                    ReadChar();
                    break;

                case '.':
                    TokenKind = Token.Period;
                    ReadChar();
                    break;

                default:
                {
                    // Literal characters
                    if (char.IsDigit(_current) || _current=='-')
                    {
                        // A '-' never reaches this branch, because its own case above takes it, so
                        // numbers here always start with a digit.
                        ParseLiteral();
                    }
                    // String literals
                    else if (_current == '\"')
                    {
                        ParseString();
                    }
                    // Identifier or keyword
                    else if (char.IsLetter(_current) || _current=='_' || _current=='$' || _current=='#')
                    {
                        // Identifiers start with a letter, '_', '$' or '#' and continue with those
                        // or digits; keywords are matched only on the whole word, so `trueish` is
                        // an ordinary identifier.
                        sb.Length = 0;
                        while (char.IsLetterOrDigit(_current) || _current == '_' || _current == '$' || _current == '#')
                        {
                            sb.Append(_current);
                            ReadChar();
                        }
                        TokenText = sb.ToString();
                        // When the word equals a fixed string-table entry and a quote follows with
                        // no space, the quoted text is read as a string literal and wrapped in
                        // StringWrapper; TokenText then holds the string contents, not the word.
                        if (TokenText == StringTable2.cca(-1952078819) && _current == '\"')
                        {
                            ParseString();
                            _literal = new StringWrapper((string)_literal);
                            return;
                        }
                        switch (TokenText)
                        {
                            case "true":
                                _literal = true;
                                TokenKind = Token.Literal;
                                break;
                            case "false":
                                _literal = false;
                                TokenKind = Token.Literal;
                                break;
                            case "null":
                                _literal = null;
                                TokenKind = Token.Literal;
                                break;
                            case "var":
                                TokenKind = Token.Var;
                                break;
                            default:
                                TokenKind = Token.Identifier;
                                break;
                        }
                    }
                    else
                    {
                        TokenKind = Token.UnknownChar;
                    }
                    break;
                }
            }
        }

        // Parse a string literal
        void ParseString()
        {
            sb.Length = 0;
            char delim = _current;
            ReadChar();
            while (_current != '\0')
            {
                if (_current == '\\')
                {
                    ReadChar();
                    switch (_current)
                    {
                        case '"':
                            sb.Append('"');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        case '/':
                            sb.Append('/');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'u':
                            var sb2 = new StringBuilder();
                            for (int i=0; i<4; i++)
                            {
                                ReadChar();
                                sb2.Append(_current);
                            }
                            sb.Append((Char)Convert.ToUInt16(sb2.ToString(), 16));
                            break;

                        default:
                            throw new InvalidDataException(string.Format("Unexpected escape character: {0}", _current));
                    }
                }
                else if (_current == delim)
                {
                    TokenText = sb.ToString();
                    _literal = TokenText;
                    TokenKind = Token.Literal;
                    // Steps past the closing delimiter so _current is the first character after
                    // the string.
                    ReadChar();
                    return;
                }
                else
                {
                    sb.Append(_current);
                }
                // Advances past an ordinary character or past the escape letter just decoded.
                ReadChar();
            }

            throw new InvalidDataException("Unterminated string");
        }

        // Parse a constant literal
        void ParseLiteral()
        {
            // Get all the characters that could be part of a number
            sb.Length = 0;
            // The prefix letter is not stored but the leading '0' is, which leaves the value
            // unchanged: `0x1F` collects "01F" = 31 and `0b101` collects "0101" = 5.
            bool isHex = false;
            bool isBinary = false;
            if (_current == '0')
            {
                sb.Append(_current);
                ReadChar();
                if (_current == 'x' || _current == 'X')
                {
                    ReadChar();
                    isHex = true;
                }
                else if (_current == 'b' || _current == 'B')
                {
                    ReadChar();
                    isBinary = true;
                }
            }

            bool extendParsing = true;
            bool isFloat = false;
            while (extendParsing)
            {
                switch (_current)
                {
                    // Underscores are dropped, so `1_000` collects "1000".
                    case '_':       // visual separator, ignore this char
                        {
                            ReadChar();
                            break;
                        }

                    case '0':
                    case '1':
                        {
                            sb.Append(_current);
                            ReadChar();
                            break;
                        }

                    // In binary only 0 and 1 are taken; any other digit ends the number.
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        {
                            if (isBinary)
                            {
                                extendParsing = false;
                            }
                            else
                            {
                                sb.Append(_current);
                                ReadChar();
                            }
                            break;
                        }

                    // Outside hex a letter ends the number and is then examined by the suffix
                    // checks; 'E' and 'e' are handled by the exponent case below, which appends
                    // them as digits in hex.
                    case 'A':
                    case 'B':
                    case 'C':
                    case 'D':
                    case 'F':
                    case 'a':
                    case 'b':
                    case 'c':
                    case 'd':
                    case 'f':
                        {
                            if (!isHex)
                            {
                                extendParsing = false;
                            }
                            else
                            {
                                sb.Append(_current);
                                ReadChar();
                            }
                            break;
                        }

                    // A '.' makes a float only when a digit follows, so `1.5` is a double, but in
                    // `99.ToString()` the '.' is pushed back and becomes a Period token for the
                    // accessor chain.
                    case '.':
                        {
                            if (isHex || isBinary)
                            {
                                extendParsing = false;
                            }
                            else
                            {
                                ReadChar();
                                if (char.IsDigit(_current))
                                {
                                    isFloat = true;
                                    sb.Append('.');
                                }
                                else					// end of number eg `99.ToString()` or something like this
								{
                                    PushChar('.');
                                    extendParsing = false;
                                }
                            }
                            break;
                        }

                    // In decimal numbers e or E starts an exponent with an optional sign, so
                    // `1e-3` is the double 0.001; in hex it is the digit 14; in binary it ends the
                    // number.
                    case 'E':
                    case 'e':
                        {
                            if (!isHex && !isBinary)
                            {
                                isFloat = true;
                                sb.Append(_current);
                                ReadChar();
                                if (_current == '+' || _current == '-')
                                {
                                    sb.Append(_current);
                                    ReadChar();
                                }
                            }
                            else if (isHex)
                            {
                                sb.Append(_current);
                                ReadChar();
                            }
                            else
                            {
                                extendParsing = false;
                            }
                            break;
                        }

                    default:
                        extendParsing = false;
                        break;
                }
            }

            // Extract suffixes
            bool isUnsigned = false;
            // Integer suffixes are read as U then L, so `10UL` is ulong and `10L` long, while in
            // `10LU` the U is left over and fails the letter check below. A float takes only a
            // lowercase f, giving float instead of double.
            bool isLong = false;
            bool isFloatSuffix = false;
            if (!isFloat)
            {
                if (_current == 'U' || _current == 'u')
                {
                    isUnsigned = true;
                    ReadChar();
                }
                if (_current == 'L' || _current == 'l')
                {
                    isLong = true;
                    ReadChar();
                }
            }
            else if (_current == 'f')
            {
                isFloatSuffix = true;
                ReadChar();
            }

            // Check for unexpected chars suffix
            if (char.IsLetter(_current))
            {
                // Any letter left after the suffixes throws, so `5x` and `5f` (f without a decimal
                // point) both fail.
                throw new InvalidDataException(string.Format("Unexpected numeric suffix `{0}`", sb.ToString()));
            }

            // Got a literal!
            TokenText = sb.ToString();
            TokenKind = Token.Literal;

            // `2.5f` gives float 2.5, `2.5` and `1e3` give double.
            if (isFloat)
            {
                if (isFloatSuffix)
                {
                    _literal = float.Parse(TokenText, CultureInfo.InvariantCulture);
                }
                else
                {
                    _literal = double.Parse(TokenText, CultureInfo.InvariantCulture);
                }
                return;
            }

            if (isHex || isBinary)
            {
                // Hex constants use Convert because they may use the high
                // bit to represent signed values and double.Parse won't handle that
                if (isUnsigned)
                {
                    // Through Convert, 0xFFFFFFFF without U becomes the int -1 and with U the uint
                    // 4294967295; digits wider than the chosen type throw OverflowException.
                    if (isLong)
                    {
                        _literal = Convert.ToUInt64(TokenText, isHex ? 16 : 2);
                    }
                    else
                    {
                        _literal = Convert.ToUInt32(TokenText, isHex ? 16 : 2);
                    }
                }
                else
                {
                    if (isLong)
                    {
                        _literal = Convert.ToInt64(TokenText, isHex ? 16 : 2);
                    }
                    else
                    {
                        _literal = Convert.ToInt32(TokenText, isHex ? 16 : 2);
                    }
                }
            }
            else
            {
                // Unsuffixed decimal integers are int, so a value such as 3000000000 makes
                // int.Parse throw OverflowException rather than widening.
                if (isUnsigned)
                {
                    if (isLong)
                    {
                        _literal = ulong.Parse(TokenText, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _literal = uint.Parse(TokenText, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    if (isLong)
                    {
                        _literal = long.Parse(TokenText, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _literal = int.Parse(TokenText, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Checks without consuming; used where the token's text must be read before advancing.
        /// </summary>
        public void Expect(Token expected)
        {
            if (expected != TokenKind)
            {
                throw new InvalidDataException(string.Format("Expected {0}, got {1}", expected, TokenKind));
            }
        }

        /// <summary>
        /// For tokens that only need to be checked and skipped, such as closing brackets.
        /// </summary>
        public void ExpectAndAdvance(Token expected)
        {
            Expect(expected);
            ReadToken();
        }

        /// <summary>
        /// Consumes the token and returns true only on a match; otherwise the lexer is left where
        /// it was.
        /// </summary>
        public bool Accept(Token expected)
        {
            if (expected == TokenKind)
            {
                ReadToken();
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    sealed class BinaryNode : ExpressionNode
    {
        // represents two things being divided/added/etc...

        ExpressionNode _lhs;
        ExpressionNode _rhs;
        Func<object,object,object> _fn;

        public BinaryNode(ExpressionNode lhs, ExpressionNode rhs, Func<object,object,object> fnOperator)
        {
            this._lhs = lhs;
            this._rhs = rhs;
            this._fn = fnOperator;
        }

        /// <summary>
        /// Evaluates the left operand, then the right, every time, and passes both to the operator
        /// delegate chosen at parse time.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            return _fn(_lhs.Evaluate(parser), _rhs.Evaluate(parser));
        }
    }

    sealed class LogicalOrNode : ExpressionNode
    {
        ExpressionNode _lhs;
        ExpressionNode _rhs;

        public LogicalOrNode(ExpressionNode lhs, ExpressionNode rhs)
        {
            this._lhs = lhs;
            this._rhs = rhs;
        }

        /// <summary>
        /// C# || skips the right side after a true left side, so it is neither evaluated nor
        /// type-checked then: `true || 5` gives true, while `false || 5` throws.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            return ConvertToBool(_lhs.Evaluate(parser)) || ConvertToBool(_rhs.Evaluate(parser));
        }
    }

    sealed class LogicalAndNode : ExpressionNode
    {
        ExpressionNode _lhs;
        ExpressionNode _rhs;

        public LogicalAndNode(ExpressionNode lhs, ExpressionNode rhs)
        {
            this._lhs = lhs;
            this._rhs = rhs;
        }

        /// <summary>
        /// Likewise, `false &amp;&amp; x` never looks up x.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            return ConvertToBool(_lhs.Evaluate(parser)) && ConvertToBool(_rhs.Evaluate(parser));
        }
    }

    /// <summary>
    /// Holds one operand and the delegate for negation or logical not, fixed at parse time.
    /// </summary>
    sealed class UnaryNode : ExpressionNode
    {
        public UnaryNode(ExpressionNode rhs, Func<object,object> fn)
        {
            this._fn = fn;
            this._rhs = rhs;
        }

        public override object Evaluate(BindingExpression parser)
        {
            return _fn(_rhs.Evaluate(parser));
        }

        ExpressionNode _rhs;
        Func<object, object> _fn;
    }

    /// <summary>
    /// Nodes receive the parser so they can reach the binder and register change watchers.
    /// </summary>
    abstract class ExpressionNode
    {
        public abstract object Evaluate(BindingExpression parser);

        /// <summary>
        /// TryEvaluate reports a value known without any binder; by default a node is not constant.
        /// </summary>
        public virtual bool TryEvaluate(out object constant)
        {
            constant = null;
            return false;
        }
    }

    sealed class ListNode : ExpressionNode
    {
        public ListNode(List<ExpressionNode> items)
        {
            this.items = items;
        }

        /// <summary>
        /// Builds a new object[] on every evaluation, items in source order.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            var value = new object[items.Count];
            for (int i = 0; i < items.Count; i++)
                value[i] = items[i].Evaluate(parser);
            return value;
        }

        /// <summary>
        /// Constant only if every item is; the first non-constant item ends the check, so `[1, 2]`
        /// folds to {1, 2} but `[1, x]` does not.
        /// </summary>
        public override bool TryEvaluate(out object constant)
        {
            var value = new object[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                object c;
                if (!items[i].TryEvaluate(out c))
                {
                    constant = null;
                    return false;
                }
                value[i] = c;
            }

            constant = value;
            return true;
        }

        List<ExpressionNode> items;
    }

    sealed class DeclarationNode : ExpressionNode
    {
        public DeclarationNode(string key, ExpressionNode value)
        {
            _key = key;
            _value = value;
        }

        /// <summary>
        /// Evaluates to a KeyValueEntry pairing the name with its value, or null when there is no
        /// initializer; the node itself stores nothing in any binder.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            return new KeyValueEntry(_key, _value == null ? null : _value.Evaluate(parser));
        }

        /// <summary>
        /// Constant when there is no initializer or when the initializer is constant.
        /// </summary>
        public override bool TryEvaluate(out object constant)
        {
            if (_value == null)
            {
                constant = new KeyValueEntry(_key, null);
                return true;
            }
            else
            {
                object value;
                if (_value.TryEvaluate(out value))
                {
                    constant = new KeyValueEntry(_key, value);
                    return true;
                }
                else
                {
                    constant = null;
                    return false;
                }
            }
        }

        private string _key;
        private ExpressionNode _value;
    }

    sealed class LiteralNode : ExpressionNode
    {
        // Represents a hard-coded constants eg: "3"

        public LiteralNode(object obj)
        {
            _value = obj;
        }

        /// <summary>
        /// Returns the same stored object on every evaluation, with no binder needed.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            return _value;
        }

        public override bool TryEvaluate(out object constant)
        {
            constant = _value;
            return true;
        }

        /// <summary>
        /// Called by ParseUnary while folding a prefix minus; replaces the stored value.
        /// </summary>
        public void Negate()
        {
            _value = DynamicOperators.Negate(_value);
        }

        object _value;
    }

    sealed class ConditionalNode : ExpressionNode
    {
        public ConditionalNode(ExpressionNode cond, ExpressionNode trueval, ExpressionNode falseval)
        {
            _cond = cond;
            _trueval = trueval;
            _falseval = falseval;
        }

        /// <summary>
        /// The condition must be a bool, and only the chosen branch is evaluated.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            var cond = _cond.Evaluate(parser);
            if (ConvertToBool(cond))
                return _trueval.Evaluate(parser);
            else
                return _falseval.Evaluate(parser);
        }

        ExpressionNode _cond, _trueval, _falseval;
    }

    sealed class CallNode : ExpressionNode
    {
        /// <summary>
        /// Target expression of a member access; null for a top-level name.
        /// </summary>
        private ExpressionNode _indexer;
        private string _identifier;
        private ExpressionNode[] _args;
        /// <summary>
        /// Allocated once to the argument count and overwritten on each evaluation.
        /// </summary>
        private object[] _evaledargs;
        private bool _isFunctionCall;

        public CallNode(ExpressionNode indexer, string identifier, ExpressionNode[] args, bool isFunctionCall)
        {
            if (args == null)
                args = new ExpressionNode[0];

            _indexer = indexer;
            _identifier = identifier;
            _args = args;
            _evaledargs = new object[args.Length];
            _isFunctionCall = isFunctionCall;
        }

        /// <summary>
        /// Order is target first, then arguments left to right, then the lookup.
        /// </summary>
        public override object Evaluate(BindingExpression parser)
        {
            object indexer = null;
            if (_indexer != null)
            {
                indexer=_indexer.Evaluate(parser);
            }

            // Evaluate the args
            for (int i = 0; i < _args.Length; i++)
                _evaledargs[i] = _args[i].Evaluate(parser);

            // Get indexer
            DynamicBinderBase index;
            // Top-level names use parser._vars, which is null outside Evaluate.
            if (_indexer != null)
            {
                // Got a variable dict
                index = indexer as DynamicBinderBase;
                // A target that is not a binder is wrapped in ReflectionMemberBinder, so the same
                // lookups apply to ordinary objects.
                if (index == null)
                    index = new ReflectionMemberBinder(indexer);
            }
            else
            {
                // Top level variables
                index = parser._vars;
            }

            // Get the variables
            if (index!=null)
            {
                object result;
                // A found value goes through AddChangeWatcher, so a notifier result is subscribed
                // to and replaced by its notifier value before the caller sees it.
                if (_isFunctionCall)
                {
                    if (index.TryCallChild(_identifier, _evaledargs, out result))
                        return parser.AddChangeWatcher(result);
                }
                else
                {
                    if (index.TryGetChildValue(_identifier, out result))
                        return parser.AddChangeWatcher(result);
                }
            }

            // Reached when there is no binder or the lookup fails; the message names the
            // identifier.
            throw new InvalidOperationException(string.Format("The variable '{0}' wasn't available in the current context!", _identifier));
        }
    }
}
