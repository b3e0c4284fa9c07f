/*
 * Script-style helpers for calling members, reading properties, quoting and stripping text, and
 * judging truth. Member calls and property reads try IDynamicObject first and then fall back to
 * reflection. Property reads fall back further to a dictionary lookup by name. A missing member is
 * reported by returning false, while exceptions thrown by an invoked method or property still
 * propagate.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

static class ObjectUtils
{
	internal static bool TryInvokeMember(object target, string name, Type[] argTypes, object[] args, out object result)
	{
		result = null;
		if (target == null)
			return false;

		var dynamicObject = target as IDynamicObject;
		// A dynamic object that declines still falls through to reflection on its own type.
		if (dynamicObject != null && dynamicObject.TryInvokeMember(name, args, out result))
			return true;

		var type = target.GetType();
		try
		{
			// The default binder picks a method overload from args.
			result = type.InvokeMember(name, BindingFlags.InvokeMethod, Type.DefaultBinder, target, args);
		}
		catch (TargetInvocationException x)
		{
			// Unwraps the exception thrown by the called method, so callers see that exception
			// instead of the reflection wrapper.
			throw x.InnerException;
		}
		catch (Exception)
		{
			// Any other failure, such as no matching method, reports false.
			return false;
		}
		return true;
	}

	internal static bool TryGetProperty(object target, string name, out object value)
	{
		value = null;
		if (target == null)
			return false;

		var dynamicObject = target as IDynamicObject;
		if (dynamicObject != null && dynamicObject.TryGetMember(name, out value))
			return true;

		// GetProperty finds public properties by exact name. An ambiguous name throws
		// AmbiguousMatchException.
		var property = target.GetType().GetProperty(name);
		if (property != null)
		{
			value = property.GetValue(target, null);
			return true;
		}

		// The dictionary lookup only runs when no property of that name exists. A "Count" key in a
		// Hashtable, for example, is hidden by its Count property.
		var dictionary = target as IDictionary;
		if (dictionary != null && dictionary.Contains(name))
		{
			value = dictionary[name];
			return true;
		}

		return false;
	}

	internal static string QuoteString(string str)
	{
		if (str == null || str.Length == 0)
			return StringTable2.Get(-1951924558);

		int length = str.Length;
		var sb = new StringBuilder(length + 4);
		sb.Append('"');
		for (int i = 0; i < length; i++)
		{
			char ch = str[i];
			// These three characters get a backslash in front, so a"b becomes "a\"b" with the
			// outer quotes.
			if (ch == '\\' || ch == '"' || ch == '>')
			{
				sb.Append('\\');
				sb.Append(ch);
			}
			else if (ch == '\b')
			{
				sb.Append(StringTable2.Get(-1951924571));
			}
			else if (ch == '\t')
			{
				sb.Append(StringTable2.Get(-1951924388));
			}
			else if (ch == '\n')
			{
				sb.Append(StringTable2.Get(-1951924393));
			}
			else if (ch == '\f')
			{
				sb.Append(StringTable2.Get(-1951924402));
			}
			else if (ch == '\r')
			{
				sb.Append(StringTable2.Get(-1951924415));
			}
			else if (ch < ' ')
			{
				// Other control characters below space become four lowercase hex digits after a
				// table prefix; code 0x1F gives 001f. The last four characters of the prefixed
				// text are kept.
				string hex = StringTable2.Get(-1951924360) + ((int)ch).ToString("x4", CultureInfo.InvariantCulture);
				sb.Append(StringTable2.Get(-1951924366) + hex.Substring(hex.Length - 4));
			}
			else
			{
				sb.Append(ch);
			}
		}
		sb.Append('"');
		return sb.ToString();
	}

	/// <summary>
	/// Drops everything from '&lt;' to the next '&gt;', both included, so a&lt;b&gt;c gives ac. An
	/// unclosed '&lt;' drops the rest of the text, and a stray '&gt;' is removed but ends nothing.
	/// Null input throws NullReferenceException.
	/// </summary>
	internal static string StripMarkup(string str)
	{
		char[] buffer = new char[str.Length];
		int count = 0;
		bool inTag = false;
		for (int i = 0; i < str.Length; i++)
		{
			char ch = str[i];
			if (ch == '<')
			{
				inTag = true;
			}
			else if (ch == '>')
			{
				inTag = false;
			}
			else if (!inTag)
			{
				buffer[count] = ch;
				count++;
			}
		}
		return new string(buffer, 0, count);
	}

	/// <summary>
	/// Strings, and LabelHolder text, are true when non-empty, and enumerables are true when they
	/// yield at least one item. Other reference types are true. Value types go through
	/// Convert.ToBoolean.
	/// </summary>
	internal static bool IsTruthy(object value)
	{
		if (value == null)
			return false;

		string str = value as string;
		if (str == null)
		{
			var label = value as LabelHolder;
			if (label != null)
				str = label.ToString();
		}
		if (str != null)
			return str.Length != 0;

		var enumerable = value as IEnumerable;
		if (enumerable != null)
		{
			var enumerator = enumerable.GetEnumerator();
			// Only the first item is fetched, so a long or lazy sequence is not walked in full.
			return enumerator.MoveNext();
		}

		var type = value.GetType();
		if (type.IsClass || type.IsInterface)
			return true;

		// A struct with no boolean form (a date, a character, a GUID) is true, as an object is.
		try
		{
			// Numbers are true when non-zero, so 0.0 is false and 3 is true.
			return Convert.ToBoolean(value);
		}
		catch (InvalidCastException)
		{
			return true;
		}
	}

	internal static string ToStringOrEmpty(object value)
	{
		if (value == null)
			return string.Empty;
		return value.ToString();
	}
}
