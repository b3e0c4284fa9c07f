using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PetaJson;

/// <summary>
/// The JSON reader behind Serializer: parses the tokens of JsonReader into objects. Registered
/// readers, keyed readers (type factories) and into-readers are looked up first; other types are
/// read by the resolvers (see axh) or as plain dictionaries, lists and literals.
/// </summary>
internal sealed class aqu : IJsonReader
{
    // Into-reader resolver (fills an existing instance)
    public static Func<Type, Action<IJsonReader, object>> IntoReaderResolver;

    // Reader resolver (value types)
    public static Func<Type, Func<IJsonReader, Type, object>> ReaderResolver;

    // Registered readers
    public static LockedCache<Type, Func<IJsonReader, Type, object>> Readers = new LockedCache<Type, Func<IJsonReader, Type, object>>();

    // Registered and resolved into-readers
    public static LockedCache<Type, Action<IJsonReader, object>> IntoReaders = new LockedCache<Type, Action<IJsonReader, object>>();

    // Keyed readers: given a key of the dictionary (null on the first try) they create the
    // instance to read into, or return null while they need another key
    public static LockedCache<Type, Func<IJsonReader, string, object>> KeyedReaders = new LockedCache<Type, Func<IJsonReader, string, object>>();

    static aqu()
    {
        Func<IJsonReader, Type, object> literal = (r, t) => r.ReadLiteral(o => Convert.ChangeType(o, t, CultureInfo.InvariantCulture));
        foreach (var t in new[] { typeof(string), typeof(char), typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(decimal), typeof(float), typeof(double) })
            Readers.Set(t, literal);
        Readers.Set(typeof(DateTime), (r, t) => r.ReadLiteral(o => ReflectionHelpers.FromUnixMilliseconds(Convert.ToInt64(o, CultureInfo.InvariantCulture))));
        Readers.Set(typeof(byte[]), (r, t) => r.ReadLiteral(o => Convert.FromBase64String((string)o)));
    }

    JsonReader _tokenizer;
    SerializeOptions _options;
    List<string> _context = new List<string>();

    public aqu(TextReader reader, SerializeOptions options)
    {
        _tokenizer = new JsonReader(reader, options);
        _options = options;
        MatchKeyword();
    }

    /// <summary>
    /// The tokenizer compares words against its string table; the JSON keywords true, false and
    /// null that JsonWriter writes are turned into literals here.
    /// </summary>
    void MatchKeyword()
    {
        if (_tokenizer.CurrentToken != Token.Identifier)
            return;

        switch (_tokenizer.LiteralText)
        {
            case "true":
                _tokenizer.LiteralType = LiteralKind.True;
                break;
            case "false":
                _tokenizer.LiteralType = LiteralKind.False;
                break;
            case "null":
                _tokenizer.LiteralType = LiteralKind.Null;
                break;
            default:
                return;
        }
        _tokenizer.CurrentToken = Token.Literal;
    }

    void Consume(Token token)
    {
        _tokenizer.ExpectToken(token);
        NextToken();
    }

    bool TryConsume(Token token)
    {
        if (_tokenizer.CurrentToken != token)
            return false;
        NextToken();
        return true;
    }

    // Dotted path of the keys being read, for error messages
    public string GetContextPath()
    {
        return string.Join(".", _context);
    }

    // Position of the current token
    public LineColumn GetTokenPosition()
    {
        return _tokenizer.TokenStart;
    }

    // Checks that all input has been read
    public void CheckEndOfInput()
    {
        _tokenizer.ExpectToken(Token.EOF);
    }

    public Token CurrentToken
    {
        get { return _tokenizer.CurrentToken; }
    }

    public LiteralKind GetLiteralKind()
    {
        return _tokenizer.LiteralType;
    }

    public string GetLiteralString()
    {
        return _tokenizer.LiteralText;
    }

    public void NextToken()
    {
        _tokenizer.ReadToken();
        MatchKeyword();
    }

