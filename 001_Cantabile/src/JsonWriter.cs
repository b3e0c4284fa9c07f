/*
 * Writes values as JSON text to a TextWriter. WriteValue picks an encoding in this order: null,
 * the static writers table, enums, non-generic dictionaries, string-keyed generic dictionaries,
 * other enumerables, then ArrayWriterLookup, whose result is cached in the table. WriteArray and
 * WriteDictionary save and restore the open bracket and first-element flag so containers can nest.
 * AddItem writes the opening bracket only when the first element arrives. With PrettyPrint,
 * NewLine adds CRLF and one tab per nesting level.
 */
using PetaJson;

// Internal JSON writer implementation
internal sealed class JsonWriter : IJsonWriter
{
	/// <summary>
	/// This is a replaceable static hook; by default it asks FindCustomMarshaller.
	/// </summary>
	public static System.Func<System.Type, System.Action<IJsonWriter, object>> ArrayWriterLookup = (t) => FindCustomMarshaller(t);
	/// <summary>
	/// Filled by the static constructor and extended by WriteValue each time ArrayWriterLookup
	/// resolves a new type.
	/// </summary>
	public static System.Collections.Generic.Dictionary<System.Type, System.Action<IJsonWriter, object>> writers;

	System.IO.TextWriter m_writer;
	int m_nesting;
	bool m_newLine;
	bool m_firstElementSet;
	SerializeOptions m_options;
	char m_openBracket;

	static JsonWriter()
	{
		writers = new System.Collections.Generic.Dictionary<System.Type, System.Action<IJsonWriter, object>>();
		writers.Add(typeof(string), (w, o) => { w.WriteStringLiteral((string)o);  });
		writers.Add(typeof(char), (w, o) => { w.WriteStringLiteral(((char)o).ToString());  });
		writers.Add(typeof(bool), (w, o) => { w.WriteRaw((bool)o ? "true" : "false");  });
		// Converts to string with the invariant culture, so decimal 1.5 gives 1.5 in any locale.
		// DateTime goes through this after conversion to Unix milliseconds.
		System.Action<IJsonWriter, object> integer_marshaller = (w, o) => { w.WriteRaw((string)System.Convert.ChangeType(o, typeof(string), System.Globalization.CultureInfo.InvariantCulture));  };
		writers.Add(typeof(int), integer_marshaller);
		writers.Add(typeof(uint), integer_marshaller);
		writers.Add(typeof(long), integer_marshaller);
		writers.Add(typeof(ulong), integer_marshaller);
		writers.Add(typeof(short), integer_marshaller);
		writers.Add(typeof(ushort), integer_marshaller);
		writers.Add(typeof(decimal), integer_marshaller);
		writers.Add(typeof(byte), integer_marshaller);
		writers.Add(typeof(sbyte), integer_marshaller);
		writers.Add(typeof(System.DateTime), (w, o) => { integer_marshaller(w, ReflectionHelpers.ToUnixMilliseconds((System.DateTime)o));  });
		// "R" gives round-trip text, so 0.1 is written as 0.1.
		writers.Add(typeof(float), (w, o) => { w.WriteRaw(((float)o).ToString("R", System.Globalization.CultureInfo.InvariantCulture));  });
		writers.Add(typeof(double), (w, o) => { w.WriteRaw(((double)o).ToString("R", System.Globalization.CultureInfo.InvariantCulture));  });
		writers.Add(typeof(byte[]), (w, o) => { w.WriteRaw("\""); w.WriteRaw(System.Convert.ToBase64String((byte[])o)); w.WriteRaw("\"");  });
	}
	
	// Ctor
	public JsonWriter(System.IO.TextWriter w, SerializeOptions options)
	{
		m_writer = w;
		// Starting with m_newLine true means the first NewLine call writes nothing.
		m_newLine = true;
		m_firstElementSet = false;
		m_options = options;
	}

	/// <summary>
	/// A write method returning void is called with the writer; one returning string has its result
	/// written as a string literal. Any other return type falls through to
	/// JsonObjectMapper.ForType, and null comes back if that also finds nothing.
	/// </summary>
	static System.Action<IJsonWriter, object> FindCustomMarshaller(System.Type type)
	{
		// Look for a custom write method
		var write_method = JsonObjectMapper.FindWriteMethod(type);
		if (write_method!=null)
		{
			if (write_method.ReturnType==typeof(void))
			{
				// <instance>.WriteJson(writer)
				return (w, o) => write_method.Invoke(o, new object[] { w });
			}
			else if (write_method.ReturnType==typeof(string))
			{
				// Result = <instance>.WriteJson()
				return (w, o) => w.WriteStringLiteral((string)write_method.Invoke(o, new object[] { }));
			}
		}

		// Default writer
		var defaultWriter = JsonObjectMapper.ForType(type);
		if (defaultWriter!=null)
		{
			return (w, o) => defaultWriter.WriteObject(w, o);
		}

		// Failed
		return null;
	}


