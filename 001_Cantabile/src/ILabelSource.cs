using System;
using System.Collections.Generic;

/// <summary>
/// A native object that names positions (parameters, channels); RangeMap combines several by
/// position span.
/// </summary>
public interface ILabelSource
{
    IntPtr GetNativeHandle();

    /// <summary>Label of a position, or null when this source has none.</summary>
    string GetText(int position) => null;

    IEnumerable<KeyValuePair<int, string>> EnumerateEntries() => Array.Empty<KeyValuePair<int, string>>();
}
