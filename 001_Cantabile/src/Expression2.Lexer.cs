/*
 * Turns expression text into tokens that the parser pulls one at a time. The constructor reads up
 * to 4096 chars, loads the first character and scans the first token, so Kind and TokenStart are
 * valid as soon as it returns. NextToken then advances past whitespace and comments to the next
 * token. NextChar refills the buffer on demand and yields '\0' at end of input, which NextToken
 * reports as EOF. Literal values are parsed into a private double and read back through
 * GetLiteralValue. Expect, ExpectAndAdvance and Accept let the parser check and consume tokens.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

public sealed partial class Expression2
{
	// Tokens
	public enum Token
	{
		/// <summary>
		/// Produced once NextChar has run out of input and returned '\0'.
		/// </summary>
		EOF,

		// Singles
		Identifier,
		Literal,
		OpenRound,
		CloseRound,

		// Meta
		Ternary,

		// Binary
		Add,
		Subtract,
		Multiply,
		Divide,
		Colon,
		Comma,

		// Unary
		LogicalNot,


		LogicalAnd,
		LogicalOr,

		// Comparison
		CompareEQ,
		CompareNE,
		CompareLT,
		CompareLE,
		CompareGT,
		CompareGE,
	}


	// Position information
	public struct SourcePosition
	{
		public int Line;
		public int Column;

		public override string ToString()
		{
			return string.Format("Line {0}, {1}", Line + 1, Column + 1);
		}
	}

	// A simple lexer for tokenizing expressions
	public sealed class Lexer
	{
		private TextReader _rdr;
		/// <summary>
		/// Count of chars returned by the last read; 0 means the input is exhausted.
		/// </summary>
		private int _charRead;
		/// <summary>
		/// Index of the next char to take from _buffer.
		/// </summary>
		private int _posn;
		private SourcePosition _position;
		/// <summary>
		/// Current character, which is '\0' once input has ended.
		/// </summary>
		private char _char;
		/// <summary>
		/// Value of the current Literal token, meaningful only while Kind is Literal.
		/// </summary>
		private double _literalValue;
		private char[] _buffer;
		private StringBuilder _sb;

		// Position of the current token
		public SourcePosition TokenStart;

		// The current token
		public Token Kind;

		// Text of the current identifier or literal
		public string Text;

		// Construct a lexer from a string reader
		// Primes reader by calling NextChar() and NextToken()
		public Lexer(TextReader rdr)
		{
			_sb = new StringBuilder();
			_buffer = new char[4096];
			_rdr = rdr;
			// Order matters: the buffer must be filled before NextChar can read from it, and
			// NextChar must load a character before NextToken can classify it.
			ReadBuffer();
			NextChar();
			NextToken();
		}

		// Get the literal value (if applicable)
		public double GetLiteralValue()
		{
			// Stops callers from reading a stale value left over from an earlier literal.
			if (Kind != Token.Literal)
			{
				throw new InvalidOperationException("Not a literal");
			}
			return _literalValue;
		}

		// Read internal buffer
		private void ReadBuffer()
		{
			_charRead = _rdr.Read(_buffer, 0, _buffer.Length);
			_posn = 0;
		}


		// Get the next character, bufffering as needed
		public char NextChar()
		{
			// A used-up buffer is refilled only if the last read produced chars; once a read
			// returns 0, every later call returns '\0' without touching the reader again.
			if (_posn >= _charRead)
			{
				// Did the last read return anything?
				if (_charRead > 0)
				{
					// Try reading more chars
					ReadBuffer();
				}

				// Still no chars
				if (_charRead == 0)
				{
					return _char = (char)0;
				}
			}

			// Counts characters consumed on the current line; NextToken resets it to 0 after each
			// line break.
			_position.Column++;

			return _char = _buffer[_posn++];
		}


		// Scan for next token
		// Automatically skips comments and whitespace
		public void NextToken()
		{
			while (true)
			{
				// Eat whitespace	
				if (_char == '\r')
				{
					// CR optionally followed by LF counts as one line break, as does LF followed
					// by CR below, so "\r\n" and "\n\r" each advance Line once.
					if (NextChar() == '\n')
						NextChar();
					_position.Line++;
					_position.Column = 0;
					continue;
				}

				if (_char == '\n')
				{
					if (NextChar() == '\r')
						NextChar();
					_position.Line++;
					_position.Column = 0;
					continue;
				}

				if (_char == ' ')
				{
					NextChar();
					continue;
				}

				if (_char == '\t')
				{
					NextChar();
					continue;
				}

				// Remember position for any error reporting
				TokenStart = _position;

				// Special chars
				switch (_char)
				{
					// A slash starts a block or line comment, or else is Divide; after a comment
					// the loop goes on to skip further whitespace instead of returning.
					case '/':
						NextChar();
						switch (_char)
						{
							case '*':
								{
									bool endOk = false;
									NextChar();
									// An unterminated block comment runs to end of input without
									// an error.
									while (!endOk && _char != (char)0)
									{
										if (_char == '*')
										{
											NextChar();
											if (_char == '/')
											{
												endOk = true;
												NextChar();
											}
											continue;
										}

										NextChar();
									}
									continue;
								}

							case '/':
								{
									NextChar();
									// Stops at the line break without consuming it, so the
									// whitespace code above counts the new line.
									while (_char != (char)0 && _char != '\r' && _char != '\n')
										NextChar();
									continue;
								}
						}
						Kind = Token.Divide;
						return;

					// A single '&', '|' or '=' is not an operator; each must be doubled, or
					// InvalidDataException is thrown.
					case '&':
						{
							NextChar();
							if (_char != '&')
								throw new InvalidDataException("Unexpected character '&', expected '&&'");

							NextChar();
							Kind = Token.LogicalAnd;
							return;
						}
					case '|':
						{
							NextChar();
							if (_char != '|')
								throw new InvalidDataException("Unexpected character '|', expected '||'");

							NextChar();
							Kind = Token.LogicalOr;
							return;
						}
					case '=':
						{
							NextChar();
							if (_char != '=')
								throw new InvalidDataException("Unexpected character '=', expected '=='");

							NextChar();
							Kind = Token.CompareEQ;
							return;
						}

					// '<', '>' and '!' look one char ahead for '=' to form a two-character
					// comparison.
					case '<':
						{
							NextChar();
							if (_char == '=')
							{
								NextChar();
								Kind = Token.CompareLE;
							}
							else
							{
								Kind = Token.CompareLT;
							}
							return;
						}

					case '>':
						{
							NextChar();
							if (_char == '=')
							{
								NextChar();
								Kind = Token.CompareGE;
							}
							else
							{
								Kind = Token.CompareGT;
							}
							return;
						}

					case '!':
						{
							NextChar();
							if (_char == '=')
							{
								NextChar();
								Kind = Token.CompareNE;
							}
							else
							{
								Kind = Token.LogicalNot;
							}
							return;
						}

					case '(':
						Kind = Token.OpenRound;
						NextChar();
						return;

					case ')':
						Kind = Token.CloseRound;
						NextChar();
						return;

					case '?':
						Kind = Token.Ternary;
						NextChar();
						return;

					case '+':
						Kind = Token.Add;
						NextChar();
						return;

					case '-':
						Kind = Token.Subtract;
						NextChar();
						return;

					case '*':
						Kind = Token.Multiply;
						NextChar();
						return;

					case ':':
						Kind = Token.Colon;
						NextChar();
						return;

					case ',':
						Kind = Token.Comma;
						NextChar();
						return;

					// The current char stays '\0', so repeated NextToken calls keep returning EOF.
					case '\0':
						Kind = Token.EOF;
						return;
				}

				// Maybe parse a number literal
				if (char.IsDigit(_char) || _char == '-')
				{
					// ParseLiteral consumes the whole number and sets Kind, Text and the literal
					// value itself.
					ParseLiteral();
					return;
				}

				// Maybe scan an identifier?
				if (char.IsLetter(_char) || _char == '_' || _char == '$')
				{
					// The shared builder still holds the previous token's text, so it is cleared
					// first; identifiers may continue with digits, '_' and '$'.
					_sb.Length = 0;
					while (char.IsLetterOrDigit(_char) || _char == '_' || _char == '$')
					{
						_sb.Append(_char);
						NextChar();
					}

					Text = _sb.ToString();

					// Check for reserved words (to save scoping lookups)
					switch (Text)
					{
						// true and false become the literals 1 and 0 here and never reach function
						// lookup; Text still holds the word.
						case "true":
							_literalValue = 1;
							Kind = Token.Literal;
							return;

						case "false":
							_literalValue = 0;
							Kind = Token.Literal;
							return;
					}

					Kind = Token.Identifier;
					return;
				}

				// I don't know what this is!
				throw new InvalidDataException(string.Format("Unexpected character '{0}'", _char));
			}
		}

		// Parse a numeric literal
		private void ParseLiteral()
		{
			// Parser state
			_sb.Length = 0;

			// Handle leading negative
			bool isNegative = false;
			// The sign is kept in the text so the integer and float parsers below see it.
			if (_char == '-')
			{
				isNegative = true;
				_sb.Append(_char);
				NextChar();
			}

			// Handle hex prefix
			bool isHex = false;
			// A leading '0' is consumed whether or not an x follows, so "0.5" and "007" enter the
			// loop with "0" already in the builder.
			if (_char == '0')
			{
				_sb.Append(_char);
				NextChar();
				if (_char == 'x' || _char == 'X')
				{
					_sb.Append(_char);
					NextChar();
					isHex = true;
				}
			}

			// Number scanner loop
			bool scan = true;
			bool isFloat = false;
			while (scan)
			{
				switch (_char)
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
						_sb.Append(_char);
						NextChar();
						continue;

					// These letters are digits only after a 0x prefix; in decimal they end the
					// scan and the letter check after the loop rejects them, so "12ab" throws.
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
						if (!isHex)
						{
							scan = false;
							continue;
						}
						_sb.Append(_char);
						NextChar();
						continue;

					// A dot means floating point in decimal, but ends the number in hex.
					case '.':
						if (isHex)
						{
							scan = false;
							continue;
						}
						isFloat = true;
						_sb.Append(_char);
						NextChar();
						continue;

					// In decimal, e or E starts an exponent that may take one sign, e.g. "1e-3"
					// gives 0.001; in hex, 'e' is an ordinary digit.
					case 'e':
					case 'E':
						if (!isHex)
						{
							isFloat = true;
							_sb.Append(_char);
							NextChar();
							if (_char == '+' || _char == '-')
							{
								_sb.Append(_char);
								NextChar();
							}

							continue;
						}
						_sb.Append(_char);
						NextChar();
						continue;
				}

				scan = false;
			}

			// A letter right after the number, as in "5x" or "0x1G", is rejected rather than split
			// into two tokens.
			if (char.IsLetter(_char))
			{
				throw new InvalidDataException(string.Format("Unexpected characters in number: {0}", _sb.ToString()));
			}

			var numStr = _sb.ToString();
			Text = numStr;
			Kind = Token.Literal;

			// Integer text goes through 64-bit parsing, so decimal values beyond the long or ulong
			// range throw OverflowException instead of rounding to a double.
			if (isFloat)
			{
				_literalValue = double.Parse(numStr, CultureInfo.InvariantCulture);
			}
			else if (isHex)
			{
				// Skips "0x" or "-0x"; e.g. "-0x10" parses "10" as 16 and stores -16.
				var hexValue = ulong.Parse(numStr.Substring(isNegative ? 3 : 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
				_literalValue = isNegative ? -(double)hexValue : hexValue;
			}
			else
			{
				if (isNegative)
				{
					_literalValue = long.Parse(numStr, CultureInfo.InvariantCulture);
				}
				else
				{
					_literalValue = ulong.Parse(numStr, CultureInfo.InvariantCulture);
				}
			}
		}

		// Make sure that the current token is of the expected type
		public void Expect(Token type)
		{
			// Only compares kinds and never advances; the message names both tokens by their enum
			// names.
			if (type != Kind)
				throw new InvalidDataException(string.Format("Expected '{0}', found '{1}'", type, Kind));
		}

		// Make sure that current token is one type then advance
		public void ExpectAndAdvance(Token type)
		{
			Expect(type);
			NextToken();
		}

		// If the current token matches advance and return true
		public bool Accept(Token type)
		{
			// Advances only on a match, so a failed Accept leaves the token for the caller to test
			// against something else.
			if (type == Kind)
			{
				NextToken();
				return true;
			}
			return false;
		}
	} // Lexer class
}