    /// <summary>
    /// The converter runs before the tokenizer moves on, so a conversion error is reported at the
    /// literal.
    /// </summary>
    public object ReadLiteral(Func<object, object> converter)
    {
        _tokenizer.ExpectToken(Token.Literal);
        object value = converter(_tokenizer.GetLiteralValue());
        NextToken();
        return value;
    }

    public T Parse<T>()
    {
        return (T)Parse(typeof(T));
    }

    public object Parse(Type type)
    {
        if (IsNullLiteral())
        {
            NextToken();
            return null;
        }

        type = Nullable.GetUnderlyingType(type) ?? type;

        Func<IJsonReader, Type, object> parser;
        if (Readers.TryGet(type, out parser))
            return parser(this, type);

        Func<IJsonReader, string, object> factory;
        if (KeyedReaders.TryGet(type, out factory))
        {
            object instance = CreateFromFactory(factory);
            ParseInto(instance);
            return instance;
        }

        if (type.IsEnum)
        {
            // Names are matched as written; numbers (flags enums) are converted
            return ReadLiteral(o => o is string ? Enum.Parse(type, (string)o) : Enum.ToObject(type, o));
        }

        if (type.IsArray && type.GetArrayRank() == 1)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetElementType()));
            ParseInto(list);
            var array = Array.CreateInstance(type.GetElementType(), list.Count);
            list.CopyTo(array, 0);
            return array;
        }

        type = ReflectionHelpers.MapToConcreteType(type);
        // Members typed as a sequence (IEnumerable<T>) are read as a list
        if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            type = typeof(List<>).MakeGenericType(type.GetGenericArguments());

        // Untyped values
        if (_tokenizer.CurrentToken == Token.OpenBrace && type.IsAssignableFrom(typeof(Dictionary<string, object>)))
        {
            var dictionary = new Dictionary<string, object>();
            ParseDictionary(key => dictionary[key] = Parse(typeof(object)));
            return dictionary;
        }
        if (_tokenizer.CurrentToken == Token.OpenSquare && type.IsAssignableFrom(typeof(List<object>)))
        {
            var list = new List<object>();
            ParseArray(() => list.Add(Parse(typeof(object))));
            return list;
        }
        if (_tokenizer.CurrentToken == Token.Literal && type.IsAssignableFrom(_tokenizer.GetLiteralType()))
        {
            object value = _tokenizer.GetLiteralValue();
            NextToken();
            return value;
        }

        if (type.IsValueType)
        {
            var valueParser = Readers.GetOrAdd(type, () => ReaderResolver == null ? null : ReaderResolver(type));
            if (valueParser != null)
                return valueParser(this, type);
        }
        else if (type.IsClass && type != typeof(object))
        {
            object instance = InstanceFactory.CreateInstance(type);
            ParseInto(instance);
            return instance;
        }

        throw new InvalidDataException(string.Format("Unexpected token {0} reading {1}", _tokenizer.CurrentToken, type.FullName));
    }

    /// <summary>
    /// A keyed reader may need a key that is not the first one of the dictionary: the keys are
    /// then read ahead from a saved position until it creates the instance, and the reader goes
    /// back to that position.
    /// </summary>
    object CreateFromFactory(Func<IJsonReader, string, object> factory)
    {
        object instance = factory(this, null);
        if (instance != null)
            return instance;

        _tokenizer.PushState();
        try
        {
            Consume(Token.OpenBrace);
            ParseDictionaryKeys(key =>
            {
                instance = factory(this, key);
                return instance == null;
            });
        }
        finally
        {
            _tokenizer.RestoreState();
        }

        if (instance == null)
            throw new InvalidDataException("No object could be created for the keys read");
        return instance;
    }

    public void ParseInto(object into)
    {
        if (into == null)
            return;

        if (IsNullLiteral())
            throw new InvalidOperationException("Can't read null into an existing instance");

        Type type = into.GetType();

        Action<IJsonReader, object> intoParser;
        if (IntoReaders.TryGet(type, out intoParser))
        {
            intoParser(this, into);
            return;
        }

        Type dictionaryType = ReflectionHelpers.FindGenericInterface(type, typeof(IDictionary<,>));
        if (dictionaryType != null && into is IDictionary)
        {
            Type keyType = dictionaryType.GetGenericArguments()[0];
            Type valueType = dictionaryType.GetGenericArguments()[1];
            var dictionary = (IDictionary)into;
            dictionary.Clear();
            ParseDictionary(key => dictionary.Add(ConvertKey(key, keyType), Parse(valueType)));
            return;
        }

        Type listType = ReflectionHelpers.FindGenericInterface(type, typeof(IList<>));
        if (listType != null && into is IList)
        {
            Type elementType = listType.GetGenericArguments()[0];
            var list = (IList)into;
            list.Clear();
            ParseArray(() => list.Add(Parse(elementType)));
            return;
        }

        if (into is IDictionary untypedDictionary)
        {
            untypedDictionary.Clear();
            ParseDictionary(key => untypedDictionary[key] = Parse(typeof(object)));
            return;
        }

        if (into is IList untypedList)
        {
            untypedList.Clear();
            ParseArray(() => untypedList.Add(Parse(typeof(object))));
            return;
        }

        intoParser = IntoReaders.GetOrAdd(type, () => IntoReaderResolver == null ? null : IntoReaderResolver(type));
        if (intoParser == null)
            throw new InvalidOperationException(string.Format("Don't know how to read into type '{0}'", type.FullName));
        intoParser(this, into);
    }

    static object ConvertKey(string key, Type keyType)
    {
        if (keyType == typeof(string))
            return key;
        if (keyType.IsEnum)
            return Enum.Parse(keyType, key);
        return Convert.ChangeType(key, keyType, CultureInfo.InvariantCulture);
    }

    public void ParseDictionary(Action<string> callback)
    {
        Consume(Token.OpenBrace);
        ParseDictionaryKeys(key =>
        {
            callback(key);
            return true;
        });
        Consume(Token.CloseBrace);
    }

    /// <summary>
    /// Keys may be strings or, unless StrictParser is set, bare identifiers. A value the callback
    /// leaves unread is skipped. Reading stops when the callback returns false.
    /// </summary>
    void ParseDictionaryKeys(Func<string, bool> callback)
    {
        while (_tokenizer.CurrentToken != Token.CloseBrace)
        {
            string key;
            if (_tokenizer.CurrentToken == Token.Identifier && (_options & SerializeOptions.StrictParser) == 0)
                key = _tokenizer.LiteralText;
            else if (_tokenizer.CurrentToken == Token.Literal && _tokenizer.LiteralType == LiteralKind.String)
                key = _tokenizer.LiteralText;
            else
                throw new InvalidDataException("Expected a key");

            NextToken();
            Consume(Token.Colon);

            LineColumn start = _tokenizer.TokenStart;
            _context.Add(key);
            bool more = callback(key);
            _context.RemoveAt(_context.Count - 1);
            if (!more)
                return;

            if (SamePosition(start, _tokenizer.TokenStart))
                Parse(typeof(object));

            if (!TryConsume(Token.Comma))
                break;
        }
    }

    public void ParseArray(Action callback)
    {
        Consume(Token.OpenSquare);
        int index = 0;
        while (_tokenizer.CurrentToken != Token.CloseSquare)
        {
            LineColumn start = _tokenizer.TokenStart;
            _context.Add(string.Format("[{0}]", index++));
            callback();
            _context.RemoveAt(_context.Count - 1);

            if (SamePosition(start, _tokenizer.TokenStart))
                Parse(typeof(object));

            if (!TryConsume(Token.Comma))
                break;
        }
        Consume(Token.CloseSquare);
    }

    bool IsNullLiteral()
    {
        return _tokenizer.CurrentToken == Token.Literal && _tokenizer.LiteralType == LiteralKind.Null;
    }

    static bool SamePosition(LineColumn a, LineColumn b)
    {
        return a.Line == b.Line && a.Column == b.Column;
    }
}
