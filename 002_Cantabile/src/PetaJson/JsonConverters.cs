using System;
using System.IO;
using System.Linq;

namespace PetaJson
{
	// Json load callback interface.  Called before parsing object will json fields
	internal interface IJsonLoading
	{
		/// <summary>
		/// Runs before any field is read, so state set here is visible to the field callbacks.
		/// </summary>
		void OnJsonLoading(IJsonReader r);
	};

	// Json load callback interface.  Called when you overrode normal field parsing
	internal interface IJsonLoadField
	{
		// Return true if field was handled, false otherwise
		bool OnJsonField(IJsonReader r, string key);
	};

	// Json load callback interface.  Called after loading finished
	internal interface IJsonLoaded
	{
		/// <summary>
		/// Runs after every field has been handled, including any taken over by IJsonLoadField.
		/// </summary>
		void OnJsonLoaded(IJsonReader r);
	};

	// Json save callback interface.  Called before writing an object.  Gives objects
	// a chance to override normal json output.
	internal interface IJsonWriting
	{
		/// <summary>
		/// Runs before output starts, ahead of the IJsonWritten callback for the same object.
		/// </summary>
		void OnJsonWriting(IJsonWriter w);
	};

	// Json save callback interface.  Called after writing an object has completed
	internal interface IJsonWritten
	{
		void OnJsonWritten(IJsonWriter w);
	};


	#region - Api interfaces -

	/// <summary>
	/// EOF is the first member and therefore default(Token), so an unset token reads as end of
	/// input.
	/// </summary>
	public enum Token
	{
		EOF,
		Identifier,
		Literal,
		OpenBrace,
		CloseBrace,
		OpenSquare,
		CloseSquare,
		Equal,
		Colon,
		SemiColon,
		Comma,
	}

	// Parser class
	public interface IJsonReader
	{
		// Parse json data and return an object
		object Parse(Type type);

		// Parse json data and return an object
		T Parse<T>();

		// Parse json data into an existing object
		void ParseInto(object into);

		// Get the current data token
		Token CurrentToken { get; }

		// Read a literal value from the input
		object ReadLiteral(Func<object, object> converter);

		// Parse a '{' separated dictionary
		void ParseDictionary(Action<string> callback);

		// Parse a '[' separated array
		void ParseArray(Action callback);

		// Get the kind of the current literal value
		LiteralKind GetLiteralKind();

		// Get the current literal as a string
		string GetLiteralString();

		// Move to the next token
		void NextToken();
	}

	// Writer class
	public interface IJsonWriter
	{
		// Write a literal string
		void WriteStringLiteral(string str);

		// Write a raw string immediately to the underlying TextWriter
		void WriteRaw(string str);

		// Writes an array, calling the callback to write each array element
		void WriteArray(Action callback);

		// Writes a dictionary.  Used the WriteKey() method to add keys
		void WriteDictionary(Action callback);

		// Write a JSON value
		void WriteValue(object value);

		// Write a "," if not the first element
		void WriteElement();

		// Write a dictionary key
		void WriteKey(string key);
		/// <summary>
		/// The key is written exactly as given, so the caller must pass a key that needs no
		/// escaping.
		/// </summary>
		void WriteKeyNoEscaping(string key);
	}

    #endregion


}