	// Switch to the next line
	public void NewLine()
	{
		// Does nothing at the start of a line, so repeated calls make no blank lines. Without
		// PrettyPrint it only sets the flag.
		if (m_newLine)
			return;
		if ((m_options & SerializeOptions.PrettyPrint)!=0)
		{
			WriteRaw("\r\n");
			WriteRaw(new string('\t', m_nesting));
		}
		m_newLine = true;
	}

	// Add a new item to the current object or array, automatically
	// adding required separator (either "," or newline)
	void AddItem()
	{
		// Later elements get a comma and a line break. The first element ends any open line,
		// raises the nesting, writes the stored bracket and breaks again. For example, compact
		// [1,2] is written as "[", "1", ",", "2", "]".
		if (m_firstElementSet)
		{
			WriteRaw(",");
			NewLine();
		}
		else
		{
			NewLine();
			m_nesting++;
			WriteRaw(m_openBracket.ToString());
			NewLine();
		}
		m_firstElementSet = true;
	}

	// Write an item to an array.  Use inside a Json_Array
	public void WriteElement()
	{
		// m_openBracket is '[' only inside WriteArray's callback, so a call anywhere else throws.
		if (m_openBracket != '[')
			throw new System.InvalidOperationException("Mismatched call to Json_Element()");
		AddItem();
	}

	// Write an item key.  Use inside a Json_Object
	public void WriteKey(string key)
	{
		if (m_openBracket != '{')
			throw new System.InvalidOperationException("Mismatched call to Json_Key()");
		AddItem();
		// The key is escaped like any string. WriteKeyNoEscaping writes its key between quotes
		// unchanged, including any quote or backslash.
		WriteStringLiteral(key);
		WriteRaw((m_options & SerializeOptions.PrettyPrint)!=0 ? ": " : ":");
	}

	public void WriteKeyNoEscaping(string key)
	{
		if (m_openBracket != '{')
			throw new System.InvalidOperationException("Mismatched call to Json_Key()");
		AddItem();
		WriteRaw("\"");
		WriteRaw(key);
		WriteRaw("\"");
		WriteRaw((m_options & SerializeOptions.PrettyPrint)!=0 ? ": " : ":");
	}

	// Write raw text to output
	public void WriteRaw(string str)
	{
		// Clearing m_newLine makes the next NewLine emit a break.
		m_newLine = false;
		m_writer.Write(str);
	}

	// Write text as a quoted Json string
	static int IndexOfCharNeedingEscaping(string str, int start)
	{
		// Returns the first index at or after start that holds a backslash, slash, quote, control
		// character (0-0x1F or 0x7F-0x9F), U+2028 or U+2029, or -1 if there is none.
		int end = str.Length;
		for (int i = start; i < end; i++)
		{
			char ch = str[i];
			if (ch == '\\' || ch == '/' || ch == '"' || (ch >= '\x0000' && ch <= '\x001f') || (ch >= '\u007f' && ch <= '\u009f') || ch == '\u2028' || ch == '\u2029')
				return i;
		}
		return -1;
	}

	public void WriteStringLiteral(string str)
	{
		m_newLine = false;
		if (str == null)
			m_writer.Write("null");
		else
		{
			m_writer.Write("\"");

			int pos = 0;
			int need_escaping;
			// Each run of plain text is written in one call before its escape. For example, a"b is
			// written as a, then \", then b.
			while ((need_escaping = IndexOfCharNeedingEscaping(str, pos))>=0)
			{
				if (need_escaping > pos)
					m_writer.Write(str.Substring(pos, need_escaping - pos));
				var ch = str[need_escaping];
				switch (ch)
				{
					case '"':
						m_writer.Write("\\\"");
						break;
					case '\\':
						m_writer.Write("\\\\");
						break;
					case '/':
						m_writer.Write("\\/");
						break;
					case '\b':
						m_writer.Write("\\b");
						break;
					case '\f':
						m_writer.Write("\\f");
						break;
					case '\n':
						m_writer.Write("\\n");
						break;
					case '\r':
						m_writer.Write("\\r");
						break;
					case '\t':
						m_writer.Write("\\t");
						break;
					default:
						m_writer.Write(string.Format("\\u{0:x04}", (int)str[need_escaping]));
						break;
				}
				pos = need_escaping + 1;
			}
			if (str.Length > pos)
				m_writer.Write(str.Substring(pos));

			m_writer.Write("\"");
		}
	}

