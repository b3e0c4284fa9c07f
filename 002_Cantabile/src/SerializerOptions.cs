using System;

/// <summary>
/// Options of JsonStore reads and writes.
/// </summary>
[Flags]
internal enum SerializerOptions
{
    None = 0,
}
