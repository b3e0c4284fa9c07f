/*
 * Static JSON helpers built on PetaJson's JsonWriter and the aqu reader. They write values to text
 * writers, strings or files, read or populate objects back, deep-copy objects by serializing and
 * reparsing, and walk dotted key paths in nested string dictionaries. Global defaults for compact
 * output, null inclusion and backup retention live in static fields, and FixupOptions merges them
 * into each call's options. The static constructor sets these defaults and installs the axh
 * resolvers before any member runs. File writes go through a temporary file that then replaces the
 * target, optionally keeping a backup.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using PetaJson;
using System.Reflection.Emit;
using System.Reflection;
using System.Threading;

internal static partial class Serializer
{
    /// <summary>
    /// Runs once before first use, so compact output without nulls is the default for any call
    /// whose options leave those choices open.
    /// </summary>
    static Serializer()
    {
        SetCompactOutput(true);
        SetIncludeNulls(false);
        // Installs the axh functions as the resolvers consulted by JsonWriter and aqu.
        SetWriterResolver(axh.ResolveWriter);
        SetReaderResolver(axh.ResolveReader);
        SetLiteralResolver(axh.ResolveIntoReader);
    }

    #region Helpers

    public static bool GetCompactOutput()
    {
        return _compactOutput;
    }

    public static void SetCompactOutput(bool compactOutput)
    {
        _compactOutput = compactOutput;
    }

    public static bool GetIncludeNulls()
    {
        return _includeNulls;
    }

    public static void SetIncludeNulls(bool includeNulls)
    {
        _includeNulls = includeNulls;
    }

    public static void WriteToWriter(TextWriter stream, object val, SerializeOptions options)
    {
        // Options are fixed up first, so the writer always gets an output style and a null mode.
        JsonWriter w = new JsonWriter(stream, FixupOptions(options));
        w.WriteValue(val);
    }

    /// <summary>
    /// Swallows every exception, so cleanup after a failed write cannot replace the error being
    /// rethrown.
    /// </summary>
    static void SafeDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch
        {
        }
    }

    public static bool GetKeepBackup()
    {
        return _keepBackup;
    }

    public static void SetKeepBackup(bool keepBackup)
    {
        _keepBackup = keepBackup;
    }

    /// <summary>
    /// Writes to the target name plus .write_new first, so the target is touched only after the new
    /// content is completely written and flushed. For example, saving settings.json writes
    /// settings.json.write_new and then swaps it in.
    /// </summary>
    public static void WriteFileSafely(string file, object val, SerializeOptions options, string backupFile)
    {
        string newFile = file + ".write_new";

        try
        {
            WriteFile(newFile, val, options | SerializeOptions.Flush);

            if (File.Exists(file))
            {
                bool flushBackup = false;
                // DefaultBackup defers to the global keep-backup flag, Backup forces a backup, and
                // with neither set no backup is kept; if both bits are set, DefaultBackup wins.
                if ((options & SerializeOptions.DefaultBackup) != 0)
                {
                    flushBackup = GetKeepBackup();
                }
                else if ((options & SerializeOptions.Backup) != 0)
                {
                    flushBackup = true;
                }

                if (flushBackup)
                {
                    if (backupFile == null)
                    {
                        // When a backup is wanted and none was named, the target name plus
                        // .previous is used.
                        backupFile = file + ".previous";
                    }
                }
                else
                {
                    // A null backup name tells File.Replace to discard the old file instead of
                    // keeping it.
                    backupFile = null;
                }


                // Only IOException is retried, with a two-second sleep after each failure; the
                // fifth failure throws, so a locked file delays the save by up to eight seconds.
                // Other exception types propagate at once.
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        File.Replace(newFile, file, backupFile);
                        break;
                    }
                    catch (IOException x)
                    {
                        retryCount++;
                        if (retryCount >= 5)
                        {
                            throw new IOException($"Failed to replace file '{file}' with '{newFile}' to '{backupFile}' ({x.Message})", x);
                        }
                        Thread.Sleep(2000);
                    }
                }
            }
            else
            {
                // With no existing target there is nothing to replace or back up, so the temporary
                // file is simply renamed.
                File.Move(newFile, file);
            }
        }
        catch
        {
            // Any failure removes the temporary file and rethrows the original exception.
            SafeDelete(newFile);
            throw;
        }
    }

    public static void WriteFile(string file, object val, SerializeOptions options)
    {
        using (StreamWriter stream = new StreamWriter(file))
        {
            WriteToWriter(stream, val, options);

            // Flushes the writer's buffer into the FileStream and then the FileStream itself
            // before the using block closes it; WriteFileSafely always sets this bit.
            if ((options & SerializeOptions.Flush) != 0)
            {
                stream.Flush();
                stream.BaseStream.Flush();
            }
        }
    }

    public static string ToJsonString(object val, SerializeOptions options)
    {
        StringWriter stream = new StringWriter();
        JsonWriter w = new JsonWriter(stream, FixupOptions(options));
        w.WriteValue(val);
        return stream.ToString();
    }

    /// <summary>
    /// Parses one value of the given type, then calls CheckEndOfInput on what follows. Any
    /// exception, including one from the constructor, is logged to the console with the reader's
    /// token position and context path and rethrown wrapped in RouteException. If the reader was
    /// never created, both position values are default.
    /// </summary>
    public static object ReadFromReader(TextReader stream, Type type, SerializeOptions options)
    {
        aqu r = null;
        try
        {
            r = new aqu(stream, FixupOptions(options));
            object val = r.Parse(type);
            r.CheckEndOfInput();
            return val;
        }
        catch (Exception x)
        {
            var pos = r is null ? default(LineColumn) : r.GetTokenPosition();
            var filePos = r is null ? default : r.GetContextPath();
            Console.WriteLine("{0}, filePos: {1}, {2}", pos, filePos, x.ToString());
            throw new RouteException(x, filePos, pos);
        }
    }

    public static T ReadFromReader<T>(TextReader stream, SerializeOptions options)
    {
        return (T)ReadFromReader(stream, typeof(T), options);
    }

    public static void PopulateFromReader(TextReader stream, object val, SerializeOptions options)
    {
        // Value types are rejected because populating a boxed copy would leave the caller's value
        // unchanged.
        if (val == null)
            throw new NullReferenceException();

        if (val.GetType().IsValueType)
            throw new InvalidOperationException("Can't FromJsonInto with value types");

        aqu r = null;
        try
        {
            r = new aqu(stream, FixupOptions(options));
            r.ParseInto(val);
            r.CheckEndOfInput();
        }
        catch (Exception x)
        {
            var pos = r is null ? default(LineColumn) : r.GetTokenPosition();
            var filePos = r is null ? default : r.GetContextPath();
            Console.WriteLine("{0}, filePos: {1}, {2}", pos, filePos, x.ToString());
            throw new RouteException(x, filePos, pos);
        }
    }

    /// <summary>
    /// The reader is disposed after parsing, including when parsing throws.
    /// </summary>
    public static object ReadFile(string file, Type type, SerializeOptions options)
    {
        using (StreamReader stream = new StreamReader(file))
        {
            return ReadFromReader(stream, type, options);
        }
    }

    public static T ReadFile<T>(string file, SerializeOptions options)
    {
        using (StreamReader stream = new StreamReader(file))
        {
            return ReadFromReader<T>(stream, options);
        }
    }

    public static void PopulateFile(string file, object instance, SerializeOptions options)
    {
        using (StreamReader stream = new StreamReader(file))
        {
            PopulateFromReader(stream, instance, options);
        }
    }

    public static object ReadFromString(string json, Type type, SerializeOptions options)
    {
        return ReadFromReader(new StringReader(json), type, options);
    }

    public static T ReadFromString<T>(string json, SerializeOptions options)
    {
        return ReadFromReader<T>(new StringReader(json), options);
    }

    public static void PopulateFromString(string json, object val, SerializeOptions options)
    {
        PopulateFromReader(new StringReader(json), val, options);
    }

    // Clone and UpdateFrom
    public static T DeepCopy<T>(T instance)
    {
        // Uses the runtime type rather than T, so a derived object is copied as its own type; a
        // null instance throws NullReferenceException at GetType.
        return (T)CloneAs(instance.GetType(), instance);
    }

    public static object DeepCopy(object instance)
    {
        return CloneAs(instance.GetType(), instance);
    }

    public static void CopyInto(object from, object to)
    {
        // The argument order flips here: CopyInto takes the source first, while PopulateCopy takes
        // the target first.
        PopulateCopy(to, from);
    }

    /// <summary>
    /// Copies val by writing it as JSON into memory and parsing it back as type, so only what the
    /// serializer writes and reads survives. The type may differ from val's own type when the JSON
    /// shapes match. A null val returns null.
    /// </summary>
    public static object CloneAs(Type type, object val)
    {
        if (val == null)
            return null;

        var stream = new MemoryStream();
        try
        {
            // Serialize
            var w = new StreamWriter(stream);
            // Options of 0 let FixupOptions apply the global output and null defaults.
            WriteToWriter(w, val, 0);
            // Moves the buffered text into the MemoryStream before rewinding; without this the
            // reader could see an empty or partial stream.
            w.Flush();

            // Deserialize
            stream.Seek(0, SeekOrigin.Begin);
            var r = new StreamReader(stream);
            return ReadFromReader(r, type, 0);
        }
        finally
        {
            stream.Dispose();
        }
    }

    public static T CloneAs<T>(object val)
    {
        return (T)CloneAs(typeof(T), val);
    }

    /// <summary>
    /// Uses the same round trip as CloneAs, but parses into the existing instance, overwriting the
    /// members present in val's JSON.
    /// </summary>
    public static void PopulateCopy(object instance, object val)
    {
        var stream = new MemoryStream();
        try
        {
            // Serialize
            var w = new StreamWriter(stream);
            WriteToWriter(w, val, 0);
            w.Flush();

            // Deserialize
            stream.Seek(0, SeekOrigin.Begin);
            var r = new StreamReader(stream);
            PopulateFromReader(r, instance, 0);
        }
        finally
        {
            stream.Dispose();
        }
    }

    #endregion

    #region Customization

    public static void RegisterWriter(Type type, Action<IJsonWriter, object> fn)
    {
        // The indexer assignment means a later registration for the same type takes the place of
        // an earlier one.
        JsonWriter.writers[type] = fn;
    }

    public static void RegisterWriter<T>(Action<IJsonWriter, T> fn)
    {
        // Wraps the typed callback; the cast throws InvalidCastException if an object of another
        // type reaches it.
        RegisterWriter(typeof(T), (w, o) => fn(w, (T)o));
    }

    public static void RegisterReader(Type type, Func<IJsonReader, Type, object> fn)
    {
        aqu.Readers.Set(type, fn);
    }

    public static void RegisterReader<T>(Func<IJsonReader, Type, T> fn)
    {
        RegisterReader(typeof(T), (r, t) => fn(r, t));
    }

    public static void RegisterReader(Type type, Func<object, object> fn)
    {
        RegisterReader(type, (r, t) => r.ReadLiteral(fn));
    }

    public static void RegisterReader<T>(Func<object, T> fn)
    {
        // The one-parameter lambda resolves to the Func<object, object> overload above, which
        // reads a literal and converts it.
        RegisterReader(typeof(T), o => fn(o));
    }

    public static void RegisterFallbackReader(Type type, Action<IJsonReader, object> fn)
    {
        aqu.IntoReaders.Set(type, fn);
    }

    public static void RegisterFallbackReader<T>(Action<IJsonReader, object> fn)
    {
        RegisterFallbackReader(typeof(T), fn);
    }

    public static void RegisterKeyedReader(Type type, Func<IJsonReader, string, object> fn)
    {
        aqu.KeyedReaders.Set(type, fn);
    }

    public static void SetWriterResolver(Func<Type, Action<IJsonWriter, object>> configureWriter)
    {
        JsonWriter.ArrayWriterLookup = configureWriter;
    }

    public static void SetReaderResolver(Func<Type, Func<IJsonReader, Type, object>> configureTypeReader)
    {
        aqu.ReaderResolver = configureTypeReader;
    }

    public static void SetLiteralResolver(Func<Type, Action<IJsonReader, object>> configureIJsonReader)
    {
        aqu.IntoReaderResolver = configureIJsonReader;
    }

    /// <summary>
    /// Splits key on dots, descends through every part except the last, and calls fn with the
    /// innermost dictionary and the last part. For "a.b.c", fn gets the dictionary at a.b and "c";
    /// for "c", fn gets thisObj itself. A missing level returns false unless create is set, in
    /// which case a new Dictionary&lt;string, object&gt; is inserted. A non-dictionary intermediate
    /// value throws InvalidCastException.
    /// </summary>
    public static bool TraverseKeyPath(this IDictionary<string, object> thisObj, string key, bool create, Func<IDictionary<string, object>, string, bool> fn)
    {
        string[] keyParts = key.Split('.');
        for (int i = 0; i < keyParts.Length - 1; i++)
        {
            object val;
            if (!thisObj.TryGetValue(keyParts[i], out val))
            {
                if (!create)
                    return false;

                val = new Dictionary<string, object>();
                thisObj[keyParts[i]] = val;
            }

            thisObj = (IDictionary<string, object>)val;
        }

        return fn(thisObj, keyParts[keyParts.Length - 1]);
    }

    public static bool ContainsPath(this IDictionary<string, object> thisObj, string key)
    {
        // Returns false both when an intermediate level is missing and when the last part is
        // absent.
        return TraverseKeyPath(thisObj, key, false, (o, x) => o.ContainsKey(x));
    }

    /// <summary>
    /// Returns defaultValue when the path or the last entry is missing. A stored null is returned
    /// as null, and a value already assignable to type is returned as the same object, not a copy.
    /// Anything else is converted through CloneAs, for example reshaping a stored
    /// Dictionary&lt;string, object&gt; into a class with matching members.
    /// </summary>
    public static object GetValueAs(this IDictionary<string, object> thisObj, Type type, string key, object defaultValue)
    {
        object retv = defaultValue;

        TraverseKeyPath(thisObj, key, false, (o, x) =>
        {
            object val;
            if (o.TryGetValue(x, out val))
            {
                if (val == null)
                    retv = val;
                else if (type.IsAssignableFrom(val.GetType()))
                    retv = val;
                else
                    retv = CloneAs(type, val);
            }
            return true;
        });

        return retv;
    }

    public static T GetValueAs<T>(this IDictionary<string, object> thisObj, string key, T defaultValue)
    {
        // If the stored value is null and T is a value type, the unboxing cast throws
        // NullReferenceException.
        return (T)GetValueAs(thisObj, typeof(T), key, defaultValue);
    }

    /// <summary>
    /// Creates missing levels along the path. If the last entry is missing or null, a new T is
    /// stored; if it holds another type, the CloneAs copy replaces the entry. Either way the
    /// returned object is the one held in the dictionary, so later changes to it are visible there.
    /// </summary>
    public static T GetOrCreate<T>(this IDictionary<string, object> thisObj, string key) where T : class, new()
    {
        T retv = null;
        TraverseKeyPath(thisObj, key, true, (o, x) =>
        {
            object val;
            o.TryGetValue(x, out val);
            retv = val as T;
            if (retv == null)
            {
                retv = val == null ? new T() : CloneAs<T>(val);
                o[x] = retv;
            }
            return true;
        });
        return retv;
    }

    public static void SetValue(this IDictionary<string, object> thisObj, string key, object val)
    {
        TraverseKeyPath(thisObj, key, true, (o, x) =>
        {
            // Overwrites any existing entry, including a nested dictionary stored at that key.
            o[x] = val;
            return true;
        });
    }

    /// <summary>
    /// Keeps only the output-style and null-mode bits, each taken from options when either bit of
    /// its pair is set and otherwise from the global flag. For example, options of 0 with the
    /// static constructor's defaults yield CompactOutput | ExcludeNulls. Other bits, such as Flush
    /// or Backup, are not passed on to the reader or writer.
    /// </summary>
    static SerializeOptions FixupOptions(SerializeOptions options)
    {
        SerializeOptions finalOptions = 0;

        if ((options & (SerializeOptions.CompactOutput | SerializeOptions.IndentedOutput)) != 0)
        {
            finalOptions |= (options & (SerializeOptions.CompactOutput | SerializeOptions.IndentedOutput));
        }
        else
        {
            finalOptions |= (GetCompactOutput() ? SerializeOptions.CompactOutput : SerializeOptions.IndentedOutput);
        }

        if ((options & (SerializeOptions.IncludeNulls | SerializeOptions.ExcludeNulls)) != 0)
        {
            finalOptions |= (options & (SerializeOptions.IncludeNulls | SerializeOptions.ExcludeNulls));
        }
        else
        {
            finalOptions |= (GetIncludeNulls() ? SerializeOptions.IncludeNulls : SerializeOptions.ExcludeNulls);
        }
        return finalOptions;
    }
    #endregion

    // Variables
    static bool _compactOutput;
    static bool _includeNulls;
    /// <summary>
    /// Read only when a write passes DefaultBackup; it starts false because the static constructor
    /// does not set it.
    /// </summary>
    static bool _keepBackup;
}
