/*
 * Parses infix arithmetic and logic text into a tree of Node objects, folds the constant parts of
 * that tree once, and evaluates it to a double against named functions and values. Parse drives a
 * recursive-descent parser over a Lexer that is held in a field only while parsing. The resulting
 * tree becomes root, and Compute calls Optimize before the first evaluation so that Simplify runs
 * once per parse. ParseSignature turns the expression into a callable function by binding each
 * parameter name in the local FunctionTable to a closure over currentArguments, which Evaluate
 * fills only for the duration of a call. Truth values are doubles: logical and comparison
 * operators yield 1 or 0, and IsTrue treats any nonzero, non-NaN value as true.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

/// <summary>
/// Mathematical expression evaluator, with support for variables, functions and real numbers
/// </summary>
internal sealed partial class Expression
{
    /// <summary>
    /// Scopes available to this expression; GetLocalFunctions puts the local table at index 0, in
    /// front of any tables added by callers.
    /// </summary>
    public List<FunctionTable> FunctionScopes = new List<FunctionTable>();
    /// <summary>
    /// Created lazily by GetLocalFunctions; it holds the parameter closures that ParseSignature
    /// registers.
    /// </summary>
    FunctionTable localFunctions;
    /// <summary>
    /// Set only by ParseSignature together with parameterNames; both stay null until then, which
    /// Evaluate and GetParameterCount use to tell a plain expression from a function.
    /// </summary>
    string functionName;
    List<string> parameterNames;
    /// <summary>
    /// Argument array of the Evaluate call in progress and null outside it, so the parameter
    /// closures only have values to read while Evaluate runs.
    /// </summary>
    double[] currentArguments;
    string text;
    /// <summary>
    /// Set for the duration of Compute so that a re-entrant call on the same instance throws
    /// instead of overlapping the first call, which would share currentArguments with it.
    /// </summary>
    bool isEvaluating;

    /// <summary>
    /// Tree produced by Parse; on the first Compute it is replaced by its simplified form.
    /// </summary>
    Node root;
    /// <summary>
    /// False after each successful Parse. Optimize sets it, so Simplify, which rewrites nodes in
    /// place, runs at most once per tree.
    /// </summary>
    bool isOptimized;
    /// <summary>
    /// Non-null only while Parse is running; every Parse* method reads its tokens from it.
    /// </summary>
    Lexer lexer;

    /// <summary>
    /// Shared by all instances and filled on the first call to GetBuiltinFunctions.
    /// </summary>
    private static FunctionTable builtinFunctions;

    public Expression(double value)
    {
        // A constant needs no simplification, so the tree is marked optimized at once.
        root = new ConstantNode(value);
        isOptimized = true;

        // The text comes from formatting the value with a format string from ResourceStrings.byg,
        // not from parsing.
        text = value.ToString(ResourceStrings.byg(-1339226426));
    }

    public Expression(string exprString)
    {
        // For null, empty or whitespace text no parse happens, so root and text stay unset.
        if (!string.IsNullOrWhiteSpace(exprString))
        {
            this.Parse(exprString);
        }
    }

    /// <summary>
    /// Gets the text of the expression that was used to create this instance
    /// </summary>
    /// <returns>Text of the expression</returns>
    public string GetText()
    {
        // Returns the string last passed to Parse, or the formatted number for the numeric
        // constructor; it is null when the string constructor received blank text.
        return text;
    }

    /// <summary>Gets or creates the local function table of this expression</summary>
    public FunctionTable GetLocalFunctions()
    {
        // Created on first request only; inserting it at index 0 places it before every other
        // scope. Repeated calls return the same table and do not insert it a second time.
        if (localFunctions == null)
        {
            localFunctions = new FunctionTable();
            FunctionScopes.Insert(0, localFunctions);
        }
        return localFunctions;
    }

    /// <summary>Optimises the expression, if possible</summary>
    public void Optimize()
    {
        if (!isOptimized)
        {
            // Simplify may return a different node (for example a ConstantNode for "2*3"), so its
            // result replaces root.
            root = root.Simplify(this);
            isOptimized = true;
        }
    }

    /// <summary>Converts this instance to its text representation</summary>
    /// <param name="output">Output stream</param>
    public void WriteTo(TextWriter output)
    {
        // A fixed prefix from ResourceStrings.byg is written before the tree's own text.
        output.Write(ResourceStrings.byg(-1339227782));
        root.WriteTo(output);
    }

    /// <summary>Converts this instance to its text representation</summary>
    /// <returns>Text representation of the expression</returns>
    public override string ToString()
    {
        // Collects the WriteTo output in memory, so this shows the tree as it currently is. After
        // Compute that is the simplified form, not the text GetText returns.
        StringWriter output = new StringWriter();
        this.WriteTo(output);
        return output.ToString();
    }

    /// <summary>Evaluates the expression based on the current variables</summary>
    /// <returns>Result of evaluating the expression</returns>
    public double Compute()
    {
        // The first Compute after a parse pays for simplification; later calls go straight to
        // evaluation.
        if (!isOptimized)
        {
            Optimize();
        }
        // Guards against recursion on this instance, for example when functions called during
        // evaluation end up calling Compute on the same object.
        if (isEvaluating)
        {
            throw new InvalidOperationException(ResourceStrings.byg(-1339226399));
        }
        try
        {
            isEvaluating = true;
            return root.Evaluate(this);
        }
        finally
        {
            // Cleared in finally so that an exception thrown by a node still leaves the instance
            // usable for later calls.
            isEvaluating = false;
        }
    }

    /// <summary>
    /// Replaces any earlier tree. The grammar is entered at ParseExpression, and Expect(EOF)
    /// afterwards rejects trailing input: "1 2" parses the literal 1, then finds a Literal where
    /// EOF is required and throws InvalidDataException.
    /// </summary>
    public void Parse(string exprString)
    {
        // text is stored before parsing, so it reflects the last string passed in even when
        // parsing then throws.
        text = exprString;

        using (StringReader sr = new StringReader(exprString))
        {
            try
            {
                // The Lexer constructor already reads the first token, so ParseExpression can
                // inspect CurrentToken immediately.
                lexer = new Lexer(sr);
                root = this.ParseExpression();
                lexer.Expect(Token.EOF);
                // Set only after a complete parse, which forces the new tree through Optimize on
                // the next Compute.
                isOptimized = false;
            }
            finally
            {
                // Dropping the lexer in finally releases the reader whether parsing succeeded or
                // threw.
                lexer = null;
            }
        }
    }

    /// <summary>Creates a function that can be called later using Evaluate()</summary>
    public void ParseSignature(string v)
    {
        // Accepts "name", "name()" or "name(a, b, ...)" with identifier parameters. It uses its
        // own local lexer rather than the lexer field, so it does not touch Parse's state.
        Lexer t = new Lexer(new StringReader(v));
        // Expect only checks the token; the explicit Advance below then moves past the name.
        t.Expect(Token.Identifier);
        functionName = t.CurrentText;
        parameterNames = new List<string>();
        t.Advance();
        if (t.TryConsume(Token.OpenRound))
        {
            if (!t.TryConsume(Token.CloseRound))
            {
                do
                {
                    t.Expect(Token.Identifier);
                    parameterNames.Add(t.CurrentText);
                    t.Advance();
                }
                while (t.TryConsume(Token.Comma));
                // Throws unless the parameter list ends with ")". For example, "f(a b" fails here
                // because b follows a without a comma.
                t.Consume(Token.CloseRound);
            }
        }
        // Anything after the signature, such as "f(a) + 1", is rejected.
        t.Expect(Token.EOF);
        for (int i = 0; i < parameterNames.Count; i++)
        {
            // A for-loop variable is one variable shared across iterations, so each lambda
            // captures its own copy c. Capturing i would make every parameter read index Count
            // once the loop ends. For "f(x, y)", x reads currentArguments[0] and y reads
            // currentArguments[1].
            int c = i;
            // Each closure reads currentArguments at call time, so it returns the value supplied
            // to the Evaluate call in progress.
            GetLocalFunctions().bbx(parameterNames[c], () => currentArguments[c]);
        }
    }

    /// <summary>Gets the name of the function declared for the expression</summary>
    /// <returns>Function name or null if there is no function declaration</returns>
    public string GetExpressionName()
    {
        return functionName;
    }

    /// <summary>Gets the number of arguments that the function version of the expression accepts</summary>
    /// <returns>Number of arguments, or zero</returns>
    public int GetParameterCount()
    {
        // A plain expression with no signature reports zero.
        if (parameterNames != null)
        {
            return parameterNames.Count;
        }
        return 0;
    }

    /// <summary>Evaluates the function expression based on the given arguments</summary>
    /// <param name="args">Arguments sent to the function</param>
    /// <returns>Result of evaluating the expression</returns>
    public double Evaluate(double[] args)
    {
        // An expression without a signature accepts only a null or empty argument array, and is
        // then computed directly.
        if (parameterNames == null)
        {
            if (args == null || args.Length == 0)
            {
                return Compute();
            }
        }
        // The count must match the signature exactly. For "f(a, b)", Evaluate(new double[] {1})
        // throws ArgumentException carrying the name, the expected count 2 and the given count 1.
        if (args.Length != parameterNames.Count)
        {
            throw new ArgumentException(string.Format(ResourceStrings.byg(-1339227796), functionName, parameterNames.Count, args.Length));
        }
        try
        {
            // Published before Compute so the parameter closures see these values, and reset in
            // finally so a later call never reads a stale array.
            currentArguments = args;
            return Compute();
        }
        finally
        {
            currentArguments = null;
        }
    }

    /// <summary>
    /// Lowest level of the grammar: a number, a parenthesised expression, or a name with an
    /// optional argument list. Any other token, such as ")" or EOF where a value is expected,
    /// throws InvalidDataException naming that token.
    /// </summary>
    private Node ParsePrimary()
    {
        Node v = null;
        switch (lexer.CurrentToken)
        {
            case Token.Literal: // literal
                // The value is read before Advance, because a following numeric token would
                // replace it.
                v = new ConstantNode(lexer.GetNumber());
                lexer.Advance();
                return v;
            case Token.OpenRound: // "(" Expression ")"
                lexer.Advance();
                // Parentheses restart at the top of the grammar, so "(a ? b : c)" may appear as
                // the operand of any operator.
                v = this.ParseExpression();
                lexer.Consume(Token.CloseRound);
                return v;
            case Token.Identifier:
                // The name is saved before Advance because Advance overwrites CurrentText.
                string name = lexer.CurrentText;
                lexer.Advance();
                List<Node> args = new List<Node>();
                // Without "(" the name is a reference with no arguments. "pi" and "pi()" both
                // become a FunctionCallNode with an empty array, so values and zero-argument
                // functions share one node type.
                if (lexer.TryConsume(Token.OpenRound))
                {
                    if (!lexer.TryConsume(Token.CloseRound))
                    {
                        do
                        {
                            // Each argument is a full expression; a comma is not an operator, so
                            // it ends an argument.
                            args.Add(this.ParseExpression());
                        }
                        while (lexer.TryConsume(Token.Comma));
                        lexer.Consume(Token.CloseRound);
                    }
                }
                return new FunctionCallNode(name, args.ToArray());
            default:
                throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339226617), lexer.CurrentToken.ToString()));
        }
    }

    /// <summary>
    /// Prefix "-" and "!" bind tighter than any binary operator and may repeat. "--x" nests two
    /// negations, and "-2*x" multiplies -2 by x.
    /// </summary>
    private Node ParseUnary()
    {
        switch (lexer.CurrentToken)
        {
            case Token.Subtract: // "-" Unary
                lexer.Advance();
                // Recursion lets prefixes stack, as in "-!x".
                Node tu = ParseUnary();
                // A negated literal is folded at parse time: "-3" becomes the constant -3, and
                // "--3" negates the same node twice, giving 3.
                if (tu is ConstantNode)
                {
                    ((ConstantNode)tu).Negate(); // This happens so often it's worth a special case
                    return tu;
                }
                // Anything else, for example "-x", is negated at evaluation time.
                return new UnaryNode(tu, new Func<double, double>(UnaryNode.Negate));
            case Token.LogicalNot: // "!" Unary
                lexer.Advance();
                return new UnaryNode(ParseUnary(), new Func<double, double>(UnaryNode.Not));
            default:
                return ParsePrimary();
        }
    }

    /// <summary>
    /// Collects a left-associative run of "*" and "/" into one ChainNode that applies them in
    /// source order. A single operand with no operator is returned unchanged, so plain values get
    /// no chain.
    /// </summary>
    private Node ParseMultiplicative()
    {
        Node v = ParseUnary();

        ChainNode add = null;
        while (true)
        {
            Func<double, double, double> op = null;
            switch (lexer.CurrentToken)
            {
                case Token.Multiply: // "*"
                    op = new Func<double, double, double>(Multiply2);
                    break;
                case Token.Divide: // "/"
                    op = new Func<double, double, double>(Divide2);
                    break;
            }
            if (op == null)
            {
                break;
            }
            // The chain is created on the first operator. Its start value 1, combined with the
            // first operand by Multiply2, leaves that operand unchanged, which lets Simplify fold
            // constants from the start. For example, "2*x/4" becomes the terms (2,*), (x,*),
            // (4,/).
            if (add == null)
            {
                add = new ChainNode(1.0);
                add.AddTerm(v, new Func<double, double, double>(Multiply2));
                v = add;
            }
            lexer.Advance();
            // The right operand is parsed at the unary level, so "a*-b" is valid.
            add.AddTerm(ParseUnary(), op);
        }

        return v;
    }

    /// <summary>
    /// Same scheme as ParseMultiplicative for "+" and "-", with start value 0 and Add2 as the
    /// identity step. The operands are multiplicative, so "a+b*c" groups b*c first.
    /// </summary>
    private Node ParseAdditive()
    {
        Node v = ParseMultiplicative();

        ChainNode add = null;
        while (true)
        {
            Func<double, double, double> op = null;
            switch (lexer.CurrentToken)
            {
                case Token.Add: // "+"
                    op = new Func<double, double, double>(Add2);
                    break;
                case Token.Subtract: // "-"
                    op = new Func<double, double, double>(Subtract2);
                    break;
            }
            if (op == null)
            {
                break;
            }
            if (add == null)
            {
                add = new ChainNode(0.0);
                add.AddTerm(v, new Func<double, double, double>(Add2));
                v = add;
            }
            lexer.Advance();
            add.AddTerm(ParseMultiplicative(), op);
        }

        return v;
    }

    /// <summary>
    /// Allows at most one comparison, which does not chain. For "a &lt; b &lt; c" the second "&lt;"
    /// is left unread, nothing above consumes it, and Parse then fails at Expect(EOF). Parentheses
    /// are needed to compare the result of a comparison.
    /// </summary>
    private Node ParseComparison()
    {
        Node v = ParseAdditive();
        switch (lexer.CurrentToken)
        {
            case Token.CompareEQ: // "=="
                lexer.Advance();
                // Each comparison delegate yields 1 or 0, so the result can feed arithmetic, as in
                // "(a > b) * 10".
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(Equal));
            case Token.CompareNE: // "!="
                lexer.Advance();
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(NotEqual));
            case Token.CompareGT: // ">"
                lexer.Advance();
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(GreaterThan));
            case Token.CompareGE: // ">="
                lexer.Advance();
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(GreaterOrEqual));
            case Token.CompareLT: // "<"
                lexer.Advance();
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(LessThan));
            case Token.CompareLE: // "<="
                lexer.Advance();
                return new ComparisonNode(v, ParseAdditive(), new Func<double, double, double>(LessOrEqual));
        }
        return v;
    }

    /// <summary>
    /// "&amp;&amp;" and "||" share one precedence level and associate to the left: "a || b
    /// &amp;&amp; c" parses as (a || b) &amp;&amp; c. Each operand is a comparison.
    /// </summary>
    private Node ParseLogical()
    {
        Node v = ParseComparison();

        while (true)
        {
            switch (lexer.CurrentToken)
            {
                case Token.LogicalAnd:
                    lexer.Advance();
                    v = new AndNode(v, ParseComparison());
                    break;
                case Token.LogicalOr:
                    lexer.Advance();
                    v = new OrNode(v, ParseComparison());
                    break;
                default:
                    return v;
            }
        }
    }

    /// <summary>
    /// Lowest precedence level. Both branches recurse into ParseTernary, so "a ? b : c ? d : e"
    /// nests to the right as a ? b : (c ? d : e). A missing ":" throws in Consume.
    /// </summary>
    private Node ParseTernary()
    {
        Node input = ParseLogical();

        if (!lexer.TryConsume(Token.Ternary))
        {
            return input;
        }

        Node ifTrue = ParseTernary();
        lexer.Consume(Token.Colon);
        Node ifFalse = ParseTernary();

        return new ConditionalNode(input, ifTrue, ifFalse);
    }

    /// <summary>
    /// Single entry point for a full expression, used by Parse and for parenthesised
    /// sub-expressions and function arguments.
    /// </summary>
    private Node ParseExpression()
    {
        return ParseTernary();
    }

    /// <summary>Static functions used for default expression evaluation</summary>
    #region functions
    public static double Add2(double a, double b)
    {
        return a + b;
    }

    public static double Subtract2(double a, double b)
    {
        return a - b;
    }

    public static double Multiply2(double a, double b)
    {
        return a * b;
    }

    public static double Divide2(double a, double b)
    {
        // This is IEEE floating-point division, so dividing by zero yields an infinity or NaN
        // instead of throwing.
        return a / b;
    }

    public static double Equal(double a, double b)
    {
        // The comparisons return 1 for true and 0 for false. With a NaN operand, every comparison
        // except NotEqual yields 0.
        return a == b ? 1d : 0d;
    }

    public static double NotEqual(double a, double b)
    {
        return a == b ? 0d : 1d;
    }

    public static double GreaterThan(double a, double b)
    {
        return a > b ? 1d : 0d;
    }

    public static double GreaterOrEqual(double a, double b)
    {
        return a >= b ? 1d : 0d;
    }

    public static double LessThan(double a, double b)
    {
        return a < b ? 1d : 0d;
    }

    public static double LessOrEqual(double a, double b)
    {
        return a <= b ? 1d : 0d;
    }

    private static bool IsTrue(double b)
    {
        // NaN counts as false, so it fails "&&" and selects the false branch of "?:". Any other
        // nonzero value counts as true, for example -0.5. Both 0 and -0 are false.
        return b != 0d && !double.IsNaN(b);
    }
    #endregion functions

    /// <summary>
    /// Returns a table of built-in functions and constants, created on first use
    /// </summary>
    /// <returns></returns>
    public static FunctionTable GetBuiltinFunctions()
    {
        // Built on the first call and cached in a static field; later calls return the same
        // instance.
        if (builtinFunctions == null)
        {
            builtinFunctions = new FunctionTable();
            builtinFunctions.bbx(true);
            //.Net Math functions
            builtinFunctions.bbx(ResourceStrings.byg(-1339227448), new Func<double, double>(Math.Abs));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227406), new Func<double, double>(Math.Acos));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227393), new Func<double, double>(Math.Asin));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227416), new Func<double, double>(Math.Atan));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227627), new Func<double, double, double>(Math.Atan2));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227647), new Func<double, double>(Math.Ceiling));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227633), new Func<double, double>(Math.Cos));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227591), new Func<double, double>(Math.Cosh));
            // Delegates bound to DelegateCache.Instance are created on first use and stored in
            // static fields through "??", so each is built only once.
            builtinFunctions.bbx(ResourceStrings.byg(-1339227614), DelegateCache.NoArgDelegate1 ?? (DelegateCache.NoArgDelegate1 = new Func<double>(DelegateCache.Instance.azu)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227606), new Func<double, double>(Math.Exp));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227564), new Func<double, double>(Math.Floor));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227584), DelegateCache.UnaryDelegate1 ?? (DelegateCache.UnaryDelegate1 = new Func<double, double>(DelegateCache.Instance.azu)));
            // This name is registered twice, once with a one-argument delegate and once with a
            // two-argument delegate. Two of the names registered further down get the same
            // pairing.
            builtinFunctions.bbx(ResourceStrings.byg(-1339227584), DelegateCache.BinaryDelegate1 ?? (DelegateCache.BinaryDelegate1 = new Func<double, double, double>(DelegateCache.Instance.azu)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227574), new Func<double, double>(Math.Log10));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227530), new Func<double, double, double>(Math.Min));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227552), new Func<double, double, double>(Math.Max));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227542), DelegateCache.NoArgDelegate2 ?? (DelegateCache.NoArgDelegate2 = new Func<double>(DelegateCache.Instance.azv)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227243), new Func<double, double, double>(Math.Pow));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227233), new Func<double, double>(Math.Round));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227253), DelegateCache.UnaryDelegate2 ?? (DelegateCache.UnaryDelegate2 = new Func<double, double>(DelegateCache.Instance.azv)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227212), new Func<double, double>(Math.Sin));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227202), new Func<double, double>(Math.Sinh));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227221), new Func<double, double>(Math.Sqrt));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227180), new Func<double, double>(Math.Tan));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227170), new Func<double, double>(Math.Tanh));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227189), new Func<double, double>(Math.Truncate));
            //Extra functions
            builtinFunctions.bbx(ResourceStrings.byg(-1339227144), DelegateCache.UnaryDelegate3 ?? (DelegateCache.UnaryDelegate3 = new Func<double, double>(DelegateCache.Instance.azw)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227164), DelegateCache.UnaryDelegate4 ?? (DelegateCache.UnaryDelegate4 = new Func<double, double>(DelegateCache.Instance.azx)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227369), DelegateCache.UnaryDelegate5 ?? (DelegateCache.UnaryDelegate5 = new Func<double, double>(DelegateCache.Instance.azy)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227388), DelegateCache.NoArgDelegate3 ?? (DelegateCache.NoArgDelegate3 = new Func<double>(DelegateCache.Instance.azw)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227378), DelegateCache.NoArgDelegate4 ?? (DelegateCache.NoArgDelegate4 = new Func<double>(DelegateCache.Instance.azx)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227332), DelegateCache.NoArgDelegate5 ?? (DelegateCache.NoArgDelegate5 = new Func<double>(DelegateCache.Instance.azy)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227348), DelegateCache.NoArgDelegate6 ?? (DelegateCache.NoArgDelegate6 = new Func<double>(DelegateCache.Instance.azz)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227300), DelegateCache.NoArgDelegate7 ?? (DelegateCache.NoArgDelegate7 = new Func<double>(DelegateCache.Instance.baa)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227279), DelegateCache.NoArgDelegate8 ?? (DelegateCache.NoArgDelegate8 = new Func<double>(DelegateCache.Instance.bab)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227266), DelegateCache.NoArgDelegate9 ?? (DelegateCache.NoArgDelegate9 = new Func<double>(DelegateCache.Instance.bac)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227281), DelegateCache.UnaryDelegate6 ?? (DelegateCache.UnaryDelegate6 = new Func<double, double>(DelegateCache.Instance.azz)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339227281), DelegateCache.BinaryDelegate2 ?? (DelegateCache.BinaryDelegate2 = new Func<double, double, double>(DelegateCache.Instance.azv)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339220840), DelegateCache.UnaryDelegate7 ?? (DelegateCache.UnaryDelegate7 = new Func<double, double>(DelegateCache.Instance.baa)));
            builtinFunctions.bbx(ResourceStrings.byg(-1339220840), DelegateCache.BinaryDelegate3 ?? (DelegateCache.BinaryDelegate3 = new Func<double, double, double>(DelegateCache.Instance.azw)));
        }
        return builtinFunctions;
    }

    /// <summary>
    /// Registers a conversion from an object to an expression
    /// </summary>
    public static void RegisterConverter()
    {
        // Passes an object-to-Expression delegate, cached in DelegateCache in the same way as the
        // built-ins, to Helpers.bqj with Expression as the type argument.
        Helpers.bqj<Expression>(DelegateCache.ObjectToExpressionDelegate ?? (DelegateCache.ObjectToExpressionDelegate = new Func<object, Expression>(DelegateCache.Instance.azu)));
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Single shared instance whose methods back the cached delegates. Each static field holds
        /// a delegate created lazily in GetBuiltinFunctions or RegisterConverter and reused
        /// afterwards.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();
        public static Func<double> NoArgDelegate1;
        public static Func<double, double> UnaryDelegate1;
        public static Func<double, double, double> BinaryDelegate1;
        public static Func<double> NoArgDelegate2;
        public static Func<double, double> UnaryDelegate2;
        public static Func<double, double> UnaryDelegate3;
        public static Func<double, double> UnaryDelegate4;
        public static Func<double, double> UnaryDelegate5;
        public static Func<double> NoArgDelegate3;
        public static Func<double> NoArgDelegate4;
        public static Func<double> NoArgDelegate5;
        public static Func<double> NoArgDelegate6;
        public static Func<double> NoArgDelegate7;
        public static Func<double> NoArgDelegate8;
        public static Func<double> NoArgDelegate9;
        public static Func<double, double> UnaryDelegate6;
        public static Func<double, double, double> BinaryDelegate2;
        public static Func<double, double> UnaryDelegate7;
        public static Func<double, double, double> BinaryDelegate3;
        public static Func<object, Expression> ObjectToExpressionDelegate;
    }
    /// <summary>Position in a parse stream</summary>
    public struct TextPosition
    {
        public int Line;
        public int Column;

        public override string ToString()
        {
            return string.Format(ResourceStrings.byg(-1339228142), Line + 1, Column + 1);
        }
    }

    /// <summary>
    /// Holds a left-to-right run of binary operations at one precedence level. Evaluate starts from
    /// the first term's operand and applies each later term's operator in order. The first term's
    /// own operator is never applied, which is why Simplify must keep that term equivalent to its
    /// bare operand.
    /// </summary>
    private sealed class ChainNode : Node
    {
        /// <summary>
        /// Identity of the chain: 0 for additive chains, 1 for multiplicative ones. Simplify folds
        /// constants into a running value that starts here.
        /// </summary>
        private double initialValue;
        private List<Term> terms;

        public ChainNode(double v)
        {
            terms = new List<Term>();
            initialValue = v;
        }

        public void AddTerm(Node op, Func<double, double, double> func)
        {
            terms.Add(new Term
            {
                Operand = op,
                Operator = func
            });
        }

        public override Node Simplify(Expression c)
        {
            // Constant operands are folded into d in order and removed, leaving only the
            // non-constant terms. For "a - 2 + 3", d starts at 0 with terms (a,+), (2,-), (3,+).
            // Folding gives d = -2 and then 1, leaving (a,+); a constant 1 is then inserted in
            // front, so the chain evaluates 1 + a.
            double d = initialValue;
            Term first = terms[0];
            for (int i = 0; i < terms.Count; i++)
            {
                // Operands are simplified first, so a nested sub-tree that reduces to a constant,
                // such as "(2*3)", folds into this chain.
                terms[i].Operand = terms[i].Operand.Simplify(c);
                double? n = terms[i].Operand.GetConstantValue();
                if (n.HasValue)
                {
                    d = terms[i].Operator(d, n.Value);
                    // Removing a term shifts the next one into slot i, so i is stepped back to
                    // revisit that slot.
                    terms.RemoveAt(i);
                    i--;
                }
            }
            // Every operand was constant, so the whole chain collapses to one value; "2*3/4" gives
            // 1.5.
            if (terms.Count == 0)
            {
                return new ConstantNode(d);
            }
            // Applies only when d is 0 and the first remaining term uses Multiply2, so "x * 0"
            // returns 0. A chain whose first remaining term is a division, as in "0 / x", keeps
            // its form and is evaluated normally.
            if (d == 0.0 && terms[0].Operator == new Func<double, double, double>(Expression.Multiply2))
            {
                // Special case: anything times zero is zero
                // This isn't technically true if the operation uses NaN or has side-effects, but they're edge cases
                return new ConstantNode(0d);
            }
            // A constant term is needed in front when folding changed the value, or when the
            // original first term was removed. The second case matters even if d is unchanged. "0
            // - a" folds 0 into d = 0 and leaves (a,-) first; without the inserted 0, Evaluate
            // would skip that leading minus and return a instead of -a.
            if (d != initialValue || terms[0] != first)
            {
                // The inserted term needs no Operator because Evaluate and WriteTo never use the
                // operator of the first term.
                terms.Insert(0, new Term
                {
                    Operand = new ConstantNode(d)
                });
            }
            // Reached with one term only when nothing was inserted. That lone term is then the
            // original first term, whose operator is the identity step, so its operand can replace
            // the chain.
            if (terms.Count == 1)
            {
                return terms[0].Operand;
            }
            return this;
        }

        public override double Evaluate(Expression c)
        {
            // Starts from the first operand directly rather than from initialValue. This relies on
            // the first term being either the identity-combined original or a folded constant.
            double d = terms[0].Operand.Evaluate(c);
            for (int i = 1; i < terms.Count; i++)
            {
                d = terms[i].Operator(d, terms[i].Operand.Evaluate(c));
            }
            return d;
        }

        public override void WriteTo(TextWriter w)
        {
            w.Write(ResourceStrings.byg(-1339226283));
            for (int i = 0; i < terms.Count; i++)
            {
                if (i != 0)
                {
                    // Operator symbols are written only between operands, using the format string
                    // from ResourceStrings.byg.
                    w.Write(ResourceStrings.byg(-1339226276), GetOperatorSymbol(terms[i].Operator));
                }
                terms[i].Operand.WriteTo(w);
            }
            w.Write(ResourceStrings.byg(-1339226296));
        }

        /// <summary>
        /// Matches by delegate equality: two delegates for the same static method compare equal
        /// even when created separately, so fresh instances can be compared against a stored
        /// Operator. An unrecognised delegate gets a fallback symbol.
        /// </summary>
        public static string GetOperatorSymbol(Func<double, double, double> func)
        {
            if (func == new Func<double, double, double>(Expression.Add2))
            {
                return ResourceStrings.byg(-1339227880);
            }
            if (func == new Func<double, double, double>(Expression.Subtract2))
            {
                return ResourceStrings.byg(-1339226449);
            }
            if (func == new Func<double, double, double>(Expression.Multiply2))
            {
                return ResourceStrings.byg(-1339224557);
            }
            if (func == new Func<double, double, double>(Expression.Divide2))
            {
                return ResourceStrings.byg(-1339227904);
            }
            if (func == new Func<double, double, double>(Expression.Equal))
            {
                return ResourceStrings.byg(-1339227896);
            }
            if (func == new Func<double, double, double>(Expression.NotEqual))
            {
                return ResourceStrings.byg(-1339227853);
            }
            if (func == new Func<double, double, double>(Expression.LessThan))
            {
                return ResourceStrings.byg(-1339227846);
            }
            if (func == new Func<double, double, double>(Expression.LessOrEqual))
            {
                return ResourceStrings.byg(-1339227870);
            }
            if (func == new Func<double, double, double>(Expression.GreaterThan))
            {
                return ResourceStrings.byg(-1339227859);
            }
            if (func == new Func<double, double, double>(Expression.GreaterOrEqual))
            {
                return ResourceStrings.byg(-1339227819);
            }
            return ResourceStrings.byg(-1339227812);
        }

        /// <summary>
        /// An operand paired with the operator that combines it into the running value. Simplify
        /// replaces Operand in place and may insert a front term whose Operator is null.
        /// </summary>
        internal sealed class Term
        {
            public Node Operand;
            public Func<double, double, double> Operator;
        }
    }

    /// <summary>
    /// Leaf that holds a fixed number. GetConstantValue reports that number, which the Simplify
    /// methods shown here use to fold.
    /// </summary>
    private sealed class ConstantNode : Node
    {
        private double value;

        public ConstantNode(double v)
        {
            value = v;
        }

        public override double Evaluate(Expression c)
        {
            return value;
        }

        public override Node Simplify(Expression c)
        {
            return this;
        }

        public override void WriteTo(TextWriter w)
        {
            // The invariant culture keeps the decimal separator a period whatever the current
            // culture is.
            w.Write(string.Format(CultureInfo.InvariantCulture, ResourceStrings.byg(-1339228112), value));
        }

        public override double? GetConstantValue()
        {
            return value;
        }

        /// <summary>
        /// Mutates the node in place; ParseUnary calls it only on a node it has just parsed.
        /// </summary>
        public void Negate()
        {
            value = -value;
        }
    }

    private abstract partial class Node
    {
        /// <summary>
        /// Evaluate computes the value for the owning expression, Simplify returns the node that
        /// should replace this one (possibly itself), and WriteTo prints a parenthesised form.
        /// </summary>
        public abstract double Evaluate(Expression context);

        public abstract Node Simplify(Expression context);

        public abstract void WriteTo(TextWriter writer);
    }

    /// <summary>
    /// Logical conjunction that yields 1 or 0.
    /// </summary>
    private sealed class AndNode : Node
    {
        private Node left;
        private Node right;

        public AndNode(Node a, Node b)
        {
            left = a;
            right = b;
        }

        public override double Evaluate(Expression c)
        {
            // C# "&&" short-circuits, so the right side is not evaluated when the left is false,
            // and any function calls on the right are skipped.
            return Expression.IsTrue(left.Evaluate(c)) && Expression.IsTrue(right.Evaluate(c)) ? 1 : 0;
        }

        public override Node Simplify(Expression c)
        {
            left = left.Simplify(c);
            right = right.Simplify(c);
            double? n1 = left.GetConstantValue();
            double? n2 = right.GetConstantValue();

            // A constant false on either side decides the result even when the other side is not
            // constant. For example, "0 && f(x)" becomes 0, and f is never called.
            if (n1.HasValue && !Expression.IsTrue(n1.Value))
            {
                return new ConstantNode(0d);
            }
            if (n2.HasValue && !Expression.IsTrue(n2.Value))
            {
                return new ConstantNode(0d);
            }
            // One constant true side alone cannot drop the node, because returning the other
            // operand would yield its raw value (say 5) instead of 1.
            if (n1.HasValue && n2.HasValue && Expression.IsTrue(n1.Value) && Expression.IsTrue(n2.Value))
            {
                return new ConstantNode(1d);
            }

            return this;
        }

        public override void WriteTo(TextWriter w)
        {
            w.Write(ResourceStrings.byg(-1339226283));
            left.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339228100));
            right.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339226296));
        }
    }

    ///<summary>User-defined call-back function</summary>
    public sealed class FunctionEntry
    {
        /// <summary>Name of the function to be called</summary>
        public string Name;
        /// <summary>Exact number of arguments that will be supplied</summary>
        public int ArgumentCount;
        /// <summary>Function that is called</summary>
        public Func<double[], double> Implementation;
        public Expression Owner;

        /// <summary>Create an empty call-back function object</summary>
        public FunctionEntry()
        {
        }
    }

    /// <summary>
    /// Ternary choice; only the selected branch is evaluated.
    /// </summary>
    private sealed class ConditionalNode : Node
    {
        private Node condition;
        private Node whenTrue;
        private Node whenFalse;

        public ConditionalNode(Node input, Node ifTrue, Node ifFalse)
        {
            condition = input;
            whenTrue = ifTrue;
            whenFalse = ifFalse;
        }

        public override double Evaluate(Expression c)
        {
            double q = condition.Evaluate(c);
            if (Expression.IsTrue(q))
            {
                return whenTrue.Evaluate(c);
            }

            return whenFalse.Evaluate(c);
        }

        public override Node Simplify(Expression c)
        {
            condition = condition.Simplify(c);
            whenTrue = whenTrue.Simplify(c);
            whenFalse = whenFalse.Simplify(c);

            // A constant condition picks a branch at simplification time, so "1 ? a : b"
            // simplifies to a. The branch node is returned as is, without conversion to 1 or 0.
            double? n = condition.GetConstantValue();
            if (n.HasValue)
            {
                if (Expression.IsTrue(n.Value))
                {
                    return whenTrue;
                }
                else
                {
                    return whenFalse;
                }
            }

            return this;
        }

        public override void WriteTo(TextWriter w)
        {
            w.Write(ResourceStrings.byg(-1339226283));
            condition.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339228078));
            whenTrue.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339228068));
            whenFalse.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339226296));
        }
    }

    private sealed partial class ComparisonNode : Node
    {
        private Node left;
        private Node right;
        /// <summary>
        /// Set by ParseComparison to one of Equal, NotEqual, GreaterThan, GreaterOrEqual, LessThan
        /// or LessOrEqual.
        /// </summary>
        private Func<double, double, double> comparison;

        public ComparisonNode(Node a, Node b, Func<double, double, double> o)
        {
            left = a;
            right = b;
            comparison = o;
        }
    }

    /// <summary>
    /// Logical disjunction that yields 1 or 0.
    /// </summary>
    private sealed class OrNode : Node
    {
        private Node left;
        private Node right;

        public OrNode(Node a, Node b)
        {
            left = a;
            right = b;
        }

        public override double Evaluate(Expression c)
        {
            // Short-circuits: once the left side is true, the right side is not evaluated.
            return Expression.IsTrue(left.Evaluate(c)) || Expression.IsTrue(right.Evaluate(c)) ? 1 : 0;
        }

        public override Node Simplify(Expression c)
        {
            left = left.Simplify(c);
            right = right.Simplify(c);
            double? n1 = left.GetConstantValue();
            double? n2 = right.GetConstantValue();

            // A constant true on either side fixes the result at 1, even when the other side is
            // not constant.
            if (n1.HasValue && Expression.IsTrue(n1.Value))
            {
                return new ConstantNode(1d);
            }
            if (n2.HasValue && Expression.IsTrue(n2.Value))
            {
                return new ConstantNode(1d);
            }
            // With only one side constant and false, the node stays, since returning the other
            // operand would give its raw value rather than 1 or 0.
            if (n1.HasValue && n2.HasValue && !Expression.IsTrue(n1.Value) && !Expression.IsTrue(n2.Value))
            {
                return new ConstantNode(0d);
            }

            return this;
        }

        public override void WriteTo(TextWriter w)
        {
            w.Write(ResourceStrings.byg(-1339226283));
            left.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339228119));
            right.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339226296));
        }
    }

    private sealed partial class FunctionCallNode : Node
    {
        private string name;
        private Node[] arguments;
        /// <summary>
        /// Allocated once, with one slot per argument node.
        /// </summary>
        private double[] argumentValues;
        private FunctionEntry function;

        public FunctionCallNode(string name, Node[] args)
        {
            // A null argument list is treated like an empty one, so arguments and argumentValues
            // are never null.
            if (args == null)
            {
                args = new Node[0];
            }
            this.name = name;
            arguments = args;
            argumentValues = new double[args.Length];
        }
    }

    ///<summary>Tokeniser for infix notation text</summary>
    public sealed class Lexer
    {
        /// <summary>
        /// State of the token most recently read by Advance. CurrentText is set only for
        /// identifiers and numbers; other tokens leave it unchanged.
        /// </summary>
        public Token CurrentToken;
        public TextPosition TokenPosition;
        public string CurrentText;

        private TextReader reader;

        /// <summary>
        /// Read window into buffer. A bufferLength of zero after a read marks the end of input.
        /// </summary>
        private int bufferPosition;
        private int bufferLength;

        private char[] buffer = new char[4096];

        private System.Text.StringBuilder builder = new System.Text.StringBuilder();

        /// <summary>
        /// Position of the character in current; it is copied into TokenPosition when a token
        /// starts.
        /// </summary>
        private TextPosition position;
        /// <summary>
        /// One-character lookahead, where '\0' stands for end of input.
        /// </summary>
        private char current;
        private double number;

        /// <summary>
        /// Primes the buffer, the lookahead character and the first token, so CurrentToken is valid
        /// straight after construction.
        /// </summary>
        public Lexer(TextReader stream)
        {
            reader = stream;
            FillBuffer();
            NextChar();
            Advance();
        }

        public double GetNumber()
        {
            if (CurrentToken != Token.Literal)
            {
                throw new InvalidOperationException(ResourceStrings.byg(-1339226700));
            }
            return number;
        }

        private void FillBuffer()
        {
            // Reads up to 4096 characters; a return of 0 means the reader is exhausted.
            bufferLength = reader.Read(buffer, 0, buffer.Length);
            bufferPosition = 0;
        }

        public char NextChar()
        {
            // Once a read has returned nothing, bufferLength stays 0 and no further reads are
            // attempted, so every later call returns '\0'.
            if (bufferPosition >= bufferLength)
            {
                if (bufferLength > 0)
                {
                    FillBuffer();
                }
                if (bufferLength == 0)
                {
                    current = (char)0;
                    return current;
                }
            }
            // Column counts the characters consumed on the current line; Advance resets it at each
            // line break.
            position.Column++;
            return current = buffer[bufferPosition++];
        }

        /// <summary>Skips whitespace and comments and reads the next token</summary>
        public void Advance()
        {
            // Loops over whitespace, line breaks and comments, then recognises one token and
            // returns. A '\0' inside the text itself also ends the input as EOF.
            while (true)
            {
                // A CR LF or LF CR pair counts as one line break, and so does a lone CR or LF.
                if (current == '\r')
                {
                    if (NextChar() == '\n')
                    {
                        NextChar();
                    }
                    position.Line += 1;
                    position.Column = 0;
                    continue;
                }
                if (current == '\n')
                {
                    if (NextChar() == '\r')
                    {
                        NextChar();
                    }
                    position.Line += 1;
                    position.Column = 0;
                    continue;
                }
                if (current == ' ')
                {
                    NextChar();
                    continue;
                }
                if (current == '\t')
                {
                    NextChar();
                    continue;
                }
                // The position is taken after skipping whitespace, so it points at the token's
                // first character.
                TokenPosition = position;

                switch (current)
                {
                    case '/':
                        NextChar();
                        switch (current)
                        {
                            case '*':
                                bool complete = false;
                                NextChar();
                                while (!complete && current != 0)
                                {
                                    if (current == '*')
                                    {
                                        NextChar();
                                        if (current == '/')
                                        {
                                            complete = true;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    NextChar();
                                }
                                break;
                            case '/':
                                NextChar();
                                // A line comment runs to the next line break, which the outer loop
                                // then counts.
                                while (current != 0 && current != '\r' && current != '\n')
                                {
                                    NextChar();
                                }
                                break;
                            default:
                                CurrentToken = Token.Divide;
                                return;
                        }
                        // After a comment, the loop looks again for the real next token.
                        continue;
                    case '&':
                        NextChar();
                        // A single "&", "|" or "=" is not a token and throws; only the doubled
                        // forms are accepted.
                        if (current != '&')
                        {
                            throw new InvalidDataException(ResourceStrings.byg(-1339228090));
                        }
                        NextChar();
                        CurrentToken = Token.LogicalAnd;
                        return;
                    case '|':
                        NextChar();
                        if (current != '|')
                        {
                            throw new InvalidDataException(ResourceStrings.byg(-1339228050));
                        }
                        NextChar();
                        CurrentToken = Token.LogicalOr;
                        return;
                    case '=':
                        NextChar();
                        if (current != '=')
                        {
                            throw new InvalidDataException(ResourceStrings.byg(-1339227722));
                        }
                        NextChar();
                        CurrentToken = Token.CompareEQ;
                        return;
                    case '<':
                        NextChar();
                        // Two-character operators are told apart with one character of lookahead:
                        // "<=" from "<", ">=" from ">", and "!=" from "!".
                        if (current == '=')
                        {
                            NextChar();
                            CurrentToken = Token.CompareLE;
                        }
                        else
                        {
                            CurrentToken = Token.CompareLT;
                        }
                        return;
                    case '>':
                        NextChar();
                        if (current == '=')
                        {
                            NextChar();
                            CurrentToken = Token.CompareGE;
                        }
                        else
                        {
                            CurrentToken = Token.CompareGT;
                        }
                        return;
                    case '!':
                        NextChar();
                        if (current == '=')
                        {
                            NextChar();
                            CurrentToken = Token.CompareNE;
                        }
                        else
                        {
                            CurrentToken = Token.LogicalNot;
                        }
                        return;
                    case '(':
                        CurrentToken = Token.OpenRound;
                        NextChar();
                        return;
                    case ')':
                        CurrentToken = Token.CloseRound;
                        NextChar();
                        return;
                    case '?':
                        CurrentToken = Token.Ternary;
                        NextChar();
                        return;
                    case '+':
                        CurrentToken = Token.Add;
                        NextChar();
                        return;
                    // '-' always becomes Subtract here; ParseUnary is what turns a minus before a
                    // literal into a negative constant.
                    case '-':
                        CurrentToken = Token.Subtract;
                        NextChar();
                        return;
                    case '*':
                        CurrentToken = Token.Multiply;
                        NextChar();
                        return;
                    case ':':
                        CurrentToken = Token.Colon;
                        NextChar();
                        return;
                    case ',':
                        CurrentToken = Token.Comma;
                        NextChar();
                        return;
                    // current is not advanced at end of input, so repeated calls keep returning
                    // EOF.
                    case '\0':
                        CurrentToken = Token.EOF;
                        return;
                }

                // An identifier may start with a letter, "_" or "$" and continue with letters,
                // digits, "_" or "$", so "$rate_2" is one identifier.
                if (char.IsDigit(current) || current == '-')
                {
                    ReadNumber();
                }
                else if (char.IsLetter(current) || current == '_' || current == '$')
                {
                    // builder is shared with ReadNumber, so it is cleared before each use.
                    builder.Length = 0;
                    while (char.IsLetterOrDigit(current) || current == '_' || current == '$')
                    {
                        builder.Append(current);
                        NextChar();
                    }
                    CurrentText = builder.ToString();
                    // Two reserved words, compared case-sensitively, become the literals 1 and 0
                    // instead of identifiers; CurrentText keeps the word.
                    if (CurrentText == ResourceStrings.byg(-1339226659))
                    {
                        number = 1.0;
                        CurrentToken = Token.Literal;
                        return;
                    }
                    if (CurrentText == ResourceStrings.byg(-1339226682))
                    {
                        number = 0.0;
                        CurrentToken = Token.Literal;
                        return;
                    }
                    CurrentToken = Token.Identifier;
                }
                else
                {
                    // Any other character, such as "#" or "%", throws with that character in the
                    // message.
                    throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339227682), current));
                }
                break;
            }
        }

        /// <summary>
        /// Collects a literal into builder and converts it into number. Decimal integers are parsed
        /// as ulong, or as long when a leading minus was read. A "." or an exponent makes the
        /// literal a double, parsed with the invariant culture, and "0x" switches to hexadecimal.
        /// </summary>
        private void ReadNumber()
        {
            builder.Length = 0;
            bool negative = false;
            if (current == '-')
            {
                negative = true;
                builder.Append(current);
                NextChar();
            }
            bool hex = false;
            // A leading "0" is consumed here so that an "x" after it can switch to hex; without an
            // x, the 0 stays as the first digit.
            if (current == '0')
            {
                builder.Append(current);
                NextChar();
                if (current == 'x' || current == 'X')
                {
                    builder.Append(current);
                    NextChar();
                    hex = true;
                }
            }

            // The loop runs while done is true; done turns false at the first character that
            // cannot extend the literal.
            bool done = true;
            bool isDouble = false;
            while (done)
            {
                switch (current)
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
                        builder.Append(current);
                        NextChar();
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
                        // The letters a to d and f are digits only in hex. In a decimal number
                        // they end the literal and then trigger the letter check below.
                        if (!hex)
                        {
                            done = false;
                        }
                        else
                        {
                            builder.Append(current);
                            NextChar();
                        }
                        break;
                    case '.':
                        // A hex literal cannot have a fraction, so "." ends it.
                        if (hex)
                        {
                            done = false;
                        }
                        else
                        {
                            isDouble = true;
                            builder.Append(current);
                            NextChar();
                        }
                        break;
                    case 'e':
                    case 'E':
                        // In decimal, "e" starts an exponent with an optional sign, as in
                        // "1.5e-3"; in hex it is the digit 14.
                        if (!hex)
                        {
                            isDouble = true;
                            builder.Append(current);
                            NextChar();
                            if (current == '+' || current == '-')
                            {
                                builder.Append(current);
                                NextChar();
                            }
                        }
                        else
                        {
                            builder.Append(current);
                            NextChar();
                        }
                        break;
                    default:
                        done = false;
                        break;
                }
            }

            // A letter directly after the digits is rejected rather than split into a number and
            // an identifier; "12px" and "0x1G" both throw.
            if (char.IsLetter(current))
            {
                throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339226809), builder.ToString()));
            }

            CurrentText = builder.ToString();
            CurrentToken = Token.Literal;
            if (isDouble)
            {
                // Hex scanning never sets isDouble, so at most one of these branches can apply to
                // a literal.
                number = double.Parse(CurrentText, CultureInfo.InvariantCulture);
            }
            else if (hex)
            {
                // Skips "0x" or "-0x" before parsing the hex digits: "0x1F" parses "1F" to 31, and
                // "-0x10" gives -16. A value beyond the ulong range makes ulong.Parse throw
                // OverflowException.
                double magnitude = ulong.Parse(CurrentText.Substring(negative ? 3 : 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                number = negative ? -magnitude : magnitude;
            }
            else if (negative)
            {
                number = long.Parse(CurrentText, CultureInfo.InvariantCulture);
            }
            else
            {
                // Decimal integers go through ulong, so values past its range throw
                // OverflowException. Large values lose precision as doubles; 9007199254740993 is
                // stored as 9007199254740992.
                number = ulong.Parse(CurrentText, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Checks the token without consuming it. Consume adds the Advance, while TryConsume
        /// advances only on a match and never throws.
        /// </summary>
        public void Expect(Token t)
        {
            if (t != CurrentToken)
            {
                throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339226494), t, CurrentToken));
            }
        }

        public void Consume(Token t)
        {
            Expect(t);
            Advance();
        }

        public bool TryConsume(Token t)
        {
            if (t == CurrentToken)
            {
                Advance();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Table of named functions and values that an expression can call
    /// </summary>
    public sealed partial class FunctionTable
    {
        bool readOnly;

        /// <summary>
        /// Keys use ordinal case-insensitive comparison, so "Rate", "RATE" and "rate" name the same
        /// entry.
        /// </summary>
        Dictionary<string, FunctionEntry> functions = new Dictionary<string, FunctionEntry>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies Negate or Not to a single operand at evaluation time.
    /// </summary>
    private sealed class UnaryNode : Node
    {
        private Node operand;
        private Func<double, double> operation;

        public UnaryNode(Node a, Func<double, double> o)
        {
            operand = a;
            operation = o;
        }

        public override double Evaluate(Expression c)
        {
            return operation(operand.Evaluate(c));
        }

        public override Node Simplify(Expression c)
        {
            // Only the operand is simplified. The node stays even when the operand becomes
            // constant, so "!0" is computed on every evaluation.
            operand = operand.Simplify(c);
            return this;
        }

        public override void WriteTo(TextWriter w)
        {
            // Writes the operator symbol through a format string, then the operand, then a closing
            // string, all from ResourceStrings.byg.
            w.Write(ResourceStrings.byg(-1339227665), GetOperatorSymbol(operation));
            operand.WriteTo(w);
            w.Write(ResourceStrings.byg(-1339227938));
        }

        /// <summary>
        /// Uses the same delegate-equality matching as ChainNode.GetOperatorSymbol, with a fallback
        /// for any other delegate.
        /// </summary>
        private static string GetOperatorSymbol(Func<double, double> func)
        {
            if (func == new Func<double, double>(Negate))
            {
                return ResourceStrings.byg(-1339226449);
            }
            if (func == new Func<double, double>(Not))
            {
                return ResourceStrings.byg(-1339226409);
            }
            return ResourceStrings.byg(-1339226401);
        }

        public static double Negate(double value)
        {
            return -value;
        }

        public static double Not(double value)
        {
            // Logical not under the numeric truth rule: 0 and NaN give 1, and any other value
            // gives 0.
            return Expression.IsTrue(value) ? 0 : 1;
        }
    }

    /// <summary>Lexer tokens</summary>
    public enum Token
    {
        /// <summary>
        /// EOF is the first member, so it is also the default value of a Token field.
        /// </summary>
        EOF,
        Identifier,
        Literal,

        OpenRound,
        CloseRound,
        Ternary,
        Add,
        Subtract,
        Multiply,
        Divide,
        Colon,
        Comma,
        LogicalNot,
        LogicalAnd,
        LogicalOr,
        CompareEQ,
        CompareNE,
        CompareLT,
        CompareLE,
        CompareGT,
        CompareGE,
    };
}