	// Write an array.  Use like;
	//    WriteArray(() => { 
	//      foreach (....)
	//      {
	//	      WriteElement();
	//	      WriteValue(...);
	//      }
	//    });
	public void WriteArray(System.Action func)
	{
		// Save state
		var old_bracket = m_openBracket;
		// Saving and clearing the flag lets this array track its own first element; restoring it
		// afterwards lets the enclosing container carry on with its separators.
		m_openBracket = '[';
		var old_isFirstElement = m_firstElementSet;
		m_firstElementSet = false;

		// Write children
		func();

		// Close raw
		if (m_firstElementSet)
		{
			// Only reached if AddItem opened the bracket; this undoes its nesting increment before
			// the close.
			m_nesting--;
			NewLine();
		}
		else
		{
			// No element was written, so the opening bracket was never output, and an empty array
			// comes out as [].
			WriteRaw("[");
		}
		WriteRaw("]");

		// Restore state
		m_firstElementSet = old_isFirstElement;
		m_openBracket = old_bracket;
	}

	// Write an dictionary.  Use like;
	//    WriteDictionary(() => { 
	//      foreach (....)
	//      {
	//	      WriteKey(...);
	//	      WriteValue(...);
	//      }
	//    });
	public void WriteDictionary(System.Action func)
	{
		// Save state
		var old_bracket = m_openBracket;
		// Same state handling as WriteArray, with braces and WriteKey in place of brackets and
		// WriteElement.
		m_openBracket = '{';
		var old_isFirstElement = m_firstElementSet;
		m_firstElementSet = false;

		// Write children
		func();

		// Close raw
		if (m_firstElementSet)
		{
			m_nesting--;
			NewLine();
		}
		else
		{
			WriteRaw("{");
		}
		WriteRaw("}");

		// Restore state
		m_firstElementSet = old_isFirstElement;
		m_openBracket = old_bracket;
	}

	// Write a value, automatically using the appropriate marshaller
	public void WriteValue(object value)
	{
		m_newLine = false;

		if (value==null)
		{
			m_writer.Write("null");
			return;
		}

		// Get type
		var type = value.GetType();

		// Unwrap Nullable<>
		var underlying = System.Nullable.GetUnderlyingType(type);
		if (underlying != null)
			type = underlying;

		// Look for marshaller function
		System.Action<IJsonWriter, object> marshaller;
		// The table is checked before the enumerable branch; otherwise a string, which is
		// IEnumerable, would be written as an array of chars.
		if (writers.TryGetValue(type, out marshaller))
		{
			marshaller(this, value);
			return;
		}
		
		// Handle enums
		if (type.IsEnum)
		{
			// Flags enums are written as their unsigned number (for example, 5); other enums are
			// written as their name in quotes.
			var is_flag_enum = ((System.Attribute[])type.GetCustomAttributes(typeof(System.FlagsAttribute), false)).Length > 0;
			if (is_flag_enum)
			{
				WriteRaw(System.Convert.ToUInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			else
			{
				WriteStringLiteral(value.ToString());
			}
			return;
		}

		// Handle dictionaries
		var dict_value=value as System.Collections.IDictionary;
		// Keys are turned into text with ToString and then escaped by WriteKey.
		if (dict_value!=null)
		{
			WriteDictionary(() => {
				foreach (var k in dict_value.Keys)
				{
					WriteKey(k.ToString());
					WriteValue(dict_value[k]);
				}
			});
			return;
		}

		// Handle Dictionary<string, T>
		var string_type_dict = value as System.Collections.Generic.IDictionary<string, object>;
		// Reached only by objects that implement the generic interface but not the non-generic
		// IDictionary, since those are handled above.
		if (string_type_dict != null)
		{
			WriteDictionary(() => {
				foreach (var k in string_type_dict.Keys)
				{
					WriteKey(k.ToString());
					WriteValue(string_type_dict[k]);
				}
			});
			return;
		}

		// Handle enumerables
		var enumerable = value as System.Collections.IEnumerable;
		// Arrays other than byte[], lists and any other IEnumerable are written element by
		// element.
		if (enumerable != null)
		{
			WriteArray(() =>
			{
				foreach (var item in enumerable)
				{
					WriteElement();
					WriteValue(item);
				}
			});
			return;
		}			

		// Custom marshaller
		marshaller = ArrayWriterLookup(type);
		if (marshaller!=null)
		{
			// Caching the marshaller means later values of this type are matched in the table
			// without another lookup.
			writers[type] = marshaller;
			marshaller(this, value);
			return;
		}
		
		// Reached when no route applies, including when ArrayWriterLookup returns null.
		throw new System.IO.InvalidDataException(string.Format("Don't know how to marshal a {0}", value.GetType()));
	}
}
