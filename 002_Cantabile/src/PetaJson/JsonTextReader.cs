/*
 * Turns JSON text into a flat list of tokens in the constructor, then serves them one at a time to
 * the PetaJson parsing calls. Parse picks a concrete type for the requested one and does one of
 * three things: reads a literal, calls the type's own FromJson, or creates an instance and fills
 * it through ParseInto. ParseInto recurses through ParseDictionary and ParseArray back into Parse
 * for each value. m_Position is the one cursor all these methods share, and each one leaves it
 * just past what it consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PetaJson
{
	/// <summary>
	/// IJsonReader over JSON text. The text is split into tokens up front by System.Text.Json
	/// (comments and trailing commas allowed); a key is followed by a Colon token and items by
	/// Comma tokens, as the PetaJson token set expects.
	/// </summary>
	internal sealed class JsonTextReader : IJsonReader
	{
		/// <summary>
		/// One token of the flattened stream; Kind and Text are set only for literals, while the
		/// Colon and Comma items carry neither.
		/// </summary>
		struct Item
		{
			public Token Token;
			public LiteralKind Kind;
			public string Text;
		}

		readonly List<Item> m_Items = new List<Item>();
		/// <summary>
		/// Index into m_Items of the current token; NextToken never moves it past m_Items.Count.
		/// </summary>
		int m_Position;

		public JsonTextReader(TextReader reader, SerializerOptions options)
		{
			// The whole input is read and tokenized here, so a syntax error anywhere in the text
			// is raised from the constructor, before any value is parsed.
			byte[] utf8 = Encoding.UTF8.GetBytes(reader.ReadToEnd());
			var json = new Utf8JsonReader(utf8, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
			try
			{
				while (json.Read())
				{
					switch (json.TokenType)
					{
						case JsonTokenType.StartObject: Add(Token.OpenBrace, true); break;
						case JsonTokenType.EndObject: Add(Token.CloseBrace, false); break;
						case JsonTokenType.StartArray: Add(Token.OpenSquare, true); break;
						case JsonTokenType.EndArray: Add(Token.CloseSquare, false); break;
						// A property name becomes a string literal followed by a Colon; the value
						// after it then sees Colon as the previous token, so Add puts no Comma
						// between a key and its value.
						case JsonTokenType.PropertyName:
							Add(Token.Literal, true, LiteralKind.String, json.GetString());
							Add(Token.Colon, false);
							break;
						case JsonTokenType.String: Add(Token.Literal, true, LiteralKind.String, json.GetString()); break;
						case JsonTokenType.True: Add(Token.Literal, true, LiteralKind.True, "true"); break;
						case JsonTokenType.False: Add(Token.Literal, true, LiteralKind.False, "false"); break;
						case JsonTokenType.Null: Add(Token.Literal, true, LiteralKind.Null, "null"); break;
						case JsonTokenType.Number:
							string text = Encoding.UTF8.GetString(json.ValueSpan);
							// For example "-3" is SignedInteger, "3" is UnsignedInteger, and "3.0"
							// and "1e3" are FloatingPoint.
							LiteralKind kind = text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? LiteralKind.FloatingPoint
								: text.StartsWith("-") ? LiteralKind.SignedInteger : LiteralKind.UnsignedInteger;
							Add(Token.Literal, true, kind, text);
							break;
					}
				}
			}
			catch (JsonException x)
			{
				// Malformed text is reported as InvalidDataException, the same type the parsing
				// methods below throw.
				throw new InvalidDataException(x.Message, x);
			}
		}

		/// <summary>
		/// Appends a token, with a Comma first when an item starts right after another item's end.
		/// </summary>
		void Add(Token token, bool startsItem, LiteralKind kind = LiteralKind.Null, string text = null)
		{
			// A Comma goes only before a new item, never after the last one, so a trailing comma
			// in the source leaves no Comma before the closing bracket and the loops in
			// ParseDictionary and ParseArray end normally.
			if (startsItem && m_Items.Count > 0)
			{
				Token previous = m_Items[m_Items.Count - 1].Token;
				if (previous == Token.Literal || previous == Token.CloseBrace || previous == Token.CloseSquare)
					m_Items.Add(new Item { Token = Token.Comma });
			}
			m_Items.Add(new Item { Token = token, Kind = kind, Text = text });
		}

		Item Current
		{
			// Past the end of the list a default Item is returned, so reading CurrentToken at the
			// end does not throw.
			get { return m_Position < m_Items.Count ? m_Items[m_Position] : default(Item); }
		}

		public Token CurrentToken
		{
			get { return Current.Token; }
		}

		public void NextToken()
		{
			if (m_Position < m_Items.Count)
				m_Position++;
		}

		void Expect(Token token)
		{
			if (CurrentToken != token)
				throw new InvalidDataException(string.Format("Expected {0} but found {1}", token, CurrentToken));
		}

		void Consume(Token token)
		{
			Expect(token);
			NextToken();
		}

		public LiteralKind GetLiteralKind()
		{
			Expect(Token.Literal);
			return Current.Kind;
		}

		public string GetLiteralString()
		{
			Expect(Token.Literal);
			return Current.Text;
		}

		object GetLiteralValue()
		{
			Item item = Current;
			switch (item.Kind)
			{
				case LiteralKind.String: return item.Text;
				case LiteralKind.True: return true;
				case LiteralKind.False: return false;
				case LiteralKind.SignedInteger:
					long signed;
					if (long.TryParse(item.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out signed))
						return signed;
					break;
				case LiteralKind.UnsignedInteger:
					ulong unsigned;
					if (ulong.TryParse(item.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsigned))
						return unsigned;
					break;
				case LiteralKind.FloatingPoint:
					break;
				default:
					return null;
			}
			// Reached for FloatingPoint and for integers too large for long or ulong; for example
			// "18446744073709551616" fails ulong.TryParse and comes back as a double.
			return double.Parse(item.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public object ReadLiteral(Func<object, object> converter)
		{
			Expect(Token.Literal);
			// The converter gets the raw literal value before the cursor moves, so if the
			// converter throws, the reader is still on the literal.
			object value = converter(GetLiteralValue());
			NextToken();
			return value;
		}

		/// <summary>
		/// Calls callback with each key, positioned on its value. A value the callback leaves
		/// unread is skipped.
		/// </summary>
		public void ParseDictionary(Action<string> callback)
		{
			Consume(Token.OpenBrace);
			while (CurrentToken != Token.CloseBrace)
			{
				if (GetLiteralKind() != LiteralKind.String)
					throw new InvalidDataException("Expected a key");
				string key = Current.Text;
				NextToken();
				Consume(Token.Colon);
				// If the callback did not advance the cursor, the value is parsed as object and
				// thrown away, which skips it whole, nested containers included.
				int start = m_Position;
				callback(key);
				if (m_Position == start)
					Parse(typeof(object));
				// Without a Comma the loop ends, and Consume throws unless the next token is
				// CloseBrace.
				if (CurrentToken != Token.Comma)
					break;
				NextToken();
			}
			Consume(Token.CloseBrace);
		}

		public void ParseArray(Action callback)
		{
			Consume(Token.OpenSquare);
			while (CurrentToken != Token.CloseSquare)
			{
				int start = m_Position;
				callback();
				// As in ParseDictionary, an element the callback left unread is skipped, and a
				// missing Comma ends the loop.
				if (m_Position == start)
					Parse(typeof(object));
				if (CurrentToken != Token.Comma)
					break;
				NextToken();
			}
			Consume(Token.CloseSquare);
		}

		public T Parse<T>()
		{
			return (T)Parse(typeof(T));
		}

		public object Parse(Type type)
		{
			// A JSON null gives null for any requested type, before any read method or conversion
			// is tried.
			if (CurrentToken == Token.Literal && Current.Kind == LiteralKind.Null)
			{
				NextToken();
				return null;
			}
			type = Nullable.GetUnderlyingType(type) ?? type;

			// A type may read itself through a static FromJson(IJsonReader) or FromJson(string).
			System.Reflection.MethodInfo read = JsonTypeInfo.FindReadMethod(type);
			if (read != null)
			{
				// A FromJson(string) method receives the literal as invariant-culture text; a
				// FromJson(IJsonReader) method reads from this reader itself and has to advance
				// it.
				if (read.GetParameters()[0].ParameterType == typeof(string))
					return ReadLiteral(o => read.Invoke(null, new object[] { Convert.ToString(o, CultureInfo.InvariantCulture) }));
				return read.Invoke(null, new object[] { this });
			}

			if (CurrentToken == Token.Literal)
				return ReadLiteral(o => ConvertLiteral(o, type));

			if (type == typeof(object) || type == typeof(IDictionary) || type == typeof(IEnumerable) || type == typeof(IList))
			{
				// For example {"a":1} requested as object gives Dictionary<string,object>, and [1]
				// gives List<object>; a request for IList always gives a list.
				if (CurrentToken == Token.OpenBrace && type != typeof(IList))
					type = typeof(Dictionary<string, object>);
				else
					type = typeof(List<object>);
			}
			else if (type.IsArray)
			{
				Type element = type.GetElementType();
				// Elements are collected in a List<T> first because their count is only known at
				// the closing bracket.
				IList items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
				ParseInto(items);
				Array array = Array.CreateInstance(element, items.Count);
				items.CopyTo(array, 0);
				return array;
			}
			else if (type.IsInterface && type.IsGenericType)
			{
				Type definition = type.GetGenericTypeDefinition();
				Type[] arguments = type.GetGenericArguments();
				if (definition == typeof(IDictionary<,>))
					type = typeof(Dictionary<,>).MakeGenericType(arguments);
				else if (definition == typeof(IList<>) || definition == typeof(ICollection<>) || definition == typeof(IEnumerable<>))
					type = typeof(List<>).MakeGenericType(arguments);
			}

			// The true argument lets a non-public parameterless constructor be used.
			object into = Activator.CreateInstance(type, true);
			ParseInto(into);
			return into;
		}

		/// <summary>
		/// Fills a dictionary from a JSON object, a list from a JSON array, and any other object
		/// member by member through JsonTypeInfo.
		/// </summary>
		public void ParseInto(object into)
		{
			if (into == null)
				throw new ArgumentNullException(nameof(into));

			IDictionary dictionary = into as IDictionary;
			if (dictionary != null)
			{
				// Key and value types come from the object's IDictionary<K,V> interface; a
				// dictionary without one gets string keys and object values.
				Type[] types = GenericArguments(into.GetType(), typeof(IDictionary<,>)) ?? new[] { typeof(string), typeof(object) };
				// Each key is converted to the key type, for example "5" to 5 for an int-keyed
				// dictionary, and its value is parsed as the value type.
				ParseDictionary(key => dictionary[ConvertLiteral(key, types[0])] = Parse(types[1]));
				return;
			}

			IList list = into as IList;
			if (list != null)
			{
				Type[] types = GenericArguments(into.GetType(), typeof(IList<>)) ?? new[] { typeof(object) };
				ParseArray(() => list.Add(Parse(types[0])));
				return;
			}

			JsonTypeInfo.GetOrCreate(into.GetType()).ReadObject(this, into);
		}

		static Type[] GenericArguments(Type type, Type definition)
		{
			foreach (Type i in type.GetInterfaces())
			{
				if (i.IsGenericType && i.GetGenericTypeDefinition() == definition)
					return i.GetGenericArguments();
			}
			return null;
		}

		static object ConvertLiteral(object value, Type type)
		{
			// Null values, and values already of the target type, pass through unchanged.
			if (value == null || type == typeof(object) || type.IsInstanceOfType(value))
				return value;
			if (type.IsEnum)
				return value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value);
			if (type == typeof(DateTime))
			{
				if (value is string)
					return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				// A numeric DateTime counts milliseconds from the Unix epoch, which is how
				// JsonTextWriter writes it.
				return DateTime.UnixEpoch.AddMilliseconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			}
			if (type == typeof(byte[]) && value is string)
				return Convert.FromBase64String((string)value);
			if (type == typeof(Guid) && value is string)
				return Guid.Parse((string)value);
			// Anything else goes through Convert.ChangeType: an unsigned literal 5 becomes int 5
			// for an int member, and a value that cannot be converted throws.
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
