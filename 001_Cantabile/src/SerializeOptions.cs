using System;

/// <summary>
/// Options of Serializer reads and writes. Each output pair (compact/indented, include/exclude
/// nulls) falls back to the global default when neither of its flags is set.
/// </summary>
[Flags]
public enum SerializeOptions
{
    None = 0,
    IndentedOutput = 1,
    PrettyPrint = IndentedOutput,
    CompactOutput = 2,
    IncludeNulls = 4,
    ExcludeNulls = 8,
    StrictParser = 16,
    Flush = 32,
    Backup = 64,
    DefaultBackup = 128,
    KeepExisting = 256,

    // Presets
    Default = None,
    Normal = IndentedOutput | ExcludeNulls,
    Document = IndentedOutput | ExcludeNulls | DefaultBackup,
}
