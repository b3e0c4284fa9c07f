/*
 * Writes values as compact JSON text straight to a TextWriter. WriteValue chooses the form by type
 * and recurses into dictionary entries and sequence items. WriteArray and WriteDictionary open a
 * container, and inside one each item must begin with WriteElement or WriteKey, which write the
 * separating comma.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PetaJson
{
	/// <summary>
	/// IJsonWriter producing compact JSON text. Objects without a ToJson method are written member
	/// by member through JsonTypeInfo; a DateTime is written as Unix milliseconds, a byte[] as
	/// base64 text and an enum by name (a [Flags] enum by number).
	/// </summary>
	internal sealed class JsonTextWriter : IJsonWriter
	{
		readonly TextWriter m_Writer;
		/// <summary>
		/// The bracket of the innermost open container, or NUL outside any; it decides whether
		/// WriteElement or WriteKey is allowed.
		/// </summary>
		char m_OpenBracket;
		/// <summary>
		/// Whether the innermost container already has an item, so that the next one is preceded by
		/// a comma.
		/// </summary>
		bool m_HasItems;

		public JsonTextWriter(TextWriter writer, SerializerOptions options)
		{
			m_Writer = writer;
		}

		public void WriteRaw(string str)
		{
			m_Writer.Write(str);
		}

		public void WriteStringLiteral(string str)
		{
			if (str == null)
				m_Writer.Write("null");
			else
				m_Writer.Write("\"" + JsonEncodedText.Encode(str, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() + "\"");
		}

		void WriteContainer(char open, char close, Action callback)
		{
			// The outer container's state is saved and restored, so after a nested container
			// closes, the outer one still knows it has items and keeps writing commas.
			char oldBracket = m_OpenBracket;
			bool oldHasItems = m_HasItems;
			m_OpenBracket = open;
			m_HasItems = false;
			m_Writer.Write(open);
			callback();
			m_Writer.Write(close);
			m_OpenBracket = oldBracket;
			m_HasItems = oldHasItems;
		}

		public void WriteArray(Action callback)
		{
			WriteContainer('[', ']', callback);
		}

		public void WriteDictionary(Action callback)
		{
			WriteContainer('{', '}', callback);
		}

		void NextItem(char container)
		{
			if (m_OpenBracket != container)
				throw new InvalidOperationException(container == '[' ? "WriteElement outside an array" : "WriteKey outside a dictionary");
			if (m_HasItems)
				m_Writer.Write(',');
			m_HasItems = true;
		}

		public void WriteElement()
		{
			NextItem('[');
		}

		public void WriteKey(string key)
		{
			NextItem('{');
			WriteStringLiteral(key);
			m_Writer.Write(':');
		}

		public void WriteKeyNoEscaping(string key)
		{
			NextItem('{');
			// The key is written exactly as given, so it has to be text that needs no escaping.
			m_Writer.Write("\"" + key + "\":");
		}

		public void WriteValue(object value)
		{
			if (value == null)
			{
				m_Writer.Write("null");
				return;
			}

			Type type = value.GetType();
			// Enums pass through this switch: their type code is that of the underlying integer,
			// which has no case here, so they reach the enum check below.
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.String:
				case TypeCode.Char:
					WriteStringLiteral(value.ToString());
					return;
				case TypeCode.Boolean:
					m_Writer.Write((bool)value ? "true" : "false");
					return;
				case TypeCode.Single:
					// "R" keeps enough digits for the text to parse back to the same value.
					m_Writer.Write(((float)value).ToString("R", CultureInfo.InvariantCulture));
					return;
				case TypeCode.Double:
					m_Writer.Write(((double)value).ToString("R", CultureInfo.InvariantCulture));
					return;
				case TypeCode.DateTime:
					// Milliseconds are cut to a whole number, so 1.9 ms after the epoch is written
					// as 1.
					m_Writer.Write(((long)((DateTime)value - DateTime.UnixEpoch).TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
					return;
			}
			if (type.IsEnum)
			{
				if (type.IsDefined(typeof(FlagsAttribute), false))
					m_Writer.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
				else
					WriteStringLiteral(value.ToString());
				return;
			}
			if (type.IsPrimitive || type == typeof(decimal))
			{
				m_Writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
				return;
			}
			// This check comes before the IEnumerable case, which would otherwise write the bytes
			// as an array of numbers.
			byte[] bytes = value as byte[];
			if (bytes != null)
			{
				WriteStringLiteral(Convert.ToBase64String(bytes));
				return;
			}

			// A value type may write itself through ToJson(IJsonWriter) or a string ToJson().
			System.Reflection.MethodInfo write = JsonTypeInfo.FindWriteMethod(type);
			if (write != null)
			{
				if (write.ReturnType == typeof(string))
					WriteStringLiteral((string)write.Invoke(value, new object[0]));
				else
					write.Invoke(value, new object[] { this });
				return;
			}

			// Dictionaries are tested before plain sequences because every IDictionary is also
			// IEnumerable; their keys are written as invariant-culture text.
			IDictionary dictionary = value as IDictionary;
			if (dictionary != null)
			{
				WriteDictionary(() =>
				{
					foreach (DictionaryEntry entry in dictionary)
					{
						WriteKey(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
						WriteValue(entry.Value);
					}
				});
				return;
			}
			IEnumerable items = value as IEnumerable;
			if (items != null)
			{
				WriteArray(() =>
				{
					foreach (object item in items)
					{
						WriteElement();
						WriteValue(item);
					}
				});
				return;
			}

			JsonTypeInfo.GetOrCreate(type).WriteObject(this, value);
		}
	}
}
