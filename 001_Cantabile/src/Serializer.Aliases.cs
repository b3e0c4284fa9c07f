/*
 * Gives the Serializer's file, string, copy, registration and settings operations the several
 * names its callers use. Every member forwards in one line, so all aliases of one operation behave
 * the same and any change belongs in the target method. Overloads differ only in their parameters:
 * Load with a backup file writes, while Load with an instance reads.
 */
using System;
using System.Collections.Generic;
using PetaJson;

/// <summary>
/// The Serializer operations under the names its callers use.
/// </summary>
internal static partial class Serializer
{
    // Files
    public static T Load<T>(string file, SerializeOptions options) => ReadFile<T>(file, options);
    /// <summary>
    /// Same call as Load&lt;T&gt;: both read a whole file into a new T through ReadFile.
    /// </summary>
    public static T LoadFromFile<T>(string file, SerializeOptions options) => ReadFile<T>(file, options);
    /// <summary>
    /// Fills an instance that already exists instead of creating one. LoadInto and Reload make the
    /// same call, and only the missing backupFile argument separates this from the saving overload
    /// of Load.
    /// </summary>
    public static void Load(string file, object instance, SerializeOptions options) => PopulateFile(file, instance, options);
    public static void LoadInto(string file, object instance, SerializeOptions options) => PopulateFile(file, instance, options);
    public static void Reload(string file, object instance, SerializeOptions options) => PopulateFile(file, instance, options);
    /// <summary>
    /// Save, the four-argument Load and SaveToFile all pass identical arguments to WriteFileSafely.
    /// </summary>
    public static void Save(string file, object val, SerializeOptions options, string backupFile) => WriteFileSafely(file, val, options, backupFile);
    // The set list's save goes by this name (with a backup file, as Save).
    public static void Load(string file, object val, SerializeOptions options, string backupFile) => WriteFileSafely(file, val, options, backupFile);
    public static void SaveToFile(string file, object val, SerializeOptions options, string backupFile) => WriteFileSafely(file, val, options, backupFile);

    // Strings
    public static string Serialize(object val, SerializeOptions options) => ToJsonString(val, options);
    public static string SaveToString(object val, SerializeOptions options) => ToJsonString(val, options);
    public static T Deserialize<T>(string json, SerializeOptions options) => ReadFromString<T>(json, options);
    public static T LoadFromString<T>(string json, SerializeOptions options) => ReadFromString<T>(json, options);
    /// <summary>
    /// Takes the target type at run time, for callers without a generic parameter. The overload
    /// below instead fills an object that is already created.
    /// </summary>
    public static object Deserialize(string json, Type type, SerializeOptions options) => ReadFromString(json, type, options);
    public static void Deserialize(string json, object instance, SerializeOptions options) => PopulateFromString(json, instance, options);

    // Copies through JSON
    public static T Clone<T>(T instance) => DeepCopy(instance);
    public static T DeepClone<T>(T instance) => DeepCopy(instance);
    /// <summary>
    /// Convert builds a new T from val, and Populate fills an existing instance from val.
    /// </summary>
    public static T Convert<T>(object val) => CloneAs<T>(val);
    public static void Populate(object instance, object val) => PopulateCopy(instance, val);

    // Checks that a value can be written (throws when it cannot)
    public static void Prepare(object val, SerializeOptions options) => ToJsonString(val, options);

    // Readers choosing the concrete type from a key of the JSON object
    public static void Register(Type type, Func<IJsonReader, string, object> fn) => RegisterKeyedReader(type, fn);
    /// <summary>
    /// These four names make one registration. The function's shape matches aqu's keyed readers: it
    /// gets the reader and a key (null on the first try), and it returns the instance to read into,
    /// or null to be offered the next key.
    /// </summary>
    public static void RegisterTypeFactory(Type type, Func<IJsonReader, string, object> fn) => RegisterKeyedReader(type, fn);
    public static void RegisterClassFactory(Type type, Func<IJsonReader, string, object> fn) => RegisterKeyedReader(type, fn);
    public static void RegisterCustomReader(Type type, Func<IJsonReader, string, object> fn) => RegisterKeyedReader(type, fn);
    /// <summary>
    /// This registers a plain reader that takes an object, not a keyed reader.
    /// </summary>
    public static void RegisterFactory<T>(Func<object, T> fn) => RegisterReader(fn);

    // Settings dictionaries and backups
    public static T GetValue<T>(IDictionary<string, object> values, string key, T defaultValue) => GetValueAs(values, key, defaultValue);
    /// <summary>
    /// Saving previous versions is the keep-backup setting under another name, and the getter and
    /// setter share it.
    /// </summary>
    public static bool GetSavePreviousVersions() => GetKeepBackup();
    public static void SetSavePreviousVersions(bool value) => SetKeepBackup(value);
}
