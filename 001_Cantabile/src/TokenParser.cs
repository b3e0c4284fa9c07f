/*
 * Recursive-descent parser that turns template text from a TextCursor into a TemplateFormatter
 * tree. TemplateLexer supplies the tokens, and every method reads and advances this one shared
 * lexer position. ParseStatements builds a CompositeNode of text, if, for-each, using and
 * inline-expression nodes, recursing for nested bodies. It stops at the first token it does not
 * handle, so each caller checks its own closing tag. Expressions descend a precedence chain from
 * ParseConditional to ParsePrimary, each binary level built on ParseBinaryOps. Meta tags are
 * gathered into Blocks, which ParseDocument resets on each run and hands to the formatter together
 * with the root node.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class TokenParser
{
	// Constructor
	public TokenParser(TextCursor ctx)
	{
		// Parse methods consume tokens strictly in order, so they must be called in the sequence
		// the grammar dictates.
		_cp = new TemplateLexer(ctx);
	}

	// Parse the expression language
	public List<PropertyBag> Blocks;
	TemplateLexer _cp;

	/// <summary>
	/// Parses the next-tighter precedence level; ParseBinaryOps uses it to read each operand.
	/// </summary>
	internal delegate ExpressionFilterBase OperandParser();

	/// <summary>
	/// Adds one child per recognized construct. Any other token, such as else, a close tag, a
	/// closing brace or end of file, is left unconsumed and ends the block, so the enclosing
	/// construct or ParseDocument can check it.
	/// </summary>
	internal CompositeNode ParseStatements()
	{
        CompositeNode block = new CompositeNode(_cp.SaveState());
        while (true)
        {
            switch (_cp.CurrentKind())
            {
                case TokenKind.content:
                    // The source text is captured before Advance, while the content token is still
                    // current.
                    block.AddChild(new TextNode(_cp.SaveState(), _cp.GetSourceText()));
                    _cp.Advance();
                    break;

                case TokenKind.openIf:
                    {
                        ConditionalNode2 node = new ConditionalNode2(_cp.SaveState());
                        _cp.Advance();
                        node.Condition = ParseExpression();
                        _cp.ExpectCloseBrace();
                        // The then-body stops at the first unhandled token. If that token is Else,
                        // an else-body is parsed. Either way, the closing if tag must come next or
                        // ExpectAndAdvance rejects it.
                        node.ThenNode = ParseStatements();
                        if (_cp.TryAccept(TokenKind.Else))
							node.ElseNode = ParseStatements();
                        _cp.ExpectAndAdvance(TokenKind.closeIf);
                        block.AddChild(node);
                        break;
                    }

                case TokenKind.openForEach:
                    {
						ConditionalBranchNode node = new ConditionalBranchNode(_cp.SaveState());
                        _cp.Advance();
                        node.condition = ParseExpression();

                        // Optional soft join
                        if (_cp.CurrentKind() == TokenKind.identifier && _cp.GetTokenText() == TemplateLexer.SoftJoinFlag)
                        {
                            // The soft-join flag counts only as an identifier whose text equals
                            // TemplateLexer.SoftJoinFlag, placed after the expression and before
                            // the closing brace.
                            node.isOptional = true;
                            _cp.Advance();
                        }

                        _cp.ExpectCloseBrace();
                        node.trueBranch = ParseStatements();
                        // As in the if statement, the lexer takes the whole {else} tag, brace
                        // included, so its body follows at once.
                        if (_cp.TryAccept(TokenKind.Else))
                        {
							node.falseBranch = ParseStatements();
                        }
						_cp.ExpectAndAdvance(TokenKind.closeForEach);
                        block.AddChild(node);
                        break;
                    }

                case TokenKind.openUsing:
                    {
						// A using tag takes one expression and a body, with no else branch.
						CompositeNodeSerializer node = new CompositeNodeSerializer(_cp.SaveState());
                        _cp.Advance();
                        node.firstChild = ParseExpression();
                        _cp.ExpectCloseBrace();
                        node.secondChild = ParseStatements();
                        _cp.ExpectAndAdvance(TokenKind.closeUsing);
                        block.AddChild(node);
                        break;
                    }

                case TokenKind.openMeta:
                    // Reads identifier = literal pairs, with no separator between them, until the
                    // closing brace. The bag goes into Blocks rather than the node tree, so Blocks
                    // must already exist; ParseDocument creates it first.
                    var cb = new PropertyBag();

					_cp.Advance();		// Skip the '{{'
					while (_cp.CurrentKind() != TokenKind.closeBrace)
					{
						// Read name
						_cp.Expect(TokenKind.identifier);
						string name=_cp.GetTokenText();
						_cp.Advance();
						_cp.ExpectAndAdvance(TokenKind.equals);

						// Read value
						_cp.Expect(TokenKind.literal);
						object value = _cp.GetLiteralValue();
						_cp.Advance();

						// Store
						cb.Values.Add(name, value);
					}

					// Skip '}}'
					_cp.ExpectCloseBrace();
					Blocks.Add(cb);
                    break;

				case TokenKind.openBrace:
                    _cp.Advance();
					// An inline expression becomes a node built from the expression and its
					// Target, and a closing brace must follow.
					ExpressionFilterBase expression = ParseExpression();
					block.AddChild(new HtmlTextVisitor(expression.Target, expression));
					_cp.ExpectAndAdvance(TokenKind.closeBrace);
					break;

                default:
                    return block;
            }
        }
    }

	public TemplateFormatter ParseDocument()
	{
		// A new list per call keeps meta blocks from an earlier parse out of this result.
		Blocks = new List<PropertyBag>();
		CompositeNode rootBlock = ParseStatements();
		// Because ParseStatements stops at any unhandled token, a stray else or close tag at top
		// level is reported here.
		if (_cp.CurrentKind() != TokenKind.Eof)
		{
			throw new DocumentException(string.Format("Unexpected {0}", _cp.DescribeCurrent()), _cp);
		}

		return new TemplateFormatter(rootBlock, Blocks);
	}

	/// <summary>
	/// Parses a left-associative chain at one precedence level; a - b - c becomes Binary(Binary(a,
	/// b), c). Each node records the position of its operator token, saved before advancing.
	/// </summary>
	ExpressionFilterBase ParseBinaryOps(OperandParser parseOperand, Func<TokenKind, bool> isOperator)
	{
		ExpressionFilterBase lhs = parseOperand();
		while (isOperator(_cp.CurrentKind()))
		{
			BinaryOperator op = MapBinaryOperator(_cp.CurrentKind());
			StateLocator pos = _cp.SaveState();
			_cp.Advance();
			ExpressionFilterBase rhs = parseOperand();
			lhs = new BinaryExpression(pos, op, lhs, rhs);
		}

		return lhs;
	}

	/// <summary>
	/// Reads an identifier on an optional target. If '(' follows, comma-separated expressions are
	/// parsed until ')', and an immediate ')' gives an empty argument list. Otherwise the result is
	/// a member access.
	/// </summary>
	internal ExpressionFilterBase ParseMemberOrCall(ExpressionFilterBase target)
	{
		_cp.Expect(TokenKind.identifier);
		string name = _cp.GetTokenText();
		_cp.Advance();

		if (_cp.TryAccept(TokenKind.openRound))
		{
			MethodCallExpression call = new MethodCallExpression(_cp.SaveState(), target, name);
			if (_cp.CurrentKind() != TokenKind.closeRound)
			{
				do
				{
					call.arguments.Add(ParseExpression());
				} while (_cp.TryAccept(TokenKind.comma));
			}
			_cp.ExpectAndAdvance(TokenKind.closeRound);
			return call;
		}

		return new ParameterExpression(_cp.SaveState(), target, name);
	}

	// Parse an expression

	internal ExpressionFilterBase ParsePrimary()
	{
		TokenKind eTokenType = _cp.CurrentKind();
		switch (eTokenType)
		{
		case TokenKind.identifier:
			return ParseMemberOrCall(null);

		case TokenKind.literal:
			{
				var node = new LiteralExpression(_cp.SaveState(), _cp.GetLiteralValue());
				_cp.Advance();
				return node;
			}

		case TokenKind.openRound:
			_cp.Advance();
			ExpressionFilterBase expr = ParseExpression();
			_cp.ExpectAndAdvance(TokenKind.closeRound);
			return expr;

		// Leading colons are counted, so '::name' gives 2, and that root becomes the target of the
		// member or call that follows.
		case TokenKind.colon:
			StateLocator rootPos = _cp.SaveState();
			int rootCount = 0;
			while (_cp.CurrentKind() == TokenKind.colon)
			{
				rootCount++;
				_cp.Advance();
			}
			return ParseMemberOrCall(new ParameterBridgeFactory(rootPos, rootCount));

		default:
			// Any token that cannot start an operand ends parsing with a DocumentException naming
			// that token.
			throw new DocumentException(string.Format("Unexpected '{0}'", _cp.DescribeCurrent()), _cp);
		}
	}

	/// <summary>
	/// Member access binds tighter than unary operators and folds left: in a.b.c(), each step takes
	/// the previous result as its target.
	/// </summary>
	internal ExpressionFilterBase ParsePostfix()
	{
		var expr = ParsePrimary();
		while (_cp.TryAccept(TokenKind.period))
		{
			expr = ParseMemberOrCall(expr);
		}

		return expr;
	}

	/// <summary>
	/// Leading add tokens are dropped. Subtract, logicalNot and bitwiseNot wrap a recursive call,
	/// so two nots nest two nodes and '+-x' is a single negation. The operand comes from
	/// ParsePostfix, so '-a.b' negates a.b.
	/// </summary>
	ExpressionFilterBase ParseUnary()
	{
		// Handle leading pluses
		while (_cp.CurrentKind() == TokenKind.add)
		{
			_cp.Advance();
		}

		if (_cp.CurrentKind() == TokenKind.bitwiseNot ||
		    _cp.CurrentKind() == TokenKind.logicalNot ||
		    _cp.CurrentKind() == TokenKind.subtract)
		{
			var eSourceOp = _cp.CurrentKind();
			var eOp = MapUnaryOperator(eSourceOp);
			var pos = _cp.SaveState();
			_cp.Advance();
			return new NullableConverter(pos, eOp, ParseUnary());
		}
		else
		{
			return ParsePostfix();
		}
	}

	/// <summary>
	/// Each level from here to ParseLogicalOr wraps the next tighter one: multiplicative, additive,
	/// shift, relational, equality, bitwise and, xor, or, logical and, logical or.
	/// </summary>
	ExpressionFilterBase ParseFactor()
	{
		return ParseBinaryOps(ParseUnary, p => p == TokenKind.multiply || p == TokenKind.divide || p == TokenKind.modulus);
	}

	ExpressionFilterBase ParseArithmatic()
	{
		return ParseBinaryOps(ParseFactor, p => p == TokenKind.add || p == TokenKind.subtract);
	}

	ExpressionFilterBase ParseShift()
	{
		return ParseBinaryOps(ParseArithmatic, p => p == TokenKind.shl || p == TokenKind.shr);
	}

	ExpressionFilterBase ParseRelational()
	{
		return ParseBinaryOps(ParseShift, p => p == TokenKind.compareLT || p == TokenKind.compareLE || p == TokenKind.compareGT || p == TokenKind.compareGE);
	}

	ExpressionFilterBase ParseEquality()
	{
		return ParseBinaryOps(ParseRelational, p => p == TokenKind.compareEQ || p == TokenKind.compareNE);
	}

	ExpressionFilterBase ParseBitwiseAnd()
	{
        return ParseBinaryOps(ParseEquality, p => p == TokenKind.bitwiseAnd);
	}

    ExpressionFilterBase ParseBitwiseXor()
    {
        return ParseBinaryOps(ParseBitwiseAnd, p => p == TokenKind.bitwiseXor);
    }

    ExpressionFilterBase ParseBitwiseOr()
    {
        return ParseBinaryOps(ParseBitwiseXor, p => p == TokenKind.bitwiseOr);
    }

	ExpressionFilterBase ParseLogicalAnd()
	{
		return ParseBinaryOps(ParseBitwiseOr, p => p == TokenKind.logicalAnd);
	}

	ExpressionFilterBase ParseLogicalOr()
	{
		return ParseBinaryOps(ParseLogicalAnd, p => p == TokenKind.logicalOr);
	}

	/// <summary>
	/// Right-associative ternary: both branches recurse here, so a ? b : c ? d : e groups as a ? b
	/// : (c ? d : e), and a colon is required after the true branch.
	/// </summary>
	ExpressionFilterBase ParseConditional()
	{
		var lhs = ParseLogicalOr();

		if (_cp.TryAccept(TokenKind.question))
		{
			var pos = _cp.SaveState();
			var t = ParseConditional();
			_cp.ExpectAndAdvance(TokenKind.colon);
			var f = ParseConditional();
			return new ConditionalNode(pos, lhs, t, f);
		}

		return lhs;
	}

	internal ExpressionFilterBase ParseExpression()
	{
		return ParseConditional();
	}

	/// <summary>
	/// Builds a new parser for each call, so no state is shared between documents.
	/// </summary>
	public static TemplateFormatter ParseDocument(TextCursor context)
	{
		var builder = new TokenParser(context);
		return builder.ParseDocument();
	}

	public static TemplateFormatter ParseText(string fileName, string fileContents)
	{
		var context = new TextCursor(fileContents);
		context.SetLabel(fileName);
		return ParseDocument(context);
	}

	public static TemplateFormatter ParseFile(string path)
	{
		// Reads the whole file at once, and any IO exception from File.ReadAllText propagates; the
		// path becomes the cursor's label.
		var context = new TextCursor(File.ReadAllText(path));
		context.SetLabel(path);
		return ParseDocument(context);
	}

	/// <summary>
	/// Token kinds not listed map to BinaryOperator.na.
	/// </summary>
	static BinaryOperator MapBinaryOperator(TokenKind eOperator)
	{
		switch (eOperator)
		{
			case TokenKind.add: return BinaryOperator.add;
			case TokenKind.subtract: return BinaryOperator.subtract;
			case TokenKind.multiply: return BinaryOperator.multiply;
			case TokenKind.divide: return BinaryOperator.divide;
			case TokenKind.modulus: return BinaryOperator.modulus;
			case TokenKind.bitwiseAnd: return BinaryOperator.bitwise_and;
			case TokenKind.bitwiseOr: return BinaryOperator.bitwise_or;
			case TokenKind.bitwiseXor: return BinaryOperator.bitwise_xor;
			case TokenKind.bitwiseNot: return BinaryOperator.bitwise_not;
			case TokenKind.shl: return BinaryOperator.shl;
			case TokenKind.shr: return BinaryOperator.shr;
			case TokenKind.compareEQ: return BinaryOperator.compare_eq;
			case TokenKind.compareNE: return BinaryOperator.compare_ne;
			case TokenKind.compareLT: return BinaryOperator.compare_lt;
			case TokenKind.compareLE: return BinaryOperator.compare_le;
			case TokenKind.compareGT: return BinaryOperator.compare_gt;
			case TokenKind.compareGE: return BinaryOperator.compare_ge;
			case TokenKind.logicalAnd: return BinaryOperator.logical_and;
			case TokenKind.logicalOr: return BinaryOperator.logical_or;
		}

		return BinaryOperator.na;
	}

	/// <summary>
	/// Only the three prefix operators accepted by ParseUnary have mappings; anything else gives
	/// na.
	/// </summary>
	static BinaryOperator MapUnaryOperator(TokenKind eOperator)
	{
		switch (eOperator)
		{
			case TokenKind.subtract: return BinaryOperator.negate;
			case TokenKind.logicalNot: return BinaryOperator.logical_not;
			case TokenKind.bitwiseNot: return BinaryOperator.bitwise_not;
		}
		return BinaryOperator.na;
	}
}
