using System.Collections.Generic;

/// <summary>
/// A resolved binding source: the list of binding points it offers as source and/or target.
/// </summary>
public interface BindingSource
{
    /// <summary>The source this was resolved from.</summary>
    IBindingSource __nca16e56a6977fe8dc0ed0c96();

    /// <summary>Display name.</summary>
    string GetBindingDisplayName();

    /// <summary>Description shown when picking a source (false) or a target (true).</summary>
    string __n1e45798f8283c76fdcc6dc64(bool target);

    /// <summary>Binding points usable as a source and/or as a target.</summary>
    IEnumerable<BindingPoint> __nc6135a8a190dc6da04dde951(bool sources, bool targets);
}
